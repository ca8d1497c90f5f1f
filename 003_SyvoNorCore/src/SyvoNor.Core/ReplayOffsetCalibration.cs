using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>
    /// Aligns a captured replay lap with the driver's own live lap of the same car and track.
    /// Matching their braking zones gives a constant distance-axis offset between the two traces,
    /// which is stored per car and used to shift reference points onto the live lap's axis.
    /// </summary>
    public static class ReplayOffsetCalibrator
    {
        /// <summary>
        /// These profile keys are what stored offsets are read back by. Renaming one leaves
        /// existing profiles reading as uncalibrated.
        /// </summary>
        public const string OffsetKey = "replay.offsetM";
        public const string SamplesKey = "replay.offsetSamples";
        public const string UtcKey = "replay.offsetUtc";

        /// <summary>Minimum matched zones before an offset is published.</summary>
        public const int MinZones = 4;
        /// <summary>Circular nearest-neighbour window when matching zones across laps.</summary>
        public const double ZoneMatchM = 60.0;

        /// <summary>
        /// Largest lap time gap, in ms, still counted as the same lap.
        /// </summary>
        public const double LapTimeMatchMs = 50.0;
        /// <summary>Same circuit, same way round: the median distance from one lap to the other's line.</summary>
        public const double MaxMedianLineDistanceM = 5.0;
        private const int LineSamples = 200;

        /// <summary>Same car, same lap time, same line?</summary>
        /// <returns>True when everything agrees.</returns>
        /// <param name="replayLap">The recorded replay lap, or null.</param>
        /// <param name="liveCar">The live lap's car.</param>
        /// <param name="liveLapMs">The live lap's time, in ms.</param>
        /// <param name="livePolyline">The live lap's centreline.</param>
        public static bool IsSameLap(ReferenceRecord replayLap, CarIdentity liveCar, int liveLapMs, TracePoint[] livePolyline)
        {
            // Projection needs at least one segment, so at least two points.
            if (replayLap == null || liveCar == null || livePolyline == null
             || livePolyline.Length < 2)
                return false;
            // Car keys must match exactly, ordinal and case-sensitive.
            if (replayLap.Car == null || !string.Equals(replayLap.Car.Key, liveCar.Key, StringComparison.Ordinal))
                return false;

            if (replayLap.LapTimeMs <= 0 || liveLapMs <= 0
             || Math.Abs(replayLap.LapTimeMs - liveLapMs) > LapTimeMatchMs)
                return false;

            TracePoint[] points = replayLap.Points;
            if (points == null || points.Length < 2) return false;

            // At most LineSamples points are checked, whatever the trace length.
            int step = Math.Min(LineSamples, points.Length);
            var distances = new double[step];

            for (int i = 0; i < step; i++)
            {
                // Spreads the samples evenly from the first point to the last. For example, 1000
                // points and 200 samples put sample 199 at 199*999/199 = 999. The long cast keeps
                // i*(Length-1) from overflowing int on long traces.
                TracePoint q = points[(int)((long)i * (points.Length - 1) / Math.Max(1, step - 1))];
                double distance;
                Project(livePolyline, q.X, q.Z, out distance);
                distances[i] = distance;
            }

            Array.Sort(distances);
            // Median line distance. With an even sample count this takes the upper of the two
            // middle values.
            return distances[step / 2] <= MaxMedianLineDistanceM;
        }

        /// <summary>
        /// The constant distance-axis shift aligning the two laps. offset = replay trace distance
        /// minus live trace distance. Each significant replay zone's entry is projected on the live
        /// polyline and matched to the nearest unused projection within <see cref="ZoneMatchM"/> of
        /// a live zone; the median difference is the offset (robust to a couple of corners disagreeing).
        /// </summary>
        /// <returns>True when enough zones matched.</returns>
        /// <param name="replayPoints">The replay lap's braking points.</param>
        /// <param name="livePoints">The live lap's braking points.</param>
        /// <param name="livePolyline">The live lap's centreline.</param>
        /// <param name="liveLapLength">The live lap's length, in metres.</param>
        /// <param name="offsetM">Reports the offset; NaN on failure.</param>
        /// <param name="zones">Reports the number of matched zones.</param>
        /// <param name="reason">Reports why no offset was found; null on success.</param>
        public static bool TryComputeOffset(BrakePoint[] replayPoints, BrakePoint[] livePoints, TracePoint[] livePolyline,
                                            double liveLapLength, out double offsetM, out int zones, out string reason)
        {
            offsetM = double.NaN;
            zones = 0;
            reason = null;

            if (replayPoints == null || livePoints == null || livePolyline == null
                || livePolyline.Length < 2 || liveLapLength <= 0.0)
            {
                reason = "The live lap has no line to calibrate against.";
                return false;
            }

            // Replay zone entries, projected onto the live trace axis (nearest-segment projection).
            List<double> projected = new List<double>();
            foreach (BrakePoint q in replayPoints)
            {
                // Only significant zones take part in matching. Minor brake taps are left out.
                if (!q.Significant) continue;
                double unused;
                projected.Add(Project(livePolyline, q.X, q.Z, out unused));
            }

            // Each replay projection can be taken by only one live zone. Matching is greedy in
            // live-zone order, so an earlier live zone can claim a projection that a later one was
            // nearer to.
            var taken = new bool[projected.Count];
            var differences = new List<double>();
            foreach (BrakePoint zone in livePoints)
            {
                if (!zone.Significant) continue;
                int best = -1;
                double bestDistance = double.MaxValue;
                for (int i = 0; i < projected.Count; i++)
                {
                    if (taken[i]) continue;
                    // Wrap compares zones across the start/finish line. With a 5000 m lap, a
                    // projection at 4990 against a zone at 10 gives 4980, which wraps to -20 and
                    // so falls inside the window.
                    double d = Math.Abs(Wrap(projected[i] - zone.S, liveLapLength));
                    if (d <= ZoneMatchM && d < bestDistance) { bestDistance = d; best = i; }
                }
                if (best < 0) continue;
                taken[best] = true;
                differences.Add(Wrap(projected[best] - zone.S, liveLapLength));
            }

            zones = differences.Count;
            if (zones < MinZones)
            {
                reason = "Only " + zones.ToString(Inv) + " braking zones matched the live lap; at least "
                       + MinZones.ToString(Inv) + " are needed.";
                return false;
            }
            differences.Sort();
            // Median of the differences, so one or two disagreeing corners do not move the result.
            // An even count averages the middle two, e.g. [-3, 1, 2, 40] gives 1.5.
            offsetM = zones % 2 == 1 ? differences[zones / 2]
                                     : (differences[zones / 2 - 1] + differences[zones / 2]) / 2.0;
            return true;
        }

        /// <summary>
        /// The points shifted onto the live lap's distance axis, with positions and speeds
        /// re-sampled from the reference line. Returns a copy and publishes nothing.
        /// </summary>
        /// <returns>The shifted copy; NaN/0 leaves the input unchanged.</returns>
        /// <param name="points">The reference's braking points.</param>
        /// <param name="polyline">The reference's centreline.</param>
        /// <param name="pointSpeedsMs">The speeds sampled along it, in m/s.</param>
        /// <param name="lapLength">The reference lap's length, in metres.</param>
        /// <param name="offsetM">The constant distance-axis shift: replay position minus
        /// live position.</param>
        public static BrakePoint[] ApplyOffset(BrakePoint[] points, TracePoint[] polyline, float[] pointSpeedsMs, double lapLength, double offsetM)
        {
            // A null input gives an empty array, never null.
            if (points == null) return new BrakePoint[0];
            // A NaN or zero offset, or no usable line, returns an unchanged copy, so callers can
            // always treat the result as their own array.
            if (double.IsNaN(offsetM) || offsetM == 0.0 || polyline == null || polyline.Length < 2
                || lapLength <= 0.0)
                return (BrakePoint[])points.Clone();

            var shifted = new BrakePoint[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                BrakePoint q = points[i];
                // Moves the point onto the live axis and folds it back into [0, lapLength). C# %
                // keeps the sign of the dividend, so negatives need the add. For example,
                // lapLength 5000, S 10 and offset 30 give -20, which becomes 4980.
                double s = q.S - offsetM;
                s %= lapLength;
                if (s < 0.0) s += lapLength;

                double x, z, speed;
                Interpolate(polyline, pointSpeedsMs, lapLength, s, out x, out z, out speed);
                shifted[i] = new BrakePoint(s, x, z,
                    double.IsNaN(speed) ? q.SpeedMs : speed, q.MinSpeedMs, q.ZoneDecelMs2,
                    q.PeakBrakePct, q.ReleaseS, q.Significant, q.CornerId);
            }
            // Wrapping can carry points across the start line, so the result is re-sorted by S.
            Array.Sort(shifted, (a, b) => a.S.CompareTo(b.S));
            return shifted;
        }

        /// <summary>Read the stored offset for a car (NaN when absent).</summary>
        /// <returns>The stored offset, in metres; NaN when there is none.</returns>
        /// <param name="profiles">The per-car profile store.</param>
        /// <param name="car">The identified car.</param>
        /// <param name="samples">Reports the stored zone-pair count; 0 when there is no stored offset.</param>
        public static double ReadOffset(ProfileStore profiles, CarIdentity car, out int samples)
        {
            samples = 0;
            if (profiles == null || car == null) return double.NaN;
            KeyValueFile kv = profiles.LoadCar(car);
            samples = kv.GetInt(SamplesKey, 0);
            // A missing offset reads as NaN, which Describe shows as uncalibrated.
            return kv.GetDouble(OffsetKey, double.NaN);
        }

        /// <summary>Stores the offset, its zone count and time in the car's profile.</summary>
        public static void WriteOffset(ProfileStore profiles, CarIdentity car, double offsetM, int samples, DateTime utc)
        {
            KeyValueFile kv = profiles.LoadCar(car);
            kv.Set(OffsetKey, offsetM);
            kv.Set(SamplesKey, samples);
            kv.SetUtc(UtcKey, utc);
            profiles.SaveCar(car, kv);
        }

        /// <summary>Removes the stored offset from the car's profile.</summary>
        public static void ClearOffset(ProfileStore profiles, CarIdentity car)
        {
            KeyValueFile kv = profiles.LoadCar(car);
            // The non-short-circuit | runs all three removals. The profile is saved only when at
            // least one key was present.
            if (kv.Remove(OffsetKey) | kv.Remove(SamplesKey) | kv.Remove(UtcKey))
                profiles.SaveCar(car, kv);
        }

        /// <summary>
        /// Invariant culture keeps the decimal point fixed whatever the system locale.
        /// </summary>
        public static string Describe(double offsetM, int samples)
        {
            if (double.IsNaN(offsetM)) return "uncalibrated";
            return offsetM.ToString("0.0", Inv) + " m from " + samples.ToString(Inv) + " zones";
        }

        /// <summary>
        /// Nearest point of the polyline to (x,z): returns its distance-from-start (s) measured
        /// along the line, and out the Euclidean distance to the point.
        /// </summary>
        /// <returns>Distance from start, along the line.</returns>
        /// <param name="line">The polyline to project onto.</param>
        /// <param name="x">The world X.</param>
        /// <param name="z">The world Z.</param>
        /// <param name="distance">Reports the Euclidean distance to the nearest polyline point.</param>
        private static double Project(TracePoint[] line, double x, double z, out double distance)
        {
            double best = double.MaxValue, bestS = 0.0;
            int n = line.Length;
            for (int i = 0; i < n; i++)
            {
                TracePoint pi = line[i], pj = line[(i + 1) % n];
                // The closing segment (last back to first) has no S difference to use, so its
                // Euclidean length is used instead. A point projected there gets last.S plus the
                // fraction of that length.
                double seg = (i + 1 < n) ? (pj.S - pi.S)
                                         : Math.Sqrt((pj.X - pi.X) * (pj.X - pi.X) + (pj.Z - pi.Z) * (pj.Z - pi.Z));
                double vx = pj.X - pi.X, vz = pj.Z - pi.Z;
                double len2 = vx * vx + vz * vz;
                // A zero-length segment projects onto its start point instead of dividing by zero.
                double t = len2 > 0.0 ? ((x - pi.X) * vx + (z - pi.Z) * vz) / len2 : 0.0;
                if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
                double px = pi.X + t * vx, pz = pi.Z + t * vz;
                double dx = x - px, dz = z - pz;
                // Squared distances are compared in the loop, and the square root is taken only
                // once at the end.
                double d = dx * dx + dz * dz;
                if (d < best) { best = d; bestS = pi.S + t * seg; }
            }
            distance = Math.Sqrt(best);
            return bestS;
        }

        /// <summary>World position (and speed) at a distance along the polyline.</summary>
        /// <param name="line">The polyline, sorted by its distance field.</param>
        /// <param name="speeds">The speeds parallel to it, in m/s.</param>
        /// <param name="lapLength">The lap's full length, in metres.</param>
        /// <param name="s">The distance coordinate, in metres from the start line.</param>
        /// <param name="x">Reports the interpolated world X.</param>
        /// <param name="z">Reports the interpolated world Z.</param>
        /// <param name="speed">Reports the interpolated speed, in m/s; NaN when no matching speeds were
        /// supplied.</param>
        private static void Interpolate(TracePoint[] line, float[] speeds, double lapLength, double s,
                                        out double x, out double z, out double speed)
        {
            int n = line.Length;
            // Speeds count only when they run parallel to the line. Otherwise speed is NaN and
            // ApplyOffset keeps the point's own speed.
            bool hasSpeed = speeds != null && speeds.Length == n;

            // Binary search for the bracketing segment [i, i+1] by S (S ascending by construction).
            int lo = 0, hi = n - 1;
            // A distance at or beyond the last sample is interpolated over the gap back to the
            // first sample. That gap spans lapLength minus the last S.
            if (s >= line[n - 1].S)
            {
                // Wraps past the last sample back to the first.
                TracePoint a = line[n - 1], b = line[0];
                double span = lapLength - a.S;
                double f = span > 0.0 ? (s - a.S) / span : 0.0;
                x = a.X + f * (b.X - a.X);
                z = a.Z + f * (b.Z - a.Z);
                speed = hasSpeed ? speeds[n - 1] + f * (speeds[0] - speeds[n - 1]) : double.NaN;
                return;
            }
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (line[mid].S <= s) lo = mid; else hi = mid;
            }
            TracePoint p0 = line[lo], p1 = line[hi];
            double d = p1.S - p0.S;
            double ff = d > 0.0 ? (s - p0.S) / d : 0.0;
            x = p0.X + ff * (p1.X - p0.X);
            z = p0.Z + ff * (p1.Z - p0.Z);
            speed = hasSpeed ? speeds[lo] + ff * (speeds[hi] - speeds[lo]) : double.NaN;
        }

        /// <summary>
        /// Folds a distance difference into [-lapLength/2, lapLength/2]. This holds only when the
        /// input is within one lap of that range.
        /// </summary>
        private static double Wrap(double d, double lapLength)
        {
            if (d > lapLength / 2.0) return d - lapLength;
            if (d < -lapLength / 2.0) return d + lapLength;
            return d;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
