/*
 * Holds a result file path and item number, defaulting to an empty path and 0.
 */
namespace LANNOLOR.FloodMapping.Engine
{
    public class ResultFileInfo
    {
        public string FileName { get; set; }

        public int Item { get; set; }

        public ResultFileInfo()
        {
            FileName = string.Empty;
            Item = 0;
        }
    }
}
