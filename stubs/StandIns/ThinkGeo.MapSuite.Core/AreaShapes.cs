// Stand-in for the absent ThinkGeo Map Suite library, handing its geometry to NetTopologySuite:
// rectangles, rings, polygons and sets of polygons.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using NetTopologySuite.Geometries;

namespace ThinkGeo.MapSuite.Core
{
    /// <summary>The base of area shapes.</summary>
    public abstract class AreaBaseShape : BaseShape
    {
        /// <summary>The parts of this shape inside the area (polygons only; none where they do not overlap).</summary>
        public virtual MultipolygonShape GetIntersection(AreaBaseShape targetShape)
        {
            return Nts.ToMultipolygon(ToGeometry().Intersection(targetShape.ToGeometry()), Id);
        }
    }

    /// <summary>An axis-parallel rectangle given by its upper-left and lower-right corners.</summary>
    public class RectangleShape : AreaBaseShape
    {
        private double upperLeftX;
        private double upperLeftY;
        private double lowerRightX;
        private double lowerRightY;

        public RectangleShape(double upperLeftX, double upperLeftY, double lowerRightX, double lowerRightY)
        {
            this.upperLeftX = upperLeftX;
            this.upperLeftY = upperLeftY;
            this.lowerRightX = lowerRightX;
            this.lowerRightY = lowerRightY;
        }

        public RectangleShape(PointShape upperLeftPoint, PointShape lowerRightPoint)
            : this(upperLeftPoint.X, upperLeftPoint.Y, lowerRightPoint.X, lowerRightPoint.Y)
        {
        }

        public PointShape UpperLeftPoint
        {
            get { return new PointShape(upperLeftX, upperLeftY); }
        }

        public PointShape UpperRightPoint
        {
            get { return new PointShape(lowerRightX, upperLeftY); }
        }

        public PointShape LowerLeftPoint
        {
            get { return new PointShape(upperLeftX, lowerRightY); }
        }

        public PointShape LowerRightPoint
        {
            get { return new PointShape(lowerRightX, lowerRightY); }
        }

        public double Width
        {
            get { return lowerRightX - upperLeftX; }
        }

        public double Height
        {
            get { return upperLeftY - lowerRightY; }
        }

        public override BaseShape CloneDeep()
        {
            return new RectangleShape(upperLeftX, upperLeftY, lowerRightX, lowerRightY) { Id = Id };
        }

        /// <summary>A polygon; a rectangle of no width or height becomes a line or a point.</summary>
        internal override Geometry ToGeometry()
        {
            return Nts.Factory.ToGeometry(new Envelope(upperLeftX, lowerRightX, upperLeftY, lowerRightY));
        }

        internal override void MoveVertices(Func<Vertex, Vertex> move)
        {
            Vertex upperLeft = move(new Vertex(upperLeftX, upperLeftY));
            Vertex lowerRight = move(new Vertex(lowerRightX, lowerRightY));
            upperLeftX = upperLeft.X;
            upperLeftY = upperLeft.Y;
            lowerRightX = lowerRight.X;
            lowerRightY = lowerRight.Y;
        }
    }

    /// <summary>A closed ring of vertices, given closed or not.</summary>
    public class RingShape : AreaBaseShape
    {
        internal RingShape()
        {
            Vertices = new Collection<Vertex>();
        }

        /// <summary>The vertices; add to this collection to build the ring.</summary>
        public Collection<Vertex> Vertices { get; }

        public override BaseShape CloneDeep()
        {
            var clone = new RingShape { Id = Id };
            foreach (Vertex v in Vertices)
            {
                clone.Vertices.Add(v);
            }

            return clone;
        }

        internal override Geometry ToGeometry()
        {
            return Nts.ToPolygon(Vertices);
        }

        internal override void MoveVertices(Func<Vertex, Vertex> move)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                Vertices[i] = move(Vertices[i]);
            }
        }
    }

    /// <summary>A polygon given by its outer ring (the stand-in keeps no holes).</summary>
    public class PolygonShape : AreaBaseShape
    {
        public PolygonShape()
        {
            OuterRing = new RingShape();
        }

        public RingShape OuterRing { get; private set; }

        public override BaseShape CloneDeep()
        {
            return new PolygonShape { Id = Id, OuterRing = (RingShape)OuterRing.CloneDeep() };
        }

        internal override Geometry ToGeometry()
        {
            return OuterRing.ToGeometry();
        }

        internal override void MoveVertices(Func<Vertex, Vertex> move)
        {
            OuterRing.MoveVertices(move);
        }
    }

    /// <summary>A set of polygons.</summary>
    public class MultipolygonShape : AreaBaseShape
    {
        internal MultipolygonShape()
        {
            Polygons = new Collection<PolygonShape>();
        }

        /// <summary>The polygons; add to this collection to build the shape.</summary>
        public Collection<PolygonShape> Polygons { get; }

        /// <summary>The parts of the polygons inside the area; each part keeps its polygon's Id.</summary>
        public override MultipolygonShape GetIntersection(AreaBaseShape targetShape)
        {
            var result = new MultipolygonShape { Id = Id };
            foreach (PolygonShape polygon in Polygons)
            {
                foreach (PolygonShape part in polygon.GetIntersection(targetShape).Polygons)
                {
                    result.Polygons.Add(part);
                }
            }

            return result;
        }

        public override BaseShape CloneDeep()
        {
            var clone = new MultipolygonShape { Id = Id };
            foreach (PolygonShape polygon in Polygons)
            {
                clone.Polygons.Add((PolygonShape)polygon.CloneDeep());
            }

            return clone;
        }

        internal override Geometry ToGeometry()
        {
            return Nts.Factory.CreateMultiPolygon(Polygons.Select(p => Nts.ToPolygon(p.OuterRing.Vertices)).ToArray());
        }

        internal override void MoveVertices(Func<Vertex, Vertex> move)
        {
            foreach (PolygonShape polygon in Polygons)
            {
                polygon.MoveVertices(move);
            }
        }
    }
}
