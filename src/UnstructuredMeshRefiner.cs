/*
 * Builds a flood result dfsu on the nodes and elements of a mesh bathymetry file. The constructor
 * reads the bathymetry into FinerMesh and records each element's centre point with the mean bed
 * level of its nodes. When a 2D result file exists, it also creates a post-processor and keeps the
 * centre points keyed by element position. GenerateDfsuFile creates the output with the bathymetry
 * geometry and turns per-step node values of the base class mesh into one value per output
 * element. Elements with a vertex inside a building are marked deleted. The steps are then written
 * directly or through the post-processor.
 */
using System;
using System.IO;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.Generic.MikeZero.DFS.mesh;
using LANNOLOR.Solutions.GISManager.Common;
using LANNOLOR.TriangleMesh.Data;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.FloodMapping.Engine
{
    public class UnstructuredMeshRefiner : MeshGenerator
    {
        #region Properties

        public string BathyFileName { get; set; }

        public int BathyItem { get; set; }

        public MeshTriangles FinerMesh { get; set; }

        public BathymetryType BathyType { get; set; }

        public List<double> ZValues { get; set; }

        /// <summary>
        /// Element centre to the mean bed level of its nodes; its key order is later paired with
        /// output element order.
        /// </summary>
        public Dictionary<Point, float> CenterPointsWithValues { get; set; }

        /// <summary>
        /// Element table position to centre point, filled only when a post-processor exists and
        /// passed to BuildMappingIndex.
        /// </summary>
        public Dictionary<int, Point> CenterPointsIndex { get; set; }

        public ITwoDPostProcessor PostProcessor { get; set; }

        /// <summary>
        /// Padding around the node extent so that nodes on its edge fall inside the bounding
        /// rectangle.
        /// </summary>
        protected static double FLOAT_THRESHOLD = 0.00001;

        #endregion

        public UnstructuredMeshRefiner(string fileName, RectangleShape outerArc, string twoD, int item, ToolInputPfsFile inputfile) : base(outerArc)
        {
            InputFile = inputfile;
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                // A missing bathymetry file leaves the mesh, centre points and post-processor
                // unset; only InputFile is kept.
                return;
            }
            // The post-processor must exist before CreateTriangleMesh runs, since that method
            // fills CenterPointsIndex only when PostProcessor is set.
            if(!string.IsNullOrEmpty(twoD) && File.Exists(twoD))
            {
                CenterPointsIndex = new Dictionary<int, Point>();
                TwoDPostProcessor processorCreator = new TwoDPostProcessor(twoD, item);
                PostProcessor = processorCreator.CreateProcessor();
            }
            BathyFileName = fileName;
            CenterPointsWithValues = new Dictionary<Point, float>();
            FinerMesh = CreateTriangleMesh(fileName);
        }

        #region override

        /// <summary>
        /// Reads the mesh file into a new MeshTriangles, copying nodes with 1-based numbers and
        /// only 3- or 4-node elements. For each element it stores the centre as the mean x, y and z
        /// of its vertices; for example, a triangle with z values 1, 2 and 6 gets 3. It then pads
        /// the node extent, and in output mode 3 a map area that is not inside that rectangle is
        /// replaced by it.
        /// </summary>
        MeshTriangles CreateTriangleMesh(string fileName)
        {
            var meshFile = new MeshFile();
            meshFile.Read(fileName);
            var mesh = new MeshTriangles();

            ZValues = meshFile.Z.ToList<double>();
            var lstOfNodes = new List<MeshNode>();
            mesh.NoTriPoints = meshFile.NodeIds.Count();
            for (int i = 0; i < meshFile.NodeIds.Count(); i++)
            {
                var node = new MeshNode(meshFile.X[i], meshFile.Y[i], Convert.ToSingle(meshFile.Z[i]), i + 1);
                lstOfNodes.Add(node);
            }
            mesh.Nodes = lstOfNodes;
            mesh.NoTriElements = meshFile.ElementTable.Count();
            mesh.PolygonIndex = new List<int>();
            for (int j = 0; j < meshFile.ElementTable.Count(); j++)
            {
                VertexElement ele = new VertexElement();
                int count = meshFile.ElementTable[j].Count();
                if (count == 3)
                {
                    ele = new Triangle();
                }
                else if (count == 4)
                {
                    ele = new Quadrangle();
                }
                else
                {
                    continue;
                }
                var nodeArray = ele.GetRawData();
                for (int k = 0; k < count; k++)
                {
                    nodeArray[k] = mesh.Nodes[meshFile.ElementTable[j][k] - 1];
                }
                // Empty vertex slots are dropped so only the filled vertices are averaged.
                var lstNodes = nodeArray.ToList().FindAll(p => p != null);
                double x = lstNodes.Average(p => p.x);
                double y = lstNodes.Average(p => p.y);
                float z = lstNodes.Average(p => p.z);

                CenterPointsWithValues.Add(new Point(x, y), z);

                mesh.PureAddElemt(ele);
                mesh.PolygonIndex.Add(0);
                if (PostProcessor != null)
                {
                    CenterPointsIndex.Add(j, new Point(x, y));
                }
            }
            double xmin = meshFile.X.Min();
            double xmax = meshFile.X.Max();
            double ymin = meshFile.Y.Min();
            double ymax = meshFile.Y.Max();
            // RectangleShape takes the upper-left corner, then the lower-right corner.
            RectangleShape meshRectangle = new RectangleShape(xmin - FLOAT_THRESHOLD, ymax + FLOAT_THRESHOLD, xmax + FLOAT_THRESHOLD, ymin - FLOAT_THRESHOLD);
            if (InputFile.OutputMesh == 3 && !OuterArc.IsWithin(meshRectangle))
            {
                OuterArc = meshRectangle;
                SingletonLogger.Instance.Info("Warning: user defined map area has extent outside bathymetry boundary.");
            }

            return mesh;
        }

        public override void GenerateDfsuFile(string fileName, ScatterDataGenerator scatterGenerator,
            Dictionary<int, List<float>> dictZValues)
        {
            GenerateDfsuFileFromMeshBathy(fileName, scatterGenerator, dictZValues);
            return;
        }

        /// <summary>
        /// Builds the output from the bathymetry file read again: its nodes with z as float, codes,
        /// ids and elements, plus the scatter generator's start time and step length. Output mode 3
        /// with no bathymetry file name gets a water_level item; anything else gets water_depth,
        /// and values always go to item 1. The file is closed in finally, even when computing or
        /// writing fails.
        /// </summary>
        void GenerateDfsuFileFromMeshBathy(string fileName, ScatterDataGenerator scatterGenerator,
            Dictionary<int, List<float>> dictZValues)
        {
            var bathymetry = new MeshFile();
            bathymetry.Read(BathyFileName);
            var dfsuBuilder = DfsuBuilder.Create(DfsuFileType.Dfsu2D);
            var dfsFactory = new DfsFactory();
            dfsuBuilder.SetProjection(dfsFactory.CreateProjection(ProjString));
            float[] listFloat = new float[bathymetry.Z.Length];
            for (int m = 0; m < bathymetry.Z.Length; m++)
            {
                listFloat[m] = Convert.ToSingle(bathymetry.Z[m]);
            }
            m_MeshXList = bathymetry.X;
            m_meshYList = bathymetry.Y;
            m_meshZList = listFloat;
            dfsuBuilder.SetNodes(bathymetry.X, bathymetry.Y, listFloat, bathymetry.Code);
            dfsuBuilder.SetNodeIds(bathymetry.NodeIds);
            dfsuBuilder.SetElements(bathymetry.ElementTable);
            dfsuBuilder.SetElementIds(bathymetry.ElementIds);
            dfsuBuilder.SetTimeInfo(scatterGenerator.StartTime, scatterGenerator.TimeStepInSeconds);
            if (InputFile.OutputMesh == 3 && string.IsNullOrEmpty(InputFile.BathymetryFileName))
            {
                dfsuBuilder.AddDynamicItem("water_level", new eumQuantity(eumItem.eumIWaterLevel, scatterGenerator.WLQuantity.EumQuantity.Unit));
            }
            else
            {
                dfsuBuilder.AddDynamicItem("water_depth", new eumQuantity(eumItem.eumIWaterDepth, scatterGenerator.WLQuantity.EumQuantity.Unit));
            }
            var dFile = dfsuBuilder.CreateFile(fileName);
            try
            {
                // Set before the values are computed so that the delete values in the lists and
                // those the post-processor compares against are the same.
                dFile.DeleteValueFloat = DeleteValueFloat;
                var finalZList = UpdateZValuesFromPostProcess2(dictZValues, dFile);
                SyncInputTimeStep(dFile, finalZList, scatterGenerator.TimeStepInSeconds);
            }
            finally
            {
                dFile.Close();
            }
        }

        /// <summary>
        /// Returns, for each step j, one value per centre point in CenterPointsWithValues order,
        /// which is read as output element order. In output mode 3 with a bathymetry handler, node
        /// and centre bed levels are first resampled from it. Each centre is then located in the
        /// base class mesh and given its flooded-area values. Its output element is marked deleted
        /// when any vertex lies inside a building.
        /// </summary>
        public Dictionary<int, List<float>> UpdateZValuesFromPostProcess2(Dictionary<int, List<float>> dictZValues, DfsuFile dFile)
        {
            if (BathyHandler != null && InputFile.OutputMesh == 3)
            {
                foreach (MeshNode node in MeshData.MeshTriangles.Nodes)
                {
                    node.z = BathyHandler.GetZValue(node.x, node.y);
                }
                foreach (Point p in CenterPointsWithValues.Keys.ToList())
                {
                    CenterPointsWithValues[p] = BathyHandler.GetZValue(p.X, p.Y);
                }
            }
            var mesh = MeshData.MeshTriangles;
            var quadTree = new QuadTree();
            var searchTree = quadTree.BuildSearchTree(mesh);
            Dictionary<Point, List<float>> floodedAreaValues = new Dictionary<Point, List<float>>();
            Dictionary<Point, int> centerPointsElementIDs = new Dictionary<Point, int>();
            m_isBuildingExculded = true;
            // Key i is paired with output element i, so this relies on the keys enumerating in the
            // order CreateTriangleMesh added them.
            for (int i = 0; i < CenterPointsWithValues.Keys.Count; i++)
            {
                var p = CenterPointsWithValues.Keys.ElementAt(i);
                var firstEle = quadTree.FindElementIDFromSearchTree(p.X, p.Y, mesh, searchTree);
                centerPointsElementIDs.Add(p, firstEle);
                var values = GetFloodedAreaValue(p.X, p.Y);
                floodedAreaValues.Add(p, values);

                // Add deletion index
                var array = dFile.ElementTable[i];
                bool isExculded = false;
                foreach (int meshIndex in array)
                {
                    // Element table entries are 1-based node numbers.
                    double x = dFile.X[meshIndex - 1];
                    double y = dFile.Y[meshIndex - 1];
                    if (IsPointInsideBuildings(x, y))
                    {
                        isExculded = true;
                        break;
                    }
                }
                if (isExculded)
                {
                    m_lstOfDeleteValues.Add(i);
                }
            }            
            var dictZ = new Dictionary<int, List<float>>();
            for (int j = 0; j < dictZValues.Count; j++)
            {
                var lstzValue = dictZValues[j];
                List<float> lstOfZValues = new List<float>();
                var ct = 0;
                foreach (Point p in CenterPointsWithValues.Keys)
                {
                    if (m_lstOfDeleteValues.Contains(ct))
                    {
                        lstOfZValues.Add(DeleteValueFloat);
                        ct++;
                        continue;
                    }
                    int firstEle = centerPointsElementIDs[p];
                    if (firstEle == -1)
                    {
                        lstOfZValues.Add(DeleteValueFloat);
                        ct++;
                        continue;
                    }
                    // The containing element's node values are averaged; each vertex node's Index
                    // selects its value in the step's list.
                    int valueCount = mesh.Elements[firstEle].VerticesCount;
                    float value = 0f;
                    int validCount = 0;
                    bool anyDelVal = true;
                    for (int i = 0; i < valueCount; i++)
                    {
                        var node = (MeshNode)mesh.Elements[firstEle].GetRawData()[i];
                        float zValue = lstzValue[node.Index];
                        // anyDelVal stays true only if every node is deleted; deleted nodes are
                        // left out of the mean, e.g. nodes 2, deleted, 4 give (2+4)/2 = 3.
                        anyDelVal = anyDelVal && zValue == DeleteValueFloat;
                        value += zValue == DeleteValueFloat ? 0 : zValue;
                        validCount += zValue == DeleteValueFloat ? 0 : 1;
                    }
                    if(anyDelVal)
                    {
                        value = DeleteValueFloat;
                    }
                    else
                    {
                        value = value / validCount;
                    }
                    // A flooded-area value for this step overrides the average unless it is the
                    // delete value.
                    var lstOfFloats = floodedAreaValues[p];
                    if (lstOfFloats != null && lstOfFloats.Count > 0)
                    {
                        value = lstOfFloats[j] == DeleteValueFloat ? value : lstOfFloats[j];
                    }
                    var eleValue = CenterPointsWithValues[p];
                    // The result is a depth: the value minus the centre's bed level, floored at 0.
                    // For example, a level of 5.5 over a bed of 4 gives 1.5, and over a bed of 6
                    // gives 0. A deleted bed level or value stays deleted.
                    if(eleValue == DeleteValueFloat)
                    {
                        value = DeleteValueFloat;
                    }
                    else if (value != DeleteValueFloat)
                    {
                        value -= eleValue;
                        value = value < 0 ? 0 : value;
                    }
                    lstOfZValues.Add(value);
                    ct++;
                }
                dictZ.Add(j, lstOfZValues);
            }
            return dictZ;
        }

        /// <summary>
        /// Without a post-processor, each step is written as is to item 1. Otherwise the
        /// post-processor reads water level in the same case in which GenerateDfsuFileFromMeshBathy
        /// chose a water_level item. It maps each centre point to a 2D element and fills deleted
        /// values from the 2D file.
        /// </summary>
        public override void SyncInputTimeStep(DfsuFile dFile, Dictionary<int, List<float>> dictZValues, double time)
        {
            if (PostProcessor == null)
            {               
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    var lstOfZValue = dictZValues[i];
                    dFile.WriteItemTimeStep(1, i, time, lstOfZValue.ToArray());
                }
                return;
            }
            if(InputFile.OutputMesh == 3 && string.IsNullOrEmpty(InputFile.BathymetryFileName))
            {
                PostProcessor.UseWaterLevel = true;
            }
            PostProcessor.BuildMappingIndex(CenterPointsIndex);
            PostProcessor.SyncFilesTimeSteps(dFile, dictZValues, time, m_lstOfDeleteValues);
        }
        #endregion override
    }
}
