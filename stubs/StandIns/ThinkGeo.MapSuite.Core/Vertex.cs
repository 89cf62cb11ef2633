// Stand-in for the absent ThinkGeo Map Suite library, handing its geometry to NetTopologySuite:
// a vertex of a line or ring.
namespace ThinkGeo.MapSuite.Core
{
    /// <summary>A vertex of a line or ring; a value type, so collections hold copies.</summary>
    public struct Vertex
    {
        public Vertex(double x, double y)
        {
            X = x;
            Y = y;
        }

        public Vertex(PointShape point)
            : this(point.X, point.Y)
        {
        }

        public double X { get; set; }

        public double Y { get; set; }
    }
}
