/*
 * Checks the flood-mapping engine's rules one branch at a time, each case in its own Scenario
 * folder that is deleted after use. The time-step theories write a 2D result whose values are 100
 * plus the step. Each of four sync paths (dfsu and dfs2 exporters, dfsu and dfs2 post-processors)
 * then fills a three-step output file of delete values built by Synced, and element 0 is compared
 * per written step. The other cases drive single pieces directly: cross-section direction lines
 * and widths, bank interpolation between anchor points, dike break lines through a full engine
 * run, flooded-area overrides, ground lookup on a generated mesh, unreadable ground grids,
 * MeshManager's choice of generator class and PFS defaults. Scenario attaches itself to the
 * singleton logger and the assembly turns off test parallelization, so message checks see only the
 * current run's log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.Mike1D.ResultDataAccess;
using ThinkGeo.MapSuite.Core;
using Xunit;
using Point = LANNOLOR.Solutions.GISManager.Common.Point;

namespace LANNOLOR.FloodMapping.Engine.Tests
{
    /// <summary>
    /// The rules and branches the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Short name for Scenario.Delete, the value Synced sets as the output file's delete value,
        /// so D in an expectation marks a step or element the sync left unfilled.
        /// </summary>
        private const float D = Scenario.Delete;

        /// <summary>
        /// Output step length, 2D start (hours after the output's), 2D step count and length, and
        /// the 2D value (100 + its step) that element 0 takes at each output step.
        /// </summary>
        public static readonly TheoryData<double, int, int, double, float[]> TimeSteps = new TheoryData<double, int, int, double, float[]>
        {
            { 3600, 0, 3, 3600, new[] { 100f, 101, 102 } },
            { 3600, 24, 3, 3600, new[] { D, D, D } },
            { 1800, 0, 2, 3600, new[] { 100f, 100, 101 } },
            { 3600, 0, 5, 1800, new[] { 100f, 101, 102, 103, 104 } },
            { 3600, 0, 5, 3600, new[] { 100f, 101, 102 } },
            { 3600, 0, 3, 1800, new[] { 100f, 101, 102, D, D } },
        };

        /// <summary>
        /// Rows traced: with a 1800 s output and a 3600 s 2D step, output times 0, 0.5 h and 1 h
        /// read 2D steps 0, 0 and 1, giving 100, 100, 101. With a 2D start 24 h late nothing
        /// overlaps and all three stay D. A 3600 s output over five 1800 s 2D steps is expected to
        /// take the 1800 s step and grow to five steps.
        /// </summary>
        [Theory]
        [MemberData(nameof(TimeSteps))]
        public void DfsuMeshExporterMatchesTimeSteps(double step, int start, int steps, double twoDStep, float[] expected)
        {
            using (Scenario run = new Scenario())
            {
                // Element values are 100 plus the 2D step index whatever the element, so each
                // expected number names the 2D step that output step was matched to.
                TwoDInput(JobTests.QuadMesh(x => 0, (int)eumItem.eumIWaterLevel, steps, (e, s) => 100f + s, twoDStep), start).Save(run["twod.dfsu"]);
                DfsuMeshExporter exporter = new DfsuMeshExporter(run["twod.dfsu"], 1);
                // The exporters receive 121 values per step, one per node of the mesh Synced
                // builds, while the post-processors below receive 100, one per element placed by
                // PostProcess.
                AssertSynced(run, step, 121, expected, (file, values) => exporter.SyncInputTimeStep(file, values, step));
            }
        }

        [Theory]
        [MemberData(nameof(TimeSteps))]
        public void QuadrMeshExporterMatchesTimeSteps(double step, int start, int steps, double twoDStep, float[] expected)
        {
            using (Scenario run = new Scenario())
            {
                // Same rows on a 10 by 10 dfs2 grid whose every cell is 100 plus the step, so the
                // dfs2 exporter must reach the same element-0 sequence as the dfsu one.
                TwoDInput(Scenario.Grid(10, 10, (int)eumItem.eumIWaterLevel, steps, (c, r, s) => 100f + s, twoDStep), start).Save(run["twod.dfs2"]);
                QuadrMeshExporter exporter = new QuadrMeshExporter(run["twod.dfs2"], 1);
                AssertSynced(run, step, 121, expected, (file, values) => exporter.SyncInputTimeStep(file, values, step));
            }
        }

        [Theory]
        [MemberData(nameof(TimeSteps))]
        public void TwoDDfsuPostProcessorMatchesTimeSteps(double step, int start, int steps, double twoDStep, float[] expected)
        {
            using (Scenario run = new Scenario())
            {
                TwoDInput(JobTests.QuadMesh(x => 0, (int)eumItem.eumIWaterDepth, steps, (e, s) => 100f + s, twoDStep), start).Save(run["twod.dfsu"]);
                // CreateProcessor is given a dfsu here and a dfs2 in the next theory, and both
                // processors must reproduce the same TimeSteps expectations.
                ITwoDPostProcessor processor = new TwoDPostProcessor(run["twod.dfsu"], 1).CreateProcessor();
                AssertSynced(run, step, 100, expected, (file, values) => PostProcess(processor, file, values, step));
            }
        }

        [Theory]
        [MemberData(nameof(TimeSteps))]
        public void TwoDDfs2PostProcessorMatchesTimeSteps(double step, int start, int steps, double twoDStep, float[] expected)
        {
            using (Scenario run = new Scenario())
            {
                TwoDInput(Scenario.Grid(10, 10, (int)eumItem.eumIWaterDepth, steps, (c, r, s) => 100f + s, twoDStep), start).Save(run["twod.dfs2"]);
                ITwoDPostProcessor processor = new TwoDPostProcessor(run["twod.dfs2"], 1).CreateProcessor();
                AssertSynced(run, step, 100, expected, (file, values) => PostProcess(processor, file, values, step));
            }
        }

        /// <summary>
        /// Shifts the 2D file's start by whole hours from Scenario.Start, which is also the output
        /// start set in Synced; 24 places every 2D step a day after the output's three steps. The
        /// same content is returned so Save can follow.
        /// </summary>
        private static DfsContent TwoDInput(DfsContent content, int startHours)
        {
            content.StartTime = Scenario.Start.AddHours(startHours);
            return content;
        }

        [Fact]
        public void TwoDDfs2PostProcessorLeavesPointsPastTheGridsEdgeBlank()
        {
            using (Scenario run = new Scenario())
            {
                // Cells are 10 m over (0,0)-(100,100), so the grid reaches only x = 100.
                Scenario.Grid(10, 10, (int)eumItem.eumIWaterDepth, 3, (c, r, s) => 100f + s).Save(run["twod.dfs2"]);
                ITwoDPostProcessor processor = new TwoDPostProcessor(run["twod.dfs2"], 1).CreateProcessor();
                // x0 = 105 puts element 0 at (105, 5), past the grid's right edge, while element 1
                // stays at (15, 5) inside cell (1, 0).
                DfsContent result = Synced(run, 3600, 100, (file, values) => PostProcess(processor, file, values, 3600, 105));
                // The point off the grid keeps the delete value it started with, while its
                // neighbour in the same step takes the grid's step-0 value of 100.
                Assert.Equal(D, result.GetValues(1, 0)[0]);
                Assert.Equal(100f, result.GetValues(1, 0)[1]);
            }
        }

        [Fact]
        public void MissingTwoDFilesLeaveTheValuesAsTheyAre()
        {
            using (Scenario run = new Scenario())
            {
                // Nothing is written at none.dfs2, so both the exporter and the processor face an
                // absent file.
                QuadrMeshExporter dfs2 = new QuadrMeshExporter(run["none.dfs2"], 1);
                ITwoDPostProcessor processor = new TwoDPostProcessor(run["none.dfs2"], 1).CreateProcessor();
                foreach (DfsContent result in new[]
                {
                    Synced(run, 3600, 121, (file, values) => dfs2.SyncInputTimeStep(file, values, 3600)),
                    Synced(run, 3600, 100, (file, values) => PostProcess(processor, file, values, 3600)),
                })
                {
                    // All three incoming steps survive with their delete values untouched; step 2
                    // being all D shows none were replaced or dropped.
                    Assert.Equal(3, result.NumberOfTimeSteps);
                    Assert.All(result.GetValues(1, 2), v => Assert.Equal(D, v));
                }
            }
        }

        /// <summary>
        /// Maps element e to the centre of cell (e % 10, e / 10), element 0 to (x0, 5), and syncs.
        /// </summary>
        private static void PostProcess(ITwoDPostProcessor processor, DfsuFile file, Dictionary<int, List<float>> values, double step, double x0 = 5)
        {
            // Element e sits at the centre of 10 m cell (e % 10, e / 10), so element 23 goes to
            // (35, 25); only element 0 moves, to (x0, 5). The index is built before
            // SyncFilesTimeSteps, which gets an empty int list.
            processor.BuildMappingIndex(Enumerable.Range(0, 100).ToDictionary(e => e, e => new Point(e == 0 ? x0 : 5 + 10 * (e % 10), 5 + 10 * (e / 10))));
            processor.SyncFilesTimeSteps(file, values, step, new List<int>());
        }

        /// <summary>
        /// Syncs three output steps of deleted values onto the 10 by 10 element mesh, and checks
        /// element 0 per written step.
        /// </summary>
        private static void AssertSynced(Scenario run, double step, int valueCount, float[] expected, Action<DfsuFile, Dictionary<int, List<float>>> sync)
        {
            DfsContent result = Synced(run, step, valueCount, sync);
            // One expected value per step the sync left in the file, so a sync that writes five
            // steps must match a five-entry row.
            Assert.Equal(expected, Enumerable.Range(0, result.NumberOfTimeSteps).Select(s => result.GetValues(1, s)[0]));
            // Every five-value row has a 2D step of 1800 s and is expected to leave the output at
            // 1800 s; all other rows keep the output step.
            Assert.Equal(expected.Length == 5 ? 1800 : step, result.TimeStepInSeconds);
            // The overlap message must appear exactly when element 0 is D at the first step, which
            // among the rows is only the 24 h late start; the row with trailing D values logs
            // nothing.
            Assert.Equal(expected[0] == D, run.Messages.Any(m => m.Contains("don't overlap")));
        }

        private static DfsContent Synced(Scenario run, double step, int valueCount, Action<DfsuFile, Dictionary<int, List<float>>> sync)
        {
            // A zero-step quad mesh supplies only geometry: its node coordinates, codes and
            // element table become the output mesh, with each node's z set to 0.
            DfsContent mesh = JobTests.QuadMesh(x => 0, (int)eumItem.eumIWaterLevel, 0, null);
            DfsuBuilder builder = DfsuBuilder.Create(DfsuFileType.Dfsu2D);
            builder.SetNodes(mesh.X, mesh.Y, new float[121], mesh.Codes);
            builder.SetElements(mesh.ElementTable);
            // The output starts at Scenario.Start with the row's step, the reference time that
            // TwoDInput offsets the 2D file from.
            builder.SetTimeInfo(Scenario.Start, step);
            builder.AddDynamicItem("level", new eumQuantity(eumItem.eumIWaterLevel, eumUnit.eumUmeter));
            DfsuFile file = builder.CreateFile(run["out.dfsu"]);
            // Every incoming value equals this delete value, so anything not D in the result was
            // written by the sync.
            file.DeleteValueFloat = D;
            // Three steps keyed 0 to 2, each holding valueCount copies of D; the sync may change
            // or add steps, as the five-step rows show.
            sync(file, Enumerable.Range(0, 3).ToDictionary(s => s, s => Enumerable.Repeat(D, valueCount).ToList()));
            // Closed before reloading so the written data can be read back through
            // DfsContent.Load.
            file.Close();
            return DfsContent.Load(run["out.dfsu"]);
        }

        /// <summary>
        /// A section 40 m wide with its points at 0, 10, 20, 30 and 40, placed at (50, 50).
        /// </summary>
        [Theory]
        [InlineData(0, 1, 4, 0, 100, 0, 0, 60, 50, 20, 50, 10, -30, 5)]
        [InlineData(1, -1, 3, 0, 50, 100, 50, 50, 60, 50, 40, 10, -10, 3)]
        [InlineData(-1, -1, -1, 0, 100, 0, 0, 70, 50, 30, 50, 20, -20, 5)]
        [InlineData(-2, 0, 0, 0, 100, 0, 0, 55, 50, 45, 50, double.MaxValue, double.MinValue, 0)]
        public void XSProfileDirectionLineAndWidths(int left, int lowest, int right, double previousX, double previousY, double nextX, double nextY,
            double leftX, double leftY, double rightX, double rightY, double widthLeft, double widthRight, int scatterPoints)
        {
            // The rows fit widths measured from a centre: with left 0, lowest 1 and right 4 they
            // are 10 and -30, the lowest point's x (10) minus each bank's x (0 and 40). With
            // lowest -1 the centre is the banks' midpoint 20, giving 10 and -10; with all -1 it is
            // the section's midpoint 20, giving 20 and -20.
            XSProfile profile = new XSProfile
            {
                X = 50,
                Y = 50,
                InterpolateInterval = 5,
                PreviousPoint = new Vertex(previousX, previousY),
                NextPoint = new Vertex(nextX, nextY),
            };
            // Left -2 marks the row with no section: the widths stay at double.MaxValue and
            // double.MinValue, the line's ends lie 5 m either side of the centre and no scatter
            // points come out.
            if (left > -2)
            {
                CrossSectionContent section = new CrossSectionContent { LeftLeveeBank = left, LowestPoint = lowest, RightLeveeBank = right };
                foreach (double x in new[] { 0.0, 10, 20, 30, 40 })
                {
                    section.Points.Add(new CrossSectionPoint { X = x });
                }
                profile.CSProfile = section;
            }
            // The line runs across the previous-to-next direction. For previous (0, 100) and next
            // (0, 0) the left end lies toward +x, at (60, 50) for width 10; for previous (0, 50)
            // and next (100, 50) it lies toward +y, at (50, 60).
            profile.GenerateTheDirectionLine();

            Assert.Equal(widthLeft, profile.WidthLeft);
            Assert.Equal(widthRight, profile.WidthRight);
            Vertex[] line = profile.DirectionLine.Vertices.ToArray();
            // Rounding to six places absorbs floating-point error in the computed ends so exact
            // coordinates can be compared.
            Assert.Equal(new[] { leftX, 50, rightX }, line.Select(v => Math.Round(v.X, 6)));
            Assert.Equal(new[] { leftY, 50, rightY }, line.Select(v => Math.Round(v.Y, 6)));
            // The section's points within the widths, measured from the line's centre, which the
            // centre point takes.
            List<XYZLine> scatter = profile.GetScatterData(0);
            // Counts traced: centre 10 with widths 10 and -30 keeps all five points; centre 20
            // with widths 10 and -10 keeps the points at 10, 20 and 30, three in all.
            Assert.Equal(scatterPoints, scatter.Count);
            Assert.All(scatter.Where(p => p.Len == 0), p => Assert.Equal(new[] { 50.0, 50 }, new[] { p.X, p.Y }));
        }

        [Fact]
        public void BankLevelsRiseWithTheDistanceAlongTheBank()
        {
            using (Scenario run = new Scenario())
            {
                // One polyline straight up x = 0, from (0, 0) to (0, 250).
                run.WriteShapes("bank.shp", false, new double[] { 0, 0, 0, 250 });
                // Anchors at both ends, listed from the top end down, give level 10 at y = 250 and
                // 0 at y = 0 for step 0.
                RiverBankInterpolater bank = new RiverBankInterpolater
                {
                    InterpolateInterval = 100,
                    BankLines = new ScatterDataGenerator(run["none.res1d"], run.Folder, 100).GetShapeFileInfo(run["bank.shp"])[0],
                    AnchorPoints = new List<AnchorPoint>
                    {
                        new AnchorPoint { Point = new PointShape(0, 250), WaterLevelDictionary = new Dictionary<int, float> { { 0, 10f } } },
                        new AnchorPoint { Point = new PointShape(0, 0), WaterLevelDictionary = new Dictionary<int, float> { { 0, 0f } } },
                    },
                };
                // Interval 100 places points at 100 and 200 along the 250 m bank, and levels scale
                // with distance from the zero anchor: 10 * 100 / 250 = 4 and 10 * 200 / 250 = 8.
                bank.Interpolate();

                Assert.Equal(new[] { 100.0, 200 }, bank.GetScatterData(0).Select(p => p.Y));
                Assert.Equal(new[] { 4f, 8f }, bank.GetScatterData(0).Select(p => p.Z));
            }
        }

        /// <summary>
        /// A dike left out of the river banks is a break line: along x = 65 it crosses the scatter
        /// points' triangles between x = 60 and 70, so column 6 holds nothing while the river's
        /// other columns keep the depths they have without the dike.
        /// </summary>
        [Fact]
        public void ADikeOutsideTheBanksInterpolatesNothingAcrossIt()
        {
            // Index 0 holds the run without the dike section and index 1 the run with it, each in
            // its own folder.
            float[][] depth = new float[2][];
            for (int dike = 0; dike < 2; dike++)
            {
                using (Scenario run = new Scenario())
                {
                    // The level at section i and step s is 9 + i + s, over three steps and five
                    // sections.
                    run.WriteRiver(Enumerable.Range(0, 3).Select(s => Enumerable.Range(0, 5).Select(i => 9f + i + s).ToArray()).ToArray());
                    // Ground is 8 everywhere, so a difference between the runs can only come from
                    // the interpolated river level.
                    Scenario.Grid(10, 10, (int)DfsBathyItems.ItemInfo, 1, (c, r, s) => 8f).Save(run["bathy.dfs2"]);
                    // The dike reaches past the map at both ends (y -10 to 110), so it cuts every
                    // row.
                    run.WriteShapes("dikes.shp", false, new double[] { 65, -10, 65, 110 });
                    run.Run(2, sections: Scenario.Section("Bathymetry", "bathy.dfs2", "Bathy_Item = 1") + (dike == 1 ? Scenario.Section("Dikes", "dikes.shp", "Include = false") : ""));
                    // Only the last of the three steps is compared.
                    depth[dike] = run.Result()[2];
                }
            }
            // Index 6 + row * 10 is the cell spanning x 60 to 70 in that row; cells 3 and 4 span x
            // 30 to 50, away from the dike.
            for (int row = 0; row < 10; row++)
            {
                Assert.NotEqual(D, depth[0][6 + row * 10]);
                Assert.Equal(D, depth[1][6 + row * 10]);
                Assert.Equal(depth[0][3 + row * 10], depth[1][3 + row * 10]);
                Assert.Equal(depth[0][4 + row * 10], depth[1][4 + row * 10]);
            }
        }

        [Fact]
        public void FloodedAreaLevelOverridesTheRiverBeforeTheGroundIsTaken()
        {
            using (Scenario run = new Scenario())
            {
                // Ground 8 but none in the top row; code 2 (section "XS 2") in the right half.
                Scenario.Grid(10, 10, (int)DfsBathyItems.ItemInfo, 1, (c, r, s) => r == 9 ? D : 8f).Save(run["bathy.dfs2"]);
                // Cells in column 5 or beyond get code 2; the rest hold delete values and lie in
                // no area.
                Scenario.Grid(10, 10, 100370, 1, (c, r, s) => c >= 5 ? 2f : D).Save(run["storage.dfs2"]);
                MeshGenerator generator = new MeshGenerator();
                generator.SetBathymetryFile(run["bathy.dfs2"], 1);
                generator.AdditionAreaFileName = run["storage.dfs2"];
                // The profile carries only an ID and a step-0 level of 12, which the code-2 half
                // is expected to use.
                XSProfile section = new XSProfile { CSProfile = new CrossSectionContent { ID = "XS 2" } };
                section.WaterLevelDictionary.Add(0, 12f);
                generator.SetAdditionalFloodAreaValues(new List<XSProfile> { section });

                // Nodes: left (river 9), right (river 9, area 12), left below ground, left without
                // river level, top row without ground.
                double[] x = { 25, 75, 25, 25, 25 };
                double[] y = { 25, 25, 35, 45, 95 };
                DfsuBuilder builder = DfsuBuilder.Create(DfsuFileType.Dfsu2D);
                builder.SetNodes(x, y, new float[5], new int[5]);
                builder.SetElements(new[] { new[] { 1, 2, 3 }, new[] { 3, 4, 5 } });
                // Step-0 levels at the five nodes; through ref the list comes back holding depths.
                Dictionary<int, List<float>> levels = new Dictionary<int, List<float>> { { 0, new List<float> { 9f, 9f, 7f, D, 9f } } };
                generator.UpdateZValuesFromPostProcess(ref levels, builder.CreateFile(run["out.dfsu"]));

                // Traced: node 1 gives 9 - 8 = 1. Node 2 takes the area's 12, giving 12 - 8 = 4
                // rather than 1. Node 3, at 7 and below ground, gives 0. Node 4 keeps D for lack
                // of a level, and node 5 gives D for lack of ground.
                Assert.Equal(new[] { 1f, 4f, 0f, D, D }, levels[0]);
            }
        }

        /// <summary>
        /// A generated mesh (Output_Mesh 3) with no 2D result takes the ground at its nodes and
        /// element centres from the bathymetry, here the grid column.
        /// </summary>
        [Fact]
        public void GeneratedMeshWithoutATwoDResultTakesTheGround()
        {
            using (Scenario run = new Scenario())
            {
                // A 10 by 10 quad mesh without steps serves as the generated mesh file.
                JobTests.QuadMesh(x => 0, (int)DfsBathyItems.ItemInfo, 0, null).Save(run["generated.mesh"]);
                // Ground equals the cell's column index, so element e, centred in column e % 10,
                // should read e % 10: element 23 reads 3.
                Scenario.Grid(10, 10, (int)DfsBathyItems.ItemInfo, 1, (c, r, s) => c).Save(run["bathy.dfs2"]);
                UnstructuredMeshRefiner refiner = new UnstructuredMeshRefiner(run["generated.mesh"], new RectangleShape(0, 100, 100, 0), "", 0, new ToolInputPfsFile { OutputMesh = 3 });
                refiner.SetBathymetryFile(run["bathy.dfs2"], 1);
                refiner.MeshData.MeshTriangles = refiner.FinerMesh;
                // Synced hands over only delete values, so the ground is the only source of z.
                Synced(run, 3600, 121, (file, values) => refiner.UpdateZValuesFromPostProcess2(values, file));

                Assert.Equal(Enumerable.Range(0, 100).Select(e => (float)(e % 10)), refiner.CenterPointsWithValues.Values);
            }
        }

        /// <summary>
        /// A ground grid that is missing, or whose axes are in degrees and so not in metres, has no
        /// data, and a query says so.
        /// </summary>
        [Fact]
        public void AGroundGridThatCannotBeReadIsReported()
        {
            using (Scenario run = new Scenario())
            {
                DfsContent degrees = Scenario.Grid(10, 10, (int)DfsBathyItems.ItemInfo, 1, (c, r, s) => 8f);
                degrees.Grid.AxisUnit = 2401;
                degrees.Save(run["degrees.dfs2"]);
                foreach (string file in new[] { "degrees.dfs2", "none.dfs2" })
                {
                    // Both the degree-unit grid and the absent file must throw the same plain
                    // Exception carrying the full path from run[file].
                    Exception error = Assert.Throws<Exception>(() => new GridBathymetry(run[file], 1).GetZValue(50, 50));
                    Assert.Equal("Cannot read the bathymetry grid file: " + run[file], error.Message);
                }
            }
        }

        /// <summary>
        /// Rows traced: output mesh 1 picks the exporter matching the 2D file's extension and
        /// yields null without one. Mesh 3 refines the 2D dfsu, or generates when there is no 2D
        /// file. Mesh 2 refines a dfs2 ground grid, or the 2D mesh when the ground is a mesh file.
        /// </summary>
        [Theory]
        [InlineData(1, "twod.dfsu", "", typeof(DfsuMeshExporter))]
        [InlineData(1, "twod.dfs2", "", typeof(QuadrMeshExporter))]
        [InlineData(1, "", "", null)]
        [InlineData(3, "twod.dfsu", "", typeof(UnstructuredMeshRefiner))]
        [InlineData(3, "", "", typeof(MeshGenerator))]
        [InlineData(2, "", "bathy.dfs2", typeof(GridMeshRefiner))]
        [InlineData(2, "twod.dfsu", "bathy.mesh", typeof(UnstructuredMeshRefiner))]
        public void MeshManagerChoosesTheGenerator(int outputMesh, string twoD, string bathymetry, Type expected)
        {
            using (Scenario run = new Scenario())
            {
                JobTests.QuadMesh(x => 0, (int)eumItem.eumIWaterLevel, 1, (e, s) => 1f).Save(run["twod.dfsu"]);
                Scenario.Grid(10, 10, (int)eumItem.eumIWaterLevel, 1, (c, r, s) => 1f).Save(run["twod.dfs2"]);
                Scenario.Grid(10, 10, (int)DfsBathyItems.ItemInfo, 1, (c, r, s) => 1f).Save(run["bathy.dfs2"]);
                JobTests.QuadMesh(x => 0, (int)DfsBathyItems.ItemInfo, 0, null).Save(run["bathy.mesh"]);
                ToolInputPfsFile input = new ToolInputPfsFile
                {
                    OutputMesh = outputMesh,
                    BathymetryFileName = run[bathymetry],
                    CustomizedMethFile = run["bathy.mesh"],
                };
                input.TwoDResultsFile.Add(new ResultFileInfo { FileName = run[twoD], Item = 1 });

                MeshGenerator generator = new MeshManager().CreateMeshGenerator(input, new RectangleShape(0, 100, 100, 0));

                // GetType compares the exact class, so a subclass of the expected generator would
                // fail.
                Assert.Equal(expected, generator == null ? null : generator.GetType());
            }
        }

        [Fact]
        public void AbsentPfsKeysKeepTheDefaults()
        {
            using (Scenario run = new Scenario())
            {
                // Only the 2D file, the dike switch and Max_Nodes are given; TwoD_Result_1 has no
                // item key and there is no OneD_Results section.
                File.WriteAllText(run["run.pfs"], "[FWE_FloodMapping]\n[TwoD_Results]\nCount = 1\n[TwoD_Result_1]\nTwoD_File = |twod.dfsu|\nEndSect // TwoD_Result_1\nEndSect // TwoD_Results\n" +
                    "[Dikes]\nInclude = true\nEndSect // Dikes\n[Output]\nMax_Nodes = 500\nEndSect // Output\nEndSect // FWE_FloodMapping\n");
                ToolInputPfsFile input = new ToolInputPfsFile();
                input.Load(run["run.pfs"]);

                Assert.Empty(input.OneDResultsFile);
                // The |...| path is resolved against the folder that holds run.pfs.
                Assert.Equal(run["twod.dfsu"], input.TwoDResultsFile[0].FileName);
                Assert.Equal(0, input.TwoDResultsFile[0].Item);
                // Dikes without a file name still read Include = true.
                Assert.Equal(string.Empty, input.DikesFileName);
                Assert.True(input.UseDikes);
                Assert.Equal(2, input.OutputMesh);
                Assert.Equal(0, input.MaxArea);
                Assert.Equal(500, input.MaxNodes);
                Assert.Equal(string.Empty, input.ProjString);
                Assert.False(input.OutputDfs2File);
                Assert.Null(input.OutputDfs2Name);
            }
        }
    }
}
