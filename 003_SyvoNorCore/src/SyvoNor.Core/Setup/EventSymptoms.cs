/*
 * Groups lap events of one kind by the corner holding each event's start sample, counting them and
 * keeping the largest |Severity|. One observation per corner is then added, placed in the phase of
 * that corner's first event. Wheelspin skips corners that already hold a Wheelspin observation in
 * output. Lockups runs the front and rear masks separately, so an event flagged on both axles
 * counts under both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>
    /// Turns the wheelspin and lockup events of LapEventDetector into symptoms, one per corner
    /// and kind, with the worst slip as magnitude.  Events in excluded corners are dropped.
    /// </summary>
    internal static class EventSymptoms
    {
        public static void Wheelspin(DetectionInput d, SymptomSet output)
        {
            // A corner already reported by the exit-power detector keeps that observation.
            var reported = new HashSet<int>();
            // Only observations already in output are seen, so the call order against other
            // detectors decides which corners are skipped.
            foreach (SymptomObservation o in output.All)
                if (o.Symptom == SetupSymptom.Wheelspin) reported.Add(o.CornerId);
            Collect(d, output, LapEventKind.Wheelspin, WheelMask.All, SetupSymptom.Wheelspin, reported,
                "wheelspin", SetupPhase.Exit);
        }

        public static void Lockups(DetectionInput d, SymptomSet output)
        {
            var none = new HashSet<int>();
            Collect(d, output, LapEventKind.Lockup, WheelMask.Front, SetupSymptom.LockupFront, none,
                "front wheels locking", SetupPhase.Braking);
            Collect(d, output, LapEventKind.Lockup, WheelMask.Rear, SetupSymptom.LockupRear, none,
                "rear wheels locking", SetupPhase.Braking);
        }

        private static void Collect(DetectionInput d, SymptomSet output, LapEventKind kind, WheelMask wheels,
            SetupSymptom symptom, HashSet<int> skip, string what, SetupPhase outside)
        {
            if (d.Events == null) return;
            var count = new Dictionary<int, int>();
            var worst = new Dictionary<int, double>();
            var first = new Dictionary<int, int>();
            foreach (LapEvent e in d.Events)
            {
                // An event matches when it shares any wheel with the mask.
                if (e == null || e.Kind != kind || (e.Wheels & wheels) == WheelMask.None) continue;
                if (d.ExcludedAt(e.StartIndex)) continue;
                // Events outside any located corner group under -1; ids below 1 get no corner
                // label in the message.
                int id = d.CornerIdAt(e.StartIndex);
                if (skip.Contains(id)) continue;
                double slip = Math.Abs(e.Severity);
                if (!count.ContainsKey(id))
                {
                    count[id] = 0;
                    worst[id] = 0;
                    // The first event in array order fixes the sample used for the phase and the
                    // speed band.
                    first[id] = e.StartIndex;
                }
                count[id]++;
                worst[id] = Math.Max(worst[id], slip);
            }
            foreach (KeyValuePair<int, int> kv in count)
            {
                int i = first[kv.Key];
                CornerPhases corner = null;
                // The last corner with a matching id wins; none matches -1, so the band then comes
                // from the speed at the first event.
                foreach (CornerPhases c in d.Corners)
                    if (c.Corner.Id == kv.Key) corner = c;
                SetupPhase phase = PhaseAt(corner, d.Trace, i, outside);
                output.Add(new SymptomObservation(symptom, kv.Key, phase,
                    corner != null ? corner.Band : SymptomKinds.BandOfSpeed(d.Speed(i)),
                    1, 1, worst[kv.Key], double.NaN, SymptomKinds.TierCap(TelemetryTier.A, symptom),
                    string.Format(CultureInfo.InvariantCulture, "{0}{1}: {2} {3} time{4}, slip up to {5:0.00}",
                        kv.Key >= 1 ? SymptomKinds.CornerLabel(kv.Key) + " " : "",
                        BalanceDetector.PhaseName(phase), what, kv.Value,
                        kv.Value == 1 ? "" : "s", worst[kv.Key]),
                    TelemetryTier.A));
            }
        }

        // The corner phase owning the sample, else the phase the event kind belongs to.
        private static SetupPhase PhaseAt(CornerPhases corner, LapTrace t, int i, SetupPhase outside)
        {
            // Falls back to the kind's phase: Exit for wheelspin, Braking for lockups.
            if (corner == null) return outside;
            foreach (SetupPhase p in new[] { SetupPhase.Entry, SetupPhase.Mid, SetupPhase.Exit })
                if (corner.Owns(p, t, i)) return p;
            return outside;
        }
    }
}
