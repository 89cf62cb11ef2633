// Stand-in for the absent ThinkGeo Map Suite library, handing its geometry to NetTopologySuite:
// the shapes keep their ThinkGeo-side collections as state and build an NTS geometry from them
// whenever an operation needs one.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;

namespace ThinkGeo.MapSuite.Core
{
    /// <summary>The base of all shapes.</summary>
    public abstract class BaseShape
    {
        /// <summary>The shape's id; shapes read from a shapefile carry their record number.</summary>
        public string Id { get; internal set; }

        /// <summary>Returns an independent copy of the shape.</summary>
        public abstract BaseShape CloneDeep();

        /// <summary>Grows the shape about the centre of its bounding box to (100 + percentage)% of its size.</summary>
        public void ScaleUp(double percentage)
        {
            RectangleShape box = GetBoundingBox();
            if (box == null)
            {
                return;
            }

            double factor = (100 + percentage) / 100;
            double cx = (box.UpperLeftPoint.X + box.LowerRightPoint.X) / 2;
            double cy = (box.UpperLeftPoint.Y + box.LowerRightPoint.Y) / 2;
            MoveVertices(v => new Vertex(Scale(v.X, cx, factor), Scale(v.Y, cy, factor)));
        }

        /// <summary>Moves the shape by the offsets, given in map units.</summary>
        public void TranslateByOffset(double xOffsetDistance, double yOffsetDistance, GeographyUnit shapeUnit, DistanceUnit distanceUnit)
        {
            MoveVertices(v => new Vertex(v.X + xOffsetDistance, v.Y + yOffsetDistance));
        }

        /// <summary>True if this shape lies within the target (NTS Within).</summary>
        public bool IsWithin(BaseShape targetShape)
        {
            return ToGeometry().Within(targetShape.ToGeometry());
        }

        /// <summary>True if this shape and the target share any point (NTS Intersects).</summary>
        public bool Intersects(BaseShape targetShape)
        {
            return ToGeometry().Intersects(targetShape.ToGeometry());
        }

        /// <summary>
        /// The points where the outlines of this shape and the target meet (an area's outline is its
        /// border); empty where they do not. Where the outlines overlap, the ends of the overlap count.
        /// </summary>
        public MultipointShape GetCrossing(BaseShape targetShape)
        {
            Geometry crossing = Nts.Outline(ToGeometry()).Intersection(Nts.Outline(targetShape.ToGeometry()));
            var result = new MultipointShape();
            for (int i = 0; i < crossing.NumGeometries; i++)
            {
                Geometry part = crossing.GetGeometryN(i);
                IEnumerable<Coordinate> points = part is LineString line && !line.IsEmpty
                    ? new[] { line.StartPoint.Coordinate, line.EndPoint.Coordinate }
                    : part.Coordinates;
                foreach (Coordinate c in points)
                {
                    result.Points.Add(new PointShape(c.X, c.Y));
                }
            }

            return result;
        }

        /// <summary>The centroid of the shape (NTS Centroid); null for an empty shape.</summary>
        public PointShape GetCenterPoint()
        {
            Point centroid = ToGeometry().Centroid;
            return centroid.IsEmpty ? null : new PointShape(centroid.X, centroid.Y);
        }

        /// <summary>The smallest rectangle holding the shape; null for an empty shape.</summary>
        public RectangleShape GetBoundingBox()
        {
            Envelope e = ToGeometry().EnvelopeInternal;
            return e.IsNull ? null : new RectangleShape(e.MinX, e.MaxY, e.MaxX, e.MinY);
        }

        /// <summary>A coordinate on the centre stays there, even for an infinite factor.</summary>
        private static double Scale(double value, double centre, double factor)
        {
            return value == centre ? value : centre + (value - centre) * factor;
        }

        /// <summary>Builds the NTS geometry of the shape's current state.</summary>
        internal abstract Geometry ToGeometry();

        /// <summary>Replaces every vertex of the shape by its image under move.</summary>
        internal abstract void MoveVertices(Func<Vertex, Vertex> move);
    }

    /// <summary>Conversions between the ThinkGeo-side collections and NTS geometries.</summary>
    internal static class Nts
    {
        internal static readonly GeometryFactory Factory = GeometryFactory.Default;

        /// <summary>A line from the vertices; a single vertex gives a line of no length.</summary>
        internal static LineString ToLineString(IList<Vertex> vertices)
        {
            Coordinate[] coordinates = vertices.Select(v => new Coordinate(v.X, v.Y)).ToArray();
            if (coordinates.Length == 1)
            {
                coordinates = new[] { coordinates[0], coordinates[0].Copy() };
            }

            return Factory.CreateLineString(coordinates);
        }

        /// <summary>A polygon from a ring given closed or not; empty if the ring has under three vertices.</summary>
        internal static Polygon ToPolygon(IList<Vertex> ring)
        {
            var coordinates = ring.Select(v => new Coordinate(v.X, v.Y)).ToList();
            if (coordinates.Count > 0 && !coordinates[0].Equals2D(coordinates[coordinates.Count - 1]))
            {
                coordinates.Add(coordinates[0].Copy());
            }

            return coordinates.Count < 4 ? Factory.CreatePolygon() : Factory.CreatePolygon(coordinates.ToArray());
        }

        /// <summary>The outline of a geometry: an area's border, or the geometry itself.</summary>
        internal static Geometry Outline(Geometry geometry)
        {
            return geometry.Dimension == Dimension.Surface ? geometry.Boundary : geometry;
        }

        internal static IEnumerable<Vertex> ToVertices(Geometry geometry)
        {
            return geometry.Coordinates.Select(c => new Vertex(c.X, c.Y));
        }

        /// <summary>The non-empty lines of a linear geometry as a MultilineShape.</summary>
        internal static MultilineShape ToMultiline(Geometry geometry)
        {
            var result = new MultilineShape();
            foreach (LineString line in LinearComponentExtracter.GetLines(geometry).Where(g => !g.IsEmpty))
            {
                result.Lines.Add(new LineShape(ToVertices(line)));
            }

            return result;
        }

        /// <summary>The non-empty polygons of a geometry (outer rings only) as a MultipolygonShape, each with the id.</summary>
        internal static MultipolygonShape ToMultipolygon(Geometry geometry, string id)
        {
            var result = new MultipolygonShape();
            foreach (Polygon polygon in PolygonExtracter.GetPolygons(geometry).Where(g => !g.IsEmpty))
            {
                var shape = new PolygonShape { Id = id };
                foreach (Vertex v in ToVertices(polygon.ExteriorRing))
                {
                    shape.OuterRing.Vertices.Add(v);
                }

                result.Polygons.Add(shape);
            }

            return result;
        }
    }
}
