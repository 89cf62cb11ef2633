/*
 * Builds water-level scatter points (x, y, z) from a 1D result file for flood mapping. The
 * constructor reads the result file through GetXSScatterData, which makes one XSProfile per
 * water-level grid point of each reach, stores its neighbour points, water level series and cross
 * section, and groups the profiles by reach in BranchXSProfile. Setting RiverBankFile clips each
 * profile's direction line to OuterArc and splits it into a left and a right line. It then picks
 * one shifted bank line per reach and side, and builds RiverBankInterpolater objects anchored
 * where the profiles cross those lines. Generate gathers the scatter lines of all profiles and
 * interpolaters for one time step into a single xyz file. OuterArc must be set before
 * RiverBankFile, or the bank step returns without changing anything.
 */
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.Solutions.GISManager.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.FloodMapping.Engine
{
    public class ScatterDataGenerator
    {
        /// <summary>
        /// Tolerance below which OuterArc's width, height or diagonal counts as zero, which turns
        /// the bank step off.
        /// </summary>
        private const double FLOAT_THRESHOLD = 0.00001;

        /// <summary>
        /// Distance in meters that GetXSBankLine moves a copied bank line from its crossing toward
        /// the profile point.
        /// </summary>
        private const double SHIFT_X = 0.5;

        /// <summary>
        /// Generate writes to this same name inside InputPfsFilePath on every call.
        /// </summary>
        private const string XYZFileName = "ScatterDataGeneration.xyz";

        /// <summary>
        /// Backing field for RiverBankFile; assigning an existing file through the property reruns
        /// the bank processing.
        /// </summary>
        private string m_riverBankFile;

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public int NumberOfTimeSteps { get; set; }

        /// <summary>
        /// Set in GetXSScatterData as the result's total span divided by the number of intervals
        /// between time steps.
        /// </summary>
        public double TimeStepInSeconds { get; private set; }

        public string ResultOneDFile { get; set; }

        /// <summary> 
        /// Water level quantity, as specified in the one D result file
        /// </summary>
        /// <value>The wl quantity.</value>
        public IQuantity WLQuantity { get; private set; }

        /// <summary> 
        /// The outer arc showing the outer boundary of the interpolated area.
        /// </summary>
        /// <value>The outer arc.</value>
        public RectangleShape OuterArc { get; set; }

        /// <summary>
        /// Directory that receives the xyz file written by Generate.
        /// </summary>
        public string InputPfsFilePath { get; set; }

        /// <summary> 
        /// Gets or sets the Cross section (XS) profiles
        /// </summary>
        /// <value>The list of X S profile.</value>
        public List<XSProfile> ListOfXSProfile { get; set; }

        /// <summary>
        /// Starts empty in the constructor and is replaced, not appended to, each time the bank
        /// processing runs. Generate can therefore call it before any bank file is set.
        /// </summary>
        public List<RiverBankInterpolater> ListOfInterpResult { get; set; }

        /// <summary> 
        /// Distance of the sampling interval along the river bank. E.g. when set to 100, the first point will be 0, second 100, third 200 and so on.
        /// </summary>
        /// <value>The interpolate interval.</value>
        public double InterpolateInterval { get; set; }

        /// <summary>
        /// Keyed by reach Id and holding the same XSProfile objects as ListOfXSProfile. It stays
        /// null until a result file with a water level quantity is read.
        /// </summary>
        public Dictionary<string, List<XSProfile>> BranchXSProfile { get; set; }

        /// <summary> 
        /// Gets the projection string.
        /// </summary>
        /// <value>The projection string.</value>
        public string ProjectionString { get; private set; }

        /// <summary>
        /// Gets or sets the river bank file (shape file).
        /// </summary>
        /// <value>The river bank file.</value>
        public string RiverBankFile
        {
            get
            {
                return m_riverBankFile;
            }

            set
            {
                m_riverBankFile = value;
                // A missing path is stored without recomputing. A repeated assignment works on the
                // direction lines that the previous run already replaced with their crossing
                // points.
                if (!string.IsNullOrEmpty(m_riverBankFile) && System.IO.File.Exists(m_riverBankFile))
                {
                    UpdateScatterDataWithBankLines();
                }
            }
        }

        /// <summary> 
        /// Constructor.
        /// </summary>
        /// <param name="resFile">Result OneD file, e.g. ResultFloodWorkbenchRun.– 2.res1d</param>
        /// <param name="pfsPath">Path of the result directory</param>
        /// <param name="interp">Distance of the sampling interval</param>
        public ScatterDataGenerator(string resFile, string pfsPath, double interp)
        {
            this.InterpolateInterval = interp;
            this.ResultOneDFile = resFile;
            this.InputPfsFilePath = pfsPath;
            this.ListOfInterpResult = new List<RiverBankInterpolater>();
            // If the result file does not exist, ListOfXSProfile stays null, so Generate needs an
            // existing file here.
            if (System.IO.File.Exists(this.ResultOneDFile))
            {
                this.ListOfXSProfile = this.GetXSScatterData(this.ResultOneDFile);
            }
        }

        private void UpdateScatterDataWithBankLines()
        {
            // extention Xns line and find intersection of bankline
            double maxlength = 0.0;
            // maxlength is the diagonal of OuterArc. For example, width 300 and height 400 give
            // 500. A line that long reaches across the rectangle from any point inside it.
            if (OuterArc != null && OuterArc.Width > FLOAT_THRESHOLD && OuterArc.Height > FLOAT_THRESHOLD)
            {
                maxlength = Math.Sqrt(Math.Pow(OuterArc.Height, 2) + Math.Pow(OuterArc.Width, 2));
            }

            // An unset or degenerate outer arc, or a result file that gave no water level
            // profiles, leaves every profile and the bank interpolation untouched.
            if (maxlength <= FLOAT_THRESHOLD || this.BranchXSProfile == null)
            {
                return;
            }

            // Extends each direction line until it crosses the outer rectangle, then rebuilds it
            // from those crossings.
            foreach (XSProfile profile in this.ListOfXSProfile)
            {
                double currentLenght = profile.DirectionLine.GetLength(GeographyUnit.Meter, DistanceUnit.Meter);
                var ratio = maxlength / currentLenght;
                // The clone is taken before scaling, so its end vertices still mark the original
                // line's ends. The loop below uses them to sort each crossing into the left or
                // right side.
                var newDirectionLine = profile.DirectionLine.CloneDeep() as LineShape;
                if (ratio >= 1)
                {
                    profile.DirectionLine.ScaleUp(ratio * 2 * 100);
                }

                var crossPoint = OuterArc.GetCrossing(profile.DirectionLine);
                // A profile with no crossing keeps its current direction line and its earlier
                // LeftLine and RightLine. On a first run those are unset, so GetXSBankLine skips
                // the profile.
                if (crossPoint.Points.Count == 0)
                {
                    continue;
                }

                var newline = new LineShape();
                // Both side lines start at the profile point, so each has two or more vertices
                // only once it gets a crossing.
                profile.LeftLine = new LineShape();
                profile.LeftLine.Vertices.Add(new Vertex(profile.X, profile.Y));
                profile.RightLine = new LineShape();
                profile.RightLine.Vertices.Add(new Vertex(profile.X, profile.Y));
                foreach (var crossP in crossPoint.Points)
                {
                    if (profile.X == crossP.X && profile.Y == crossP.Y)
                    {
                        continue;
                    }

                    // Squared distances are enough to compare which end is nearer, so no square
                    // root is taken.
                    var endIndex = newDirectionLine.Vertices.Count - 1;
                    var d1 = ((newDirectionLine.Vertices[0].X - crossP.X) * (newDirectionLine.Vertices[0].X - crossP.X) + (newDirectionLine.Vertices[0].Y - crossP.Y) * (newDirectionLine.Vertices[0].Y - crossP.Y));
                    var d2 = ((newDirectionLine.Vertices[endIndex].X - crossP.X) * (newDirectionLine.Vertices[endIndex].X - crossP.X) + (newDirectionLine.Vertices[endIndex].Y - crossP.Y) * (newDirectionLine.Vertices[endIndex].Y - crossP.Y));
                    // A crossing nearer the original first vertex goes to the left line, and ties
                    // go right. For example, with ends (0,0) and (10,0), a crossing at (-100,0)
                    // gives d1 = 10000 and d2 = 12100, so it goes left.
                    if (d1 < d2)
                    {
                        profile.LeftLine.Vertices.Add(new Vertex(crossP.X, crossP.Y));
                    }
                    else
                    {
                        profile.RightLine.Vertices.Add(new Vertex(crossP.X, crossP.Y));
                    }

                    newline.Vertices.Add(new Vertex(crossP.X, crossP.Y));
                }

                // The new direction line holds only the crossings, in the order they were
                // returned, without the profile point. With a single crossing it has one vertex,
                // and GetXSBankLineInterpolater then skips the profile.
                profile.DirectionLine = newline;
            }

            if (!string.IsNullOrEmpty(RiverBankFile) && System.IO.File.Exists(RiverBankFile))
            {
                // Only the Multiline features of the bank shapefile are used.
                var lstMultiLine = GetShapeFileInfo(RiverBankFile);
                var lineBranchPairLeft = new Dictionary<MultilineShape, List<XSProfile>>();
                var lineBranchPairRight = new Dictionary<MultilineShape, List<XSProfile>>();
                // Finds at most one bank line per side for each reach. A reach side with no bank
                // line gets no interpolater.
                foreach (var pair in this.BranchXSProfile)
                {
                    var profiles = pair.Value;
                    var lineLeft = GetXSBankLine(profiles, lstMultiLine, true);
                    if (lineLeft != null)
                    {
                        lineBranchPairLeft.Add(lineLeft, profiles);
                    }
                    var lineright = GetXSBankLine(profiles, lstMultiLine, false);
                    if (lineright != null)
                    {
                        lineBranchPairRight.Add(lineright, profiles);
                    }
                }

                this.ListOfInterpResult = new List<RiverBankInterpolater>();
                this.ListOfInterpResult.AddRange(GetXSBankLineInterpolater(lineBranchPairLeft, true));
                this.ListOfInterpResult.AddRange(GetXSBankLineInterpolater(lineBranchPairRight, false));
            }
        }

        /// <summary>
        /// For each bank line, collects anchors from its reach's profiles, moves each profile along
        /// to its anchor, then interpolates along the bank. It returns one interpolater per entry
        /// in lineBranchPair.
        /// </summary>
        private List<RiverBankInterpolater> GetXSBankLineInterpolater(Dictionary<MultilineShape, List<XSProfile>> lineBranchPair, bool isLeft)
        {
            var results = new List<RiverBankInterpolater>();

            foreach (var pair in lineBranchPair)
            {
                var interpolater = new RiverBankInterpolater();
                interpolater.InterpolateInterval = this.InterpolateInterval;
                interpolater.BankLines = pair.Key;
                interpolater.AnchorPoints = new List<AnchorPoint>();
                foreach (var pp in pair.Value)
                {
                    if (pp.DirectionLine == null || pp.DirectionLine.Vertices.Count < 2)
                    {
                        continue;
                    }

                    // The left or right line is crossed against the already shifted copy of the
                    // bank line chosen by GetXSBankLine.
                    var cross = pair.Key.GetCrossing(isLeft ? pp.LeftLine : pp.RightLine);
                    if (cross == null || cross.Points.Count <= 0)
                    {
                        continue;
                    }

                    // Crossings are keyed by their distance from the profile point. When two
                    // crossings are at the same distance, only the first is kept.
                    var theDic = new Dictionary<double, PointShape>();
                    foreach (var cpp in cross.Points)
                    {
                        if (cpp.X == pp.X && cpp.Y == pp.Y)
                        {
                            continue;
                        }

                        double distance = new LineShape() { Vertices = { new Vertex(cpp), new Vertex(pp.X, pp.Y) } }.GetLength(GeographyUnit.Meter, DistanceUnit.Meter);

                        if (theDic.Keys.Contains(distance) == false)
                        {
                            theDic.Add(distance, cpp);
                        }
                    }

                    if (theDic.Count > 0)
                    {
                        // The nearest crossing becomes the anchor. For example, crossings at 40 m
                        // and 120 m give the one at 40 m.
                        var pointShape = theDic.OrderBy((d) => { return d.Key; }).ElementAt(0).Value;
                        pp.ExtendAlongXnsLine(pointShape);
                        // The anchor takes the profile's water level series and first-step level,
                        // so the interpolater can give bank points a level for each time step.
                        var anchor = new AnchorPoint();
                        anchor.Point = pointShape;
                        anchor.WaterLevelDictionary = pp.WaterLevelDictionary;
                        anchor.WaterLevel = pp.WaterLevel;
                        interpolater.AnchorPoints.Add(anchor);
                    }
                }

                // Interpolate runs even when no profile gave an anchor.
                interpolater.Interpolate();
                results.Add(interpolater);
            }

            return results;
        }

        /// <summary>
        /// Returns a copy of the bank line nearest to the first usable profile of the branch, moved
        /// 0.5 m toward that profile's point; later profiles are only tried when an earlier one
        /// crosses no bank line.
        /// </summary>
        private MultilineShape GetXSBankLine(List<XSProfile> lstProfile, List<MultilineShape> lstMultiLine, bool isLeft)
        {
            foreach (var pp in lstProfile)
            {
                // Requires the clipped direction line plus at least one crossing on each side,
                // because each side line starts with only the profile point.
                if (pp.DirectionLine == null || pp.DirectionLine.Vertices.Count < 2 || pp.LeftLine == null || pp.LeftLine.Vertices.Count < 2 || pp.RightLine == null || pp.RightLine.Vertices.Count < 2)
                {
                    continue;
                }

                // 将每个bankline按照线的长度排序
                var v1 = new Vertex(pp.X, pp.Y);
                // Bank lines are keyed by the distance from the profile point to their nearest
                // crossing. When two lines give the same distance, the first is kept.
                var theBanklineDic = new Dictionary<double, MultilineShape>();
                foreach (var line in lstMultiLine)
                {
                    var cross = line.GetCrossing(isLeft ? pp.LeftLine : pp.RightLine);
                    if (cross == null || cross.Points.Count <= 0)
                    {
                        continue;
                    }

                    var theDic = new Dictionary<double, PointShape>();
                    foreach (var pt in cross.Points)
                    {
                        if (pt.X == v1.X && pt.Y == v1.Y)
                        {
                            continue;
                        }

                        double distance = new LineShape() { Vertices = { new Vertex(pt), v1 } }.GetLength(GeographyUnit.Meter, DistanceUnit.Meter);
                        if (theDic.Keys.Contains(distance) == false)
                        {
                            theDic.Add(distance, pt);
                        }
                    }

                    PointShape theCrossPoint = null;
                    MultilineShape theLine = null;
                    double minLen = 0;
                    if (theDic.Count > 0)
                    {
                        // Keeps the nearest crossing of this bank line and its distance.
                        var p = theDic.OrderBy((d) => { return d.Key; }).ElementAt(0);
                        theCrossPoint = p.Value;
                        minLen = p.Key;
                    }

                    if (theCrossPoint != null)
                    {
                        if (theCrossPoint.X != v1.X || theCrossPoint.Y != v1.Y)
                        {
                            // For example, a crossing at (100,0) and a profile at (0,0) give a
                            // point at (99.5,0), so the copy is moved by (-0.5,0).
                            var lineToProfile = new LineShape(new[] { new Vertex(theCrossPoint.X, theCrossPoint.Y), new Vertex(v1.X, v1.Y) });
                            var ps = lineToProfile.GetPointOnALine(StartingPoint.FirstPoint, SHIFT_X, GeographyUnit.Meter, DistanceUnit.Meter);
                            theLine = line.CloneDeep() as MultilineShape;
                            // The copy is shifted 0.5 m from the crossing toward the profile
                            // point, so it lies just inside the bank.
                            theLine.TranslateByOffset(ps.X - theCrossPoint.X, ps.Y - theCrossPoint.Y, GeographyUnit.Meter, DistanceUnit.Meter);
                            if (theBanklineDic.Keys.Contains(minLen) == false)
                            {
                                theBanklineDic.Add(minLen, theLine);
                            }
                        }
                    }
                }

                if (theBanklineDic.Count > 0)
                {
                    // The bank line whose crossing is closest to the profile point wins.
                    var bankline = theBanklineDic.OrderBy((d) => { return d.Key; }).ElementAt(0).Value;
                    if (bankline != null)
                    {
                        return bankline;
                    }
                }
            }

            // Null when no profile of the branch meets all conditions; the caller then leaves that
            // side of the reach out.
            return null;
        }


        /// <summary>
        /// Writes profile points first, then bank interpolated points, for the given time step, and
        /// returns the full path of the file.
        /// </summary>
        public string Generate(int timeStep)
        {
            var lstXyz = new List<XYZLine>();
            foreach (var profile in this.ListOfXSProfile)
            {
                lstXyz.AddRange(profile.GetScatterData(timeStep));
            }

            foreach (var interpolater in ListOfInterpResult)
            {
                var xyz = interpolater.GetScatterData(timeStep);
                // Interpolaters that return null for this time step add nothing.
                if (xyz != null)
                {
                    lstXyz.AddRange(xyz);
                }
            }

            var xyzFilePath = System.IO.Path.Combine(this.InputPfsFilePath, ScatterDataGenerator.XYZFileName);
            var xyzFile = new XYZFile(xyzFilePath);
            xyzFile.ListOfLines.AddRange(lstXyz);
            xyzFile.WriteToFile();
            return xyzFilePath;
        }

        /// <summary>
        /// Writes only the cross-section profile points, without the bank interpolation points.
        /// </summary>
        private void WriteToXyzFile(int timeStep)
        {
            var xyzFile = System.IO.Path.Combine(this.InputPfsFilePath, string.Format(ScatterDataGenerator.XYZFileName, timeStep + 1));
            var xyz = new XYZFile(xyzFile);
            foreach (var profile in this.ListOfXSProfile)
            {
                var scatterData = profile.GetScatterData(timeStep);
                xyz.ListOfLines.AddRange(scatterData);
            }

            xyz.WriteToFile();
        }

        /// <summary>
        /// @brief Gets the shape file info.
        /// </summary>
        /// <remarks></remarks>
        /// <param name="shapeFile">The shape file.</param>
        /// <returns>System.Collections.Generic.List{ThinkGeo.MapSuite.Core.MultilineShape}.</returns>
        public List<MultilineShape> GetShapeFileInfo(string shapeFile)
        {
            var lstMultiLine = new List<MultilineShape>();
            ShapeFileFeatureLayer shpFtLayer = new ShapeFileFeatureLayer(shapeFile);
            // With RequireIndex off, the layer opens without a spatial index file.
            shpFtLayer.RequireIndex = false;
            shpFtLayer.Open();
            try
            {
                shpFtLayer.GetShapeFileType();
                var ftSource = shpFtLayer.FeatureSource;
                foreach (Feature ft in ftSource.GetAllFeatures(ReturningColumnsType.AllColumns))
                {
                    var theType = ft.GetWellKnownType();
                    // Only Multiline features are returned, so plain line features in the
                    // shapefile are ignored.
                    if (theType == WellKnownType.Multiline)
                    {
                        var shape = ft.GetShape() as MultilineShape;
                        lstMultiLine.Add(shape);
                    }
                }
            }
            finally
            {
                // The layer is closed even when reading features throws.
                shpFtLayer.Close();
            }
            return lstMultiLine;
        }

        /// <summary>
        /// read data from resfile
        /// </summary>
        /// <param name="resfile">res1d</param>
        /// <returns></returns>
        private List<XSProfile> GetXSScatterData(string resfile)
        {
            var lst = new List<XSProfile>();

            var res1dreader = new Res1xData();
            res1dreader.Load(resfile);
            // Uses the first quantity whose item is water level. Without one, an empty list comes
            // back and BranchXSProfile stays null, which turns the bank step off.
            var wlQuantity = res1dreader.ResultData.Quantities.Find((q) => { return q.EumQuantity.Item == LANNOLOR.Generic.MikeZero.eumItem.eumIWaterLevel; });
            if (wlQuantity == null)
            {
                return lst;
            }

            this.StartTime = res1dreader.ResultData.StartTime;
            this.EndTime = res1dreader.ResultData.EndTime;
            this.NumberOfTimeSteps = res1dreader.ResultData.NumberOfTimeSteps;
            this.ProjectionString = res1dreader.ProjectionStringPrj;
            // For example, a 10-hour span with 11 time steps gives 36000 / 10 = 3600 seconds.
            this.TimeStepInSeconds = (this.EndTime - this.StartTime).TotalSeconds / (this.NumberOfTimeSteps - 1);
            this.WLQuantity = wlQuantity;

            this.BranchXSProfile = new Dictionary<string, List<XSProfile>>();

            foreach (var branch in res1dreader.ResultData.Reaches)
            {
                var lstProfile = new List<XSProfile>();
                IDataItem wlDataItem = branch.GetDataItem(wlQuantity);
                double[] chainages = branch.GetChainages(wlDataItem);
                int numberOfChainages = wlDataItem.NumberOfElements;
                // One profile per water level element of the reach; each chainage is mapped to its
                // grid point.
                for (int i = 0; i < numberOfChainages; i++)
                {
                    double theChainage = chainages[i];
                    int pointIndex = branch.GridPointIndexForChainage(theChainage);
                    var gridPoint = branch.GridPoints[pointIndex];

                    var profile = new XSProfile();
                    profile.InterpolateInterval = this.InterpolateInterval;
                    // At the first and last grid point the missing neighbour is replaced by the
                    // point itself, so PreviousPoint and NextPoint are always set.
                    if (pointIndex == 0)
                    {
                        profile.PreviousPoint = new Vertex(gridPoint.X, gridPoint.Y);
                    }
                    else
                    {
                        profile.PreviousPoint = new Vertex(branch.GridPoints[pointIndex - 1].X, branch.GridPoints[pointIndex - 1].Y);
                    }

                    if (pointIndex == branch.GridPoints.Count - 1)
                    {
                        profile.NextPoint = new Vertex(gridPoint.X, gridPoint.Y);
                    }
                    else
                    {
                        profile.NextPoint = new Vertex(branch.GridPoints[pointIndex + 1].X, branch.GridPoints[pointIndex + 1].Y);
                    }

                    // For UpstreamToDownstream reaches the two neighbours are swapped.
                    if (branch.DirectionType == DirectionType.UpstreamToDownstream)
                    {
                        var vertex = profile.PreviousPoint;
                        profile.PreviousPoint = profile.NextPoint;
                        profile.NextPoint = vertex;
                    }

                    profile.X = gridPoint.X;
                    profile.Y = gridPoint.Y;
                    // WaterLevel holds the value of the first time step.
                    profile.WaterLevel = wlDataItem.GetValue(0, i);

                    // Keys run from 0 to the item's time step count minus 1, one water level per
                    // step.
                    for (int timeStep = 0; timeStep < wlDataItem.NumberOfTimeSteps; timeStep++)
                    {
                        profile.WaterLevelDictionary.Add(timeStep, wlDataItem.GetValue(timeStep, i));
                    }

                    // Only H grid points with an open cross section get CSProfile; other points
                    // leave it unset.
                    var crossGrid = gridPoint as IRes1DHGridPoint;
                    if (crossGrid != null)
                    {
                        var cs = crossGrid.CrossSection;
                        if (cs is IRes1DOpenCrossSection)
                        {
                            var thecs = cs as IRes1DOpenCrossSection;
                            if (thecs != null)
                            {
                                profile.CSProfile = thecs;
                            }
                        }
                    }

                    // Called only after the position and neighbour points have been assigned
                    // above.
                    profile.GenerateTheDirectionLine();
                    lst.Add(profile);
                    lstProfile.Add(profile);

                }
                // Dictionary.Add throws if two reaches share an Id.
                this.BranchXSProfile.Add(branch.Id, lstProfile);
            }

            return lst;
        }
    }
}
