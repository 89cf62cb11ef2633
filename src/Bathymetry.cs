/*
 * Stores a bathymetry file path and item, and picks a mesh or grid handler from the file extension
 * when a handler is requested.
 */
using System;
using System.IO;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;
namespace LANNOLOR.FloodMapping.Engine
{
    public class Bathymetry
    {
        public String BathyFile { get; set; }
        public BathymetryType BathyType { get; set; }
        public int BathyItem { get; set; }
        public Bathymetry(String fileName,int item)
        {
            // For a missing or empty path, all properties keep their defaults.
            if (!String.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                BathyFile = fileName;
                BathyItem = item;
                // Lower-casing makes the check case-insensitive, so "Bed.DFS2" counts as a grid.
                string ext = Path.GetExtension(fileName).ToLowerInvariant();
                if(ext==".mesh")
                {
                    BathyType =  BathymetryType.Mesh;
                }
                else if(ext==".dfs2")
                {
                    BathyType = BathymetryType.Grid;
                }
            }
        }
        public IBathymetryHandler CreateBathymetryHandler()
        {
            if(BathyType==BathymetryType.Mesh)
            {
                return new MeshBathymetry(this.BathyFile);
            }
            else if(BathyType == BathymetryType.Grid)
            { 
                return new GridBathymetry(this.BathyFile, this.BathyItem);
            }
            // Any type other than Mesh or Grid produces no handler.
            return null;
        }
    }
}
