using System;
using System.Linq;

namespace SyvoNor.Core
{
    // Decides, per corner unit, whether a lap's pass through it is usable evidence.
    public static class CornerPassEvaluator
    {
        public const double GuardBeforeM = 100.0;   // far enough to see the braking leading in

        // How much faster than the base lap a practice opening may be before it is rejected.
        public const double EntrySpeedMarginMs = 3.0 / 3.6;  // 3 km/h

        const double EndToleranceM = 5.0;
        const LapFlags RequiredFlags = LapFlags.DrivenOnTrack | LapFlags.NoPause | LapFlags.NoReset;

        public static bool LapEligible(LapRecord lap)
        {
            // Fewer than two trace samples, any missing required flag, or the Replay flag makes a
            // lap ineligible.
            return lap != null
                && lap.Trace != null
                && lap.Trace.Count >= 2
                && (lap.Flags & RequiredFlags) == RequiredFlags
                && (lap.Flags & LapFlags.Replay) == 0;
        }

        public static CornerPass[] Evaluate(CornerUnit[] units, CornerMetrics[] metrics,
            AlignedLap aligned, LapEvent[] events, bool cleanLap, AlignedLap baseAligned,
            CoachSettings settings)
        {
            if (units == null) throw new ArgumentNullException("units");
            if (settings == null) throw new ArgumentNullException("settings");

            CornerPass[] passes = new CornerPass[units.Length];
            for (int u = 0; u < units.Length; u++)
            {
                CornerUnit unit = units[u];
                CornerPass pass = new CornerPass { UnitIndex = u };
                passes[u] = pass;

                // Without metrics or an aligned lap, every unit is invalid with the same reason.
                if (metrics == null || aligned == null) { pass.Reason = "no data"; continue; }

                double total = 0;
                bool ok = true;
                foreach (int idx in unit.CornerIndices)
                {
                    // One unusable corner invalidates the whole unit; the negated test below also
                    // rejects a NaN total.
                    if (idx >= metrics.Length || !metrics[idx].Valid
                        || !CornerGeometry.IsFinite(metrics[idx].SegmentTimeS)) { ok = false; break; }
                    total += metrics[idx].SegmentTimeS;
                }
                if (!ok || !(total > 0)) { pass.Reason = "corner not valid"; continue; }

                pass.TimeS = total;
                // Entry speed is recorded even when a later check rejects the pass.
                pass.EntrySpeedMs = SpeedAt(aligned, unit.StartS);

                // A rejected opening is the same reason whether the lap is clean or unclean.
                string opening = OpeningReason(aligned, unit.StartS,
                    baseAligned == null ? double.NaN : SpeedAt(baseAligned, unit.StartS));
                // Without a base lap the base speed is NaN, and OpeningReason then accepts any
                // opening that has speed data.
                if (opening.Length > 0) { pass.Reason = opening; continue; }

                // An unclean lap is admissible only with the opt-in setting, and then only if
                // the unit window itself is uncompromised.
                if (!cleanLap)
                {
                    if (!settings.CornerBestsFromUncleanLaps) { pass.Reason = "lap not clean"; continue; }
                    double guard = GuardLength(unit.StartS, aligned.LapLength);
                    if (OffTrackIn(aligned, events, unit.StartS - guard, guard)) { pass.Reason = "off track before the unit"; continue; }
                    // The width window covers the guard and the whole unit.
                    if (WideIn(aligned, unit.StartS - guard, guard + unit.LengthM, settings.CleanLapMaxLateralM)) { pass.Reason = "off the line"; continue; }

                    double baseSpeed = baseAligned == null ? double.NaN : SpeedAt(baseAligned, unit.StartS);
                    if (!CornerGeometry.IsFinite(baseSpeed) || !CornerGeometry.IsFinite(pass.EntrySpeedMs))
                    { pass.Reason = "entry speed unknown"; continue; }
                    // An approach clearly faster than the base lap's is not comparable evidence.
                    if (pass.EntrySpeedMs > baseSpeed + EntrySpeedMarginMs)
                    { pass.Reason = "entry speed above the base lap"; continue; }
                }

                pass.Valid = true;
            }
            return passes;
        }

        // Length of the entry guard before a unit, never reaching back past the lap start.
        internal static double GuardLength(double startS, double lapLength)
        {
            double s = CornerGeometry.Wrap(startS, lapLength);
            // Example: a unit at 60 m gets a 60 m guard, and one at 350 m gets the full 100 m.
            return Math.Min(GuardBeforeM, s);
        }

        internal static string OpeningReason(AlignedLap aligned, double startS, double baseSpeed)
        {
            float[] speeds = aligned == null || aligned.Trace == null ? null : aligned.Trace.SpeedMs;
            if (speeds == null || speeds.Length == 0 || aligned.RefS == null || aligned.RefS.Length == 0)
                return "opening speed unavailable";

            const double MaterialLiftRatio = 0.8;     // share of the base speed below which a lap starts slow
            // An empty string means the opening is acceptable. The checks below apply only when
            // the base speed is above 15 m/s and the first sample is under 80% of it; a 40 m/s
            // base gives a 32 m/s threshold. A NaN base speed never triggers them.
            if (!(baseSpeed > 15.0) || speeds[0] >= baseSpeed * MaterialLiftRatio) return "";

            double guardStart = startS - GuardBeforeM;
            // A slow start needs the ordinary approach to be covered by this lap.
            if (guardStart < aligned.RefS[0])
                return "low-speed opening has insufficient approach coverage";

            // The loop stops at the first sample at or past startS, so it relies on RefS rising
            // along the trace; speeds and RefS share indices.
            bool coveredApproach = false;
            for (int i = 0; i < aligned.RefS.Length && aligned.RefS[i] < startS; i++)
            {
                if (aligned.RefS[i] < guardStart) continue;
                coveredApproach = true;
                if (speeds[i] >= baseSpeed * MaterialLiftRatio) continue;
                // A single approach sample under the threshold rejects the pass.
                return "pit/rolling-start transition in opening approach";
            }
            return coveredApproach ? "" : "opening approach not covered";
        }

        // Driven off the racing line over the gated part of the unit.
        internal static bool WideIn(AlignedLap aligned, double fromS, double lengthM, double maxLateralM)
        {
            if (aligned == null || aligned.RefS == null || aligned.LateralErrorM == null) return false;

            double lap = aligned.LapLength;
            double start = CornerGeometry.Wrap(fromS, lap);
            // A window at least a lap long checks every sample.
            bool wholeLap = lengthM >= lap;
            for (int i = 0; i < aligned.RefS.Length; i++)
            {
                double forward = CornerGeometry.Forward(start, aligned.RefS[i], lap);
                if (!wholeLap && forward >= lengthM) continue;
                // The negated test also counts a NaN lateral error as wide.
                if (!(aligned.LateralErrorM[i] <= maxLateralM)) return true;
            }
            return false;
        }

        // Any off-track episode that touches or covers the gated window compromises it.
        //
        // `aligned` must be one whose index space `events` refer to.
        internal static bool OffTrackIn(AlignedLap aligned, LapEvent[] events, double fromS, double lengthM)
        {
            // With no events or a non-positive length, the window is never compromised.
            if (events == null || aligned == null || aligned.RefS == null || aligned.RefS.Length == 0 || !(lengthM > 0)) return false;

            double lap = aligned.LapLength;
            double start = CornerGeometry.Wrap(fromS, lap);
            int last = aligned.RefS.Length - 1;

            foreach (LapEvent e in events)
            {
                if (e == null || e.Kind != LapEventKind.OffTrack) continue;

                // Event indices are clamped into the aligned samples.
                double s0 = aligned.RefS[Math.Min(e.StartIndex, last)];
                double s1 = aligned.RefS[Math.Min(e.EndIndex, last)];

                // Either end of the episode inside the window's usable length means the window
                // itself was compromised.
                if (CornerGeometry.Forward(start, s0, lap) < lengthM) return true;
                if (CornerGeometry.Forward(start, s1, lap) < lengthM) return true;

                // And an episode covering the window's start without ending in it leaves nothing
                // running on track there.
                if (CornerGeometry.Forward(s0, start, lap) <= CornerGeometry.Forward(s0, s1, lap)) return true;
            }
            return false;
        }

        internal static double SpeedAt(AlignedLap lap, double s)
        {
            float[] speeds = lap.Trace == null ? null : lap.Trace.SpeedMs;
            if (speeds == null || lap.RefS == null || lap.RefS.Length == 0) return double.NaN;
            s = CornerGeometry.Wrap(s, lap.LapLength);
            double v = lap.ValueAtRefS(speeds, s);
            if (!double.IsNaN(v)) return v;
            // The opening window of a unit can end a few metres past the line. Extrapolating
            // across the whole lap would sample the far side and call that the opening speed.
            const double maxOvertravelM = 5.0;
            // Within 5 m beyond either end, that end sample's speed is used; farther out the speed
            // is unknown.
            int last = lap.RefS.Length - 1;
            if (s > lap.RefS[last] && s - lap.RefS[last] <= maxOvertravelM) return speeds[last];
            if (s < lap.RefS[0] && lap.RefS[0] - s <= maxOvertravelM) return speeds[0];
            return double.NaN;
        }
    }
}
