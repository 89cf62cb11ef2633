// Stand-in for the absent dfs library's mesh results (LANNOLOR.Generic.MikeZero.DFS.dfsu): reads
// and writes dfsu files in the stand-in's own JSON format.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANNOLOR.Generic.MikeZero.DFS.dfsu
{
    public enum DfsuFileType
    {
        Dfsu2D,
    }

    public enum DfsuItems
    {
        WaterLevel = eumItem.eumIWaterLevel,
        FloodWaterLevel = 100078,
        WaterDepth = 100280,
    }

    public class DfsuFile
    {
        private readonly DfsFile m_file;
        private readonly string m_fileName;

        public DfsuFile(IDfsFile file)
            : this((DfsFile)file, null)
        {
        }

        internal DfsuFile(DfsFile file, string fileName)
        {
            m_file = file;
            m_fileName = fileName;
        }

        public IDfsProjection Projection
        {
            get { return m_file.Projection; }
        }

        public float DeleteValueFloat
        {
            get { return m_file.Content.DeleteValue; }
            set { m_file.Content.DeleteValue = value; }
        }

        public int[] NodeIds
        {
            get { return m_file.Content.NodeIds; }
        }

        public double[] X
        {
            get { return m_file.Content.X; }
        }

        public double[] Y
        {
            get { return m_file.Content.Y; }
        }

        public float[] Z
        {
            get { return m_file.Content.Z.Select(z => (float)z).ToArray(); }
        }

        public int[][] ElementTable
        {
            get { return m_file.Content.ElementTable; }
        }

        public DateTime StartDateTime
        {
            get { return m_file.Content.StartTime; }
        }

        public double TimeStepInSeconds
        {
            get { return m_file.Content.TimeStepInSeconds; }
            set { m_file.Content.TimeStepInSeconds = value; }
        }

        public int NumberOfTimeSteps
        {
            get { return m_file.Content.NumberOfTimeSteps; }
        }

        public IList<IDfsSimpleDynamicItemInfo> ItemInfo
        {
            get { return m_file.ItemInfo; }
        }

        public IDfsItemData ReadItemTimeStep(int itemNumber, int step)
        {
            return m_file.ReadItemTimeStep(itemNumber, step);
        }

        /// <summary>
        /// Stores the values of an item at a step; the step's time follows from the start time and
        /// the time step, so the time argument is not kept.
        /// </summary>
        public void WriteItemTimeStep(int itemNumber, int step, double time, float[] data)
        {
            m_file.Content.SetValues(itemNumber, step, (float[])data.Clone());
        }

        /// <summary>
        /// Writes a file created by DfsuBuilder; a file opened for reading is left as it is.
        /// </summary>
        public void Close()
        {
            if (m_fileName != null)
            {
                m_file.Content.Save(m_fileName);
            }
        }
    }

    public class DfsuBuilder
    {
        private readonly DfsContent m_content = new DfsContent();

        /// <summary>
        /// In this stub the file type is ignored, and every value gives the same builder; the
        /// library's builder uses the type to set up the matching dfsu layout.
        /// </summary>
        public static DfsuBuilder Create(DfsuFileType type)
        {
            return new DfsuBuilder();
        }

        public void SetProjection(IDfsProjection projection)
        {
            m_content.Projection = projection.WKTString;
            m_content.Longitude = projection.Longitude;
            m_content.Latitude = projection.Latitude;
            m_content.Orientation = projection.Orientation;
        }

        public void SetNodes(double[] x, double[] y, float[] z, int[] codes)
        {
            m_content.X = x;
            m_content.Y = y;
            m_content.Z = z.Select(v => (double)v).ToArray();
            m_content.Codes = codes;
        }

        public void SetNodeIds(int[] nodeIds)
        {
            m_content.NodeIds = nodeIds;
        }

        public void SetElements(int[][] elementTable)
        {
            m_content.ElementTable = elementTable;
        }

        public void SetElementIds(int[] elementIds)
        {
            m_content.ElementIds = elementIds;
        }

        public void SetTimeInfo(DateTime start, double timeStepInSeconds)
        {
            m_content.StartTime = start;
            m_content.TimeStepInSeconds = timeStepInSeconds;
        }

        public void AddDynamicItem(string name, eumQuantity quantity)
        {
            m_content.Items.Add(new DfsItemContent { Name = name, EumItem = (int)quantity.Item, EumUnit = (int)quantity.Unit });
        }

        /// <summary>
        /// The new file, written to fileName when it is closed.
        /// </summary>
        public DfsuFile CreateFile(string fileName)
        {
            return new DfsuFile(new DfsFile(m_content), fileName);
        }
    }

    public static class DfsuUtil
    {
        public static DateTime[] GetDateTimes(DfsuFile file)
        {
            return Enumerable.Range(0, file.NumberOfTimeSteps).Select(i => file.StartDateTime.AddSeconds(i * file.TimeStepInSeconds)).ToArray();
        }
    }
}
