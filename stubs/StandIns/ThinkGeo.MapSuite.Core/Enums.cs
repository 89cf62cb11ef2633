// Stand-in for the absent ThinkGeo Map Suite library, handing its geometry to NetTopologySuite:
// the enumerations the engine names.
namespace ThinkGeo.MapSuite.Core
{
    /// <summary>The end of a line that a distance or percentage is measured from.</summary>
    public enum StartingPoint
    {
        FirstPoint,
        LastPoint,
    }

    /// <summary>The unit of the map's coordinates; only metres are used.</summary>
    public enum GeographyUnit
    {
        Meter,
    }

    /// <summary>The unit of a distance; only metres are used.</summary>
    public enum DistanceUnit
    {
        Meter,
    }

    /// <summary>The geometry kind of a feature read from a shapefile.</summary>
    public enum WellKnownType
    {
        Multiline,
        Multipolygon,
    }

    /// <summary>Which attribute columns a query returns; the stand-in returns none.</summary>
    public enum ReturningColumnsType
    {
        AllColumns,
    }

    /// <summary>The shape type in a shapefile's header (Z and M variants fold into the plain type).</summary>
    public enum ShapeFileType
    {
        Null,
        Point,
        Multipoint,
        Polyline,
        Polygon,
    }
}
