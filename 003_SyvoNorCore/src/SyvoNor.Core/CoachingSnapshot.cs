/*
 * Holds coach status, telemetry quality, reference, cue and lap values for display. It has no
 * logic, and each property keeps its type's default until a caller fills it.
 */
namespace SyvoNor.Core
{
    /// <summary>
    /// A point-in-time view of the coach's state for display.
    /// </summary>
    public sealed class CoachingSnapshot
    {
        public CoachStatus Status { get; set; }
        public SessionState Session { get; set; }
        public TelemetryTier Tier { get; set; }
        public TelemetryChannels LiveChannels { get; set; }
        /// <summary>
        /// Both rates are stored exactly as given, with no range check here.
        /// </summary>
        public double EffectiveHz { get; set; }
        public double DuplicateShare { get; set; }
        public bool DerivativesAllowed { get; set; }
        public bool HasReference { get; set; }
        public double NextBrakeInS { get; set; }
        public int CueOnsetIndex { get; set; }
        public int CueStage { get; set; }
        public double LateralErrorM { get; set; }
        public int LapNumber { get; set; }
        public double LapTimeS { get; set; }
        public double NoseCheckMedianDeg { get; set; }
        /// <summary>
        /// This is a plain count; nothing in this class increments or resets it.
        /// </summary>
        public int AnalyzerFailures { get; set; }
        public double WallTimeMs { get; set; }
    }
}
