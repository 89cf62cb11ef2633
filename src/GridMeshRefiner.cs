/*
 * Builds a dfsu water-depth file on a quadrangle mesh taken from a dfs2 bathymetry grid. The
 * constructor reads the grid into FinerMesh and RasterData. When a 2D result file exists, it also
 * creates PostProcessor and CenterPointsIndex. GenerateDfsuFile writes the mesh geometry, turns
 * the per-node surface values of the base class's MeshData into per-cell depths with
 * UpdateZValuesFromPostProcess2, and passes them to SyncInputTimeStep.
 * UpdateZValuesFromPostProcess2 must run before SyncInputTimeStep, because it fills
 * CenterPointsIndex and the base-class delete list that the post-processor then reads.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.MHydro.CatchmentDelineation.GUI;

using LANNOLOR.MHydro.CatchmentDelineation.Data;

using ThinkGeo.MapSuite.Core;
using Point = LANNOLOR.Solutions.GISManager.Common.Point;

using LANNOLOR.TriangleMesh.Data;

using LANNOLOR.Projections;

namespace LANNOLOR.FloodMapping.Engine
{
    public class GridMeshRefiner : MeshGenerator
    {
        #region Params

        public string BathyFileName { get; set; }
        public int BathyItem { get; set; }
        /// <summary>
        /// Quadrangle mesh built from the bathymetry grid in CreateQuadrMesh; it stays empty when
        /// the grid item is not selected, and null when the constructor returns early.
        /// </summary>
        public MeshTriangles FinerMesh { get; set; }
        /// <summary>
        /// Bathymetry grid; its nx by ny cells, in row-major order, are the cells
        /// UpdateZValuesFromPostProcess2 produces values for.
        /// </summary>
        public ElevationRaster RasterData { get; set; }
        /// <summary>
        /// Delete value of the bathymetry dfs2 file, kept apart from the output file's
        /// DeleteValueFloat; a bathymetry cell equal to it yields the output delete value.
        /// </summary>
        public float QuadrDeleteValueFloat { get; set; }
        /// <summary>
        /// Map point of each raster cell keyed by row-major index; non-null only when a 2D result
        /// file was given, and filled by UpdateZValuesFromPostProcess2 for BuildMappingIndex.
        /// </summary>
        public Dictionary<int, Point> CenterPointsIndex { get; set; }
        public ITwoDPostProcessor PostProcessor { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// An empty or missing bathymetry file leaves every property unset. PostProcessor and
        /// CenterPointsIndex are created together, so cell points are recorded only when a
        /// post-processor exists to use them.
        /// </summary>
        public GridMeshRefiner(string fileName, int bathyItem, RectangleShape outerArc, string twoD, int twoDItem) : base(outerArc)
        {
            if (string.IsNullOrEmpty(fileName) || !System.IO.File.Exists(fileName)) return;

            if (!string.IsNullOrEmpty(twoD) && System.IO.File.Exists(twoD))
            {
                this.CenterPointsIndex = new Dictionary<int, Point>();
                var processor = new TwoDPostProcessor(twoD, twoDItem);
                this.PostProcessor = processor.CreateProcessor();
            }

            this.FinerMesh = this.CreateQuadrMesh(fileName, bathyItem);
        }

        #endregion

        #region Methods

        #region Protected Methods

        /// <summary>
        /// Margin in map units added on every side of the bathymetry extent before the map area is
        /// tested against it.
        /// </summary>
        protected static double FLOAT_THRESHOLD = 0.5;

        /// <summary>
        /// Reads the grid twice: once through the generic dfs reader for its delete value only, and
        /// once as an elevation raster for the chosen item. The mesh is built only when that item
        /// is selected, but RasterData is stored and its extent used either way.
        /// </summary>
        private MeshTriangles CreateQuadrMesh(string fileName, int itemNumber)
        {
            var dfs2Param = DfsFileFactory.CreateDefaultParameters();
            dfs2Param.Converters.Add(new LANNOLOR.Generic.MikeZero.DFS.Converters.DfsConvertToUbg());
            var dfs2File = DfsFileFactory.DfsGenericOpen(fileName, dfs2Param);
            Dfs123File dfsfile = new Dfs2File(dfs2File);
            var finerMesh = new MeshTriangles();
            this.QuadrDeleteValueFloat = dfsfile.FileInfo.DeleteValueFloat;

            bool isSelected;
            var quadRasterData =
                Dfs2FileRasterElevationFactory.OpenDfs2File(fileName, itemNumber, out isSelected);
            this.RasterData = quadRasterData;
            if (isSelected)
            {
                finerMesh.CreateQuadrangleMeshFromDfs2(quadRasterData.LowerLeftPoint.X, quadRasterData.LowerLeftPoint.Y,
                    quadRasterData.nx, quadRasterData.ny, quadRasterData.dx, quadRasterData.dy, quadRasterData.Rotation,
                    quadRasterData.DelVal, quadRasterData.fArrar);
            }

            // With an extent of x 100 to 200 and y 50 to 150, the padded shape runs from (99.5,
            // 150.5) to (200.5, 49.5).
            RectangleShape bathyShape =
                    new RectangleShape(new PointShape(quadRasterData.Extent.UpperLeftPoint.X-FLOAT_THRESHOLD, quadRasterData.Extent.UpperLeftPoint.Y + FLOAT_THRESHOLD), new PointShape(quadRasterData.Extent.LowerRightPoint.X + FLOAT_THRESHOLD,
                        quadRasterData.Extent.LowerRightPoint.Y - FLOAT_THRESHOLD));
            // A map area reaching past the padded extent is replaced by that whole extent, not
            // intersected with it.
            if (!this.OuterArc.IsWithin(bathyShape))
            {
                this.OuterArc = bathyShape;
                SingletonLogger.Instance.Info("Warning: user defined map area has extent outside bathymetry's boundary.");
            }
            return finerMesh;
        }

        public override void GenerateDfsuFile(string fileName, ScatterDataGenerator scatterGenerator, Dictionary<int, List<float>> dictZValues)
        {
            GenerateDfsuFileFromGridBathy(fileName, scatterGenerator, dictZValues);
        }

        /// <summary>
        /// The builder needs nodes, elements, time axis and item before CreateFile. Values are
        /// written afterwards into the open file.
        /// </summary>
        private void GenerateDfsuFileFromGridBathy(string fileName, ScatterDataGenerator scatterGenerator,
            Dictionary<int, List<float>> dictZValues)
        {
            DfsuBuilder builder = DfsuBuilder.Create(DfsuFileType.Dfsu2D);
            DfsFactory factory = new DfsFactory();
            builder.SetProjection(factory.CreateProjection(this.ProjString));
            var nodes = this.FinerMesh.Nodes;
            int numNodes = nodes.Count;
            int[] nodeIds = new int[numNodes];
            double[] x = new double[numNodes];
            double[] y = new double[numNodes];
            float[] z = new float[numNodes];
            int[] codes = new int[numNodes];
            // Node ids are 1-based positions in Nodes, while codes carry each node's own ID.
            for (int i = 0; i < numNodes; i++)
            {
                MeshNode node = nodes[i];
                nodeIds[i] = i + 1;
                x[i] = node.x;
                y[i] = node.y;
                z[i] = node.z;
                codes[i] = node.ID;
            }
            // The coordinate arrays are kept in base-class fields as well as passed to the
            // builder.
            m_MeshXList = x;
            m_meshYList = y;
            m_meshZList = z;
            builder.SetNodes(x, y, z, codes);
            builder.SetNodeIds(nodeIds);
            var elements = this.FinerMesh.Elements;
            int[][] elementTable = new int[elements.Count][];
            int[] elementIds = new int[elements.Count];
            // Connectivity uses each node's Index plus one, so it matches the 1-based node ids
            // only when Index equals the node's position in Nodes; indices 0, 1 and 5 become 1, 2
            // and 6.
            for (int i = 0; i < elements.Count; i++)
            {
                int verticesCount = elements[i].VerticesCount;
                List<int> list = new List<int>(verticesCount);
                for (int j = 0; j < verticesCount; j++)
                {
                    int item = ((MeshNode)elements[i].GetRawData()[j]).Index + 1;
                    list.Add(item);
                }
                elementTable[i] = list.ToArray();
                elementIds[i] = i + 1;
            }
            builder.SetElements(elementTable);
            builder.SetElementIds(elementIds);

            builder.SetTimeInfo(scatterGenerator.StartTime, scatterGenerator.TimeStepInSeconds);
            // The single dynamic item is water depth, in the unit of the scatter generator's
            // water-level quantity.
            builder.AddDynamicItem("water_depth", new eumQuantity(eumItem.eumIWaterDepth, scatterGenerator.WLQuantity.EumQuantity.Unit));
            var dFile = builder.CreateFile(fileName);
            // The file is closed even when value conversion or writing throws.
            try
            {
                // Set before any step is written, since every blank cell is written with this
                // value.
                dFile.DeleteValueFloat = this.DeleteValueFloat;

                var updatedZValues = UpdateZValuesFromPostProcess2(dictZValues, dFile);

                SyncInputTimeStep(dFile, updatedZValues, scatterGenerator.TimeStepInSeconds);
            }
            finally
            {
                dFile.Close();
            }
        }

        /// <summary>
        /// Turns the per-node surface values of each time step into per-cell water depths on the
        /// bathymetry grid. A first pass locates every raster cell once: its element in MeshData
        /// (or -1), its flooded-area values, its map point and whether it lies in a building. A
        /// second pass, per step, averages the element's node values, lets a valid flooded-area
        /// value replace that mean, and subtracts the bathymetry.
        /// </summary>
        public Dictionary<int, List<float>> UpdateZValuesFromPostProcess2(Dictionary<int, List<float>> dictZValues, DfsuFile dFile)
        {

            var mesh = this.MeshData.MeshTriangles;

            var quadTree = new QuadTree();
            var searchTree = quadTree.BuildSearchTree(mesh);

            // Without a raster there are no cells to fill, and null is returned.
            if (this.RasterData == null)
            {
                return null;
            }
            var dictIndices = new Dictionary<int, List<float>>();
            var dictRef = new Dictionary<int, int>();

            m_isBuildingExculded = true;
            for (int y = 0; y < this.RasterData.ny; y++)
            {
                for (int x = 0; x < this.RasterData.nx; x++)
                {
                    // Row-major cell index: with nx = 4, column 1 of row 2 is 1 + 2 * 4 = 9.
                    int index = x + y * this.RasterData.nx;

                    var quadrPoint = this.RasterData.PixelCoordToMapPoint(x, y);

                    var iElementIndex = quadTree.FindElementIDFromSearchTree(quadrPoint.X, quadrPoint.Y,
                        mesh, searchTree);

                    dictRef.Add(index, iElementIndex);

                    var floodedValues = GetFloodedAreaValue(quadrPoint.X, quadrPoint.Y);
                    dictIndices.Add(index, floodedValues);

                    if (this.CenterPointsIndex != null)
                    {
                        // CenterPointsIndex outlives this call, so a second call on the same
                        // refiner would throw here on the repeated keys.
                        this.CenterPointsIndex.Add(index, quadrPoint);
                    }

                    if (IsPointInsideBuildings(quadrPoint.X, quadrPoint.Y))
                    {
                        m_lstOfDeleteValues.Add(index);
                    }
                }
            }

            var updatedZValues = new Dictionary<int, List<float>>();
            // Steps are read as keys 0 to Count - 1, so dictZValues must hold exactly those keys;
            // each list is indexed by MeshData node Index.
            for (int j = 0; j < dictZValues.Count; j++)
            {
                var values = dictZValues[j];
                var updatedValues = new List<float>();
                for (int row = 0; row < this.RasterData.ny; row++)
                {
                    for (int column = 0; column < this.RasterData.nx; column++)
                    {
                        int index = column + row * this.RasterData.nx;

                        // Cells inside buildings stay blank whatever the mesh gives.
                        if (m_lstOfDeleteValues.Contains(index))
                        {
                            updatedValues.Add(this.DeleteValueFloat);
                            continue;
                        }

                        var iElementIndex = dictRef[index];

                        // -1 marks a cell whose point lies in no mesh element.
                        if (iElementIndex == -1)
                        {
                            updatedValues.Add(this.DeleteValueFloat);
                            continue;
                        }

                        int iNodes = mesh.Elements[iElementIndex].VerticesCount;

                        bool isDeletedValue = true;
                        float val = 0;
                        int validNodes = 0;
                        // The surface value is the mean of the element's valid nodes, so nodes at
                        // 2.0, 4.0 and deleted give 6/2 = 3.0.
                        for (int i = 0; i < iNodes; ++i)
                        {
                            var node = (MeshNode)mesh.Elements[iElementIndex].GetRawData()[i];
                            float value = values[node.Index];
                            isDeletedValue = isDeletedValue && value == this.DeleteValueFloat;
                            val += value == this.DeleteValueFloat ? 0 : value;
                            validNodes += value == this.DeleteValueFloat ? 0 : 1;
                        }
                        if (isDeletedValue)
                        {
                            val = this.DeleteValueFloat;
                        }
                        else
                        {
                            val /= validNodes;
                        }

                        var zValues = dictIndices[index];

                        // A flooded-area value for this step overrides the mesh mean unless it is
                        // the delete value; a non-empty list must hold an entry for every step j.
                        if (zValues != null && zValues.Count > 0)
                            val = zValues[j] == this.DeleteValueFloat ? val : zValues[j];

                        // Depth is surface minus bed, floored at zero: 5.2 over 4.0 gives 1.2,
                        // while 3.5 over 4.0 gives 0.
                        var curBathVal = this.RasterData.fArrar[index];
                        if (curBathVal == this.QuadrDeleteValueFloat)
                        {
                            val = this.DeleteValueFloat;
                        }
                        else if (val != this.DeleteValueFloat)
                        {
                            val = val - curBathVal;
                            val = val < 0 ? 0 : val;
                        }

                        updatedValues.Add(val);
                    }
                }
                updatedZValues.Add(j, updatedValues);
            }
            return updatedZValues;
        }

        /// <summary>
        /// Without a post-processor, each step's values go straight to item 1. Otherwise the
        /// mapping is rebuilt from CenterPointsIndex, and the post-processor fills blank cells from
        /// the 2D result. Here time is the step length passed by the caller, the scatter
        /// generator's TimeStepInSeconds.
        /// </summary>
        public override void SyncInputTimeStep(DfsuFile dFile, Dictionary<int, List<float>> dictZValues, double time)
        {
            if (this.PostProcessor == null)
            {
                //Use h => max(0,zs-DEM)
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    var tmpV = dictZValues[i];
                    dFile.WriteItemTimeStep(1, i, time, tmpV.ToArray());
                }
                return;
            }

            this.PostProcessor.BuildMappingIndex(this.CenterPointsIndex);
            this.PostProcessor.SyncFilesTimeSteps(dFile, dictZValues, time, this.m_lstOfDeleteValues);
        }

        #endregion

        #endregion

    }
}
