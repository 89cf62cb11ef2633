// Stand-in for the absent dfs library's mesh files (LANNOLOR.Generic.MikeZero.DFS.mesh), read from
// the stand-in's own JSON format: the nodes with their z, the elements and the bathymetry item.
namespace LANNOLOR.Generic.MikeZero.DFS.mesh
{
    public class MeshFile
    {
        public eumQuantity EumQuantity { get; private set; }
        public double[] X { get; private set; }
        public double[] Y { get; private set; }
        public double[] Z { get; private set; }
        public int[] Code { get; private set; }
        public int[] NodeIds { get; private set; }
        public int[][] ElementTable { get; private set; }
        public int[] ElementIds { get; private set; }

        public void Read(string fileName)
        {
            DfsContent content = DfsContent.Load(fileName);
            DfsItemContent item = content.Items[0];
            EumQuantity = new eumQuantity((eumItem)item.EumItem, (eumUnit)item.EumUnit);
            X = content.X;
            Y = content.Y;
            Z = content.Z;
            Code = content.Codes;
            NodeIds = content.NodeIds;
            ElementTable = content.ElementTable;
            ElementIds = content.ElementIds;
        }
    }
}
