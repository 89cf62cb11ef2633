// Stand-in for the absent catchment delineation library's raster (LANNOLOR.MHydro.CatchmentDelineation
// .Data.ElevationRaster): a grid of float values with its cells laid along the map axes, cell
// (col, row) at index col + row * nx, row 0 at the bottom.
using System;
using LANNOLOR.Solutions.GISManager.Common;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    /// <summary>
    /// The cell holding a map point; the indices may lie outside the grid.
    /// </summary>
    public struct PixelCoordinate
    {
        /// <summary>
        /// The column, counted from the left.
        /// </summary>
        public int FloorX;

        /// <summary>
        /// The row, counted from the bottom.
        /// </summary>
        public int FloorY;
    }

    /// <summary>
    /// A grid of values over the map.
    /// </summary>
    public class ElevationRaster
    {
        /// <summary>
        /// The cell values, index col + row * nx.
        /// </summary>
        public float[] fArrar;

        /// <summary>
        /// The number of columns.
        /// </summary>
        public int nx;

        /// <summary>
        /// The number of rows.
        /// </summary>
        public int ny;

        /// <summary>
        /// The cell width.
        /// </summary>
        public double dx;

        /// <summary>
        /// The cell height.
        /// </summary>
        public double dy;

        /// <summary>
        /// Creates the raster whose lower-left corner is lowerLeft; the rotation is carried as given,
        /// not applied to the cells.
        /// </summary>
        public ElevationRaster(Point lowerLeft, int nx, int ny, double dx, double dy, double rotation, float deleteValue, float[] values)
        {
            LowerLeftPoint = lowerLeft;
            this.nx = nx;
            this.ny = ny;
            this.dx = dx;
            this.dy = dy;
            Rotation = rotation;
            DelVal = deleteValue;
            fArrar = values;
        }

        /// <summary>
        /// The grid's rotation on the map, in degrees.
        /// </summary>
        public double Rotation { get; }

        /// <summary>
        /// The value of cells without data.
        /// </summary>
        public float DelVal { get; }

        /// <summary>
        /// The lower-left corner of the grid.
        /// </summary>
        public Point LowerLeftPoint { get; }

        /// <summary>
        /// The rectangle the grid covers.
        /// </summary>
        public RectangleShape Extent
        {
            get
            {
                return new RectangleShape(LowerLeftPoint.X, LowerLeftPoint.Y + ny * dy, LowerLeftPoint.X + nx * dx, LowerLeftPoint.Y);
            }
        }

        /// <summary>
        /// The centre of cell (col, row).
        /// </summary>
        public Point PixelCoordToMapPoint(int col, int row)
        {
            return new Point(LowerLeftPoint.X + (col + 0.5) * dx, LowerLeftPoint.Y + (row + 0.5) * dy);
        }

        /// <summary>
        /// The cell holding a map point, also where it lies outside the grid.
        /// </summary>
        public PixelCoordinate MapToPixel(Point point)
        {
            return new PixelCoordinate
            {
                FloorX = (int)Math.Floor((point.X - LowerLeftPoint.X) / dx),
                FloorY = (int)Math.Floor((point.Y - LowerLeftPoint.Y) / dy),
            };
        }

        /// <summary>
        /// The value of the cell holding (x, y); the delete value outside the grid. A point on the
        /// right or top edge belongs to the last column or row.
        /// </summary>
        public float GetZValue(double x, double y)
        {
            PixelCoordinate cell = MapToPixel(new Point(x, y));
            if (cell.FloorX == nx && x <= LowerLeftPoint.X + nx * dx)
            {
                cell.FloorX = nx - 1;
            }
            if (cell.FloorY == ny && y <= LowerLeftPoint.Y + ny * dy)
            {
                cell.FloorY = ny - 1;
            }
            if (cell.FloorX < 0 || cell.FloorX >= nx || cell.FloorY < 0 || cell.FloorY >= ny)
            {
                return DelVal;
            }
            return fArrar[cell.FloorX + cell.FloorY * nx];
        }
    }
}
