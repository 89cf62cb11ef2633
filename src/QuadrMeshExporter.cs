/*
 * Builds a quadrangle mesh from an elevation grid file and writes dfsu result values per element.
 * Elements whose nodes all carry the delete value are filled from the grid file's own time steps.
 * The constructor runs ExportQuadrMesh at once, so Dfs2Instance and QuadrDeleteValueFloat are set
 * only when the file exists, and the mesh and OuterArc only when the file is also georeferenced.
 * SyncInputTimeStep checks the selected item's quantity, then decides which grid time step each
 * output step reads and passes it to WriteDfsuTimeStep, which averages node values into element
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ThinkGeo.MapSuite.Core;
using LANNOLOR.TriangleMesh.Data;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;
using System.Runtime.CompilerServices;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.MHydro.CatchmentDelineation.GUI;
using LANNOLOR.MHydro.CatchmentDelineation.Data;

namespace LANNOLOR.FloodMapping.Engine
{
    public class QuadrMeshExporter : MeshGenerator
    {
        public string Dfs2FileName { get; set; }
        public Dfs2File Dfs2Instance { get; set; }
        /// <summary>
        /// One-based item index into the grid file, where 0 means no item. SyncInputTimeStep resets
        /// it to 0 when the item's quantity does not match.
        /// </summary>
        public int SelectedItemNumber { get; set; }
        public float QuadrDeleteValueFloat { get; set; }
        public QuadrMeshExporter(string fileName, int item)
        {
            Dfs2FileName = fileName;
            this.SelectedItemNumber = item;
            ExportQuadrMesh();
        }

        public override string Generate(string meshPath)
        {
            // Export quadrangle mesh
            var meshFile = Path.Combine(meshPath, meshTempFile);
            MeshData.MeshTriangles.ExportToMesh(meshFile, ProjString, 1);
            return meshFile;
        }

        public void ExportQuadrMesh()
        {
            if (!string.IsNullOrEmpty(Dfs2FileName) && File.Exists(Dfs2FileName))
            {
                // The file is opened twice. The generic reader with a converter is kept as
                // Dfs2Instance for time-step reads, and the elevation raster supplies the cells
                // that define the mesh.
                IDfsParameters dfsParameters = DfsFileFactory.CreateDefaultParameters();
                dfsParameters.Converters.Add(new LANNOLOR.Generic.MikeZero.DFS.Converters.DfsConvertToUbg());
                IDfsFile dfsFile = DfsFileFactory.DfsGenericOpen(Dfs2FileName, dfsParameters);
                Dfs2Instance = new Dfs2File(dfsFile);
                QuadrDeleteValueFloat = Dfs2Instance.FileInfo.DeleteValueFloat;

                bool isGeoreferenced;
                var elevationRaster = Dfs2FileRasterElevationFactory.OpenDfs2File(Dfs2FileName, 1, out isGeoreferenced);
                // A grid without georeference yields no mesh and no OuterArc, though Dfs2Instance
                // stays open for reads.
                if (isGeoreferenced)
                {
                    MeshData.MeshTriangles.CreateQuadrangleMeshFromDfs2(elevationRaster.LowerLeftPoint.X, elevationRaster.LowerLeftPoint.Y,
                   elevationRaster.nx, elevationRaster.ny, elevationRaster.dx, elevationRaster.dy, elevationRaster.Rotation, elevationRaster.DelVal, elevationRaster.fArrar);
                    // Create OuterArc
                    OuterArc = new RectangleShape(
                        new PointShape(elevationRaster.Extent.UpperLeftPoint.X, elevationRaster.Extent.UpperLeftPoint.Y),
                        new PointShape(elevationRaster.Extent.LowerRightPoint.X, elevationRaster.Extent.LowerRightPoint.Y));
                }
            }
        }
        public override void SyncInputTimeStep(DfsuFile dFile, Dictionary<int, List<float>> dictZValues, double time)
        {
            // With no bathymetry handler the grid item must be a water level, otherwise a water
            // depth. A mismatch only logs a warning, and with SelectedItemNumber at 0
            // WriteDfsuTimeStep never reads the grid.
            if (BathyHandler == null)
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
            // Without a grid file every step is written from the dfsu values alone.
            if (Dfs2Instance == null)
            {
                // dictZValues is read by keys 0 to Count-1 here and below, so its keys must be
                // consecutive from 0.
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    WriteDfsuTimeStep(dFile, dictZValues[i], i, time);
                }
                return;
            }
            int dfsu1DTimeStepNum = dictZValues.Count;
            DateTime dfsu1DEndTime = dFile.StartDateTime.AddSeconds(dFile.TimeStepInSeconds * (dictZValues.Count - 1));
            DateTime dfsu1DStartTime = dFile.StartDateTime;
            int dfsu2DTimeStepNum = Dfs2Instance.FileInfo.TimeAxis.NumberOfTimeSteps;
            double dfsu2DTimeStep = Dfs2Instance.FileInfo.TimeAxis.TimeStepInSeconds();
            DateTime[] dfsu2DTimes = Dfs2Instance.FileInfo.TimeAxis.GetDateTimes();
            DateTime dfsu2DStartTime = dfsu2DTimes[0];
            DateTime dfsu2DEndTime = dfsu2DTimes[dfsu2DTimes.Count() - 1];
            // Two files have the time steps and same start time - nomally it's true for final coupling results
            if ((dfsu1DTimeStepNum == dfsu2DTimeStepNum) && (dfsu1DStartTime == dfsu2DStartTime) && (dFile.TimeStepInSeconds == dfsu2DTimeStep))
            {
                // Equal step counts, start times and step lengths are a one-to-one match, so step
                // i reads grid step i.
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    var lstZValues = dictZValues[i];
                    WriteDfsuTimeStep(dFile, lstZValues, i, time, i);
                }
            }
            // Different start or end time - unlikely
            else if (dfsu1DEndTime < dfsu2DStartTime || dfsu1DStartTime > dfsu2DEndTime)
            {
                SingletonLogger.Instance.Info("Warning: the 2D result dfsu file's timesteps don't overlap that of 1D result file.");
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    var lstZValues = dictZValues[i];
                    WriteDfsuTimeStep(dFile, lstZValues, i, time);
                }
            }
            // Times are ovelapped
            else
            {
                // 1D result time step is less than or equal to 2D result time step
                // Common situation: 1D is every 2 minutes and 2D is every hour
                if (dFile.TimeStepInSeconds <= dfsu2DTimeStep)
                {
                    for (int i = 0; i < dictZValues.Count; i++)
                    {
                        var lstZValues = dictZValues[i];
                        // Each step reads the grid step at or just before its own time. For
                        // example, take a 120 s step and hourly grid times at 0, 3600 and 7200 s
                        // from the same start. Step 31 falls at 3720 s and reads grid step 1.
                        var inputTimeStep = GetTimeStep(dfsu2DTimes, dfsu1DStartTime, i, dFile.TimeStepInSeconds);
                        WriteDfsuTimeStep(dFile, lstZValues, i, time, inputTimeStep);
                    }
                }
                // 1D result time step is greater than 2D result time step
                // Rarely happens
                else if (dFile.TimeStepInSeconds > dfsu2DTimeStep)
                {
                    // The 1D series is resampled onto the grid step. Convert.ToInt32 rounds to
                    // nearest, with halves going to the even number. For example, two 1D steps
                    // 3600 s apart and a 600 s grid step give maxTimeStepNum 6 and seven output
                    // steps.
                    var totalSeconds = dfsu1DEndTime - dfsu1DStartTime;
                    var maxTimeStepNum = Convert.ToInt32(totalSeconds.TotalSeconds / dfsu2DTimeStep);
                    var list1DTimes = new DateTime[dictZValues.Count];
                    for (int i = 0; i < dictZValues.Count; i++)
                    {
                        list1DTimes[i] = dfsu1DStartTime.AddSeconds(dFile.TimeStepInSeconds * i);
                    }
                    // The output step length is switched to the grid step before any writing, so
                    // the steps written below are spaced at the grid interval.
                    dFile.TimeStepInSeconds = dfsu2DTimeStep;
                    for (int i = 0; i <= maxTimeStepNum; i++)
                    {
                        // step1D is the 1D step at or before the output time, so between 1D steps
                        // the earlier values repeat. In the example above, output steps 0 to 5 use
                        // 1D step 0 and step 6 uses 1D step 1. A -1 is not a key, so that output
                        // step is skipped.
                        var step1D = GetTimeStep(list1DTimes, dfsu1DStartTime, i, dfsu2DTimeStep);
                        var step2D = GetTimeStep(dfsu2DTimes, dfsu1DStartTime, i, dfsu2DTimeStep);
                        if (dictZValues.Keys.Contains(step1D))
                        {
                            var lstZValues = dictZValues[step1D];
                            WriteDfsuTimeStep(dFile, lstZValues, i, dFile.TimeStepInSeconds, step2D);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the index of the entry equal to startTime plus step times stepInSeconds, or else
        /// of the last entry before it. Returns -1 when that time is before the first entry or
        /// after the last, and expects timeList in ascending order.
        /// </summary>
        private int GetTimeStep(DateTime[] timeList, DateTime startTime, int step, double stepInSeconds)
        {
            DateTime currentTime = startTime.AddSeconds(step * stepInSeconds);
            for (int i = 0; i < timeList.Length; i++)
            {
                if (timeList[i] == currentTime) return i;
                else if (timeList[i] > currentTime) return i - 1;

            }
            return -1;
        }

        public override void WriteDfsuTimeStep(DfsuFile dFile, List<float> lstZValues, int step, double time, int inputStep = -1)
        {
            IDfsItemData wlQuadData = null;
            // inputStep is tested before Dfs2Instance is touched, so calls with the default -1
            // work when no grid file is open.
            if (SelectedItemNumber > 0 && inputStep > -1 && inputStep < Dfs2Instance.FileInfo.TimeAxis.NumberOfTimeSteps)
            {
                wlQuadData = Dfs2Instance.ReadItemTimeStep(SelectedItemNumber, inputStep);
            }

            // Remove the data out of Quadrangle mesh scope
            List<float> writeLstZValues = new List<float>();
            // One value is written per dfsu element, in element order. Elements listed in
            // m_lstOfDeleteValues get the dfsu delete value without their nodes being read.
            for (int i = 0; i < dFile.ElementTable.Count(); i++)
            {
                if (!m_lstOfDeleteValues.Contains(i))
                {
                    int[] elementTable = dFile.ElementTable[i];
                    float totalZValue = 0;
                    int validNodes = 0;
                    // Despite the name, this stays true only if every node is deleted. With any
                    // valid node, the average is taken over the valid nodes alone. For example,
                    // node values 2, 4, deleted and deleted give 3.
                    bool anyDeletedValue = true;
                    foreach (var id in elementTable)
                    {
                        // Element table node ids are one-based, hence id - 1 into the node value
                        // list.
                        var value = lstZValues[id - 1];
                        anyDeletedValue = anyDeletedValue && value == this.DeleteValueFloat;
                        totalZValue += (value == this.DeleteValueFloat) ? 0 : value;
                        validNodes += (value == this.DeleteValueFloat) ? 0 : 1;
                    }
                    if (!anyDeletedValue)
                    {
                        writeLstZValues.Add(totalZValue / validNodes);
                    }
                    else
                    {
                        var lastValue = this.DeleteValueFloat;
                        // When every node is deleted, the grid value at the same position i is
                        // used. This needs the grid data to reach that far and the value not to be
                        // the grid's delete value; otherwise the dfsu delete value stays.
                        if (wlQuadData != null && wlQuadData.Data != null && i < wlQuadData.Data.Length)
                        {
                            var currentQuadWLValue = wlQuadData.Data.GetValue(i);
                            float quadValue = 0;

                            // The grid data is an untyped array, so each value goes through its
                            // string form to become a float. A value that does not parse keeps the
                            // delete value.
                            if (float.TryParse(currentQuadWLValue.ToString(), out quadValue))
                            {
                                if (quadValue != QuadrDeleteValueFloat) lastValue = quadValue;
                            }
                        }
                        writeLstZValues.Add(lastValue);
                    }
                }
                else
                {
                    writeLstZValues.Add(dFile.DeleteValueFloat);
                }
            }
            dFile.WriteItemTimeStep(1, step, time, writeLstZValues.ToArray());
        }
        private int GetWaterLevelItemNumber()
        {
            // Returns SelectedItemNumber when it names an existing item whose quantity is a water
            // level or one other fixed item code, and 0 otherwise.
            if (Dfs2Instance == null || Dfs2Instance.ItemInfo == null || Dfs2Instance.ItemInfo.Count < 1 ||
                 this.SelectedItemNumber == 0 || this.SelectedItemNumber > Dfs2Instance.ItemInfo.Count) return 0;
            var selectedItem = Dfs2Instance.ItemInfo[this.SelectedItemNumber - 1];
            if (selectedItem.Quantity.Item == eumItem.eumIWaterLevel || selectedItem.Quantity.Item == (eumItem)100078) return this.SelectedItemNumber;
            return 0;
        }
        private int GetWaterDepthItemNumber()
        {
            if (Dfs2Instance == null || Dfs2Instance.ItemInfo == null || Dfs2Instance.ItemInfo.Count < 1 ||
                this.SelectedItemNumber == 0 || this.SelectedItemNumber > Dfs2Instance.ItemInfo.Count) return 0;
            var selectedItem = Dfs2Instance.ItemInfo[this.SelectedItemNumber - 1];
            if (selectedItem.Quantity.Item == (eumItem)100280) return this.SelectedItemNumber;
            return 0;
        }
    }
}
