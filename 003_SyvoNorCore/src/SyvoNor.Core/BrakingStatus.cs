/*
 * Plain mutable snapshot types for the status board, plus integer names for cue scheduler stages.
 * Values that may not be measured yet start as NaN, -1 or an empty string, so a reader can tell
 * "not set" from a real zero. Counts and offsets start at zero.
 */
namespace SyvoNor.Core
{
    /// <summary>Live braking snapshot the BrakingAnalyzer publishes on the status board.</summary>
    public sealed class BrakingLiveStatus
    {
        public double ShiftM { get; set; } = double.NaN;
        public double DistanceToTargetM { get; set; } = double.NaN;
        public string Mode { get; set; } = "";
        public int CornerId { get; set; } = -1;
        public double ProgressiveOffsetM { get; set; }
        /// <summary>
        /// LastGrade starts as the text "None" rather than an empty string, unlike the other text
        /// properties.
        /// </summary>
        public string LastGrade { get; set; } = "None";
        public double LastErrorM { get; set; } = double.NaN;
        public int LastIndex { get; set; } = -1;
        public int LastCornerId { get; set; } = -1;
        public double LeadMs { get; set; }
        public string CalibrationText { get; set; } = "";
        public int CueOnsetIndex { get; set; } = -1;
        public double WallTimeMs { get; set; } = double.NaN;
    }

    /// <summary>Per-lap braking snapshot the BrakingAnalyzer publishes on the status board.</summary>
    public sealed class BrakingStatus
    {
        public double LapGoodPct { get; set; } = double.NaN;
        public string ModelText { get; set; } = "";
        public int LapNumber { get; set; } = -1;
        public int GradedZones { get; set; }
        public int GoodZones { get; set; }
        public int ProgressiveMoves { get; set; }
        public string TargetText { get; set; } = "";
    }

    /// <summary>Names for the BrakeCueScheduler stages carried in FrameContext.CueStage.</summary>
    public static class AudioCueStage
    {
        /// <summary>
        /// Stage numbers start at 1, so a stage value of 0 matches none of these names.
        /// </summary>
        public const int BraceNow = 1;
        public const int Immediate = 2;
        public const int Passed = 3;
    }
}
