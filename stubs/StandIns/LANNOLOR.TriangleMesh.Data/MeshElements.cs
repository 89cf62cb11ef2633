// Stand-in for the absent mesh library's mesh data (LANNOLOR.TriangleMesh.Data): the node and
// element types a MeshTriangles holds.
using System;
using System.Collections.Generic;

namespace LANNOLOR.TriangleMesh.Data
{
    /// <summary>
    /// A mesh vertex.
    /// </summary>
    public class TriNode
    {
        public double x;
        public double y;
        public float z;
    }

    /// <summary>
    /// A node of a MeshTriangles: a vertex with an id (the boundary code) and its position in the
    /// mesh's node list.
    /// </summary>
    public class MeshNode : TriNode
    {
        private List<MeshNode> m_owner;
        private int m_index = -1;

        public MeshNode(double x, double y, float z, int id)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            ID = id;
        }

        public int ID { get; private set; }

        /// <summary>
        /// The 0-based position of the node in the Nodes list of its mesh, or -1 if it is in none.
        /// </summary>
        public int Index
        {
            get
            {
                if (!IsStamped() && m_owner != null)
                {
                    // The list was changed after it was stamped: stamp it again.
                    Stamp(m_owner);
                }
                return IsStamped() ? m_index : -1;
            }
        }

        private bool IsStamped()
        {
            return m_owner != null && m_index < m_owner.Count && ReferenceEquals(m_owner[m_index], this);
        }

        /// <summary>
        /// Records in every node of the list its list and its position in it.
        /// </summary>
        internal static void Stamp(List<MeshNode> nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i] != null)
                {
                    nodes[i].m_owner = nodes;
                    nodes[i].m_index = i;
                }
            }
        }
    }

    /// <summary>
    /// A mesh element: a fixed number of node slots, counter-clockwise.
    /// </summary>
    public class VertexElement
    {
        private readonly TriNode[] m_nodes;

        public VertexElement()
            : this(0)
        {
        }

        private protected VertexElement(int verticesCount)
        {
            m_nodes = new TriNode[verticesCount];
        }

        public int VerticesCount
        {
            get { return m_nodes.Length; }
        }

        /// <summary>
        /// The element's node slots; the same array on every call, so callers can fill it.
        /// </summary>
        public TriNode[] GetRawData()
        {
            return m_nodes;
        }

        /// <summary>
        /// The area of the polygon through the element's (non-null) nodes.
        /// </summary>
        public double GetArea()
        {
            List<TriNode> nodes = new List<TriNode>();
            foreach (TriNode node in m_nodes)
            {
                if (node != null)
                {
                    nodes.Add(node);
                }
            }
            double twiceArea = 0;
            for (int i = 0; i < nodes.Count; i++)
            {
                TriNode a = nodes[i];
                TriNode b = nodes[(i + 1) % nodes.Count];
                twiceArea += (a.x - nodes[0].x) * (b.y - nodes[0].y) - (b.x - nodes[0].x) * (a.y - nodes[0].y);
            }
            return Math.Abs(twiceArea) / 2;
        }
    }

    public class Triangle : VertexElement
    {
        public Triangle()
            : base(3)
        {
        }
    }

    public class Quadrangle : VertexElement
    {
        public Quadrangle()
            : base(4)
        {
        }
    }
}
