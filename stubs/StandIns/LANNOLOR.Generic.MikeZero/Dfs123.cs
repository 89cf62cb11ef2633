// Stand-in for the absent dfs library's grid files (LANNOLOR.Generic.MikeZero.DFS.dfs123), read
// from the stand-in's own JSON format.
using System.Collections.Generic;

namespace LANNOLOR.Generic.MikeZero.DFS.dfs123
{
    public abstract class Dfs123File
    {
        private readonly DfsFile m_file;

        protected Dfs123File(IDfsFile file)
        {
            m_file = (DfsFile)file;
        }

        public IDfsFileInfo FileInfo
        {
            get { return m_file; }
        }

        public IList<IDfsSimpleDynamicItemInfo> ItemInfo
        {
            get { return m_file.ItemInfo; }
        }

        /// <summary>
        /// The equidistant 2D axis of a grid file; null for a file without a grid.
        /// </summary>
        public IDfsSpatialAxis SpatialAxis
        {
            get { return m_file.Content.Grid == null ? null : new DfsAxisEqD2(m_file.Content.Grid); }
        }

        public IDfsItemData ReadItemTimeStep(int itemNumber, int step)
        {
            return m_file.ReadItemTimeStep(itemNumber, step);
        }

        /// <summary>
        /// The n-th (1-based) static item, null past the last.
        /// </summary>
        public IDfsStaticItem ReadStaticItem(int itemNumber)
        {
            if (itemNumber < 1 || itemNumber > m_file.Content.StaticItems.Count)
            {
                return null;
            }
            DfsItemContent item = m_file.Content.StaticItems[itemNumber - 1];
            return new DfsItem(item, itemNumber, item.Data);
        }
    }

    public class Dfs2File : Dfs123File
    {
        public Dfs2File(IDfsFile file)
            : base(file)
        {
        }
    }
}
