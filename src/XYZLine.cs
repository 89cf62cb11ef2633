using System;
using System.Linq;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.FloodMapping.Engine
{
    /// <summary>
    /// define a class to present the coordinates of a scatter point.
    /// </summary>
    public class XYZLine:IComparable<XYZLine>
    {
        /// <summary>
        /// default constructor.
        /// </summary>
        public XYZLine() { }

        /// <summary>
        /// constructor.
        /// </summary>
        /// <param name="x">X value of the scatter data file.</param>
        /// <param name="y">Y value of the scatter data file.</param>
        /// <param name="z">Z value of the scatter data file.</param>
        public XYZLine(double x, double y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// constructor.
        /// </summary>
        /// <param name="x">X value of the scatter data file.</param>
        /// <param name="y">Y value of the scatter data file.</param>
        /// <param name="z">Z value of the scatter data file.</param>
        /// <param name="len">width from the center.</param>
        public XYZLine(double x, double y, float z, double len)
        {
            X = x;
            Y = y;
            Z = z;
            Len = len;
        }

        /// <summary>
        /// get or set X value.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// get or set Y value.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// get or set Z value.
        /// </summary>
        public float Z { get; set; }

        /// <summary>
        /// Get or Set the width from the center.
        /// </summary>
        public double Len { get; set; }

        /// <summary>
        /// Orders by Len alone, so points with equal Len compare equal whatever their coordinates;
        /// a null argument throws.
        /// </summary>
        public int CompareTo(XYZLine other)
        {
            if (other.Len > this.Len)
            {
                return -1;
            }
            else if (other.Len == this.Len)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }
    }
}
