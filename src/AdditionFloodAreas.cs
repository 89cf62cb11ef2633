/*
 * Turns map coordinates into water levels for extra flooded areas. The constructor loads a grid
 * whose cell values are cross-section codes, and callers then fill
 * CrossSectionIDPairWithWaterLevels with levels per time step, keyed by code. GetZValue and
 * GetZValues read a point's code, cache it in FloodCrossSectionIDs, and return one level or all of
 * them. GetUnusedCSIDs lists grid codes that have no level entry. Until levels are supplied,
 * lookups return the delete value or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.MHydro.CatchmentDelineation.GUI;
using LANNOLOR.MHydro.CatchmentDelineation.Data;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;
using System.IO;
namespace LANNOLOR.FloodMapping.Engine
{
    public class AdditionFloodAreas
    {
        /// <summary>
        /// File name of the Dfs2 where flood area defined
        /// </summary>
        public String Dfs2FileName { get; set; }
        /// <summary>
        /// Raster grid data
        /// </summary>
        public ElevationRaster FloodAreaData { get; set; }
        /// <summary>
        /// Delete value of the grid data
        /// </summary>
        public float DeleteValueFloat { get; set; }
        /// <summary>
        /// The relationship between xy position and cross section ID in grid file
        /// </summary>
        public Dictionary<KeyValuePair<double, double>, float> FloodCrossSectionIDs { get; set; }
        /// <summary>
        /// The cross section IDs of the pairs along with their water levels for different time steps
        /// </summary>
        public Dictionary<float, Dictionary<int, float>> CrossSectionIDPairWithWaterLevels { get; set; }

        /// <summary>
        /// If the name is empty or the file is missing, nothing is loaded and FloodAreaData and
        /// both dictionaries stay null.
        /// </summary>
        public AdditionFloodAreas(String fileName)
        {
            Dfs2FileName = fileName;
            if (!String.IsNullOrEmpty(Dfs2FileName) && File.Exists(Dfs2FileName))
            {
                //Open grid file
                IDfsParameters parameters = DfsFileFactory.CreateDefaultParameters();
                parameters.Converters.Add(new LANNOLOR.Generic.MikeZero.DFS.Converters.DfsConvertToUbg());
                IDfsFile dfsFile = DfsFileFactory.DfsGenericOpen(this.Dfs2FileName, parameters);
                Dfs2File dfs2 = new Dfs2File(dfsFile);
                // The file's delete value marks cells with no code, and lookups return it in place
                // of a level.
                this.DeleteValueFloat = dfs2.FileInfo.DeleteValueFloat;

                //Initial variable
                FloodCrossSectionIDs = new Dictionary<KeyValuePair<double, double>, float>();
                CrossSectionIDPairWithWaterLevels = new Dictionary<float, Dictionary<int, float>>();

                //Find the item number of the cross section
                IDfsSimpleDynamicItemInfo itemOfGrid = dfs2.ItemInfo.ToList().Find(i => (int)i.Quantity.Item == 100370);
                // The item is picked by its quantity code, and a file with no such item fails
                // construction.
                if (itemOfGrid != null)
                {
                    // Only needed as the out argument; its value is not read afterwards.
                    bool isElevation = false;
                    //Get grid data
                    FloodAreaData = Dfs2FileRasterElevationFactory.OpenDfs2File(Dfs2FileName, itemOfGrid.ItemNumber,out isElevation);
                }
                else
                {
                    throw new Exception("The grid file for additional flooded areas does not contain grid code item.");
                }
            }
        }

        /// <summary>
        /// Returns the level at one time step. For example, a point whose cell holds 5, with levels
        /// {0: 1.2, 1: 1.5} under key 5, gives 1.5 for timestep 1. The timestep must be a key of
        /// the inner dictionary.
        /// </summary>
        public float GetZValue(double x, double y, int timestep)
        {
            if (this.CrossSectionIDPairWithWaterLevels == null || this.CrossSectionIDPairWithWaterLevels.Count < 1)
            {
                return this.DeleteValueFloat;
            }
            // The cache key uses the exact doubles, so the same cell reached with different
            // coordinates is cached separately.
            KeyValuePair<double, double> xyPair = new KeyValuePair<double, double>(x, y);
            float csID=0;
            //Gets the cross section ID
            if (this.FloodCrossSectionIDs.ContainsKey(xyPair))
            {
                csID = this.FloodCrossSectionIDs[xyPair];
            }
            else
            {
                csID = this.FloodAreaData.GetZValue(x, y);
                // The code is cached even when it equals the delete value, so repeat calls for
                // that point skip the raster.
                this.FloodCrossSectionIDs.Add(xyPair, csID);
            }
            // This is an exact float comparison with the file's delete value.
            if (csID != this.DeleteValueFloat)
            {
                if (this.CrossSectionIDPairWithWaterLevels.ContainsKey(csID))
                {
                    return this.CrossSectionIDPairWithWaterLevels[csID][timestep];
                }
                else
                {
                    return this.DeleteValueFloat;
                }
            }
            else
            {
                return this.DeleteValueFloat;
            }
        }

        /// <summary>
        /// Same code lookup and caching as GetZValue, but it returns every level for the point in
        /// the inner dictionary's enumeration order. Null stands for no data here.
        /// </summary>
        public List<float> GetZValues(double x, double y)
        {
            if (this.CrossSectionIDPairWithWaterLevels == null || this.CrossSectionIDPairWithWaterLevels.Count < 1)
            {
                return null;
            }
            KeyValuePair<double, double> xyPair = new KeyValuePair<double, double>(x, y);
            float csID = 0;
            //Gets the cross section ID
            if (this.FloodCrossSectionIDs.ContainsKey(xyPair))
            {
                csID = this.FloodCrossSectionIDs[xyPair];
            }
            else
            {
                csID = this.FloodAreaData.GetZValue(x, y);
                this.FloodCrossSectionIDs.Add(xyPair, csID);
            }
            if (csID != this.DeleteValueFloat)
            {
                if (this.CrossSectionIDPairWithWaterLevels.ContainsKey(csID))
                {
                    // A new list is built on each call.
                    return this.CrossSectionIDPairWithWaterLevels[csID].Values.ToList();
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Get all the unused cross sections in Dfs11/Dfs12
        /// </summary>
        public List<int> GetUnusedCSIDs()
        {
            // fArrar holds one value per raster cell, including delete-value cells, so codes
            // repeat.
            float[] csIDs = this.FloodAreaData.fArrar;
            List<float> csIdList = csIDs.ToList().FindAll(f => !this.CrossSectionIDPairWithWaterLevels.ContainsKey(f));

            List<int> unUsedCSIDs = new List<int>();
            foreach (float cs in csIdList)
            {
                if (cs != this.DeleteValueFloat)
                {
                    int id = 0;
                    // Only codes whose text form parses as an integer are kept: 7f gives "7",
                    // which becomes 7, while 7.5f gives "7.5" and is skipped. Contains drops
                    // repeats and keeps first-seen order.
                    if (int.TryParse(cs.ToString(), out id) && !unUsedCSIDs.Contains(id))
                    {
                        unUsedCSIDs.Add(id);
                    }
                }
            }
            return unUsedCSIDs;
        }
    }
}
