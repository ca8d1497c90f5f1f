/*
 * Runs once per completed lap to drive the setup advisor and publish its state. Each clean lap
 * becomes a LapSample that does three things. It feeds the verification of a pending journal
 * change when the lap started after that change. It joins a short queue of recent laps that serves
 * as the baseline for the next change. It also joins the symptom window whose merged result the
 * advisor turns into advice. The user's apply, skip and revert calls update the journal, start or
 * stop verification and re-evaluate. Frames only store the wall clock and a session reset only
 * sets a flag, both through Interlocked, so the lap path does the clearing; new advice and revert
 * requests are queued to be spoken while stationary, and a SetupStatus is published to the board.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// The setup advisor's lap loop (after the handling, gearing and aero detectors): windows
    /// the clean laps' symptoms, lets the advisor pick the advice, verifies an applied change
    /// against the laps before it, says new advice while stationary and publishes SetupStatus.
    /// </summary>
    public sealed class SetupAdvisorAnalyzer : CoachAnalyzer
    {
        /// <summary>
        /// Base key for spoken advice; revert requests add a suffix so they are queued under their
        /// own key.
        /// </summary>
        private const string MessageKey = "setup:advice";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly SetupAdvisor _advisor;
        private readonly CoachSettings _settings;
        private readonly SymptomWindow _window = new SymptomWindow();
        /// <summary>
        /// The last clean laps, at most max(2, SetupVerifyLaps) of them, used as the baseline when
        /// a change is applied.
        /// </summary>
        private readonly Queue<LapSample> _recent = new Queue<LapSample>();
        /// <summary>
        /// Braking slip bias of each lap after a change; compared with the mean before it only for
        /// brake balance changes.
        /// </summary>
        private readonly List<double> _biasAfter = new List<double>();
        private List<MergedSymptom> _merged = new List<MergedSymptom>();
        private SetupJournal _journal;
        private Verification _verify;
        private double _biasBefore = double.NaN;
        private DrivenAxle _axle;
        private StatusBoard _board;
        private FeedbackChannel _feedback;
        /// <summary>
        /// Id of the advice last queued for speech, so an unchanged top advice is said once.
        /// </summary>
        private string _spokenId = "";
        private string _verifyText = "";
        private string _brakeText = "";
        private int _lapNumber;
        /// <summary>
        /// Wall time in ms kept as the bits of a double, so OnFrame and the lap path can exchange
        /// it atomically through Interlocked on a long.
        /// </summary>
        private long _wallBits;
        /// <summary>
        /// Set to 1 by a session reset and swapped back to 0 by the next lap, so the clearing
        /// happens in the lap path.
        /// </summary>
        private int _resetRequested;

        public SetupAdvisorAnalyzer(SetupAdvisor advisor, CoachSettings settings)
        {
            _advisor = advisor ?? throw new ArgumentNullException(nameof(advisor));
            _settings = settings ?? new CoachSettings();
        }

        public override string Name => "SetupAdvisorAnalyzer";
        public override int Order => 470;

        /// <summary>True for the symptoms the handling detectors measure; gearing and aero
        /// symptoms report their own coverage.</summary>
        public static bool IsHandling(SetupSymptom symptom)
        {
            // Gearing and aero symptoms are listed here; any other value counts as handling.
            switch (symptom)
            {
                case SetupSymptom.RevLimiterOnStraight:
                case SetupSymptom.TopGearTooLong:
                case SetupSymptom.GearTooLongOnExit:
                case SetupSymptom.UpshiftBeforeBraking:
                case SetupSymptom.RevDropTooLarge:
                case SetupSymptom.CornerBetweenGears:
                case SetupSymptom.DownforceTrimCandidate:
                case SetupSymptom.DownforceAddCandidate:
                    return false;
                default:
                    return true;
            }
        }

        public override void OnAttached(CoachServices services)
        {
            if (services == null)
                return;
            _board = services.Board;
            _feedback = services.Feedback;
        }

        public override void OnSessionReset()
        {
            Interlocked.Exchange(ref _resetRequested, 1);
        }

        public override void OnFrame(FrameContext ctx)
        {
            if (ctx != null)
                Interlocked.Exchange(ref _wallBits, BitConverter.DoubleToInt64Bits(ctx.WallTimeMs));
        }

        public override void OnLapCompleted(LapContext ctx)
        {
            if (ctx == null || ctx.Lap == null)
                return;
            // Board and feedback from the lap context override those from OnAttached, so either
            // source works.
            if (ctx.Board != null)
                _board = ctx.Board;
            if (ctx.Feedback != null)
                _feedback = ctx.Feedback;
            // A requested reset clears the laps and merged symptoms but keeps the journal and the
            // advisor's current list.
            if (Interlocked.Exchange(ref _resetRequested, 0) != 0)
            {
                _window.Clear();
                _recent.Clear();
                _merged = new List<MergedSymptom>();
            }
            var lap = ctx.Lap;
            _lapNumber = lap.LapNumber;
            var track = lap.Track ?? TrackKey.Unknown;
            var car = lap.Car ?? CarIdentity.Unknown;
            // A different track or car loads that pair's journal and resets the advisor, so advice
            // and verification follow the new pair.
            if (_journal == null || !_journal.Track.Equals(track) || !_journal.Car.Equals(car))
                Switch(ctx.Store, track, car);
            if (ctx.Persistent != null)
                ctx.Persistent.Set(_journal);
            if (ctx.Kinematics != null)
                _axle = ctx.Kinematics.DrivenAxle;
            // Dirty laps and a disabled advisor add nothing to verification or the window; only
            // the status is refreshed.
            if (!_settings.SetupAdvisorEnabled || !lap.IsClean)
            {
                Publish();
                return;
            }

            var set = ctx.Results != null ? ctx.Results.Get<SymptomSet>() : null;
            var sample = new LapSample
            {
                Metrics = ctx.Results != null ? ctx.Results.Get<HandlingLapMetrics>() : null,
                Measurements = set,
                LapTimeMs = lap.LapTimeMs > 0 ? lap.LapTimeMs : -1
            };
            if (set != null)
                sample.Observations.AddRange(set.All);

            // A pending entry other than the one being verified starts a fresh verification with
            // the queued laps as baseline; with no pending entry, verification stops.
            var pending = _journal.Pending;
            if (pending == null)
                _verify = null;
            else if (_verify == null || _verify.Entry != pending)
                _verify = Start(pending);
            // The lap's start is its recorded time minus its trace duration. Only laps that began
            // at or after the change count as after-change laps; for example, a 90 s lap recorded
            // 60 s after the change began 30 s before it and is left out.
            var startUtc = lap.RecordedUtc.ToUniversalTime().AddSeconds(lap.Trace != null ? -lap.Trace.DurationS : 0.0);
            if (_verify != null && startUtc >= pending.Utc)
                Verify(sample);

            // Queued after Start and Verify, so a change found pending on this lap takes its
            // baseline only from earlier laps.
            _recent.Enqueue(sample);
            while (_recent.Count > Math.Max(2, _settings.SetupVerifyLaps))
                _recent.Dequeue();
            _window.Add(sample.Observations, Math.Max(2, _settings.SetupMinLaps));
            _merged = _window.Merge(_settings);
            Evaluate();
        }

        /// <summary>The user applied the advice: journal it and verify from now on.</summary>
        public void MarkApplied(string id, DateTime utc, string note)
        {
            if (_journal == null)
                return;
            var entry = _advisor.MarkApplied(id, utc, _journal, note);
            if (entry == null)
                return;
            // Verification starts at once with the queued laps as its baseline, and the window is
            // cleared so symptoms from before the change do not drive new advice.
            _verify = Start(entry);
            _window.Clear();
            _merged = new List<MergedSymptom>();
            _verifyText = "Verifying " + entry.Note + ": 0 of " + Need().ToString(Inv) + " clean laps after the change";
            Publish();
        }

        /// <summary>The user skipped the advice, stopped its experiment or kept a worse change.</summary>
        public void MarkSkipped(string id, DateTime utc)
        {
            var advice = _advisor.Find(id);
            if (advice == null)
                return;
            var pending = _journal != null ? _journal.Pending : null;
            // Skipped takes the entry out of Pending, which holds only Applied or Verifying, so
            // the advisor no longer holds it.
            if (pending != null && pending.AdviceId == id)
            {
                pending.Status = AdviceStatus.Skipped;
                _journal.Save();
                _verify = null;
                _verifyText = "Stopped: " + pending.Note;
            }
            // The rule is barred only until the next reset; a Skipped entry is not among the
            // outcomes Evaluate counts as tried.
            if (advice.Rule != null)
                _advisor.Skip(advice.Rule.RuleId);
            _advisor.Replace(id, null);
            Evaluate();
        }

        /// <summary>The user undid the change, pending or found worse.</summary>
        public void MarkReverted(string id, DateTime utc)
        {
            if (_journal == null)
                return;
            var pending = _journal.Pending;
            // The last journal entry for the id decides. The pending one is marked Reverted in
            // place, while a finished one, such as a change found Worse, gets a new Reverted entry
            // appended.
            JournalEntry last = null;
            foreach (var e in _journal.Entries)
            {
                if (e.AdviceId == id)
                    last = e;
            }
            if (last == null)
                return;
            if (last == pending)
            {
                pending.Status = AdviceStatus.Reverted;
                _journal.Save();
                _verify = null;
            }
            else
            {
                _journal.Add(new JournalEntry
                {
                    AdviceId = last.AdviceId, RuleId = last.RuleId, Setting = last.Setting,
                    Direction = last.Direction, Utc = utc.ToUniversalTime(), Note = "Undone: " + last.Note,
                    Status = AdviceStatus.Reverted
                });
            }
            _verifyText = "Undone: " + last.Note;
            // Dropping the advice ends the hold in Evaluate, and the Reverted entry marks the rule
            // as tried, so it is not proposed again.
            _advisor.Replace(id, null);
            Evaluate();
        }

        /// <summary>Re-reads the live settings (switch, regulation, assists) and republishes.</summary>
        public void RefreshSettings()
        {
            Evaluate();
        }

        private void Switch(FileStore store, TrackKey track, CarIdentity car)
        {
            // The queues belong to the old pair, so a pending change resumes with the journal's
            // baseline: no laps of this pair are queued yet.
            _journal = SetupJournal.Load(store, track, car);
            _window.Clear();
            _recent.Clear();
            _merged = new List<MergedSymptom>();
            _advisor.Reset();
            var pending = _journal.Pending;
            _verify = pending != null ? Verification.Resume(pending, _advisor.Rules) : null;
            _biasAfter.Clear();
            _biasBefore = double.NaN;
            _verifyText = pending != null ? "Verifying " + pending.Note : "";
            _brakeText = "";
            _spokenId = "";
        }

        /// <summary>
        /// Verification needs at least two clean laps after a change, whatever SetupVerifyLaps
        /// says.
        /// </summary>
        private int Need() { return Math.Max(2, _settings.SetupVerifyLaps); }

        /// <summary>Verification of a change, with the clean laps before it as the baseline
        /// (the journal's baseline when none are known).</summary>
        private Verification Start(JournalEntry entry)
        {
            // Resume gives the journal's baseline. When laps are queued, their metrics replace it,
            // their lap times join the lap-time baseline, and the verification is no longer
            // flagged as resumed.
            var v = Verification.Resume(entry, _advisor.Rules);
            v.Advice = _advisor.Find(entry.AdviceId);
            _biasAfter.Clear();
            var bias = new List<double>();
            if (_recent.Count > 0)
            {
                v.Resumed = false;
                v.BaselineMetric.Clear();
                foreach (var s in _recent)
                {
                    v.BaselineMetric.Add(Verification.Metric(s.Observations, v.Symptom));
                    if (s.LapTimeMs > 0)
                        v.BaselineLapMs.Add(s.LapTimeMs);
                    if (s.Metrics != null && !double.IsNaN(s.Metrics.BrakeSlipBias))
                        bias.Add(s.Metrics.BrakeSlipBias);
                }
            }
            _biasBefore = Verification.Mean(bias);
            return v;
        }

        private void Verify(LapSample sample)
        {
            var v = _verify;
            var entry = v.Entry;
            // Each after-change lap adds its symptom metric, its lap time when known and its
            // braking slip bias.
            v.AfterMetric.Add(Verification.Metric(sample.Observations, v.Symptom));
            if (sample.LapTimeMs > 0)
                v.AfterLapMs.Add(sample.LapTimeMs);
            if (sample.Metrics != null && !double.IsNaN(sample.Metrics.BrakeSlipBias))
                _biasAfter.Add(sample.Metrics.BrakeSlipBias);
            if (v.AfterMetric.Count < Need())
            {
                // The status moves from Applied to Verifying on the first after-change lap only,
                // so the file is saved once rather than on every lap.
                if (entry.Status != AdviceStatus.Verifying)
                {
                    entry.Status = AdviceStatus.Verifying;
                    _journal.Save();
                }
                _verifyText = "Verifying " + entry.Note + ": " + v.AfterMetric.Count.ToString(Inv) + " of "
                              + Need().ToString(Inv) + " clean laps after the change";
                return;
            }
            double lapDeltaMs, change;
            // Writing the verdict over Verifying takes the entry out of Pending unless the verdict
            // is itself Applied or Verifying.
            var verdict = v.Decide(out lapDeltaMs, out change);
            entry.Status = verdict;
            _journal.Save();
            _verify = null;
            // The symptom change prints as a signed whole percent and the lap delta in seconds;
            // for example, a change of -0.25 and a delta of 412 ms give "symptom -25%, laps +0.412
            // s". The lap part is left out when the delta is NaN.
            _verifyText = string.Format(Inv, "{0}: {1} (symptom {2:+0;-0;0}%{3})", entry.Note, verdict, change * 100.0,
                double.IsNaN(lapDeltaMs) ? "" : string.Format(Inv, ", laps {0:+0.000;-0.000;0.000} s", lapDeltaMs / 1000.0));
            if (entry.Setting == SetupSetting.BrakeBalance)
            {
                _brakeText = string.Format(Inv, "Brake balance step {0}: braking slip bias (front minus rear) {1:0.000} before, {2:0.000} after",
                    verdict, _biasBefore, Verification.Mean(_biasAfter));
            }
            var advice = _advisor.Find(entry.AdviceId) ?? _advisor.Resumed(entry);
            if (verdict != AdviceStatus.Worse)
            {
                // An experiment's verified first step waits for its second.
                bool experiment = advice.Rule != null && (advice.Rule.Disputed || advice.Rule.Direction == SetupDirection.Experiment)
                                  && new List<JournalEntry>(_journal.Entries).Find(e => e.AdviceId == entry.AdviceId) == entry;
                // The experiment case holds when the rule is disputed or experimental and this
                // entry is the first journal entry with this advice id. Its advice stays as
                // Pending, which Evaluate holds; any other non-worse verdict drops the advice.
                _advisor.Replace(entry.AdviceId, experiment ? advice.With(AdviceStatus.Pending) : null);
                return;
            }
            // A worse change stays shown as Reverted, which holds new advice until the user undoes
            // it, and a revert request is queued for speech.
            _advisor.Replace(entry.AdviceId, advice.With(AdviceStatus.Reverted));
            var text = "Setup change made it worse: undo the " + SetupText.SpokenSettingName(entry.Setting) + " change.";
            Say(MessageKey + ":revert", text, text);
        }

        private void Evaluate()
        {
            if (_settings.SetupAdvisorEnabled)
            {
                _advisor.Evaluate(_merged, _axle, _journal, 0);
                SetupAdvice top = Top(_advisor.Current);
                // Only a proposed top advice whose id differs from the last one said is spoken, so
                // verifying, pending or reverted advice is not said here.
                if (top != null && top.Id != _spokenId)
                {
                    _spokenId = top.Id;
                    Say(MessageKey, top.Spoken, top.Text);
                }
            }
            Publish();
        }

        private static SetupAdvice Top(SetupAdvice[] current)
        {
            foreach (var a in current)
            {
                if (a.Status == AdviceStatus.Proposed)
                    return a;
            }
            return null;
        }

        /// <summary>Setup sentences are said word for word, only while stationary.</summary>
        private void Say(string key, string spoken, string display)
        {
            var feedback = _feedback;
            // Nothing is queued without a feedback channel or spoken text; advice resumed from the
            // journal has no spoken text.
            if (feedback == null || string.IsNullOrEmpty(spoken))
                return;
            feedback.Enqueue(new FeedbackMessage(key, FeedbackTopic.Setup, FeedbackPriority.Advice, false, -1,
                _lapNumber, spoken, display, BitConverter.Int64BitsToDouble(Interlocked.Read(ref _wallBits)),
                _settings.StationaryMessageMaxAgeMs, FeedbackWindow.Stationary, Earcon.None));
        }

        private void Publish()
        {
            var board = _board;
            if (board == null)
                return;
            bool enabled = _settings.SetupAdvisorEnabled;
            // A disabled advisor publishes no advice, alternatives or summary, while the pending
            // change, verification text and journal still show.
            var advice = enabled ? _advisor.Current : new SetupAdvice[0];
            var top = Top(advice);
            var pending = _journal != null ? _journal.Pending : null;
            string awaiting = "";
            // The last reverted advice with a rule names the change awaiting its revert.
            foreach (var a in advice)
            {
                if (a.Status == AdviceStatus.Reverted && a.Rule != null)
                    awaiting = a.Rule.RuleId;
            }
            var summary = new List<string>();
            foreach (var m in _merged)
            {
                var corners = SetupText.CornerList(m.Corners);
                summary.Add(SetupText.SymptomName(m.Symptom) + (corners.Length > 0 ? " at " + corners : "") + " ("
                            + m.LapsWithSymptom.ToString(Inv) + " of " + m.LapsObserved.ToString(Inv) + " laps)");
            }
            if (enabled && _advisor.Held.Length > 0)
                summary.Add(_advisor.Held);
            // Confidence shows as strong, moderate or weak; Low and any other value map to weak.
            board.Publish(new SetupStatus
            {
                Enabled = enabled,
                AdviceCount = advice.Length,
                Advice = advice,
                AlternativeText = enabled ? _advisor.Alternatives : new string[0],
                TopAdviceId = top != null ? top.Id : "",
                TopAdvice = top != null ? top.Text : "",
                TopConfidence = top == null ? "" : top.Confidence == AdviceConfidence.High ? "strong"
                    : top.Confidence == AdviceConfidence.Medium ? "moderate" : "weak",
                PendingChange = pending != null ? pending.Note : "",
                PendingAdviceId = pending != null ? pending.AdviceId : "",
                VerifyText = _verifyText,
                BrakeBalanceText = _brakeText,
                AwaitingRevertId = awaiting,
                TrackCarText = _journal == null ? "" : _journal.Track.DisplayName + ", " + _journal.Car.Name + ": " + AxleText(_axle),
                Regulation = _settings.SetupRegulation.ToString(),
                HandlingSummary = enabled ? string.Join("; ", summary.ToArray()) : "",
                Journal = _journal != null ? new List<JournalEntry>(_journal.Entries).ToArray() : new JournalEntry[0]
            });
        }

        private static string AxleText(DrivenAxle axle)
        {
            switch (axle)
            {
                case DrivenAxle.Front: return "front-wheel drive";
                case DrivenAxle.Rear: return "rear-wheel drive";
                case DrivenAxle.All: return "four-wheel drive";
                // An unknown axle is labelled as assumed rear-wheel drive.
                default: return "driven axle unknown, rear-wheel drive assumed";
            }
        }
    }
}
