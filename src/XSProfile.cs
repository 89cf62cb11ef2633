using LANNOLOR.Mike1D.ResultDataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.FloodMapping.Engine
{
    /// <summary>
    /// One river cross section placed on the map, with a direction line across the river along
    /// which scatter points carry the water level.
    /// </summary>
    public class XSProfile
    {
        /// <summary>
        /// Lengths below this count as zero, which avoids dividing by a zero length.
        /// </summary>
        private const double FLOAT_THRESHOLD = 0.00001; //1e-5

        /// <summary>
        /// As the result file provides very limited information for the cross section, especially for the "Extra Resistance",
        /// two points are always kept in the result file.  When generating the mesh file, we have to delete the two points and
        /// input all points in the definition file.  It would be a problem to find out the corresponding Z value for the mesh
        /// data for the definition file because it has more points than the cross section provided in the 1d result file.
        /// The following concern is also under considering: the convex or concave of the dike breakline; as appropriate 
        /// circumscribe should be same as the curve of the dike, then it is hard to generate by automatically. (So the first version
        /// will not consider all of those cross sections, which are more than 3 secitons to intersect)
        /// 
        /// So the solution comes: a value for the default interval between two points near the intersection.
        /// </summary>
        public double InterpolateInterval { get; set; }

        /// <summary>
        /// get the vertex of the previous cross section.
        /// </summary>
        public Vertex PreviousPoint { get; set; }

        /// <summary>
        /// get the vertex of the next cross section.
        /// </summary>
        public Vertex NextPoint { get; set; }

        /// <summary>
        /// get the directional line.
        /// </summary>
        public LineShape DirectionLine { get; set; }

        public LineShape LeftLine { get; set; }

        public LineShape RightLine { get; set; }

        /// <summary>
        /// The X value of the cross seciton.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// the Y value of the cross section.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// get the water level at a cross section in the timestep.
        /// </summary>
        public float WaterLevel { get; set; }

        /// <summary>
        /// To cache the WaterLevel at each time step
        /// </summary>
        public Dictionary<int, float> WaterLevelDictionary { get; set; }

        /// <summary>
        /// To cache the list of points, which are used to generate the geometry for each time step
        /// </summary>
        public List<XYZLine> ListOfBaseXYZLine { get; set; }

        /// <summary>
        /// the length in the direction line from the center point to the left-most point.
        /// </summary>
        public double WidthLeft { get; set; }

        /// <summary>
        /// the length in the direction line from the center point to the right-most point.
        /// </summary>
        public double WidthRight { get; set; }

        /// <summary>
        /// the cross section of the 1d result.
        /// </summary>
        public IRes1DOpenCrossSection CSProfile { get; set; }

        /// <summary>
        /// default constructor.
        /// </summary>
        public XSProfile()
        {
            X = 0;
            Y = 0;
            WaterLevel = 0f;
            CSProfile = null;
            PreviousPoint = new Vertex();
            NextPoint = new Vertex();
            DirectionLine = null;
            WaterLevelDictionary = new Dictionary<int, float>();
            ListOfBaseXYZLine = new List<XYZLine>();
        }

        /// <summary>
        /// give you a polyline that is made of the shape of the three vertex.
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <param name="v3"></param>
        /// <returns></returns>
        public LineShape CalcShape(Vertex v1, Vertex v2, Vertex v3)
        {
            double len01 = Math.Sqrt(Math.Pow(v2.X - v1.X, 2) + Math.Pow(v2.Y - v1.Y, 2));
            double len12 = Math.Sqrt(Math.Pow(v3.X - v2.X, 2) + Math.Pow(v3.Y - v2.Y, 2));
            double ratio;
            // Moves v1 onto the line from v2 at the same distance as v3, so the cross direction
            // bisects the angle at v2 when the neighbours are unevenly spaced.
            if (len01 >= FLOAT_THRESHOLD && len12 >= FLOAT_THRESHOLD)
            {
                ratio = len12 / len01;
                v1.X = v2.X - ratio * (v2.X - v1.X);
                v1.Y = v2.Y - ratio * (v2.Y - v1.Y);
            }
            // Slope of the line across the chord v1-v3; a flat chord gives a vertical line, held
            // as positive infinity.
            double slope = Math.Abs(v1.Y - v3.Y) < FLOAT_THRESHOLD ? double.PositiveInfinity : (v1.X - v3.X) / (v3.Y - v1.Y);

            Vertex v1Clone = new Vertex();
            Vertex v3Clone = new Vertex();
            double width01 = 10.0;
            double width12 = 10.0;

            if (double.IsPositiveInfinity(slope))
            {
                v1Clone.X = v3Clone.X = v2.X;
                if (v3.X > v1.X)
                {
                    v1Clone.Y = v2.Y + width01;
                    v3Clone.Y = v2.Y - width12;
                }
                else
                {
                    v1Clone.Y = v2.Y - width01;
                    v3Clone.Y = v2.Y + width12;
                }
            }
            else
            {
                // Dividing by sqrt(1 + slope^2) turns a distance along the line into an X step;
                // for slope 1 and width 10 that is about 7.07.
                double offset = Math.Sqrt(1 + slope * slope);
                // The sign flip keeps the left side on the same side of the river whichever way
                // the chord runs.
                if (v3.Y < v1.Y)
                {
                    offset = -offset;
                }
                double dist = width01 / offset;
                v1Clone.X = v2.X - dist;
                v1Clone.Y = v2.Y - slope * dist;
                dist = width12 / offset;
                v3Clone.X = v2.X + dist;
                v3Clone.Y = v2.Y + slope * dist;
            }

            return new LineShape() { Vertices = { v1Clone, v2, v3Clone } };
        }

        /// <summary>
        /// Generate the breakline for the cross section.
        /// </summary>
        public void GenerateTheDirectionLine()
        {
            // With no cross section these extremes let GetScatterData accept every point.
            WidthLeft = double.MaxValue;
            WidthRight = double.MinValue;

            // If cannot find part of the protentional hotspot, directly use the default width.
            double leftLen = InterpolateInterval;
            double rightLen = InterpolateInterval;
            if (CSProfile != null)
            {
                // Levee banks and lowest point are indexes where a negative value means missing;
                // with all three present the widths are measured from the lowest point.
                if (CSProfile.LeftLeveeBank >= 0 && CSProfile.RightLeveeBank >= 0 && CSProfile.LowestPoint >= 0)
                {
                    leftLen = CSProfile.Points[CSProfile.LowestPoint].X - CSProfile.Points[CSProfile.LeftLeveeBank].X;
                    rightLen = CSProfile.Points[CSProfile.RightLeveeBank].X - CSProfile.Points[CSProfile.LowestPoint].X;
                }
                else if (CSProfile.Points.Count > 1)
                {
                    // If cannot find part of the protentional hotspot, collect all data from the cross section.
                    double lowestPnt = CSProfile.LeftLeveeBank >= 0 ? CSProfile.Points[CSProfile.LeftLeveeBank].X : CSProfile.Points[0].X;
                    double higestPnt = CSProfile.RightLeveeBank >= 0 ? CSProfile.Points[CSProfile.RightLeveeBank].X : CSProfile.Points[CSProfile.Points.Count - 1].X;

                    // Without a lowest point the line is centred on the midpoint: banks at 20 and
                    // 60 give 20 on each side.
                    leftLen = (higestPnt - lowestPnt) / 2;
                    rightLen = leftLen;
                }
                WidthLeft = leftLen;
                // WidthRight is negative because distances to the right of the centre are negative
                // along the line.
                WidthRight = -rightLen;
            }

            Vertex p1 = GetVertexAlongTheLine(leftLen);
            Vertex p2 = GetVertexAlongTheLine(-rightLen);

            DirectionLine = new LineShape(new[] { p1, new Vertex(this.X, this.Y), p2 });
        }

        /// <summary>
        /// Returns the point at a signed distance from the centre along the direction line.
        /// PreviousPoint is a reference and is moved here, so repeated calls change it.
        /// </summary>
        private Vertex GetVertexAlongTheLine(double length)
        {
            Vertex v1 = PreviousPoint;
            Vertex v2 = new Vertex(this.X, this.Y);
            Vertex v3 = NextPoint;

            double len01 = Math.Sqrt(Math.Pow(v2.X - v1.X, 2) + Math.Pow(v2.Y - v1.Y, 2));
            double len12 = Math.Sqrt(Math.Pow(v3.X - v2.X, 2) + Math.Pow(v3.Y - v2.Y, 2));
            double ratio;

            if (len01 >= FLOAT_THRESHOLD && len12 >= FLOAT_THRESHOLD)
            {
                ratio = len12 / len01;
                v1.X = v2.X - ratio * (v2.X - v1.X);
                v1.Y = v2.Y - ratio * (v2.Y - v1.Y);
            }

            double slope = Math.Abs(v1.Y - v3.Y) < FLOAT_THRESHOLD ? double.PositiveInfinity : (v1.X - v3.X) / (v3.Y - v1.Y);

            Vertex v = new Vertex();
            if (double.IsPositiveInfinity(slope))
            {
                v.X = v2.X;
                if (v3.X > v1.X)
                {
                    v.Y = v2.Y + length;
                }
                else
                {
                    v.Y = v2.Y - length;
                }
            }
            else
            {
                double offset = Math.Sqrt(1 + slope * slope);
                if (v3.Y < v1.Y)
                {
                    offset = -offset;
                }
                double dist = length / offset;
                v.X = v2.X - dist;
                v.Y = v2.Y - slope * dist;
            }

            return v;
        }

        /// <summary>
        /// To derive a list of XYZLine from the cross section points of the 1d result.
        /// </summary>
        /// <returns>A list of XYZLine</returns>
        private List<XYZLine> GetScatterData()
        {
            List<XYZLine> scatterData = new List<XYZLine>();
            if (CSProfile != null && CSProfile.Points.Count > 1)
            {
                // Distances are measured from the direction line's centre: the exact lowest point
                // when both banks and the lowest point are known, otherwise WidthLeft on from the
                // left bank (or the first point of the defined cross section).
                bool fromLowest = CSProfile.LeftLeveeBank >= 0 && CSProfile.RightLeveeBank >= 0 && CSProfile.LowestPoint >= 0;
                int lowestIndex = fromLowest ? CSProfile.LowestPoint : (CSProfile.LeftLeveeBank >= 0 ? CSProfile.LeftLeveeBank : 0);
                double lowestXValue = CSProfile.Points[lowestIndex].X;
                double centreOffset = fromLowest ? 0 : WidthLeft;

                for (int i = 0; i < CSProfile.Points.Count; i++)
                {
                    double dist = centreOffset + (lowestXValue - CSProfile.Points[i].X);
                    // Points outside the direction line widths are dropped.
                    if (dist > WidthLeft || dist < WidthRight)
                    {
                        continue;
                    }

                    // The centre point uses the section's own coordinates instead of a computed
                    // vertex.
                    if (dist == 0)
                    {
                        XYZLine p = new XYZLine(this.X, this.Y, this.WaterLevel, dist);
                        scatterData.Add(p);
                    }
                    else
                    {
                        Vertex v = GetVertexAlongTheLine(dist);
                        XYZLine t = new XYZLine(v.X, v.Y, this.WaterLevel, dist);
                        scatterData.Add(t);
                    }
                }
            }
            return scatterData;
        }

        /// <summary>
        /// The base points are built once and reused, so each call changes Z on the same objects
        /// and earlier returned lists change too.
        /// </summary>
        public List<XYZLine> GetScatterData(int timeStep)
        {
            if (ListOfBaseXYZLine == null || ListOfBaseXYZLine.Count == 0)
            {
                ListOfBaseXYZLine = this.GetScatterData();
            }
            float currentWaterLevel = 0f;
            // A time step with no cached level gives water level 0.
            if (this.WaterLevelDictionary.Keys.Contains(timeStep))
            {
                currentWaterLevel = WaterLevelDictionary[timeStep];
            }
            ListOfBaseXYZLine.ForEach(line => line.Z = currentWaterLevel);
            return ListOfBaseXYZLine;
        }

        /// <summary>
        /// if the width to the left or to the right is not big enough, we need to extend the direction line along the Xns line to make
        /// it a longer direction line.
        /// </summary>
        /// <param name="p"></param>
        public void ExtendAlongXnsLine(PointShape p)
        {
            LineShape lineFromCenterToCurrentPoint = new LineShape(new[] { new Vertex(p.X, p.Y), new Vertex(this.X, this.Y) });
            
            List<XYZLine> dd = this.GetScatterData();
            if (dd == null || dd.Count < 1)
            {
                return;
            }
            // Min and Max use Len, so these are the end points of the direction line.
            XYZLine leftPointInOldDirection = dd.Min();
            XYZLine rightPointInOldDirection = dd.Max();

            LineShape oldLeftLine = new LineShape(new[] { new Vertex(leftPointInOldDirection.X, leftPointInOldDirection.Y), new Vertex(p.X, p.Y) });
            LineShape oldRightLine = new LineShape(new[] { new Vertex(rightPointInOldDirection.X, rightPointInOldDirection.Y), new Vertex(p.X, p.Y) });

            double lenFromCenterToCurrentPoint = lineFromCenterToCurrentPoint.GetLength(GeographyUnit.Meter, DistanceUnit.Meter);
            double lenFromCenterToOldLeftPoint = oldLeftLine.GetLength(GeographyUnit.Meter, DistanceUnit.Meter);
            double lenFromCenterToOldRightPoint = oldRightLine.GetLength(GeographyUnit.Meter, DistanceUnit.Meter);

            // The new points go into the cached base list, so they appear in later calls to
            // GetScatterData.
            List<XYZLine> newScatterPoints = this.GetScatterData(0);
            bool extendLaterally = false;

            if (lenFromCenterToOldLeftPoint <= lenFromCenterToOldRightPoint)
            {
                double dist = leftPointInOldDirection.Len - InterpolateInterval;
                while (Math.Abs(dist) < lenFromCenterToCurrentPoint)
                {
                    Vertex v = GetVertexAlongTheLine(dist);
                    newScatterPoints.Add(new XYZLine(v.X, v.Y, this.WaterLevel, dist));
                    dist -= InterpolateInterval;
                    extendLaterally = true;
                }
            }
            else
            {
                double dist = rightPointInOldDirection.Len + InterpolateInterval;
                while (Math.Abs(dist) < lenFromCenterToCurrentPoint)
                {
                    Vertex v = GetVertexAlongTheLine(dist);
                    newScatterPoints.Add(new XYZLine(v.X, v.Y, this.WaterLevel, dist));
                    dist += InterpolateInterval;
                    extendLaterally = true;
                }
            }

            if (extendLaterally)
            {
                double d = lenFromCenterToOldLeftPoint <= lenFromCenterToOldRightPoint ? -lenFromCenterToCurrentPoint : lenFromCenterToCurrentPoint;
                newScatterPoints.Add(new XYZLine(p.X, p.Y, this.WaterLevel, d));
            }
        }
    }
}
