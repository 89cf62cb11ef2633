using System.IO;
using System.Linq;
using LANNOLOR.Generic.MikeZero.DFS;
using Xunit;

namespace LANNOLOR.FloodMapping.Engine.Tests
{
    /// <summary>
    /// One run of the engine per job, through Program.RunEngine, with its output read back.
    /// </summary>
    public class JobTests
    {
        private const int Bathymetry = (int)DfsBathyItems.ItemInfo;

        [Fact]
        public void GridBathymetryGivesDepthPerCellAndProgress()
        {
            using (Scenario run = new Scenario())
            {
                run.WriteRiver(9f, 10f, 11f);
                // Ground rises 0.2 a column from 8.0; cells are 10 m, so column 4 (x 40-50) is 8.8.
                Scenario.Grid(10, 10, Bathymetry, 1, (c, r, s) => 8f + 0.2f * c).Save(run["bathy.dfs2"]);
                LogToFile progress = new LogToFile(run["run._spi_"], LogType.Progress);
                SingletonLogger.Instance.Attach(progress);
                run.Run(2, sections: Scenario.Section("Bathymetry", "bathy.dfs2", "Bathy_Item = 1"));
                SingletonLogger.Instance.Detach(progress);

                float[][] depth = run.Result();
                Assert.Equal(3, depth.Length);
                Assert.All(depth, d => Assert.Equal(100, d.Length));
                for (int row = 2; row < 8; row++)
                {
                    Assert.Equal(0.2f, depth[0][4 + row * 10], 3);
                    Assert.Equal(1.2f, depth[1][4 + row * 10], 3);
                    Assert.Equal(2.0f, depth[2][5 + row * 10], 3);
                    // Column 0 lies outside the scatter points' hull.
                    Assert.Equal(Scenario.Delete, depth[2][row * 10]);
                }
                Assert.Equal(new[] { "PROGRE 250", "PROGRE 500", "PROGRE 750", "PROGRE 1000" }, File.ReadAllLines(run["run._spi_"]));
            }
        }
    }
}
