/*
 * Turns each completed lap into one attempt per corner unit and offers those attempts to
 * AdaptiveBrakingLearner. It stores the learner's decisions in a per-track-and-car file and
 * publishes the learned brake-target offsets back through BrakingCueTargets. OnFrame only records
 * what cue was painted: it queues a CueMark into a concurrent inbox whenever that changes.
 * OnLapCompleted drains the inbox, works out the comparison context and builds the attempts, then
 * hands the learner's decisions to Commit. Commit saves, publishes the learned set and status,
 * speaks, and raises DecisionRecorded. Revert and reset arrive as interlocked flags that
 * TakeRequests consumes, so the learner is only driven from the lap and posted-work paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SyvoNor.Core
{
    // The Gran Turismo side of adaptive brake targets: it feeds one attempt per
    // driven corner unit into the learner, publishes the resulting adjustments to
    // the reference lap, and keeps the deterministic record of every decision.
    //
    // Each lap's attempts and its persisted evidence are delivered through its own
    // LapContext.
    public sealed class AdaptiveBrakingAnalyzer : CoachAnalyzer
    {
        /// <summary>
        /// Published unchanged as Assumptions in every status PublishStatus builds, so the board
        /// always carries the limits of what the telemetry can support.
        /// </summary>
        public const string AssumptionsText =
            "Brake onsets come from the game's brake value; whether that is pedal travel or applied " +
            "brake pressure is not established. Audio delay and reaction time are handled by the " +
            "audio lead calibration and never by a learned offset. " +
            "Tyres, fuel, weather, setup changes and traffic are not in the telemetry: describe them " +
            "in the context tag, or they stay unknown. " +
            "A faster group of passes is an association in comparable passes, not proof that brake " +
            "timing caused it.";

        /// <summary>
        /// Cap on the mark inbox: OnFrame drops the oldest marks beyond 256, so the inbox stays
        /// bounded when laps stop completing; dropped marks are never seen by UnitAttemptBuilder.
        /// </summary>
        private const int MaxMarks = 256;

        private readonly CoachSettings _s;
        private readonly BrakingCueTargets _targets;
        private readonly AdaptiveBrakingLearner _learner;
        /// <summary>
        /// The only hand-off from OnFrame to the lap code; a ConcurrentQueue lets one side enqueue
        /// while the other drains.
        /// </summary>
        private readonly ConcurrentQueue<CueMark> _markInbox = new ConcurrentQueue<CueMark>();
        /// <summary>
        /// Guards replacement of _state and every read or write of its Decisions list, so History
        /// and PublishStatus never see the list mid-append or mid-trim.
        /// </summary>
        private readonly object _historyGate = new object();

        private WorkQueue _worker;
        private CoachLog _log = CoachLog.Null;
        private FileStore _store;
        private StatusBoard _board;
        private FeedbackChannel _feedback;
        /// <summary>
        /// Physics era used when neither the services nor the lap supply one; OnAttached falls back
        /// to the same value.
        /// </summary>
        private string _era = "1.71";
        /// <summary>
        /// Written by OnFrame and read by Speak only through Interlocked, so the 64-bit value is
        /// never read half-written.
        /// </summary>
        private long _wallMs;
        /// <summary>
        /// Revert and reset flags hold 0 or 1; TakeRequests clears them with Interlocked.Exchange,
        /// so several requests made before the next drain act as one, and each request is consumed
        /// by exactly one caller.
        /// </summary>
        private int _revertRequested;
        private int _resetRequested;

        // Gating: a mark is only queued when what the frame painted changes, so
        // the adaptive record and the on-screen cue describe the same targets.
        private int _session;
        /// <summary>
        /// False until the first mark, so the very first frame always queues one.
        /// </summary>
        private bool _marked;
        /// <summary>
        /// _markSession, _markCue, _markLearned and _markMuted hold what the last queued mark
        /// described; OnFrame compares against them to decide whether a new mark is needed.
        /// </summary>
        private int _markSession;
        private ReferenceLap _markCue;
        private LearnedTargetSet _markLearned;
        private bool _markMuted;

        // Worker-thread state.
        private int _workerSession;
        /// <summary>
        /// Null until the first lap of a session that has corner units; ReachSession clears it so
        /// the next such lap builds a fresh id.
        /// </summary>
        private string _sessionId;
        /// <summary>
        /// Marks drained from the inbox but not yet used; they can outlive one lap when they belong
        /// to a later lap, and OnLapCompleted prunes the rest.
        /// </summary>
        private readonly List<CueMark> _marks = new List<CueMark>();
        private string _path;
        /// <summary>
        /// Null when PersistReferences is off, which keeps all state in memory and makes Commit
        /// skip saving.
        /// </summary>
        private FileStore _fileStore;
        /// <summary>
        /// Replaced whole, under _historyGate, whenever the file path changes; Commit keeps its
        /// header, unit memories and decisions current.
        /// </summary>
        private AdaptiveBrakingState _state = new AdaptiveBrakingState();
        private AdaptiveContextKey _context;
        private ReferenceRecord _reference;
        /// <summary>
        /// The last set handed to _targets; used both to skip republishing unchanged numbers and to
        /// tell NoteContextChange whether learned cues were in force.
        /// </summary>
        private LearnedTargetSet _published;
        private bool _adapting;
        /// <summary>
        /// Maps each unit id to its anchor on the current reference; rebuilt every lap and read by
        /// PublishLearned to place offsets.
        /// </summary>
        private readonly Dictionary<int, double> _anchorByUnit = new Dictionary<int, double>();
        private int _lapNumber;
        /// <summary>
        /// Counts of valid and excluded attempts for the most recent lap, shown on the status
        /// board.
        /// </summary>
        private int _lastValid;
        private int _lastExcluded;
        /// <summary>
        /// Recorded time of the last lap, used as the end time of a session in ReachSession.
        /// </summary>
        private DateTime _lastUtc;

        public AdaptiveBrakingAnalyzer(CoachSettings settings, BrakingCueTargets targets)
        {
            _s = settings ?? throw new ArgumentNullException("settings");
            _targets = targets ?? throw new ArgumentNullException("targets");
            // The learner reads the same settings object, so mode or threshold changes are seen by
            // both.
            _learner = new AdaptiveBrakingLearner(settings);
        }

        public override string Name { get { return "AdaptiveBraking"; } }
        public override int Order { get { return 210; } }

        // Invoked whenever the published learned target set changes, so the
        // drawn cue band can be rebuilt to agree with the learned target.
        public Action RequestCueRebuild { get; set; }

        // Predicate: are the brake cues switched off at the moment this frame is
        // painted? It is asked once per frame and recorded with the frame's mark.
        public Func<bool> BrakeCuesMuted { get; set; }

        // Fired for each recorded decision after it is stored and published; a
        // failing listener is logged and does not stop the others.
        public event Action<AdaptiveDecision> DecisionRecorded;

        // Snapshot of the recorded decisions, oldest first. Callable from any
        // thread (the in-memory history is guarded against the worker's writes).
        public AdaptiveDecision[] History()
        {
            // Copies under the lock, so callers get an array that later commits cannot change.
            lock (_historyGate) return _state.Decisions.ToArray();
        }

        // Request to revert the most recent retained adjustment. Nothing is
        // mutated here: the request is applied on the worker as one logged
        // decision. No-op when nothing is retained.
        public void RequestRevert()
        {
            // Setting an already-set flag has no extra effect; repeated clicks before the worker
            // runs produce one revert.
            Interlocked.Exchange(ref _revertRequested, 1);
            // With no worker, PostRequests returns at once and the flag waits for the next
            // OnLapCompleted to pick it up via TakeRequests.
            PostRequests();
        }

        // Request to clear every candidate and adjustment for the current
        // context, starting a new generation. Applied on the worker; one logged
        // decision.
        public void RequestReset()
        {
            Interlocked.Exchange(ref _resetRequested, 1);
            PostRequests();
        }

        public override void OnAttached(CoachServices services)
        {
            _worker = services.Worker;
            _log = services.Log ?? CoachLog.Null;
            _store = services.Store;
            _board = services.Board;
            _feedback = services.Feedback;
            // An empty or null era from the services keeps the default rather than splitting
            // contexts on a blank value.
            _era = string.IsNullOrEmpty(services.PhysicsEra) ? "1.71" : services.PhysicsEra;
        }

        public override void OnSessionReset()
        {
            // The counter is bumped here and its value captured, so the worker ends exactly the
            // session that was current at this reset even if more resets follow.
            var session = ++_session;
            // Without a worker the end of session runs inline on the calling thread.
            if (_worker != null) _worker.Post(delegate { ReachSession(session); });
            else ReachSession(session);
        }

        // A mark is queued whenever the painted cue reference, its learned set,
        // the mute state or the session changes, and on the frame a lap starts
        // (that mark is placed at S = 0). Otherwise it carries the frame's own
        // resolved distance, or NaN when unresolved. The inbox keeps at most
        // MaxMarks entries.
        public override void OnFrame(FrameContext ctx)
        {
            // Stores this frame's wall clock time for Speak to stamp feedback messages with.
            Interlocked.Exchange(ref _wallMs, (long)ctx.WallTimeMs);
            var cue = ctx.CueReference;
            // The learned set is paired with the cue only when the painted cue is the one _targets
            // currently holds; for any other cue the mark carries null, so it never claims offsets
            // that belong to a different reference.
            var learned = cue != null && cue == _targets.CurrentCue ? _targets.AppliedLearned : null;
            var getter = BrakeCuesMuted;
            // A missing predicate counts as not muted.
            var muted = getter != null && getter();
            // Cue and learned set are compared by reference, so a newly published set object
            // queues a mark even if its numbers match; a lap start always queues one.
            if (_marked && !ctx.LapStartedThisFrame && _markSession == _session && cue == _markCue
                && learned == _markLearned && muted == _markMuted) return;
            _marked = true;
            _markMuted = muted;
            _markSession = _session;
            _markCue = cue;
            _markLearned = learned;
            _markInbox.Enqueue(new CueMark
            {
                Session = _session,
                LapNumber = ctx.LapNumber,
                Cue = cue,
                Learned = learned,
                Muted = muted,
                S = ctx.LapStartedThisFrame ? 0.0
                    : ctx.Location.Found ? ctx.Location.S : double.NaN,
            });
            // Trims from the oldest end; e.g. with 257 entries one is dropped, leaving the newest
            // 256.
            while (_markInbox.Count > MaxMarks)
            {
                CueMark dropped;
                _markInbox.TryDequeue(out dropped);
            }
        }

        private void ReachSession(int session)
        {
            // The closing id is taken before clearing, so EndSession records the session that just
            // ended; an empty string stands in when no lap set one.
            var closing = _sessionId ?? "";
            _workerSession = session;
            _sessionId = null;
            // With no comparison context yet, nothing was learned in this session and no decision
            // is made.
            if (_context == null) return;
            var decisions = _learner.EndSession(closing, _lastUtc, Source());
            // Ending a session has no board or feedback channel of its own, so Commit falls back
            // to the attached ones.
            Commit(decisions, null, null);
        }

        public override void OnLapCompleted(LapContext ctx)
        {
            if (ctx == null || ctx.Lap == null) return;
            var lap = ctx.Lap;
            var board = ctx.Board ?? _board;
            _lapNumber = lap.LapNumber;
            _lastUtc = lap.RecordedUtc;
            // Both counters are zeroed before any early return, so a waiting or switched-off
            // status shows 0 valid and 0 excluded passes for this lap.
            _lastValid = _lastExcluded = 0;

            CueMark mark;
            while (_markInbox.TryDequeue(out mark)) _marks.Add(mark);
            var session = _workerSession;
            // Picks the marks of this session and lap only, e.g. session 2 lap 4.
            var marks = _marks.FindAll(m => m.Session == session && m.LapNumber == lap.LapNumber);
            // For session 2 lap 4 this drops every session 1 mark and session 2 marks up to lap 4,
            // but keeps session 2 lap 5 and any session 3 marks for their own laps.
            _marks.RemoveAll(m => m.Session < session || (m.Session == session && m.LapNumber <= lap.LapNumber));

            // Marks are still drained above in Off mode, so they cannot pile up while it is off.
            if (_s.AdaptiveBrakingMode == AdaptiveBrakingMode.Off)
            {
                // With _adapting false, PublishLearned builds no set and withdraws any published
                // one, so the cues go back to their unadjusted targets.
                _adapting = false; PublishLearned();
                PublishStatus(board, "Switched off: nothing is recorded and the cues are the existing ones.");
                return;
            }

            var reference = ctx.Reference;
            var metrics = ctx.Results == null ? null : ctx.Results.Get<CornerMetricsSet>();
            // The lap's track wins; the reference's track is used only when the lap's is missing
            // or unknown.
            var track = lap.Track != null && !lap.Track.IsUnknown ? lap.Track
                      : reference != null && reference.Track != null ? reference.Track : TrackKey.Unknown;
            // Units are built only when the corner map came from this very reference record and
            // has its lap length; any mismatch gives an empty array and the lap is not analysed.
            var units = reference != null && ctx.Aligned != null && metrics != null
                && metrics.Map != null && !track.IsUnknown && metrics.Map.SourceRecord == reference
                && metrics.Map.LapLength == reference.LapLength
                ? CornerUnits.Build(metrics.Map) : new CornerUnit[0];
            if (units.Length == 0)
            {
                PublishStatus(board, "Waiting for a reference lap, its corner map and a known track.");
                return;
            }

            var store = ctx.Store ?? _store;
            var car = reference.Car ?? CarIdentity.Unknown;
            // A lap without a physics era uses the era from the services.
            var key = KeyFor(track, car, string.IsNullOrEmpty(lap.PhysicsEra) ? _era : lap.PhysicsEra, units, reference);
            // Set once per session: "S", the first analysed lap's UTC time in compact form, "-",
            // then the session counter.
            if (_sessionId == null) _sessionId = "S" + lap.RecordedUtc.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)
                + "-" + session.ToString(CultureInfo.InvariantCulture);
            // Appends "-L" and the lap number, so lap 7 gives the session id followed by "-L7".
            var lapId = _sessionId + "-L" + lap.LapNumber.ToString(CultureInfo.InvariantCulture);
            var decisions = new List<AdaptiveDecision>();

            // Set before EnsureContext because Source reads _reference for every decision made
            // from here on.
            _reference = reference;
            EnsureContext(track, car, key, store, lapId, lap.RecordedUtc, decisions);
            // Pending revert and reset requests are applied after the context is settled, so they
            // act on the context this lap belongs to.
            decisions.AddRange(TakeRequests(lap.RecordedUtc));

            // Anchors are parallel to units: anchors[i] belongs to units[i].
            var anchors = UnitAttemptBuilder.Anchors(units, reference);
            _anchorByUnit.Clear();
            for (var i = 0; i < units.Length; i++) _anchorByUnit[units[i].Id] = anchors[i];
            // Even in Adapt mode, targets can forbid learned offsets for this reference; the
            // learner then only observes.
            _adapting = _s.AdaptiveBrakingMode == AdaptiveBrakingMode.Adapt
                && _targets.LearnedOffsetsAllowed(reference);

            var attempts = UnitAttemptBuilder.Build(ctx, metrics, units, anchors, marks, _context.Id,
                _sessionId, lapId, CueSourceText(), _s);
            // A context change recorded on this lap means its attempts were driven against the old
            // targets.
            var contextChanged = decisions.Exists(d => d.Kind == AdaptiveDecisionKind.ContextChanged);
            foreach (var attempt in attempts)
            {
                if (contextChanged && attempt.Valid)
                {
                    // Such an attempt is still offered to the learner, but marked excluded with a
                    // reason, so it shows in the evidence without counting as a comparable pass.
                    attempt.Valid = false;
                    attempt.Exclusion = AttemptExclusion.CueTargetChanged;
                    attempt.ExclusionDetail = "driven before the comparison context changed";
                }
                // Adaptation for one attempt also needs a finite anchor, since an offset cannot be
                // placed without a position.
                decisions.AddRange(_learner.Offer(attempt, _adapting && CornerGeometry.IsFinite(attempt.AnchorS), Source()));
                if (attempt.Valid) _lastValid++; else _lastExcluded++;
            }
            // Decisions are committed before the lap evidence is set, so the evidence carries
            // exactly the decisions that were stored and announced.
            Commit(decisions, board, ctx.Feedback ?? _feedback);
            if (ctx.Results != null) ctx.Results.Set(new AdaptiveLapEvidence
            {
                ContextId = _context.Id,
                SessionId = _sessionId,
                LapId = lapId,
                Attempts = attempts,
                Decisions = decisions.ToArray(),
            });
        }

        // Switch compartments at a context change: a new file path loads that
        // file's state; the same key resumes its stored memories; any other
        // change starts a fresh generation and records the change.
        private void EnsureContext(TrackKey track, CarIdentity car, AdaptiveContextKey key,
                                   FileStore store, string lapId, DateTime utc, List<AdaptiveDecision> decisions)
        {
            // One file per track and car; a new path means a different compartment of saved state.
            var path = AdaptiveBrakingFile.PathFor(track, car);
            if (path != _path)
            {
                _path = path;
                _fileStore = _s.PersistReferences ? store : null;
                // With persistence off the state starts empty instead of being loaded.
                var loaded = _fileStore != null
                    ? AdaptiveBrakingFile.Load(_fileStore, path, _log) : new AdaptiveBrakingState();
                lock (_historyGate) _state = loaded;
                // Decision numbering continues from the loaded file instead of restarting.
                _learner.NextSequence = loaded.NextSequence;
                // Forces the key comparison below, which now compares against the loaded file's
                // stored key.
                _context = null;
            }
            // An unchanged key keeps the learner exactly as it is.
            if (_context != null && _context.SameAs(key)) return;
            // Right after a load, the stored key stands in for the current context.
            var previous = _context ?? _state.Key;
            // No earlier key at all: the learner starts empty and the key keeps its generation 0
            // from KeyFor.
            if (previous == null) _learner.BeginContext(key, null);
            else if (_context == null && previous.SameAs(key))
            {
                // Just loaded and the key matches the stored one: the stored generation and unit
                // memories are resumed.
                key.Generation = previous.Generation;
                _learner.BeginContext(key, _state.Units);
            }
            else
            {
                // Whether learned cues were published when the context changed; passed on to
                // NoteContextChange.
                var cuesApplied = _published != null;
                // Any other change starts the next generation, e.g. stored generation 2 with a new
                // context tag gives generation 3 and an id ending "-g3".
                key.Generation = previous.Generation + 1;
                _learner.BeginContext(key, null);
                decisions.Add(_learner.NoteContextChange(Differences(previous, key), _sessionId, lapId, utc, cuesApplied, Source()));
            }
            _context = key;
        }

        private List<AdaptiveDecision> TakeRequests(DateTime utc)
        {
            var decisions = new List<AdaptiveDecision>();
            // With no context the flags are left set, so a request made before the first analysed
            // lap waits for it.
            if (_context == null) return decisions;
            if (Interlocked.Exchange(ref _revertRequested, 0) == 1)
                decisions.AddRange(_learner.RevertLast(_sessionId ?? "", utc, Source()));
            if (Interlocked.Exchange(ref _resetRequested, 0) == 1)
            {
                decisions.Add(_learner.Reset(_sessionId ?? "", utc, Source()));
                // A reset keeps every field of the key and only raises the generation, so the new
                // context id differs just in its "-g" suffix.
                var next = Copy(_context);
                next.Generation = _context.Generation + 1;
                // The learner restarts empty for the new generation; _state catches up with the
                // new key at the next Commit.
                _learner.BeginContext(next, null);
                _context = next;
            }
            return decisions;
        }

        private void PostRequests()
        {
            // Read once into a local, so the check and the Post use the same worker.
            var work = _worker;
            if (work == null) return;
            work.Post(delegate
            {
                // Runs on the worker, where the context and learner fields are otherwise changed;
                // with no context yet the flags stay pending.
                if (_context == null) return;
                var decisions = TakeRequests(DateTime.UtcNow);
                // Only a request that produced decisions is committed, so a revert with nothing
                // retained publishes nothing.
                if (decisions.Count > 0) Commit(decisions, null, null);
            });
        }

        // Persist, then publish, then announce each decision. A failed save is
        // logged; the decisions stay in memory.
        private void Commit(List<AdaptiveDecision> decisions, StatusBoard board, FeedbackChannel feedback)
        {
            if (decisions.Count > 0)
            {
                lock (_historyGate)
                {
                    _state.Decisions.AddRange(decisions);
                    // Keeps the newest 50 decisions: with 53 stored, the oldest 3 are removed.
                    var excess = _state.Decisions.Count - 50;
                    if (excess > 0) _state.Decisions.RemoveRange(0, excess);
                    // The header, sequence and memories are refreshed together with the decisions,
                    // so a saved file can be resumed by EnsureContext.
                    _state.Key = _context;
                    _state.NextSequence = _learner.NextSequence;
                    // Copies the learner's memories into a new list, so later learner changes do
                    // not reach the stored state until the next commit.
                    _state.Units = new List<AdaptiveUnitMemory>(_learner.Memories());
                }
                if (_fileStore != null && _path != null)
                {
                    try { AdaptiveBrakingFile.Save(_fileStore, _path, _state); }
                    catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
                    {
                        _log.Warn("Adaptive braking: saving " + _path + " failed (" + ex.Message + ")");
                    }
                }
            }
            // Runs even when there are no decisions, so status and published targets follow mode
            // or reference changes.
            PublishLearned();
            PublishStatus(board ?? _board, null);
            foreach (var decision in decisions)
            {
                _log.Info("Adaptive braking: " + decision.DecisionId + " " + decision.Kind + " " + decision.Explanation);
                Speak(decision, feedback ?? _feedback);
                // Read once per decision, so subscribers added or removed mid-loop do not cause a
                // null call.
                var listener = DecisionRecorded;
                if (listener != null)
                {
                    try { listener(decision); }
                    catch (Exception ex) { _log.Warn("Adaptive braking: a decision listener failed: " + ex.Message); }
                }
            }
        }

        // What the learner puts on the reference lap: for each unit with a
        // nonzero published offset and a finite anchor, that offset at the
        // unit's anchor. With none, the published set is cleared.
        private void PublishLearned()
        {
            LearnedTargetSet set = null;
            // A set is built only while adapting with a reference and a context; otherwise set
            // stays null and any published set is withdrawn below.
            if (_adapting && _reference != null && _context != null)
            {
                var ids = new List<int>(); var anchors = new List<double>(); var offsets = new List<double>();
                foreach (var pair in _anchorByUnit)
                {
                    var offset = _learner.PublishedOffset(pair.Key);
                    // Zero offsets are left out, so a unit with nothing learned leaves its cue
                    // unchanged.
                    if (offset == 0.0 || !CornerGeometry.IsFinite(pair.Value)) continue;
                    ids.Add(pair.Key); anchors.Add(pair.Value); offsets.Add(offset);
                }
                // An empty result is published as null rather than as an empty set.
                if (ids.Count > 0) set = new LearnedTargetSet
                {
                    Base = _reference, ContextId = _context.Id,
                    UnitIds = ids.ToArray(), AnchorS = anchors.ToArray(), OffsetM = offsets.ToArray(),
                };
            }
            if (set == null && _published == null) return;      // nothing changed
            if (set != null && set.SameAs(_published)) return;   // same numbers, not a rebuild
            // Publish before asking for a rebuild, so the rebuilt cue band reads the new set.
            _published = set;
            _targets.PublishLearned(set);
            var rebuild = RequestCueRebuild;
            if (rebuild != null) rebuild();
        }

        private void PublishStatus(StatusBoard board, string waiting)
        {
            if (board == null) return;
            var mode = _s.AdaptiveBrakingMode;
            // Unit views are shown only while active; a waiting message or a missing context
            // publishes none.
            var views = waiting == null && _context != null ? _learner.Views() : new AdaptiveUnitView[0];
            AdaptiveDecision last; int count;
            // Count and last decision are read together under the lock, so they describe the same
            // list.
            lock (_historyGate)
            {
                count = _state.Decisions.Count;
                last = count > 0 ? _state.Decisions[count - 1] : null;
            }
            board.Publish(new AdaptiveBrakingStatus
            {
                Mode = mode,
                Active = waiting == null && _context != null,
                Adapting = _adapting,
                Summary = waiting ?? Summary(mode, views),
                ContextId = _context == null ? "" : _context.Id,
                Generation = _context == null ? 0 : _context.Generation,
                ContextText = _context == null ? "" : ContextText(_context),
                ReferenceText = Source(),
                Assumptions = AssumptionsText,
                Units = views,
                LastDecision = last,
                DecisionCount = count,
                LapNumber = _lapNumber,
                ValidPasses = _lastValid,
                ExcludedPasses = _lastExcluded,
            });
        }

        private string Summary(AdaptiveBrakingMode mode, AdaptiveUnitView[] views)
        {
            // A unit can count in several tallies; e.g. with 3 views, one Testing and one with
            // AcceptedM 2.5, Adapt mode reads "Adapting 3 corner units: 1 in test, 1 with a
            // retained adjustment."
            int testing = 0, candidates = 0, retained = 0;
            foreach (var v in views)
            {
                if (v.State == AdaptiveUnitState.Testing) testing++;
                // A candidate counts only when it is not already being tested.
                if (!double.IsNaN(v.CandidateM) && v.State != AdaptiveUnitState.Testing) candidates++;
                if (v.AcceptedM != 0.0) retained++;
            }
            var units = views.Length.ToString(CultureInfo.InvariantCulture) + " corner unit"
                      + (views.Length == 1 ? "" : "s");
            // Adapt mode without permission to adapt explains why the cue is not moving.
            if (mode == AdaptiveBrakingMode.Adapt && !_adapting)
                return "Adaptation is waiting: the cue follows a faster reference (progressive targets or an " +
                    "explicit pick), which owns the targets. Pick Own best or switch progressive targets off to " +
                    "test learned adjustments. Observing " + units + ".";
            if (mode == AdaptiveBrakingMode.Adapt)
                return "Adapting " + units + ": " + testing.ToString(CultureInfo.InvariantCulture) + " in test, "
                     + retained.ToString(CultureInfo.InvariantCulture) + " with a retained adjustment.";
            // Any mode other than Adapt is reported as observing, with stored adjustments named
            // but not applied.
            return "Observing " + units + ": " + candidates.ToString(CultureInfo.InvariantCulture)
                 + " candidate adjustment" + (candidates == 1 ? "" : "s")
                 + ". The cues do not move in this mode" + (retained > 0
                     ? "; " + retained.ToString(CultureInfo.InvariantCulture) + " stored adjustment"
                       + (retained == 1 ? " is" : "s are") + " not applied." : ".");
        }

        // At most one message per decision that starts a test, retains or
        // reverts a target, and only at Medium or All verbosity. It is held to
        // the corner being driven (DrivingGap window).
        private void Speak(AdaptiveDecision d, FeedbackChannel channel)
        {
            // Decisions with no unit (UnitId below 1, such as context changes or session ends) are
            // never spoken, nor is anything at lower verbosity.
            if (channel == null || d.UnitId < 1
                || (_s.FeedbackVerbosity != FeedbackVerbosity.All
                    && _s.FeedbackVerbosity != FeedbackVerbosity.Medium)) return;
            string declaration;
            switch (d.Kind)
            {
                case AdaptiveDecisionKind.TestStarted:
                {
                    // A negative change is earlier braking: going from 0 to -5 m says the Metres
                    // phrase for 5 followed by "earlier".
                    var delta = d.OffsetAfterM - d.OffsetBeforeM;
                    declaration = "testing brake target " + PhraseBook.Metres(Math.Abs(delta)) + (delta < 0 ? " earlier" : " later");
                    break;
                }
                case AdaptiveDecisionKind.Retained: declaration = "new brake target kept"; break;
                case AdaptiveDecisionKind.Reverted: declaration = "brake target back to before"; break;
                // Every other decision kind is recorded silently.
                default: return;
            }
            var line = PhraseBook.Join(new[] { PhraseBook.Corner(d.UnitId), declaration });
            channel.Enqueue(new FeedbackMessage(
                "adaptive:" + d.UnitId.ToString(CultureInfo.InvariantCulture), FeedbackTopic.BrakePoint,
                FeedbackPriority.Advice, false, d.UnitId, _lapNumber + 1, line, line,
                Interlocked.Read(ref _wallMs), _s.MessageMaxAgeMs, FeedbackWindow.DrivingGap,
                Earcon.TargetMoved, true, _workerSession + 1, d.LapId));
        }

        private AdaptiveContextKey KeyFor(TrackKey track, CarIdentity car, string era,
                                          CornerUnit[] units, ReferenceRecord reference)
        {
            var mapId = new System.Text.StringBuilder();
            // Unit labels joined by "|", e.g. labels T1 and T2 give "T1|T2", so a changed corner
            // map changes the key.
            foreach (var unit in units) mapId.Append(mapId.Length == 0 ? "" : "|").Append(unit.Label);
            return new AdaptiveContextKey
            {
                Track = track.Value,
                Car = car.Key,
                PhysicsEra = era ?? "",
                MapId = mapId.ToString(),
                ReferenceId = reference.Kind + "/" + reference.RecordedUtc.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture) + "/" + reference.LapTimeMs.ToString(CultureInfo.InvariantCulture),
                Abs = _s.AssistAbs == AbsSetting.Unknown ? "" : _s.AssistAbs.ToString(),
                Asm = _s.AssistAsm == AssistToggle.Unknown ? "" : _s.AssistAsm.ToString(),
                Countersteer = _s.AssistCountersteer == AssistLevel.Unknown ? "" : _s.AssistCountersteer.ToString(),
                Tag = (_s.AdaptiveContextTag ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim(),
            };
        }

        private static AdaptiveContextKey Copy(AdaptiveContextKey k)
        {
            // Generation is copied as it is; the caller raises it.
            return new AdaptiveContextKey
            {
                Track = k.Track, Car = k.Car, PhysicsEra = k.PhysicsEra, MapId = k.MapId,
                ReferenceId = k.ReferenceId, Abs = k.Abs, Asm = k.Asm, Countersteer = k.Countersteer,
                Tag = k.Tag, Generation = k.Generation,
            };
        }

        /// <summary>
        /// Names each group of fields that differ; only a generation difference gives an empty
        /// string.
        /// </summary>
        private static string Differences(AdaptiveContextKey a, AdaptiveContextKey b)
        {
            var parts = new List<string>();
            if (a.Track != b.Track) parts.Add("track");
            if (a.Car != b.Car) parts.Add("car");
            if (a.PhysicsEra != b.PhysicsEra) parts.Add("physics era");
            if (a.ReferenceId != b.ReferenceId) parts.Add("reference lap");
            if (a.MapId != b.MapId) parts.Add("corner map");
            // All three assists are reported as one "declared assists" entry.
            if (a.Abs != b.Abs || a.Asm != b.Asm || a.Countersteer != b.Countersteer) parts.Add("declared assists");
            if (a.Tag != b.Tag) parts.Add("context tag");
            return string.Join(", ", parts);
        }

        private static string ContextText(AdaptiveContextKey k)
        {
            Func<string, string> show = v => string.IsNullOrEmpty(v) ? "unknown" : v;
            return "ABS " + show(k.Abs) + ", ASM " + show(k.Asm) + ", countersteer assist " + show(k.Countersteer)
                 + "; tyres, fuel, weather, setup and traffic: "
                 + (k.ConditionsDeclared ? "\"" + k.Tag + "\" (declared by you)" : "unknown, so sessions are not compared with each other")
                 + "; physics " + show(k.PhysicsEra) + "; generation " + k.Generation.ToString(CultureInfo.InvariantCulture);
        }

        private string Source()
        {
            // Empty until the first analysed lap sets a reference.
            if (_reference == null) return "";
            return _reference.Kind + (string.IsNullOrEmpty(_reference.Source) ? "" : ": " + _reference.Source);
        }

        private string CueSourceText()
        {
            var pick = _targets.SourceKind();
            // Without progressive targets, or with Own best picked, the plain pick name is shown;
            // otherwise it reads "Auto towards" and the pick.
            if (!_targets.Progressive || pick == ReferencePick.OwnBest) return pick.ToString();
            return "Auto towards " + pick;
        }
    }

    // One driven pass through one corner unit.
    public sealed class UnitAttempt
    {
        public int LapNumber { get; set; }
        public DateTime RecordedUtc { get; set; }
        public string ContextId { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string LapId { get; set; } = "";
        /// <summary>
        /// -1 means the attempt has no unit.
        /// </summary>
        public int UnitId { get; set; } = -1;
        public string UnitLabel { get; set; } = "";
        /// <summary>
        /// False attempts carry an Exclusion and detail and are not counted as comparable passes.
        /// </summary>
        public bool Valid { get; set; }
        public AttemptExclusion Exclusion { get; set; }
        public string ExclusionDetail { get; set; } = "";
        public double BrakeOnsetS { get; set; } = double.NaN;      // alignment of the first braking sample
        public double OnsetFromStartM { get; set; } = double.NaN;  // that alignment's distance from the unit start
        public double AnchorS { get; set; } = double.NaN;          // unit's stable corner-entry alignment
        public double CueTargetS { get; set; } = double.NaN;       // alignment of the cue the driver was shown
        public double LearnedOffsetM { get; set; }                 // the adaptive offset in force there
        public string CueSource { get; set; } = "";                // which reference the cue followed
        public double EntrySpeedMs { get; set; } = double.NaN;
        public double MinSpeedMs { get; set; } = double.NaN;
        public double ExitSpeedMs { get; set; } = double.NaN;
        public double UnitTimeS { get; set; } = double.NaN;
        public string Incidents { get; set; } = "";
    }

    // Deterministic comparison record between the current and the baseline
    // attempts for the deciding unit. Attached to the decision that uses it.
    public sealed class AdaptiveEvidence
    {
        public List<EvidenceSample> Samples { get; set; } = new List<EvidenceSample>();
        /// <summary>
        /// Number of excluded samples left out of Samples.
        /// </summary>
        public int OmittedExcludedSamples { get; set; }
        public int BaselineCount { get; set; }
        public int CandidateCount { get; set; }
        public int ExcludedCount { get; set; }
        public double BaselineTimeS { get; set; } = double.NaN;
        public double CandidateTimeS { get; set; } = double.NaN;
        /// <summary>
        /// NaN members mean the value could not be computed from the passes available.
        /// </summary>
        public double GainS { get; set; } = double.NaN;
        public double VariationS { get; set; } = double.NaN;
        public double BaselineExitMs { get; set; } = double.NaN;
        public double CandidateExitMs { get; set; } = double.NaN;
        public double BaselineOnsetM { get; set; } = double.NaN;
        public double CandidateOnsetM { get; set; } = double.NaN;
        public string ExcludedReasons { get; set; } = "";
        public string FirstLapId { get; set; } = "";
        public string LastLapId { get; set; } = "";
    }

    // One deterministic decision record.
    public sealed class AdaptiveDecision
    {
        /// <summary>
        /// Version of this record's layout, starting at 1.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string DecisionId { get; set; } = "";
        public DateTime RecordedUtc { get; set; }
        public AdaptiveDecisionKind Kind { get; set; }
        public string ContextId { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string LapId { get; set; } = "";
        /// <summary>
        /// -1 marks a decision that is not about one unit; Speak skips those.
        /// </summary>
        public int UnitId { get; set; } = -1;
        public string UnitLabel { get; set; } = "";
        public AdaptiveUnitState StateAfter { get; set; }
        public bool CuesMoved { get; set; }
        public double OffsetBeforeM { get; set; }
        public double OffsetAfterM { get; set; }
        /// <summary>
        /// NaN when the decision has no candidate offset.
        /// </summary>
        public double CandidateOffsetM { get; set; } = double.NaN;
        public string ReferenceId { get; set; } = "";
        public string ReferenceSource { get; set; } = "";
        public string Explanation { get; set; } = "";
        public AdaptiveEvidence Evidence { get; set; }
    }

    // What one driven lap produced, delivered once per lap through the lap's
    // LapContext. Each record carries its own lap identity, so a lap never
    // depends on an earlier record being intact.
    public sealed class AdaptiveLapEvidence
    {
        public string ContextId { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string LapId { get; set; } = "";
        public UnitAttempt[] Attempts { get; set; } = new UnitAttempt[0];
        public AdaptiveDecision[] Decisions { get; set; } = new AdaptiveDecision[0];
    }

    // The whole on-disk state: header (key, next sequence), the current
    // per-unit memory, and the recent decisions.
    public sealed class AdaptiveBrakingState
    {
        /// <summary>
        /// Null until a context has been committed or loaded.
        /// </summary>
        public AdaptiveContextKey Key;
        /// <summary>
        /// Sequence numbering starts at 1 in a new file.
        /// </summary>
        public int NextSequence = 1;
        public List<AdaptiveUnitMemory> Units = new List<AdaptiveUnitMemory>();
        /// <summary>
        /// Commit keeps only the newest 50 entries.
        /// </summary>
        public List<AdaptiveDecision> Decisions = new List<AdaptiveDecision>();
    }

    // What distinguishes two comparison contexts. Track, car and reference are
    // authoritative (never guessed); declared assists, a nonempty context tag
    // and a changed physics era all split the context. Two unattributed
    // sessions are the same context and therefore share candidates and
    // accepted adjustments.
    public sealed class AdaptiveContextKey
    {
        public string Track { get; set; } = "";
        public string Car { get; set; } = "";
        public string PhysicsEra { get; set; } = "";
        public string MapId { get; set; } = "";
        public string ReferenceId { get; set; } = "";
        public string Abs { get; set; } = "";
        public string Asm { get; set; } = "";
        public string Countersteer { get; set; } = "";
        public string Tag { get; set; } = "";
        /// <summary>
        /// Not part of Fields, so SameAs ignores it, but Id includes it, so each generation gets
        /// its own id.
        /// </summary>
        public int Generation { get; set; }

        /// <summary>
        /// Any nonempty tag counts as declared conditions; ContextText then shows the tag instead
        /// of "unknown".
        /// </summary>
        public bool ConditionsDeclared { get { return !string.IsNullOrEmpty(Tag); } }

        public bool SameAs(AdaptiveContextKey other)
        {
            // A null other is never the same; otherwise all nine fields must match exactly.
            return other != null && Fields() == other.Fields();
        }

        public string Id
        {
            get
            {
                // 64-bit FNV-1a over the UTF-8 bytes of Fields, giving "ctx-", 16 hex digits, "-g"
                // and the generation, so equal fields always give the same id.
                ulong h = 14695981039346656037UL;
                foreach (var b in System.Text.Encoding.UTF8.GetBytes(Fields())) { h ^= b; h *= 1099511628211UL; }
                return "ctx-" + h.ToString("x16", CultureInfo.InvariantCulture) + "-g" + Generation.ToString(CultureInfo.InvariantCulture);
            }
        }

        private string Fields()
        {
            // Fields are joined with "\n" and nulls become empty strings, so a null and an empty
            // field compare equal.
            return string.Join("\n", Track ?? "", Car ?? "", PhysicsEra ?? "", MapId ?? "", ReferenceId ?? "", Abs ?? "", Asm ?? "", Countersteer ?? "", Tag ?? "");
        }
    }
}
