/*
 * Turns frames, lap completions, feedback events, brake grades and adaptive decisions into
 * session-journal records and status-board updates. Feedback and grades arrive in bounded
 * concurrent queues, and mode time accumulates in interlocked microsecond counters; journal writes
 * for frames, resets and annotations are posted to the owned worker, or run inline when no worker
 * is attached. Two ordinals track sessions: _ordinal advances on the caller's side at each reset,
 * while _workerOrdinal advances only when CloseOnWorker seals a session, so posted work tagged
 * with an older ordinal is ignored. Each lap pass records the lap, converts matching feedback into
 * evidence, then folds in grades, decisions, activity time and a checkpoint before republishing
 * status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SyvoNor.Core
{
    /// <summary>Bounded read-only facts published by the owned journal worker for status/diagnostics.</summary>
    public sealed class JournalAnalyzer : CoachAnalyzer
    {
        public override string Name { get { return "Journal"; } }

        public override int Order { get { return 950; } }

        /// <summary>
        /// OnFrame posts a flush at most once per 5 s of wall time, and only that often while
        /// feedback is queued.
        /// </summary>
        private const double FlushEveryMs = 5000.0;   // ms - status/durability checkpoints on the owned journal worker
        /// <summary>
        /// With an empty feedback inbox the flush waits 60 s, so mode time still reaches the
        /// journal during quiet driving.
        /// </summary>
        private const double ActivityEveryMs = 60000.0;      // ms - mode-time accounting does not need UI/sim cadence
        /// <summary>
        /// Cap shared by the feedback and grade queues; once exceeded, entries are removed from the
        /// head, so the oldest are lost first.
        /// </summary>
        private const int MaxInbox = 4096;
        /// <summary>Injected test cues use this key prefix and are never journaled.</summary>
        private const string TestKeyPrefix = "test:";

        private readonly CoachSettings _s;
        private readonly SessionJournal _journal;
        private WorkQueue _worker;
        private StatusBoard _board;

        /// <summary>True once driving has begun in the current session - distinguishes reset-while-parked from startup.</summary>
        private bool _begun;

        /// <summary>Set by <see cref="NoteGameStopped"/> - one close per stop, not one per tick.</summary>
        private bool _stopped;

        /// <summary>Mode-time accounting (plain counters; observational, never feeds another decision).</summary>
        private long _drivingUs, _pausedUs, _replayUs, _otherUs;
        /// <summary>
        /// Nonzero only during a lap pass, so decisions flushed there are filed under that lap's
        /// generation instead of _workerOrdinal.
        /// </summary>
        private int _processingGeneration;
        private readonly ConcurrentQueue<FeedbackLifecycleEvent> _inbox = new ConcurrentQueue<FeedbackLifecycleEvent>();
        private readonly ConcurrentQueue<BrakeGradeObservation> _grades = new ConcurrentQueue<BrakeGradeObservation>();
        private CoachLog _log = CoachLog.Null;
        /// <summary>
        /// Default physics era, used for laps that carry none.
        /// </summary>
        private string _era = "";
        /// <summary>
        /// Caller-side session ordinal, starting at 1; incremented by OnSessionReset and captured
        /// into each posted close or begin.
        /// </summary>
        private int _ordinal = 1;
        /// <summary>
        /// NaN makes the first frame's delta NaN, which fails the delta &gt; 0 test, so no time is
        /// counted for it.
        /// </summary>
        private double _prevWallMs = double.NaN;
        /// <summary>
        /// Negative infinity makes the first enabled frame pass both throttle checks and flush
        /// immediately.
        /// </summary>
        private double _lastFlushMs = double.NegativeInfinity;
        private double _lastActivityMs = double.NegativeInfinity;
        /// <summary>
        /// Adaptive decisions waiting for a lap pass or an immediate flush.
        /// </summary>
        private readonly List<AdaptiveDecision> _decisions = new List<AdaptiveDecision>();
        /// <summary>
        /// Worker-side ordinal of the session the journal is currently writing; changed only in
        /// CloseOnWorker.
        /// </summary>
        private int _workerOrdinal = 1;
        /// <summary>
        /// _activitySession is the journal session id the base belongs to; _activityBase holds the
        /// totals when that session was first seen, _activityLast the latest totals, indexed
        /// driving, paused, replay, other, in milliseconds.
        /// </summary>
        private string _activitySession = "";
        private long[] _activityBase = new long[4], _activityLast = new long[4];

        public JournalAnalyzer(CoachSettings settings, SessionJournal journal)
        {
            _s = settings ?? throw new ArgumentNullException(nameof(settings));
            _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        }

        public SessionJournal Journal { get { return _journal; } }

        public override void OnAttached(CoachServices services)
        {
            _worker = services.Worker;
            _board = services.Board;
            _log = services.Log ?? CoachLog.Null;
            _era = services.PhysicsEra ?? "";
            // Journal recovery and the first status publish go to the worker, or run inline when
            // none is attached.
            Post(() => { _journal.Recover(); Publish(); });
        }

        /// <summary>Completion-time brake grade, separate from post-lap lifecycle.</summary>
        public void OnBrakeGrade(BrakeGradeObservation observation)
        {
            // Grades are dropped outright while journaling is disabled.
            if (observation == null || !_s.JournalEnabled) return;
            _grades.Enqueue(observation);
            while (_grades.Count > MaxInbox) { _grades.TryDequeue(out var _); }
        }

        /// <summary>Feedback event from the engine (possibly another thread). Enqueue only; drained on the journal worker.</summary>
        public void OnFeedback(FeedbackLifecycleEvent ev)
        {
            if (ev == null || !_s.JournalEnabled) return;
            // Only the coach's own voice is an evidence delivery - and injected test cues
            // (test:* keys) are never a driving observation.
            var msg = ev.Message;
            // Events without a message pass through; a message is dropped when it is not coaching
            // or its key starts with test:.
            if (msg != null && (!msg.Coaching || msg.Key.StartsWith(TestKeyPrefix, StringComparison.Ordinal))) return;
            _inbox.Enqueue(ev);
            while (_inbox.Count > MaxInbox) { _inbox.TryDequeue(out var _); }
        }

        /// <summary>One decision-ledger entry from the corner analytics (engine thread).</summary>
        public void OnAdaptiveDecision(AdaptiveDecision d)
        {
            if (d == null || !_s.JournalEnabled) return;
            _decisions.Add(d);
            // A decision tied to a lap waits for that lap's processing pass; one without a lap is recorded now.
            if (!string.IsNullOrEmpty(d.LapId)) return;
            // Writes every pending decision, including lap-tied ones queued earlier, under the
            // processing or worker generation.
            FlushDecisions();
            _journal.Checkpoint();
        }

        /// <summary>Records an explicit driver/model observation. It has no confidence or weight.</summary>
        public void Annotate(JournalAnnotation annotation)
        {
            if (annotation == null) return;
            // A default timestamp is replaced before posting, so the note keeps its request time
            // rather than the time the worker runs it.
            if (annotation.CreatedUtc == DateTime.MinValue) annotation.CreatedUtc = DateTime.UtcNow;
            // An empty id from the journal means no session was open; the note is then only
            // logged.
            Post(() => { if (_journal.Annotate(annotation).Length == 0) _log.Info("Journal: a " + annotation.Kind + " note had no session to attach to"); });
        }

        /// <summary>The driver's explicit reset: close this coaching session now, start a fresh one later.
        /// Active laps/comparison are not disturbed.</summary>
        public void EndSession()
        {
            // Totals and ordinal are captured now on the caller, so the worker closes the session
            // that was open at request time. Passing the same ordinal as next leaves
            // _workerOrdinal and the activity bookkeeping unchanged.
            var totals = Totals();
            int ended = System.Threading.Volatile.Read(ref _ordinal);
            Post(() => CloseOnWorker(ended, totals, JournalEndReason.EndedByDriver, ended));
        }

        /// <summary>Synchronous close on shutdown while the journal record still holds.</summary>
        public void Shutdown() => CloseOnWorker(
            System.Threading.Volatile.Read(ref _ordinal), Totals(),
            JournalEndReason.PluginStopped, System.Threading.Volatile.Read(ref _ordinal));

        /// <summary>The driver left the game: close the session with reason GameStopped and
        /// stop counting mode time while nobody is on track. The actual
        /// close is done on the journal worker so it never races lap processing.</summary>
        public void NoteGameStopped()
        {
            // Repeated stop notifications close only once; the flag is cleared again by
            // OnSessionReset or when driving begins.
            if (_stopped) return;
            _stopped = true;
            // A NaN previous time makes the next frame's delta NaN, so time away from the game is
            // not counted.
            _prevWallMs = double.NaN;
            var totals = Totals();
            int ended = _ordinal;
            Post(() => CloseOnWorker(ended, totals, JournalEndReason.GameStopped, ended));
        }

        /// <summary>The orchestrator's delayed source-rollback close (already beyond its settle window).</summary>
        public override void OnSessionReset()
        {
            // Totals are captured before the counters are zeroed, so the closed session gets its
            // full time and the new one starts at zero.
            var totals = Totals();
            int ended = _ordinal;
            // ended is the old ordinal and next the incremented one; e.g. with _ordinal at 3,
            // session 3 is closed and the worker moves to 4.
            int next = System.Threading.Interlocked.Increment(ref _ordinal);
            System.Threading.Interlocked.Exchange(ref _drivingUs, 0L);
            System.Threading.Interlocked.Exchange(ref _pausedUs, 0L);
            System.Threading.Interlocked.Exchange(ref _replayUs, 0L);
            System.Threading.Interlocked.Exchange(ref _otherUs, 0L);
            // Clearing _begun lets the next Driving frame post a Begin for the new ordinal.
            _begun = false;
            _stopped = false;
            _prevWallMs = double.NaN;
            Post(() => CloseOnWorker(ended, totals, JournalEndReason.SessionReset, next));
        }

        public override void OnFrame(FrameContext ctx)
        {
            if (!_s.JournalEnabled) return;
            double now = ctx.WallTimeMs;
            double delta = now - _prevWallMs;
            _prevWallMs = now;
            // Deltas over one second are not counted, and neither are NaN or negative ones after a
            // reset or clock jump; e.g. a 16.7 ms frame adds 16700 µs to the current state's
            // counter.
            if (delta > 0.0 && delta <= 1000.0)  // skip long gaps
            {
                long us = (long)Math.Round(delta * 1000.0);
                switch (ctx.Session)
                {
                    case SessionState.Driving: System.Threading.Interlocked.Add(ref _drivingUs, us); break;
                    case SessionState.Paused: System.Threading.Interlocked.Add(ref _pausedUs, us); break;
                    case SessionState.ReplayOrDemo: System.Threading.Interlocked.Add(ref _replayUs, us); break;
                    // Any state other than driving, paused or replay is counted as other time.
                    default: System.Threading.Interlocked.Add(ref _otherUs, us); break;
                }
            }
            // On the first Driving frame of a session, track, car, ordinal and time are captured
            // here, and the journal session is opened on the worker.
            if (!_begun && ctx.Session == SessionState.Driving)
            {
                _begun = true;
                _stopped = false;
                var track = ctx.Track ?? TrackKey.Unknown;
                var car = ctx.Car ?? CarIdentity.Unknown;
                int readyFirstSession = System.Threading.Volatile.Read(ref _ordinal);
                var readyUtc = DateTime.UtcNow;
                Post(() =>
                {
                    // When the caller has moved past the worker's session without a worker-side
                    // close, that session is closed first using the last activity totals; e.g.
                    // ready 4 with worker 3 closes 3 as SessionReset and advances to 4.
                    if (readyFirstSession > _workerOrdinal)
                        CloseOnWorker(
                            _workerOrdinal, _activityLast,
                            JournalEndReason.SessionReset, readyFirstSession);
                    // A Begin for an ordinal older than the worker's session is stale and skipped.
                    if (readyFirstSession < _workerOrdinal) return;
                    // Unknown track and car get empty display names rather than placeholder text.
                    _journal.Begin(readyFirstSession, readyUtc, track.Value,
                        track.IsUnknown ? "" : track.DisplayName, car.Key,
                        car.Key == CarIdentity.Unknown.Key ? "" : car.Name, _era);
                    Publish();
                });
            }
            if (now - _lastFlushMs < FlushEveryMs) return;
            if (_inbox.IsEmpty && now - _lastActivityMs < ActivityEveryMs) return;
            // Both stamps move together, so any flush also restarts the 60 s quiet interval.
            _lastFlushMs = now;
            _lastActivityMs = now;
            var totals = Totals();
            int session = _ordinal;
            Post(() => Flush(session, totals));
        }

        /// <summary>
        /// Snapshot of the four counters in milliseconds (µs / 1000, truncated), ordered driving,
        /// paused, replay, other. Each call builds a new array, so posted work holds its own
        /// snapshot.
        /// </summary>
        private long[] Totals() => new long[]
        {
            System.Threading.Interlocked.Read(ref _drivingUs) / 1000L,
            System.Threading.Interlocked.Read(ref _pausedUs) / 1000L,
            System.Threading.Interlocked.Read(ref _replayUs) / 1000L,
            System.Threading.Interlocked.Read(ref _otherUs) / 1000L
        };

        /// <summary>
        /// Runs work on the worker when one is attached, otherwise synchronously on the calling
        /// thread.
        /// </summary>
        private void Post(Action work)
        {
            var worker = _worker;
            if (worker != null) { worker.Post(work); return; }
            work();
        }

        public override void OnLapCompleted(LapContext ctx)
        {
            if (ctx == null || ctx.Lap == null) return;
            // With journaling off, pending feedback and decisions are discarded so they are not
            // written after re-enabling, and status is still published.
            if (!_s.JournalEnabled)
            {
                while (_inbox.TryDequeue(out var _)) { }
                _decisions.Clear();
                Publish(ctx.Board);
                return;
            }
            var lap = ctx.Lap;
            // Laps without a generation are credited to the worker's current session.
            int generation = lap.SessionGeneration > 0 ? lap.SessionGeneration : _workerOrdinal;
            // A lap from a newer generation first seals the worker's session; e.g. generation 5
            // while the worker holds 4 closes 4 and advances to 5.
            if (generation > _workerOrdinal)
                CloseOnWorker(_workerOrdinal, _activityLast, JournalEndReason.SessionReset, generation);
            // Held for the whole pass so FlushDecisions files decisions under this lap's
            // generation; reset to 0 at the end.
            _processingGeneration = generation;
            var adaptive = ctx.Results == null ? null : ctx.Results.Get<AdaptiveLapEvidence>();
            var corners = ctx.Results == null ? null : ctx.Results.Get<CornerMetricsSet>();
            var reference = ctx.Reference;
            var track = lap.Track ?? TrackKey.Unknown;
            var car = lap.Car ?? CarIdentity.Unknown;
            var input = new JournalLapInput
            {
                SessionOrdinal = generation,
                SourceAttemptId = EvidenceSnapshots.SourceId(lap),
                AttemptEnd = lap.AttemptEnd,
                GameContext = lap.GameContext,
                SegmentContextId = lap.SegmentContextId,
                LapNumber = lap.LapNumber,
                RecordedUtc = lap.RecordedUtc,
                LapTimeMs = lap.LapTimeMs,
                TimeSource = lap.TimeSource,
                Flags = lap.Flags,
                Track = track.Value,
                TrackName = track.IsUnknown ? "" : track.DisplayName,
                Car = car.Key,
                CarName = car.Key == CarIdentity.Unknown.Key ? "" : car.Name,
                PhysicsEra = string.IsNullOrEmpty(lap.PhysicsEra) ? _era : lap.PhysicsEra,
                ContextId = adaptive == null ? "" : adaptive.ContextId,
                SourceLapId = adaptive == null ? lap.AttemptId : adaptive.LapId,
                ReferenceId = ReferenceId(reference),
                ReferenceSource = ReferenceSource(reference),
                Events = EventText(ctx.Events),
                Units = Units(adaptive, corners)
            };
            // The journal's lap id and the session id, looked up by generation and source attempt,
            // are carried into the evidence inputs.
            string lapId = _journal.RecordLap(input);
            string sessionId = _journal.SessionIdForGeneration(generation, EvidenceSnapshots.SourceId(lap));
            // Pending decisions are written before feedback evidence, under this lap's generation.
            FlushDecisions();
            // Drained once; the same batch becomes evidence below and is then applied as feedback.
            var events = Drain();
            var board = ctx.Board ?? _board;
            bool clean = lap.IsClean;
            // Board statuses are attached only when their lap number matches this lap; Fresh turns
            // stale ones into null.
            var inputs = new MessageEvidenceInputs
            {
                SessionId = sessionId,
                LapId = lapId,
                SourceLapId = EvidenceSnapshots.SourceId(lap),
                Windows = ctx.Results?.Get<ProducerEvidenceWindows>(),
                RecordedUtc = lap.RecordedUtc,
                LapClean = clean,
                LapExclusion = clean ? "" : "not clean",
                ContextId = input.ContextId,
                ReferenceId = input.ReferenceId,
                ReferenceSource = input.ReferenceSource,
                CornerLapsToConfirm = _s.CornerLapsToConfirm,
                BrakeTechniqueLapsToConfirm = _s.BrakeTechniqueMinLaps,
                Corners = corners,
                CornerStatus = Fresh(board == null ? null : board.Get<CornerStatus>(), s => s.LapNumber, lap.LapNumber),
                Throttle = Fresh(board == null ? null : board.Get<ThrottleStatus>(), s => s.LapNumber, lap.LapNumber),
                BrakeTechnique = Fresh(board == null ? null : board.Get<BrakeTechniqueStatus>(), s => s.LapNumber, lap.LapNumber)
            };
            foreach (var ev in events)
            {
                // Only events in the default lifecycle state for this lap become evidence; every
                // drained event still reaches ApplyFeedback below.
                if (ev.State != default || ev.Message.LapNumber != lap.LapNumber) continue;
                // A nonzero generation or a nonempty source lap id on the message must match this
                // lap; zero or empty means unknown and passes.
                if (ev.Message.SourceSessionGeneration > 0 && ev.Message.SourceSessionGeneration != generation) continue;
                if (ev.Message.SourceLapId.Length > 0 && ev.Message.SourceLapId != EvidenceSnapshots.SourceId(lap)) continue;
                var evidence = EvidenceRules.FromMessage(ev.Message, inputs);
                if (evidence != null) _journal.AddEvidence(evidence, generation);
            }
            // Brake grades are written under their own recorded generation, not this lap's.
            FlushGrades();
            var practice = ctx.Results?.Get<PracticeLapEvidence>();
            if (practice?.Evidence != null) _journal.AddEvidence(practice.Evidence, generation);
            var challenge = ctx.Results?.Get<ChallengeAttemptEvidence>();
            if (challenge?.Evidence != null) _journal.AddEvidence(challenge.Evidence, generation);
            foreach (var ev in events) _journal.ApplyFeedback(ev);
            // Activity is applied only when lap, worker and caller agree on the session, so a lap
            // arriving after a reset does not write the new session's counters into the old one.
            if (generation == _workerOrdinal && System.Threading.Volatile.Read(ref _ordinal) == _workerOrdinal)
                ApplyActivity(Totals());
            _journal.Checkpoint();
            Publish(board);
            _processingGeneration = 0;
        }

        /// <summary>
        /// Attempts take the same path as laps.
        /// </summary>
        public override void OnAttemptCompleted(LapContext ctx) => OnLapCompleted(ctx);

        /// <summary>
        /// Periodic worker job: grades, feedback, activity for the current session, checkpoint and
        /// status.
        /// </summary>
        private void Flush(int ordinal, long[] totals)
        {
            if (!_s.JournalEnabled) return;
            FlushGrades();
            foreach (var ev in Drain()) _journal.ApplyFeedback(ev);
            // Totals captured for an older ordinal are not applied once the worker has moved on.
            if (ordinal == _workerOrdinal) ApplyActivity(totals);
            _journal.Checkpoint();
            Publish();
        }

        /// <summary>Shared close: fold pending feedback, flush activity, seal the session on the journal worker.</summary>
        private void CloseOnWorker(int ordinal, long[] totals, JournalEndReason reason, int nextOrdinal)
        {
            // Closes for sessions older than the worker's are dropped; e.g. a queued GameStopped
            // close for 3, after a reset moved the worker to 4, does nothing.
            if (ordinal < _workerOrdinal) return;
            FlushDecisions();
            FlushGrades();
            foreach (var ev in Drain()) _journal.ApplyFeedback(ev);
            // Only the worker's current session gets activity and a Close; a close for a later
            // ordinal still drains the queues and advances the worker.
            if (ordinal == _workerOrdinal) ApplyActivity(totals);
            if (ordinal == _workerOrdinal) _journal.Close(reason);
            _journal.Checkpoint();
            // Advancing resets the activity bookkeeping, so the next session measures time from
            // its own first sighting.
            if (nextOrdinal != _workerOrdinal)
            {
                _workerOrdinal = nextOrdinal;
                _activitySession = "";
                _activityBase = new long[4];
                _activityLast = new long[4];
            }
            Publish();
        }

        /// <summary>
        /// Converts cumulative totals into per-session time by subtracting the totals held when the
        /// current journal session id first appeared.
        /// </summary>
        private void ApplyActivity(long[] totals)
        {
            string current = _journal.CurrentSessionId;
            // With no open session the totals are only remembered; they become the base when the
            // next session id appears.
            if (current.Length == 0) { _activityLast = totals; return; }
            if (current != _activitySession)
            {
                // e.g. driving totals of 90000 ms when session B replaces A give a base of 90000,
                // so a later 120000 records 30000 ms for B.
                _activityBase = _activitySession.Length == 0 ? new long[4] : _activityLast;
                _activitySession = current;
            }
            _activityLast = totals;
            // Clamped at zero, so totals below the base, after the counters are zeroed by a reset,
            // never record negative time.
            _journal.SetActivity(
                Math.Max(0, totals[0] - _activityBase[0]), Math.Max(0, totals[1] - _activityBase[1]),
                Math.Max(0, totals[2] - _activityBase[2]), Math.Max(0, totals[3] - _activityBase[3]));
        }

        /// <summary>
        /// Turns each queued brake grade into one Decision evidence record with a single sample,
        /// graded by EvidenceRules.Grade.
        /// </summary>
        private void FlushGrades()
        {
            while (_grades.TryDequeue(out var g))
            {
                // Same kind/UTC-stamp/time layout as ReferenceId below; empty when the grade names
                // no reference kind.
                string reference = g.ReferenceKind.Length == 0 ? ""
                    : g.ReferenceKind + "/" + g.ReferenceUtc.ToUniversalTime()
                        .ToString("yyyyMMdd'T'HHmmss'Z'", Inv) + "/" + g.ReferenceTimeMs.ToString(Inv);
                // Recording ticks plus feedback id form the id, so grades sharing a tick stay
                // distinct by feedback id.
                var ev = new CoachingEvidence
                {
                    EvidenceId = "brake-grade/" + g.RecordedUtc.ToUniversalTime().Ticks.ToString(Inv)
                        + "/" + g.FeedbackId.ToString(Inv),
                    FeedbackId = g.FeedbackId,
                    Producer = EvidenceProducer.BrakeGrade,
                    Kind = EvidenceKind.Decision,
                    SourceSessionId = "engine-generation/" + g.SessionGeneration.ToString(Inv),
                    RecordedUtc = g.RecordedUtc,
                    UnitId = g.CornerId,
                    UnitLabel = g.CornerId > 0 ? "T" + g.CornerId.ToString(Inv)
                        : "Brake point " + g.OnsetIndex.ToString(Inv),
                    Topic = g.Grade.ToString(),
                    ReferenceId = reference,
                    ReferenceSource = g.ReferenceKind + (g.ReferenceSource.Length > 0 ? ": " + g.ReferenceSource : ""),
                    Interpretation = g.Text,
                    MessageKey = g.MessageKey,
                    MessageLap = g.LapNumber,
                    EligibleCount = 1,
                    WindowComplete = true,
                    // The observation is a point-in-time model reading. The audio completion and human
                    // hearing are deliberately outside this evidence claim.
                    Availability = "One observed grade against the cue target; audio completion and hearing are separate."
                };
                // A Missed grade needs only a cue target; other grades need both error and onset.
                // E.g. a Missed grade with TargetS 120 counts as measured even with a NaN error.
                bool hasMeasure = g.Grade == BrakeGrade.Missed
                    ? !double.IsNaN(g.TargetS)
                    : !double.IsNaN(g.ErrorM) && !double.IsNaN(g.OnsetS);
                ev.Support = hasMeasure ? EvidenceSupport.Uncontrolled : EvidenceSupport.Insufficient;
                ev.Rules.Add(new EvidenceRule("observed-grade", hasMeasure ? EvidenceConfidence.Medium : EvidenceConfidence.None,
                    "one live brake grade; no repeated-pass or causal claim"));
                EvidenceSnapshots.Add(ev.Observations, "brake error against target", g.ErrorM, "m");
                EvidenceSnapshots.Add(ev.Observations, "actual onset", g.OnsetS, "m");
                EvidenceSnapshots.Add(ev.ReferenceObservations, "cue target", g.TargetS, "m");
                EvidenceSnapshots.Add(ev.Observations, "simulation observation time", g.WallTimeMs, "ms");
                var sample = new EvidenceSample { SourceLapId = ev.EvidenceId, RecordedUtc = g.RecordedUtc, LapNumber = g.LapNumber, Eligible = hasMeasure, Group = "brake grade", Observations = EvidenceSnapshots.Copy(ev.Observations), ReferenceObservations = EvidenceSnapshots.Copy(ev.ReferenceObservations) };
                ev.Samples.Add(sample);
                _journal.AddEvidence(EvidenceRules.Grade(ev), g.SessionGeneration);
            }
        }

        // The closed corner decisions, in wording that names the producer that made them.
        private void FlushDecisions()
        {
            if (_decisions.Count == 0) return;
            // Conditions count as declared whenever an adaptive context tag is configured.
            bool conditionsDeclared = !string.IsNullOrEmpty(_s.AdaptiveContextTag);
            // Outside a lap pass the worker's current ordinal is used as the generation.
            foreach (var d in _decisions)
                _journal.AddEvidence(EvidenceRules.FromAdaptive(d, conditionsDeclared), (_processingGeneration > 0 ? _processingGeneration : _workerOrdinal));
            _decisions.Clear();
        }

        /// <summary>
        /// Empties the inbox into a list in arrival order, so one batch can be walked twice.
        /// </summary>
        private List<FeedbackLifecycleEvent> Drain()
        {
            var list = new List<FeedbackLifecycleEvent>();
            while (_inbox.TryDequeue(out var ev)) list.Add(ev);
            return list;
        }

        /// <summary>
        /// Falls back to the attached board; nothing is published before attach when neither
        /// exists.
        /// </summary>
        private void Publish(StatusBoard board = null)
        {
            board = board ?? _board;
            if (board != null) board.Publish(_journal.Status());
        }

        /// <summary>Only the current lap's trusted fact may become evidence on that lap.</summary>
        private static T Fresh<T>(T status, Func<T, int> lapOf, int lapNumber) where T : class =>
            status == null || lapOf(status) != lapNumber ? null : status;

        /// <summary>
        /// Builds kind/yyyyMMddTHHmmssZ/lap-time-ms with the invariant culture, so ids compare
        /// equal across locales.
        /// </summary>
        internal static string ReferenceId(ReferenceRecord r) => r == null ? ""
            : r.Kind + "/" + r.RecordedUtc.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", Inv) + "/" + r.LapTimeMs.ToString(Inv);

        /// <summary>
        /// Kind alone, or kind and source joined by ": " when a source is set.
        /// </summary>
        internal static string ReferenceSource(ReferenceRecord r) => r == null ? ""
            : r.Kind + (string.IsNullOrEmpty(r.Source) ? "" : ": " + r.Source);

        /// <summary>
        /// Summarises lap events as Kind xN groups ordered by enum value, ignoring gear shifts;
        /// e.g. two events of one kind and one of another become "A x2, B x1".
        /// </summary>
        private static string EventText(LapEvent[] events) => events == null || events.Length == 0 ? ""
            : string.Join(", ", events.Where(e => e != null
                && e.Kind != LapEventKind.Upshift && e.Kind != LapEventKind.Downshift)
                .GroupBy(e => e.Kind).OrderBy(g => (int)g.Key)
                    .Select(g => g.Key + " x" + g.Count().ToString(Inv)));

        /// <summary>
        /// Prefers adaptive attempts when any exist and otherwise falls back to corner metrics,
        /// skipping corners with negative ids.
        /// </summary>
        private static List<JournalUnitPass> Units(AdaptiveLapEvidence adaptive, CornerMetricsSet corners)
        {
            var result = new List<JournalUnitPass>();
            if (adaptive != null && adaptive.Attempts != null && adaptive.Attempts.Length > 0)
            {
                foreach (var a in adaptive.Attempts) if (a != null) result.Add(new JournalUnitPass
                {
                    UnitId = a.UnitId, Label = a.UnitLabel ?? "", Valid = a.Valid, TimeS = a.UnitTimeS,
                    EntrySpeedMs = a.EntrySpeedMs, MinSpeedMs = a.MinSpeedMs, ExitSpeedMs = a.ExitSpeedMs,
                    OnsetFromStartM = a.OnsetFromStartM,
                    Exclusion = a.Valid ? "" : a.Exclusion + (string.IsNullOrEmpty(a.ExclusionDetail) ? "" : ": " + a.ExclusionDetail)
                });
                // Returning here ignores corner metrics whenever the attempts array is non-empty,
                // even when all of its entries are null.
                return result;
            }
            if (corners == null || corners.Lap == null) return result;
            // Corner passes carry no onset distance, and invalid ones get a fixed exclusion text.
            foreach (var c in corners.Lap) if (c != null && c.CornerId >= 0) result.Add(new JournalUnitPass
            {
                UnitId = c.CornerId, Label = "T" + c.CornerId.ToString(Inv), Valid = c.Valid,
                TimeS = c.SegmentTimeS, EntrySpeedMs = c.EntrySpeedMs, MinSpeedMs = c.MinSpeedMs,
                ExitSpeedMs = c.ExitSpeedMs,
                Exclusion = c.Valid ? "" : "not valid through this corner"
            });
            return result;
        }
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
