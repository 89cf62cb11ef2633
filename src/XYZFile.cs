/*
 * Collects scatter points in memory and writes them to FilePath as plain text, one space-separated
 * "X Y Z" line per point; the Len value of each point is not written.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace LANNOLOR.FloodMapping.Engine
{
    public class XYZFile
    {
        public List<XYZLine> ListOfLines { get; set; }

        public string FilePath { get; set; }

        public XYZFile(string path)
        {
            FilePath = path;
            ListOfLines = new List<XYZLine>();
        }

        public void WriteToFile()
        {
            if (CanWrtieFile(FilePath) && ListOfLines != null)
            {
                List<string> lines = new List<string>();
                foreach (XYZLine t in ListOfLines)
                {
                    // Invariant culture keeps "." as the decimal separator on any locale, with six
                    // decimals for X and Y and three for Z; for example, (1.5, 2, 3.25) becomes
                    // "1.500000 2.000000 3.250".
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "{0:f6} {1:f6} {2:f3}", t.X, t.Y, t.Z));
                }
                // Replaces any existing file at FilePath with the new lines.
                File.WriteAllLines(this.FilePath, lines);
            }
        }

        private bool CanWrtieFile(string FilePath)
        {
            return true;
        }
    }
}
