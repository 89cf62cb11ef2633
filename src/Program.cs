/*
 * Command-line entry point that checks for a single existing pfs path, sets up logging and a
 * kill-file watcher, acquires a license, and then runs the flood-mapping pipeline. RunEngine loads
 * the parameters and builds water-level scatter data from the first 1D result. It then generates a
 * mesh with optional bathymetry, storage areas, buildings and dike break lines, interpolates each
 * time step onto that mesh, and writes a dfsu file and, optionally, a dfs2 file. Messages and
 * progress go through SingletonLogger, which must be initialised before any step logs. State is
 * shared through static fields: the kill-file path, the license flag and the polling timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Timers;
using ThinkGeo.MapSuite.Core;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.DHIfl;

namespace LANNOLOR.FloodMapping.Engine
{
    internal class Program
    {
        public static double FLOAT_THRESHOLD = 0.00001; //1e-5

        /// <summary>
        /// Interpolation spacing handed to ScatterDataGenerator in RunEngine.
        /// </summary>
        public static double InterpolateInterval = 5d;

        /// <summary>
        /// Derived from the input path in InitSimulation and polled once a second by
        /// CancelSimulation.
        /// </summary>
        private static string _killFileName;

        /// <summary>
        /// Set only by CheckLicense; Main runs the engine and releases the license only when it is
        /// true.
        /// </summary>
        private static bool hasLicenseMF_WorkBench = false;
        /// <summary>
        /// The same module name is used to request and to release the license, so the two calls
        /// refer to one license.
        /// </summary>
        private const string module = "MF_WorkBench";

        private static System.Timers.Timer killTimer;

        /// <summary>
        /// Order matters here: arguments are checked before any logger exists, so failures are
        /// written straight to the console, and logging is attached before the license check so its
        /// outcome can be logged.
        /// </summary>
        private static void Main(string[] args)
        {
            if (IsValidArgs(args))
            {
                InitSimulation(args[0]); // locate kill file, locate log files, attach listener.

                CheckLicense();

                if (hasLicenseMF_WorkBench)
                {
                    RunEngine(args[0]);
                }
                else
                {
                    SingletonLogger.Instance.Info("License is not acquired.  Simulation will not start.");
                }

                // release license.
                if (hasLicenseMF_WorkBench)
                {
                    LicenseWrapperSimple.ReleaseLicenseWin(Program.module, "");
                }
            }
        }

        private static void InitSimulation(string inputFileName)
        {
            // For C:\Run\Test.pfs this gives C:\Run\Test._kill_, Test.log and Test._spi_ in the
            // same folder.
            _killFileName = Path.ChangeExtension(inputFileName, "_kill_");
            string logFile = Path.ChangeExtension(inputFileName, "log");
            string spiFile = Path.ChangeExtension(inputFileName, "_spi_");
            InitializeLogger(logFile, spiFile);

            // A kill file left over from an earlier run is deleted first; otherwise the timer
            // would end this run within about a second.
            if (File.Exists(_killFileName))
            {
                File.Delete(_killFileName);
            }

            // The Elapsed handler runs on a thread-pool thread every 1000 ms for the rest of the
            // process.
            killTimer = new System.Timers.Timer(1000);
            killTimer.Elapsed += new System.Timers.ElapsedEventHandler(CancelSimulation);
            killTimer.Enabled = true;
        }

        private static void CheckLicense()
        {
            // A return value of 0 means the license was granted; any other value leaves the flag
            // false.
            int result = LicenseWrapperSimple.RequestLicenseWin(111, Program.module, "", 2017, 0, 0, 0, "", "", 1);
            hasLicenseMF_WorkBench = (result == 0);
        }

        /// <summary>
        /// Runs on the timer thread, so creating the kill file ends the process with exit code 0 at
        /// whatever step RunEngine has reached.
        /// </summary>
        private static void CancelSimulation(object state, System.Timers.ElapsedEventArgs e)
        {
            if (File.Exists(_killFileName))
            {
                SingletonLogger.Instance.Info("Flood Mapping engine ended by user.");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Every exception is caught and logged here, so control always returns to Main.
        /// </summary>
        public static void RunEngine(string fileName)
        {
            string directoryName = Path.GetDirectoryName(fileName);

            SingletonLogger.Instance.Info("Flood Mapping engine started.");
            SingletonLogger.Instance.Info("Loading input pfs file.");
            try
            {
                // Only OneDResultsFile[0] is used; if that list is empty, the indexing throws and
                // the run ends in the generic catch with a logged message.
                ToolInputPfsFile inputPfsFile = new ToolInputPfsFile();
                inputPfsFile.Load(fileName);

                // The corners are passed as upper-left (X1, Y2) and lower-right (X2, Y1), so Y2 is
                // treated as the top edge.
                RectangleShape rect = new RectangleShape(inputPfsFile.MapAreaX1, inputPfsFile.MapAreaY2, inputPfsFile.MapAreaX2, inputPfsFile.MapAreaY1);

                //Generate Scatter File
                ScatterDataGenerator generator = new ScatterDataGenerator(inputPfsFile.OneDResultsFile[0].FileName, directoryName, InterpolateInterval);
                // Without any cross-section profiles there are no water levels to map, so the run
                // stops after logging.
                if (generator.ListOfXSProfile == null || generator.ListOfXSProfile.Count == 0)
                {
                    SingletonLogger.Instance.Info("Error: Cannot find any water level data from the river result file.");
                    return;
                }

                // An OutputMesh value of 3 first builds a mesh over the rectangle alone and stores
                // the returned path in CustomizedMethFile, before the same input object is passed
                // to CreateMeshGenerator.
                if (inputPfsFile.OutputMesh == 3)
                {
                    MeshGenerator meshGenerator = new MeshGenerator(rect);
                    meshGenerator.MaxNodes = inputPfsFile.MaxNodes;
                    meshGenerator.MaxArea = inputPfsFile.MaxArea;
                    meshGenerator.ProjString = inputPfsFile.ProjString;
                    inputPfsFile.CustomizedMethFile = meshGenerator.Generate(string.Empty);
                }

                MeshManager meshManager = new MeshManager();
                MeshGenerator mGenerator = meshManager.CreateMeshGenerator(inputPfsFile, rect);
                mGenerator.InputFile = inputPfsFile;

                // The scatter generator takes the outer arc of the chosen mesh generator, so this
                // line must follow CreateMeshGenerator.
                generator.OuterArc = mGenerator.OuterArc;

                // Bathymetry is optional: a blank or missing path is skipped without any message.
                if (!string.IsNullOrEmpty(inputPfsFile.BathymetryFileName) && File.Exists(inputPfsFile.BathymetryFileName))
                {
                    mGenerator.SetBathymetryFile(inputPfsFile.BathymetryFileName, inputPfsFile.BathyItem);
                }

                if (inputPfsFile.UseStorageAreas)
                {
                    // Storage areas need both the Include flag and an existing file; unmatched
                    // cross-section ids only produce a warning.
                    if (!string.IsNullOrEmpty(inputPfsFile.StoreageAreasFileName) && File.Exists(inputPfsFile.StoreageAreasFileName))
                    {
                        mGenerator.AdditionAreaFileName = inputPfsFile.StoreageAreasFileName;

                        // do any check for the areas.  After the check, the invalid values are marked as empty.
                        mGenerator.SetAdditionalFloodAreaValues(generator.ListOfXSProfile);
                        string invalidIds = mGenerator.GetUnusedCrossSectionIds();
                        if (!string.IsNullOrEmpty(invalidIds))
                        {
                            SingletonLogger.Instance.Info("Warning: those cross section Ids in the additional flooded areas file cannot be found in the 1D result file: " + invalidIds);
                        }
                    }
                }

                if (inputPfsFile.UseBuildings)
                {
                    mGenerator.AddBuildingInfo(inputPfsFile.BuildingsFileName);
                }

                SingletonLogger.Instance.Info("Gathering scatter information.");
                // Dike lines become mesh break lines whenever the file exists and is not "none" in
                // any letter case; UseDikes only decides whether the same file also becomes the
                // river bank file.
                if (!string.IsNullOrEmpty(inputPfsFile.DikesFileName) && inputPfsFile.DikesFileName.ToLowerInvariant() != "none" && File.Exists(inputPfsFile.DikesFileName))
                {
                    if (inputPfsFile.UseDikes)
                    {
                        generator.RiverBankFile = inputPfsFile.DikesFileName;
                    }
                    List<MultilineShape> dikeLinestring = generator.GetShapeFileInfo(inputPfsFile.DikesFileName);
                    mGenerator.SetBreakLines(dikeLinestring);
                }

                // Mesh limits and the projection are applied just before Generate, once every
                // other input is set.
                mGenerator.MaxNodes = inputPfsFile.MaxNodes;
                mGenerator.MaxArea = inputPfsFile.MaxArea;
                mGenerator.ProjString = inputPfsFile.ProjString;

                SingletonLogger.Instance.Info("Start to generate mesh file.");
                string meshFileName = mGenerator.Generate(directoryName);

                // An empty mesh ends the run with nothing written and no log message.
                if (mGenerator.MeshData.MeshTriangles.Nodes.Count <= 0)
                {
                    return;
                }

                Dictionary<int, List<float>> dicZValues = new Dictionary<int, List<float>>();
                double percentage;
                // Progress uses a 0–1000 scale with one slot per time step, one for the dfsu and
                // one for the dfs2. For example, 8 steps with dfs2 gives 1000/10 = 100 per slot:
                // 800 after the loop, 900 after the dfsu and 1000 after the dfs2.
                if (inputPfsFile.OutputDfs2File)
                {
                    percentage = 1000.0 / (generator.NumberOfTimeSteps + 2);
                }
                else
                {
                    percentage = 1000.0 / (generator.NumberOfTimeSteps + 1);
                }
                for (int i = 0; i < generator.NumberOfTimeSteps; i++)
                {
                    SingletonLogger.Instance.Progress(string.Format("PROGRE {0:0}", (i + 1) * percentage));

                    string scatterDataFileName = generator.Generate(i);
                    mGenerator.Interpolate(meshFileName, scatterDataFileName);

                    SingletonLogger.Instance.Info(string.Format("Start to generate interpolation for timestep: {0}", i));
                    // A new list holding the mesh Z values is stored for each step, keyed by the
                    // step index, and GenerateDfsuFile later receives the whole dictionary.
                    dicZValues.Add(i, new List<float>(mGenerator.MeshData.MeshTriangles.ZValues));
                }

                SingletonLogger.Instance.Info("Start to generate the dfsu file.");
                mGenerator.GenerateDfsuFile(inputPfsFile.OutputFileName, generator, dicZValues);
                SingletonLogger.Instance.Progress(string.Format("PROGRE {0:0}", (generator.NumberOfTimeSteps + 1) * percentage));

                if (inputPfsFile.OutputDfs2File)
                {
                    SingletonLogger.Instance.Info("Start to generate the dfs2 file.");
                    mGenerator.GenerateDfs2File(inputPfsFile.OutputDfs2Name, inputPfsFile.OutputFileName);
                    SingletonLogger.Instance.Progress(string.Format("PROGRE {0:0}", (generator.NumberOfTimeSteps + 2) * percentage));
                }

                SingletonLogger.Instance.Info("End of generation.");
            }
            catch (OutOfMemoryException)
            {
                // Out-of-memory failures get their own message; every other exception logs only
                // its Message text.
                SingletonLogger.Instance.Info("Running engine failed: Do not have enough memory to run the engine.");
            }
            catch (Exception e)
            {
                SingletonLogger.Instance.Info("Running engine failed: " + e.Message);
            }
        }

        private static void InitializeLogger(string logFile, string spiFile)
        {
            ILog log = new LogToFile(logFile, LogType.Text);
            SingletonLogger.Instance.Attach(log);

            ILog spiLog = new LogToFile(spiFile, LogType.Progress);
            SingletonLogger.Instance.Attach(spiLog);

            ILog lConsole = new LogToConsole();
            SingletonLogger.Instance.Attach(lConsole);
        }

        private static bool IsValidArgs(string[] args)
        {
            // Exactly one non-empty argument naming an existing file is accepted; a quoted path
            // containing spaces counts as one argument.
            if (args != null && args.Length == 1 && !string.IsNullOrEmpty(args[0]) && File.Exists(args[0]))
            {
                return true;
            }
            else
            {
                Console.WriteLine("Invalid parameters:");
                Console.WriteLine("    need to specify input pfs file and make sure this file exists.");
                Console.WriteLine("Example: ");
                Console.WriteLine("    LANNOLOR.FloodMapping.Engine.exe \"C:\\Test Folder\\Test.pfs\"");
                return false;
            }
        }
    }
}
