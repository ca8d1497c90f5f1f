using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SyvoNor.Core
{
    /// <summary>Lazy, read-only selectors for retained workout history. They never acquire clocks or rewrite saved records.</summary>
    public static class HistoryReview
    {
        public static bool Matches(JournalLap lap, bool partial, string gameFilter = "", string segmentFilter = "") =>
            lap.PartialAttempt == partial
            && (string.IsNullOrEmpty(gameFilter) || string.Equals(lap.GameContext, gameFilter, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(segmentFilter) || lap.SegmentContextId.IndexOf(segmentFilter, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Returns a selected isolated comparison set without its unselected sibling perspective.</summary>
        public static JournalSession Population(JournalSession original, bool partial, string gameFilter = "", string segmentFilter = "")
        {
            var selected = new JournalSession();
            foreach (var p in typeof(JournalSession).GetProperties().Where(p => p.CanRead && p.CanWrite)) p.SetValue(selected, p.GetValue(original));
            selected.Laps = original.Laps.Where(l => Matches(l, partial, gameFilter, segmentFilter)).ToList();
            var ids = new HashSet<string>(selected.Laps.Select(l => l.LapId));
            var sourceIds = new HashSet<string>(selected.Laps.SelectMany(l => new[] { l.LapId, l.SourceLapId, l.SourceAttemptId }).Where(id => !string.IsNullOrEmpty(id)));
            selected.Evidence = original.Evidence.Where(e => ids.Contains(e.LapId) && e.Samples.All(s => !s.Eligible || ids.Contains(s.JournalLapId) || sourceIds.Contains(s.SourceLapId))).ToList();
            var evidenceIds = new HashSet<string>(selected.Evidence.Select(e => e.EvidenceId));
            selected.Focus = string.Empty; selected.FocusEvidenceId = string.Empty;
            selected.Deliveries = original.Deliveries.Where(d => evidenceIds.Contains(d.EvidenceId)).ToList();
            selected.Annotations = original.Annotations.Where(a => ids.Contains(a.LapId) || evidenceIds.Contains(a.EvidenceId)).ToList();
            return selected;
        }

        private static double Median(double[] values) { Array.Sort(values); int n = values.Length; return n % 2 == 1 ? values[n / 2] : (values[n / 2 - 1] + values[n / 2]) / 2.0; }
    }
}
