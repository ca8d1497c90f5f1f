/*
 * Turns the merged symptoms of recent clean laps into setup advice and holds the published list
 * that the analyzer reads. Evaluate first checks whether a change is still in flight: a reverted
 * or pending advice, an advice matching the journal's pending entry, or a pending entry with no
 * advice shown. If so, it publishes only that change; otherwise it ranks the symptoms and picks,
 * for each, the first rule the regulation allows that is neither skipped in this run nor already
 * tried in the journal. The other usable rules become alternatives text. MarkApplied, Replace and
 * Reset change the list between evaluations, and each change of the list goes through Publish,
 * which keeps Alternatives aligned with Current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// Picks the rules for the merged symptoms and keeps the current advice. One change
    /// at a time: while a change is verified or awaits its revert, nothing new is proposed.
    /// Rules already tried on this track and car without a gain are passed over.
    /// </summary>
    public sealed class SetupAdvisor
    {
        private readonly SetupRuleTable _rules;
        private readonly CoachSettings _settings;
        /// <summary>
        /// Rule ids the user skipped; they stay excluded until Reset, which the analyzer calls when
        /// it switches track or car.
        /// </summary>
        private readonly HashSet<string> _skipped = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Replaced as a whole array by Publish and not changed in place here, so a reader going
        /// through Current sees either the old list or the new one.
        /// </summary>
        private SetupAdvice[] _current = new SetupAdvice[0];

        public SetupAdvisor(SetupRuleTable rules, CoachSettings settings)
        {
            // Without a table or settings the advisor falls back to defaults instead of failing.
            _rules = rules ?? new SetupRuleTable(null);
            _settings = settings ?? new CoachSettings();
        }

        /// <summary>The advice shown now, in report order.</summary>
        public SetupAdvice[] Current { get { return Volatile.Read(ref _current); } }

        internal SetupRuleTable Rules { get { return _rules; } }

        /// <summary>What else fit each advice, aligned with Current.</summary>
        internal string[] Alternatives { get; private set; } = new string[0];

        /// <summary>The symptoms the regulation left without an allowed change.</summary>
        internal string Held { get; private set; } = "";

        /// <summary>Records that the advice was applied at <paramref name="utc"/>: a pending
        /// journal entry, and the advice is verified from now on.</summary>
        public void MarkApplied(string id, DateTime utc, SetupJournal journal)
        {
            MarkApplied(id, utc, journal, null);
        }

        internal JournalEntry MarkApplied(string id, DateTime utc, SetupJournal journal, string note)
        {
            // Only advice currently shown can be applied. An unknown id, an advice without a rule
            // (a resumed change whose rule is not in the table) or a missing journal yields null
            // and writes nothing.
            var advice = Find(id);
            if (advice == null || advice.Rule == null || journal == null)
                return null;
            // The baseline is the merged symptom's magnitude; a resumed advice has no symptom, so
            // the baseline is NaN. An empty note falls back to the advice text.
            var entry = new JournalEntry
            {
                AdviceId = advice.Id,
                RuleId = advice.Rule.RuleId,
                Setting = advice.Rule.Setting,
                Direction = advice.Rule.Direction,
                Utc = utc.ToUniversalTime(),
                BaselineMetric = advice.Symptom != null ? advice.Symptom.Magnitude : double.NaN,
                Note = string.IsNullOrEmpty(note) ? advice.Text : note,
                Status = AdviceStatus.Applied
            };
            journal.Add(entry);
            // Once applied, only this advice stays shown, now Verifying, so Evaluate holds it
            // until the journal entry gets a verdict; the single blank keeps Alternatives aligned.
            Publish(new[] { advice.With(AdviceStatus.Verifying) }, new[] { "" });
            return entry;
        }

        internal SetupAdvice Find(string id)
        {
            foreach (var a in Current)
            {
                if (a != null && a.Id == id)
                    return a;
            }
            return null;
        }

        /// <summary>The rule is not proposed again for this track and car in this run.</summary>
        internal void Skip(string ruleId) { _skipped.Add(ruleId); }

        internal void Reset()
        {
            _skipped.Clear();
            Publish(new SetupAdvice[0], new string[0]);
            Held = "";
        }

        /// <summary>Replaces one advice (a verdict or a revert request) or drops it.</summary>
        internal void Replace(string id, SetupAdvice next)
        {
            var list = new List<SetupAdvice>();
            bool found = false;
            foreach (var a in Current)
            {
                // A matching entry is replaced or dropped. When none matched, the replacement goes
                // first, so a verdict or revert request heads the report.
                found |= a.Id == id;
                if (a.Id != id)
                    list.Add(a);
                else if (next != null)
                    list.Add(next);
            }
            if (!found && next != null)
                list.Insert(0, next);
            // Alternatives are blanked rather than carried over, since the list may have shrunk
            // and the old texts would no longer line up.
            var blank = new string[list.Count];
            for (int i = 0; i < blank.Length; i++)
                blank[i] = "";
            Publish(list.ToArray(), blank);
        }

        /// <summary>Builds the advice for the merged symptoms, or keeps the one change in
        /// flight (the pending entry, or a worse change awaiting its revert).</summary>
        internal void Evaluate(List<MergedSymptom> merged, DrivenAxle axle, SetupJournal journal, int brakeBalanceSign)
        {
            var pending = journal != null ? journal.Pending : null;
            foreach (var a in Current)
            {
                // The first advice that awaits a revert, waits for an experiment's second step or
                // matches the pending journal entry is published alone, and new symptoms are
                // ignored while it stands.
                if (a.Status == AdviceStatus.Reverted || a.Status == AdviceStatus.Pending || (pending != null && a.Id == pending.AdviceId))
                {
                    Publish(new[] { a }, new[] { "" });
                    return;
                }
            }
            // A pending entry with nothing shown for it, as after a switch reset the advisor, is
            // rebuilt from the journal so its verification stays visible.
            if (pending != null)
            {
                Publish(new[] { Resumed(pending) }, new[] { "" });
                return;
            }

            // Rules whose journaled outcome was Worse, NoChange or Reverted are not proposed again
            // for this track and car; since the journal is loaded from file, this holds across
            // runs.
            var tried = new HashSet<string>(StringComparer.Ordinal);
            if (journal != null)
            {
                foreach (var e in journal.Entries)
                {
                    if (e.Status == AdviceStatus.Worse || e.Status == AdviceStatus.NoChange || e.Status == AdviceStatus.Reverted)
                        tried.Add(e.RuleId);
                }
            }
            var ranked = new List<MergedSymptom>(merged ?? new List<MergedSymptom>());
            // Highest confidence first, then the symptom seen on the most laps, then enum order as
            // the tie-break; for example, two High symptoms seen on 4 and 6 laps put the 6-lap one
            // first.
            ranked.Sort((a, b) => a.Confidence != b.Confidence ? b.Confidence.CompareTo(a.Confidence)
                : a.LapsWithSymptom != b.LapsWithSymptom ? b.LapsWithSymptom.CompareTo(a.LapsWithSymptom)
                : a.Symptom.CompareTo(b.Symptom));

            var advice = new List<SetupAdvice>();
            var alternatives = new List<string>();
            var held = new List<string>();
            var regulation = _settings.SetupRegulation;
            foreach (var m in ranked)
            {
                // At least one advice is made even when SetupMaxAdvice is zero or negative.
                if (advice.Count >= Math.Max(1, _settings.SetupMaxAdvice))
                    break;
                var fits = _rules.For(m.Symptom, axle, regulation);
                // A symptom with no rule under the current regulation but with one under Free is
                // reported as held back instead of being dropped without a word.
                if (fits.Count == 0 && _rules.For(m.Symptom, axle, SetupRegulation.Free).Count > 0)
                    held.Add(SetupText.SymptomName(m.Symptom));
                SetupRule rule = null;
                var others = new List<string>();
                foreach (var r in fits)
                {
                    // The first usable rule in the table's order becomes the advice; later usable
                    // rules only feed its alternatives text.
                    if (_skipped.Contains(r.RuleId) || tried.Contains(r.RuleId))
                        continue;
                    if (rule == null)
                        rule = r;
                    else
                        others.Add(SetupText.SettingName(r.Setting) + ": " + SetupText.Step(r, brakeBalanceSign));
                }
                if (rule == null)
                    continue;
                // A rule already proposed keeps its id across laps, so the analyzer, which speaks
                // only when the top id changes, does not repeat it. A new rule gets its rule id
                // plus the UTC time to the second.
                var previous = FindRule(rule.RuleId);
                var id = previous != null ? previous.Id
                    : rule.RuleId + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                advice.Add(new SetupAdvice(id, SetupText.AdviceText(rule, m, axle, brakeBalanceSign),
                    SetupText.SpokenText(rule, m, brakeBalanceSign), rule, AdviceStatus.Proposed,
                    m.Confidence, m.ToObservation()));
                alternatives.Add(string.Join("; ", others.ToArray()));
            }
            Held = held.Count == 0 ? "" : "The " + regulation + " regulation leaves no allowed change for "
                                          + string.Join(", ", held.ToArray());
            Publish(advice.ToArray(), alternatives.ToArray());
        }

        /// <summary>The advice of a pending change known only from the journal.</summary>
        internal SetupAdvice Resumed(JournalEntry pending)
        {
            // The last rule with the id wins. If the table has none, the advice has no rule, so
            // MarkApplied refuses it and Verify cannot treat it as an experiment.
            SetupRule rule = null;
            foreach (var r in _rules.Rules)
            {
                if (r.RuleId == pending.RuleId)
                    rule = r;
            }
            // The empty spoken text keeps it from being said, and the confidence is Low because
            // journal entries carry none.
            return new SetupAdvice(pending.AdviceId, pending.Note, "", rule, AdviceStatus.Verifying,
                AdviceConfidence.Low, null);
        }

        private SetupAdvice FindRule(string ruleId)
        {
            foreach (var a in Current)
            {
                // Only proposed advice passes its id on; a verifying, pending or reverted advice
                // with the same rule is not reused.
                if (a.Rule != null && a.Rule.RuleId == ruleId && a.Status == AdviceStatus.Proposed)
                    return a;
            }
            return null;
        }

        private void Publish(SetupAdvice[] advice, string[] alternatives)
        {
            // Alternatives is set before the volatile write of the array, so a reader that reads
            // Current first and then Alternatives gets the matching texts.
            Alternatives = alternatives;
            Volatile.Write(ref _current, advice);
        }
    }
}
