// Stand-in for the absent ThinkGeo Map Suite library, handing its geometry to NetTopologySuite:
// points and sets of points.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using NetTopologySuite.Geometries;

namespace ThinkGeo.MapSuite.Core
{
    /// <summary>The base of point shapes.</summary>
    public abstract class PointBaseShape : BaseShape
    {
    }

    /// <summary>
    /// A point. It keeps reference identity (no value equality), so two points at the same place
    /// are different dictionary keys.
    /// </summary>
    public class PointShape : PointBaseShape
    {
        public PointShape(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public override BaseShape CloneDeep()
        {
            return new PointShape(X, Y) { Id = Id };
        }

        internal override Geometry ToGeometry()
        {
            return Nts.Factory.CreatePoint(new Coordinate(X, Y));
        }

        internal override void MoveVertices(Func<Vertex, Vertex> move)
        {
            Vertex moved = move(new Vertex(X, Y));
            X = moved.X;
            Y = moved.Y;
        }
    }

    /// <summary>A set of points.</summary>
    public class MultipointShape : PointBaseShape
    {
        public MultipointShape()
        {
            Points = new Collection<PointShape>();
        }

        /// <summary>The points; add to this collection to build the shape.</summary>
        public Collection<PointShape> Points { get; }

        public override BaseShape CloneDeep()
        {
            var clone = new MultipointShape { Id = Id };
            foreach (PointShape point in Points)
            {
                clone.Points.Add((PointShape)point.CloneDeep());
            }

            return clone;
        }

        internal override Geometry ToGeometry()
        {
            return Nts.Factory.CreateMultiPointFromCoords(Points.Select(p => new Coordinate(p.X, p.Y)).ToArray());
        }

        internal override void MoveVertices(Func<Vertex, Vertex> move)
        {
            foreach (PointShape point in Points)
            {
                point.MoveVertices(move);
            }
        }
    }
}
