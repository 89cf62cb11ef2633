/*
 * Chooses a 2D post-processor from the result file's extension, ignoring case: .dfsu and .dfs2
 * each get their own reader, and any other extension gives null.
 */
using System.IO;

namespace LANNOLOR.FloodMapping.Engine
{
    public class TwoDPostProcessor
    {
        string fileName;
        int itemNumber;
        public TwoDPostProcessor(string file, int item)
        {
            fileName = file;
            itemNumber = item;
        }


        public ITwoDPostProcessor CreateProcessor()
        {
            if (Path.GetExtension(fileName).ToLowerInvariant() == ".dfsu")
            {
                return new TwoDDfsuPostProcessor(fileName, itemNumber);
            }
            if (Path.GetExtension(fileName).ToLowerInvariant() == ".dfs2")
            {
                return new TwoDDfs2PostProcessor(fileName, itemNumber);
            }
            // With a null result, the mesh refiner writes its own values with no 2D fallback.
            return null;
        }
    }
}
