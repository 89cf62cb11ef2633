/*
 * Picks and constructs the mesh generator for a flood-mapping run from the tool input. The
 * output-mesh setting decides first, then the 2D result file's extension or the bathymetry type.
 * Only the first 2D result entry is used. CreateMeshGenerator returns null when no case fits, so
 * callers must handle null.
 */
using System;
using System.IO;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.FloodMapping.Engine
{
    public class MeshManager
    {
        /// <summary>
        /// Input checks run first, so an output file held by another process stops creation with an
        /// IOException before anything is built.
        /// </summary>
        public MeshGenerator CreateMeshGenerator(ToolInputPfsFile inputFile, RectangleShape outerArc)
        {
            MeshGenerator meshGenerator = null;

            CheckInputFile(inputFile);

            var twoDResultFileName = string.Empty;
            var iSelected = 0;
            // With no 2D entry the name stays empty and the item 0, which the File.Exists checks
            // below treat as no 2D file.
            if (inputFile.TwoDResultsFile != null && inputFile.TwoDResultsFile.Count > 0)
            {
                twoDResultFileName = inputFile.TwoDResultsFile[0].FileName;
                iSelected = inputFile.TwoDResultsFile[0].Item;
            }
            if (inputFile.OutputMesh == (int)OutputMeshType.UseRelevantDiscretization)
            {
                if (!string.IsNullOrEmpty(twoDResultFileName) && File.Exists(twoDResultFileName))
                {
                    // Extensions are compared in lower case, so .DFSU and .dfsu both match; any
                    // other extension leaves the result null.
                    if (Path.GetExtension(twoDResultFileName).ToLowerInvariant() == ".dfsu")
                    {
                        meshGenerator = new DfsuMeshExporter(twoDResultFileName, iSelected);
                    }
                    else if (Path.GetExtension(twoDResultFileName).ToLowerInvariant() == ".dfs2")
                    {
                        meshGenerator = new QuadrMeshExporter(twoDResultFileName, iSelected);
                    }
                }
            }
            else if (inputFile.OutputMesh == 3)
            {
                // Mode 3 refines the customised mesh file when a 2D result exists, and otherwise
                // falls back to a plain MeshGenerator on the map area.
                if (!string.IsNullOrEmpty(twoDResultFileName) && File.Exists(twoDResultFileName))
                {
                    meshGenerator = new UnstructuredMeshRefiner(inputFile.CustomizedMethFile, outerArc, twoDResultFileName, iSelected, inputFile);
                }
                else
                {
                    meshGenerator = new MeshGenerator(outerArc);
                }
            }
            else
            {
                //check bathymetry file's type
                var bathyParameter = new Bathymetry(inputFile.BathymetryFileName, inputFile.BathyItem);

                // A bathymetry that is neither grid nor mesh leaves the result null.
                if (bathyParameter.BathyType == BathymetryType.Grid)
                {
                    meshGenerator = new GridMeshRefiner(inputFile.BathymetryFileName, inputFile.BathyItem, outerArc,
                        twoDResultFileName, iSelected);
                }
                else if (bathyParameter.BathyType == BathymetryType.Mesh)
                {
                    meshGenerator = new UnstructuredMeshRefiner(inputFile.BathymetryFileName, outerArc, twoDResultFileName, iSelected, inputFile);
                }
            }

            return meshGenerator;
        }

        /// <summary>
        /// Only the first river result and the first 2D file are used; extra entries just log
        /// warnings. IsFileInUse's return value is ignored here, so only its exception matters.
        /// </summary>
        private void CheckInputFile(ToolInputPfsFile inputFile)
        {
            IsFileInUse(inputFile.OutputFileName);

            if (inputFile.OneDResultsFile != null && inputFile.OneDResultsFile.Count > 1)
            {
                SingletonLogger.Instance.Info("Warning: there is more than one river result file, only the first one will be treated.");
            }
            if (inputFile.TwoDResultsFile != null && inputFile.TwoDResultsFile.Count > 1)
            {
                SingletonLogger.Instance.Info("Warning: there is more than one 2D file, only the first one will be treated.");
            }
        }

        /// <summary>
        /// Opens the file read-write with no sharing and closes it at once. A missing file gives
        /// false, and every path that completes also gives false. A file in use is reported only by
        /// the IOException passed on to the caller.
        /// </summary>
        public bool IsFileInUse(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            FileStream stream = null;
            var fi = new FileInfo(path);

            try
            {
                stream = fi.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex)
            {
                throw ex;
            }
            finally
            {
                if (stream != null) stream.Close();
            }
            return false;
        }
    }
}
