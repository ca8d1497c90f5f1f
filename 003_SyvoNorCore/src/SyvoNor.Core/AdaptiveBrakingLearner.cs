using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>
    /// The adaptive brake-point system's learning state machine. Every transition is a function of isolated
    /// braking-unit attempts (<see cref="UnitAttempt"/>).
    /// <para>
    /// One instance per <see cref="AdaptiveContextKey"/>. The engine calls <see cref="BeginContext"/> when the
    /// comparison context becomes known, <see cref="Offer"/> once per completed lap and unit, <see cref="EndSession"/>
    /// when the session ends, <see cref="RevertLast"/> on a revert of the last change, and reads
    /// <see cref="PublishedOffset"/> to know the adjustment a unit's brake point currently carries.
    /// </para>
    /// <para>
    /// <list type="bullet">
    /// <item><description>A changed brake is <b>tested</b> before it becomes an accepted adjustment. While testing,
    /// the cue carries the trial target and the previously accepted target is the comparison.</description></item>
    /// <item><description>The test regresses the whole unit: journey time through the unit, with the exit not
    /// materially slower, measured on valid passes. No single test pass decides anything.</description></item>
    /// <item><description>A survived target is retained and kept under <b>delayed review</b>: the passes after
    /// retention are judged against the pre-test passes; if the gain disappears or weakens the target is reverted
    /// automatically.</description></item>
    /// </list>
    /// </para>
    /// </summary>
    public sealed class AdaptiveBrakingLearner
    {
        /// <summary>Adaptation moves the cue in steps of at most this many metres.</summary>
        public const double HardStepM = 2.0;
        /// <summary>A learned adjustment never leaves this many metres either side of the Reference.</summary>
        public const double HardMaxOffsetM = 10.0;
        /// <summary>Fewer evidence passes than this never change anything.</summary>
        public const int HardMinPasses = 3;

        /// <summary>The comparison window: this many most-recent valid passes of a unit.</summary>
        internal const int WindowPasses = 12;
        /// <summary>This many invalid passes in a row while testing end the test instead of waiting forever.</summary>
        internal const int MaxExcludedInRow = 4;
        /// <summary>This many measured incidents on the trial target while testing fail it.</summary>
        internal const int TestIncidentLimit = 2;
        /// <summary>A direction that failed is not tested again for this many valid passes.</summary>
        internal const int BlockPasses = 10;

        private const double Eps = 0.01;

        private readonly CoachSettings _s;
        private readonly SortedDictionary<int, Unit> _units = new SortedDictionary<int, Unit>();

        /// <summary>Sequence for this instance's decision identifiers.</summary>
        public int NextSequence { get; set; } = 1;

        public AdaptiveBrakingLearner(CoachSettings settings)
        {
            _s = settings ?? throw new ArgumentNullException("settings");
        }

        /// <summary>The context this learner is loaded for, or null before <see cref="BeginContext"/>.</summary>
        public AdaptiveContextKey Context { get; private set; }

        private int MinPasses { get { return Math.Max(HardMinPasses, _s.AdaptiveMinPasses); } }
        private int MaxTestPasses { get { return Math.Max(MinPasses, _s.AdaptiveMaxTestPasses); } }
        private double Step { get { return Math.Min(HardStepM, Math.Max(0.0, _s.AdaptiveStepM)); } }
        private double MaxOffset { get { return Math.Min(HardMaxOffsetM, Math.Max(0.0, _s.AdaptiveMaxOffsetM)); } }

        /// <summary>Loads the comparison context and what was remembered for it. A unit that was being tested
        /// comes back suspended.</summary>
        public void BeginContext(AdaptiveContextKey key, IEnumerable<AdaptiveUnitMemory> stored)
        {
            Context = key ?? throw new ArgumentNullException("key");
            _units.Clear();
            if (stored == null) return;
            foreach (AdaptiveUnitMemory m in stored)
            {
                if (m == null || m.UnitId < 0) continue;
                if (!IsFinite(m.AcceptedM) || !IsFinite(m.PreviousM)) continue;
                Unit u = UnitOf(m.UnitId, m.Label);
                u.AnchorS = m.AnchorS;
                u.AcceptedM = Clamp(m.AcceptedM);
                u.PreviousM = Clamp(m.PreviousM);
                u.State = m.State == AdaptiveUnitState.Testing ? AdaptiveUnitState.Suspended : m.State;
            }
        }

        /// <summary>The adjustment this unit currently bases its Target on: the accepted value, or the trial while
        /// testing. Reference for a unit that has never reacted.</summary>
        public double PublishedOffset(int unitId)
        {
            Unit u;
            if (!_units.TryGetValue(unitId, out u)) return 0.0;
            return u.State == AdaptiveUnitState.Testing && IsFinite(u.TrialM) ? u.TrialM : u.AcceptedM;
        }

        /// <summary>Takes one completed pass of a unit and returns what it decided.</summary>
        public List<AdaptiveDecision> Offer(UnitAttempt a, bool adapt, string referenceSource)
        {
            List<AdaptiveDecision> decisions = new List<AdaptiveDecision>();
            if (a == null || Context == null || a.UnitId < 0 || a.ContextId != Context.Id) return decisions;
            Unit u = UnitOf(a.UnitId, a.UnitLabel);
            if (IsFinite(a.AnchorS)) u.AnchorS = a.AnchorS;
            if (u.State == AdaptiveUnitState.Testing && !adapt)
                EndTest(u, AdaptiveDecisionKind.Suspended, "adaptation is not active", a, referenceSource, decisions);

            if (a.Valid && (!IsFinite(a.UnitTimeS) || !(a.UnitTimeS > 0.0) || !IsFinite(a.EntrySpeedMs)
                            || !IsFinite(a.OnsetFromStartM) || !IsFinite(a.LearnedOffsetM)))
                Exclude(a, AttemptExclusion.NonFinite, "a required value is missing");
            if (a.Valid && u.Window.Count >= MinPasses)
            {
                double entry = Median(u.Window, delegate(UnitAttempt x) { return x.EntrySpeedMs; });
                if (Math.Abs(a.EntrySpeedMs - entry) > _s.AdaptiveEntrySpeedBandKmh / 3.6)
                    Exclude(a, AttemptExclusion.EntrySpeedDiffers, "entry speed differs from the comparison window");
            }

            if (!a.Valid)
            {
                if (u.ExcludedSamples.Count < 400) u.ExcludedSamples.Add(EvidenceSnapshots.Adaptive(a, "excluded"));
                else u.OmittedExcludedSamples++;
                int why = (int)a.Exclusion;
                int count;
                u.Excluded[why] = (u.Excluded.TryGetValue(why, out count) ? count : 0) + 1;
                u.ExcludedInRow++;
                if (u.State != AdaptiveUnitState.Testing) return decisions;
                if (a.Exclusion == AttemptExclusion.Incident && Near(a.LearnedOffsetM, u.TrialM)
                    && ++u.TestIncidents >= TestIncidentLimit)
                    EndTest(u, AdaptiveDecisionKind.Reverted, "measured incidents on the trial target", a, referenceSource, decisions);
                else if (u.ExcludedInRow >= MaxExcludedInRow)
                    EndTest(u, AdaptiveDecisionKind.Suspended, "too few usable passes", a, referenceSource, decisions);
                return decisions;
            }

            u.ExcludedInRow = 0;
            if (u.State == AdaptiveUnitState.Suspended) u.State = AdaptiveUnitState.Observing;
            if (u.State == AdaptiveUnitState.Testing) Test(u, a, referenceSource, decisions);
            else Observe(u, a, adapt, referenceSource, decisions);
            return decisions;
        }

        /// <summary>The session ended: running tests are suspended, and without declared conditions the
        /// comparison windows start again.</summary>
        public List<AdaptiveDecision> EndSession(string sessionId, DateTime utc, string referenceSource)
        {
            List<AdaptiveDecision> decisions = new List<AdaptiveDecision>();
            if (Context == null) return decisions;
            foreach (Unit u in _units.Values)
            {
                if (u.State == AdaptiveUnitState.Testing)
                    EndTest(u, AdaptiveDecisionKind.Suspended, "the session was reset", Stamp(sessionId, utc), referenceSource, decisions);
                if (!Context.ConditionsDeclared) ClearComparison(u);
            }
            return decisions;
        }

        /// <summary>The driver reverted the last change: running tests end and every changed unit goes back to the
        /// target before its last change.</summary>
        public List<AdaptiveDecision> RevertLast(string sessionId, DateTime utc, string referenceSource)
        {
            List<AdaptiveDecision> decisions = new List<AdaptiveDecision>();
            if (Context == null) return decisions;
            UnitAttempt stamp = Stamp(sessionId, utc);
            foreach (Unit u in _units.Values)
            {
                if (u.State == AdaptiveUnitState.Testing)
                {
                    EndTest(u, AdaptiveDecisionKind.ManualRevert, "reverted by the driver", stamp, referenceSource, decisions);
                }
                else if (!Near(u.AcceptedM, u.PreviousM))
                {
                    double before = u.AcceptedM;
                    u.AcceptedM = u.PreviousM;
                    u.State = AdaptiveUnitState.Reverted;
                    ClearComparison(u);
                    u.Explanation = u.Label + ": reverted by the driver to the target before the last change ("
                        + Signed(u.AcceptedM) + ").";
                    decisions.Add(Decide(u, AdaptiveDecisionKind.ManualRevert, stamp, before, u.AcceptedM, double.NaN, null, true, referenceSource));
                }
            }
            return decisions;
        }

        /// <summary>The driver reset the context. Any accepted adjustment of this context reverts to the Reference.</summary>
        public AdaptiveDecision Reset(string sessionId, DateTime utc, string referenceSource)
        {
            if (Context == null) return null;
            bool changed = false;
            foreach (Unit u in _units.Values) changed |= !Near(PublishedOffset(u.Id), 0.0);
            _units.Clear();
            Unit all = new Unit { Id = -1, Label = "All corners",
                Explanation = "The learned brake adjustments of this track and car were reset by the driver." };
            return Decide(all, AdaptiveDecisionKind.Reset, Stamp(sessionId, utc), 0.0, 0.0, double.NaN, null, changed, referenceSource);
        }

        /// <summary>The comparison context changed since the accepted adjustments were earned: their evidence is
        /// not comparable. No accepted value is rewritten.</summary>
        public AdaptiveDecision NoteContextChange(string what, string sessionId, string lapId, DateTime utc, bool cuesMoved, string referenceSource)
        {
            if (Context == null) return null;
            Unit all = new Unit { Id = -1, Label = "All corners",
                Explanation = "The comparison context changed (" + what + "): earlier passes are not comparable, so the learned brake adjustments start again from the reference's own brake points." };
            UnitAttempt a = Stamp(sessionId, utc);
            a.LapId = lapId ?? "";
            return Decide(all, AdaptiveDecisionKind.ContextChanged, a, 0.0, 0.0, double.NaN, null, cuesMoved, referenceSource);
        }

        /// <summary>What memory should keep now, for every unit this context has learned something about.</summary>
        public AdaptiveUnitMemory[] Memories()
        {
            List<AdaptiveUnitMemory> list = new List<AdaptiveUnitMemory>();
            foreach (Unit u in _units.Values)
                list.Add(new AdaptiveUnitMemory { UnitId = u.Id, Label = u.Label, AnchorS = u.AnchorS,
                    AcceptedM = u.AcceptedM, PreviousM = u.PreviousM, State = u.State });
            return list.ToArray();
        }

        /// <summary>What every unit shows.</summary>
        public AdaptiveUnitView[] Views()
        {
            List<AdaptiveUnitView> list = new List<AdaptiveUnitView>();
            foreach (Unit u in _units.Values)
            {
                AdaptiveEvidence e = u.Evidence;
                int excluded = 0;
                foreach (KeyValuePair<int, int> kv in u.Excluded) excluded += kv.Value;
                list.Add(new AdaptiveUnitView
                {
                    UnitId = u.Id,
                    Label = u.Label,
                    State = u.State,
                    AnchorS = u.AnchorS,
                    AcceptedM = u.AcceptedM,
                    TrialM = u.State == AdaptiveUnitState.Testing ? u.TrialM : double.NaN,
                    CandidateM = u.CandidateDir != 0 ? u.CandidateM : double.NaN,
                    BaselineCount = u.Window.Count,
                    CandidateCount = u.State == AdaptiveUnitState.Testing ? u.TestPasses.Count : (e == null ? 0 : e.CandidateCount),
                    GainS = e == null ? double.NaN : e.GainS,
                    VariationS = e == null ? double.NaN : e.VariationS,
                    ExitDeltaMs = e == null ? double.NaN : e.CandidateExitMs - e.BaselineExitMs,
                    ExcludedCount = excluded,
                    ExcludedReasons = ExcludedText(u),
                    Explanation = u.Explanation.Length > 0 ? u.Explanation : Progress(u)
                });
            }
            return list.ToArray();
        }

        // ---------------------------------------------------------------------------------------------------
        //  Observation and test
        // ---------------------------------------------------------------------------------------------------

        private void Observe(Unit u, UnitAttempt a, bool adapt, string referenceSource, List<AdaptiveDecision> decisions)
        {
            if (u.Window.Count > 0 && !Near(u.Window[0].LearnedOffsetM, a.LearnedOffsetM))
                ClearComparison(u);                     // the cue moved: restart
            Add(u.Window, a);

            if (u.BlockLeft > 0 && --u.BlockLeft == 0) u.BlockedDir = 0;

            if (u.MonitorBaseline != null) { Watch(u, a, referenceSource, decisions); return; }

            // Split the window into its earliest and latest braking passes and compare their medians. Whole valid
            // passes only — a unit is judged as a whole, never one braking point at a time.
            int k = u.Window.Count / 3;
            if (k < MinPasses) return;

            List<UnitAttempt> ordered = new List<UnitAttempt>(u.Window);
            ordered.Sort(delegate(UnitAttempt x, UnitAttempt y)
            {
                int c = x.OnsetFromStartM.CompareTo(y.OnsetFromStartM);
                return c != 0 ? c : (Before(x, y) ? -1 : (Before(y, x) ? 1 : 0));
            });
            List<UnitAttempt> early = ordered.GetRange(0, k);
            List<UnitAttempt> late = ordered.GetRange(ordered.Count - k, k);
            bool resolved = late[0].OnsetFromStartM - early[k - 1].OnsetFromStartM
                >= Math.Max(0.5, _s.AdaptiveOnsetBandM);

            double reference = u.Window[0].LearnedOffsetM;
            int dir = 0;
            AdaptiveEvidence evidence = null;
            for (int side = -1; resolved && side <= 1; side += 2)
            {
                if (side == u.BlockedDir) continue;                        // do not ping-pong what just failed
                // The group compared against must be the driver's usual braking point.
                if (!IsUsual(u.Window, side < 0 ? late : early)) continue;
                if (Near(Clamp(reference + side * Step), reference)) continue;
                AdaptiveEvidence e = side < 0 ? Compare(u, late, early) : Compare(u, early, late);
                if (!Supported(e)) continue;
                evidence = e;
                dir = side;
            }

            if (dir == 0)
            {
                if (u.CandidateDir != 0) u.Explanation = "";
                u.CandidateDir = 0;
                u.CandidateM = double.NaN;
                return;
            }

            double candidate = Clamp(reference + dir * Step);
            u.Evidence = evidence;
            string reason = u.Label + ": the " + evidence.CandidateCount + " passes where you braked about "
                + Metres(Math.Abs(evidence.CandidateOnsetM - evidence.BaselineOnsetM)) + (dir < 0 ? " earlier" : " later")
                + " were " + Seconds(evidence.GainS) + " faster through the whole unit than the "
                + evidence.BaselineCount + " at your usual point, and no slower at the exit.";

            if (adapt && Near(reference, u.AcceptedM) && Step > 0.0)
            {
                u.State = AdaptiveUnitState.Testing;
                u.TrialM = candidate;
                u.TestPasses.Clear();
                u.TestIncidents = 0;
                u.CandidateDir = dir;
                u.CandidateM = candidate;
                u.Explanation = reason + " Testing a target " + Metres(Step) + (dir < 0 ? " earlier" : " later") + " for the next passes.";
                decisions.Add(Decide(u, AdaptiveDecisionKind.TestStarted, a, u.AcceptedM, candidate, candidate, evidence, true, referenceSource));
            }
            else
            {
                bool noted = dir != u.NotedDir || !Near(candidate, u.NotedM);
                u.CandidateDir = u.NotedDir = dir;
                u.CandidateM = u.NotedM = candidate;
                u.Explanation = reason + " Observation only: the cue has not moved.";
                if (noted)
                    decisions.Add(Decide(u, AdaptiveDecisionKind.CandidateObserved, a, u.AcceptedM, u.AcceptedM, candidate, evidence, false, referenceSource));
            }
        }

        /// <summary>True when most window passes lie where <paramref name="group"/>'s braking lies.</summary>
        private bool IsUsual(List<UnitAttempt> window, List<UnitAttempt> group)
        {
            double centre = Median(group, delegate(UnitAttempt x) { return x.OnsetFromStartM; });
            int near = 0;
            foreach (UnitAttempt w in window)
                if (Math.Abs(w.OnsetFromStartM - centre) <= _s.AdaptiveOnsetBandM) near++;
            return 2 * near > window.Count;
        }

        /// <summary>Keeps a just-retained target under delayed review: its own passes are compared against the
        /// pre-test passes.</summary>
        private void Watch(Unit u, UnitAttempt a, string referenceSource, List<AdaptiveDecision> decisions)
        {
            if (!Near(a.LearnedOffsetM, u.AcceptedM)) return;
            u.MonitorPasses.Add(a);
            if (u.MonitorPasses.Count < MinPasses) return;

            AdaptiveEvidence e = Compare(u, u.MonitorBaseline, u.MonitorPasses);
            if (Weakened(e))
            {
                double before = u.AcceptedM;
                int dir = Math.Sign(u.AcceptedM - u.PreviousM);
                u.AcceptedM = u.PreviousM;
                u.State = AdaptiveUnitState.Reverted;
                ClearComparison(u);
                u.BlockedDir = dir;
                u.BlockLeft = BlockPasses;
                u.Evidence = e;
                u.Explanation = u.Label + ": the retained target no longer holds up ("
                    + Seconds(-e.GainS) + " slower over " + e.CandidateCount + " passes). Back to the target before it ("
                    + Signed(u.AcceptedM) + ").";
                decisions.Add(Decide(u, AdaptiveDecisionKind.Reverted, a, before, u.AcceptedM, before, e, true, referenceSource));
            }
            else if (u.MonitorPasses.Count >= MaxTestPasses)
            {
                u.MonitorBaseline = null;               // survived: the comparison is over for good
                u.MonitorPasses.Clear();
            }
        }

        private void Test(Unit u, UnitAttempt a, string referenceSource, List<AdaptiveDecision> decisions)
        {
            if (!Near(a.LearnedOffsetM, u.TrialM))
            {
                // A pass that did not carry the trial cue keeps the baseline current and says nothing about the
                // candidate.
                if (u.Window.Count == 0 || Near(a.LearnedOffsetM, u.Window[0].LearnedOffsetM)) Add(u.Window, a);
                return;
            }
            u.TestPasses.Add(a);
            if (u.TestPasses.Count < MinPasses) return;

            AdaptiveEvidence e = Compare(u, u.Window, u.TestPasses);
            u.Evidence = e;
            if (Supported(e))
            {
                double before = u.AcceptedM;
                u.PreviousM = before;
                u.AcceptedM = u.TrialM;
                u.TrialM = double.NaN;
                u.State = AdaptiveUnitState.Retained;
                u.MonitorBaseline = new List<UnitAttempt>(u.Window);
                u.MonitorPasses.Clear();
                u.Window.Clear();
                u.Window.AddRange(u.TestPasses);
                u.TestPasses.Clear();
                u.CandidateDir = 0;
                u.CandidateM = double.NaN;
                u.Explanation = u.Label + ": the target " + Signed(u.AcceptedM - before) + " held up over " + e.CandidateCount
                    + " passes (" + Seconds(e.GainS) + " faster through the whole unit, exit not slower). Kept; it stays under watch.";
                decisions.Add(Decide(u, AdaptiveDecisionKind.Retained, a, before, u.AcceptedM, u.AcceptedM, e, true, referenceSource));
            }
            else if (Weakened(e))
            {
                EndTest(u, AdaptiveDecisionKind.Reverted, "the whole unit was slower or the exit was slower", a, referenceSource, decisions, e);
            }
            else if (u.TestPasses.Count >= MaxTestPasses)
            {
                EndTest(u, AdaptiveDecisionKind.Reverted, "no repeatable whole-unit gain", a, referenceSource, decisions, e);
            }
        }

        private void EndTest(Unit u, AdaptiveDecisionKind kind, string reason, UnitAttempt stamp, string referenceSource,
                             List<AdaptiveDecision> decisions, AdaptiveEvidence evidence = null)
        {
            double candidate = u.TrialM;
            int dir = Math.Sign(candidate - u.AcceptedM);
            u.TrialM = double.NaN;
            u.TestPasses.Clear();
            u.TestIncidents = 0;
            u.ExcludedInRow = 0;
            u.CandidateDir = u.NotedDir = 0;
            u.CandidateM = u.NotedM = double.NaN;
            u.State = kind == AdaptiveDecisionKind.Suspended ? AdaptiveUnitState.Suspended : AdaptiveUnitState.Reverted;
            if (kind != AdaptiveDecisionKind.Suspended)
            {
                u.BlockedDir = dir;
                u.BlockLeft = BlockPasses;
            }
            u.Explanation = u.Label + ": the test of a target " + Signed(candidate - u.AcceptedM) + " ended (" + reason
                + "). Back to the previously accepted target (" + Signed(u.AcceptedM) + ").";
            decisions.Add(Decide(u, kind, stamp, u.AcceptedM, u.AcceptedM, candidate, evidence, true, referenceSource));
        }

        // ---------------------------------------------------------------------------------------------------
        //  Evidence. The comparison is on the complete passes of one braking unit together with the exit
        //  behaviour behind the gain.
        // ---------------------------------------------------------------------------------------------------

        private AdaptiveEvidence Compare(Unit u, List<UnitAttempt> baseline, List<UnitAttempt> candidate)
        {
            double baseTime = Median(baseline, delegate(UnitAttempt x) { return x.UnitTimeS; });
            double candTime = Median(candidate, delegate(UnitAttempt x) { return x.UnitTimeS; });
            int excluded = 0;
            foreach (KeyValuePair<int, int> kv in u.Excluded) excluded += kv.Value;

            UnitAttempt first = baseline.Count > 0 ? baseline[0] : null;
            UnitAttempt last = candidate.Count > 0 ? candidate[candidate.Count - 1] : null;
            foreach (UnitAttempt x in baseline) if (first == null || Before(x, first)) first = x;
            foreach (UnitAttempt x in candidate) if (first == null || Before(x, first)) first = x;
            foreach (UnitAttempt x in baseline) if (last == null || Before(last, x)) last = x;

            return new AdaptiveEvidence
            {
                Samples = ComparisonSamples(u, baseline, candidate),
                OmittedExcludedSamples = u.OmittedExcludedSamples,
                BaselineCount = baseline.Count,
                CandidateCount = candidate.Count,
                BaselineTimeS = baseTime,
                CandidateTimeS = candTime,
                GainS = baseTime - candTime,
                VariationS = Math.Max(Mad(baseline, delegate(UnitAttempt x) { return x.UnitTimeS; }, baseTime),
                                      Mad(candidate, delegate(UnitAttempt x) { return x.UnitTimeS; }, candTime)),
                BaselineExitMs = Median(baseline, delegate(UnitAttempt x) { return x.ExitSpeedMs; }),
                CandidateExitMs = Median(candidate, delegate(UnitAttempt x) { return x.ExitSpeedMs; }),
                BaselineOnsetM = Median(baseline, delegate(UnitAttempt x) { return x.OnsetFromStartM; }),
                CandidateOnsetM = Median(candidate, delegate(UnitAttempt x) { return x.OnsetFromStartM; }),
                ExcludedCount = excluded,
                ExcludedReasons = ExcludedText(u),
                FirstLapId = first == null ? "" : first.LapId,
                LastLapId = last == null ? "" : last.LapId
            };
        }

        /// <summary>The complete evidence behind a comparison: every valid unit pass compared and every
        /// excluded pass with its reason, in recording order.</summary>
        private static List<EvidenceSample> ComparisonSamples(Unit u, List<UnitAttempt> baseline, List<UnitAttempt> candidate)
        {
            List<EvidenceSample> samples = new List<EvidenceSample>();
            foreach (UnitAttempt a in baseline) samples.Add(EvidenceSnapshots.Adaptive(a, "baseline"));
            foreach (UnitAttempt a in candidate) samples.Add(EvidenceSnapshots.Adaptive(a, "candidate"));
            foreach (UnitAttempt a in u.Window)
                if (!baseline.Contains(a) && !candidate.Contains(a)) samples.Add(EvidenceSnapshots.Adaptive(a, "not selected"));
            foreach (EvidenceSample s in u.ExcludedSamples) samples.Add(EvidenceSnapshots.Copy(s));
            samples.Sort((a, b) => a.RecordedUtc.CompareTo(b.RecordedUtc));
            return samples;
        }

        /// <summary>True when <paramref name="a"/> is the earlier pass of the two.</summary>
        private static bool Before(UnitAttempt a, UnitAttempt b)
        {
            int c = a.RecordedUtc.CompareTo(b.RecordedUtc);
            return c < 0 || (c == 0 && a.LapNumber < b.LapNumber);
        }

        private double Margin(AdaptiveEvidence e)
        {
            return Math.Max(Math.Max(0.0, _s.AdaptiveMinGainMs) / 1000.0,
                            IsFinite(e.VariationS) ? e.VariationS : double.PositiveInfinity);
        }

        /// <summary>Gain and exit must both be measured, and the gain must beat the driver's own variation above
        /// the configured minimum.</summary>
        private bool Supported(AdaptiveEvidence e)
        {
            if (e.BaselineCount < MinPasses || e.CandidateCount < MinPasses) return false;
            if (!IsFinite(e.GainS)) return false;
            if (!IsFinite(e.BaselineExitMs) || !IsFinite(e.CandidateExitMs)) return false;
            return e.GainS > Margin(e) && e.CandidateExitMs - e.BaselineExitMs >= -_s.AdaptiveExitToleranceKmh / 3.6;
        }

        /// <summary>The driver made the unit slower, or its exit became materially slower for a negligible gain.
        /// Used both while testing and to end a retained target's review.</summary>
        private bool Weakened(AdaptiveEvidence e)
        {
            if (!IsFinite(e.GainS)) return false;
            double margin = Margin(e);
            if (e.GainS <= -margin) return true;
            return IsFinite(e.BaselineExitMs) && IsFinite(e.CandidateExitMs)
                && e.CandidateExitMs - e.BaselineExitMs < -_s.AdaptiveExitToleranceKmh / 3.6
                && e.GainS < margin;
        }

        private Unit UnitOf(int id, string label)
        {
            Unit u;
            if (!_units.TryGetValue(id, out u))
            {
                u = new Unit { Id = id };
                _units.Add(id, u);
            }
            if (!string.IsNullOrEmpty(label)) u.Label = label;
            else if (u.Label.Length == 0) u.Label = "T" + id.ToString(CultureInfo.InvariantCulture);
            return u;
        }

        private static void ClearComparison(Unit u)
        {
            u.Window.Clear();
            u.MonitorBaseline = null;
            u.MonitorPasses.Clear();
            u.CandidateDir = u.NotedDir = 0;
            u.CandidateM = u.NotedM = double.NaN;
        }
        private static void Add(List<UnitAttempt> window, UnitAttempt a)
        {
            window.Add(a);
            if (window.Count > WindowPasses) window.RemoveAt(0);
        }
        private static void Exclude(UnitAttempt a, AttemptExclusion why, string detail)
        {
            a.Valid = false;
            a.Exclusion = why;
            a.ExclusionDetail = detail;
        }
        private static UnitAttempt Stamp(string sessionId, DateTime utc)
        {
            return new UnitAttempt { SessionId = sessionId ?? "", RecordedUtc = utc };
        }

        private AdaptiveDecision Decide(Unit u, AdaptiveDecisionKind kind, UnitAttempt stamp, double before, double after,
                                        double candidate, AdaptiveEvidence evidence, bool cuesMoved, string referenceSource)
        {
            return new AdaptiveDecision
            {
                DecisionId = Context.Id + "/d" + (NextSequence++).ToString(CultureInfo.InvariantCulture),
                ContextId = Context.Id,
                SessionId = stamp == null ? "" : stamp.SessionId,
                LapId = stamp == null ? "" : stamp.LapId,
                RecordedUtc = stamp == null ? default(DateTime) : stamp.RecordedUtc,
                UnitId = u.Id,
                UnitLabel = u.Label,
                Kind = kind,
                StateAfter = u.State,
                CuesMoved = cuesMoved,
                OffsetBeforeM = before,
                OffsetAfterM = after,
                CandidateOffsetM = candidate,
                Evidence = evidence,
                ReferenceId = Context.ReferenceId,
                ReferenceSource = referenceSource ?? "",
                Explanation = u.Explanation
            };
        }

        /// <summary>What a unit that has not (yet) been confirmed is doing, phrased as a sentence.</summary>
        private string Progress(Unit u)
        {
            int need = 3 * MinPasses;
            if (u.State == AdaptiveUnitState.Testing)
                return u.Label + ": testing, " + u.TestPasses.Count + " of " + MinPasses + " valid passes on the trial target.";
            if (u.Window.Count < need)
                return u.Label + ": " + u.Window.Count + " comparable passes; " + need + " are needed before anything is compared.";
            return u.Label + ": " + u.Window.Count + " comparable passes, no repeatable difference between earlier and later braking.";
        }

        private static string ExcludedText(Unit u)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<int, int> kv in u.Excluded) parts.Add(((AttemptExclusion)kv.Key) + " x" + kv.Value.ToString(CultureInfo.InvariantCulture));
            return string.Join(", ", parts);
        }
        private double Clamp(double offset)
        {
            return Math.Max(-MaxOffset, Math.Min(MaxOffset, offset));
        }
        private static bool Near(double a, double b) { return Math.Abs(a - b) <= Eps; }
        private static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        internal static double Median(List<UnitAttempt> list, Func<UnitAttempt, double> value)
        {
            List<double> v = new List<double>();
            foreach (UnitAttempt a in list)
            {
                double x = value(a);
                if (IsFinite(x)) v.Add(x);
            }
            if (v.Count == 0) return double.NaN;
            v.Sort();
            int n = v.Count / 2;
            return v.Count % 2 == 0 ? (v[n - 1] + v[n]) / 2.0 : v[n];
        }
        private static double Mad(List<UnitAttempt> list, Func<UnitAttempt, double> value, double median)
        {
            if (!IsFinite(median)) return double.NaN;
            return Median(list, delegate(UnitAttempt x) { return Math.Abs(value(x) - median); });
        }

        private static string Metres(double m) { return m.ToString("0.#", CultureInfo.InvariantCulture) + " m"; }
        private static string Seconds(double s) { return s.ToString("0.00", CultureInfo.InvariantCulture) + " s"; }
        private static string Signed(double offsetM)
        {
            if (Near(offsetM, 0.0)) return "the reference's own brake point";
            return Metres(Math.Abs(offsetM)) + (offsetM < 0.0 ? " earlier" : " later");
        }

        // ---------------------------------------------------------------------------------------------------

        private sealed class Unit
        {
            public int Id;
            public string Label = "";
            public double AnchorS = double.NaN;
            public AdaptiveUnitState State;

            /// <summary>The adjustment in force.</summary>
            public double AcceptedM;
            /// <summary>The adjustment in force before the last change, shown on the revert path.</summary>
            public double PreviousM;

            /// <summary>The trial target while testing.</summary>
            public double TrialM = double.NaN;
            /// <summary>-1 earlier, +1 later: the side currently noted or under test; 0 resolved.</summary>
            public int CandidateDir;
            public double CandidateM = double.NaN;
            /// <summary>The side last written to the log, so a cue held still is not written over and over.</summary>
            public int NotedDir;
            public double NotedM = double.NaN;

            public readonly List<UnitAttempt> Window = new List<UnitAttempt>();
            public readonly List<UnitAttempt> TestPasses = new List<UnitAttempt>();
            /// <summary>The passes judged before a target survived, kept while it is reviewed afterwards.</summary>
            public List<UnitAttempt> MonitorBaseline;
            public readonly List<UnitAttempt> MonitorPasses = new List<UnitAttempt>();
            public int TestIncidents;
            public int ExcludedInRow;
            public readonly SortedDictionary<int, int> Excluded = new SortedDictionary<int, int>();
            public int OmittedExcludedSamples;
            public readonly List<EvidenceSample> ExcludedSamples = new List<EvidenceSample>();

            public int BlockedDir;
            public int BlockLeft;

            public AdaptiveEvidence Evidence;
            public string Explanation = "";
        }
    }
}
