/*
 * Adds evenly spaced points between water-level anchor points along a river bank line and gives
 * them levels interpolated by distance. Interpolate sorts AnchorPoints by distance along BankLines
 * from its start. For each neighbouring pair it cuts the bank between them and places points every
 * InterpolateInterval metres, each with its own copy of the per-time-step levels. GetScatterData
 * then reads one time step from those points as x, y, z lines. Only the new points are stored, not
 * the anchors, and ListOfInterpolatedPoint is never cleared, so a second Interpolate call appends
 * to the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ThinkGeo.MapSuite.Core;
using LANNOLOR.TriangleMesh.Data;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;
using System.Runtime.CompilerServices;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.ResultDataAccess;

namespace LANNOLOR.FloodMapping.Engine
{
    public class RiverBankInterpolater
    {
        public double InterpolateInterval { get; set; }
        public MultilineShape BankLines { get; set; }
        public List<AnchorPoint> AnchorPoints { get; set; }
        public List<AnchorPoint> ListOfInterpolatedPoint { get; set; }
        public RiverBankInterpolater()
        {
            ListOfInterpolatedPoint = new List<AnchorPoint>();
        }
        public void Interpolate()
        {
            if (AnchorPoints != null && AnchorPoints.Count > 0)
            {
                var firstPoint = BankLines.Lines[0].Vertices[0];
                // Sorting is in place, so the caller's AnchorPoints list is reordered.
                AnchorPoints.Sort(CompareAnchorPoint);
                for (int i = 0; i < AnchorPoints.Count - 1; i++)
                {
                    var multilineShapeOnALine = BankLines.GetLineOnALine(AnchorPoints[i].Point, AnchorPoints[i + 1].Point) as MultilineShape;
                    if (multilineShapeOnALine.Lines != null && multilineShapeOnALine.Lines.Count >= 1)
                    {
                        var segmentLength = multilineShapeOnALine.GetLength(ThinkGeo.MapSuite.Core.GeographyUnit.Meter, ThinkGeo.MapSuite.Core.DistanceUnit.Meter);
                        // Segments no longer than the interval add no points.
                        if (segmentLength > InterpolateInterval)
                        {
                            // Interpolate more points
                            double InterpolatedPointNum = segmentLength / InterpolateInterval;
                            // The count is truncated. For example, a 250 m segment with a 100 m
                            // interval gives points at 100 m and 200 m, and levels rise by their
                            // share of the distance, 100/250 and then 200/250 of the difference.
                            int intN = (int)InterpolatedPointNum;
                            // When the length is an exact multiple, the last point lands on the
                            // next anchor. A 200 m segment with a 100 m interval gives a point at
                            // 200 m carrying that anchor's levels.
                            for (int j = 1; j <= intN; j++)
                            {
                                // Create point x distance from start
                                var p1 = multilineShapeOnALine.GetPointOnALine(StartingPoint.FirstPoint, InterpolateInterval * j, ThinkGeo.MapSuite.Core.GeographyUnit.Meter, ThinkGeo.MapSuite.Core.DistanceUnit.Meter);
                                // The dictionary is copied so the anchor's own levels stay
                                // unchanged while the copy is shifted toward the next anchor.
                                var sourceWaterLevelDictionary = new Dictionary<int, float>(AnchorPoints[i].WaterLevelDictionary);
                                int keyCount = sourceWaterLevelDictionary.Count;
                                // Keys are visited by position over a fixed count, so only values
                                // change during the loop. The next anchor must hold every key of
                                // this one.
                                for (int k = 0; k < keyCount; k++)
                                {
                                    var waterLevelAtTimeStep = sourceWaterLevelDictionary.ElementAt(k);
                                    var wlIncreasement = AnchorPoints[i + 1].WaterLevelDictionary[waterLevelAtTimeStep.Key] - AnchorPoints[i].WaterLevelDictionary[waterLevelAtTimeStep.Key];
                                    sourceWaterLevelDictionary[waterLevelAtTimeStep.Key] = sourceWaterLevelDictionary[waterLevelAtTimeStep.Key] + (float)(InterpolateInterval * j / segmentLength) * wlIncreasement;
                                }
                                var anchorPoint = new AnchorPoint();
                                anchorPoint.Point = p1;
                                // WaterLevel takes the value of the first key in the dictionary's
                                // order, which needs at least one time step.
                                anchorPoint.WaterLevel = sourceWaterLevelDictionary[sourceWaterLevelDictionary.Keys.First()];
                                anchorPoint.WaterLevelDictionary = sourceWaterLevelDictionary;
                                ListOfInterpolatedPoint.Add(anchorPoint);
                            }
                        }
                    }
                }
            }
        }
        public List<XYZLine> GetScatterData(int timeStep)
        {
            if (this.ListOfInterpolatedPoint == null || ListOfInterpolatedPoint.Count == 0) return null;
            var scatterData = new List<XYZLine>();
            foreach (AnchorPoint point in ListOfInterpolatedPoint)
            {
                var line = new XYZLine();
                line.X = point.Point.X;
                line.Y = point.Point.Y;
                // timeStep must be a key in every interpolated point's dictionary.
                line.Z = point.WaterLevelDictionary[timeStep];
                scatterData.Add(line);
            }
            return scatterData;
        }
        /// <summary>
        /// Null anchors sort first. Others are ordered by the bank-line length from the point at
        /// distance 0 to each anchor, and equal lengths compare as equal. Each comparison cuts and
        /// measures two lines.
        /// </summary>
        public int CompareAnchorPoint(AnchorPoint left, AnchorPoint right)
        {
            if (left == null)
            {
                if (right == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                if (right == null)
                {
                    return 1;
                }
                else
                {
                    var first = BankLines.GetPointOnALine(StartingPoint.FirstPoint, 0f);
                    var leftMShape = BankLines.GetLineOnALine(first, left.Point) as MultilineShape;
                    var rightMShape = BankLines.GetLineOnALine(first, right.Point) as MultilineShape;
                    var len1 = leftMShape.GetLength(ThinkGeo.MapSuite.Core.GeographyUnit.Meter, ThinkGeo.MapSuite.Core.DistanceUnit.Meter);
                    var len2 = rightMShape.GetLength(ThinkGeo.MapSuite.Core.GeographyUnit.Meter, ThinkGeo.MapSuite.Core.DistanceUnit.Meter);
                    if (len1 > len2)
                    {
                        return 1;
                    }
                    else if (len1 == len2)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
        }
    }
    public class AnchorPoint
    {
        public PointShape Point { get; set; }
        public float WaterLevel { get; set; }
        /// <summary>
        /// Levels keyed by time step, as GetScatterData reads them.
        /// </summary>
        public Dictionary<int,float> WaterLevelDictionary { get; set; }
    }
}
