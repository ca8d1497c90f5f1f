using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SyvoNor.Core
{
    /// <summary>Lazy, read-only selectors for retained workout history. They never acquire clocks or rewrite saved records.</summary>
    public static class HistoryReview
    {
        /// <summary>
        /// An empty filter matches everything. The game filter must match exactly, ignoring case;
        /// the segment filter is a case-insensitive substring match.
        /// </summary>
        public static bool Matches(JournalLap lap, bool partial, string gameFilter = "", string segmentFilter = "") =>
            lap.PartialAttempt == partial
            && (string.IsNullOrEmpty(gameFilter) || string.Equals(lap.GameContext, gameFilter, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(segmentFilter) || lap.SegmentContextId.IndexOf(segmentFilter, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Returns a selected isolated comparison set without its unselected sibling perspective.</summary>
        public static JournalSession Population(JournalSession original, bool partial, string gameFilter = "", string segmentFilter = "")
        {
            var selected = new JournalSession();
            // Copies every readable and writable property, so any collection not reassigned below
            // stays shared with the original session. Laps, evidence, deliveries and annotations
            // are replaced with new filtered lists, so the original's lists are never modified.
            foreach (var p in typeof(JournalSession).GetProperties().Where(p => p.CanRead && p.CanWrite)) p.SetValue(selected, p.GetValue(original));
            selected.Laps = original.Laps.Where(l => Matches(l, partial, gameFilter, segmentFilter)).ToList();
            var ids = new HashSet<string>(selected.Laps.Select(l => l.LapId));
            var sourceIds = new HashSet<string>(selected.Laps.SelectMany(l => new[] { l.LapId, l.SourceLapId, l.SourceAttemptId }).Where(id => !string.IsNullOrEmpty(id)));
            // Evidence is kept only when its own lap is selected and every eligible sample points
            // into the selection, either by journal lap id or by a source id of a selected lap. A
            // single eligible sample from the other population drops the whole item. Ineligible
            // samples are ignored.
            selected.Evidence = original.Evidence.Where(e => ids.Contains(e.LapId) && e.Samples.All(s => !s.Eligible || ids.Contains(s.JournalLapId) || sourceIds.Contains(s.SourceLapId))).ToList();
            var evidenceIds = new HashSet<string>(selected.Evidence.Select(e => e.EvidenceId));
            selected.Focus = string.Empty; selected.FocusEvidenceId = string.Empty;
            selected.Deliveries = original.Deliveries.Where(d => evidenceIds.Contains(d.EvidenceId)).ToList();
            selected.Annotations = original.Annotations.Where(a => ids.Contains(a.LapId) || evidenceIds.Contains(a.EvidenceId)).ToList();
            return selected;
        }

        /// <summary>
        /// Oldest against newest selected session: the median of each one's counted population, when every
        /// session has the same car, track, physics, conditions and (for attempts) one validated segment.
        /// </summary>
        public static HistoryComparison Compare(JournalSession[] sessions, bool partial, string gameFilter = "", string segmentFilter = "")
        {
            var result = new HistoryComparison();
            // Null entries are dropped. Only the oldest and newest sessions are measured; the
            // sessions between them only take part in the identity checks.
            var ordered = (sessions ?? new JournalSession[0]).Where(s => s != null).OrderBy(s => s.StartedUtc).ToArray();
            if (ordered.Length < 2) { result.Exclusion = "select at least two sessions"; return result; }
            var first = ordered[0];
            if (ordered.Any(s => !s.IdentityKnown)) result.Exclusion = "a selected session has no known car and track";
            else if (ordered.Any(s => s.Track != first.Track || s.Car != first.Car)) result.Exclusion = "the sessions are for different cars or tracks";
            else if (ordered.Any(s => s.PhysicsEra != first.PhysicsEra)) result.Exclusion = "the sessions were driven under different physics versions";
            else if (ordered.Any(s => s.ConditionsTag != first.ConditionsTag)) result.Exclusion = "the sessions were driven under different conditions";
            if (result.Exclusion.Length > 0) return result;
            var ends = new[] { ordered[0], ordered[ordered.Length - 1] };
            var laps = ends.Select(s => s.Laps.Where(l => Matches(l, partial, gameFilter, segmentFilter)).ToArray()).ToArray();
            Func<JournalLap, bool> usable = l => l.Clean && (l.TimingClass == LapTimingClass.GameTime || l.TimingClass == LapTimingClass.PluginClock)
                && (!partial || l.SegmentContextId.Length > 0);
            var timed = laps.SelectMany(l => l).Where(usable).ToArray();
            if (partial && timed.Select(l => l.SegmentContextId).Distinct().Count() > 1) { result.Exclusion = "the attempts cover different segments"; return result; }
            // One clock for both sides; the game clock wins unless the plugin clock is the strict majority.
            var clock = timed.Count(l => l.TimingClass == LapTimingClass.GameTime) >= timed.Count(l => l.TimingClass == LapTimingClass.PluginClock)
                ? LapTimingClass.GameTime : LapTimingClass.PluginClock;
            // Laps timed on the other clock are left out of the medians, not converted.
            var counted = laps.Select(side => side.Where(l => usable(l) && l.TimingClass == clock).Select(l => (double)l.LapTimeMs).ToArray()).ToArray();
            result.Counted = counted[0].Length + counted[1].Length;
            // Counts filtered laps that were not counted, whether unusable or timed on the other
            // clock.
            result.Excluded = laps[0].Length + laps[1].Length - result.Counted;
            // Integer division: a MinPassesForTrend of 5 needs 2 counted laps on each side.
            int need = JournalSummary.MinPassesForTrend / 2;
            if (counted[0].Length < need || counted[1].Length < need)
            {
                result.Exclusion = "fewer than " + need.ToString(System.Globalization.CultureInfo.InvariantCulture) + " counted " + (partial ? "attempts" : "laps") + " in the " + (counted[0].Length < need ? "oldest" : "newest") + " session";
                return result;
            }
            result.BaselineMs = Median(counted[0]);
            result.CandidateMs = Median(counted[1]);
            result.ChangeMs = result.CandidateMs - result.BaselineMs;
            return result;
        }

        /// <summary>
        /// Sorts the array in place, which is harmless here because each side is a fresh array. An
        /// even count averages the middle pair, so {1, 2, 3, 4} gives 2.5.
        /// </summary>
        private static double Median(double[] values) { Array.Sort(values); int n = values.Length; return n % 2 == 1 ? values[n / 2] : (values[n / 2 - 1] + values[n / 2]) / 2.0; }
    }
}
