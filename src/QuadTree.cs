/*
 * Builds a quadtree over mesh elements so a point can be mapped to the element containing it.
 * BuildSearchTree sizes the root to the bounding box of the mesh nodes and inserts every element
 * index. InsertElementToSearchTree fills leaves of up to 20 indices and splits a full leaf into
 * four equal quadrants. FindElementIDFromSearchTree walks from the root to one leaf and tests the
 * point against that leaf's element polygons. Stored indices are positions in mt.Elements, so
 * building and querying must use the same mesh.
 */
using System.Linq;
using LANNOLOR.TriangleMesh.Data;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.FloodMapping.Engine
{
    public class QuadTree
    {
        private const int maxelmts_per_treenode = 20;
        public QuadTreeNode BuildSearchTree(MeshTriangles mt)
        {
            var root_node = new QuadTreeNode();
            var xmin = mt.Nodes.Min(p => p.x);
            var ymin = mt.Nodes.Min(p => p.y);
            var xmax = mt.Nodes.Max(p => p.x);
            var ymax = mt.Nodes.Max(p => p.y);
            root_node.Coord_Min = new double[2] { xmin, ymin };
            root_node.Coord_Max = new double[2] { xmax, ymax };
            root_node.ElementsNumber = 0;
            root_node.Level = 1;
            root_node.ElementIDs = new int[maxelmts_per_treenode];
            // Indices are inserted in ascending order and redistribution keeps that order. A query
            // therefore returns the lowest-indexed containing element held by the leaf it reaches.
            for (var i = 0; i < mt.Elements.Count; i++)
            {
                InsertElementToSearchTree(root_node, i, mt);
            }

            return root_node;
        }

        public void InsertElementToSearchTree(QuadTreeNode st, int elmt_no, MeshTriangles mt)
        {
            // The element becomes a polygon from its non-null nodes, and the first vertex is
            // appended again to close the ring. Vertices[0] needs at least one non-null node.
            var element = mt.Elements[elmt_no];
            var polygon = new PolygonShape();
            foreach (var node in element.GetRawData())
            {
                if (node != null)
                {
                    polygon.OuterRing.Vertices.Add(new Vertex(node.x, node.y));
                }
            }
            var startVertex = polygon.OuterRing.Vertices[0];
            polygon.OuterRing.Vertices.Add(new Vertex(startVertex.X, startVertex.Y));
            
            // Elements that do not touch this node's extent are dropped here. This is what lets a
            // caller offer the same element to all four children and have it kept only where it
            // overlaps.
            if (!st.Extent.Intersects(polygon)) return;
            // A full leaf is split on its next insert, so the 21st overlapping element causes the
            // split. Interior nodes carry ElementsNumber -1, so they never pass this test again.
            // After splitting, control falls through to the -1 branch below, which places the new
            // element too.
            if (st.ElementsNumber >= maxelmts_per_treenode)
            {
                // The quadrants come from the midpoint: child 1 is lower-left, 2 lower-right, 3
                // upper-left and 4 upper-right. Children 1 and 4 reuse the parent's Coord_Min and
                // Coord_Max arrays and share the center array, so these arrays must not be changed
                // in place.
                var new_center = new double[2] { (st.Coord_Min[0] + st.Coord_Max[0]) / 2, (st.Coord_Min[1] + st.Coord_Max[1]) / 2 };
                var newnode1 = new QuadTreeNode();
                newnode1.Level = st.Level + 1;
                newnode1.ElementsNumber = 0;
                newnode1.Coord_Min = st.Coord_Min;
                newnode1.Coord_Max = new_center;
                newnode1.ElementIDs = new int[maxelmts_per_treenode];

                var newnode2 = new QuadTreeNode();
                newnode2.Level = st.Level + 1;
                newnode2.ElementsNumber = 0;
                newnode2.Coord_Min = new double[2] { new_center[0], st.Coord_Min[1] };
                newnode2.Coord_Max = new double[2] { st.Coord_Max[0], new_center[1] };
                newnode2.ElementIDs = new int[maxelmts_per_treenode];

                var newnode3 = new QuadTreeNode();
                newnode3.Level = st.Level + 1;
                newnode3.ElementsNumber = 0;
                newnode3.Coord_Min = new double[2] { st.Coord_Min[0], new_center[1] };
                newnode3.Coord_Max = new double[2] { new_center[0], st.Coord_Max[1] };
                newnode3.ElementIDs = new int[maxelmts_per_treenode];

                var newnode4 = new QuadTreeNode();
                newnode4.Level = st.Level + 1;
                newnode4.ElementsNumber = 0;
                newnode4.Coord_Min = new_center;
                newnode4.Coord_Max = st.Coord_Max;
                newnode4.ElementIDs = new int[maxelmts_per_treenode];
                st.Children.Add(newnode1);
                st.Children.Add(newnode2);
                st.Children.Add(newnode3);
                st.Children.Add(newnode4);
                // Each stored index is offered to all four children, so an element that straddles
                // a quadrant border ends up in every child it touches.
                for (var i = 0; i < st.ElementsNumber; i++)
                {
                    for (var j = 0; j < st.Children.Count; j++)
                    {
                        var child = st.Children[j];
                        InsertElementToSearchTree(child, st.ElementIDs[i], mt);
                    }
                }
                st.ElementsNumber = -1; //Flag it to a mid-node
                st.ElementIDs = new int[1];
            }
            if (st.ElementsNumber == -1) //middle node, insert it to children because it intersect with the node 
            {
                for (var i = 0; i < st.Children.Count; i++)
                {
                    var child = st.Children[i];

                    InsertElementToSearchTree(child, elmt_no, mt);
                }
            }
            else
            {
                st.ElementIDs[st.ElementsNumber] = elmt_no;
                st.ElementsNumber++;
            }
        }

        /// <summary>
        /// Returns the plain mean of the element's node z values, empty slots left out, not an
        /// interpolation at (x, y). Returns null when no element contains the point.
        /// </summary>
        public float? GetZValueFromSearchTree(double x, double y, MeshTriangles mt, QuadTreeNode st)
        {
            var id = FindElementIDFromSearchTree(x, y, mt, st);
            float? zvalue = null;
            if (id > -1)
            {
                var element = mt.Elements[id].GetRawData();

                zvalue = element.Where(n => n != null).Average(n => n.z);
            }
            return zvalue;
        }

        public int FindElementIDFromSearchTree(double x, double y, MeshTriangles mt, QuadTreeNode st)
        {
            var curTreeNode = st;
            var id = -1;
            var pnt = new PointShape(x, y);
            if (!pnt.Intersects(st.Extent)) return id;  // Not in the quadtree scope
            while (true)
            {
                // At a leaf, elements are tested in stored order and the first polygon the point
                // intersects wins. A point on an edge shared by two elements gets the lower index.
                if (curTreeNode.ElementsNumber >= 0) // A leaf node
                {
                    for (var i = 0; i < curTreeNode.ElementsNumber; i++)
                    {
                        var elmt_no = curTreeNode.ElementIDs[i];
                        var element = mt.Elements[elmt_no].GetRawData();
                        var polygon = new PolygonShape();
                        for(var k = 0;k<element.Length;k++)
                        {
                            var node = element[k];
                            if (node != null)
                            {
                                polygon.OuterRing.Vertices.Add(new Vertex(node.x, node.y));
                            }
                        }
                        var startVertex = polygon.OuterRing.Vertices[0];
                        polygon.OuterRing.Vertices.Add(new Vertex(startVertex.X, startVertex.Y));
                        
                        if (pnt.Intersects(polygon)) // In the element
                        {
                            return elmt_no;
                        }
                    }
                    return id;
                }

                // Only the first child whose extent touches the point is followed. A point on a
                // quadrant border touches several children, but any element containing it touches
                // all of them too. That element was stored in each of them, so the first child is
                // enough.
                foreach (var child in curTreeNode.Children)
                {
                    if (pnt.Intersects(child.Extent))
                    {
                        curTreeNode = child;
                        break;
                    }
                }

            }
        }
    }


    public class QuadTreeNode : IHasRect
    {
        public int ElementsNumber
        {
            get;
            set;
        }
        public int[] ElementIDs
        {
            get;
            set;
        }
        public int Level
        {
            get;
            set;
        }
        public System.Collections.Generic.List<QuadTreeNode> Children { get; set; }

        public double[] Coord_Min { get; set; }

        public double[] Coord_Max { get; set; }

        public QuadTreeNode()
        {
            Children = new System.Collections.Generic.List<QuadTreeNode>();
        }
        /// <summary>
        /// The rectangle is built as left, top, right, bottom from the min and max arrays and is
        /// recomputed on every access.
        /// </summary>
        public RectangleShape Extent { get { return new RectangleShape(Coord_Min[0], Coord_Max[1], Coord_Max[0], Coord_Min[1]); } }
    }
}
