using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SyvoNor.Core {
    /// <summary>
    /// Computes the read-only view of a stored session. Persisted facts are never redefined
    /// here: exclusions come from the stored clean/evaluated flags plus plugin-side timing
    /// reasons, the opportunity pick consumes only the existing ranked, assessed evidence, and
    /// the coach feed is the sent/delivery ledger — never a guessed next action.
    /// </summary>
    public static class JournalSummary {
        /// <summary>A trend needs at least this many valid passes (three early, three late).</summary>
        public const int MinPassesForTrend = 6;

        /// <summary>Half-lap differences inside this mark are reported as steady when the spread
        /// is also inside it — consistency never promises seconds it cannot distinguish.</summary>
        public const double SteadyBandS = 0.05;

        /// <summary>A session shows at most this many opportunities, ranked.</summary>
        public const int MaxOpportunities = 3;

        public static SessionSummary Compute(JournalSession s) {
            if (s == null) throw new System.ArgumentNullException("s");
            SessionSummary r = new SessionSummary();
            r.TotalLaps = s.Laps.Count(l => !l.PartialAttempt);
            r.TotalAttempts = s.Laps.Count(l => l.PartialAttempt);

            // Session timing source: the plugin clock wins only when it is the strict majority;
            // otherwise the consistently measured game clock is preferred (a session that ran on
            // the fallback only has the plugin clock anyway).
            int gameClk = 0, pluginClk = 0;
            foreach (JournalLap l in s.Laps) {
                if (!l.Clean || l.PartialAttempt) continue;
                if (l.TimingClass == LapTimingClass.GameTime) gameClk++;
                else if (l.TimingClass == LapTimingClass.PluginClock) pluginClk++;
            }
            // Ties go to the game clock, so the plugin clock needs a strict majority. With 3 game
            // and 3 plugin laps the result is GameTime. Only clean, complete laps vote.
            r.Timing = gameClk == 0 && pluginClk == 0 ? LapTimingClass.Unresolved
                : gameClk >= pluginClk ? LapTimingClass.GameTime : LapTimingClass.PluginClock;

            List<double> counted = new List<double>();
            Dictionary<string, int> excluded = new Dictionary<string, int>(System.StringComparer.Ordinal);
            foreach (JournalLap l in s.Laps) {
                if (l.PartialAttempt) continue;
                if (l.TimingClass == LapTimingClass.Unresolved) r.UnresolvedLaps++;
                string reason = null;
                // Each lap gets exactly one reason, taken in this order, so a lap that is both
                // unresolved and unclean is listed only as "no lap time".
                if (l.TimingClass == LapTimingClass.Unresolved) reason = "no lap time";
                else if (!l.Clean) reason = "not clean";
                else if (l.TimingClass != r.Timing) reason = "other timing source";
                if (reason == null) counted.Add(l.LapTimeMs);
                else Bump(excluded, reason);
            }
            r.CountedLaps = counted.Count;
            // This equals the sum of the exclusion histogram, because every non-partial lap is
            // either counted or given one reason.
            r.ExcludedLaps = r.TotalLaps - counted.Count;
            r.ExclusionText = Histogram(excluded);
            if (counted.Count > 0) {
                r.BestMs = (int)counted.Min();
                double med = Median(counted);
                r.TypicalMs = (int)System.Math.Round(med);
                // Consistency is the median absolute deviation. Laps of 90000, 90400 and 91000 ms
                // give a median of 90400, deviations of 400, 0 and 600, and a consistency of 400.
                r.ConsistencyMs = (int)System.Math.Round(Median(counted.Select(v => System.Math.Abs(v - med)).ToList()));
            }

            r.Units = Trends(s);
            Opportunities(s, r);

            foreach (DeliveryRecord d in s.Deliveries)
                if (d.EvidenceId.Length == 0) r.UnsupportedMessages++;
            return r;
        }

        /// <summary>Per-unit trend: the newest context is the session context; every other
        /// context is counted separately, so an edited line cannot turn the dial green.</summary>
        static UnitTrend[] Trends(JournalSession s) {
            string latest = null;
            for (int i = s.Laps.Count - 1; i >= 0 && latest == null; i--)
                if (!s.Laps[i].PartialAttempt && s.Laps[i].Units.Count > 0) latest = Group(s.Laps[i]);
            // This fallback runs only when no complete lap carries units. The newest partial
            // attempt then defines the context.
            for (int i = s.Laps.Count - 1; i >= 0 && latest == null; i--)
                if (s.Laps[i].Units.Count > 0) latest = Group(s.Laps[i]);
            List<UnitTrend> rows = new List<UnitTrend>();
            if (latest == null) return rows.ToArray();

            Dictionary<int, UnitTrend> byId = new Dictionary<int, UnitTrend>();
            Dictionary<int, List<double>> times = new Dictionary<int, List<double>>();
            Dictionary<int, Dictionary<string, int>> excl = new Dictionary<int, Dictionary<string, int>>();
            foreach (JournalLap l in s.Laps) {
                bool same = Group(l) == latest;
                foreach (JournalUnitPass u in l.Units) {
                    UnitTrend t;
                    if (!byId.TryGetValue(u.UnitId, out t)) {
                        t = new UnitTrend { UnitId = u.UnitId, Label = u.Label };
                        byId[u.UnitId] = t;
                        times[u.UnitId] = new List<double>();
                        excl[u.UnitId] = new Dictionary<string, int>(System.StringComparer.Ordinal);
                        rows.Add(t);
                    }
                    // Passes from other contexts still create the unit's row, so a unit seen only
                    // there shows as "no valid passes".
                    if (!same) { t.OtherContextPasses++; continue; }
                    if (u.Valid && Finite(u.TimeS)) times[u.UnitId].Add(u.TimeS);
                    else { t.ExcludedPasses++; Bump(excl[u.UnitId], string.IsNullOrEmpty(u.Exclusion) ? "not valid" : u.Exclusion); }
                }
            }

            foreach (UnitTrend t in rows) {
                List<double> vals = times[t.UnitId];
                t.ValidPasses = vals.Count;
                t.ExcludedReasons = Histogram(excl[t.UnitId]);
                if (vals.Count == 0) { t.Verdict = "no valid passes"; continue; }
                t.MedianS = Median(vals);
                double med = t.MedianS;
                t.SpreadS = Median(vals.Select(x => System.Math.Abs(x - med)).ToList());
                if (vals.Count < MinPassesForTrend) {
                    t.Verdict = "too few passes (" + vals.Count.ToString(Inv) + " of " + MinPassesForTrend.ToString(Inv) + ")";
                    continue;
                }
                // An odd count drops the middle pass: with 7 passes, the first 3 and the last 3
                // are compared and pass 4 is ignored.
                int half = vals.Count / 2;
                t.FirstHalfS = Median(vals.GetRange(0, half));
                t.SecondHalfS = Median(vals.GetRange(vals.Count - half, half));
                t.ChangeS = t.SecondHalfS - t.FirstHalfS;
                // The steady band is the larger of the spread and SteadyBandS. With a spread of
                // 0.03 s, a change of -0.04 s is steady and -0.06 s is faster.
                double band = System.Math.Max(t.SpreadS, SteadyBandS);
                t.Verdict = t.ChangeS < -band ? "faster" : (t.ChangeS > band ? "slower" : "steady");
            }
            // Rows are built in first-seen order and returned ordered by UnitId.
            rows.Sort((a, b) => a.UnitId.CompareTo(b.UnitId));
            return rows.ToArray();
        }

        static string Group(JournalLap l) {
            // PartialAttempt is part of the key, so partial and complete laps on the same context
            // and reference are never counted as one context.
            return l.GameContext + "|" + l.PartialAttempt + "|" + l.ContextId + "|" + l.ReferenceId;
        }

        /// <summary>
        /// One opportunity per coaching item, built from supported coaching evidence only. A
        /// diagnosis with nothing to change is not an opportunity; an item seen on fewer than
        /// two laps is listed as seen once. Ranking is by confidence, then laps, then the later item.
        /// </summary>
        static void Opportunities(JournalSession s, SessionSummary sum) {
            Dictionary<string, List<CoachingEvidence>> byItem =
                new Dictionary<string, List<CoachingEvidence>>(System.StringComparer.Ordinal);
            List<string> order = new List<string>();
            foreach (CoachingEvidence c in s.Evidence) {
                if (c.Kind != EvidenceKind.Recommendation || c.SuggestedAction.Length == 0) continue;
                if (c.Support != EvidenceSupport.Supported) continue;
                string key = c.ContextId + "|" + c.ReferenceId + "|" + c.Producer + "|" + c.UnitId.ToString(Inv) + "|"
                    + (c.Producer == EvidenceProducer.Other ? "" : c.Topic);
                List<CoachingEvidence> rows;
                if (!byItem.TryGetValue(key, out rows)) {
                    byItem[key] = rows = new List<CoachingEvidence>();
                    order.Add(key);
                }
                rows.Add(c);
            }
            List<Opportunity> opps = new List<Opportunity>();
            List<string> seen = new List<string>();
            foreach (string key in order) {
                List<CoachingEvidence> rows = byItem[key];
                // The last row in evidence order supplies the title, metrics, action and
                // confidence.
                CoachingEvidence latest = rows[rows.Count - 1];
                // Evidence without a LapId counts as its own lap via its EvidenceId, so two such
                // rows make two laps.
                var laps = rows.Select(e => e.LapId.Length > 0 ? e.LapId : e.EvidenceId)
                    .Distinct(System.StringComparer.Ordinal).Count();
                // Only the Other producer may lift the lap count to its EligibleCount. Every other
                // producer counts distinct laps alone.
                int floor = latest.Producer == EvidenceProducer.Other ? System.Math.Max(laps, latest.EligibleCount) : laps;
                if (floor < 2) {
                    seen.Add(Title(latest) + ": " + latest.SuggestedAction);
                    continue;
                }
                opps.Add(new Opportunity {
                    Title = Title(latest),
                    Measured = JournalText.Metrics(latest, 4),
                    Action = latest.SuggestedAction,
                    Confidence = latest.Confidence,
                    Laps = floor,
                    LatestEvidenceId = latest.EvidenceId,
                    EvidenceIds = rows.Select(e => e.EvidenceId).ToArray()
                });
            }
            var ranked = opps
                .Select((o, i) => new { o = o, i = i })
                .OrderByDescending(x => x.o.Confidence)
                .ThenByDescending(x => x.o.Laps)
                .ThenByDescending(x => x.i)
                .Select(x => x.o)
                .Take(MaxOpportunities)
                .ToArray();
            // Ranks are 1-based and assigned after the cut, so they run from 1 to at most
            // MaxOpportunities.
            for (int i = 0; i < ranked.Length; i++) ranked[i].Rank = i + 1;
            sum.Opportunities = ranked;
            sum.SeenOnce = seen.ToArray();
        }

        static string Title(CoachingEvidence e) {
            string unit = e.UnitLabel.Length > 0 ? e.UnitLabel : "Whole lap";
            switch (e.Producer) {
                case EvidenceProducer.AdaptiveBraking: return unit + " brake point";
                case EvidenceProducer.Corner: return unit + " corner speed";
                case EvidenceProducer.Throttle: return unit + " throttle";
                case EvidenceProducer.BrakeTechnique: return unit + " brake technique";
                default: return unit;
            }
        }

        public static double Median(List<double> values) {
            // Empty input gives NaN rather than 0, so callers must guard before rounding or
            // casting.
            if (values == null || values.Count == 0) return double.NaN;
            // Median sorts a copy, so Trends can still split vals by lap order after taking its
            // median; sorting vals in place would scramble the first and second halves.
            List<double> s = new List<double>(values);
            s.Sort();
            int mid = s.Count / 2;
            // With an even count the two middle values are averaged: {1, 3, 5, 7} gives 4.
            return s.Count % 2 == 1 ? s[mid] : (s[mid - 1] + s[mid]) / 2.0;
        }

        static void Bump(Dictionary<string, int> counts, string key) {
            // TryGetValue leaves n at 0 for a missing key, so the first bump stores 1.
            int n; counts.TryGetValue(key, out n); counts[key] = n + 1;
        }

        static string Histogram(Dictionary<string, int> counts) {
            // Entries with the highest count come first, and ties are ordered by ordinal key. An
            // empty dictionary yields an empty string.
            return string.Join(", ", counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, System.StringComparer.Ordinal)
                .Select(kv => kv.Key + " x" + kv.Value.ToString(Inv)));
        }

        static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }

    /// <summary>One past session under the return's evaluation, already marked comparable or not.</summary>
    public sealed class ReturnEntry {
        public JournalIndexEntry Session;
        public string Reason = "";   // empty when comparable
    }

    /// <summary>
    /// What a driver sees when the same car and track is detected again. Built from the index
    /// rows (measured identity only, current session excluded) with the SAME gate and TIMING
    /// rule the dashboards use, so the return can never advertise a lap-time comparison that
    /// no other surface would show: an assigned identity, a replayed session, or a different
    /// clock makes a row shown-only.
    /// </summary>
    public sealed class ReturnView {
        public string Track = "";
        public string Car = "";
        public ReturnEntry[] Comparable = new ReturnEntry[0];
        public ReturnEntry[] NotComparable = new ReturnEntry[0];
        /// <summary>
        /// The newest past Focus note that survives project identity, whether or not
        /// its row qualifies for comparison — the driver's own words must resurface
        /// when the same car meets the same track after a replayed or reassigned
        /// session. Empty when no readable past record carries one.
        /// </summary>
        public string PreviousFocus = "";
        public string PreviousFocusSessionId = "";
        public bool IdentityKnown;

        /// <param name="timing">The current session's measured clock. A known, different clock
        /// makes a row shown-only — never labelled better or worse. While no fresh timing has
        /// been measured it cannot veto: comparability stays with the rest of the gate.</param>
        public static ReturnView Build(string track, string car, string era, string conditions,
            LapTimingClass timing, IEnumerable<JournalIndexEntry> history, string excludeSessionId) {
            ReturnView v = new ReturnView { Track = track ?? "", Car = car ?? "" };
            // The literal strings "unknown" and "car-unknown" count as no identity, just like an
            // empty value.
            v.IdentityKnown = !string.IsNullOrEmpty(track) && track != "unknown"
                && !string.IsNullOrEmpty(car) && car != "car-unknown";
            // Without a known identity or any history, both lists stay empty and no previous Focus
            // is offered.
            if (!v.IdentityKnown || history == null) return v;
            List<ReturnEntry> same = new List<ReturnEntry>(), different = new List<ReturnEntry>();
            // Newest past session first; the first one that remembered a driver Focus is the
            // return's Previous line, regardless of whether its laps are comparable.
            foreach (JournalIndexEntry h in history
                .Where(h => h != null && h.Readable && h.SessionId != excludeSessionId && h.Track == track && h.Car == car)
                .OrderByDescending(h => h.StartedUtc)) {
                // Focus is taken from the newest matching row before the comparability gate runs,
                // so a shown-only row can still supply it.
                if (v.PreviousFocus.Length == 0 && !string.IsNullOrEmpty(h.Focus)) {
                    v.PreviousFocus = h.Focus;
                    v.PreviousFocusSessionId = h.SessionId;
                }
                // The first failing check decides the reason. A null era equals an empty one, and
                // missing conditions on either side are reported as unknown rather than different.
                string reason = h.IdentityByDriver ? "track or car was assigned by you, not measured"
                    : h.CountedLaps == 0 ? "no counted laps"
                    : (h.PhysicsEra ?? "") != (era ?? "") ? "physics " + (string.IsNullOrEmpty(h.PhysicsEra) ? "unknown" : h.PhysicsEra) + " differs"
                    : string.IsNullOrEmpty(h.ConditionsTag) || string.IsNullOrEmpty(conditions) ? "conditions unknown"
                    : h.ConditionsTag != conditions ? "conditions differ (\"" + h.ConditionsTag + "\")"
                    // A comparison line must not cross clocks: a known, different timing source
                    // shows the ride as recorded but never as a time delta versus a baseline.
                    // While the current clock is unknown this cannot veto — fresh timing then
                    // has the whole gate to itself.
                    : timing != LapTimingClass.Unresolved && h.Timing != timing ? "lap times from another clock"
                    : "";
                (reason.Length == 0 ? same : different).Add(new ReturnEntry { Session = h, Reason = reason });
            }
            // Both lists keep newest-first order, and an equal StartedUtc keeps the order given in
            // history.
            v.Comparable = same.ToArray();
            v.NotComparable = different.ToArray();
            return v;
        }
    }
}
