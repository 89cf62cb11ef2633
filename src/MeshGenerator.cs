/*
 * Builds a triangular mesh over a rectangular map area, gives its nodes heights from scatter data,
 * and writes time series of water levels or depths to a dfsu file and then to a gridded dfs2 file.
 * The rectangle constructor seeds MeshData with one closed boundary arc. AddBuildingInfo and
 * SetBreakLines add building outlines and break lines before Generate triangulates and exports a
 * .mesh file, and Interpolate then sets the node z values from a scatter file. GenerateDfsuFile
 * takes per-node value series keyed by time step, adjusts them with flood-area and bathymetry
 * data, averages them onto elements and writes one value set per step; it also keeps the node
 * coordinates that GenerateDfs2File later uses to size the grid. DeleteValueFloat is the one
 * missing-value marker that all these steps compare against.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using ThinkGeo.MapSuite.Core;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.TriangleMesh.Data;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Projections;

namespace LANNOLOR.FloodMapping.Engine
{
    public class MeshGenerator
    {
        #region Private Fields

        private const string proj = "PROJCS[\"UTM-32\",GEOGCS[\"Unused\",DATUM[\"UTM Projections\",SPHEROID[\"WGS 1984\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\",500000],PARAMETER[\"False_Northing\",0],PARAMETER[\"Central_Meridian\",9],PARAMETER[\"Scale_Factor\",0.9996],PARAMETER[\"Latitude_Of_Origin\",0],UNIT[\"Meter\",1]]";

        /// <summary>
        /// File name, inside the folder given to Generate, that receives the triangulated mesh
        /// before any z values are interpolated onto it.
        /// </summary>
        protected const string meshTempFile = "MeshOutputWithoutInerpolation.mesh";

        /// <summary>
        /// Minimum angle passed to Tesselation.SetParameters together with MaxArea and MaxNodes
        /// before each triangulation.
        /// </summary>
        protected const float minAngle = 26;

        /// <summary>
        /// Missing-value marker. Bathymetry and flood-area lookups translate their own missing
        /// values to this number, it is written as the dfsu file's delete value, and every
        /// averaging or depth step skips values equal to it.
        /// </summary>
        protected readonly float DeleteValueFloat = 1e-35f;

        /// <summary>
        /// Node X coordinates taken from the last GenerateDfsuFile call. GenerateDfs2File reads
        /// these together with the Y and Z arrays to get the grid extent, so it only gets a real
        /// extent after a dfsu file has been built.
        /// </summary>
        protected double[] m_MeshXList;

        protected double[] m_meshYList;

        protected float[] m_meshZList;

        /// <summary>
        /// Starts true, so IsPointInsideBuildings can report hits. Generate sets it to false, and
        /// after that every building test returns false.
        /// </summary>
        protected bool m_isBuildingExculded = true;

        /// <summary>
        /// Full, unclipped building polygons from every AddBuildingInfo call, used for
        /// point-in-building tests; only the parts clipped to OuterArc become mesh polygons.
        /// </summary>
        protected List<PolygonShape> m_BuildingsList = new List<PolygonShape>();

        private string m_additionAreaFileName;

        /// <summary>
        /// Element indices that have at least one node inside a building.
        /// UpdateZValuesFromPostProcess appends to this list and never clears it, so repeated calls
        /// accumulate entries.
        /// </summary>
        protected List<int> m_lstOfDeleteValues = new List<int>();

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Leaves OuterArc, MeshPointList, MeshArcList and MeshPolygonList unset, so
        /// AddBuildingInfo does nothing until OuterArc is assigned, and the mesh lists must be
        /// supplied before Generate.
        /// </summary>
        public MeshGenerator()
        {
            MeshData = new MeshEditData();
            MeshData.MeshTriangles = new MeshTriangles();
            MeshData.MeshTriangles.PolygonIndex = new List<int>();
        }

        /// <summary>
        /// Turns the rectangle into one closed mesh arc: the lower-left corner is both the first
        /// and the last end node, and the other three corners, in the order lower-right,
        /// upper-right, upper-left, are inner vertices. Each point also records the arc in its own
        /// arcs list, and this two-way link has to be kept when points are added.
        /// </summary>
        public MeshGenerator(RectangleShape outerArc)
        {
            OuterArc = outerArc;

            MeshPointList lstMeshPoints = new MeshPointList();

            lstMeshPoints.Add(new MeshPoint()
            {
                x = outerArc.LowerLeftPoint.X,
                y = outerArc.LowerLeftPoint.Y,
                z = 0,
                a = 0,
                node = true,
            });
            lstMeshPoints.Add(new MeshPoint()
            {
                x = outerArc.LowerRightPoint.X,
                y = outerArc.LowerRightPoint.Y,
                z = 0,
                a = 0,
                node = false,
            });
            lstMeshPoints.Add(new MeshPoint()
            {
                x = outerArc.UpperRightPoint.X,
                y = outerArc.UpperRightPoint.Y,
                z = 0,
                a = 0,
                node = false,
            });
            lstMeshPoints.Add(new MeshPoint()
            {
                x = outerArc.UpperLeftPoint.X,
                y = outerArc.UpperLeftPoint.Y,
                z = 0,
                a = 0,
                node = false,
            });
            MeshArc arc = new MeshArc();
            arc.first = lstMeshPoints[0];
            arc.first.arcs.Add(arc);
            arc.last = lstMeshPoints[0];
            arc.last.arcs.Add(arc);
            arc.verticies.Add(lstMeshPoints[1]);
            lstMeshPoints[1].arcs.Add(arc);
            arc.verticies.Add(lstMeshPoints[2]);
            lstMeshPoints[2].arcs.Add(arc);
            arc.verticies.Add(lstMeshPoints[3]);
            lstMeshPoints[3].arcs.Add(arc);

            // The boundary polygon is seeded at the lower-left corner, is not protected and uses
            // mesh type 0, unlike the building polygons added later.
            MeshPolygon meshPolygon = GenerateMeshPolygonPrototype("OuterArc", lstMeshPoints[0].x, lstMeshPoints[0].y, false, 0);
            meshPolygon.ArcList.Add(arc);

            MeshPolygonList polygonList = new MeshPolygonList();
            polygonList.Add(meshPolygon);

            MeshData = new MeshEditData();
            // The mesh bounds are taken straight from the rectangle's corners, so m_x0 <= m_x1 and
            // m_y0 <= m_y1 hold for any valid rectangle.
            MeshData.m_x0 = outerArc.LowerLeftPoint.X;
            MeshData.m_x1 = outerArc.UpperRightPoint.X;
            MeshData.m_y0 = outerArc.LowerLeftPoint.Y;
            MeshData.m_y1 = outerArc.UpperRightPoint.Y;

            MeshData.MeshTriangles = new MeshTriangles();
            MeshData.MeshTriangles.PolygonIndex = new List<int>();
            MeshData.MeshPointList = lstMeshPoints;
            MeshData.MeshPolygonList = polygonList;
            // The mesh arc list is assigned the same list instance held by the polygon rather than
            // a new list.
            MeshData.MeshArcList = meshPolygon.ArcList;
        }

        #endregion Public Constructors

        #region Public Properties

        public MeshEditData MeshData { get; set; }

        public double MaxArea { get; set; }

        public int MaxNodes { get; set; }

        public string ProjString { get; set; }

        public IBathymetryHandler BathyHandler { get; set; }

        public ToolInputPfsFile InputFile { get; set; }

        public AdditionFloodAreas FloodedAreas { get; set; }

        /// <summary>
        /// Each assignment builds a new AdditionFloodAreas from the file name, which replaces any
        /// cross-section water levels already added through SetAdditionalFloodAreaValues.
        /// </summary>
        public string AdditionAreaFileName
        {
            get
            {
                return m_additionAreaFileName;
            }
            set
            {
                m_additionAreaFileName = value;
                FloodedAreas = new AdditionFloodAreas(value);
            }
        }

        public RectangleShape OuterArc { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// The handler created here is what GetBathymetryValue queries. Its presence also decides
        /// whether GenerateDfsuFile writes water depth or water level.
        /// </summary>
        public void SetBathymetryFile(string fileName, int itemNo)
        {
            Bathymetry bathymetry = new Bathymetry(fileName, itemNo);
            BathyHandler = bathymetry.CreateBathymetryHandler();
        }

        /// <summary>
        /// Converts each multiline into one breaker line. Its first and last points are the start
        /// and end of the whole multiline, and every vertex of every part line, ends included, is
        /// added in order as a middle vertex. A null or empty list returns early and leaves any
        /// existing break lines in place; otherwise the existing list is replaced.
        /// </summary>
        public void SetBreakLines(List<MultilineShape> lstBreakLines)
        {
            if (lstBreakLines == null || lstBreakLines.Count < 1)
            {
                return;
            }

            BreakerLineList BreakerLineList = new BreakerLineList();
            foreach (MultilineShape item in lstBreakLines)
            {
                BreakerLine bLine = new BreakerLine();
                BreakerLinePoint beginPiont = new LANNOLOR.TriangleMesh.Data.BreakerLinePoint();
                PointShape beginVertex = item.GetPointOnALine(StartingPoint.FirstPoint, 0);
                beginPiont.x = beginVertex.X;
                beginPiont.y = beginVertex.Y;
                BreakerLinePoint endPoint = new LANNOLOR.TriangleMesh.Data.BreakerLinePoint();
                PointShape endVertex = item.GetPointOnALine(StartingPoint.LastPoint, 0);
                endPoint.x = endVertex.X;
                endPoint.y = endVertex.Y;
                bLine.first = beginPiont;
                bLine.last = endPoint;

                foreach (LineShape subItem in item.Lines)
                {
                    foreach (Vertex subPointItem in subItem.Vertices)
                    {
                        BreakerLinePoint middlePoint = new BreakerLinePoint();
                        middlePoint.x = subPointItem.X;
                        middlePoint.y = subPointItem.Y;
                        bLine.verticies.Add(middlePoint);
                    }
                }
                BreakerLineList.Add(bLine);
            }

            MeshData.BreakerLineList = BreakerLineList;
        }

        /// <summary>
        /// Triangulates the current points, arcs and polygons and writes the result to
        /// meshPath/MeshOutputWithoutInerpolation.mesh, returning that path. An error message equal
        /// to "input data could not be triangulated", compared without case, aborts with an
        /// exception; any other non-empty message is only logged as a warning.
        /// </summary>
        public virtual string Generate(string meshPath)
        {
            // From here on IsPointInsideBuildings returns false, so UpdateZValuesFromPostProcess
            // marks no element as lying inside a building.
            m_isBuildingExculded = false;
            string meshOut = Path.Combine(meshPath, meshTempFile);
            Tesselation.SetParameters(minAngle, MaxArea, MaxNodes);
            string errMsg = string.Empty;
            MeshData.MeshTriangles.FromTriangulateIOStruct(MeshData.MeshPointList, MeshData.MeshArcList, MeshData.MeshPolygonList, ref errMsg);
            if (errMsg.ToLowerInvariant() == "input data could not be triangulated")
            {
                throw new Exception("Could not generate output mesh, please check your settings.");
            }

            if (!string.IsNullOrEmpty(errMsg))
            {
                SingletonLogger.Instance.Info("Warning: " + errMsg);
            }

            MeshData.MeshTriangles.ExportToMesh(meshOut, this.ProjString, 1);
            return meshOut;
        }

        /// <summary>
        /// Default interpolation settings: linear triangulation, values truncated to the range
        /// -1e33 to 1e33, and an Extrapolate value of 1e-35, the same magnitude as
        /// DeleteValueFloat.
        /// </summary>
        public void Interpolate(string meshFile, string scatterFile)
        {
            InterpolationOptionDef iOptionDef = new InterpolationOptionDef();
            //Use Linear Trangulation Method to interpolate values among z values.
            iOptionDef.Method = InterpolationOptionDef.InterpolationMethodEnum.LinearTriangulation;
            iOptionDef.SetTruncate(true, -1e33, 1e33);
            iOptionDef.SetCopyValue(false, 100);
            //Interpolate outside covex hull
            iOptionDef.Extrapolate = 1e-35;
            iOptionDef.SetNaturalNeighborOptions(true, 1000);
            iOptionDef.BoundaryMethod = InterpolationOptionDef.BoundaryMethodEnum.MinimumValue;
            iOptionDef.InverseDistanceWeightedP = 2;
            Interpolate(meshFile, scatterFile, iOptionDef);
        }

        /// <summary>
        /// Replaces the scatter file list with this single file, writes an interpolation input file
        /// next to the mesh (for example out.mesh gives out.input), and runs the interpolation on
        /// MeshData.MeshTriangles.
        /// </summary>
        public void Interpolate(string meshFile, string scatterFile, InterpolationOptionDef iOptionDef)
        {
            LANNOLOR.TriangleMesh.Data.XYZFile primFile = new LANNOLOR.TriangleMesh.Data.XYZFile();
            primFile.SetPath(scatterFile);
            primFile.SetProjection(this.ProjString, "");
            MeshData.ScatterDataFileList.Clear();
            MeshData.ScatterDataFileList.Add(primFile);
            MeshData.MapProj = this.ProjString;

            string inputFile = Path.ChangeExtension(meshFile, "input");
            Interpolation.WriteInputFile(inputFile, MeshData, iOptionDef);
            Interpolation.InterpolateMesh(inputFile, MeshData.MeshTriangles);

            // Returns only after MeshTriangles.IsInUse turns false, checking once a second; there
            // is no timeout, so a flag that never clears blocks the caller.
            while (MeshData.MeshTriangles.IsInUse)
            {
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Copies the current triangulation into a new 2D dfsu file, sets its time axis from the
        /// scatter generator, adds one item, and then writes all time steps from dictZValues. The
        /// file is closed even when post-processing or writing throws.
        /// </summary>
        public virtual void GenerateDfsuFile(string fileName, ScatterDataGenerator scatterGenerator, Dictionary<int, List<float>> dictZValues)
        {
            DfsuBuilder Builder = DfsuBuilder.Create(DfsuFileType.Dfsu2D);

            DfsFactory factory = new DfsFactory();

            Builder.SetProjection(factory.CreateProjection(this.ProjString));

            List<MeshNode> meshNodes = MeshData.MeshTriangles.Nodes;
            int numNodes = meshNodes.Count;

            int[] nIDs = new int[numNodes];
            double[] x = new double[numNodes];
            double[] y = new double[numNodes];
            float[] z = new float[numNodes];
            int[] codes = new int[numNodes];
            for (int n = 0; n < numNodes; n++)
            {
                MeshNode node = meshNodes[n];
                // Node ids in the file are one-based (node n gets id n + 1), while each node's own
                // ID is stored as its code.
                nIDs[n] = n + 1;
                x[n] = node.x;
                y[n] = node.y;
                z[n] = node.z;
                codes[n] = node.ID;
            }

            // Kept for GenerateDfs2File, which derives the grid extent and spacing from these
            // arrays.
            m_MeshXList = x;
            m_meshYList = y;
            m_meshZList = z;

            Builder.SetNodes(x, y, z, codes);
            Builder.SetNodeIds(nIDs);


            List<VertexElement> meshElements = MeshData.MeshTriangles.Elements;
            int[][] elementTable = new int[meshElements.Count][];
            int[] elementIds = new int[meshElements.Count];
            for (int n = 0; n < meshElements.Count; n++)
            {
                int numVerticies = 0;
                // Triangles contribute three node references and quadrangles four; the zero-based
                // node Index is turned into a one-based id to match the node ids set above.
                if (meshElements[n] is Triangle)
                {
                    numVerticies = 3;
                }
                else if (meshElements[n] is Quadrangle)
                {
                    numVerticies = 4;
                }
                else
                {
                    continue;
                }
                List<int> element = new List<int>(numVerticies);
                for (int v = 0; v < numVerticies; v++)
                {
                    int vID = ((MeshNode)meshElements[n].GetRawData()[v]).Index + 1;
                    element.Add(vID);
                }
                elementTable[n] = element.ToArray();

                elementIds[n] = n + 1;
            }
            Builder.SetElements(elementTable);
            Builder.SetElementIds(elementIds);

            Builder.SetTimeInfo(scatterGenerator.StartTime, scatterGenerator.TimeStepInSeconds);

            // With a bathymetry handler the item is water depth, in the water-level quantity's
            // unit; without one it is water level. This matches UpdateZValuesFromPostProcess,
            // which subtracts bathymetry only when a handler exists.
            if (BathyHandler != null)
                Builder.AddDynamicItem("water_depth", new eumQuantity(eumItem.eumIWaterDepth, scatterGenerator.WLQuantity.EumQuantity.Unit));
            else
                Builder.AddDynamicItem("water_level", scatterGenerator.WLQuantity.EumQuantity);

            DfsuFile dFile = Builder.CreateFile(fileName);
            try
            {
                dFile.DeleteValueFloat = DeleteValueFloat;

                // Post-processing changes the per-node lists in place before any step is written,
                // so the flood-area overrides and depth conversion show up in every time step.
                UpdateZValuesFromPostProcess(ref dictZValues, dFile);

                SyncInputTimeStep(dFile, dictZValues, scatterGenerator.TimeStepInSeconds);
            }
            finally
            {
                dFile.Close();
            }
        }

        /// <summary>
        /// Writes one time step per dictionary entry, looking up keys 0 to Count - 1 in order, so
        /// the keys must be exactly these consecutive integers or the lookup throws.
        /// </summary>
        public virtual void SyncInputTimeStep(DfsuFile dFile, Dictionary<int, List<float>> dictZValues, double time)
        {
            int count = dictZValues.Count;

            for (int step = 0; step < count; step++)
            {
                List<float> lstZValues = dictZValues[step];
                WriteDfsuTimeStep(dFile, lstZValues, step, time, -1);
            }
        }

        /// <summary>
        /// Averages node values onto each element in ElementTable order. Values equal to
        /// DeleteValueFloat are left out of both the sum and the count: nodes 2.0, 4.0 and a delete
        /// value give 6.0 / 2 = 3.0. An element whose nodes are all delete values gets
        /// DeleteValueFloat. The result is written as item 1 at the given step.
        /// </summary>
        public virtual void WriteDfsuTimeStep(DfsuFile dFile, List<float> lstZValues, int step, double time, int inputStep = -1)
        {
            List<float> wValues = new List<float>();
            float elementZValue = 0;
            int validNodes = 0;
            bool isElementWaterLevelDeletValue = true;

            foreach (int[] nodes in dFile.ElementTable)
            {
                elementZValue = 0;
                validNodes = 0;
                isElementWaterLevelDeletValue = true;
                foreach (int n in nodes)
                {
                    // Element table entries are one-based node ids, so n - 1 is the index into the
                    // per-node list.
                    float waterLevel = lstZValues[n - 1];
                    isElementWaterLevelDeletValue = isElementWaterLevelDeletValue && waterLevel == DeleteValueFloat;
                    elementZValue += waterLevel == DeleteValueFloat ? 0 : waterLevel;
                    validNodes += waterLevel == DeleteValueFloat ? 0 : 1;
                }

                if (!isElementWaterLevelDeletValue)
                {
                    wValues.Add(elementZValue / validNodes);
                }
                else
                {
                    wValues.Add(DeleteValueFloat);
                }
            }
            dFile.WriteItemTimeStep(1, step, time, wValues.ToArray());
        }

        /// <summary>
        /// First pass: for every node used by any element it caches one bathymetry value and one
        /// flood-area series, and records elements that touch a building. Second pass: for each
        /// time step it overrides node values with the flood-area series where that has data, then,
        /// with a bathymetry handler, turns levels into depths clamped at zero. For example, level
        /// 5.2 over bathymetry 4.0 gives 1.2, and level 3.0 over 4.0 gives 0.
        /// </summary>
        public virtual void UpdateZValuesFromPostProcess(ref Dictionary<int, List<float>> dictZValues, DfsuFile dFile)
        {
            Dictionary<int, float> dictBathValue = new Dictionary<int, float>();
            Dictionary<int, List<float>> dictFloodAreaValue = new Dictionary<int, List<float>>();
            for (int eleIndex = 0; eleIndex < dFile.ElementTable.Length; eleIndex++)
            {
                int[] vertexList = dFile.ElementTable[eleIndex];
                bool isInsideBuildings = false;
                foreach (int item in vertexList)
                {
                    double x = dFile.X[item - 1];
                    double y = dFile.Y[item - 1];

                    // Nodes shared by several elements are looked up only once; the dictionaries
                    // are keyed by zero-based node index.
                    if (!dictBathValue.ContainsKey(item - 1))
                    {
                        float bathValue = GetBathymetryValue(x, y);
                        dictBathValue.Add(item - 1, bathValue);

                        List<float> lstFloodedAwalues = GetFloodedAreaValue(x, y);
                        dictFloodAreaValue.Add(item - 1, lstFloodedAwalues);
                    }

                    // One node inside a building is enough to mark the whole element, and after
                    // that the remaining nodes are not tested again.
                    if (!isInsideBuildings && IsPointInsideBuildings(x, y))
                    {
                        isInsideBuildings = true;
                    }
                }

                if (isInsideBuildings)   //Only set delete values to elements or points.
                    m_lstOfDeleteValues.Add(eleIndex);
            }
            #region Count
            // Each list is indexed by node here, and only nodes cached in the first pass are
            // changed, so nodes that no element uses keep their input values.
            for (int tIndex = 0; tIndex < dictZValues.Count; tIndex++)
            {
                List<float> wlValues = dictZValues[tIndex];
                for (int elementIndex = 0; elementIndex < wlValues.Count; elementIndex++)
                {
                    if (dictBathValue.ContainsKey(elementIndex))
                    {
                        List<float> lstAdditionalWl = dictFloodAreaValue[elementIndex];
                        // A non-empty flood-area series must have an entry for every time step in
                        // dictZValues; a delete value in the series keeps the input level.
                        if (lstAdditionalWl.Count > 0)
                        {
                            wlValues[elementIndex] = lstAdditionalWl[tIndex] == DeleteValueFloat ? wlValues[elementIndex] : lstAdditionalWl[tIndex];
                        }

                        float wlBath = dictBathValue[elementIndex];
                        // A missing bathymetry value turns the node into a delete value, whatever
                        // its level. Without a handler neither branch runs and levels pass through
                        // unchanged.
                        if (wlBath == DeleteValueFloat && BathyHandler != null)
                        {
                            wlValues[elementIndex] = DeleteValueFloat;
                        }
                        else if (wlValues[elementIndex] != DeleteValueFloat && BathyHandler != null)
                        {
                            wlValues[elementIndex] = wlValues[elementIndex] - wlBath;
                            wlValues[elementIndex] = wlValues[elementIndex] < 0 ? 0 : wlValues[elementIndex];
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Per-step version of the flood-area override: returns the flood-area level at (x, y) for
        /// this step when there is one, and otherwise the value passed in.
        /// </summary>
        protected float GetPostProcessZValue(float dZValue, double x, double y, int step)
        {
            if (this.FloodedAreas != null)
            {
                float wlAfterTransfer = GetFloodedAreaValue(x, y, step);
                dZValue = wlAfterTransfer == DeleteValueFloat ? dZValue : wlAfterTransfer;
            }
            return dZValue;
        }

        /// <summary>
        /// Returns DeleteValueFloat when no handler is set or when the handler reports its own
        /// delete value, so callers only ever compare against one marker.
        /// </summary>
        public float GetBathymetryValue(double x, double y)
        {
            if (BathyHandler == null) return DeleteValueFloat;

            float bathValue = BathyHandler.GetZValue(x, y);
            if (bathValue == BathyHandler.GetBathyDeleteValue())
            {
                return DeleteValueFloat;
            }
            return bathValue;
        }

        /// <summary>
        /// Maps the flood-area source's own delete value to DeleteValueFloat, and also returns it
        /// when no flood areas are loaded.
        /// </summary>
        public float GetFloodedAreaValue(double x, double y, int timestep)
        {
            if (this.FloodedAreas == null) return DeleteValueFloat;

            float wl = FloodedAreas.GetZValue(x, y, timestep);

            return wl == FloodedAreas.DeleteValueFloat ? DeleteValueFloat : wl;
        }

        /// <summary>
        /// Never returns null: an empty list stands for no flood-area data at this point, which
        /// UpdateZValuesFromPostProcess treats as no override.
        /// </summary>
        public List<float> GetFloodedAreaValue(double x, double y)
        {
            if (this.FloodedAreas == null) return new List<float>();

            List<float> lstWl = FloodedAreas.GetZValues(x, y);
            return lstWl == null ? new List<float>() : lstWl;
        }

        /// <summary>
        /// Registers each profile's water levels under a numeric cross-section id. The id is the
        /// second space-separated token when there is more than one, so "CS 12" and "12" both give
        /// 12. Ids that do not parse are skipped, and when an id repeats only the first profile is
        /// kept.
        /// </summary>
        public void SetAdditionalFloodAreaValues(List<XSProfile> lstProfile)
        {
            if (FloodedAreas == null || lstProfile == null || lstProfile.Count < 1) return;

            foreach (var pro in lstProfile)
            {
                if (pro.CSProfile != null)
                {
                    int csId = 0;
                    string[] arrId = pro.CSProfile.ID.Split(' ');
                    string id = arrId.Length > 1 ? arrId[1] : pro.CSProfile.ID;

                    if (int.TryParse(id, out csId) && !FloodedAreas.CrossSectionIDPairWithWaterLevels.ContainsKey(csId))
                    {
                        FloodedAreas.CrossSectionIDPairWithWaterLevels.Add(csId, pro.WaterLevelDictionary);
                    }
                }
            }
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Fills in the fixed settings shared by the boundary and building polygons; only the name,
        /// seed point, protection flag and mesh type differ between callers.
        /// </summary>
        private MeshPolygon GenerateMeshPolygonPrototype(string name, double x, double y, bool isProtected = false, int meshType = 0)
        {
            MeshPolygon polygon = new MeshPolygon()
            {
                Name = name,
                x = x,
                y = y,
                MeshType = meshType,
                ProtectMesh = isProtected,
                StartArcID = -1,
                EndArcID = -1,
                MaximumArea = 1f,
                LocalMaximumArea = false,
                QuadType = 0,
                QuadConstraint = true,
                QuadLengthS = 1000,
                QuadLengthT = 1000,
                PointsCount = 0,
                ElementsCount = 0,
                Interval_Nt = 0,
                IsSeperated = false,
                Quad_interpolationType = 0,
                Quad_nExtrapolateBeyondConvexHull = 1,
                Quad_boundingWindowSize = 1000,
                Quad_nPvalue = 2,
                Quad_nQvalue = 2,
                Quad_nSetValues = 0,
                Quad_maxDistance = 10,
            };

            return polygon;
        }

        /// <summary>
        /// Needs an existing file and OuterArc. Each multipolygon feature's full polygons go into
        /// m_BuildingsList, while its intersection with OuterArc is added to the mesh as closed
        /// arcs, one per clipped polygon, built only from outer rings, so holes are not added. Logs
        /// a warning when no clipped polygon remains.
        /// </summary>
        public void AddBuildingInfo(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName)
                && File.Exists(fileName)
                && this.OuterArc != null)
            {
                bool hasBuilding = false;
                var buildings = this.GetShapeFileInfo(fileName);
                foreach (var item in buildings)
                {
                    m_BuildingsList.AddRange(item.Polygons);
                    MultipolygonShape multiPolygon = item.GetIntersection(OuterArc);

                    if (multiPolygon != null && multiPolygon.Polygons.Count >= 1)
                    {
                        foreach (PolygonShape ploygon in multiPolygon.Polygons)
                        {
                            hasBuilding = true;
                            Collection<Vertex> polyPoints = ploygon.OuterRing.Vertices;

                            #region first point
                            // As in the boundary arc, the first ring vertex is the arc's start and
                            // end node, and the remaining ring vertices become inner vertices
                            // linked back to the arc.
                            MeshPoint firstPoint = new MeshPoint()
                            {
                                x = polyPoints[0].X,
                                y = polyPoints[0].Y,
                                z = 0,
                                a = 0,
                                node = true,
                            };

                            this.MeshData.MeshPointList.Add(firstPoint);
                            MeshArc arc = new MeshArc();
                            arc.first = firstPoint;
                            arc.first.arcs.Add(arc);
                            arc.last = firstPoint;
                            arc.last.arcs.Add(arc);
                            #endregion

                            #region other points
                            for (int i = 1; i < polyPoints.Count; i++)
                            {
                                MeshPoint currPoint = new MeshPoint()
                                {
                                    x = polyPoints[i].X,
                                    y = polyPoints[i].Y,
                                    z = 0,
                                    a = 0,
                                    node = false,
                                };
                                this.MeshData.MeshPointList.Add(currPoint);

                                arc.verticies.Add(currPoint);
                                currPoint.arcs.Add(arc);
                            }
                            #endregion

                            #region Generate Mesh Polygon
                            var centerPoint = ploygon.GetCenterPoint();
                            // The building polygon is named by the shape's Id, seeded at its
                            // center point, protected and given mesh type 1.
                            MeshPolygon meshPolygon = this.GenerateMeshPolygonPrototype(ploygon.Id, centerPoint.X, centerPoint.Y, true, 1);
                            meshPolygon.ArcList.Add(arc);
                            #endregion

                            this.MeshData.MeshArcList.Add(arc);
                            this.MeshData.MeshPolygonList.Add(meshPolygon);

                        }
                    }
                }

                if (!hasBuilding)
                {
                    SingletonLogger.Instance.Info("Warning: There is no building shape that is inside output map's boundary.");
                }
            }
        }

        /// <summary>
        /// Linear scan over every stored building polygon, returning on the first one that contains
        /// the point; returns false when the building test is switched off or no buildings are
        /// loaded.
        /// </summary>
        protected bool IsPointInsideBuildings(double x, double y)
        {
            if (!m_isBuildingExculded || m_BuildingsList.Count < 1)
            {
                return false;
            }
            PointShape point = new PointShape(x, y);
            foreach (var ploygon in m_BuildingsList)
            {
                if (point.IsWithin(ploygon))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads every feature from the shape file but keeps only multipolygon shapes, so features
        /// of any other type are skipped. The layer is closed in the finally block even if reading
        /// throws.
        /// </summary>
        public List<MultipolygonShape> GetShapeFileInfo(string shapeFile)
        {
            List<MultipolygonShape> lstPolygonShape = new List<MultipolygonShape>();
            ShapeFileFeatureLayer sfLayer = new ShapeFileFeatureLayer(shapeFile);
            sfLayer.RequireIndex = false;
            sfLayer.Open();
            try
            {
                sfLayer.GetShapeFileType();
                var fSource = sfLayer.FeatureSource;
                foreach (var feature in fSource.GetAllFeatures(ReturningColumnsType.AllColumns))
                {
                    WellKnownType shapeType = feature.GetWellKnownType();
                    if (shapeType == WellKnownType.Multipolygon)
                    {
                        MultipolygonShape multipolygonShape = feature.GetShape() as MultipolygonShape;
                        lstPolygonShape.Add(multipolygonShape);
                    }
                }
            }
            finally
            {
                sfLayer.Close();
            }

            return lstPolygonShape;
        }

        /// <summary>
        /// Joins the unused cross-section ids with ", " (for example "3, 7"); returns an empty
        /// string when there are no flood areas or no unused ids.
        /// </summary>
        public string GetUnusedCrossSectionIds()
        {
            string ids = string.Empty;
            if (this.FloodedAreas != null)
            {
                var idList = FloodedAreas.GetUnusedCSIDs();
                if (idList != null && idList.Count > 0)
                {
                    ids = string.Join(", ", idList);
                }
            }
            return ids;
        }

        /// <summary>
        /// Grids the dfsu results into a dfs2 file. With stored node coordinates it sets rotation
        /// and origin from the lower-left extent corner, chooses the cell counts J and K from the
        /// user's size, a 2D result grid, the bathymetry file or the mesh's mean element size, and
        /// derives spacing from them. Without stored coordinates it uses zero rotation and origin
        /// and unit spacing.
        /// </summary>
        public void GenerateDfs2File(string dfs2FileName, string dfsuFileName)
        {
            Dfs2Generator g = new Dfs2Generator();

            g.InputDfsuFileName = dfsuFileName;
            g.OutputDfs2FileName = dfs2FileName;

            g.Projection = ProjString;

            g.LandValue = 10;

            // The preset 20 x 20 x 20 counts apply only outside bathymetry discretization, and
            // they are overwritten below whenever node extents exist.
            if (InputFile.OutputMesh != (int)OutputMeshType.UseBathymetryDiscretization)
            {
                g.J = 20;
                g.K = 20;
                g.L = 20;
            }

            if (m_MeshXList != null && m_MeshXList.Length > 0)
            {
                double minx = m_MeshXList.Min();
                double maxx = m_MeshXList.Max();
                double miny = m_meshYList.Min();
                double maxy = m_meshYList.Max();
                float minz = m_meshZList.Min();
                float maxz = m_meshZList.Max();

                MapProjection proj = new MapProjection(ProjString, true);

                double longitude;
                double latitude;
                // The lower-left extent corner is turned into geographic coordinates, and the grid
                // convergence there becomes the dfs2 rotation.
                proj.Proj2Geo(minx, miny, out longitude, out latitude);
                double convergence = proj.GetConvergence(longitude, latitude);

                g.Rotation = convergence;
                g.Latitude = latitude;
                g.Longitude = longitude;

                bool isSet = false;

                if (InputFile.UserSpecifiedSize == true)
                {
                    g.J = (int)((maxx - minx) / InputFile.OutputWidth);
                    g.K = (int)((maxy - miny) / InputFile.OutputHeight);
                    isSet = true;
                }
                else if (InputFile.OutputMesh == (int)OutputMeshType.UseRelevantDiscretization)
                {
                    // Uses the first 2D result file with a .dfs2 extension, compared without case;
                    // its cell size is used only when its spatial axis is an equidistant 2D axis.
                    ResultFileInfo input2D = InputFile.TwoDResultsFile.Find(result => new FileInfo(result.FileName).Extension.ToLower() == ".dfs2");

                    if (input2D != null)
                    {
                        QuadrMeshExporter exporter = new QuadrMeshExporter(input2D.FileName, input2D.Item);
                        var axis = exporter.Dfs2Instance.SpatialAxis as IDfsAxisEqD2;
                        if (axis != null)
                        {
                            g.J = (int)((maxx - minx) / axis.Dx);
                            g.K = (int)((maxy - miny) / axis.Dy);
                            isSet = true;
                        }
                    }
                }
                else if (InputFile.OutputMesh == (int)OutputMeshType.UseBathymetryDiscretization)
                {
                    if (new FileInfo(InputFile.BathymetryFileName).Extension.ToLower() == ".dfs2")
                    {
                        Dfs2File bathDfs2 = DfsFileFactory.Dfs2FileOpen(InputFile.BathymetryFileName);

                        // The bathymetry grid's spacing is used only when the item number is in
                        // range and the axis is equidistant 2D; otherwise the fallback below
                        // applies.
                        if (InputFile.BathyItem > 0 && InputFile.BathyItem <= bathDfs2.ItemInfo.Count
                            && bathDfs2.SpatialAxis.AxisType == SpaceAxisType.EqD2)
                        {
                            IDfsAxisEqD2 axis = (IDfsAxisEqD2)bathDfs2.SpatialAxis;
                            g.J = (int)((maxx - minx) / axis.Dx);
                            g.K = (int)((maxy - miny) / axis.Dy);
                            isSet = true;
                        }
                    }
                    else if (new FileInfo(InputFile.BathymetryFileName).Extension.ToLower() == ".mesh")
                    {
                        MeshEditData med = new MeshEditData();
                        med.MeshTriangles.LoadMesh(InputFile.BathymetryFileName);

                        // The cell size is the square root of the mean element area, for example a
                        // mean area of 100 gives ds = 10, and an extent of 1000 then gives J =
                        // 100.
                        double area = med.MeshTriangles.Elements.Average(ele => ele.GetArea());
                        double ds = Math.Sqrt(area);
                        g.J = (int)((maxx - minx) / ds);
                        g.K = (int)((maxy - miny) / ds);
                        isSet = true;
                    }
                }

                // Fallback when nothing above set the counts: the same mean-area rule, applied to
                // the mesh just built.
                if (!isSet)
                {
                    double area = MeshData.MeshTriangles.Elements.Average(ele => ele.GetArea());
                    double ds = Math.Sqrt(area);
                    g.J = (int)((maxx - minx) / ds);
                    g.K = (int)((maxy - miny) / ds);
                }

                // Spacing divides the extent by count - 1, so the first and last grid lines fall
                // on the extent edges: an extent of 1000 with J = 100 gives DX = 1000 / 99, about
                // 10.1. A zero extent gives spacing 1.
                g.DX = maxx == minx ? 1 : (float)(maxx - minx) / (g.J - 1);
                g.DY = maxy == miny ? 1 : (float)(maxy - miny) / (g.K - 1);
                g.DZ = maxz == minz ? 1 : (maxz - minz) / (g.L - 1);
            }
            else
            {
                g.Rotation = 0;
                g.Latitude = 0;
                g.Longitude = 0;

                g.DX = 1;
                g.DY = 1;
                g.DZ = 1;
            }

            g.Generate(dfs2FileName);
        }

        #endregion Protected Methods
    }
}
