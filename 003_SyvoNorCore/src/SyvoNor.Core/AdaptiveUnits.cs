/*
 * Two plain data shapes for adaptive braking per corner unit: a view of what the status shows, and
 * a memory of what AdaptiveBrakingFile saves and loads for each unit between sessions.
 */
namespace SyvoNor.Core
{
    // What one corner unit shows on the adaptive-braking status.
    public sealed class AdaptiveUnitView
    {
        public int UnitId { get; set; } = -1;
        public string Label { get; set; } = "";
        public AdaptiveUnitState State { get; set; }
        public double AnchorS { get; set; } = double.NaN;
        public double AcceptedM { get; set; }
        public double TrialM { get; set; } = double.NaN;
        public double CandidateM { get; set; } = double.NaN;
        public int BaselineCount { get; set; }
        public int CandidateCount { get; set; }
        public double GainS { get; set; } = double.NaN;
        public double VariationS { get; set; } = double.NaN;
        public double ExitDeltaMs { get; set; } = double.NaN;
        public int ExcludedCount { get; set; }
        public string ExcludedReasons { get; set; } = "";
        public string Explanation { get; set; } = "";
    }

    // What is remembered of one corner unit between sessions.
    public sealed class AdaptiveUnitMemory
    {
        /// <summary>
        /// A new memory starts with id -1 and a NaN anchor; Load uses the same values for missing
        /// keys, but it uses NaN rather than 0 for AcceptedM and PreviousM.
        /// </summary>
        public int UnitId { get; set; } = -1;
        public string Label { get; set; } = "";
        public double AnchorS { get; set; } = double.NaN;
        public double AcceptedM { get; set; }
        public double PreviousM { get; set; }
        public AdaptiveUnitState State { get; set; }
    }
}
