/*
 * Holds the settings the flood-mapping engine reads from its pfs input, with defaults set in the
 * constructor. ReadData first calls the base reader, then reads named sections in a fixed order:
 * OneD_Results and TwoD_Results as counted lists of numbered sub-sections, then Bathymetry, Dikes,
 * Buildings, StorageAreas and Output. Program loads one instance at the start of RunEngine and
 * passes it to mesh creation. Its file names, Include flags and Output values decide which
 * optional steps run, how the mesh is limited and where results are written.
 */
using LANNOLOR.SetupEditorEx.Data;
using System;
using System.Collections.Generic;

namespace LANNOLOR.FloodMapping.Engine
{
    /// <summary>
    /// pfs file defined between the tool and the engine.
    /// </summary>
    public class ToolInputPfsFile : LannolorSePfsGlobalBase
    {
        /// <summary>
        /// RunEngine uses only the first entry as the river result file; an empty list makes it
        /// fail when it indexes [0].
        /// </summary>
        public List<ResultFileInfo> OneDResultsFile { get; set; }

        public List<ResultFileInfo> TwoDResultsFile { get; set; }

        public string BathymetryFileName { get; set; }

        /// <summary>
        /// Passed along with the bathymetry file name to SetBathymetryFile.
        /// </summary>
        public int BathyItem { get; set; }

        public string DikesFileName { get; set; }

        /// <summary>
        /// Only decides whether RunEngine also uses the dikes file as the river bank file; the dike
        /// lines become mesh break lines regardless.
        /// </summary>
        public bool UseDikes { get; set; }

        public string BuildingsFileName { get; set; }

        public bool UseBuildings { get; set; }

        public string StoreageAreasFileName { get; set; }

        public bool UseStorageAreas { get; set; }

        public string ProjString { get; set; }

        /// <summary>
        /// RunEngine compares this with 3, which triggers an extra mesh built from the map
        /// rectangle alone.
        /// </summary>
        public int OutputMesh { get; set; }

        public double MaxArea { get; set; }

        public int MaxNodes { get; set; }

        /// <summary>
        /// RunEngine takes (X1, Y2) as the upper-left corner of the map rectangle and (X2, Y1) as
        /// the lower-right corner.
        /// </summary>
        public double MapAreaX1 { get; set; }

        public double MapAreaX2 { get; set; }

        public double MapAreaY1 { get; set; }

        public double MapAreaY2 { get; set; }

        public string OutputFileName { get; set; }

        public bool OutputDfs2File { get; set; }

        public string OutputDfs2Name { get; set; }

        /// <summary>
        /// OutputWidth, OutputHeight and UserSpecifiedSize are not set in the constructor, so they
        /// start at 0, 0 and false.
        /// </summary>
        public double OutputWidth { get; set; }

        public double OutputHeight { get; set; }
        public bool UserSpecifiedSize { get; set; }

        /// <summary>
        /// ReadData never reads this; RunEngine fills it with a generated mesh path when OutputMesh
        /// is 3.
        /// </summary>
        public string CustomizedMethFile { get; set; }

        public ToolInputPfsFile()
        {
            TargetName = "FWE_FloodMapping";

            OneDResultsFile = new List<ResultFileInfo>();
            TwoDResultsFile = new List<ResultFileInfo>();
            BathymetryFileName = string.Empty;
            BathyItem = 0;
            DikesFileName = string.Empty;
            UseDikes = false;
            BuildingsFileName = string.Empty;
            UseBuildings = false;
            StoreageAreasFileName = string.Empty;
            UseStorageAreas = false;
            ProjString = string.Empty;
            // The default mesh choice is bathymetry discretization, stored as its int value.
            OutputMesh = (int)OutputMeshType.UseBathymetryDiscretization;
            MaxArea = 0;
            MaxNodes = 0;
            MapAreaX1 = 0;
            MapAreaX2 = 0;
            MapAreaY1 = 0;
            MapAreaY2 = 0;
            OutputFileName = string.Empty;
        }

        /// <summary>
        /// Every value read here passes the property's current, constructor-set value as the last
        /// argument and stores the result back into the property.
        /// </summary>
        protected override void ReadData(IntPtr pfsHandle)
        {
            base.ReadData(pfsHandle);

            IntPtr oneDResultsSection = PfsGetSection(pfsHandle, "OneD_Results", 1);
            Int32 count = 0;
            // Count gives the number of numbered sub-sections that follow; a value of 0 or less
            // leaves the list empty.
            count = PfsReadParam<Int32>(oneDResultsSection, "Count", 1, 1, count);
            // The list is replaced rather than appended to, so reading twice does not duplicate
            // entries.
            OneDResultsFile = new List<ResultFileInfo>();
            // Sub-sections are numbered from 1; for example, Count 2 reads OneD_Result_1 and
            // OneD_Result_2.
            for (int i = 1; i <= count; i++)
            {
                IntPtr current1DResultSection = PfsGetSection(oneDResultsSection, string.Format("OneD_Result_{0}", i), 1);
                string fileName = string.Empty;
                // Only the file name is read for 1D entries, so their Item stays 0.
                int itemNumber = 0;
                fileName = PfsReadFilename(current1DResultSection, "OneD_File", 1, 1, fileName);
                ResultFileInfo fileinfo = new ResultFileInfo()
                    {
                        FileName = fileName,
                        Item = itemNumber
                    };
                OneDResultsFile.Add(fileinfo);
            }

            IntPtr twoDResultsSection = PfsGetSection(pfsHandle, "TwoD_Results", 1);
            // Reset so that the 2D read starts from 0 instead of carrying over the 1D count.
            count = 0;
            count = PfsReadParam<Int32>(twoDResultsSection, "Count", 1, 1, count);
            TwoDResultsFile = new List<ResultFileInfo>();
            for (int i = 1; i <= count; i++)
            {
                IntPtr current2DResultSection = PfsGetSection(twoDResultsSection, string.Format("TwoD_Result_{0}", i), 1);
                string fileName = string.Empty;
                int itemNumber = 0;
                fileName = PfsReadFilename(current2DResultSection, "TwoD_File", 1, 1, fileName);
                // Unlike the 1D entries, 2D entries also read Item_Number.
                itemNumber = PfsReadParam<Int32>(current2DResultSection, "Item_Number", 1, 1, itemNumber);
                ResultFileInfo fileinfo = new ResultFileInfo()
                    {
                        FileName = fileName,
                        Item = itemNumber
                    };
                TwoDResultsFile.Add(fileinfo);
            }

            IntPtr bathySection = PfsGetSection(pfsHandle, "Bathymetry", 1);
            BathymetryFileName = PfsReadFilename(bathySection, "File_Name", 1, 1, BathymetryFileName);
            BathyItem = PfsReadParam<Int32>(bathySection, "Bathy_Item", 1, 1, BathyItem);

            IntPtr dikesSection = PfsGetSection(pfsHandle, "Dikes", 1);
            // The Dikes, Buildings and StorageAreas sections share the same layout: a File_Name
            // plus an Include flag.
            DikesFileName = PfsReadFilename(dikesSection, "File_Name", 1, 1, DikesFileName);
            UseDikes = PfsReadParam<bool>(dikesSection, "Include", 1, 1, UseDikes);

            IntPtr buildingsSection = PfsGetSection(pfsHandle, "Buildings", 1);
            BuildingsFileName = PfsReadFilename(buildingsSection, "File_Name", 1, 1, BuildingsFileName);
            UseBuildings = PfsReadParam<bool>(buildingsSection, "Include", 1, 1, UseBuildings);

            IntPtr storageAreasSection = PfsGetSection(pfsHandle, "StorageAreas", 1);
            StoreageAreasFileName = PfsReadFilename(storageAreasSection, "File_Name", 1, 1, StoreageAreasFileName);
            UseStorageAreas = PfsReadParam<bool>(storageAreasSection, "Include", 1, 1, UseStorageAreas);

            IntPtr outputSection = PfsGetSection(pfsHandle, "Output", 1);
            // Output holds the projection, mesh limits, map rectangle and output file names that
            // RunEngine passes to the mesh generator and the writers.
            ProjString = PfsReadParam<string>(outputSection, "Proj_String", 1, 1, ProjString);
            OutputMesh = PfsReadParam<Int32>(outputSection, "Output_Mesh", 1, 1, OutputMesh);
            MaxArea = PfsReadParam<double>(outputSection, "Max_Area", 1, 1, MaxArea);
            MaxNodes = PfsReadParam<Int32>(outputSection, "Max_Nodes", 1, 1, MaxNodes);
            MapAreaX1 = PfsReadParam<double>(outputSection, "Map_Area_X1", 1, 1, MapAreaX1);
            MapAreaX2 = PfsReadParam<double>(outputSection, "Map_Area_X2", 1, 1, MapAreaX2);
            MapAreaY1 = PfsReadParam<double>(outputSection, "Map_Area_Y1", 1, 1, MapAreaY1);
            MapAreaY2 = PfsReadParam<double>(outputSection, "Map_Area_Y2", 1, 1, MapAreaY2);
            OutputFileName = PfsReadFilename(outputSection, "File_Name", 1, 1, OutputFileName);
            // Output_Dfs2 also changes progress spacing in RunEngine, which reserves an extra slot
            // for the dfs2 step.
            OutputDfs2File = PfsReadParam<bool>(outputSection, "Output_Dfs2", 1, 1, OutputDfs2File);
            OutputDfs2Name = PfsReadFilename(outputSection, "Dfs2_File_Name", 1, 1, OutputDfs2Name);
            OutputWidth = PfsReadParam<double>(outputSection, "OutputWidth", 1, 1, OutputWidth);
            OutputHeight = PfsReadParam<double>(outputSection, "OutputHeight", 1, 1, OutputHeight);
            UserSpecifiedSize = PfsReadParam<bool>(outputSection, "UserSpecifiedSize", 1, 1, UserSpecifiedSize);
        }
    }
}
