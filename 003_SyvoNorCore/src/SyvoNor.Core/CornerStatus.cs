namespace SyvoNor.Core
{
    /// <summary>The corner analyzer's per-lap result on the status board: the map, the last lap's biggest loss and the worst corner.</summary>
    public sealed class CornerStatus
    {
        public int CornerCount { get; set; }
        public int MapVersion { get; set; }
        public string TrackKey { get; set; } = "";
        public int LapNumber { get; set; } = -1;
        public CornerMetricsSet LastSet { get; set; }
        public int LastCornerId { get; set; } = -1;
        public double LastTimeDeltaMs { get; set; } = double.NaN;
        public double LastEntryDeltaKmh { get; set; } = double.NaN;
        public double LastMinDeltaKmh { get; set; } = double.NaN;
        public double LastExitDeltaKmh { get; set; } = double.NaN;
        public string LastSummary { get; set; } = "";
        public int WorstCornerId { get; set; } = -1;
        public double WorstCornerLossMs { get; set; } = double.NaN;
        public string WorstCornerConfidence { get; set; } = "";
    }
}
