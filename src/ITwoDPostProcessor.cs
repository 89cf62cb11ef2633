/*
 * Interface for building a mapping index from numbered points and for syncing per-timestep Z-value
 * lists against a dfsu file, with a water-level switch.
 */
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.Solutions.GISManager.Common;
using System.Collections.Generic;

namespace LANNOLOR.FloodMapping.Engine
{
    public interface ITwoDPostProcessor
    {
        void BuildMappingIndex(Dictionary<int, Point> input);

        void SyncFilesTimeSteps(DfsuFile dFile, Dictionary<int, List<float>> dictZValues, double time, List<int> lstDeleteValues);

        bool UseWaterLevel { get; set; }
    }
}
