using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;
using LANNOLOR.MHydro.CatchmentDelineation.Data;
using LANNOLOR.Solutions.GISManager.Common;
using LANNOLOR.Generic.MikeZero;
using System.IO;
using LANNOLOR.Generic.MikeZero.DFS.Converters;
using LANNOLOR.MHydro.CatchmentDelineation.GUI;

namespace LANNOLOR.FloodMapping.Engine
{
    /// <summary>
    /// Bathymetry read from a dfs2 grid file
    /// </summary>
    public class GridBathymetry : IBathymetryHandler
    {
        /// <summary>
        /// bathy dfs2 file 
        /// </summary>
        public string Dfs2FileName { get; set; }
        /// <summary>
        /// bathy file
        /// </summary>
        public Dfs2File Dfs2BathyFile { get; set; }
        /// <summary>
        /// elevation raster of the bathymetry
        /// </summary>
        public ElevationRaster BathyData { get; set; }
        /// <summary>
        /// static bathymetry data
        /// </summary>
        public IDfsStaticItem BathyItem { get; set; }
        /// <summary>
        /// dynamic bathymetry data
        /// </summary>
        public IDfsItemData DynBathyItem { get; set; }
        /// <summary>
        /// delete value of bathy
        /// </summary>
        public float DeleteValueFloat { get; set; }
        /// <summary>
        /// bathymetry value, used to record some x,y values has been calculated
        /// </summary>
        public Dictionary<KeyValuePair<double, double>, float> BathyValues { get; set; }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="itemNo"></param>
        public GridBathymetry(string fileName, int itemNo)
        {
            // If the file is missing, no exception is raised and BathyData stays null, so a later
            // call to GetZValue reports that the grid could not be read.
            Dfs2FileName = fileName;
            BathyValues = new Dictionary<KeyValuePair<double, double>, float>();
            if (!String.IsNullOrEmpty(Dfs2FileName) && File.Exists(Dfs2FileName))
            {
                IDfsParameters pars = DfsFileFactory.CreateDefaultParameters();
                pars.Converters.Add(new DfsConvertToUbg());
                IDfsFile file = DfsFileFactory.DfsGenericOpen(Dfs2FileName,pars);

                Dfs2BathyFile = new Dfs2File(file);
                foreach (IDfsSimpleDynamicItemInfo info in Dfs2BathyFile.ItemInfo)
                {
                    if ((int)info.Quantity.Item == (int)DfsBathyItems.ItemInfo && info.ItemNumber == itemNo)
                    {
                        // Only the first time step of the chosen item is read.
                        DynBathyItem = Dfs2BathyFile.ReadItemTimeStep(itemNo, 0); //here may be wrong: if the layer number larger than 0, the data is invalid
                    }
                }
                if (DynBathyItem != null)
                {
                    bool status;
                    // When the grid info can't be read, the raster built from the fallback values
                    // of GetDfs2Info is not kept, and BathyData stays null.
                    ElevationRaster raster = GetBathyElevationRaster(out status);
                    if (status)
                        BathyData = raster;
                }
                else
                    throw new Exception("Need to select a Bathymetry item from the grid file for Bathymetry.");
            }
        }

        private int GetBathymetryNumber()
        {
            if (Dfs2BathyFile == null)
                return 0;
            int i = 1; //static item starts from 1
            IDfsStaticItem item;
            // Static items are numbered from 1. This loop relies on ReadStaticItem returning null
            // once it runs past the last item.
            while (((item = Dfs2BathyFile.ReadStaticItem(i)) != null))
            {
                if ((int)item.Quantity.Item == (int)DfsBathyItems.ItemInfo)
                {
                    BathyItem = item;
                    break;
                }
                i++;
            }

            int num = 1; //dynamic item start from 1
            // The dynamic items are checked only when no static bathymetry item was found. If
            // several match, the last one wins.
            if (BathyItem == null) //test if it's a dynamic bathy data?
            {
                foreach (IDfsSimpleDynamicItemInfo info in Dfs2BathyFile.ItemInfo)
                {
                    if ((int)info.Quantity.Item == (int)DfsBathyItems.ItemInfo)
                        DynBathyItem = Dfs2BathyFile.ReadItemTimeStep(num, 0);
                    num++;
                }
            }
            if (BathyItem != null)
                return BathyItem.ItemNumber;
            if (DynBathyItem != null)
                return DynBathyItem.ItemNumber;
            return 0;
        }
        /// <summary>
        /// z value for a specific pair of x and y value, taken from the bathy data
        /// and cached for later calls
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public float GetZValue(double x, double y)
        {
            // Results are cached by exact (x, y), so the cache grows by one entry for every new
            // point queried.
            KeyValuePair<double, double> pair = new KeyValuePair<double, double>(x, y);
            if (BathyValues.ContainsKey(pair))
                return BathyValues[pair];
            if (BathyData == null)
                throw new Exception("Cannot read the bathymetry grid file: " + Dfs2FileName);
            float fValue = BathyData.GetZValue(x, y);
            BathyValues.Add(pair, fValue);
            return fValue;
        }
        /// <summary>
        /// get the elevation raster from the bathydynamic item
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public ElevationRaster GetBathyElevationRaster(out bool status)
        {
            double dRotation, originLong, originLat, dx, dy;
            int nx, ny;
            float deleteValue;
            string wktUTM;
            status = GetDfs2Info(Dfs2BathyFile, out nx, out ny, out dx, out dy, out originLong, out originLat, out wktUTM, out dRotation, out deleteValue);
            DeleteValueFloat = deleteValue;
            double pointx, pointy, realCU;
            // Converts the grid origin, step sizes and rotation into a lower-left corner point in
            // map units.
            Dfs2FileRasterElevationFactory.GetLowerLeftCorner(dx, dy, wktUTM, originLong, originLat, dRotation,
                    out pointx, out pointy, out realCU);
            Point ll = new Point(pointx, pointy);
            //read data
            Array dataArray;
            // A static bathymetry item takes priority over the dynamic one.
            if (BathyItem != null)
                dataArray = BathyItem.Data;
            else
                dataArray = DynBathyItem.Data;
            // The data has to be float, otherwise the cast throws.
            ElevationRaster raster = new ElevationRaster(ll, nx, ny, dx, dy, realCU, deleteValue,(float[])dataArray);
            return raster;
        }
        /// <summary>
        /// Get the dfs2 information
        /// </summary>
        /// <param name="dfs2File"></param>
        /// <param name="nx"></param>
        /// <param name="ny"></param>
        /// <param name="dx"></param>
        /// <param name="dy"></param>
        /// <param name="long0"></param>
        /// <param name="lat0"></param>
        /// <param name="sUTM"></param>
        /// <param name="Rotation"></param>
        /// <param name="fDelVal"></param>
        /// <returns></returns>
        private bool GetDfs2Info(Dfs2File dfs2File, out int nx, out int ny, out double dx, out double dy,
                            out double long0, out double lat0, out string sUTM, out double Rotation, out float fDelVal)
        {
            try
            {
                // Only equidistant 2D axes are supported. Anything else falls through to the
                // fallback values.
                if (dfs2File.SpatialAxis.AxisType != SpaceAxisType.EqD2)
                    throw new Exception();

                IDfsAxisEqD2 axis = (IDfsAxisEqD2)dfs2File.SpatialAxis;

                nx = axis.XCount;
                ny = axis.YCount;

                dx = axis.Dx;
                dy = axis.Dy;

                //unit m
                if (!EUMWrapper.eumConvertUnit((int)axis.AxisUnit, dx, (int)eumUnit.eumUmeter, out dx))
                    throw new Exception();
                if (!EUMWrapper.eumConvertUnit((int)axis.AxisUnit, dy, (int)eumUnit.eumUmeter, out dy))
                    throw new Exception();

                sUTM = dfs2File.FileInfo.Projection.WKTString;
                long0 = dfs2File.FileInfo.Projection.Longitude;
                lat0 = dfs2File.FileInfo.Projection.Latitude;
                Rotation = dfs2File.FileInfo.Projection.Orientation;
                fDelVal = dfs2File.FileInfo.DeleteValueFloat;

                return true;
            }
            catch
            { }

            // Fallback values for when the file is not readable: an empty 0 by 0 grid with 1 m
            // cells, no projection, and a delete value of 0.
            nx = 0;
            ny = 0;
            dx = 1;
            dy = 1;
            long0 = 0;
            lat0 = 0;
            sUTM = "";
            Rotation = 0;
            fDelVal = 0f;

            return false;
        }

        public float GetBathyDeleteValue()
        {
            return this.DeleteValueFloat;
        }
    }

}
