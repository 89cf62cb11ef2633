// Stand-in for the grid tool that the engine's Dfs2Generator starts (DataManagerFM.exe): it reads
// the setup pfs written by Dfs2Generator and turns the dfsu named there into a dfs2 grid, each cell
// holding the value of the mesh element that contains the cell's centre. Files are in the dfs
// stand-in's format.
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.MHydro.CatchmentDelineation.GUI;
using LANNOLOR.SetupEditorEx.Data;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;

namespace DataManagerFM
{
    /// <summary>
    /// The setup file: INPUT FILE_NAME, and the grid of OUTPUTS output_1.
    /// </summary>
    internal class SetupFile : LannolorSePfsGlobalBase
    {
        public string InputFileName;
        public string OutputFileName;
        public string Projection;
        public double Longitude;
        public double Latitude;
        public double Orientation;
        public int J;
        public int K;
        public double DX;
        public double DY;

        public SetupFile()
        {
            TargetName = "DataManagerFM";
        }

        protected override void ReadData(IntPtr pfsHandle)
        {
            base.ReadData(pfsHandle);
            IntPtr input = PfsGetSection(pfsHandle, "INPUT", 1);
            InputFileName = PfsReadFilename(input, "FILE_NAME", 1, 1, string.Empty);
            IntPtr output = PfsGetSection(PfsGetSection(pfsHandle, "OUTPUTS", 1), "output_1", 1);
            OutputFileName = PfsReadFilename(output, "file_name", 1, 1, string.Empty);
            Projection = PfsReadParam<string>(output, "projection", 1, 1, string.Empty);
            Longitude = PfsReadParam<double>(output, "longitude", 1, 1, 0);
            Latitude = PfsReadParam<double>(output, "latitude", 1, 1, 0);
            Orientation = PfsReadParam<double>(output, "orientation", 1, 1, 0);
            J = PfsReadParam<int>(output, "gridsize", 1, 1, 0);
            K = PfsReadParam<int>(output, "gridsize", 1, 2, 0);
            DX = PfsReadParam<double>(output, "gridspacing", 1, 1, 1);
            DY = PfsReadParam<double>(output, "gridspacing", 1, 2, 1);
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: DataManagerFM.exe setup.pfs");
                return 1;
            }
            SetupFile setup = new SetupFile();
            setup.Load(args[0]);
            DfsContent mesh = DfsContent.Load(setup.InputFileName);

            double x0, y0, rotation;
            Dfs2FileRasterElevationFactory.GetLowerLeftCorner(setup.DX, setup.DY, setup.Projection, setup.Longitude, setup.Latitude,
                setup.Orientation, out x0, out y0, out rotation);
            int[] cellElements = FindCellElements(mesh, x0, y0, setup);

            DfsContent grid = new DfsContent
            {
                Projection = setup.Projection,
                Longitude = setup.Longitude,
                Latitude = setup.Latitude,
                Orientation = setup.Orientation,
                DeleteValue = mesh.DeleteValue,
                StartTime = mesh.StartTime,
                TimeStepInSeconds = mesh.TimeStepInSeconds,
                Items = mesh.Items,
                Grid = new DfsGridContent { XCount = setup.J, YCount = setup.K, Dx = setup.DX, Dy = setup.DY },
            };
            for (int step = 0; step < mesh.NumberOfTimeSteps; step++)
            {
                for (int item = 1; item <= mesh.Items.Count; item++)
                {
                    float[] values = mesh.GetValues(item, step);
                    grid.SetValues(item, step, cellElements.Select(e => e < 0 || values == null ? mesh.DeleteValue : values[e]).ToArray());
                }
            }
            grid.Save(setup.OutputFileName);
            return 0;
        }

        /// <summary>
        /// For each cell, in the order x + y * J, the 0-based element containing its centre, or -1.
        /// The setup's longitude and latitude are the first cell's centre, so cell (j, k) is
        /// centred at it plus (j DX, k DY), half a cell on from the corner (x0, y0). The spacings are
        /// single-precision, so the centres of the last column and row, meant to lie on the mesh's
        /// edge, may miss it by their rounding: a centre that no element covers takes the first
        /// element within a millionth of the grid's extent.
        /// </summary>
        private static int[] FindCellElements(DfsContent mesh, double x0, double y0, SetupFile setup)
        {
            GeometryFactory factory = new GeometryFactory();
            STRtree<int> tree = new STRtree<int>();
            List<Polygon> elements = new List<Polygon>();
            for (int e = 0; e < mesh.ElementTable.Length; e++)
            {
                List<Coordinate> ring = mesh.ElementTable[e].Select(n => new Coordinate(mesh.X[n - 1], mesh.Y[n - 1])).ToList();
                ring.Add(ring[0]);
                Polygon polygon = factory.CreatePolygon(ring.ToArray());
                elements.Add(polygon);
                tree.Insert(polygon.EnvelopeInternal, e);
            }
            double tolerance = 1e-6 * (setup.J * setup.DX + setup.K * setup.DY);
            int[] cellElements = new int[setup.J * setup.K];
            for (int k = 0; k < setup.K; k++)
            {
                for (int j = 0; j < setup.J; j++)
                {
                    Point centre = factory.CreatePoint(new Coordinate(x0 + (j + 0.5) * setup.DX, y0 + (k + 0.5) * setup.DY));
                    Envelope near = centre.EnvelopeInternal.Copy();
                    near.ExpandBy(tolerance);
                    IList<int> candidates = tree.Query(near);
                    int element = candidates.Where(e => elements[e].Covers(centre)).DefaultIfEmpty(-1).Min();
                    if (element < 0)
                    {
                        element = candidates.Where(e => elements[e].IsWithinDistance(centre, tolerance)).DefaultIfEmpty(-1).Min();
                    }
                    cellElements[j + k * setup.J] = element;
                }
            }
            return cellElements;
        }
    }
}
