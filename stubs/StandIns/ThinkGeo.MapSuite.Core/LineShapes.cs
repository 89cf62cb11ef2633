// Stand-in for the absent ThinkGeo Map Suite library, handing its geometry to NetTopologySuite:
// lines and sets of lines, measured along with NTS linear referencing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.LinearReferencing;

namespace ThinkGeo.MapSuite.Core
{
    /// <summary>The base of line shapes; a MultilineShape is measured along its lines in order.</summary>
    public abstract class LineBaseShape : BaseShape
    {
        /// <summary>The length in map units.</summary>
        public double GetLength(GeographyUnit shapeUnit, DistanceUnit returningUnit)
        {
            return ToGeometry().Length;
        }

        /// <summary>The point at the percentage (0..100) of the length from the given end.</summary>
        public PointShape GetPointOnALine(StartingPoint startingPoint, float percentageOfLine)
        {
            return PointAt(startingPoint, ToGeometry().Length * percentageOfLine / 100);
        }

        /// <summary>The point the distance (map units) along the line from the given end.</summary>
        public PointShape GetPointOnALine(StartingPoint startingPoint, double distance, GeographyUnit shapeUnit, DistanceUnit distanceUnit)
        {
            return PointAt(startingPoint, distance);
        }

        /// <summary>
        /// The stretch of the line between the points on it nearest to the two given points, as a
        /// MultilineShape running from the first towards the second.
        /// </summary>
        public LineBaseShape GetLineOnALine(PointShape startPointShape, PointShape endPointShape)
        {
            var indexed = new LocationIndexedLine(ToGeometry());
            LinearLocation start = indexed.Project(new Coordinate(startPointShape.X, startPointShape.Y));
            LinearLocation end = indexed.Project(new Coordinate(endPointShape.X, endPointShape.Y));
            if (start.CompareTo(end) <= 0)
            {
                return Nts.ToMultiline(indexed.ExtractLine(start, end));
            }

            // Backwards: the forward stretch with its lines and their vertices in reverse order
            // (NTS's Reverse of a multiline keeps the order of its lines).
            MultilineShape forward = Nts.ToMultiline(indexed.ExtractLine(end, start));
            var result = new MultilineShape();
            foreach (LineShape line in forward.Lines.Reverse())
            {
                result.Lines.Add(new LineShape(line.Vertices.Reverse()));
            }

            return result;
        }

        private PointShape PointAt(StartingPoint startingPoint, double distance)
        {
            // From the last point the distance is turned into one from the first point; NTS's
            // Reverse of a multiline keeps the order of its lines, so it is not used.
            Geometry line = ToGeometry();
            if (startingPoint == StartingPoint.LastPoint)
            {
                distance = line.Length - distance;
            }

            Coordinate c = new LengthIndexedLine(line).ExtractPoint(distance);
            return new PointShape(c.X, c.Y);
        }
    }

    /// <summary>A line through its vertices.</summary>
    public class LineShape : LineBaseShape
    {
        public LineShape()
        {
            Vertices = new Collection<Vertex>();
        }

        public LineShape(IEnumerable<Vertex> vertices)
        {
            Vertices = new Collection<Vertex>(vertices.ToList());
        }

        /// <summary>The vertices; add to this collection to build the line.</summary>
        public Collection<Vertex> Vertices { get; }

        public override BaseShape CloneDeep()
        {
            return new LineShape(Vertices) { Id = Id };
        }

        internal override Geometry ToGeometry()
        {
            return Nts.ToLineString(Vertices);
        }

        internal override void MoveVertices(Func<Vertex, Vertex> move)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                Vertices[i] = move(Vertices[i]);
            }
        }
    }

    /// <summary>A set of lines, taken in order.</summary>
    public class MultilineShape : LineBaseShape
    {
        internal MultilineShape()
        {
            Lines = new Collection<LineShape>();
        }

        /// <summary>The lines; add to this collection to build the shape.</summary>
        public Collection<LineShape> Lines { get; }

        public override BaseShape CloneDeep()
        {
            var clone = new MultilineShape { Id = Id };
            foreach (LineShape line in Lines)
            {
                clone.Lines.Add((LineShape)line.CloneDeep());
            }

            return clone;
        }

        internal override Geometry ToGeometry()
        {
            return Nts.Factory.CreateMultiLineString(Lines.Select(l => Nts.ToLineString(l.Vertices)).ToArray());
        }

        internal override void MoveVertices(Func<Vertex, Vertex> move)
        {
            foreach (LineShape line in Lines)
            {
                line.MoveVertices(move);
            }
        }
    }
}
