namespace LANNOLOR.FloodMapping.Engine
{
    /// <summary>
    /// Ground level lookup for mesh nodes; GetBathyDeleteValue returns the value that marks a
    /// missing level.
    /// </summary>
    public interface IBathymetryHandler
    {
        float GetBathyDeleteValue();
        float GetZValue(double x, double y);
    }

    /// <summary>
    /// The extent of a data.
    /// </summary>
    public interface IHasRect
    {
        /// <summary>
        /// Extent variable.
        /// </summary>
        ThinkGeo.MapSuite.Core.RectangleShape Extent { get; }
    }

    /// <summary>
    /// None is 0, so a default value means no bathymetry.
    /// </summary>
    public enum BathymetryType : int
    {
        None=0,
        Mesh = 1,
        Grid = 2,
    }
}
