// Stand-in for the absent mesh library's scatter interpolation (LANNOLOR.TriangleMesh.Data): the
// interpolation options, an input file of the stand-in's own (JSON) naming the scatter files and
// holding the break lines, and linear interpolation over a Delaunay triangulation of the scatter
// points (NetTopologySuite) that uses no triangle a break line crosses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Prepared;
using NetTopologySuite.Index.Strtree;
using NetTopologySuite.Triangulate;

namespace LANNOLOR.TriangleMesh.Data
{
    /// <summary>
    /// The settings of an interpolation. Only linear interpolation over a triangulation is done;
    /// the other settings are kept but not used.
    /// </summary>
    public class InterpolationOptionDef
    {
        public enum InterpolationMethodEnum
        {
            LinearTriangulation,
        }

        public enum BoundaryMethodEnum
        {
            MinimumValue,
        }

        public InterpolationMethodEnum Method { get; set; }

        public BoundaryMethodEnum BoundaryMethod { get; set; }

        /// <summary>
        /// The value of nodes outside the scatter points' convex hull.
        /// </summary>
        public double Extrapolate { get; set; }

        public double InverseDistanceWeightedP { get; set; }

        internal bool Truncate { get; private set; }
        internal double TruncateMin { get; private set; }
        internal double TruncateMax { get; private set; }

        /// <summary>
        /// With truncate on, interpolated values are clamped to [min, max].
        /// </summary>
        public void SetTruncate(bool truncate, double min, double max)
        {
            Truncate = truncate;
            TruncateMin = min;
            TruncateMax = max;
        }

        /// <summary>
        /// Accepted; the stand-in's linear interpolation copies no values.
        /// </summary>
        public void SetCopyValue(bool copyValue, int distance)
        {
        }

        /// <summary>
        /// Accepted; the stand-in does no natural neighbour interpolation.
        /// </summary>
        public void SetNaturalNeighborOptions(bool naturalNeighbor, int points)
        {
        }
    }

    /// <summary>
    /// Interpolates scatter files onto mesh nodes.
    /// </summary>
    public static class Interpolation
    {
        private const double Epsilon = 1e-9;

        /// <summary>
        /// Writes the interpolation to run: the scatter files and break lines of meshData and the
        /// options.
        /// </summary>
        public static void WriteInputFile(string file, MeshEditData meshData, InterpolationOptionDef options)
        {
            InterpolationInput input = new InterpolationInput
            {
                ScatterFiles = meshData.ScatterDataFileList.Select(f => f.Path).ToList(),
                BreakLines = meshData.BreakerLineList.Select(l => l.verticies.Select(p => new[] { p.x, p.y }).ToList()).ToList(),
                Method = options.Method.ToString(),
                Extrapolate = options.Extrapolate,
                Truncate = options.Truncate,
                TruncateMin = options.TruncateMin,
                TruncateMax = options.TruncateMax,
            };
            File.WriteAllText(file, JsonSerializer.Serialize(input, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Runs the interpolation of an input file onto the mesh's nodes and sets mesh.ZValues, one
        /// per node: linear over a Delaunay triangulation of the scatter points (the first of points
        /// sharing x and y is kept), the Extrapolate value outside their convex hull and where only
        /// triangles whose inside a break line crosses cover the node.
        /// </summary>
        public static void InterpolateMesh(string file, MeshTriangles mesh)
        {
            mesh.IsInUse = true;
            try
            {
                InterpolationInput input = JsonSerializer.Deserialize<InterpolationInput>(File.ReadAllText(file));
                Dictionary<Coordinate, double> scatter = new Dictionary<Coordinate, double>();
                foreach (string path in input.ScatterFiles.Where(File.Exists))
                {
                    ReadScatterFile(path, scatter);
                }
                List<double[]> triangles = ScatterTriangles(scatter);
                RemoveCrossedTriangles(triangles, input.BreakLines);
                STRtree<int> index = new STRtree<int>();
                for (int i = 0; i < triangles.Count; i++)
                {
                    double[] t = triangles[i];
                    index.Insert(new Envelope(Math.Min(t[0], Math.Min(t[3], t[6])), Math.Max(t[0], Math.Max(t[3], t[6])),
                        Math.Min(t[1], Math.Min(t[4], t[7])), Math.Max(t[1], Math.Max(t[4], t[7]))), i);
                }
                index.Build();

                List<MeshNode> nodes = mesh.Nodes;
                float[] values = new float[nodes.Count];
                for (int n = 0; n < nodes.Count; n++)
                {
                    double value = input.Extrapolate;
                    double x = nodes[n].x;
                    double y = nodes[n].y;
                    foreach (int i in index.Query(new Envelope(x, x, y, y)))
                    {
                        double interpolated;
                        if (TryInterpolate(triangles[i], x, y, out interpolated))
                        {
                            value = input.Truncate ? Math.Min(Math.Max(interpolated, input.TruncateMin), input.TruncateMax) : interpolated;
                            break;
                        }
                    }
                    values[n] = (float)value;
                }
                mesh.ZValues = values;
            }
            finally
            {
                mesh.IsInUse = false;
            }
        }

        /// <summary>
        /// Adds the points of an "X Y Z" file (invariant culture) not yet in scatter.
        /// </summary>
        private static void ReadScatterFile(string path, Dictionary<Coordinate, double> scatter)
        {
            char[] separators = { ' ', '\t' };
            foreach (string line in File.ReadLines(path))
            {
                string[] parts = line.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                double x, y, z;
                if (parts.Length >= 3
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    scatter.TryAdd(new Coordinate(x, y), z);
                }
            }
        }

        /// <summary>
        /// The Delaunay triangles of the scatter points, each as { x0, y0, z0, x1, y1, z1, x2, y2,
        /// z2 }; none for fewer than 3 points or collinear points.
        /// </summary>
        private static List<double[]> ScatterTriangles(Dictionary<Coordinate, double> scatter)
        {
            List<double[]> triangles = new List<double[]>();
            if (scatter.Count < 3)
            {
                return triangles;
            }
            Geometry result;
            try
            {
                DelaunayTriangulationBuilder builder = new DelaunayTriangulationBuilder();
                builder.SetSites(scatter.Keys.ToList());
                result = builder.GetTriangles(new GeometryFactory());
            }
            catch (Exception)
            {
                return triangles;
            }
            for (int i = 0; i < result.NumGeometries; i++)
            {
                Coordinate[] ring = ((Polygon)result.GetGeometryN(i)).ExteriorRing.Coordinates;
                double[] t = new double[9];
                for (int j = 0; j < 3; j++)
                {
                    double z;
                    if (!scatter.TryGetValue(ring[j], out z))
                    {
                        t = null;
                        break;
                    }
                    t[3 * j] = ring[j].X;
                    t[3 * j + 1] = ring[j].Y;
                    t[3 * j + 2] = z;
                }
                if (t != null && Determinant(t) != 0)
                {
                    triangles.Add(t);
                }
            }
            return triangles;
        }

        /// <summary>
        /// Removes the triangles whose inside a break line (a polyline through its points) crosses.
        /// </summary>
        private static void RemoveCrossedTriangles(List<double[]> triangles, List<List<double[]>> breakLines)
        {
            GeometryFactory factory = new GeometryFactory();
            LineString[] lines = breakLines.Where(l => l.Count > 1)
                .Select(l => factory.CreateLineString(l.Select(p => new Coordinate(p[0], p[1])).ToArray())).ToArray();
            if (lines.Length == 0)
            {
                return;
            }
            MultiLineString all = factory.CreateMultiLineString(lines);
            IPreparedGeometry prepared = PreparedGeometryFactory.Prepare(all);
            triangles.RemoveAll(t =>
            {
                Polygon triangle = factory.CreatePolygon(new[] { new Coordinate(t[0], t[1]), new Coordinate(t[3], t[4]), new Coordinate(t[6], t[7]), new Coordinate(t[0], t[1]) });
                return prepared.Intersects(triangle) && triangle.Relate(all, "T********");
            });
        }

        /// <summary>
        /// The linear value at (x, y) if it lies in the triangle (or on its edges).
        /// </summary>
        private static bool TryInterpolate(double[] t, double x, double y, out double value)
        {
            double det = Determinant(t);
            double w0 = ((t[4] - t[7]) * (x - t[6]) + (t[6] - t[3]) * (y - t[7])) / det;
            double w1 = ((t[7] - t[1]) * (x - t[6]) + (t[0] - t[6]) * (y - t[7])) / det;
            double w2 = 1 - w0 - w1;
            value = w0 * t[2] + w1 * t[5] + w2 * t[8];
            return w0 >= -Epsilon && w1 >= -Epsilon && w2 >= -Epsilon;
        }

        private static double Determinant(double[] t)
        {
            return (t[4] - t[7]) * (t[0] - t[6]) + (t[6] - t[3]) * (t[1] - t[7]);
        }

        /// <summary>
        /// The content of an interpolation input file.
        /// </summary>
        private class InterpolationInput
        {
            public List<string> ScatterFiles { get; set; } = new List<string>();
            public List<List<double[]>> BreakLines { get; set; } = new List<List<double[]>>();
            public string Method { get; set; }
            public double Extrapolate { get; set; }
            public bool Truncate { get; set; }
            public double TruncateMin { get; set; }
            public double TruncateMax { get; set; }
        }
    }
}
