/*
 * Turns recorded per-lap adaptive-braking evidence into one replay case per context and unit, then
 * renders the cases as a Markdown report. Classify walks every lap in order. It tallies valid and
 * excluded attempts and keeps the last supporting or reverting decision, together with the index
 * of the lap it came in. A second pass over the cases formats the exclusion reasons and measures
 * held-out gain only from laps after that decision. Markdown calls Classify and groups the cases
 * under Supported, Rejected and Reverted headings, using small formatters that print NaN as "?" or
 * as nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SyvoNor.Core
{
    // One replay case, as a pure function of recorded evidence. Held-out gain is
    // computed at report time from the laps after the decision; it never feeds
    // back into the decision.
    public sealed class AdaptiveReplayCase
    {
        public int UnitId { get; set; } = -1;
        public string UnitLabel { get; set; } = "";
        public string ContextId { get; set; } = "";
        /// <summary>
        /// Rejected is the default: a case keeps it unless a supporting or reverting decision for
        /// its key arrives.
        /// </summary>
        public string Outcome { get; set; } = Rejected;      // Supported | Rejected | Reverted
        public AdaptiveDecision Decision { get; set; }
        public int ValidPasses { get; set; }
        public int ExcludedPasses { get; set; }
        public string ExcludedReasons { get; set; } = "";
        public int HeldOutBaseline { get; set; }
        public int HeldOutCandidate { get; set; }
        /// <summary>
        /// Stays NaN until held-out passes exist on both sides of the onset boundary; a positive
        /// value means the candidate side was faster.
        /// </summary>
        public double HeldOutGainS { get; set; } = double.NaN;
        public string Detail { get; set; } = "";

        public const string Supported = "Supported";
        public const string Rejected = "Rejected";
        public const string Reverted = "Reverted";
    }

    public static class AdaptiveReplayReport
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // One case per (context, unit) seen in any attempt, in first-seen order.
        public static AdaptiveReplayCase[] Classify(IList<AdaptiveLapEvidence> laps)
        {
            if (laps == null) throw new ArgumentNullException(nameof(laps));
            var order = new List<AdaptiveReplayCase>();
            var byKey = new Dictionary<string, AdaptiveReplayCase>(StringComparer.Ordinal);
            // Holds the lap index of the decision each case keeps, so held-out passes start at the
            // lap after it.
            var decisionLap = new Dictionary<string, int>(StringComparer.Ordinal);
            // Counts exclusion reasons per key, sorted ordinally so the report lists them in a
            // fixed order.
            var passExclusions = new Dictionary<string, SortedDictionary<string, int>>(StringComparer.Ordinal);

            for (int i = 0; i < laps.Count; i++)
            {
                var lap = laps[i];
                if (lap == null) continue;
                foreach (var attempt in lap.Attempts ?? new UnitAttempt[0])
                {
                    // The key joins context and unit with a slash, formatted invariantly; the same
                    // text is rebuilt wherever a case is looked up.
                    string key = attempt.ContextId + "/" + attempt.UnitId.ToString(Inv);
                    AdaptiveReplayCase replayCase;
                    if (!byKey.TryGetValue(key, out replayCase))
                    {
                        replayCase = new AdaptiveReplayCase
                        {
                            UnitId = attempt.UnitId,
                            UnitLabel = attempt.UnitLabel,
                            ContextId = attempt.ContextId
                        };
                        byKey.Add(key, replayCase);
                        order.Add(replayCase);
                        passExclusions.Add(key, new SortedDictionary<string, int>(StringComparer.Ordinal));
                    }
                    if (attempt.Valid) replayCase.ValidPasses++;
                    else
                    {
                        replayCase.ExcludedPasses++;
                        string reason = attempt.Exclusion.ToString();
                        var counts = passExclusions[key];
                        int existing;
                        counts[reason] = counts.TryGetValue(reason, out existing) ? existing + 1 : 1;
                    }
                }
                foreach (var decision in lap.Decisions ?? new AdaptiveDecision[0])
                {
                    // A decision gets no case if it names no unit, or if its unit was not
                    // attempted in any lap up to and including this one.
                    if (decision.UnitId < 0) continue;
                    AdaptiveReplayCase replayCase;
                    if (!byKey.TryGetValue(decision.ContextId + "/" + decision.UnitId.ToString(Inv), out replayCase)) continue;
                    // Observation, test start and retention count as support, and Reverted marks a
                    // revert; every other kind leaves the case untouched. A later qualifying
                    // decision overwrites an earlier one, so a revert after a retention ends as
                    // Reverted.
                    bool opened = decision.Kind == AdaptiveDecisionKind.CandidateObserved
                                  || decision.Kind == AdaptiveDecisionKind.TestStarted
                                  || decision.Kind == AdaptiveDecisionKind.Retained;
                    if (!opened && decision.Kind != AdaptiveDecisionKind.Reverted) continue;
                    replayCase.Outcome = opened ? AdaptiveReplayCase.Supported : AdaptiveReplayCase.Reverted;
                    replayCase.Decision = decision;
                    decisionLap[decision.ContextId + "/" + decision.UnitId.ToString(Inv)] = i;
                }
            }

            foreach (var replayCase in order)
            {
                string key = replayCase.ContextId + "/" + replayCase.UnitId.ToString(Inv);
                var reasons = new List<string>();
                // The enum name becomes the reason text; e.g. two OffLine attempts and one
                // Incident attempt give "Incident x1, OffLine x2".
                foreach (var pair in passExclusions[key]) reasons.Add(pair.Key + " x" + pair.Value.ToString(Inv));
                replayCase.ExcludedReasons = string.Join(", ", reasons);

                // With no qualifying decision, the Outcome stays Rejected.
                if (replayCase.Decision == null)
                {
                    replayCase.Detail = "No repeatable whole-unit gain in " + replayCase.ValidPasses.ToString(Inv)
                                       + " comparable passes; the existing cue stays.";
                    continue;
                }
                replayCase.Detail = replayCase.Decision.Explanation;

                // Held-out measurement: the valid passes after the decision lap, split
                // at the midpoint between the baseline and candidate onsets.
                var evidence = replayCase.Decision.Evidence;
                // Only supported cases with both onsets known get a held-out measurement; reverted
                // cases keep their decision but get no gain.
                if (replayCase.Outcome != AdaptiveReplayCase.Supported || evidence == null
                    || double.IsNaN(evidence.BaselineOnsetM) || double.IsNaN(evidence.CandidateOnsetM)) continue;
                // Example: baseline onset 20 m and candidate 14 m from the unit start give a
                // boundary of 17 m and moveIn true, so a later pass braking at 15 m counts as
                // candidate and one at 19 m as baseline. When moveIn is false the sides swap, and
                // a pass exactly on the boundary then counts as candidate.
                double boundary = (evidence.BaselineOnsetM + evidence.CandidateOnsetM) / 2.0;
                bool moveIn = evidence.CandidateOnsetM < evidence.BaselineOnsetM;
                var baseline = new List<UnitAttempt>();
                var candidate = new List<UnitAttempt>();
                // Starts one lap after the decision's lap, so that lap and every earlier lap are
                // left out.
                for (int i = decisionLap[key] + 1; i < laps.Count; i++)
                {
                    if (laps[i] == null) continue;
                    foreach (var attempt in laps[i].Attempts ?? new UnitAttempt[0])
                    {
                        if (!attempt.Valid || attempt.UnitId != replayCase.UnitId || attempt.ContextId != replayCase.ContextId) continue;
                        bool sameSide = (attempt.OnsetFromStartM < boundary) == moveIn;
                        (sameSide ? candidate : baseline).Add(attempt);
                    }
                }
                replayCase.HeldOutBaseline = baseline.Count;
                replayCase.HeldOutCandidate = candidate.Count;
                // Gain is the baseline median minus the candidate median unit time; e.g. 12.40 s −
                // 12.25 s = +0.150 s, meaning the candidate side was quicker.
                if (baseline.Count > 0 && candidate.Count > 0)
                {
                    replayCase.HeldOutGainS = AdaptiveBrakingLearner.Median(baseline, x => x.UnitTimeS)
                                              - AdaptiveBrakingLearner.Median(candidate, x => x.UnitTimeS);
                }
            }
            return order.ToArray();
        }

        public static string Markdown(string title, IList<AdaptiveLapEvidence> laps)
        {
            // Classify throws on a null list before laps.Count is read.
            var cases = Classify(laps);
            var text = new StringBuilder();
            text.Append("## ").Append(title).Append("\n\n");
            // The count includes null entries, which Classify skips.
            text.Append(laps.Count.ToString(Inv))
                .Append(" laps with adaptive-braking evidence. Times are median unit times (unit start to the next unit's start). ")
                .Append("A supported case is an association in comparable passes, not proof that brake timing caused it.\n\n");
            // Sections come in this fixed order, and each lists its cases in Classify's first-seen
            // order.
            foreach (string outcome in new[] { AdaptiveReplayCase.Supported, AdaptiveReplayCase.Rejected, AdaptiveReplayCase.Reverted })
            {
                text.Append("### ").Append(outcome).Append("\n\n");
                bool any = false;
                foreach (var replayCase in cases)
                {
                    if (replayCase.Outcome != outcome) continue;
                    // The table header is written once, before the section's first case; a section
                    // with no cases prints "None." instead.
                    if (!any) text.Append("| Unit | Context | Passes (valid / excluded) | Decision | Evidence | Held-out passes after the decision | Excluded reasons |\n")
                                  .Append("|---|---|---|---|---|---|---|\n");
                    any = true;
                    var decision = replayCase.Decision;
                    var evidence = decision == null ? null : decision.Evidence;
                    // The exit column is candidate minus baseline exit speed in km/h. The held-out
                    // column reads "(holds)" only for a positive gain, so a zero gain counts as
                    // not holding.
                    text.Append("| ").Append(replayCase.UnitLabel)
                        .Append(" | ").Append(replayCase.ContextId)
                        .Append(" | ").Append(replayCase.ValidPasses.ToString(Inv)).Append(" / ").Append(replayCase.ExcludedPasses.ToString(Inv))
                        .Append(" | ").Append(decision == null ? "none"
                              : decision.Kind.ToString() + " " + Offset(decision.CandidateOffsetM) + " (" + decision.LapId + ")")
                        .Append(" | ").Append(evidence == null ? "-"
                              : evidence.CandidateCount.ToString(Inv) + " vs " + evidence.BaselineCount.ToString(Inv) + " passes, gain "
                                + Seconds(evidence.GainS) + ", variation " + Seconds(evidence.VariationS)
                                + ", exit " + Kmh(evidence.CandidateExitMs - evidence.BaselineExitMs))
                        .Append(" | ").Append(replayCase.Outcome != AdaptiveReplayCase.Supported ? "-"
                              : double.IsNaN(replayCase.HeldOutGainS)
                                  ? "not enough (" + replayCase.HeldOutCandidate.ToString(Inv) + " vs " + replayCase.HeldOutBaseline.ToString(Inv) + "): unconfirmed"
                                  : replayCase.HeldOutCandidate.ToString(Inv) + " vs " + replayCase.HeldOutBaseline.ToString(Inv) + ", gain "
                                    + Seconds(replayCase.HeldOutGainS)
                                    + (replayCase.HeldOutGainS > 0 ? " (holds)" : " (does not hold)"))
                        .Append(" | ").Append(replayCase.ExcludedReasons.Length == 0 ? "-" : replayCase.ExcludedReasons)
                        .Append(" |\n");
                }
                text.Append(any ? "\n" : "None.\n\n");
            }
            return text.ToString();
        }

        /// <summary>
        /// Prints signed seconds to three decimals; zero prints unsigned and NaN prints as "?".
        /// </summary>
        private static string Seconds(double s) { return double.IsNaN(s) ? "?" : s.ToString("+0.000;-0.000;0.000", Inv) + " s"; }
        /// <summary>
        /// Multiplying m/s by 3.6 gives km/h; e.g. 2.5 m/s prints "+9.0 km/h".
        /// </summary>
        private static string Kmh(double ms) { return double.IsNaN(ms) ? "?" : (ms * 3.6).ToString("+0.0;-0.0;0.0", Inv) + " km/h"; }
        /// <summary>
        /// NaN prints nothing. With two format sections, zero takes the first section and prints as
        /// "+0 m".
        /// </summary>
        private static string Offset(double m) { return double.IsNaN(m) ? "" : m.ToString("+0.#;-0.#", Inv) + " m"; }
    }
}
