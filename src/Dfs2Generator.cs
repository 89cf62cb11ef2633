/*
 * Gathers settings for turning a mesh result file into a grid file. It writes them as sectioned
 * keywords into a parameter file, then runs an external tool on that file and waits for it to
 * finish.
 */
using System;
using LANNOLOR.SetupEditorEx.Data;
using System.IO;
using System.Diagnostics;
namespace LANNOLOR.FloodMapping.Engine
{
    public class Dfs2Generator : LannolorSePfsGlobalBase
    {
        public String InputDfsuFileName { get; set; }
        public String OutputDfs2FileName { get; set; }
        public float LandValue { get; set; }
        public String Projection { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public double Rotation { get; set; }
        public int J { get; set; }
        public int K { get; set; }
        public int L { get; set; }
        public float DX { get; set; }
        public float DY { get; set; }
        public float DZ { get; set; }
        public Dfs2Generator()
            : base()
        {
            // Names the tool that the written parameter file is aimed at.
            this.TargetName = "DataManagerFM";
        }
        protected override void WriteData(IntPtr pfsRoot)
        {
            // Base content is written first, and the INPUT and OUTPUTS sections follow it.
            base.WriteData(pfsRoot);
            base.PfsAddSection(pfsRoot, "INPUT");
            base.PfsWriteFilename(pfsRoot, "FILE_NAME", this.InputDfsuFileName);
            base.PfsEndSection(pfsRoot);
            base.PfsAddSection(pfsRoot, "OUTPUTS");
            // Exactly one output section is written, so the count is fixed at 1.
            base.PfsWriteKeyword(pfsRoot, "number_of_outputs", 1);
            base.PfsAddSection(pfsRoot, "output_1");
            base.PfsWriteFilename(pfsRoot, "file_name", this.OutputDfs2FileName);
            base.PfsWriteKeyword(pfsRoot, "land_value", this.LandValue);
            base.PfsWriteKeyword(pfsRoot, "projection", this.Projection);
            base.PfsWriteKeyword(pfsRoot, "longitude", this.Longitude);
            base.PfsWriteKeyword(pfsRoot, "latitude", this.Latitude);
            base.PfsWriteKeyword(pfsRoot, "orientation", this.Rotation);
            // J, K and L are written as one triple under gridsize, and DX, DY and DZ as one triple
            // under gridspacing.
            base.PfsWriteKeyword(pfsRoot, "gridsize", this.J,this.K,this.L);
            base.PfsWriteKeyword(pfsRoot, "gridspacing", this.DX, this.DY, this.DZ);
            base.PfsEndSection(pfsRoot);
            // The two closes end output_1 and then OUTPUTS, mirroring the order in which they were
            // opened.
            base.PfsEndSection(pfsRoot);
        }
        public void Generate(String dfs2FileName)
        {
            // The directory and extension are dropped, then "dfs2.pfs" is appended, so
            // "C:\out\flood.dfs2" gives "flooddfs2.pfs" in the current working directory.
            string pfsFile = Path.GetFileNameWithoutExtension(dfs2FileName) + "dfs2.pfs";
            this.Save(pfsFile);
            using (Process process = new Process())
            {
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "DataManagerFM.exe";
                // Quoting keeps a file name with spaces as a single argument.
                process.StartInfo.Arguments = "\"" + pfsFile + "\"";
                process.Start();
                // The call blocks until the tool exits, so callers continue only after the
                // conversion run ends.
                process.WaitForExit();
            }
        }
    }
}
