/*
 * Checks reported lap times against a measured one. A value agrees when positive and within the
 * larger of a fixed and a percentage tolerance. PickReportedMs returns the agreeing candidate
 * closest to the measurement, or -1 when none agrees.
 */
using System;

namespace SyvoNor.Core {
    public static class ReplaySalvage {
        /// <summary>
        /// For example, with settings of 50 ms and 0.1 %, a 90000 ms lap gets max(50, 90) = 90 ms.
        /// </summary>
        public static double ToleranceMs(double measuredMs, CoachSettings settings) => Math.Max(settings.ReplaySalvageToleranceMs, settings.ReplaySalvageTolerancePct / 100d * Math.Abs(measuredMs));
        public static bool Agrees(int reportedMs, double measuredMs, CoachSettings settings) => reportedMs > 0 && !double.IsNaN(measuredMs) && measuredMs > 0d && Math.Abs(reportedMs - measuredMs) <= ToleranceMs(measuredMs, settings);

        public static int PickReportedMs(int lastLapMs, int bestLapMs, int previousLastLapMs, int previousBestLapMs, double measuredMs, CoachSettings settings) {
            int best = -1;
            double bestDiff = double.MaxValue;
            Consider(lastLapMs);
            Consider(bestLapMs);
            Consider(previousLastLapMs);
            Consider(previousBestLapMs);
            return best;

            void Consider(int candidateMs) {
                if (!Agrees(candidateMs, measuredMs, settings)) return;
                double diff = Math.Abs(candidateMs - measuredMs);
                // A strict less-than keeps the earlier candidate on a tie.
                if (diff < bestDiff) { bestDiff = diff; best = candidateMs; }
            }
        }
    }
}
