// Stand-in for the EUM part of the absent LANNOLOR.Generic.MikeZero library: item and unit codes,
// quantities and unit conversion. The item codes are this stand-in's own, except those that the
// engine writes as numbers (100078 a water level, 100280 a water depth, 100370 a grid code).
namespace LANNOLOR.Generic.MikeZero
{
    public enum eumItem
    {
        eumIWaterLevel = 100000,
        eumIElevation = 100078,
        eumISurfaceElevation = 100078,
        eumIWaterDepth = 100280,
    }

    public enum eumUnit
    {
        eumUmeter = 1000,
    }

    public class eumQuantity
    {
        public eumQuantity(eumItem item, eumUnit unit)
        {
            Item = item;
            Unit = unit;
        }

        public eumItem Item { get; private set; }

        public eumUnit Unit { get; private set; }
    }

    public static class EUMWrapper
    {
        /// <summary>
        /// Converts a value between two units. The stand-in knows the meter only, so equal units
        /// give the same value and any other pair fails.
        /// </summary>
        public static bool eumConvertUnit(int fromUnit, double value, int toUnit, out double result)
        {
            result = value;
            return fromUnit == toUnit && System.Enum.IsDefined(typeof(eumUnit), fromUnit);
        }
    }
}
