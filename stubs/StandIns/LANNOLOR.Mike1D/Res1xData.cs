// Stand-in for the absent river-model result library (LANNOLOR.Mike1D.Generic and
// LANNOLOR.Mike1D.ResultDataAccess): reads a river result kept in the stand-in's own JSON format
// (Res1xContent), with its quantities, reaches, grid points, cross sections and values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Mike1D.Generic;

namespace LANNOLOR.Mike1D.Generic
{
    public interface IQuantity
    {
        eumQuantity EumQuantity { get; }
    }
}

namespace LANNOLOR.Mike1D.ResultDataAccess
{
    public enum DirectionType
    {
        UpstreamToDownstream = 1,
        DownstreamToUpstream = 2,
    }

    public interface IRes1DGridPoint
    {
        double X { get; }
        double Y { get; }
    }

    public interface IRes1DHGridPoint : IRes1DGridPoint
    {
        IRes1DCrossSection CrossSection { get; }
    }

    public interface IRes1DCrossSection
    {
    }

    public interface IRes1DOpenCrossSection : IRes1DCrossSection
    {
        string ID { get; }
        int LeftLeveeBank { get; }
        int RightLeveeBank { get; }
        int LowestPoint { get; }
        IList<CrossSectionPoint> Points { get; }
    }

    /// <summary>
    /// A point of a cross section: its offset across the river.
    /// </summary>
    public class CrossSectionPoint
    {
        public double X { get; set; }
    }

    public interface IDataItem
    {
        int NumberOfElements { get; }
        int NumberOfTimeSteps { get; }
        float GetValue(int timeStep, int elementNumber);
    }

    public interface IRes1DReach
    {
        string Id { get; }
        DirectionType DirectionType { get; }
        IList<IRes1DGridPoint> GridPoints { get; }
        IDataItem GetDataItem(IQuantity quantity);
        double[] GetChainages(IDataItem dataItem);
        int GridPointIndexForChainage(double chainage);
    }

    public class Res1xData
    {
        public ResultData ResultData { get; private set; }

        public string ProjectionStringPrj { get; private set; }

        public void Load(string fileName)
        {
            Res1xContent content = JsonSerializer.Deserialize<Res1xContent>(File.ReadAllText(fileName));
            ProjectionStringPrj = content.ProjectionStringPrj;
            ResultData = new ResultData
            {
                Quantities = content.Quantities.Cast<IQuantity>().ToList(),
                StartTime = content.StartTime,
                EndTime = content.EndTime,
                NumberOfTimeSteps = content.NumberOfTimeSteps,
                Reaches = content.Reaches.Cast<IRes1DReach>().ToList(),
            };
        }
    }

    public class ResultData
    {
        public List<IQuantity> Quantities { get; internal set; }
        public DateTime StartTime { get; internal set; }
        public DateTime EndTime { get; internal set; }
        public int NumberOfTimeSteps { get; internal set; }
        public IList<IRes1DReach> Reaches { get; internal set; }
    }

    /// <summary>
    /// The stand-in's river result file.
    /// </summary>
    internal class Res1xContent
    {
        public string ProjectionStringPrj { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int NumberOfTimeSteps { get; set; }
        public List<QuantityContent> Quantities { get; set; } = new List<QuantityContent>();
        public List<ReachContent> Reaches { get; set; } = new List<ReachContent>();
    }

    internal class QuantityContent : IQuantity
    {
        public string Id { get; set; }
        public int EumItem { get; set; }
        public int EumUnit { get; set; } = (int)eumUnit.eumUmeter;

        [JsonIgnore]
        public eumQuantity EumQuantity
        {
            get { return new eumQuantity((eumItem)EumItem, (eumUnit)EumUnit); }
        }
    }

    internal class ReachContent : IRes1DReach
    {
        private IList<IRes1DGridPoint> m_gridPoints;

        public string Id { get; set; }
        public DirectionType DirectionType { get; set; } = DirectionType.UpstreamToDownstream;
        public List<GridPointContent> Points { get; set; } = new List<GridPointContent>();
        public List<DataItemContent> DataItems { get; set; } = new List<DataItemContent>();

        [JsonIgnore]
        public IList<IRes1DGridPoint> GridPoints
        {
            get { return m_gridPoints ?? (m_gridPoints = Points.Cast<IRes1DGridPoint>().ToList()); }
        }

        /// <summary>
        /// The reach's values of that quantity, null where it has none.
        /// </summary>
        public IDataItem GetDataItem(IQuantity quantity)
        {
            return DataItems.Find(d => d.Quantity == ((QuantityContent)quantity).Id);
        }

        public double[] GetChainages(IDataItem dataItem)
        {
            return ((DataItemContent)dataItem).Chainages;
        }

        /// <summary>
        /// The index of the grid point nearest to the chainage.
        /// </summary>
        public int GridPointIndexForChainage(double chainage)
        {
            int index = 0;
            for (int i = 1; i < Points.Count; i++)
            {
                if (Math.Abs(Points[i].Chainage - chainage) < Math.Abs(Points[index].Chainage - chainage))
                {
                    index = i;
                }
            }
            return index;
        }
    }

    internal class GridPointContent : IRes1DHGridPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Chainage { get; set; }
        public CrossSectionContent Section { get; set; }

        [JsonIgnore]
        public IRes1DCrossSection CrossSection
        {
            get { return Section; }
        }
    }

    internal class CrossSectionContent : IRes1DOpenCrossSection
    {
        public string ID { get; set; }
        public int LeftLeveeBank { get; set; } = -1;
        public int RightLeveeBank { get; set; } = -1;
        public int LowestPoint { get; set; } = -1;
        public IList<CrossSectionPoint> Points { get; set; } = new List<CrossSectionPoint>();
    }

    internal class DataItemContent : IDataItem
    {
        /// <summary>
        /// The Id of the item's quantity.
        /// </summary>
        public string Quantity { get; set; }
        public double[] Chainages { get; set; }
        /// <summary>
        /// Values[step][element].
        /// </summary>
        public float[][] Values { get; set; }

        [JsonIgnore]
        public int NumberOfElements
        {
            get { return Chainages.Length; }
        }

        [JsonIgnore]
        public int NumberOfTimeSteps
        {
            get { return Values.Length; }
        }

        public float GetValue(int timeStep, int elementNumber)
        {
            return Values[timeStep][elementNumber];
        }
    }
}
