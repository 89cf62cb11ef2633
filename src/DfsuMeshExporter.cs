using System;
using System.Collections.Generic;
using System.Linq;
using ThinkGeo.MapSuite.Core;
using LANNOLOR.TriangleMesh.Data;
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.Generic.MikeZero.DFS;
using System.IO;

namespace LANNOLOR.FloodMapping.Engine
{
    /// <summary>
    /// Builds a mesh from a dfsu result file, then writes per-element values into another dfsu
    /// file, with its time steps lined up against this file's own time steps.
    /// </summary>
    public class DfsuMeshExporter : MeshGenerator
    {
        /// <summary>
        /// The mesh is read at construction, so the file must exist by then; if it doesn't, the
        /// mesh stays empty and DfsuInstance stays null.
        /// </summary>
        public DfsuMeshExporter(string fileName, int item)
        {
            DfsuFileName = fileName;
            SelectedItemNumber = item;
            ExportMesh();
        }
        #region Property
        /// <summary>
        /// Dfsu file name 
        /// </summary>
        public string DfsuFileName { get; set; }
        /// <summary>
        /// Dfsu instance
        /// </summary>
        public DfsuFile DfsuInstance { get; set; }
        /// <summary>
        /// Item number for parameters of water level or water depth
        /// </summary>
        public int SelectedItemNumber { get; set; }
        /// <summary>
        /// This value indicates a deleted value
        /// Use for grid elements that are deleted
        /// </summary>
        public float DfsuDeleteValueFloat { get; set; }
        #endregion
        /// <summary>
        /// Generate the mesh content and save it in provided folder, 
        /// Generally, there are two triangle meshes, one for input files, one for results
        /// To simplify the implementation, currently, I only generate one mesh as results 
        /// applying to two types of file, so result file will only use this mesh instead
        /// </summary>
        /// <param name="meshPath">the path where the mesh is generated</param>
        /// <returns></returns>
        public override string Generate(string meshPath)
        {
            // Writes the mesh under the fixed temporary name inside meshPath, so each call
            // overwrites the last mesh written there.
            string meshFile = Path.Combine(meshPath, meshTempFile);
            MeshData.MeshTriangles.ExportToMesh(meshFile, ProjString, 1);
            return meshFile;
        }
        /// <summary>
        /// Generate mesh from dfsu file
        /// </summary>
        public void ExportMesh()
        {
            //check the file existed or not
            if (!String.IsNullOrEmpty(DfsuFileName) && File.Exists(DfsuFileName))
            {
                // The UBG converter is added before opening, so the file is read with the
                // machine's grid configuration in place of the URS geometry.
                IDfsParameters pars = DfsFileFactory.CreateDefaultParameters();
                //to read ubg: removes the urs geometry but uses machines configuration instead.
                pars.Converters.Add(new LANNOLOR.Generic.MikeZero.DFS.Converters.DfsConvertToUbg());
                IDfsFile iFile = DfsFileFactory.DfsGenericOpen(DfsuFileName, pars);
                //new Dfsu object which giving specific methods
                DfsuFile dFile = new DfsuFile(iFile);
                // The projection is kept so the exported mesh carries the same coordinate system
                // as the dfsu file.
                ProjString = dFile.Projection.WKTString;
                //get the node(i.e. point) information
                //as well as all mesh nodes
                DfsuInstance = dFile;
                // The delete value is kept so input values that carry it can be told apart when
                // filling elements later.
                DfsuDeleteValueFloat = dFile.DeleteValueFloat;
                List<MeshNode> nodes = new List<MeshNode>();
                MeshData.MeshTriangles.NoTriPoints = dFile.NodeIds.Count();
                for (int i = 0; i < dFile.NodeIds.Count(); i++)
                {
                    // Node ids are 1-based, so node i gets id i + 1; element tables refer to nodes
                    // by these ids.
                    MeshNode pt = new MeshNode(dFile.X[i], dFile.Y[i], dFile.Z[i], i + 1);
                    nodes.Add(pt);
                }
                MeshData.MeshTriangles.Nodes = nodes;
 
                //get the triangle information, transform dfsu element into triangle
                MeshData.MeshTriangles.NoTriElements = dFile.ElementTable.Count();
                MeshData.MeshTriangles.PolygonIndex = new List<int>();
                for (int i = 0; i < dFile.ElementTable.Count(); i++)
                {
                    //elements are not always triangle
                    VertexElement eleT = new VertexElement();
                    // Only triangles and quadrangles are kept, and any other element is skipped.
                    // Because of that, the element count set above can be higher than the number
                    // of elements added.
                    int pts = dFile.ElementTable[i].Count();
                    if (pts == 3)
                        eleT = new Triangle();
                    else if (pts == 4)
                        eleT = new Quadrangle();
                    else
                        continue;
                    // The nodes are written straight into the raw node array of the new element.
                    TriNode[] elePoints = eleT.GetRawData();
                    for (int j = 0; j < pts; j++)
                    {
                        // Element tables are 1-based, so subtract 1 to index into Nodes. For
                        // example, a table entry of 5 maps to Nodes[4].
                        elePoints[j] = MeshData.MeshTriangles.Nodes[dFile.ElementTable[i][j] - 1];
                    }
                    //just add the pure element, I will generate mesh afterwards because otherwise
                    //will generate more nodes because of calls to ContainsPoint
                    MeshData.MeshTriangles.PureAddElemt(eleT);
                    // Every element is given polygon index 0, so the whole mesh counts as one
                    // polygon.
                    MeshData.MeshTriangles.PolygonIndex.Add(0);
                }
                // The bounding rectangle is built from node coordinates as (left, top, right,
                // bottom), which is why maxY comes before minY.
                double minX = dFile.X.Min();
                double maxX = dFile.X.Max();
                double minY = dFile.Y.Min();
                double maxY = dFile.Y.Max();
                // OuterArc is only set when the file could be read.
                OuterArc = new RectangleShape(minX, maxY, maxX, minY);
            }
        }
        /// <summary>
        /// Sync time step between different files
        /// </summary>
        /// <param name="dFile"></param>
        /// <param name="dictZValues"></param>
        /// <param name="time"></param>
        public override void SyncInputTimeStep(DfsuFile dFile, Dictionary<int, List<float>> dictZValues, double time)
        {
            //check input item
            if (BathyHandler == null)
            {
                // Without a bathymetry handler, the input item has to be water level or flood
                // water level; with one, it has to be water depth. If the check fails, the item
                // number becomes 0, no input values are read, and deleted elements keep the delete
                // value.
                SelectedItemNumber = GetWaterLevelItemNumber();
                if (SelectedItemNumber == 0)
                {
                    SingletonLogger.Instance.Info("Warning: Need a water level item from the 2D input dfsu file.");
                }
            }
            else
            {
                SelectedItemNumber = GetWaterDepthItemNumber();
                if (SelectedItemNumber == 0)
                {
                    SingletonLogger.Instance.Info("Warning: Need a water depth item from the 2D input dfsu file.");
                }
            }
            // Without an input file every step is written from the result values alone.
            if (DfsuInstance == null)
            {
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    WriteDfsuTimeStep(dFile, dictZValues[i], i, time, -1);
                }
                return;
            }
            //check if all the changed quantities have the same number of time steps and same time steps
            int numSteps = dictZValues.Count;
            // This assumes result steps are equally spaced and the keys run from 0 to Count-1. For
            // example, with 11 steps of 60 s, the end time is start + 600 s.
            DateTime endTime = dFile.StartDateTime.AddSeconds(dFile.TimeStepInSeconds * (dictZValues.Count - 1));
            DateTime startTime = dFile.StartDateTime;
            int numInputSteps = DfsuInstance.NumberOfTimeSteps;
            DateTime[] inputTimeSteps = DfsuUtil.GetDateTimes(DfsuInstance);
            DateTime inputStartTime = inputTimeSteps[0];
            DateTime inputEndTime = inputTimeSteps[inputTimeSteps.Count() - 1];
            // If the count, the start time and the step length are the same, step i in the result
            // is step i in the input.
            if (numSteps == numInputSteps && startTime == inputStartTime && dFile.TimeStepInSeconds == DfsuInstance.TimeStepInSeconds) //same length(time length & time step), just rewrite the value
            {
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    List<float> zValues = dictZValues[i];                   
                    // Each result step is paired with the input step of the same index.
                    WriteDfsuTimeStep(dFile, zValues, i, time, i);
                }
            }
            else if (endTime < inputStartTime || startTime > inputEndTime) //the time is not overlapped, only write Z value      
            {
                // When the time ranges don't overlap, passing -1 as the input step means no input
                // values are read, and deleted elements keep the delete value.
                SingletonLogger.Instance.Info("Warning: the 2D result dfsu file's timesteps don't overlap that of 1D result file.");
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    List<float> zValues = dictZValues[i];
                    WriteDfsuTimeStep(dFile, zValues, i, time, -1);
                }
            }
            else if(dFile.TimeStepInSeconds <= DfsuInstance.TimeStepInSeconds) //0.02s Vs. 2s, or equal steps
            {
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    List<float> zValues = dictZValues[i];
                    // Each finer (or equally long) result step takes the input step at or just
                    // before its time, or -1 if it is past the last input step.
                    int inputStep = GetTimeStep(inputTimeSteps, startTime, i, dFile.TimeStepInSeconds);
                    WriteDfsuTimeStep(dFile, zValues, i, time, inputStep);
                }
            }
            else if (dFile.TimeStepInSeconds > DfsuInstance.TimeStepInSeconds) //2s Vs. 0.02s
            {
                // With a coarser result step, the output is resampled onto the input's finer step.
                // For example, a 60 s span with a 2 s input step gives total = 30, which means 31
                // output steps.
                TimeSpan span = endTime - startTime;
                int total = Convert.ToInt32(span.TotalSeconds / DfsuInstance.TimeStepInSeconds);
                DateTime[] timesBase = new DateTime[dictZValues.Count];
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    timesBase[i] = startTime.AddSeconds(dFile.TimeStepInSeconds * i);
                }
                // The output file's step is changed to the input step before writing, so the step
                // indices written below use the new spacing.
                dFile.TimeStepInSeconds = DfsuInstance.TimeStepInSeconds;
                for (int i = 0; i <= total; i++)
                {
                    // Finds which coarse result step covers fine step i. Steps that fall outside
                    // the result's keys are not written.
                    int index = GetTimeStep(timesBase, startTime, i, DfsuInstance.TimeStepInSeconds);
                    int inputStep = GetTimeStep(inputTimeSteps, startTime, i, DfsuInstance.TimeStepInSeconds);
                    if (dictZValues.Keys.Contains(index))
                    {
                        List<float> zValues = dictZValues[index];
                        // For this call, the time argument is the new step length in seconds, not
                        // the time value passed in by the caller.
                        WriteDfsuTimeStep(dFile, zValues, i, dFile.TimeStepInSeconds, inputStep);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the last entry at or before startTime + step*stepInSeconds. Returns
        /// -1 if the target is before the first entry, and also -1 if it is past the last entry.
        /// </summary>
        private int GetTimeStep(DateTime[] timeList, DateTime startTime, int step, double stepInSeconds)
        {
            DateTime timeToSearch = startTime.AddSeconds(step * stepInSeconds);
            for (int i = 0; i < timeList.Length; i++)
            {
                if (timeList[i] == timeToSearch)
                    return i;
                else if (timeList[i] > timeToSearch)
                    return i - 1;
            }
            return -1;
        }

        /// <summary>
        /// Writes one time step to item 1 of dFile, with each element's value set to the mean of
        /// its node values. inputStep is -1 when there is no matching input step.
        /// </summary>
        public override void WriteDfsuTimeStep(DfsuFile dFile, List<float> lstZValues, int step, double time, int inputStep = -1)
        {
            IDfsItemData itemData = null;
            // Input data is read only when a valid item was chosen and the step is inside the
            // input file's range.
            if (SelectedItemNumber > 0 && inputStep > -1 && inputStep < DfsuInstance.NumberOfTimeSteps)
            {
                itemData = DfsuInstance.ReadItemTimeStep(SelectedItemNumber, inputStep);
            }

            List<float> lstZ = new List<float>();
            for (int i = 0; i < dFile.ElementTable.Count(); i++)
            {
                // Elements that were marked as deleted always get the output file's delete value,
                // whatever their nodes hold.
                if (m_lstOfDeleteValues.Contains(i))
                {
                    lstZ.Add(dFile.DeleteValueFloat);
                    continue;
                }
                int[] indicesOfNodes = dFile.ElementTable[i];
                float z = 0;
                int validNodes = 0;
                bool deleteElement = true;
                foreach (int ind in indicesOfNodes)
                {
                    // Node ids in the element table are 1-based, so subtract 1 to index the node
                    // values.
                    float testValue = lstZValues[ind - 1];
                    deleteElement = deleteElement && (testValue == DeleteValueFloat);
                    // Deleted nodes are left out of the mean. For example, nodes 2, 4 and deleted
                    // give 6/2 = 3.
                    z += (testValue == DeleteValueFloat ? 0 : testValue);
                    validNodes += (testValue == DeleteValueFloat ? 0 : 1);
                }
                //apply this only if z is not a "deletevalue"
                if (!deleteElement)
                    lstZ.Add(z / validNodes);
                else
                {
                    // When every node of an element is deleted, the value falls back to the input
                    // element value at the same index. That value is used only if it parses as a
                    // number and is not the input's delete value.
                    float lastValue = DeleteValueFloat;
                    if (itemData != null && itemData.Data != null && i < itemData.Data.Length)
                    {
                        object obj = itemData.Data.GetValue(i);
                        float input = 0;
                        if (float.TryParse(obj.ToString(), out input) && input != DfsuDeleteValueFloat)
                            lastValue = input;
                    }
                    lstZ.Add(lastValue);
                }
            }
            // Only item 1 is ever written.
            dFile.WriteItemTimeStep(1, step, time, lstZ.ToArray());
        }
        /// <summary>
        /// Get the Water Level item number from the Dfsu input file
        /// </summary>
        /// <returns>the item number of Water Level</returns>
        private int GetWaterLevelItemNumber()
        {
            // Returns SelectedItemNumber only if it is a valid 1-based item of a water level type.
            // Otherwise it returns 0.
            if (DfsuInstance == null || DfsuInstance.ItemInfo == null || 
                DfsuInstance.ItemInfo.Count < 1 || SelectedItemNumber == 0
                || SelectedItemNumber > DfsuInstance.ItemInfo.Count)
                return 0;
            IDfsSimpleDynamicItemInfo dfsItem = DfsuInstance.ItemInfo[SelectedItemNumber - 1];
            if ((int)dfsItem.Quantity.Item == (int)DfsuItems.WaterLevel
                || (int)dfsItem.Quantity.Item == (int)DfsuItems.FloodWaterLevel)
                return SelectedItemNumber;
            return 0;
        }
        /// <summary>
        /// Get the WaterDepth item number
        /// </summary>
        /// <returns></returns>
        private int GetWaterDepthItemNumber()
        {
            // Returns SelectedItemNumber only if it is a valid 1-based item of the water depth
            // type. Otherwise it returns 0.
            if (DfsuInstance == null || DfsuInstance.ItemInfo == null ||
                DfsuInstance.ItemInfo.Count < 1 || SelectedItemNumber == 0
                || SelectedItemNumber > DfsuInstance.ItemInfo.Count)
                return 0;
            IDfsSimpleDynamicItemInfo dfsItem = DfsuInstance.ItemInfo[SelectedItemNumber - 1];
            if ((int)dfsItem.Quantity.Item == (int)DfsuItems.WaterDepth)
                return SelectedItemNumber;
            return 0;
        }
    }
}
