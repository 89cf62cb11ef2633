/*
 * Fills blank cells of an output dfsu from a 2D dfs2 result. The constructor reads the dfs2 time
 * axis and grid geometry. BuildMappingIndex ties each output cell index to the dfs2 cell under its
 * point. SyncFilesTimeSteps then chooses the dfs2 item, aligns the two time axes and writes every
 * output step through WriteDfsuTimeStep. BuildMappingIndex must be called first, otherwise
 * MappingIndex is null and no cell is filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.MHydro.CatchmentDelineation.Data;
using LANNOLOR.MHydro.CatchmentDelineation.GUI;
using LANNOLOR.Mike1D.ResultDataAccess;
using Point = LANNOLOR.Solutions.GISManager.Common.Point;

namespace LANNOLOR.FloodMapping.Engine
{
    public class TwoDDfs2PostProcessor : ITwoDPostProcessor
    {
        /// <summary>
        /// Grid geometry only, read from item 1 whatever item is chosen; used by BuildMappingIndex.
        /// </summary>
        public ElevationRaster RasterData { get; set; }

        public Dfs2File Dfs2Instance { get; set; }

        /// <summary>
        /// 1-based dfs2 item. SyncFilesTimeSteps overwrites it with 0 when the item has the wrong
        /// quantity, and 0 stops every read.
        /// </summary>
        public int SelectedItemNumber { get; set; }

        public float QuadrDeleteValueFloat { get; set; }

        public int NumberOfTimeSteps { get; set; }

        public double TimeStepInSeconds { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public DateTime[] Times { get; set; }

        /// <summary>
        /// Maps an output cell index to a row-major dfs2 cell index, or to -1 when the point lies
        /// outside the grid.
        /// </summary>
        public Dictionary<int, int> MappingIndex { get; set; }

        /// <summary>
        /// False selects the water-depth item, true a water-level or elevation item.
        /// </summary>
        public bool UseWaterLevel { get; set; }

        /// <summary>
        /// A missing file leaves Dfs2Instance and RasterData null and the time fields at their
        /// defaults; a time axis with no steps makes First throw.
        /// </summary>
        public TwoDDfs2PostProcessor(string fileName, int item)
        {
            this.SelectedItemNumber = item;
            if (!string.IsNullOrEmpty(fileName) && System.IO.File.Exists(fileName))
            {
                var dfs2Param = DfsFileFactory.CreateDefaultParameters();
                dfs2Param.Converters.Add(new LANNOLOR.Generic.MikeZero.DFS.Converters.DfsConvertToUbg());
                var dfs2File = DfsFileFactory.DfsGenericOpen(fileName, dfs2Param);
                this.Dfs2Instance = new Dfs2File(dfs2File);
                this.QuadrDeleteValueFloat = this.Dfs2Instance.FileInfo.DeleteValueFloat;
                NumberOfTimeSteps = Dfs2Instance.FileInfo.TimeAxis.NumberOfTimeSteps;
                TimeStepInSeconds = Dfs2Instance.FileInfo.TimeAxis.TimeStepInSeconds();
                Times = Dfs2Instance.FileInfo.TimeAxis.GetDateTimes().ToArray();
                StartTime = Times.First();
                EndTime = Times.Last();

                bool isSelected;
                var quadRasterData = Dfs2FileRasterElevationFactory.OpenDfs2File(fileName, 1, out isSelected);
                if (isSelected)
                {
                    this.RasterData = quadRasterData;
                }
            }
        }

        public void SyncFilesTimeSteps(DfsuFile dFile, Dictionary<int, List<float>> dictZValues, double time,
            List<int> lstDeleteValues)
        {
            // Once SelectedItemNumber becomes 0, both checks keep returning 0, so a later call
            // cannot recover the item.
            if (UseWaterLevel)
            {
                this.SelectedItemNumber = GetWaterLevelItemNumber();
                if (this.SelectedItemNumber == 0)
                {
                    SingletonLogger.Instance.Info("Warning: Need a water level item from the 2D input dfs2 file.");
                }
            }
            else
            {
                this.SelectedItemNumber = GetWaterDepthItemNumber();
                if (this.SelectedItemNumber == 0)
                {
                    SingletonLogger.Instance.Info("Warning: Need a water depth item from the 2D input dfs2 file.");
                }
            }

            int dfsuFileZItems = dictZValues.Count;
            // Last output time: with 600 s steps and 5 value sets it is the start plus 2400 s.
            var dfsuEndTime = dFile.StartDateTime.AddSeconds(dFile.TimeStepInSeconds * (dictZValues.Count - 1));
            var dfsuStartTime = dFile.StartDateTime;

            //dfsu is same as dfs2
            if (dfsuFileZItems == this.NumberOfTimeSteps && dfsuStartTime == this.StartTime && dFile.TimeStepInSeconds == this.TimeStepInSeconds)
            {
                // The steps match one to one only when the counts, start times and step lengths
                // agree.
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    var zValues = dictZValues[i];
                    WriteDfsuTimeStep(dFile, zValues, i, time, lstDeleteValues, i);
                }
            }
            //dfsu is earlier or later than dfs2
            else if (dfsuEndTime < this.StartTime || dfsuStartTime > this.EndTime)
            {
                // Steps are written with no input step, so known values pass through and blank
                // cells stay blank.
                SingletonLogger.Instance.Info("Warning: the 2D result dfs2 file's timesteps don't overlap that of 1D result file.");
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    var zValues = dictZValues[i];
                    WriteDfsuTimeStep(dFile, zValues, i, time, lstDeleteValues);
                }
            }
            //dfsu has smaller or equal timestep than dfs2, use the preceding dfs2 timestep
            else if (dFile.TimeStepInSeconds <= this.TimeStepInSeconds)
            {
                // Each output step takes the dfs2 step at or before it. With dfs2 every 3600 s and
                // output every 1800 s from the same start, output step 3 falls at 5400 s and maps
                // to dfs2 step 1.
                for (int i = 0; i < dictZValues.Count; i++)
                {
                    var zValues = dictZValues[i];
                    var inputIndex = GetTimeStep(this.Times, dfsuStartTime, i, dFile.TimeStepInSeconds);
                    WriteDfsuTimeStep(dFile, zValues, i, time, lstDeleteValues, inputIndex);
                }
            }
            //dfsu has bigger timestep than dfs2, remove extra dfs2 timesteps
            else if (dFile.TimeStepInSeconds > this.TimeStepInSeconds)
            {
                // The output is resampled to the dfs2 step: the file's step length is changed, max
                // is the span over the dfs2 step rounded to the nearest integer, and steps 0 to
                // max are written. Each step reuses the latest original set at or before it: 3
                // sets every 3600 s with an 1800 s dfs2 step give max 4 and sets 0, 0, 1, 1, 2.
                // Here the time argument is the new step length.
                var timeSpan = dfsuEndTime - dfsuStartTime;
                var max = Convert.ToInt32(timeSpan.TotalSeconds / this.TimeStepInSeconds);

                var cal_times = new DateTime[dictZValues.Count];

                for (int i = 0; i < dictZValues.Count; i++)
                {
                    cal_times[i] = dfsuStartTime.AddSeconds(dFile.TimeStepInSeconds * i);
                }

                dFile.TimeStepInSeconds = this.TimeStepInSeconds;

                for (int i = 0; i <= max; i++)
                {
                    var step = GetTimeStep(cal_times, dfsuStartTime, i, this.TimeStepInSeconds);

                    var inputIndex = GetTimeStep(this.Times, dfsuStartTime, i, this.TimeStepInSeconds);

                    // When no original step is found, step is -1 and that output step is skipped.
                    if (dictZValues.Keys.Contains(step))
                    {
                        var zValues = dictZValues[step];
                        WriteDfsuTimeStep(dFile, zValues, i, dFile.TimeStepInSeconds, lstDeleteValues, inputIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one output step over all dFile elements. Listed delete cells are forced blank,
        /// known values are kept, and only blank values are filled from the dfs2 cell given by
        /// MappingIndex. The dfs2 step is read only for a chosen item and an inputStep from 0 to
        /// NumberOfTimeSteps - 1, so the default -1 reads nothing.
        /// </summary>
        private void WriteDfsuTimeStep(DfsuFile dFile, List<float> lstZValues, int step, double time,
            List<int> lstDeleteValues, int inputStep = -1)
        {
            IDfsItemData itemData = null;
            if (this.SelectedItemNumber > 0 && inputStep > -1 && inputStep < NumberOfTimeSteps)
            {
                itemData = this.Dfs2Instance.ReadItemTimeStep(this.SelectedItemNumber, inputStep);
            }

            var updatedLstZValues = new List<float>();
            for (int i = 0; i < dFile.ElementTable.Count(); i++)
            {
                if (lstDeleteValues.Contains(i))
                {
                    updatedLstZValues.Add(dFile.DeleteValueFloat);
                    continue;
                }

                var tmpValue = lstZValues[i];

                if (tmpValue != dFile.DeleteValueFloat)
                {
                    updatedLstZValues.Add(tmpValue);
                    continue;
                }

                float val = dFile.DeleteValueFloat;
                // With no raster read there is no mapping, and the cell stays blank. A cell missing
                // from the mapping still throws.
                var dictIndex = this.MappingIndex != null ? this.MappingIndex[i] : -1;
                
                if (itemData != null && itemData.Data != null && dictIndex < itemData.Data.Length && dictIndex > -1)
                {
                    // The value passes through its text form; a dfs2 delete value, or text that
                    // does not parse, leaves the cell blank.
                    var tmpVal = itemData.Data.GetValue(dictIndex);
                    float tmpFloat = 0;
                    if (float.TryParse(tmpVal.ToString(), out tmpFloat) && tmpFloat != this.QuadrDeleteValueFloat)
                    {
                        val = tmpFloat;
                    }
                }

                updatedLstZValues.Add(val);
            }

            // Writes item 1 at the output step.
            dFile.WriteItemTimeStep(1, step, time, updatedLstZValues.ToArray());
        }

        /// <summary>
        /// Leaves MappingIndex unset when no raster was read, so a missing dfs2 gives no filling.
        /// </summary>
        public void BuildMappingIndex(Dictionary<int, Point> input)
        {
            if (this.RasterData == null)
            {
                return;
            }
            this.MappingIndex = new Dictionary<int, int>();
            foreach (var item in input)
            {
                var originPoint = RasterData.MapToPixel(item.Value);
                // Gives the row-major index of the dfs2 cell holding each output cell centre, or -1
                // for a point outside the grid, which WriteDfsuTimeStep leaves unfilled.
                var inGrid = originPoint.FloorX >= 0 && originPoint.FloorX < RasterData.nx && originPoint.FloorY >= 0 && originPoint.FloorY < RasterData.ny;
                // With nx = 100, a point in column 7 of row 3 maps to 7 + 100 * 3 = 307.
                MappingIndex.Add(item.Key, inGrid ? originPoint.FloorX + RasterData.nx * originPoint.FloorY : -1);
            }
        }

        /// <summary>
        /// Scans timeList in order, assumed ascending, for startTime + step * stepInSeconds. It
        /// returns that entry's index on an exact match, and otherwise the index of the last
        /// earlier entry. It returns -1 both when the time precedes the first entry and when it
        /// follows the last.
        /// </summary>
        private int GetTimeStep(DateTime[] timeList, DateTime startTime, int step, double stepInSeconds)
        {
            var stepTime = startTime.AddSeconds(step * stepInSeconds);
            for (int i = 0; i < timeList.Length; i++)
            {
                if (timeList[i] == stepTime)
                {
                    return i;
                }
                else if (timeList[i] > stepTime)
                {
                    return i - 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the selected item only when it lies in 1..ItemInfo.Count and holds water depth;
        /// ItemInfo is zero-based, hence the minus one. Anything else, including a missing file,
        /// gives 0.
        /// </summary>
        private int GetWaterDepthItemNumber()
        {
            if (this.Dfs2Instance == null || this.Dfs2Instance.ItemInfo == null
                || this.Dfs2Instance.ItemInfo.Count < 1 || this.SelectedItemNumber == 0 || this.SelectedItemNumber > this.Dfs2Instance.ItemInfo.Count)
            {
                return 0;
            }

            var tmpItemInfo = this.Dfs2Instance.ItemInfo[this.SelectedItemNumber - 1];
            if (tmpItemInfo.Quantity.Item == eumItem.eumIWaterDepth)
            {
                return this.SelectedItemNumber;
            }

            return 0;
        }

        /// <summary>
        /// Uses the same bounds as the depth check, but accepts a water-level or elevation
        /// quantity.
        /// </summary>
        private int GetWaterLevelItemNumber()
        {
            if (this.Dfs2Instance == null || this.Dfs2Instance.ItemInfo == null
                || this.Dfs2Instance.ItemInfo.Count < 1 || this.SelectedItemNumber == 0 || this.SelectedItemNumber > this.Dfs2Instance.ItemInfo.Count)
            {
                return 0;
            }

            var tmpItemInfo = this.Dfs2Instance.ItemInfo[this.SelectedItemNumber - 1];
            if (tmpItemInfo.Quantity.Item == eumItem.eumIWaterLevel || tmpItemInfo.Quantity.Item == eumItem.eumIElevation)
            {
                return this.SelectedItemNumber;
            }

            return 0;
        }
    }
}
