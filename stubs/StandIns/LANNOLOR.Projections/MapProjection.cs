// Stand-in for the absent map projection library (LANNOLOR.Projections.MapProjection): converts
// between a projected coordinate system, given as WKT, and its own geographic coordinates through
// ProjNET. A string that is not a projected-coordinate WKT (such as 'NON-UTM') leaves coordinates as
// they are.
using System;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace LANNOLOR.Projections
{
    /// <summary>
    /// A map projection read from its WKT string.
    /// </summary>
    public class MapProjection
    {
        /// <summary>
        /// The step north, in degrees, over which GetConvergence follows the meridian.
        /// </summary>
        private const double ConvergenceStep = 1e-5;

        private readonly MathTransform toMap;
        private readonly MathTransform toGeo;

        /// <summary>
        /// Reads the projection; the flag is accepted for the callers' signature and not used.
        /// </summary>
        public MapProjection(string wkt, bool flag)
        {
            ProjectedCoordinateSystem projected;
            try
            {
                projected = new CoordinateSystemFactory().CreateFromWkt(wkt) as ProjectedCoordinateSystem;
            }
            catch (Exception)
            {
                projected = null;
            }
            if (projected != null)
            {
                var factory = new CoordinateTransformationFactory();
                toMap = factory.CreateFromCoordinateSystems(projected.GeographicCoordinateSystem, projected).MathTransform;
                toGeo = factory.CreateFromCoordinateSystems(projected, projected.GeographicCoordinateSystem).MathTransform;
            }
        }

        /// <summary>
        /// Converts map coordinates to longitude and latitude.
        /// </summary>
        public void Proj2Geo(double x, double y, out double lon, out double lat)
        {
            Transform(toGeo, x, y, out lon, out lat);
        }

        /// <summary>
        /// Converts longitude and latitude to map coordinates.
        /// </summary>
        internal void Geo2Proj(double lon, double lat, out double x, out double y)
        {
            Transform(toMap, lon, lat, out x, out y);
        }

        /// <summary>
        /// The angle in degrees, clockwise, from true north to grid north at a place: positive
        /// where the meridian leans west of the map's y axis (east of a transverse Mercator's
        /// central meridian in the northern hemisphere).
        /// </summary>
        public double GetConvergence(double lon, double lat)
        {
            if (toMap == null)
            {
                return 0;
            }
            double x0, y0, x1, y1;
            Geo2Proj(lon, lat, out x0, out y0);
            Geo2Proj(lon, lat + ConvergenceStep, out x1, out y1);
            return Math.Atan2(x0 - x1, y1 - y0) * 180 / Math.PI;
        }

        private static void Transform(MathTransform transform, double a, double b, out double c, out double d)
        {
            if (transform == null)
            {
                c = a;
                d = b;
                return;
            }
            (c, d) = transform.Transform(a, b);
        }
    }
}
