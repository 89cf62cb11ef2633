// Stand-in for the absent GIS manager library's point (LANNOLOR.Solutions.GISManager.Common.Point):
// a value type, so two points of the same coordinates are equal and hash alike.
using System;

namespace LANNOLOR.Solutions.GISManager.Common
{
    /// <summary>
    /// A point in map coordinates.
    /// </summary>
    public readonly struct Point
    {
        /// <summary>
        /// Creates the point (x, y).
        /// </summary>
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// The x coordinate.
        /// </summary>
        public double X { get; }

        /// <summary>
        /// The y coordinate.
        /// </summary>
        public double Y { get; }

        /// <summary>
        /// Whether obj is a point of the same coordinates.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Point other && X.Equals(other.X) && Y.Equals(other.Y);
        }

        /// <summary>
        /// A hash of both coordinates (the default one of a struct with double fields hashes the
        /// first field only, so points sharing an x would all collide).
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y);
        }
    }
}
