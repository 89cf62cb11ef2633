// Stand-in for the absent mesh library's mesh-editing data (LANNOLOR.TriangleMesh.Data): the
// points, arcs, polygons, break lines and scatter files a mesh is generated and interpolated from.
using System.Collections.Generic;

namespace LANNOLOR.TriangleMesh.Data
{
    /// <summary>
    /// Everything a mesh is made from, and the mesh itself.
    /// </summary>
    public class MeshEditData
    {
        public double m_x0;
        public double m_x1;
        public double m_y0;
        public double m_y1;

        public MeshEditData()
        {
            MeshTriangles = new MeshTriangles();
            MeshPointList = new MeshPointList();
            MeshArcList = new List<MeshArc>();
            MeshPolygonList = new MeshPolygonList();
            BreakerLineList = new BreakerLineList();
            ScatterDataFileList = new List<XYZFile>();
        }

        public MeshTriangles MeshTriangles { get; set; }

        public MeshPointList MeshPointList { get; set; }

        public List<MeshArc> MeshArcList { get; set; }

        public MeshPolygonList MeshPolygonList { get; set; }

        public BreakerLineList BreakerLineList { get; set; }

        /// <summary>
        /// The scatter files a mesh is interpolated from.
        /// </summary>
        public List<XYZFile> ScatterDataFileList { get; private set; }

        public string MapProj { get; set; }
    }

    public class MeshPoint
    {
        public double x;
        public double y;
        public double z;
        public double a;
        public bool node;

        /// <summary>
        /// The arcs the point belongs to.
        /// </summary>
        public List<MeshArc> arcs;

        public MeshPoint()
        {
            arcs = new List<MeshArc>();
        }
    }

    /// <summary>
    /// A polyline from first through verticies to last; closed when first is last.
    /// </summary>
    public class MeshArc
    {
        public MeshPoint first;
        public MeshPoint last;
        public List<MeshPoint> verticies;

        public MeshArc()
        {
            verticies = new List<MeshPoint>();
        }
    }

    public class MeshPointList : List<MeshPoint>
    {
    }

    /// <summary>
    /// A mesh polygon: its arcs and the mesh settings of its inside.
    /// </summary>
    public class MeshPolygon
    {
        public double x;
        public double y;

        public MeshPolygon()
        {
            ArcList = new List<MeshArc>();
        }

        public string Name { get; set; }
        public int MeshType { get; set; }
        public int StartArcID { get; set; }
        public int EndArcID { get; set; }
        public bool ProtectMesh { get; set; }
        public double MaximumArea { get; set; }
        public bool LocalMaximumArea { get; set; }
        public int QuadType { get; set; }
        public bool QuadConstraint { get; set; }
        public double QuadLengthS { get; set; }
        public double QuadLengthT { get; set; }
        public int PointsCount { get; set; }
        public int ElementsCount { get; set; }
        public int Interval_Nt { get; set; }
        public bool IsSeperated { get; set; }
        public int Quad_interpolationType { get; set; }
        public int Quad_nExtrapolateBeyondConvexHull { get; set; }
        public double Quad_boundingWindowSize { get; set; }
        public int Quad_nPvalue { get; set; }
        public int Quad_nQvalue { get; set; }
        public int Quad_nSetValues { get; set; }
        public double Quad_maxDistance { get; set; }
        public List<MeshArc> ArcList { get; private set; }
    }

    public class MeshPolygonList : List<MeshPolygon>
    {
    }

    public class BreakerLinePoint
    {
        public double x;
        public double y;
    }

    public class BreakerLine
    {
        public BreakerLinePoint first;
        public BreakerLinePoint last;
        public List<BreakerLinePoint> verticies;

        public BreakerLine()
        {
            verticies = new List<BreakerLinePoint>();
        }
    }

    public class BreakerLineList : List<BreakerLine>
    {
    }

    /// <summary>
    /// A scatter file ("X Y Z" lines) to interpolate from: its path and projection.
    /// </summary>
    public class XYZFile
    {
        internal string Path { get; private set; }

        internal string Projection { get; private set; }

        internal string Unit { get; private set; }

        public void SetPath(string path)
        {
            Path = path;
        }

        public void SetProjection(string proj, string unit)
        {
            Projection = proj;
            Unit = unit;
        }
    }
}
