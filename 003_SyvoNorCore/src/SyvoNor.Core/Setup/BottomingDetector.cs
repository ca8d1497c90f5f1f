using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>
    /// Shared bottoming logic for front and rear suspension. Each wheel's floor is
    /// pooled from its on-tarmac samples, and a hit is a sample on that floor close to
    /// an impact spike.
    /// </summary>
    /// <remarks>
    /// <para><b>Floor standard.</b> A wheel's floor is the <b>pooled minimum across
    /// its on-tarmac samples</b>, kept from lap to lap. An axle only counts as
    /// bottoming when that floor sits clearly below the wheel's typical height this lap.</para>
    /// </remarks>
    internal static class BottomingDetector
    {
        // A sample is "on the floor" within this of the pooled minimum.
        internal const double FloorToleranceM = 0.002;

        // Two hits within this distance are one compression, not two.
        internal const double MinSpacingM = 50.0;

        // Vertical load spike that marks an impact, m/s².
        internal const double HeaveSpikeMs2 = 5.0;
        /// <summary>
        /// Half-width of the window searched on each side of a floor sample.
        /// </summary>
        internal const double HeaveWindowSeconds = 0.1;

        // Require at least this much depth below the typical height before calling
        // an axle a bottomer.
        internal const double MinDepthM = 0.005;

        public static void Detect(DetectionInput d, SymptomSet output)
        {
            LapTrace t = d.Trace;

            // Pool each wheel's minimum height first.
            var hs = new[]
            {
                t.SuspHeightFL, t.SuspHeightFR, t.SuspHeightRL, t.SuspHeightRR
            };
            for (int w = 0; w < 4; w++)
            {
                // A missing height channel on any wheel ends detection with no output. Floors of
                // wheels already pooled in this loop stay updated.
                if (hs[w] == null) return; // no height channel on this trace
                for (int i = 0; i < t.Count; i++)
                {
                    if (!OnTarmac(t, i, w)) continue;
                    if (float.IsNaN(hs[w][i])) continue;
                    // A NaN floor means nothing is pooled yet, so the first valid sample seeds it.
                    // The pool carries across laps, so a floor can only move down.
                    if (double.IsNaN(d.Pools.SuspensionFloor[w])
                        || hs[w][i] < d.Pools.SuspensionFloor[w])
                    {
                        d.Pools.SuspensionFloor[w] = hs[w][i];
                    }
                }
            }

            // Only a wheel whose pooled floor sits clearly below its median height
            // this lap counts as deep.
            var deep = new bool[4];
            for (int w = 0; w < 4; w++)
            {
                var vals = new List<double>();
                for (int i = 0; i < t.Count; i++)
                {
                    if (!OnTarmac(t, i, w)) continue;
                    if (float.IsNaN(hs[w][i])) continue;
                    vals.Add(hs[w][i]);
                }
                double[] arr = vals.ToArray();
                double local = Signal.Median(arr, arr.Length);
                // strictly deeper than the typical hot height;
                // a pooled floor equal to the local median proves nothing.
                deep[w] = !double.IsNaN(local)
                           && d.Pools.SuspensionFloor[w] <= local - MinDepthM;
            }

            Axle(d, hs, deep, 0, 1, "front bottoming", output);
            Axle(d, hs, deep, 2, 3, "rear bottoming", output);
        }

        /// <summary>
        /// One axle: collects spaced hits on either wheel and reports them per corner.
        /// </summary>
        private static void Axle(DetectionInput d, float[][] heights, bool[] deep,
                                 int left, int right, string marker, SymptomSet output)
        {
            LapTrace t = d.Trace;
            var hits = new List<int>();
            double last = double.NegativeInfinity;
            for (int i = 0; i < t.Count; i++)
            {
                bool hit = (deep[left] && Hit(d, heights, left, i))
                        || (deep[right] && Hit(d, heights, right, i));
                if (!hit) continue;
                double own = t.OwnS[i];
                // Last moves on every hit, even one not added, so hits less than 50 m apart chain
                // into one compression. Hits at 100, 130, 170 and 230 m add only 100 and 230.
                if (own - last >= MinSpacingM) hits.Add(i);
                last = own;
            }
            // Fewer than two spaced hits on this axle reports nothing.
            if (hits.Count < 2) return;

            // Count per corner and keep each corner's own speed for a band.
            var counts = new Dictionary<int, int>();
            var speeds = new Dictionary<int, double>();
            foreach (int i in hits)
            {
                // Exclusion comes after spacing and the two-hit check, so a reported corner can
                // hold a single hit.
                if (d.ExcludedAt(i)) continue;
                int c = d.CornerIdAt(i);
                counts.TryGetValue(c, out int n);
                counts[c] = n + 1;
                // Only the first hit in each corner sets that corner's speed band.
                if (!speeds.ContainsKey(c)) speeds[c] = d.Speed(i);
            }

            foreach (var entry in counts)
            {
                int corner = entry.Key;
                output.Add(new SymptomObservation(
                    SetupSymptom.Bottoming,
                    corner,
                    SetupPhase.Any,
                    SymptomKinds.BandOfSpeed(speeds[corner]),
                    1,
                    1,
                    entry.Value,
                    double.NaN,
                    SymptomKinds.TierCap(TelemetryTier.A, SetupSymptom.Bottoming),
                    string.Format(CultureInfo.InvariantCulture,
                        "{0}{1}: suspension on its floor at {2} places this lap",
                        corner >= 1 ? SymptomKinds.CornerLabel(corner) + " " : "",
                        marker, entry.Value),
                    TelemetryTier.A));
            }
        }

        /// <summary>
        /// A touch on the floor with no impact nearby is treated as a sampling artefact.
        /// </summary>
        private static bool Hit(DetectionInput d, float[][] heights, int wheel, int i)
        {
            LapTrace t = d.Trace;
            double floor = d.Pools.SuspensionFloor[wheel];
            if (double.IsNaN(floor) || float.IsNaN(heights[wheel][i])
                || heights[wheel][i] > floor + FloorToleranceM
                || !OnTarmac(t, i, wheel))
            {
                return false;
            }
            // With no heave channel, every floor touch counts as a hit.
            if (t.HeaveMs2 == null) return true; // no impact channel
            int w = d.Samples(HeaveWindowSeconds);
            // The window spans w samples either side of i, clamped to the trace.
            int lo = Math.Max(0, i - w), hi = Math.Min(t.Count - 1, i + w);
            for (int j = lo; j <= hi; j++)
            {
                if (Math.Abs(t.HeaveMs2[j]) > HeaveSpikeMs2) return true;
            }
            return false;
        }

        private static bool OnTarmac(LapTrace t, int i, int wheel)
        {
            if (t.Surfaces == null) return true;
            SurfaceType s = LapTrace.SurfaceOf(t.Surfaces[i], wheel);
            // An unknown surface counts as tarmac, and with no surface channel every sample does.
            return s == SurfaceType.Tarmac || s == SurfaceType.Unknown;
        }
    }
}
