using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using LANNOLOR.FloodMapping.Engine;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Mike1D.ResultDataAccess;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANNOLOR.FloodMapping.Engine.Tests
{
    /// <summary>
    /// A temporary folder with the inputs of one run, written in the stand-ins' formats, and the
    /// messages the engine logs meanwhile. The river is one reach along x = 50 from y = 0 to 100
    /// with a 40 m wide cross section "XS n" every 25 m, so its scatter points cover x 30 to 70.
    /// </summary>
    internal sealed class Scenario : IDisposable, ILog
    {
        public const float Delete = 1e-35f;
        public static readonly DateTime Start = new DateTime(2026, 1, 1);

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "fm-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Messages = new List<string>();

        public Scenario()
        {
            Directory.CreateDirectory(Folder);
            SingletonLogger.Instance.Attach(this);
        }

        public string this[string name]
        {
            get { return Path.Combine(Folder, name); }
        }

        public void Log(object sender, LogEventArgs e)
        {
            Messages.Add(e.Message);
        }

        public void Dispose()
        {
            SingletonLogger.Instance.Detach(this);
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Writes river.res1d: levels[step][section] at the five sections (y = 0, 25, ..., 100),
        /// one hour apart.
        /// </summary>
        public void WriteRiver(float[][] levels, int waterLevelItem = (int)eumItem.eumIWaterLevel)
        {
            ReachContent reach = new ReachContent { Id = "river" };
            for (int i = 0; i < 5; i++)
            {
                CrossSectionContent section = new CrossSectionContent { ID = "XS " + (i + 1), LeftLeveeBank = 0, LowestPoint = 2, RightLeveeBank = 4 };
                foreach (double x in new[] { 0.0, 10, 20, 30, 40 })
                {
                    section.Points.Add(new CrossSectionPoint { X = x });
                }
                reach.Points.Add(new GridPointContent { X = 50, Y = 25 * i, Chainage = 25 * i, Section = section });
            }
            reach.DataItems.Add(new DataItemContent { Quantity = "WL", Chainages = new[] { 0.0, 25, 50, 75, 100 }, Values = levels });
            Res1xContent river = new Res1xContent
            {
                ProjectionStringPrj = "NON-UTM",
                StartTime = Start,
                EndTime = Start.AddHours(levels.Length - 1),
                NumberOfTimeSteps = levels.Length,
                Quantities = { new QuantityContent { Id = "WL", EumItem = waterLevelItem } },
                Reaches = { reach },
            };
            File.WriteAllText(this["river.res1d"], JsonSerializer.Serialize(river));
        }

        /// <summary>
        /// The same level at every section, per step.
        /// </summary>
        public void WriteRiver(params float[] levelPerStep)
        {
            WriteRiver(levelPerStep.Select(l => Enumerable.Repeat(l, 5).ToArray()).ToArray());
        }

        /// <summary>
        /// A grid over the map (0,0)-(100,100) of nx by ny cells, its item's value per cell and
        /// step; its origin is the first cell's centre.
        /// </summary>
        public static DfsContent Grid(int nx, int ny, int eumItem, int steps, Func<int, int, int, float> value, double timeStep = 3600)
        {
            DfsContent grid = new DfsContent
            {
                Projection = "NON-UTM",
                Longitude = 50.0 / nx,
                Latitude = 50.0 / ny,
                StartTime = Start,
                TimeStepInSeconds = timeStep,
                Items = { new DfsItemContent { Name = "item", EumItem = eumItem } },
                Grid = new DfsGridContent { XCount = nx, YCount = ny, Dx = 100.0 / nx, Dy = 100.0 / ny },
            };
            for (int s = 0; s < steps; s++)
            {
                grid.SetValues(1, s, Enumerable.Range(0, nx * ny).Select(i => value(i % nx, i / nx, s)).ToArray());
            }
            return grid;
        }

        /// <summary>
        /// Writes a shapefile of polygons (each a closed ring of x, y pairs) or of polylines.
        /// </summary>
        public void WriteShapes(string name, bool polygons, params double[][] shapes)
        {
            GeometryFactory factory = new GeometryFactory();
            List<IFeature> features = new List<IFeature>();
            foreach (double[] shape in shapes)
            {
                Coordinate[] points = Enumerable.Range(0, shape.Length / 2).Select(i => new Coordinate(shape[2 * i], shape[2 * i + 1])).ToArray();
                Geometry geometry = polygons ? factory.CreatePolygon(points) : factory.CreateLineString(points);
                features.Add(new NetTopologySuite.Features.Feature(geometry, new AttributesTable { { "id", features.Count + 1 } }));
            }
            Shapefile.WriteAllFeatures(features, this[name]);
        }

        /// <summary>
        /// Writes run.pfs with the river, the map area (0,0)-(100,100), result.dfsu as output and
        /// the given extra keys and sections, then runs the engine on it.
        /// </summary>
        public void Run(int outputMesh, string output = "", string sections = "")
        {
            string pfs = string.Format(CultureInfo.InvariantCulture,
                "[FWE_FloodMapping]\n[OneD_Results]\nCount = 1\n[OneD_Result_1]\nOneD_File = |river.res1d|\nEndSect // OneD_Result_1\nEndSect // OneD_Results\n{0}\n" +
                "[Output]\nProj_String = 'NON-UTM'\nOutput_Mesh = {1}\nMax_Area = 50\nMap_Area_X1 = 0\nMap_Area_X2 = 100\nMap_Area_Y1 = 0\nMap_Area_Y2 = 100\nFile_Name = |result.dfsu|\n{2}\nEndSect // Output\nEndSect // FWE_FloodMapping\n",
                sections, outputMesh, output);
            File.WriteAllText(this["run.pfs"], pfs);
            Program.RunEngine(this["run.pfs"]);
        }

        /// <summary>
        /// Section text of one file key, e.g. Section("Bathymetry", "bathy.dfs2", "Bathy_Item = 1").
        /// </summary>
        public static string Section(string name, string file, string keys = "")
        {
            return string.Format("[{0}]\nFile_Name = |{1}|\n{2}\nEndSect // {0}\n", name, file, keys);
        }

        /// <summary>
        /// The result's values of item 1 per step.
        /// </summary>
        public float[][] Result()
        {
            DfsContent result = DfsContent.Load(this["result.dfsu"]);
            return Enumerable.Range(0, result.NumberOfTimeSteps).Select(s => result.GetValues(1, s)).ToArray();
        }
    }
}
