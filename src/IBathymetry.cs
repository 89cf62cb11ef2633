namespace LANNOLOR.FloodMapping.Engine
{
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
