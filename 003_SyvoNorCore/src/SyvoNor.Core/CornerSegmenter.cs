/*
 * Splits one lap loop into corners from the curvature of its resampled reference trace. The walk
 * starts at the straightest sample and opens and closes runs with an enter/stay curvature
 * hysteresis. Neighbouring runs that turn the same way are joined unless a brake point lies
 * between them, and runs that turn too little are dropped. Each surviving run becomes a Corner
 * with direction, apex, radius, turn class and apex speed. The corners are then put in apex order
 * and numbered from 1.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// Cuts a lap's loop into corners from the trace heading change: curvature hysteresis
    /// (enter/stay), same-direction runs joined across short gaps unless a brake point lies
    /// between them, then the turn thresholds (corner, kink). Ids run 1..n in apex order;
    /// <see cref="CornerClassifier"/> types and attributes brake points afterwards.
    /// </summary>
    public static class CornerSegmenter
    {
        /// <summary>
        /// Resample spacing in metres; curvature is measured over a chord of ChordM metres of the
        /// resampled trace.
        /// </summary>
        const double SpacingM = 5.0;
        const double ChordM = 15.0;

        public static CornerMap Segment(AlignedLap lap, BrakePoint[] brakePoints, TrackKey track, CoachSettings s)
        {
            var geometry = lap == null ? null : lap.Reference;
            // A missing geometry, fewer than two points, or a lap length that is not positive (NaN
            // included) yields an empty map. Its length is NaN only when there is no geometry.
            if (geometry == null || geometry.Points == null || geometry.Points.Length < 2 || !(geometry.LapLength > 0))
                return new CornerMap(track, new Corner[0], geometry == null ? double.NaN : geometry.LapLength, 0, DateTime.UtcNow);
            double L = geometry.LapLength;
            double[] xs, zs;
            double step;
            CornerGeometry.Resample(geometry, SpacingM, out xs, out zs, out step);
            double[] k = CornerGeometry.Curvature(xs, zs, step, ChordM);
            int n = k.Length;

            // Start the walk at the straightest sample so no run straddles it.
            int origin = 0;
            // The strict comparison keeps the first of equally straight samples.
            for (int j = 1; j < n; j++) if (Math.Abs(k[j]) < Math.Abs(k[origin])) origin = j;

            var runs = new List<Run>();
            Run open = null;
            // The number of quiet samples that ends a run, rounded and at least 1. For example, a
            // 20 m end gap at a 5 m step is 4 samples.
            int quiet = 0, endGap = Math.Max(1, (int)Math.Round(s.CornerEndGapM / step));
            for (int m = 0; m < n; m++)
            {
                int j = (origin + m) % n;
                double a = Math.Abs(k[j]);
                int sign = Math.Sign(k[j]);
                // A sample below the stay threshold, or curving the other way, counts as quiet.
                // The run closes after endGap quiet samples, or at once when the opposite
                // curvature already reaches the enter threshold.
                if (open != null && (a < s.CornerStayCurvature || sign != open.Sign))
                {
                    quiet++;
                    if (sign != open.Sign && a >= s.CornerEnterCurvature || quiet >= endGap) { runs.Add(open); open = null; }
                }
                // Runs straight after a close in the same sample, so a direct left-right flick
                // starts its second run without a gap.
                if (open == null && a >= s.CornerEnterCurvature) { open = new Run { Sign = sign, First = m }; quiet = 0; }
                // Only samples still above the stay threshold in the run's direction move Last, so
                // trailing quiet samples never lengthen a run.
                if (open != null && a >= s.CornerStayCurvature && sign == open.Sign) { open.Last = m; quiet = 0; }
            }
            // A run still open when the walk ends is kept as it stands.
            if (open != null) runs.Add(open);

            // Join same-direction successors within the merge gap, unless a brake application splits them.
            var cues = CornerClassifier.CueIndices(brakePoints);
            var merged = new List<Run>();
            foreach (var r in runs)
            {
                var prev = merged.Count > 0 ? merged[merged.Count - 1] : null;
                // First and Last are walk positions counted from origin, so their difference times
                // the step is the gap in metres. A brake point between the runs keeps them apart
                // even when the gap is short.
                if (prev != null && prev.Sign == r.Sign && (r.First - prev.Last) * step <= s.CornerMergeGapM
                    && !BrakeBetween(brakePoints, cues, S(prev.Last, origin, n, step, L), S(r.First, origin, n, step, L), L))
                    prev.Last = r.Last;
                else merged.Add(r);
            }

            var corners = new List<Corner>();
            foreach (var r in merged)
            {
                // Turn integrates signed curvature over distance in radians, and the apex is the
                // sample of largest absolute curvature. For example, 0.01 1/m over 20 samples of 5
                // m gives 1 rad, about 57.3 degrees.
                double turn = 0, peak = 0;
                int apex = r.First;
                for (int m = r.First; m <= r.Last; m++)
                {
                    double v = k[(origin + m) % n];
                    turn += v * step;
                    if (Math.Abs(v) > peak) { peak = Math.Abs(v); apex = m; }
                }
                double turnDeg = Math.Abs(turn) * 180.0 / Math.PI;
                // Runs turning less than the kink minimum are dropped. Runs between it and
                // CornerMinTurnDeg become kinks; the rest stay Unknown for CornerClassifier to
                // type.
                if (turnDeg < s.CornerKinkMinDeg) continue;
                double apexS = S(apex, origin, n, step, L);
                double apexSpeed = SpeedAt(lap, apexS);
                int ai = (origin + apex) % n;
                // A positive turn is a right-hander. The radius is 1/peak, or infinity when the
                // peak is zero. The segment starts SegmentLeadM before the run's first sample,
                // wrapped into the loop.
                corners.Add(new Corner(0, turn > 0 ? CornerDirection.Right : CornerDirection.Left,
                    S(r.First, origin, n, step, L), apexS, S(r.Last, origin, n, step, L), xs[ai], zs[ai], Math.Abs(turn),
                    peak > 0 ? 1.0 / peak : double.PositiveInfinity,
                    turnDeg < s.CornerMinTurnDeg ? CornerType.Kink : CornerType.Unknown, Corner.ClassOf(apexSpeed), apexSpeed,
                    -1, CornerGeometry.Wrap(S(r.First, origin, n, step, L) - CornerClassifier.SegmentLeadM, L), -1, false));
            }
            var ordered = CornerClassifier.ApexOrder(corners);
            // Ids are assigned only after apex ordering, so ids follow the loop and not the order
            // the walk found the runs in.
            for (int i = 0; i < ordered.Length; i++) ordered[i] = ordered[i].With(id: i + 1);
            return new CornerMap(track, ordered, L, 0, DateTime.UtcNow);
        }

        /// <summary>
        /// Converts a walk position back to loop distance: the sample index (origin + m) mod n
        /// times the step, wrapped to the lap length.
        /// </summary>
        static double S(int m, int origin, int n, double step, double L) => CornerGeometry.Wrap((origin + m) % n * step, L);

        /// <summary>
        /// True when any cue brake point lies forward of from within the forward gap to to, both
        /// ends included. Distances are measured forward so the lap line inside the gap is handled.
        /// </summary>
        static bool BrakeBetween(BrakePoint[] points, List<int> cues, double from, double to, double L)
        {
            double gap = CornerGeometry.Forward(from, to, L);
            foreach (int i in cues)
                if (CornerGeometry.Forward(from, points[i].S, L) <= gap) return true;
            return false;
        }

        // Reference speed at a loop distance: the aligned sample nearest at or after it.
        static double SpeedAt(AlignedLap lap, double s)
        {
            var speed = lap.Trace == null ? null : lap.Trace.SpeedMs;
            // Without speeds or reference distances there is no speed, and the returned NaN then
            // goes to Corner.ClassOf.
            if (speed == null || lap.RefS == null || lap.RefS.Length == 0) return double.NaN;
            // The index is clamped so a distance past the last aligned sample reads the last
            // speed.
            int i = Math.Min(lap.IndexAtRefS(s), lap.RefS.Length - 1);
            return speed[i];
        }

        /// <summary>
        /// Sign is the curvature sign. First and Last are walk positions relative to origin, not
        /// raw sample indices.
        /// </summary>
        sealed class Run
        {
            public int Sign, First, Last;
        }
    }
}
