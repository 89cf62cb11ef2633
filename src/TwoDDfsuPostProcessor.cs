/*
 * Loads a 2D dfsu result file into a triangle and quadrangle mesh along with its time axis. It
 * then maps the centres of output elements onto that mesh and fills output time steps from it. The
 * constructor reads the file through BuildSearchTree. BuildMappingIndex must run next with the
 * output centre points, because WriteDfsuTimeStep looks up MappingIndex by output element index.
 * SyncFilesTimeSteps picks the 2D item, lines the output time axis up with the 2D one and calls
 * WriteDfsuTimeStep for each output step. Output values that are not deleted are kept; only delete
 * values are replaced by the 2D value at the mapped element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.Solutions.GISManager.Common;
using LANNOLOR.TriangleMesh.Data;

namespace LANNOLOR.FloodMapping.Engine
{
    public class TwoDDfsuPostProcessor : ITwoDPostProcessor
    {
        #region Properties

        public string DfsuFileName { get; set; }

        public DfsuFile DfsuInstance { get; set; }

        /// <summary>
        /// 1-based item number in the 2D file; SyncFilesTimeSteps overwrites it with 0 when the
        /// item does not have the wanted quantity.
        /// </summary>
        public int SelectedItemNumber { get; set; }

        /// <summary>
        /// Delete value of the 2D file; a 2D value equal to it is never used as a fallback.
        /// </summary>
        public float DfsuDeleteValueFloat { get; set; }

        public MeshTriangles MeshTriangles { get; set; }

        public QuadTreeNode SearchTree { get; set; }

        /// <summary>
        /// Output element index to the 2D mesh element found at its centre point, filled by
        /// BuildMappingIndex.
        /// </summary>
        public Dictionary<int, int> MappingIndex { get; set; }

        public int NumberOfTimeSteps { get; set; }

        public double TimeStepInSeconds { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        /// <summary>
        /// Time of each 2D step in order; GetTimeStep stops at the first later entry, so these must
        /// be ascending.
        /// </summary>
        public DateTime[] Times { get; set; }

        /// <summary>
        /// Set before SyncFilesTimeSteps to choose a water level or surface elevation item instead
        /// of a water depth item.
        /// </summary>
        public bool UseWaterLevel { get; set; }

        #endregion

        public TwoDDfsuPostProcessor(string fileName, int item)
        {
            DfsuFileName = fileName;
            SelectedItemNumber = item;
            MeshTriangles = new MeshTriangles();
            // Reads the 2D file before MappingIndex exists, which it does not use. If the name is
            // empty or the file is missing, nothing is loaded, DfsuInstance stays null and no 2D
            // values are ever read.
            BuildSearchTree();
            MappingIndex = new Dictionary<int, int>();
        }

        /// <summary>
        /// Despite its name, this loads the file: the converter is added to the open parameters
        /// before opening. The delete value, step count, step length and step times are then copied
        /// out, and the nodes and elements are copied into MeshTriangles. The quad tree itself is
        /// built in BuildMappingIndex.
        /// </summary>
        public void BuildSearchTree()
        {
            if (!string.IsNullOrEmpty(DfsuFileName) && File.Exists(DfsuFileName))
            {
                var dfsu2DParameters = DfsFileFactory.CreateDefaultParameters();
                dfsu2DParameters.Converters.Add(new LANNOLOR.Generic.MikeZero.DFS.Converters.DfsConvertToUbg());
                var twoDfile = DfsFileFactory.DfsGenericOpen(DfsuFileName, dfsu2DParameters);
                var dfsUFile = new DfsuFile(twoDfile);
                DfsuInstance = dfsUFile;
                DfsuDeleteValueFloat = dfsUFile.DeleteValueFloat;
                NumberOfTimeSteps = dfsUFile.NumberOfTimeSteps;
                TimeStepInSeconds = dfsUFile.TimeStepInSeconds;
                Times = DfsuUtil.GetDateTimes(dfsUFile);
                // First and last 2D step times bound the overlap test in SyncFilesTimeSteps.
                StartTime = Times.First();
                EndTime = Times.Last();
                var lstOfNodes = new List<MeshNode>();
                MeshTriangles.NoTriPoints = dfsUFile.NodeIds.Count();
                for (int i = 0; i < dfsUFile.NodeIds.Count(); i++)
                {
                    // Node numbers are 1-based to match the element table, whose entries are
                    // turned back into list positions with -1 below.
                    var node = new MeshNode(dfsUFile.X[i], dfsUFile.Y[i],
                        dfsUFile.Z[i], i + 1);
                    lstOfNodes.Add(node);
                }
                MeshTriangles.Nodes = lstOfNodes;
                MeshTriangles.NoTriElements = dfsUFile.ElementTable.Count();
                MeshTriangles.PolygonIndex = new List<int>();
                for (int j = 0; j < dfsUFile.ElementTable.Count(); j++)
                {
                    VertexElement ele = new VertexElement();
                    int count = dfsUFile.ElementTable[j].Count();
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
                        // Only 3- and 4-node elements are copied; any other shape adds no element
                        // and no PolygonIndex entry.
                        continue;
                    }
                    var nodeArray = ele.GetRawData();
                    for (int k = 0; k < count; k++)
                    {
                        nodeArray[k] = MeshTriangles.Nodes[dfsUFile.ElementTable[j][k] - 1];
                    }
                    MeshTriangles.PureAddElemt(ele);
                    // One zero PolygonIndex entry per added element keeps that list in step with
                    // the elements.
                    MeshTriangles.PolygonIndex.Add(0);
                }
            }
        }

        /// <summary>
        /// Builds the quad tree over the loaded mesh and records, for each key of input, the
        /// element containing its point. Dictionary.Add throws on a key already present, so a
        /// second call with the same keys fails unless MappingIndex is replaced first.
        /// </summary>
        public void BuildMappingIndex(Dictionary<int, Point> input)
        {
            var quadTree = new QuadTree();
            SearchTree = quadTree.BuildSearchTree(MeshTriangles);

            foreach (var kvp in input)
            {
                var index = quadTree.FindElementIDFromSearchTree(kvp.Value.X, kvp.Value.Y, MeshTriangles, SearchTree);
                MappingIndex.Add(kvp.Key, index);
            }
        }

        public void SyncFilesTimeSteps(DfsuFile dFile, Dictionary<int, List<float>> dictZValues, double time, List<int> lstDeleteValues)
        {
            // The getters keep SelectedItemNumber only when that item has the wanted quantity;
            // otherwise it becomes 0. Later calls then keep returning 0 and WriteDfsuTimeStep
            // reads no 2D data, so only a warning is logged.
            if (UseWaterLevel)
            {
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

            var numSteps = dictZValues.Count;
            // Last output step time is the output start plus (count - 1) steps; for example, 3
            // steps of 600 s end 1200 s after the start.
            var endTime = dFile.StartDateTime.AddSeconds(dFile.TimeStepInSeconds * (dictZValues.Count - 1));
            var startTime = dFile.StartDateTime;

            // Same step count, start and step length: output step i reads 2D step i directly.
            if (numSteps == NumberOfTimeSteps && startTime == StartTime && dFile.TimeStepInSeconds == TimeStepInSeconds)
            {
                // Keys of dictZValues are read as 0 to Count - 1, here and in every branch below.
                for (var i = 0; i < dictZValues.Count; i++)
                {
                    var lstOfZValue = dictZValues[i];
                    WriteDfsuTimeStep(dFile, lstOfZValue, i, time, lstDeleteValues, i);
                }
                return;
            }
            // With no overlap, steps are written with no 2D step, so their delete values stay as
            // they are.
            if (endTime < StartTime || startTime > EndTime)
            {
                SingletonLogger.Instance.Info("Warning: the 2D result dfsu file's timesteps don't overlap that of 1D result file.");
                for (var i = 0; i < dictZValues.Count; i++)
                {
                    var lstOfZValue = dictZValues[i];
                    WriteDfsuTimeStep(dFile, lstOfZValue, i, time, lstDeleteValues);
                }
                return;
            }
            // The output is finer than the 2D file, or its steps are as long: each output step
            // reads the 2D step at or just before its time.
            if (dFile.TimeStepInSeconds <= TimeStepInSeconds)
            {
                for (var i = 0; i < dictZValues.Count; i++)
                {
                    var lstOfZValue = dictZValues[i];
                    // Example: output every 300 s from the 2D start with 2D steps every 600 s.
                    // Step 1 at 300 s meets 600 s first and takes 2D step 0. An output time before
                    // the first 2D time gives -1, so no 2D value is read.
                    var index = GetTimeStep(Times, startTime, i, dFile.TimeStepInSeconds);

                    WriteDfsuTimeStep(dFile, lstOfZValue, i, time, lstDeleteValues, index);
                }
            }
            else if (dFile.TimeStepInSeconds > TimeStepInSeconds)
            {
                // The output is resampled to the 2D step length over the same span. For example, 3
                // output steps of 600 s span 1200 s, which gives total 4 and new steps 0 to 4 at
                // 300 s apart. oriTimes holds the old output times, so each new step takes the
                // output values at or just before it, here 0, 0, 1, 1, 2.
                var span = endTime - startTime;
                var total = Convert.ToInt32(span.TotalSeconds / TimeStepInSeconds);
                var oriTimes = new DateTime[dictZValues.Count];
                for (var i = 0; i < dictZValues.Count; i++)
                {
                    oriTimes[i] = startTime.AddSeconds(dFile.TimeStepInSeconds * i);
                }

                // Changed before writing, so the file's step length and the time passed to each
                // write are the 2D step length.
                dFile.TimeStepInSeconds = TimeStepInSeconds;
                for (int i = 0; i <= total; i++)
                {
                    var step = GetTimeStep(oriTimes, startTime, i, TimeStepInSeconds);
                    var index = GetTimeStep(Times, startTime, i, TimeStepInSeconds);

                    // A new step that finds no output time gets -1, which is not a key, so that
                    // step is not written.
                    if (dictZValues.Keys.Contains(step))
                    {
                        var lstOfZValue = dictZValues[step];
                        WriteDfsuTimeStep(dFile, lstOfZValue, i, dFile.TimeStepInSeconds, lstDeleteValues, index);
                    }
                }
            }

        }

        /// <summary>
        /// Builds one value per output element and writes them as item 1 at the given step.
        /// Elements in lstDeleteValues get the output delete value. Other elements keep their own
        /// value unless it is the delete value; then the 2D value at the mapped element is used, if
        /// it exists and is not the 2D delete value. An inputStep of -1 (the default) or out of
        /// range, or an item number of 0, means no 2D data is read, so such elements stay deleted.
        /// </summary>
        void WriteDfsuTimeStep(DfsuFile dFile, List<float> lstZValues, int step, double time, List<int> lstDeleteValues, int inputStep = -1)
        {
            IDfsItemData item = null;
            if (SelectedItemNumber > 0 && inputStep > -1 && inputStep < NumberOfTimeSteps)
            {
                item = DfsuInstance.ReadItemTimeStep(SelectedItemNumber, inputStep);
            }
            var lstOfValues = new List<float>();
            for (var i = 0; i < dFile.ElementTable.Count(); i++)
            {
                if (lstDeleteValues.Contains(i))
                {
                    lstOfValues.Add(dFile.DeleteValueFloat);
                }
                else
                {
                    // Store a temp value, if water depth and water level in 2D model is 
                    // invalid, then lets use its value as it is (1D value)
                    float tempVal;
                    var value = lstZValues[i];
                    if (value != dFile.DeleteValueFloat)
                    {
                        lstOfValues.Add(value);
                    }
                    else
                    {
                        var tempValue = dFile.DeleteValueFloat;
                        // The indexer throws KeyNotFoundException when element i was never mapped
                        // by BuildMappingIndex.
                        var mapIndex = MappingIndex[i];
                        // A mapIndex of -1 (no containing element) or one past the 2D data is
                        // skipped.
                        if (item != null && item.Data != null && mapIndex < item.Data.Length && mapIndex > -1)
                        {
                            var valueObj = item.Data.GetValue(mapIndex);
                            // The element value is read as an object and parsed from its text into
                            // a float.
                            if (float.TryParse(valueObj.ToString(), out tempVal) && tempVal != DfsuDeleteValueFloat)
                            {
                                tempValue = tempVal;
                            }
                        }

                        lstOfValues.Add(tempValue);
                    }
                }
            }

            dFile.WriteItemTimeStep(1, step, time, lstOfValues.ToArray());
        }

        /// <summary>
        /// Returns the index of the entry equal to startTime + step * stepInSeconds, or of the last
        /// entry before it. A target before the first entry or after the last gives -1. Example:
        /// times 0, 600 and 1200 s with a target of 900 s give 1.
        /// </summary>
        int GetTimeStep(DateTime[] timeList, DateTime startTime, int step, double stepInSeconds)
        {
            var newTime = startTime.AddSeconds(step * stepInSeconds);
            for (int j = 0; j < timeList.Length; j++)
            {
                if (timeList[j] == newTime)
                {
                    return j;
                }
                if (timeList[j] > newTime)
                {
                    return j - 1;
                }
            }
            return -1;
        }


        /// <summary>
        /// Returns SelectedItemNumber when that 1-based item is a water depth quantity, else 0. It
        /// also returns 0 for a missing file, no items, item 0 or an item number past the item
        /// count.
        /// </summary>
        int GetWaterDepthItemNumber()
        {
            if (DfsuInstance == null || DfsuInstance.ItemInfo == null || DfsuInstance.ItemInfo.Count < 1 ||
                SelectedItemNumber == 0 || SelectedItemNumber > DfsuInstance.ItemInfo.Count)
            {
                return 0;
            }

            var item = DfsuInstance.ItemInfo[SelectedItemNumber - 1];

            if (item.Quantity.Item == eumItem.eumIWaterDepth)
            {
                return SelectedItemNumber;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Same checks as the depth getter, but both water level and surface elevation items
        /// qualify.
        /// </summary>
        int GetWaterLevelItemNumber()
        {
            if (DfsuInstance == null || DfsuInstance.ItemInfo == null || DfsuInstance.ItemInfo.Count < 1 ||
                SelectedItemNumber == 0 || SelectedItemNumber > DfsuInstance.ItemInfo.Count)
            {
                return 0;
            }

            var item = DfsuInstance.ItemInfo[SelectedItemNumber - 1];


            if (item.Quantity.Item == eumItem.eumIWaterLevel || item.Quantity.Item == eumItem.eumISurfaceElevation)
            {
                return SelectedItemNumber;
            }
            else
            {
                return 0;
            }
        }
    }
}
