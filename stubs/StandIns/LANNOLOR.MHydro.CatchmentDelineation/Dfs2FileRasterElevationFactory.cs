// Stand-in for the absent catchment delineation library's dfs2 reader (LANNOLOR.MHydro
// .CatchmentDelineation.GUI.Dfs2FileRasterElevationFactory): opens a stand-in dfs2 file (DfsContent)
// as an ElevationRaster placed in its projection's map coordinates.
using System;
using System.Linq;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.MHydro.CatchmentDelineation.Data;
using LANNOLOR.Projections;
using LANNOLOR.Solutions.GISManager.Common;

namespace LANNOLOR.MHydro.CatchmentDelineation.GUI
{
    /// <summary>
    /// Reads dfs2 grids as rasters.
    /// </summary>
    public static class Dfs2FileRasterElevationFactory
    {
        /// <summary>
        /// The raster of an item's (1-based) first time step. Null, with opened false, where the
        /// file has no equidistant 2D axis; where it has no such item, opened is false and the
        /// raster has the grid's geometry and delete values only.
        /// </summary>
        public static ElevationRaster OpenDfs2File(string file, int item, out bool opened)
        {
            DfsContent content = DfsContent.Load(file);
            DfsGridContent grid = content.Grid;
            if (grid == null)
            {
                opened = false;
                return null;
            }
            opened = item >= 1 && item <= content.Items.Count;
            float[] values = opened ? content.GetValues(item, 0) : null;
            if (values == null)
            {
                values = Enumerable.Repeat(content.DeleteValue, grid.XCount * grid.YCount).ToArray();
            }
            double x, y, rotation;
            GetLowerLeftCorner(grid.Dx, grid.Dy, content.Projection, content.Longitude, content.Latitude, content.Orientation,
                out x, out y, out rotation);
            return new ElevationRaster(new Point(x, y), grid.XCount, grid.YCount, grid.Dx, grid.Dy, rotation,
                content.DeleteValue, values);
        }

        /// <summary>
        /// The lower-left corner, in the projection's map coordinates, of the grid whose first cell
        /// is centred at (lon, lat): half a cell (dx / 2, dy / 2) along the grid's axes below and
        /// left of it; and the grid's rotation from true north less the convergence there. A
        /// string that is not a projected-coordinate WKT leaves the coordinates as they are.
        /// </summary>
        public static void GetLowerLeftCorner(double dx, double dy, string wkt, double lon, double lat, double rotation,
            out double x, out double y, out double rotationOnMap)
        {
            var projection = new MapProjection(wkt, true);
            projection.Geo2Proj(lon, lat, out x, out y);
            rotationOnMap = rotation - projection.GetConvergence(lon, lat);
            double angle = rotationOnMap * Math.PI / 180;
            x -= dx / 2 * Math.Cos(angle) + dy / 2 * Math.Sin(angle);
            y -= dy / 2 * Math.Cos(angle) - dx / 2 * Math.Sin(angle);
        }
    }
}
