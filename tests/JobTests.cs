using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;
using Xunit;

namespace LANNOLOR.FloodMapping.Engine.Tests
{
    /// <summary>
    /// One run of the engine per job, through Program.RunEngine, with its output read back.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The item code the tests give every bathymetry item, so the engine reads these grids and
        /// meshes as bathymetry.
        /// </summary>
        private const int Bathymetry = (int)DfsBathyItems.ItemInfo;

        [Fact]
        public void GridBathymetryGivesDepthPerCellAndProgress()
        {
            using (Scenario run = new Scenario())
            {
                run.WriteRiver(9f, 10f, 11f);
                // Ground rises 0.2 a column from 8.0; cells are 10 m, so column 4 (x 40-50) is 8.8.
                Scenario.Grid(10, 10, Bathymetry, 1, (c, r, s) => 8f + 0.2f * c).Save(run["bathy.dfs2"]);
                // Cleared with Detach after the run, because the singleton logger would otherwise
                // go on writing into this scenario's file in later runs.
                LogToFile progress = new LogToFile(run["run._spi_"], LogType.Progress);
                SingletonLogger.Instance.Attach(progress);
                run.Run(2, sections: Scenario.Section("Bathymetry", "bathy.dfs2", "Bathy_Item = 1"));
                SingletonLogger.Instance.Detach(progress);

                // One array per river step, each indexed column + 10 * row.
                float[][] depth = run.Result();
                Assert.Equal(3, depth.Length);
                Assert.All(depth, d => Assert.Equal(100, d.Length));
                for (int row = 2; row < 8; row++)
                {
                    // At step 0, the river level 9 minus ground 8.8 in column 4 gives 0.2. At step
                    // 1, 10 - 8.8 gives 1.2.
                    Assert.Equal(0.2f, depth[0][4 + row * 10], 3);
                    Assert.Equal(1.2f, depth[1][4 + row * 10], 3);
                    // At step 2, column 5 (ground 9.0) gives 11 - 9 = 2.0.
                    Assert.Equal(2.0f, depth[2][5 + row * 10], 3);
                    // Column 2 lies in elements with nodes on both sides of the hull's edge, whose
                    // level is the mean of their nodes inside it.
                    Assert.Equal(0.6f, depth[0][2 + row * 10], 3);
                    // Column 0 lies outside the scatter points' hull.
                    Assert.Equal(Scenario.Delete, depth[2][row * 10]);
                }
                // Four progress reports of 250 each, ending at 1000.
                Assert.Equal(new[] { "PROGRE 250", "PROGRE 500", "PROGRE 750", "PROGRE 1000" }, File.ReadAllLines(run["run._spi_"]));
            }
        }

        [Fact]
        public void StartRefusesTheLicenceOrPrintsUsage()
        {
            using (Scenario run = new Scenario())
            {
                // A file whose FWE_FloodMapping section is empty is enough to reach the licence
                // check.
                File.WriteAllText(run["Test.pfs"], "[FWE_FloodMapping]\nEndSect // FWE_FloodMapping\n");
                Assert.Contains("License is not acquired.  Simulation will not start.", Start(run["Test.pfs"]));
                Assert.Contains("License is not acquired.  Simulation will not start.", File.ReadAllText(run["Test.log"]));
                // The progress file is created even though the run is refused.
                Assert.True(File.Exists(run["Test._spi_"]));
                Assert.Contains("Invalid parameters:", Start(""));
            }
        }

        private static string Start(string arguments)
        {
            // Runs the built engine beside the test assembly. Both the refusal and the usage text
            // must end with exit code 0.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LANNOLOR.FloodMapping.Engine"), arguments);
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Reads all of standard output before waiting, since a full pipe would block the
                // child and WaitForExit would never return.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void MeshBathymetryGivesDepthPerElement()
        {
            using (Scenario run = new Scenario())
            {
                run.WriteRiver(9f, 10f, 11f);
                // Ground 8 + 0.02 x at the nodes, so an element of column 4 (x 40-50) lies at 8.9.
                QuadMesh(x => 8 + 0.02 * x, Bathymetry, 0, null).Save(run["bathy.mesh"]);
                run.Run(2, sections: Scenario.Section("Bathymetry", "bathy.mesh"));

                float[][] depth = run.Result();
                for (int row = 2; row < 8; row++)
                {
                    // With the element level at 8.9, step 0 gives 9 - 8.9 = 0.1 and step 2 gives
                    // 11 - 8.9 = 2.1.
                    Assert.Equal(0.1f, depth[0][4 + row * 10], 3);
                    Assert.Equal(2.1f, depth[2][4 + row * 10], 3);
                    // Column 2 centres on x 25, where 8 + 0.02 * 25 = 8.5, so 9 - 8.5 = 0.5.
                    Assert.Equal(0.5f, depth[0][2 + row * 10], 3);
                    Assert.Equal(Scenario.Delete, depth[1][row * 10]);
                }
            }
        }

        /// <summary>
        /// A mesh of 10 by 10 square elements over the map, element c + 10 r at column c and row r,
        /// with the node z given and per step one value per element.
        /// </summary>
        internal static DfsContent QuadMesh(Func<double, double> z, int eumItem, int steps, Func<int, int, float> value, double timeStep = 3600)
        {
            // Node n (0-based) lies at x = 10 (n % 11) and y = 10 (n / 11), on an 11 by 11
            // lattice.
            DfsContent mesh = new DfsContent
            {
                Projection = "NON-UTM",
                StartTime = Scenario.Start,
                TimeStepInSeconds = timeStep,
                Items = { new DfsItemContent { Name = "item", EumItem = eumItem } },
                NodeIds = Enumerable.Range(1, 121).ToArray(),
                X = Enumerable.Range(0, 121).Select(n => 10.0 * (n % 11)).ToArray(),
                Y = Enumerable.Range(0, 121).Select(n => 10.0 * (n / 11)).ToArray(),
                Codes = new int[121],
                ElementIds = Enumerable.Range(1, 100).ToArray(),
                ElementTable = Enumerable.Range(0, 100).Select(e => e % 10 + 11 * (e / 10) + 1).Select(n => new[] { n, n + 1, n + 12, n + 11 }).ToArray(),
            };
            // z depends on x only, so every element in a column has the same mean node level.
            mesh.Z = mesh.X.Select(z).ToArray();
            for (int s = 0; s < steps; s++)
            {
                // Item 1 at step s; no values are written when steps is 0.
                mesh.SetValues(1, s, Enumerable.Range(0, 100).Select(e => value(e, s)).ToArray());
            }
            return mesh;
        }

        [Fact]
        public void TwoDMeshFillsElementsTheRiverDoesNotReach()
        {
            using (Scenario run = new Scenario())
            {
                run.WriteRiver(9f, 10f, 11f);
                QuadMesh(x => 0, (int)eumItem.eumIWaterLevel, 3, (e, s) => 20f + s).Save(run["twod.dfsu"]);
                run.Run(1, sections: TwoD("twod.dfsu"));

                float[][] level = run.Result();
                Assert.Equal(100, level[0].Length);
                for (int row = 0; row < 10; row++)
                {
                    // Where the river reaches, the level at step 1 is the river's 10. Column 0
                    // takes the 2D value 20 + 1.
                    Assert.Equal(10f, level[1][4 + row * 10], 3);
                    Assert.Equal(10f, level[1][2 + row * 10], 3);
                    Assert.Equal(21f, level[1][row * 10]);
                    // At step 2, column 9 takes 20 + 2.
                    Assert.Equal(22f, level[2][9 + row * 10]);
                }
            }
        }

        [Fact]
        public void TwoDGridFillsCellsTheRiverDoesNotReach()
        {
            using (Scenario run = new Scenario())
            {
                run.WriteRiver(9f, 10f, 11f);
                Scenario.Grid(10, 10, (int)eumItem.eumIWaterLevel, 3, (c, r, s) => 20f + s).Save(run["twod.dfs2"]);
                run.Run(1, sections: TwoD("twod.dfs2"));

                float[][] level = run.Result();
                Assert.Equal(100, level[0].Length);
                for (int row = 0; row < 10; row++)
                {
                    // At step 0, columns 5 and 2 take the river's 9, and column 0 takes the grid's
                    // 20.
                    Assert.Equal(9f, level[0][5 + row * 10], 3);
                    Assert.Equal(9f, level[0][2 + row * 10], 3);
                    Assert.Equal(20f, level[0][row * 10]);
                    Assert.Equal(22f, level[2][9 + row * 10]);
                }
            }
        }

        private static string TwoD(string file)
        {
            // One 2D result, read from item 1. The file name sits between bars.
            return "[TwoD_Results]\nCount = 1\n[TwoD_Result_1]\nTwoD_File = |" + file + "|\nItem_Number = 1\nEndSect // TwoD_Result_1\nEndSect // TwoD_Results\n";
        }

        [Fact]
        public void GeneratedMeshTakesTheTwoDGridWhereTheRiverDoesNotReach()
        {
            using (Scenario run = new Scenario())
            {
                run.WriteRiver(9f, 10f, 11f);
                Scenario.Grid(10, 10, (int)eumItem.eumIWaterLevel, 3, (c, r, s) => 20f + s).Save(run["twod.dfs2"]);
                run.Run(3, sections: TwoD("twod.dfs2"));

                DfsContent result = DfsContent.Load(run["result.dfsu"]);
                // Element tables hold 1-based node numbers, hence n - 1. The west elements have
                // their centroid within 15 of the left edge.
                int[] west = Enumerable.Range(0, result.ElementTable.Length).Where(e => result.ElementTable[e].Average(n => result.X[n - 1]) < 15).ToArray();
                // These elements have their centroid within 10 of x = 50.
                int[] river = Enumerable.Range(0, result.ElementTable.Length).Where(e => System.Math.Abs(result.ElementTable[e].Average(n => result.X[n - 1]) - 50) < 10).ToArray();
                Assert.True(west.Length > 10 && river.Length > 10);
                // At step 1 the west takes the grid's 20 + 1.
                Assert.All(west, e => Assert.Equal(21f, result.GetValues(1, 1)[e]));
                // At step 2 the river elements take the river's 11.
                Assert.All(river, e => Assert.Equal(11f, result.GetValues(1, 2)[e], 3));
            }
        }

        [Fact]
        public void TwoDDepthFillsGridBathymetryCellsTheRiverDoesNotReach()
        {
            using (Scenario run = new Scenario())
            {
                run.WriteRiver(9f, 10f, 11f);
                Scenario.Grid(10, 10, Bathymetry, 1, (c, r, s) => 8f).Save(run["bathy.dfs2"]);
                QuadMesh(x => 0, (int)eumItem.eumIWaterDepth, 3, (e, s) => 0.5f + s).Save(run["twod.dfsu"]);
                run.Run(2, sections: Scenario.Section("Bathymetry", "bathy.dfs2", "Bathy_Item = 1") + TwoD("twod.dfsu"));

                float[][] depth = run.Result();
                for (int row = 0; row < 10; row++)
                {
                    // At step 1, column 0 takes the 2D depth 0.5 + 1 directly.
                    Assert.Equal(1.5f, depth[1][row * 10]);
                    // At step 2, column 5 gives the river level 11 minus ground 8.
                    Assert.Equal(3f, depth[2][5 + row * 10], 3);
                }
            }
        }

        [Fact]
        public void BuildingsHoldTheDeleteValue()
        {
            using (Scenario run = new Scenario())
            {
                run.WriteRiver(9f, 10f, 11f);
                Scenario.Grid(10, 10, Bathymetry, 1, (c, r, s) => 8f).Save(run["bathy.dfs2"]);
                // A closed square from 42 to 58, with the first point repeated at the end.
                run.WriteShapes("buildings.shp", true, new double[] { 42, 42, 58, 42, 58, 58, 42, 58, 42, 42 });
                run.Run(2, sections: Scenario.Section("Bathymetry", "bathy.dfs2", "Bathy_Item = 1") + Scenario.Section("Buildings", "buildings.shp", "Include = true"));

                float[][] depth = run.Result();
                // These are cells (4, 4), (5, 4), (4, 5) and (5, 5), whose centres 45 and 55 lie
                // inside the square.
                foreach (int cell in new[] { 44, 45, 54, 55 })
                {
                    Assert.Equal(Scenario.Delete, depth[0][cell]);
                }
                // Cells (5, 2) and (4, 7) lie outside it, so 9 - 8 = 1.
                Assert.Equal(1f, depth[0][25], 3);
                Assert.Equal(1f, depth[0][74], 3);
            }
        }

        [Fact]
        public void BuildingsAreHolesInAGeneratedMesh()
        {
            using (Scenario run = new Scenario())
            {
                run.WriteRiver(-1f, 10f, 11f);
                run.WriteShapes("buildings.shp", true, new double[] { 42, 42, 58, 42, 58, 58, 42, 58, 42, 42 });
                run.Run(3, sections: Scenario.Section("Buildings", "buildings.shp", "Include = true"));

                DfsContent result = DfsContent.Load(run["result.dfsu"]);
                // With no ground the level stays below zero, also in elements at the hull's edge.
                Assert.Contains(result.GetValues(1, 0), v => v != Scenario.Delete);
                Assert.All(result.GetValues(1, 0), v => Assert.True(v == Scenario.Delete || Math.Abs(v + 1) < 1e-3));
                double[][] centres = result.ElementTable.Select(e => new[] { e.Average(n => result.X[n - 1]), e.Average(n => result.Y[n - 1]) }).ToArray();
                // No element centre falls inside the building.
                Assert.DoesNotContain(centres, c => c[0] > 42 && c[0] < 58 && c[1] > 42 && c[1] < 58);
                // The building's ring stays as element edges.
                Assert.Contains(result.ElementTable, e => e.Any(n => result.X[n - 1] == 58 && result.Y[n - 1] == 58));
            }
        }

        [Fact]
        public void DikesAddBankPointsWithLevelsBetweenTheSections()
        {
            using (Scenario run = new Scenario())
            {
                // Section i (y = 25 i) stands at 9 + i + step.
                run.WriteRiver(Enumerable.Range(0, 3).Select(s => Enumerable.Range(0, 5).Select(i => 9f + i + s).ToArray()).ToArray());
                Scenario.Grid(10, 10, Bathymetry, 1, (c, r, s) => 8f).Save(run["bathy.dfs2"]);
                // A line along x = 90 that crosses the whole map.
                run.WriteShapes("dikes.shp", false, new double[] { 90, -10, 90, 110 });
                run.Run(2, sections: Scenario.Section("Bathymetry", "bathy.dfs2", "Bathy_Item = 1") + Scenario.Section("Dikes", "dikes.shp", "Include = true"));

                // The bank line is moved 0.5 m towards the river; at y = 10 it lies 2/5 of the way
                // from section 0 (11 at the last step) to section 1 (12).
                Assert.Contains("89.500000 10.000000 11.400", File.ReadAllLines(run["ScatterDataGeneration.xyz"]));
                // The bank points and the sections' extension to them reach column 8 (x 80-90).
                float[][] depth = run.Result();
                // Cell (8, 5) centres on y = 55, between section 2 (13 at step 2) and section 3
                // (14). The level there is 11 + 55 / 25 = 13.2, so the depth is 13.2 - 8 = 5.2.
                Assert.Equal(11f + 55f / 25 - 8f, depth[2][8 + 50], 1);
            }
        }

        [Fact]
        public void StorageAreasTakeTheirSectionsLevel()
        {
            using (Scenario run = new Scenario())
            {
                run.WriteRiver(Enumerable.Range(0, 3).Select(s => Enumerable.Range(0, 5).Select(i => 9f + i + s).ToArray()).ToArray());
                Scenario.Grid(10, 10, Bathymetry, 1, (c, r, s) => 8f).Save(run["bathy.dfs2"]);
                // Columns 0-1 drain to section "XS 2", columns 8-9 to a code no section has.
                Scenario.Grid(10, 10, 100370, 1, (c, r, s) => c < 2 ? 2f : c > 7 ? 7f : Scenario.Delete).Save(run["storage.dfs2"]);
                run.Run(2, sections: Scenario.Section("Bathymetry", "bathy.dfs2", "Bathy_Item = 1") + Scenario.Section("StorageAreas", "storage.dfs2", "Include = true"));

                float[][] depth = run.Result();
                Assert.Equal(2f, depth[0][0]);
                // At step 2, cell (1, 9) is 2 deeper than cell (0, 0) at step 0, since every
                // section rises 1 a step.
                Assert.Equal(4f, depth[2][91]);
                // The code 7 matches no section, so cell (9, 9) stays empty, and the warning names
                // that code.
                Assert.Equal(Scenario.Delete, depth[2][99]);
                Assert.Contains("Warning: those cross section Ids in the additional flooded areas file cannot be found in the 1D result file: 7", run.Messages);
            }
        }

        [Fact]
        public void Dfs2OutputHoldsTheElementValueAtEachCellCentre()
        {
            using (Scenario run = new Scenario())
            {
                run.WriteRiver(9f, 10f, 11f);
                Scenario.Grid(10, 10, Bathymetry, 1, (c, r, s) => 8f + 0.2f * c).Save(run["bathy.dfs2"]);
                run.Run(2, "Output_Dfs2 = true\nDfs2_File_Name = |result.dfs2|", Scenario.Section("Bathymetry", "bathy.dfs2", "Bathy_Item = 1"));

                float[][] depth = run.Result();
                Dfs2File grid = DfsFileFactory.Dfs2FileOpen(run["result.dfs2"]);
                IDfsAxisEqD2 axis = (IDfsAxisEqD2)grid.SpatialAxis;
                // The tool takes the mesh's 11 node columns as 10 cells of 100 / 9 m, centred from
                // x = 0 to x = 100.
                Assert.Equal(10, axis.XCount);
                Assert.Equal(100 / 9.0, axis.Dx, 3);
                // One step for each of the river's three steps.
                Assert.Equal(3, grid.FileInfo.TimeAxis.NumberOfTimeSteps);
                float[] cells = (float[])grid.ReadItemTimeStep(1, 2).Data;
                // Cells (3, 3), (5, 5) and (9, 9) have their centres at (33.3, 33.3), (55.6, 55.6)
                // and (100, 100), in the mesh's elements 33, 55 and 99.
                Assert.Equal(depth[2][33], cells[33]);
                Assert.Equal(depth[2][55], cells[55]);
                Assert.Equal(depth[2][99], cells[99]);
                Assert.Equal(depth[2][95], cells[95]);
                Assert.NotEqual(Scenario.Delete, cells[95]);
            }
        }

        [Fact]
        public void RiverWithoutWaterLevelLogsTheErrorAndWritesNothing()
        {
            using (Scenario run = new Scenario())
            {
                // A single step whose item is water depth, with no water level.
                run.WriteRiver(new[] { new[] { 1f, 1, 1, 1, 1 } }, (int)eumItem.eumIWaterDepth);
                run.Run(2);

                Assert.Contains("Error: Cannot find any water level data from the river result file.", run.Messages);
                Assert.False(File.Exists(run["result.dfsu"]));
            }
        }
    }
}
