// Stand-in for the absent dfs library (LANNOLOR.Generic.MikeZero.DFS): opens the stand-in's own
// JSON files (DfsContent) and gives their header, items and values through the members the engine
// calls.
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;

namespace LANNOLOR.Generic.MikeZero.DFS
{
    public enum SpaceAxisType
    {
        EqD2,
    }

    /// <summary>
    /// The bathymetry item that grid and mesh bathymetry files carry.
    /// </summary>
    public enum DfsBathyItems
    {
        ItemInfo = 100197,
    }

    public interface IDfsConverter
    {
    }

    public interface IDfsParameters
    {
        IList<IDfsConverter> Converters { get; }
    }

    public interface IDfsFile
    {
    }

    public interface IDfsProjection
    {
        string WKTString { get; }
        double Longitude { get; }
        double Latitude { get; }
        double Orientation { get; }
    }

    public interface IDfsTemporalAxis
    {
        int NumberOfTimeSteps { get; }
        double TimeStepInSeconds();
        DateTime[] GetDateTimes();
    }

    public interface IDfsFileInfo
    {
        float DeleteValueFloat { get; }
        IDfsProjection Projection { get; }
        IDfsTemporalAxis TimeAxis { get; }
    }

    public interface IDfsSimpleDynamicItemInfo
    {
        eumQuantity Quantity { get; }
        int ItemNumber { get; }
    }

    public interface IDfsItemData
    {
        Array Data { get; }
        int ItemNumber { get; }
    }

    public interface IDfsStaticItem
    {
        eumQuantity Quantity { get; }
        Array Data { get; }
        int ItemNumber { get; }
    }

    public interface IDfsSpatialAxis
    {
        SpaceAxisType AxisType { get; }
        eumUnit AxisUnit { get; }
    }

    public interface IDfsAxisEqD2 : IDfsSpatialAxis
    {
        int XCount { get; }
        int YCount { get; }
        double Dx { get; }
        double Dy { get; }
    }

    public static class DfsFileFactory
    {
        public static IDfsParameters CreateDefaultParameters()
        {
            return new DfsParameters();
        }

        /// <summary>
        /// In this stub the parameters, and any converters in them, are ignored, and the file is
        /// read from the stub's own JSON format; the library applies the given converters when it
        /// opens the file.
        /// </summary>
        public static IDfsFile DfsGenericOpen(string fileName, IDfsParameters parameters)
        {
            return new DfsFile(DfsContent.Load(fileName));
        }

        public static Dfs2File Dfs2FileOpen(string fileName)
        {
            return new Dfs2File(new DfsFile(DfsContent.Load(fileName)));
        }
    }

    public class DfsFactory
    {
        public IDfsProjection CreateProjection(string wkt)
        {
            return new DfsProjection(new DfsContent { Projection = wkt });
        }
    }

    internal class DfsParameters : IDfsParameters
    {
        public IList<IDfsConverter> Converters { get; } = new List<IDfsConverter>();
    }

    internal class DfsProjection : IDfsProjection
    {
        public DfsProjection(DfsContent content)
        {
            WKTString = content.Projection;
            Longitude = content.Longitude;
            Latitude = content.Latitude;
            Orientation = content.Orientation;
        }

        public string WKTString { get; private set; }
        public double Longitude { get; private set; }
        public double Latitude { get; private set; }
        public double Orientation { get; private set; }
    }

    /// <summary>
    /// An opened stand-in file, which is also its file info and time axis.
    /// </summary>
    internal class DfsFile : IDfsFile, IDfsFileInfo, IDfsTemporalAxis
    {
        public DfsFile(DfsContent content)
        {
            Content = content;
        }

        public DfsContent Content { get; private set; }

        public float DeleteValueFloat
        {
            get { return Content.DeleteValue; }
        }

        public IDfsProjection Projection
        {
            get { return new DfsProjection(Content); }
        }

        public IDfsTemporalAxis TimeAxis
        {
            get { return this; }
        }

        public int NumberOfTimeSteps
        {
            get { return Content.NumberOfTimeSteps; }
        }

        public double TimeStepInSeconds()
        {
            return Content.TimeStepInSeconds;
        }

        public DateTime[] GetDateTimes()
        {
            return Enumerable.Range(0, Content.NumberOfTimeSteps).Select(i => Content.StartTime.AddSeconds(i * Content.TimeStepInSeconds)).ToArray();
        }

        public IList<IDfsSimpleDynamicItemInfo> ItemInfo
        {
            get { return Content.Items.Select((item, i) => (IDfsSimpleDynamicItemInfo)new DfsItem(item, i + 1, null)).ToList(); }
        }

        /// <summary>
        /// The values of an item at a step; a step that was never written holds delete values.
        /// </summary>
        public IDfsItemData ReadItemTimeStep(int itemNumber, int step)
        {
            float[] values = Content.GetValues(itemNumber, step);
            if (values == null)
            {
                int count = Content.Grid != null ? Content.Grid.XCount * Content.Grid.YCount : Content.ElementTable.Length;
                values = Enumerable.Repeat(Content.DeleteValue, count).ToArray();
            }
            return new DfsItem(Content.Items[itemNumber - 1], itemNumber, (float[])values.Clone());
        }
    }

    /// <summary>
    /// One item of a stand-in file: its info, and its data where read.
    /// </summary>
    internal class DfsItem : IDfsSimpleDynamicItemInfo, IDfsItemData, IDfsStaticItem
    {
        public DfsItem(DfsItemContent item, int itemNumber, float[] data)
        {
            Quantity = new eumQuantity((eumItem)item.EumItem, (eumUnit)item.EumUnit);
            ItemNumber = itemNumber;
            Data = data;
        }

        public eumQuantity Quantity { get; private set; }
        public int ItemNumber { get; private set; }
        public Array Data { get; private set; }
    }

    internal class DfsAxisEqD2 : IDfsAxisEqD2
    {
        public DfsAxisEqD2(DfsGridContent grid)
        {
            XCount = grid.XCount;
            YCount = grid.YCount;
            Dx = grid.Dx;
            Dy = grid.Dy;
            AxisUnit = (eumUnit)grid.AxisUnit;
        }

        public SpaceAxisType AxisType
        {
            get { return SpaceAxisType.EqD2; }
        }

        public eumUnit AxisUnit { get; private set; }
        public int XCount { get; private set; }
        public int YCount { get; private set; }
        public double Dx { get; private set; }
        public double Dy { get; private set; }
    }
}

namespace LANNOLOR.Generic.MikeZero.DFS.Converters
{
    /// <summary>
    /// Accepted in the open parameters; the stand-in's files need no conversion.
    /// </summary>
    public class DfsConvertToUbg : IDfsConverter
    {
    }
}
