// Stand-in for the absent mesh library's mesh generator (LANNOLOR.TriangleMesh.Data.Tesselation):
// a plain triangulation over NetTopologySuite's conforming Delaunay triangulation, not a rebuilt
// quality mesh generator.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Algorithm.Locate;
using NetTopologySuite.Densify;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Distance;
using NetTopologySuite.Triangulate;

namespace LANNOLOR.TriangleMesh.Data
{
    /// <summary>
    /// The mesh generator's settings, and the generator used by MeshTriangles.FromTriangulateIOStruct.
    /// </summary>
    /// <remarks>
    /// The inside of the first polygon's first arc is triangulated with every arc as a constraint.
    /// With a maximum area, the arcs are split into pieces no longer than s = sqrt(maxArea) and a
    /// regular grid of spacing s fills the inside, leaving out grid points nearer than 0.6 s to an
    /// arc; the few triangles still larger than maxArea (next to arcs) are split at their
    /// centroid. A polygon marked ProtectMesh is a hole: no element is kept inside it, and its
    /// ring stays as element edges. With a maximum node count the spacing is widened until the
    /// nodes fit (no area splits then), down to the arcs' own points. With no maximum area, the
    /// arcs' points alone are triangulated.
    /// </remarks>
    public static class Tesselation
    {
        private const double GridClearance = 0.6;

        private static double s_maxArea;
        private static int s_maxNodes;

        /// <summary>
        /// Sets the settings of the next meshes; a maxArea or maxNodes of 0 or less means no limit.
        /// The minimum angle is not used.
        /// </summary>
        public static void SetParameters(float minAngle, double maxArea, int maxNodes)
        {
            s_maxArea = maxArea;
            s_maxNodes = maxNodes;
        }

        /// <summary>
        /// Triangulates; false if the input cannot be triangulated.
        /// </summary>
        internal static bool Triangulate(MeshPointList points, List<MeshArc> arcs, MeshPolygonList polygons,
            out List<MeshNode> nodes, out List<VertexElement> elements)
        {
            nodes = null;
            elements = null;
            try
            {
                return TriangulateCore(points, arcs, polygons, out nodes, out elements);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool TriangulateCore(MeshPointList points, List<MeshArc> arcs, MeshPolygonList polygons,
            out List<MeshNode> nodes, out List<VertexElement> elements)
        {
            nodes = null;
            elements = null;
            if (polygons == null || polygons.Count == 0 || polygons[0].ArcList.Count == 0)
            {
                return false;
            }

            GeometryFactory factory = new GeometryFactory();
            List<Coordinate> outerCoords = RingCoordinates(polygons[0].ArcList[0]);
            if (outerCoords.Count < 4)
            {
                return false;
            }
            Polygon outer = factory.CreatePolygon(outerCoords.ToArray());
            if (!(outer.Area > 0))
            {
                return false;
            }
            IndexedPointInAreaLocator outerLocator = new IndexedPointInAreaLocator(outer);
            List<Geometry> holes = polygons.Where(p => p.ProtectMesh).SelectMany(p => p.ArcList).Select(RingCoordinates)
                .Where(c => c.Count >= 4).Select(c => (Geometry)factory.CreatePolygon(c.ToArray())).ToList();
            IndexedPointInAreaLocator holeLocator = holes.Count > 0 ? new IndexedPointInAreaLocator(factory.BuildGeometry(holes).Union()) : null;
            Envelope extent = outer.EnvelopeInternal;
            double tolerance = Math.Sqrt(extent.Width * extent.Width + extent.Height * extent.Height) * 1e-9;

            // The given z of every point; other nodes get 0.
            Dictionary<Coordinate, double> givenZ = new Dictionary<Coordinate, double>();
            List<Coordinate> givenPoints = new List<Coordinate>();
            foreach (MeshPoint point in points ?? new MeshPointList())
            {
                Coordinate c = new Coordinate(point.x, point.y);
                givenZ[c] = point.z;
                if (outerLocator.Locate(c) != Location.Exterior)
                {
                    givenPoints.Add(c);
                }
            }

            // Every arc (given or in a polygon) is a constraint; their union splits them where they
            // cross or overlap.
            HashSet<MeshArc> allArcs = new HashSet<MeshArc>();
            List<Geometry> lines = new List<Geometry>();
            foreach (MeshArc arc in (arcs ?? new List<MeshArc>()).Concat(polygons.SelectMany(p => p.ArcList)))
            {
                if (arc == null || !allArcs.Add(arc))
                {
                    continue;
                }
                List<Coordinate> coords = ArcCoordinates(arc);
                if (coords.Count > 1)
                {
                    lines.Add(factory.CreateLineString(coords.ToArray()));
                }
            }
            Geometry arcLines = factory.BuildGeometry(lines).Union();

            // Spacing from the maximum area, widened while the nodes exceed the maximum node count.
            double spacing = s_maxArea > 0 ? Math.Sqrt(s_maxArea) : 0;
            bool coarsened = false;
            List<Coordinate[]> triangles;
            while (true)
            {
                Geometry constraints = spacing > 0 ? Densifier.Densify(arcLines, spacing) : arcLines;
                List<Coordinate> sites = new List<Coordinate>(constraints.Coordinates);
                sites.AddRange(givenPoints);
                if (spacing > 0)
                {
                    sites.AddRange(GridPoints(factory, outerLocator, extent, constraints, spacing));
                }
                int count = new HashSet<Coordinate>(sites).Count;
                if (count < 3)
                {
                    return false;
                }
                if (s_maxNodes <= 0 || count <= s_maxNodes || spacing == 0)
                {
                    // The constraints may still gain split points: count the nodes used.
                    triangles = TriangulateInside(factory, sites, constraints, tolerance, outerLocator, holeLocator);
                    count = NodeCount(triangles);
                    if (s_maxNodes <= 0 || count <= s_maxNodes || spacing == 0)
                    {
                        break;
                    }
                }
                coarsened = true;
                spacing *= Math.Max(1.05, Math.Sqrt((double)count / s_maxNodes));
                if (spacing > extent.Width + extent.Height)
                {
                    spacing = 0;
                }
            }
            if (triangles.Count == 0)
            {
                return false;
            }
            if (s_maxArea > 0 && !coarsened)
            {
                SplitLargeTriangles(triangles, s_maxNodes > 0 ? s_maxNodes - NodeCount(triangles) : int.MaxValue);
            }

            // Nodes in order of first use; ID 1 on the outer boundary, 0 elsewhere.
            IndexedFacetDistance boundaryDistance = new IndexedFacetDistance(outer.ExteriorRing);
            Dictionary<Coordinate, MeshNode> nodeOf = new Dictionary<Coordinate, MeshNode>();
            nodes = new List<MeshNode>();
            elements = new List<VertexElement>(triangles.Count);
            foreach (Coordinate[] t in triangles)
            {
                Triangle triangle = new Triangle();
                for (int j = 0; j < 3; j++)
                {
                    MeshNode node;
                    if (!nodeOf.TryGetValue(t[j], out node))
                    {
                        double z;
                        givenZ.TryGetValue(t[j], out z);
                        int id = boundaryDistance.IsWithinDistance(factory.CreatePoint(t[j]), tolerance) ? 1 : 0;
                        node = new MeshNode(t[j].X, t[j].Y, (float)z, id);
                        nodeOf.Add(t[j], node);
                        nodes.Add(node);
                    }
                    triangle.GetRawData()[j] = node;
                }
                elements.Add(triangle);
            }
            return true;
        }

        /// <summary>
        /// The conforming Delaunay triangles whose centroid is inside the outer polygon and outside
        /// the holes (if any), each as three counter-clockwise corners.
        /// </summary>
        private static List<Coordinate[]> TriangulateInside(GeometryFactory factory, List<Coordinate> sites,
            Geometry constraints, double tolerance, IPointOnGeometryLocator outerLocator, IPointOnGeometryLocator holeLocator)
        {
            ConformingDelaunayTriangulationBuilder builder = new ConformingDelaunayTriangulationBuilder();
            builder.SetSites(factory.CreateMultiPointFromCoords(sites.ToArray()));
            builder.Constraints = constraints;
            builder.Tolerance = tolerance;
            Geometry result = builder.GetTriangles(factory);

            List<Coordinate[]> triangles = new List<Coordinate[]>();
            for (int i = 0; i < result.NumGeometries; i++)
            {
                Coordinate[] ring = ((Polygon)result.GetGeometryN(i)).ExteriorRing.Coordinates;
                Coordinate[] t = { ring[0], ring[1], ring[2] };
                Coordinate centroid = new Coordinate((t[0].X + t[1].X + t[2].X) / 3, (t[0].Y + t[1].Y + t[2].Y) / 3);
                if (Area(t) > 0 && outerLocator.Locate(centroid) == Location.Interior
                    && (holeLocator == null || holeLocator.Locate(centroid) == Location.Exterior))
                {
                    if (Orientation.Index(t[0], t[1], t[2]) == OrientationIndex.Clockwise)
                    {
                        t = new[] { t[0], t[2], t[1] };
                    }
                    triangles.Add(t);
                }
            }
            return triangles;
        }

        /// <summary>
        /// The points of a regular grid of the given spacing inside the outer polygon, leaving out
        /// those nearer than 0.6 spacing to a constraint.
        /// </summary>
        private static List<Coordinate> GridPoints(GeometryFactory factory, IPointOnGeometryLocator outerLocator,
            Envelope extent, Geometry constraints, double spacing)
        {
            IndexedFacetDistance constraintDistance = new IndexedFacetDistance(constraints);
            List<Coordinate> grid = new List<Coordinate>();
            int nx = (int)Math.Ceiling(extent.Width / spacing);
            int ny = (int)Math.Ceiling(extent.Height / spacing);
            for (int row = 0; row < ny; row++)
            {
                for (int col = 0; col < nx; col++)
                {
                    Coordinate c = new Coordinate(extent.MinX + (col + 0.5) * spacing, extent.MinY + (row + 0.5) * spacing);
                    if (outerLocator.Locate(c) == Location.Interior
                        && !constraintDistance.IsWithinDistance(factory.CreatePoint(c), GridClearance * spacing))
                    {
                        grid.Add(c);
                    }
                }
            }
            return grid;
        }

        /// <summary>
        /// The arc's points from first through verticies to last, without repeats in a row.
        /// </summary>
        private static List<Coordinate> ArcCoordinates(MeshArc arc)
        {
            List<MeshPoint> arcPoints = new List<MeshPoint>();
            arcPoints.Add(arc.first);
            arcPoints.AddRange(arc.verticies);
            arcPoints.Add(arc.last);
            List<Coordinate> coords = new List<Coordinate>();
            foreach (MeshPoint p in arcPoints.Where(p => p != null))
            {
                Coordinate c = new Coordinate(p.x, p.y);
                if (coords.Count == 0 || !coords[coords.Count - 1].Equals2D(c))
                {
                    coords.Add(c);
                }
            }
            return coords;
        }

        /// <summary>
        /// The arc's coordinates as a closed ring.
        /// </summary>
        private static List<Coordinate> RingCoordinates(MeshArc arc)
        {
            List<Coordinate> coords = ArcCoordinates(arc);
            if (coords.Count > 0 && !coords[0].Equals2D(coords[coords.Count - 1]))
            {
                coords.Add(coords[0].Copy());
            }
            return coords;
        }

        /// <summary>
        /// Splits triangles larger than the maximum area at their centroid, adding at most room
        /// nodes. The splits stay inside the triangles, so no edge and no constraint changes.
        /// </summary>
        private static void SplitLargeTriangles(List<Coordinate[]> triangles, int room)
        {
            for (int i = 0; i < triangles.Count && room > 0; i++)
            {
                Coordinate[] t = triangles[i];
                if (Area(t) > s_maxArea)
                {
                    Coordinate centroid = new Coordinate((t[0].X + t[1].X + t[2].X) / 3, (t[0].Y + t[1].Y + t[2].Y) / 3);
                    triangles[i] = new[] { t[0], t[1], centroid };
                    triangles.Add(new[] { t[1], t[2], centroid });
                    triangles.Add(new[] { t[2], t[0], centroid });
                    room--;
                    i--;
                }
            }
        }

        private static int NodeCount(List<Coordinate[]> triangles)
        {
            return new HashSet<Coordinate>(triangles.SelectMany(t => t)).Count;
        }

        private static double Area(Coordinate[] t)
        {
            return Math.Abs((t[1].X - t[0].X) * (t[2].Y - t[0].Y) - (t[2].X - t[0].X) * (t[1].Y - t[0].Y)) / 2;
        }
    }
}
