// Stand-in file format of the absent dfs library: a dfsu, dfs2 or mesh file is one JSON document
// holding what the stand-in's members read and write. It is not the maker's binary format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LANNOLOR.Generic.MikeZero.DFS
{
    /// <summary>
    /// The content of one stand-in dfs file.
    /// </summary>
    internal class DfsContent
    {
        public string Projection { get; set; } = string.Empty;
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public double Orientation { get; set; }
        public float DeleteValue { get; set; } = 1e-35f;
        public DateTime StartTime { get; set; }
        public double TimeStepInSeconds { get; set; } = 1;
        public int NumberOfTimeSteps { get; set; }
        public List<DfsItemContent> Items { get; set; } = new List<DfsItemContent>();
        public List<DfsItemContent> StaticItems { get; set; } = new List<DfsItemContent>();

        // A mesh (dfsu and mesh files): node arrays and 1-based element table.
        public int[] NodeIds { get; set; }
        public double[] X { get; set; }
        public double[] Y { get; set; }
        public double[] Z { get; set; }
        public int[] Codes { get; set; }
        public int[] ElementIds { get; set; }
        public int[][] ElementTable { get; set; }

        // An equidistant 2D grid (dfs2 files): values in cell order x + y * XCount, row 0 at the
        // bottom; Longitude and Latitude are the grid's lower-left corner.
        public DfsGridContent Grid { get; set; }

        /// <summary>
        /// Values[step][item - 1]: one array per written item and time step, null where none.
        /// </summary>
        public List<float[][]> Values { get; set; } = new List<float[][]>();

        public static DfsContent Load(string path)
        {
            return JsonSerializer.Deserialize<DfsContent>(File.ReadAllText(path));
        }

        public void Save(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }

        public float[] GetValues(int itemNumber, int step)
        {
            if (step >= 0 && step < Values.Count && Values[step] != null && itemNumber - 1 < Values[step].Length)
            {
                return Values[step][itemNumber - 1];
            }
            return null;
        }

        public void SetValues(int itemNumber, int step, float[] data)
        {
            while (Values.Count <= step)
            {
                Values.Add(new float[Items.Count][]);
            }
            Values[step][itemNumber - 1] = data;
            NumberOfTimeSteps = Math.Max(NumberOfTimeSteps, step + 1);
        }
    }

    internal class DfsItemContent
    {
        public string Name { get; set; }
        public int EumItem { get; set; }
        public int EumUnit { get; set; } = (int)eumUnit.eumUmeter;
        /// <summary>
        /// The values of a static item; dynamic items keep theirs in DfsContent.Values.
        /// </summary>
        public float[] Data { get; set; }
    }

    internal class DfsGridContent
    {
        public int XCount { get; set; }
        public int YCount { get; set; }
        public double Dx { get; set; }
        public double Dy { get; set; }
        public int AxisUnit { get; set; } = (int)eumUnit.eumUmeter;
    }
}
