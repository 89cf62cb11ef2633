namespace LANNOLOR.FloodMapping.Engine
{
    /// <summary>
    /// Interface of Bathymetry for method of GetZvalue
    /// </summary>
    public interface IBathymetryHandler
    {
        /// <summary>
        /// Returns the ground level at (x, y). Callers compare the result with GetBathyDeleteValue
        /// to find points with no data.
        /// </summary>
        float GetZValue(double x, double y);
        float GetBathyDeleteValue();
    }
}
