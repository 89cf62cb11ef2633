// Stand-in for the absent mesh library's mesh (LANNOLOR.TriangleMesh.Data.MeshTriangles): nodes
// and elements, filled by the plain generator of Tesselation, from a grid or from a mesh file, and
// written as a mesh file in the dfs stand-in's format.
using System.Collections.Generic;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;

namespace LANNOLOR.TriangleMesh.Data
{
    /// <summary>
    /// A mesh of triangles and quadrangles. The nodes it makes get as ID a boundary code: 1 on the
    /// outer boundary, 0 elsewhere (LoadMesh: the file's codes).
    /// </summary>
    public class MeshTriangles
    {
        private List<MeshNode> m_nodes = new List<MeshNode>();
        private readonly List<VertexElement> m_elements = new List<VertexElement>();
        private List<MeshNode> m_stampedNodes;
        private int m_stampedCount;

        public MeshTriangles()
        {
            PolygonIndex = new List<int>();
        }

        /// <summary>
        /// The nodes; a node's Index is its position in this list.
        /// </summary>
        public List<MeshNode> Nodes
        {
            get
            {
                StampIndexes();
                return m_nodes;
            }
            set
            {
                m_nodes = value;
                StampIndexes();
            }
        }

        public List<VertexElement> Elements
        {
            get
            {
                StampIndexes();
                return m_elements;
            }
        }

        /// <summary>
        /// The polygon of each element.
        /// </summary>
        public List<int> PolygonIndex { get; set; }

        public int NoTriPoints { get; set; }

        public int NoTriElements { get; set; }

        /// <summary>
        /// The values of the last interpolation, one per node in Nodes order.
        /// </summary>
        public float[] ZValues { get; internal set; }

        /// <summary>
        /// True while an interpolation runs.
        /// </summary>
        public bool IsInUse { get; internal set; }

        public void PureAddElemt(VertexElement e)
        {
            m_elements.Add(e);
        }

        /// <summary>
        /// Meshes the inside of the first polygon's first arc, keeping all arcs as element edges
        /// (see Tesselation). On failure errMsg is "Input data could not be triangulated".
        /// </summary>
        public void FromTriangulateIOStruct(MeshPointList points, List<MeshArc> arcs, MeshPolygonList polygons, ref string errMsg)
        {
            List<MeshNode> nodes;
            List<VertexElement> elements;
            if (!Tesselation.Triangulate(points, arcs, polygons, out nodes, out elements))
            {
                errMsg = "Input data could not be triangulated";
                nodes = new List<MeshNode>();
                elements = new List<VertexElement>();
            }
            SetMesh(nodes, elements);
        }

        /// <summary>
        /// Writes the mesh with its node z as bathymetry to a mesh file. The last argument is not
        /// used.
        /// </summary>
        public void ExportToMesh(string file, string projection, int n)
        {
            List<MeshNode> nodes = Nodes;
            DfsContent content = new DfsContent();
            content.Projection = projection ?? string.Empty;
            content.NodeIds = new int[nodes.Count];
            content.X = new double[nodes.Count];
            content.Y = new double[nodes.Count];
            content.Z = new double[nodes.Count];
            content.Codes = new int[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                content.NodeIds[i] = i + 1;
                content.X[i] = nodes[i].x;
                content.Y[i] = nodes[i].y;
                content.Z[i] = nodes[i].z;
                content.Codes[i] = nodes[i].ID;
            }
            content.ElementIds = new int[m_elements.Count];
            content.ElementTable = new int[m_elements.Count][];
            for (int e = 0; e < m_elements.Count; e++)
            {
                TriNode[] raw = m_elements[e].GetRawData();
                content.ElementIds[e] = e + 1;
                content.ElementTable[e] = new int[raw.Length];
                for (int j = 0; j < raw.Length; j++)
                {
                    content.ElementTable[e][j] = ((MeshNode)raw[j]).Index + 1;
                }
            }
            content.Items.Add(new DfsItemContent
            {
                Name = "Bathymetry",
                EumItem = (int)DfsBathyItems.ItemInfo,
                EumUnit = (int)eumUnit.eumUmeter,
            });
            content.Save(file);
        }

        /// <summary>
        /// Reads a mesh file (as ExportToMesh writes it) into Nodes and Elements.
        /// </summary>
        public void LoadMesh(string file)
        {
            DfsContent content = DfsContent.Load(file);
            List<MeshNode> nodes = new List<MeshNode>(content.X.Length);
            for (int i = 0; i < content.X.Length; i++)
            {
                float z = content.Z == null ? 0 : (float)content.Z[i];
                int code = content.Codes == null ? 0 : content.Codes[i];
                nodes.Add(new MeshNode(content.X[i], content.Y[i], z, code));
            }
            List<VertexElement> elements = new List<VertexElement>();
            foreach (int[] table in content.ElementTable)
            {
                VertexElement element;
                if (table.Length == 3)
                {
                    element = new Triangle();
                }
                else if (table.Length == 4)
                {
                    element = new Quadrangle();
                }
                else
                {
                    continue;
                }
                for (int j = 0; j < table.Length; j++)
                {
                    element.GetRawData()[j] = nodes[table[j] - 1];
                }
                elements.Add(element);
            }
            SetMesh(nodes, elements);
        }

        /// <summary>
        /// Makes one quadrangle per grid cell, deleted or not: element i is cell i in the order
        /// x + y * nx, (x0, y0) is the grid's lower-left corner, and nodes lie on the cell corners
        /// with z the mean of the adjacent non-deleted cell values (0 if none). Rotation is not
        /// applied.
        /// </summary>
        public void CreateQuadrangleMeshFromDfs2(double x0, double y0, int nx, int ny, double dx, double dy, double rotation, float deleteValue, float[] values)
        {
            List<MeshNode> nodes = new List<MeshNode>((nx + 1) * (ny + 1));
            for (int row = 0; row <= ny; row++)
            {
                for (int col = 0; col <= nx; col++)
                {
                    double sum = 0;
                    int count = 0;
                    for (int r = row - 1; r <= row; r++)
                    {
                        for (int c = col - 1; c <= col; c++)
                        {
                            int cell = c + r * nx;
                            if (r >= 0 && r < ny && c >= 0 && c < nx && values != null && cell < values.Length && values[cell] != deleteValue)
                            {
                                sum += values[cell];
                                count++;
                            }
                        }
                    }
                    int id = (row == 0 || row == ny || col == 0 || col == nx) ? 1 : 0;
                    nodes.Add(new MeshNode(x0 + col * dx, y0 + row * dy, count > 0 ? (float)(sum / count) : 0f, id));
                }
            }
            List<VertexElement> elements = new List<VertexElement>(nx * ny);
            for (int row = 0; row < ny; row++)
            {
                for (int col = 0; col < nx; col++)
                {
                    int lowerLeft = col + row * (nx + 1);
                    Quadrangle quadrangle = new Quadrangle();
                    TriNode[] raw = quadrangle.GetRawData();
                    raw[0] = nodes[lowerLeft];
                    raw[1] = nodes[lowerLeft + 1];
                    raw[2] = nodes[lowerLeft + nx + 2];
                    raw[3] = nodes[lowerLeft + nx + 1];
                    elements.Add(quadrangle);
                }
            }
            SetMesh(nodes, elements);
        }

        private void SetMesh(List<MeshNode> nodes, List<VertexElement> elements)
        {
            Nodes = nodes;
            m_elements.Clear();
            m_elements.AddRange(elements);
            PolygonIndex = new List<int>(new int[elements.Count]);
            NoTriPoints = nodes.Count;
            NoTriElements = elements.Count;
        }

        /// <summary>
        /// Stamps the nodes' indexes when the node list is new or its length changed (cheap
        /// otherwise; a node also restamps its list itself if it finds its index stale).
        /// </summary>
        private void StampIndexes()
        {
            if (m_nodes != null && (!ReferenceEquals(m_nodes, m_stampedNodes) || m_nodes.Count != m_stampedCount))
            {
                MeshNode.Stamp(m_nodes);
                m_stampedNodes = m_nodes;
                m_stampedCount = m_nodes.Count;
            }
        }
    }
}
