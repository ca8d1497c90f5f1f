/*
 * Carries brake technique results for display: headline values for the latest zone, its lap and
 * corner, text state and advice, and per-zone metrics for the lap and the reference.
 */
namespace SyvoNor.Core
{
    /// <summary>
    /// Observation-only snapshot of per-zone brake technique.
    /// </summary>
    public sealed class BrakeTechniqueStatus
    {
        public double TrailM { get; set; } = double.NaN;
        public double PeakPct { get; set; } = double.NaN;
        public double TimeToPeakS { get; set; } = double.NaN;
        public double ReleaseSmoothness { get; set; } = double.NaN;
        /// <summary>
        /// -1 until set, distinct from a measured zero.
        /// </summary>
        public int LockupEvents { get; set; } = -1;
        public int LapNumber { get; set; } = -1;
        public int LastCornerId { get; set; } = -1;
        public string State { get; set; } = "";
        public string LastAdvice { get; set; } = "";
        public BrakeTechniqueMetrics[] Zones { get; set; } = new BrakeTechniqueMetrics[0];
        public BrakeTechniqueMetrics[] ReferenceZones { get; set; } = new BrakeTechniqueMetrics[0];
    }
}
