/*
 * Turns a stream of telemetry frames into audible brake cues and, when services are supplied, into
 * lap records for the analyzers. Update picks one of two paths. The service-less path records
 * laps, offers them to a selector, locates the car on the chosen reference and plays the
 * scheduler's cues. The full path also classifies timing, tier and session, arms references from a
 * reference service, and drives partial-attempt cues with a second locator and scheduler.
 * Completed laps and attempts are posted to the worker queue, which aligns, validates, calibrates
 * and calls analyzers. Worker results come back through interlocked fields that the next Update
 * applies first.
 */
using System;
using System.Globalization;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// The v2 coaching engine: drives the analyzer pipeline, the beep scheduler and the status board.
    /// v1 (<see cref="CoachEngine(CoachSettings, IBeepPlayer)"/>) stays intact as the driving fallback.
    /// </summary>
    public sealed class CoachEngine
    {
        /// <summary>
        /// A lap completed within this many milliseconds of a change of `LastLapMs` takes the
        /// previous `LastLapMs` value as its timing baseline; later laps take the current one.
        /// </summary>
        public const double LapTimePublishWindowMs = 1000;

        /// <summary>
        /// Settings object handed to every component built here and read directly for thresholds.
        /// </summary>
        readonly CoachSettings _s;
        readonly IBeepPlayer _beeps;
        /// <summary>
        /// Main lap recorder; Push returns a CompletedLap on the frame that closes a lap and null
        /// otherwise.
        /// </summary>
        readonly LapRecorder _recorder;
        readonly TrackLocator _locator;
        readonly BrakeCueScheduler _scheduler;
        /// <summary>
        /// Picks a reference from offered laps when there is no reference service; Tick returning
        /// true means Current changed and the locator and scheduler must be re-pointed.
        /// </summary>
        readonly ReferenceSelector _selector = new ReferenceSelector();

        /// <summary>
        /// Previous frame, valid only while _hasPrev is true; ResetSession clears _hasPrev so the
        /// first frame after a reset is never compared against stale data.
        /// </summary>
        TelemetryFrame _prev;
        bool _hasPrev;
        /// <summary>
        /// LastLapMs change tracking: value, prior value and change timestamp pick the baseline for
        /// a completed lap, as in the LapTimePublishWindowMs rule.
        /// </summary>
        bool _hasTrackedLastLap;
        int _trackedLastLapMs;
        int _trackedPrevLastLapMs;
        double _trackedChangedAtMs;

        // ----- v2 --------------------------------------------------------------------

        readonly CoachServices _services;
        /// <summary>
        /// Replaced by services.Board in the full constructor, so the board exists in both modes
        /// and Board or Snapshot never see null.
        /// </summary>
        readonly StatusBoard _board;
        /// <summary>
        /// Kept sorted by Analyzer.Order by AddAnalyzer; every notification loop walks it front to
        /// back.
        /// </summary>
        readonly System.Collections.Generic.List<AnalyzerSlot> _analyzers = new System.Collections.Generic.List<AnalyzerSlot>();
        /// <summary>
        /// One context reused for every frame; FillContext overwrites each field before the
        /// analyzers see it.
        /// </summary>
        readonly FrameContext _ctx = new FrameContext();
        /// <summary>
        /// Reusable cue list, cleared before every scheduler Update so cues from a previous frame
        /// are never replayed.
        /// </summary>
        readonly System.Collections.Generic.List<Cue> _cueBuffer = new System.Collections.Generic.List<Cue>(4);
        /// <summary>
        /// These v2 components stay null when the engine is built without services; only code
        /// reached through UpdateV2 or after a _services check uses them.
        /// </summary>
        readonly SessionClassifier _session;
        readonly VehicleKinematics _kinematics;
        readonly LapTraceBuilder _trace;
        readonly LapTimeResolver _resolver;
        /// <summary>
        /// Store of partial-attempt references; loading, forgetting, recording and matching go
        /// through it, the first three via the worker queue.
        /// </summary>
        readonly PartialAttemptReferences _attemptReferences;
        /// <summary>
        /// Trace and recorder for the current driving attempt; they are reset only when an attempt
        /// starts, so an attempt runs across lap boundaries.
        /// </summary>
        readonly LapTraceBuilder _attemptTrace;
        readonly LapRecorder _attemptRecorder;
        readonly KinematicsCalibrator _calibrator;
        /// <summary>
        /// Shared bag passed to analyzers as ctx.Shared on every frame.
        /// </summary>
        readonly AnalysisBag _shared = new AnalysisBag();

        /// <summary>
        /// Set by the first UpdateV2; after that AddAnalyzer throws, so the analyzer list is fixed
        /// once frames flow.
        /// </summary>
        bool _started;
        /// <summary>
        /// Reference the cue locator and scheduler are armed with; null means nothing armed and the
        /// engine reports NoReference.
        /// </summary>
        volatile ReferenceLap _cueRef;
        /// <summary>
        /// Record waiting to be armed; it survives frames until SafeToArm allows arming or a car or
        /// era mismatch drops it.
        /// </summary>
        ReferenceRecord _pendingCue;
        /// <summary>
        /// 0 or 1 flag set by RequestCueRebuild and consumed with Interlocked.Exchange in UpdateV2,
        /// so a request is acted on once.
        /// </summary>
        int _rebuildRequested;
        DerivedChannels _derived;
        LocateResult _lastLoc;
        /// <summary>
        /// NaN while located or standing still; otherwise the timestamp at which the lock was first
        /// lost while moving.
        /// </summary>
        double _lostSinceMs = double.NaN;
        /// <summary>
        /// Count of disabled analyzers, changed with Interlocked and read with VolatileRead for the
        /// snapshot.
        /// </summary>
        int _analyzerFailures;
        bool _noseWarned;
        /// <summary>
        /// Last tier written to the log, so a tier is logged once per change.
        /// </summary>
        TelemetryTier _loggedTier;
        CarIdentity _lastCarSeen;
        /// <summary>
        /// Starts at 1 and grows with each ResetSession; stamped on laps so a lap processed after a
        /// reset cannot clear the pending marker of the new session.
        /// </summary>
        int _sessionGeneration = 1;
        /// <summary>
        /// Lap number waiting for worker processing, or -1; read by FillContext to flag that the
        /// previous lap is still being validated.
        /// </summary>
        int _pendingCompletedLap = -1;
        /// <summary>
        /// Game, era, track and car of the last LoadKnown request; a new load is posted only when
        /// one of these differs from the frame.
        /// </summary>
        string _attemptLoadedGame = "", _attemptLoadedEra = "", _attemptLoadedTrack = "";
        int _attemptLoadedCar = -1;
        /// <summary>
        /// Matched partial-attempt candidate; while non-null, public cue properties and FillContext
        /// read the attempt scheduler instead of the main one.
        /// </summary>
        PartialAttemptReferences.Candidate _activeAttempt;
        /// <summary>
        /// Once true, UpdateAttemptCues stops calling MatchStart for this attempt; it is set on a
        /// match, on leaving the matched segment and on ResetReference, and cleared when a new
        /// attempt starts.
        /// </summary>
        bool _attemptStartChecked;
        /// <summary>
        /// First driving frame of the attempt and the first frame at least 0.5 m from it; together
        /// they give start and direction for MatchStart.
        /// </summary>
        TelemetryFrame _attemptStartFrame;
        TelemetryFrame _attemptDirectionFrame;
        bool _attemptHasDirection;
        /// <summary>
        /// Set by ResetReference and cleared only by ResetSession; while set, UpdateAttemptCues
        /// deactivates every attempt.
        /// </summary>
        bool _attemptsSuppressed;

        // per-lap accumulation
        bool _lapOpen;
        /// <summary>
        /// Per-lap counters; a lap counts as clean for the selector only with driving frames and
        /// zero replay or menu frames.
        /// </summary>
        int _lapNumber;
        LapObservations _obs;
        readonly AnalysisBag _persistent = new AnalysisBag();
        double _lapOpenSimMs;
        int _lapDrivingFrames;
        int _lapReplayFrames;
        int _lapMenuFrames;
        /// <summary>
        /// Caller-side data captured at a lap boundary, keyed by the record; PostLap removes the
        /// entries before posting so the worker never touches these dictionaries.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<LapRecord, double> _lapWheelbase = new System.Collections.Generic.Dictionary<LapRecord, double>();
        readonly System.Collections.Generic.Dictionary<LapRecord, ReferenceLap> _lapV1Reference = new System.Collections.Generic.Dictionary<LapRecord, ReferenceLap>();

        /// <summary>
        /// Locator and scheduler used only for partial-attempt cues, separate from the
        /// full-reference pair.
        /// </summary>
        readonly TrackLocator _attemptLocator;
        readonly BrakeCueScheduler _attemptScheduler;
        LapObservations _attemptObservations;
        bool _attemptStarted, _attemptHadReplay;
        double _attemptOpenSimMs;
        int _attemptLapNumber;
        /// <summary>
        /// Sim time of the last lap boundary; NaN until the first boundary and again after
        /// ResetSession, which makes ctx.LapTimeS NaN.
        /// </summary>
        double _lapBoundarySimMs = double.NaN;
        /// <summary>
        /// True only on the frame where OnLapBoundary ran; cleared at the top of UpdateV2.
        /// </summary>
        bool _boundaryThisFrame;
        /// <summary>
        /// Selector reference captured with each lap when there is no reference service, so the
        /// worker aligns against the reference active when the lap was recorded.
        /// </summary>
        volatile ReferenceLap _v1RefForWorker;

        /// <summary>
        /// Car code and physics era of the armed reference; -1 skips the car check, and a mismatch
        /// with the live frame disarms the reference.
        /// </summary>
        int _armedCarCode = -1;
        string _armedPhysicsEra = "";
        /// <summary>
        /// Worker-side copy of the car and its kinematics profile; the caller receives clones
        /// through _pendingProfile.
        /// </summary>
        CarIdentity _workerCar;
        CarKinematicsProfile _workerProfile = new CarKinematicsProfile();

        // The reference's alignment to its own geometry, cached by record.
        ReferenceRecord _refSelfFor;
        AlignedLap _refSelf;

        /// <summary>
        /// One-shot guards so each self-check warning and hand-off fires at most once per engine.
        /// </summary>
        bool _yawWarned;
        bool _accelWarned;

        // worker -> caller hand-offs, applied at the top of Update
        object _pendingProfile;
        int _pendingYawDisable;
        int _pendingDerivedAccel;

        /// <summary>
        /// Slack in metres added to allowed frame-to-frame travel; at 50 m/s and 1/60 s the limit
        /// is 50*(1/60)*2+20 ≈ 21.7 m.
        /// </summary>
        const double JumpToleranceM = 20;

        /// <summary>
        /// Starts at negative infinity so the first frame always publishes a snapshot.
        /// </summary>
        double _lastSnapshotWallMs = double.NegativeInfinity;

        public CoachEngine(CoachSettings settings, IBeepPlayer beeps)
        {
            // Builds only the pieces the service-less path needs; the v2 fields stay null and
            // Update routes to UpdateV1.
            _s = settings;
            _beeps = beeps;
            _recorder = new LapRecorder(settings);
            _locator = new TrackLocator(settings);
            _scheduler = new BrakeCueScheduler(settings);
            Status = CoachStatus.Idle;
            // NaN marks "no lateral error known" until a frame is located.
            LateralError = double.NaN;
            _board = new StatusBoard();
            Clock = new FrameClock(settings);
            Tiers = new TierDetector(settings);
        }

        /// <summary>
        /// Full pipeline: smoothing, session handling, reference learning, cue scheduling, analyzer chain and the
        /// status board.
        /// </summary>
        public CoachEngine(CoachSettings settings, IBeepPlayer beeps, CoachServices services)
            : this(settings, beeps)
        {
            // Runs after the service-less constructor, so recorder, locator, scheduler, clock and
            // tier detector already exist.
            if (services == null) throw new ArgumentNullException(nameof(services));
            _services = services;
            // Log, Worker, Feedback, Store, Profiles and Board get defaults here so later code
            // uses them without null checks; References and CueTargets stay optional.
            if (services.Log == null) services.Log = CoachLog.Null;
            if (services.Worker == null) services.Worker = new InlineWorkQueue(services.Log);
            if (services.Feedback == null) services.Feedback = new NullFeedbackChannel();
            if (services.Store == null) services.Store = new MemoryFileStore();
            if (services.Profiles == null) services.Profiles = new ProfileStore(services.Store);
            if (services.Board == null) services.Board = new StatusBoard();
            // An empty era is replaced with a fixed default so era comparisons against stored
            // records always have a value.
            if (string.IsNullOrEmpty(services.PhysicsEra)) services.PhysicsEra = "1.71";
            // The engine publishes to the services' board, replacing the one made by the
            // service-less constructor.
            _board = services.Board;

            _session = new SessionClassifier(settings);
            _kinematics = new VehicleKinematics(settings);
            _trace = new LapTraceBuilder(settings, 9000);
            _resolver = new LapTimeResolver(settings);
            _attemptReferences = new PartialAttemptReferences(services.Store, services.Log);
            _attemptTrace = new LapTraceBuilder(settings, 9000);
            _attemptRecorder = new LapRecorder(settings);
            _attemptLocator = new TrackLocator(settings);
            _attemptScheduler = new BrakeCueScheduler(settings);
            _calibrator = new KinematicsCalibrator(settings);
            // Starts as not located so ctx.Location has a defined value before the first located
            // frame.
            _lastLoc = NotLocated();
            // Only the main scheduler is attached to the cue target source; an attach failure is
            // logged and construction continues.
            if (services.CueTargets != null)
            {
                try { services.CueTargets.Attach(_scheduler); }
                catch (Exception ex) { services.Log.Error("cue target source failed to attach: " + ex); }
            }
        }

        // ----- v2 public surface -------------------------------------------------------

        public StatusBoard Board { get { return _board; } }

        /// <summary>
        /// Latest CoachingSnapshot on the board, published by PublishSnapshot at most once per
        /// SnapshotIntervalMs.
        /// </summary>
        public CoachingSnapshot Snapshot { get { return _board.Get<CoachingSnapshot>(); } }

        public FrameClock Clock { get; }

        public TierDetector Tiers { get; }

        public void AddAnalyzer(CoachAnalyzer analyzer)
        {
            // Analyzers are allowed only in the full engine and only before the first frame.
            if (analyzer == null) throw new ArgumentNullException(nameof(analyzer));
            if (_services == null) throw new InvalidOperationException("Analyzers need the v2 engine (the constructor with CoachServices).");
            if (_started) throw new InvalidOperationException("AddAnalyzer must be called before the first Update.");
            // Insertion walks back past analyzers with a larger Order, so equal Orders keep their
            // add order; with Orders 10,20,20,30, a new 20 goes in before the 30.
            var slot = new AnalyzerSlot(analyzer);
            int pos = _analyzers.Count;
            while (pos > 0 && _analyzers[pos - 1].Analyzer.Order > analyzer.Order) pos--;
            _analyzers.Insert(pos, slot);
            // An exception in OnAttached disables the slot at once; it stays in the list but is
            // skipped everywhere.
            try { analyzer.OnAttached(_services); } catch (Exception ex) { Fail(slot, "OnAttached", ex); }
        }

        public CoachServices Services { get { return _services; } }

        /// <summary>Run `work` on the worker (inline in v1 mode, isolated against exceptions). Main thread only.</summary>
        public void Post(Action work)
        {
            // Without services the work runs inline and any exception is swallowed; otherwise it
            // goes to the worker queue.
            if (work == null) return;
            if (_services == null) { try { work(); } catch (Exception) { } return; }
            _services.Worker.Post(work);
        }

        /// <summary>Asks for the cue reference to be re-armed from the active record on the next frame.</summary>
        public void RequestCueRebuild() { Interlocked.Exchange(ref _rebuildRequested, 1); }

        /// <summary>Flushes the open attempt, stops the worker (waits briefly) and disposes it.</summary>
        public void Shutdown()
        {
            // Order matters: flushing posts queued laps and the open attempt before the worker
            // drains, so they are processed; Drain(2000) bounds the wait before Dispose.
            if (_services == null) return;
            FlushOpenAttempt("Plugin stopped");
            DeactivateAttempt("Plugin stopped");
            _attemptStartChecked = false; _attemptLocator.Reset(); _attemptScheduler.Reset();
            _attemptTrace.Reset(); _attemptRecorder.Reset(); _attemptStarted = false; _attemptHasDirection = false;
            _services.Worker.Drain(2000);
            _services.Worker.Dispose();
        }

        // -----------------------------------------------------------------------------------

        public CoachStatus Status { get; private set; } = CoachStatus.Idle;

        /// <summary>
        /// With a reference service, "has a reference" means a cue reference is armed; otherwise it
        /// means the selector holds a lap.
        /// </summary>
        public bool HasReference => _services != null && _services.References != null ? _cueRef != null : _selector.Current != null;

        /// <summary>
        /// While a partial attempt is active these read the attempt scheduler, matching the cues
        /// actually played.
        /// </summary>
        public double NextBrakeIn => _activeAttempt != null ? _attemptScheduler.NextBrakeIn : _scheduler.NextBrakeIn;

        public int CornerIndex => _activeAttempt != null ? _attemptScheduler.CornerIndex : _scheduler.CornerIndex;

        public double LateralError { get; private set; }

        public int CueStage => _activeAttempt != null ? _attemptScheduler.Stage : _scheduler.Stage;

        /// <summary>
        /// Feed one SimHub cycle.
        /// </summary>
        public void Update(TelemetryFrame f)
        {
            // A null services object selects the service-less path for the life of the engine.
            if (_services == null) { UpdateV1(f); return; }
            UpdateV2(f);
        }

        /// <summary>Forgets the current reference; in v2 mode also suppresses partial-attempt cues until the next session.</summary>
        public void ResetReference()
        {
            // The selector, locator and scheduler are reset in both modes; the rest runs only in
            // the full engine.
            _selector.Reset();
            _locator.Reset();
            _scheduler.Reset();
            _lostSinceMs = double.NaN;
            Status = CoachStatus.NoReference;
            LateralError = double.NaN;
            if (_services == null) return;
            DeactivateAttempt("Reference reset by user");
            // Marking the start as checked and setting suppression keeps attempts off until
            // ResetSession.
            _attemptStartChecked = true;
            _attemptsSuppressed = true;
            _attemptLocator.Reset();
            _attemptScheduler.Reset();
            ClearCueReference();
            // Passes true to the service, whereas the timeout drop in DropReference passes false.
            CallReferences(r => r.ResetReference(true), "ResetReference");
            // Analyzers receive a null record to signal no reference.
            NotifyReferenceChanged(null);
        }

        /// <summary>Drops the partial-attempt references that only hold for the previous host session.</summary>
        public void ForgetSessionLocalAttemptReferences()
        {
            if (_services == null) return;
            // Deactivates now on the caller, while ForgetUnknown is posted so it runs in order
            // with other queued attempt work.
            DeactivateAttempt("New host session; unknown segment references need fresh local evidence");
            _services.Worker.Post(_attemptReferences.ForgetUnknown);
        }

        public void ResetSession()
        {
            // Flush must come before _hasPrev is cleared, because RetainOpenAttempt needs _prev to
            // compute the attempt's time.
            if (_services != null) FlushOpenAttempt("Session reset or position discontinuity");
            _recorder.Reset();
            _scheduler.Reset();
            _hasPrev = false;
            if (_services == null) return;

            // Laps already posted keep the old generation, so their completion no longer clears
            // _pendingCompletedLap.
            _sessionGeneration++;
            Interlocked.Exchange(ref _pendingCompletedLap, -1);
            DeactivateAttempt("Waiting for a compatible driving attempt");
            _attemptStartChecked = false; _attemptsSuppressed = false; _attemptHasDirection = false;
            _attemptLocator.Reset(); _attemptScheduler.Reset();
            _attemptTrace.Reset(); _attemptRecorder.Reset(); _attemptStarted = false;
            Clock.Reset();
            Tiers.Reset();
            _session.Reset();
            _trace.Reset();
            _kinematics.Reset();
            _lapOpen = false;
            _lapBoundarySimMs = double.NaN;
            _derived = default(DerivedChannels);
            CallReferences(r => r.ResetSession(), "ResetSession");
            // Each enabled analyzer is told of the reset; a throwing analyzer is disabled and the
            // loop continues.
            for (int i = 0; i < _analyzers.Count; i++)
            {
                var slot = _analyzers[i];
                if (slot.Disabled) continue;
                try { slot.Analyzer.OnSessionReset(); }
                catch (Exception ex) { Fail(slot, "OnSessionReset", ex); }
            }
            try { _services.Feedback.Clear(); }
            catch (Exception ex) { _services.Log.Error("feedback channel Clear failed: " + ex.Message); }
        }

        void UpdateV1(TelemetryFrame f)
        {
            // Track when `LastLapMs` last changed, independent of completed laps, sessions,
            // car code and reference state.
            if (!_hasTrackedLastLap || f.LastLapMs != _trackedLastLapMs)
            {
                // On the first frame there is no earlier value, so the prior value is recorded as
                // 0.
                _trackedPrevLastLapMs = _hasTrackedLastLap ? _trackedLastLapMs : 0;
                _trackedLastLapMs = f.LastLapMs;
                _trackedChangedAtMs = f.TimestampMs;
                _hasTrackedLastLap = true;
            }

            // The reset runs before Push so the recorder starts fresh with this frame instead of
            // closing a lap across a jump.
            if (_hasPrev && IsSessionReset(f)) ResetSession();

            var completed = _recorder.Push(f);
            if (completed != null)
            {
                // Example: LastLapMs changed from 92000 to 91500 at t=10000; a lap completing at
                // t=10400 gets 92000, one completing at t=11200 gets 91500.
                int selectorBaseline = f.TimestampMs - _trackedChangedAtMs <= LapTimePublishWindowMs
                    ? _trackedPrevLastLapMs
                    : _trackedLastLapMs;
                _selector.Offer(completed, selectorBaseline);
            }

            // When the selector switches reference, the locator and scheduler follow and any
            // lost-lock timer restarts.
            if (_selector.Tick(f))
            {
                _locator.SetReference(_selector.Current);
                _scheduler.SetReference(_selector.Current);
                _lostSinceMs = double.NaN;
            }

            if (_selector.Current == null)
            {
                Status = CoachStatus.NoReference;
                LateralError = double.NaN;
            }
            else if (f.Paused || !f.OnTrack)
            {
                // While paused or off track the scheduler is reset, so a countdown never resumes
                // mid-way after the pause.
                Status = CoachStatus.Paused;
                _lostSinceMs = double.NaN;
                _scheduler.Reset();
                LateralError = double.NaN;
            }
            else
            {
                var loc = _locator.Locate(f.PosX, f.PosZ);
                LateralError = loc.LateralError;
                _cueBuffer.Clear();
                _scheduler.Update(loc, f.SpeedMs, _cueBuffer);
                // Every cue produced by the scheduler this frame is played in order.
                for (int i = 0; i < _cueBuffer.Count; i++) _beeps.Play(_cueBuffer[i]);
                Status = loc.Found ? CoachStatus.Armed : CoachStatus.Lost;
                // Lost-lock ageing runs only on this path, where a reference exists and the car is
                // on track.
                TrackLostTimeout(f, loc.Found);
            }

            _prev = f;
            _hasPrev = true;
        }

        bool IsSessionReset(TelemetryFrame f)
        {
            // A lower lap count or a move further than SessionJumpMetres between consecutive
            // frames counts as a new session; callers check _hasPrev first.
            if (f.LapCount < _prev.LapCount) return true;
            if (LapRecorder.Dist(_prev.PosX, _prev.PosZ, f.PosX, f.PosZ) > _s.SessionJumpMetres) return true;
            return false;
        }

        void TrackLostTimeout(TelemetryFrame f, bool found)
        {
            // A lost lock only ages while the car is moving.
            bool moving = f.SpeedMs > _s.MinSpeedForTtaMs;
            // Being found or slow clears the timer; the first moving, unlocated frame only stamps
            // the start time.
            if (found || !moving) { _lostSinceMs = double.NaN; return; }
            if (double.IsNaN(_lostSinceMs)) { _lostSinceMs = f.TimestampMs; return; }
            // Example: with LostSecondsBeforeDropReference = 3, the reference is dropped once the
            // car has moved unlocated for more than 3000 ms of frame timestamps.
            if (f.TimestampMs - _lostSinceMs > _s.LostSecondsBeforeDropReference * 1000.0)
            {
                // The service-less engine forgets everything; the full engine drops the armed
                // reference but does not suppress partial attempts.
                if (_services == null) { ResetReference(); return; } // v1: forget the lost reference after the timeout
                DropReference();                                     // v2: one-shot drop, auto-relearn from the next lap
            }
        }

        void UpdateV2(TelemetryFrame f)
        {
            // Step order: hand-offs, reset checks, clock and tier processing, reference arming,
            // lap recording, cues, attempt cues, lap resolution, observation, kinematics, context,
            // analyzers, feedback, snapshot.
            _started = true;
            _boundaryThisFrame = false;
            // Worker results are applied first so this frame's kinematics use the newest profile
            // and self-check switches.
            ApplyWorkerHandOffs();

            var refs = _services.References;
            // A car change needs both frames to carry a non-negative car code; a frame without the
            // channel never triggers it.
            bool carChanged = _hasPrev
                              && (f.Channels & TelemetryChannels.CarCode) != 0
                              && (_prev.Channels & TelemetryChannels.CarCode) != 0
                              && f.CarCode >= 0 && _prev.CarCode >= 0
                              && f.CarCode != _prev.CarCode;
            // Resetting before Clock.Process lets the clock and session classifier start from
            // cleared state on this frame.
            if (_hasPrev && (IsSessionReset(f) || carChanged)) ResetSession();

            // Clock and tier detector take the frame by ref, and all later steps work with the
            // frame as they left it.
            var verdict = Clock.Process(ref f);
            Tiers.Process(ref f);
            var session = _session.Classify(in f);

            // The default tier is never logged, so nothing is written until a tier is detected.
            if (Tiers.Tier != _loggedTier && Tiers.Tier != default(TelemetryTier))
            {
                _loggedTier = Tiers.Tier;
                _services.Log.Info("telemetry tier " + Tiers.Tier + ", live channels: " + Tiers.LiveChannels);
            }

            // ----- reference service ---------------------------------------------
            if (refs != null)
            {
                ReferenceRecord pending = null;
                // A service failure is logged and leaves any earlier pending record in place.
                try { pending = refs.TakePendingCueReference(); }
                catch (Exception ex) { _services.Log.Error("reference service TakePendingCueReference failed: " + ex.Message); }
                if (pending != null) _pendingCue = pending;
                // A rebuild re-arms the active record even when it equals what is already armed;
                // with no active record the request is still consumed.
                if (Interlocked.Exchange(ref _rebuildRequested, 0) == 1)
                {
                    // "Rebuild" = re-arm from the active record.
                    ReferenceRecord active = null;
                    try { active = refs.Active; }
                    catch (Exception ex) { _services.Log.Error("reference service Active failed: " + ex.Message); }
                    if (active != null) _pendingCue = active;
                }
                // A pending reference for another car or physics era is retained but never armed.
                if (_pendingCue != null && (f.Channels & TelemetryChannels.CarCode) != 0
                    && _pendingCue.Car.CarCode >= 0 && f.CarCode != _pendingCue.Car.CarCode)
                {
                    _board.Publish(new ReferenceReadinessStatus { Reason = "Stored reference retained; incompatible car" });
                    _pendingCue = null;
                }
                if (_pendingCue != null && _pendingCue.PhysicsEra != _services.PhysicsEra)
                {
                    _board.Publish(new ReferenceReadinessStatus { Reason = "Stored reference retained; incompatible physics era", Source = _pendingCue.Source });
                    _pendingCue = null;
                }
                // When arming would disturb a running countdown the record stays pending and is
                // retried on later frames.
                if (_pendingCue != null && !SafeToArm()) _board.Publish(new ReferenceReadinessStatus { Reason = "Reference selected; waiting for the running brake countdown to finish", Source = _pendingCue.Source });
                if (_pendingCue != null && SafeToArm())
                {
                    Arm(_pendingCue);
                }
            }
            else
            {
                // The flag is cleared so a request made now cannot fire later, once a service
                // appears.
                Interlocked.Exchange(ref _rebuildRequested, 0); // nothing to rebuild without a reference service
            }

            // Same LastLapMs tracking as the service-less path, run after any session reset.
            if (!_hasTrackedLastLap || f.LastLapMs != _trackedLastLapMs)
            {
                _trackedPrevLastLapMs = _hasTrackedLastLap ? _trackedLastLapMs : 0;
                _trackedLastLapMs = f.LastLapMs;
                _trackedChangedAtMs = f.TimestampMs;
                _hasTrackedLastLap = true;
            }

            // && binds tighter than ||, so there are three triggers: a car change, a live car code
            // differing from the armed one, or an era change while a service is present.
            if (carChanged || (_cueRef != null && _armedCarCode >= 0
                               && (f.Channels & TelemetryChannels.CarCode) != 0 && f.CarCode != _armedCarCode
                               || refs != null && _cueRef != null && _armedPhysicsEra != _services.PhysicsEra))
            {
                _selector.Reset(); _locator.Reset(); _scheduler.Reset();
                ClearCueReference();
                _board.Publish(new ReferenceReadinessStatus { Reason = "Reference retained; car or physics context changed" });
                NotifyReferenceChanged(null);
            }

            CompletedLap completed = _recorder.Push(f);
            if (completed != null)
            {
                int baseline = f.TimestampMs - _trackedChangedAtMs <= LapTimePublishWindowMs
                    ? _trackedPrevLastLapMs
                    : _trackedLastLapMs;
                // Feed the selector only when service-less.
                bool clean = _lapOpen && _lapDrivingFrames > 0 && _lapReplayFrames == 0 && _lapMenuFrames == 0;
                // The selector learns only without a reference service, and only from clean laps
                // whose ends meet.
                if (refs == null && clean && ClosedGeometry(completed)) _selector.Offer(completed, baseline);
                // Every completed lap reaches OnLapBoundary, which decides on its own whether to
                // record it.
                OnLapBoundary(f, completed, baseline);
            }
            else if (!_lapOpen)
                OpenLap(f, startedAtLine: false);

            // The selector's reference is mirrored into _cueRef and the armed car code, so the car
            // check and HasReference work the same as with a service.
            if (refs == null && _selector.Tick(f))
            {
                _locator.SetReference(_selector.Current);
                _scheduler.SetReference(_selector.Current);
                _lostSinceMs = double.NaN;
                _cueRef = _selector.Current;
                _armedCarCode = (f.Channels & TelemetryChannels.CarCode) != 0 ? f.CarCode : -1;
                _v1RefForWorker = _selector.Current;
            }

            bool hasReference = refs != null ? (_cueRef != null) : _selector.Current != null;
            // Reset each frame; only the located branch or an armed attempt sets a real location.
            _lastLoc = NotLocated();

            if (!hasReference)
            {
                Status = CoachStatus.NoReference; LateralError = double.NaN;
            }
            else if (f.Paused || !f.OnTrack || f.GameReplay || f.GameInMenu || session != SessionState.Driving)
            {
                Status = CoachStatus.Paused; _lostSinceMs = double.NaN; _scheduler.Reset(); LateralError = double.NaN;
            }
            else
            {
                var loc = _locator.Locate(f.PosX, f.PosZ);
                _lastLoc = loc;
                LateralError = loc.LateralError;
                _cueBuffer.Clear();
                _scheduler.Update(loc, f.SpeedMs, _cueBuffer);
                for (int i = 0; i < _cueBuffer.Count; i++) _beeps.Play(_cueBuffer[i]);
                Status = loc.Found ? CoachStatus.Armed : CoachStatus.Lost;
                TrackLostTimeout(f, loc.Found);
            }

            // Attempt cues run only when no full reference exists, and an armed attempt overwrites
            // Status, LateralError and _lastLoc set above.
            UpdateAttemptCues(f, session, hasReference, refs);

            // The resolver holds recorded laps until their time is settled and releases them one
            // at a time to the worker.
            var lap = _resolver.Tick(in f);
            if (lap != null) PostLap(lap);

            // Frame counts feed the open lap's observations, which decide cleanliness at the next
            // boundary.
            Observe(f, verdict, session);
            // Duplicate frames carry no new data, so kinematics and the lap trace skip them.
            if (verdict != FrameVerdict.Duplicate)
            {
                _kinematics.Compute(in f, verdict, Clock.DerivativesAllowed, ref _derived);
                if (session == SessionState.Driving) _trace.Append(in f, in _derived);
            }
            // Runs after Compute so the attempt trace appends this frame's derived channels.
            ObserveAttempt(f, verdict, session);

            // Logged once, after kinematics has disabled body slip.
            if (!_noseWarned && _kinematics.BodySlipDisabled)
            {
                _noseWarned = true;
                _services.Log.Warn("self-check: the rotated nose is " + _kinematics.NoseCheckMedianDeg.ToString("0.0", CultureInfo.InvariantCulture)
                                   + " degrees from the direction of travel (median); nose = -Z convention does not match, body slip is off for this session");
            }

            // Filled after every cue and status step so analyzers see this frame's final state.
            FillContext(f, verdict, session, refs);

            if (refs != null)
            {
                // OnFrame gets the filled context; a failure is logged and the frame continues.
                try { refs.OnFrame(_ctx); } catch (Exception ex) { _services.Log.Error("reference service OnFrame failed: " + ex.Message); }
                var observedCar = _ctx.Car;
                // If the service throws, the car from the context is used.
                try { observedCar = refs.Car ?? CarIdentity.Unknown; } catch (Exception) { }
                // The reference check is a cheap fast path; the profile load is posted only when
                // the car also differs by Equals.
                if (!ReferenceEquals(observedCar, _lastCarSeen))
                {
                    if (_lastCarSeen == null || !observedCar.Equals(_lastCarSeen))
                    {
                        _lastCarSeen = observedCar;
                        // A local copy is captured so the posted work uses this car even if the
                        // field changes before it runs.
                        var forWorker = observedCar;
                        _services.Worker.Post(() => EnsureWorkerProfile(forWorker));
                    }
                }
            }

            TrackKey attemptTrack = refs != null ? (refs.SegmentTrack ?? TrackKey.Unknown) : TrackKey.Unknown;
            // Attempt references load only on frames carrying a car code, and only when game, era,
            // track or car differ from the last load.
            if ((f.Channels & TelemetryChannels.CarCode) != 0)
            {
                if (_services.GameContext != _attemptLoadedGame || _services.PhysicsEra != _attemptLoadedEra
                    || attemptTrack.Value != _attemptLoadedTrack || f.CarCode != _attemptLoadedCar)
                {
                    _attemptLoadedGame = _services.GameContext; _attemptLoadedEra = _services.PhysicsEra;
                    _attemptLoadedTrack = attemptTrack.Value; _attemptLoadedCar = f.CarCode;
                    // Values are copied into locals so the posted LoadKnown sees this frame's
                    // keys.
                    string game = _services.GameContext, era = _services.PhysicsEra; int car = f.CarCode;
                    _services.Worker.Post(() => _attemptReferences.LoadKnown(game, era, attemptTrack, car));
                }
            }

            // The analyzer chain.
            for (int i = 0; i < _analyzers.Count; i++)
            {
                var slot = _analyzers[i];
                if (slot.Disabled) continue;
                try
                {
                    // Missing channels are the analyzer's required bits not set in the live set;
                    // required A|B with only A live gives B.
                    _ctx.ChannelsMissing = (TelemetryChannels)((ulong)slot.Analyzer.RequiredChannels & ~(ulong)_ctx.LiveChannels);
                    slot.Analyzer.OnFrame(_ctx);
                }
                catch (Exception ex) { Fail(slot, "OnFrame", ex); }
            }
            // Cleared after the chain so the feedback channel never sees the last analyzer's
            // value.
            _ctx.ChannelsMissing = TelemetryChannels.None;

            try { _services.Feedback.Update(_ctx); } catch (Exception ex) { _services.Log.Error("feedback channel Update failed: " + ex.Message); }
            // Example: interval 250, last publish at 1000 ms; 1200 skips, 1250 publishes, and a
            // timestamp going back to 900 also publishes.
            if (f.TimestampMs - _lastSnapshotWallMs >= _s.SnapshotIntervalMs || f.TimestampMs < _lastSnapshotWallMs)
            {
                _lastSnapshotWallMs = f.TimestampMs;
                PublishSnapshot(f, session);
            }

            _prev = f;
            _hasPrev = true;
        }

        bool SafeToArm()
        {
            // Checks whichever scheduler currently drives the beeps.
            var scheduler = _activeAttempt == null ? _scheduler : _attemptScheduler;
            int st = scheduler.Stage;
            // A negative audio lead is clamped to zero; it is divided by 1000 below to compare in
            // seconds.
            double leadS = System.Math.Max(0d, _s.AudioLeadMs);
            double brakeIn = scheduler.ArmCheckBrakeIn;
            // Arm only from stage 0 or 3, and only while the audio-compensated time to the brake point is beyond the first beep plus half a second.
            return (st == 0 || st == 3)
                   && (double.IsNaN(brakeIn) || brakeIn - leadS / 1000.0 > _s.FirstBeepSeconds + 0.5);
        }

        void UpdateAttemptCues(TelemetryFrame f, SessionState session, bool hasFullReference, ReferenceService refs)
        {
            // Track key used both for the compatibility check and for matching a start.
            TrackKey Track = refs != null ? (refs.SegmentTrack ?? TrackKey.Unknown) : TrackKey.Unknown;
            // Any blocking condition deactivates; the reason shown follows this priority:
            // suppression, full reference, then not driving.
            if (_attemptsSuppressed || hasFullReference || session != SessionState.Driving || f.GameReplay || f.GameInMenu)
            {
                DeactivateAttempt(_attemptsSuppressed ? "Reference reset by user"
                    : hasFullReference ? "Full-lap reference selected" : "Waiting for driving on the observed segment");
                return;
            }
            // An armed attempt is re-checked every frame and dropped as soon as game, car, era or
            // track no longer fit.
            if (_activeAttempt != null && !PartialAttemptReferences.Compatible(_activeAttempt, f, _services.PhysicsEra, Track, _services.GameContext))
                DeactivateAttempt("Game, car, physics or track changed");
            // A match needs a direction frame; while none matches, this is tried again on every
            // frame of the attempt.
            if (_activeAttempt == null && !_attemptStartChecked && _attemptHasDirection)
            {
                var compatible = _attemptReferences.MatchStart(_attemptDirectionFrame, _attemptStartFrame, true, _services.PhysicsEra, Track, _services.GameContext);
                if (compatible != null)
                {
                    _activeAttempt = compatible; _attemptLocator.SetReference(compatible.Geometry); _attemptScheduler.SetReference(compatible.Geometry); _attemptStartChecked = true;
                }
                else DeactivateAttempt(_services.Worker.Pending > 0 ? "Waiting for segment validation on the worker" : "No validated segment matches this attempt start and direction");
            }
            if (_activeAttempt == null) return;
            LocateResult loc = _attemptLocator.Locate(f.PosX, f.PosZ);
            // Leaving the segment or drifting more than 8 off it deactivates, and marks the start
            // checked so this attempt is not matched again.
            if (!loc.Found || loc.LateralError > 8) { DeactivateAttempt("Attempt no longer matches observed segment"); _attemptStartChecked = true; return; }
            _cueBuffer.Clear(); _lastLoc = loc; LateralError = loc.LateralError; Status = CoachStatus.Armed;
            _attemptScheduler.Update(loc, f.SpeedMs, _cueBuffer);
            foreach (Cue cue in _cueBuffer) _beeps.Play(cue);
            // The status is republished only when the shown source differs, not every frame.
            if (_board.Get<PartialAttemptStatus>()?.SourceId != _activeAttempt.Id)
                _board.Publish(new PartialAttemptStatus { SourceId = _activeAttempt.Id, Confidence = "Provisional",
                    WaitingReason = "", CoverageM = _activeAttempt.Geometry.LapLength, Armed = true, SessionLocal = false });
        }

        void Arm(ReferenceRecord record)
        {
            // Arming a full reference always ends partial-attempt cues first.
            DeactivateAttempt("Full-lap reference selected");
            ReferenceLap cueReference = null;
            var source = _services.CueTargets;
            if (source != null)
            {
                // A cue target source may build the reference; on failure or null the record's own
                // reference lap is used.
                try { cueReference = source.BuildCueReference(record); }
                catch (Exception ex) { _services.Log.Error("cue target source failed, using the record's own onsets: " + ex.Message); }
            }
            if (cueReference == null) cueReference = record.ToReferenceLap();
            _locator.SetReference(cueReference);
            _scheduler.SetReference(cueReference);
            _cueRef = cueReference;
            // Car code and era are kept so UpdateV2 can disarm when the live context changes.
            _armedCarCode = record.Car.CarCode;
            _armedPhysicsEra = record.PhysicsEra;
            _board.Publish(new ReferenceReadinessStatus { Armed = true, Reason = "Covered guidance ready; live location still required", Source = record.Source });
            _pendingCue = null;
            _lostSinceMs = double.NaN;
            NotifyReferenceChanged(record);
        }

        void DropReference()
        {
            // Clears the same state as ResetReference but leaves partial attempts enabled and
            // tells the service false.
            _selector.Reset();
            _locator.Reset();
            _scheduler.Reset();
            _lostSinceMs = double.NaN;
            Status = CoachStatus.NoReference;
            LateralError = double.NaN;
            ClearCueReference();
            CallReferences(r => r.ResetReference(false), "ResetReference");
            NotifyReferenceChanged(null);
        }

        /// <summary>Disarms and drops any cue reference and any pending rebuild request.</summary>
        void ClearCueReference()
        {
            // The null-conditional guards the board being absent.
            _board?.Publish(new ReferenceReadinessStatus { Reason = "No cue reference armed; stored evidence remains retained" });
            _cueRef = null;
            _armedCarCode = -1;
            _armedPhysicsEra = "";
            _pendingCue = null;
            _v1RefForWorker = null;
            // A pending rebuild is also dropped, so a cleared reference is not re-armed by a stale
            // request.
            Interlocked.Exchange(ref _rebuildRequested, 0);
        }

        void NotifyReferenceChanged(ReferenceRecord record)
        {
            // Each enabled analyzer hears of the change; a null record means none.
            for (int i = 0; i < _analyzers.Count; i++)
            {
                var slot = _analyzers[i];
                if (slot.Disabled) continue;
                try { slot.Analyzer.OnReferenceChanged(record); }
                catch (Exception ex) { Fail(slot, "OnReferenceChanged", ex); }
            }
        }

        void CallReferences(Action<ReferenceService> call, string what)
        {
            // Without a reference service the call is skipped; exceptions are logged under the
            // given name.
            var refs = _services.References;
            if (refs == null) return;
            try { call(refs); } catch (Exception ex) { _services.Log.Error("reference service " + what + " failed: " + ex.Message); }
        }

        void OpenLap(TelemetryFrame f, bool startedAtLine)
        {
            // The lap number comes from the frame's lap count; OnLapBoundary compares the next
            // boundary frame against it to detect a line crossing.
            _lapOpen = true;
            _lapNumber = f.LapCount;
            _obs = new LapObservations { StartedAtLine = startedAtLine };
            _lapOpenSimMs = f.SimTimeMs;
            _lapDrivingFrames = 0;
            _lapReplayFrames = 0;
            _lapMenuFrames = 0;
            // The trace begins at this frame's sim time, which MeasureLapTime also uses as the
            // lap's start.
            _trace.Begin(f.SimTimeMs);
        }

        /// <summary>Posts the queued laps and retains the open attempt. Does nothing in v1 mode.</summary>
        public void FlushOpenAttempt(string reason)
        {
            if (_services == null) return;
            // Laps the resolver still holds are posted first, then the open attempt, so nothing
            // recorded is lost.
            foreach (var queued in _resolver.TakeAll()) PostLap(queued);
            RetainOpenAttempt(reason);
            // The lap closes here, so the next frame reopens one with fresh counters.
            _lapOpen = false; _attemptStarted = false; _attemptHasDirection = false;
        }

        void DeactivateAttempt(string reason)
        {
            // The attempt scheduler and locator are reset with the candidate, so no stale
            // countdown survives.
            _activeAttempt = null; _attemptScheduler.Reset(); _attemptLocator.Reset();
            // Publishes when no status exists, when the last was armed, or when the reason
            // changed, avoiding an identical publish every frame.
            if (_board != null && ((_board.Get<PartialAttemptStatus>()?.Armed ?? true) || _board.Get<PartialAttemptStatus>()?.WaitingReason != reason))
                _board.Publish(new PartialAttemptStatus { WaitingReason = reason });
        }

        static bool ClosedGeometry(CompletedLap geometry)
        {
            // Example: 10+ points, at least 100 long, with first and last points within 30 of each
            // other counts as closed.
            var p = geometry.Points;
            return p.Length >= 10 && geometry.LapLength >= 100 && LapRecorder.Dist(p[0].X, p[0].Z, p[p.Length - 1].X, p[p.Length - 1].Z) <= 30;
        }

        void RetainOpenAttempt(string reason)
        {
            // Nothing is retained without a started attempt, a previous frame or any trace
            // samples.
            if (!_attemptStarted || !_hasPrev || _attemptTrace.Count == 0) return;
            var trace = _attemptTrace.Finish();
            // The time runs to _prev, the last frame before the one that ended the attempt; the
            // attempt gets a fresh id.
            var completed = new LapRecord(_attemptLapNumber, _attemptRecorder.SnapshotAttempt(), trace, _attemptObservations, DateTime.UtcNow, _services.PhysicsEra)
            { Flags = LapFlags.PartialAttempt, AttemptId = Guid.NewGuid().ToString("N"), GameContext = _services.GameContext, SessionGeneration = _sessionGeneration, AttemptEnd = reason ?? "Unknown end", LapTimeMs = (int)System.Math.Round(_prev.SimTimeMs - _attemptOpenSimMs), TimeSource = Clock.UsesPacketId ? LapTimeSource.PacketClock : LapTimeSource.Stopwatch };
            if (Clock.UsesPacketId) completed.Flags |= LapFlags.TimeFromPackets;
            var refs = _services.References;
            // Identity comes from the reference service when present; the trace's car code
            // overrides it if they disagree.
            if (refs != null) { completed.Track = refs.SegmentTrack ?? TrackKey.Unknown; completed.Car = refs.Car ?? CarIdentity.Unknown; }
            // The replacement identity is built only from the numeric car code.
            if (trace.CarCode >= 0 && completed.Car.CarCode != trace.CarCode) completed.Car = new CarIdentity("car" + trace.CarCode.ToString(CultureInfo.InvariantCulture), trace.CarCode, "Car #" + trace.CarCode.ToString(CultureInfo.InvariantCulture), "", CarCategory.Unknown, false);
            if (_attemptHadReplay) completed.Flags |= LapFlags.Replay;
            PostLap(completed);
        }

        void ObserveAttempt(TelemetryFrame f, FrameVerdict verdict, SessionState session)
        {
            // Driving needs the classifier to say Driving with no replay and no menu flag.
            bool driving = session == SessionState.Driving && !f.GameReplay && !f.GameInMenu;
            if (_attemptStarted && !driving)
            {
                // An ending attempt is retained with a reason naming what stopped it.
                RetainOpenAttempt(f.GameReplay ? "Driving ended before replay" : "Driving ended before results or menu");
                _attemptStarted = false; _attemptStartChecked = false; _attemptHasDirection = false;
            }
            if (!_attemptStarted && driving)
            {
                // A new attempt starts on the first driving frame: counters, trace and recorder
                // restart.
                _attemptStarted = true; _attemptStartFrame = f; _attemptHasDirection = false; _attemptStartChecked = false;
                _attemptOpenSimMs = f.SimTimeMs; _attemptLapNumber = f.LapCount; _attemptObservations = new LapObservations();
                _attemptHadReplay = false; _attemptTrace.Begin(f.SimTimeMs); _attemptRecorder.Reset();
            }
            if (!_attemptStarted) return;
            // Direction is the first frame at least 0.5 m from the start, so standing still gives
            // no direction.
            if (!_attemptHasDirection && LapRecorder.Dist(f.PosX, f.PosZ, _attemptStartFrame.PosX, _attemptStartFrame.PosZ) >= 0.5)
            { _attemptDirectionFrame = f; _attemptHasDirection = true; }
            var observations = _attemptObservations;
            if (session != SessionState.Driving) observations.NonDrivingFrames++;
            if (session == SessionState.Paused || session == SessionState.Loading) observations.PausedFrames++;
            if (session == SessionState.ReplayOrDemo || f.GameReplay) _attemptHadReplay = true;
            // A menu flag during a driving session still counts as non-driving.
            if (f.GameInMenu && session == SessionState.Driving) observations.NonDrivingFrames++;
            if (verdict == FrameVerdict.Reset) observations.ResetsOrJumps++;
            else if (_hasPrev && verdict != FrameVerdict.Duplicate)
            {
                // Allowed travel is twice the faster speed times dt, at least 1/60 s, plus the
                // slack; at 30 m/s and dt 0.01 s that is 30*(1/60)*2+20 = 21 m.
                double dt = System.Math.Max(f.DtS, 1.0 / 60.0), allowed = System.Math.Max(f.SpeedMs, _prev.SpeedMs) * dt * 2.0 + JumpToleranceM;
                if (LapRecorder.Dist(_prev.PosX, _prev.PosZ, f.PosX, f.PosZ) > allowed) observations.ResetsOrJumps++;
            }
            // Only fresh driving frames go into the attempt recorder and trace.
            if (verdict != FrameVerdict.Duplicate && session == SessionState.Driving)
            { observations.FreshFrames++; _attemptRecorder.PushAttempt(f); _attemptTrace.Append(in f, in _derived); }
        }

        void OnLapBoundary(TelemetryFrame f, CompletedLap completed, int baseline)
        {
            // A boundary counts as a line crossing only if the lap count rose since the lap
            // opened.
            bool lineCross = f.LapCount > _lapNumber;
            // Wheelbase median and trace are taken on every boundary, before the skip check below.
            double wheelbase = _kinematics.TakeLapWheelbaseMedian();
            var trace = _trace.Finish();

            // A lap with no driving frames yields an empty trace: skip it.
            if (_lapOpen && _lapDrivingFrames > 0 && trace.Count > 0)
            {
                // Ending at the line also requires the lap's ends to meet.
                _obs.EndedAtIncrement = lineCross && ClosedGeometry(completed);

                var rec = new LapRecord(_lapNumber, completed, trace, _obs, DateTime.UtcNow, _services.PhysicsEra);
                rec.GameContext = _services.GameContext;
                rec.SessionGeneration = _sessionGeneration;
                // Timing is measured on the caller because it needs _prev and _lapOpenSimMs.
                MeasureLapTime(rec, f);
                var refs = _services.References;
                if (refs != null)
                {
                    // Identity failures are logged and the lap keeps its defaults.
                    try { rec.Track = refs.Track ?? TrackKey.Unknown; rec.Car = refs.Car ?? CarIdentity.Unknown; }
                    catch (Exception ex) { _services.Log.Error("reference service identity failed: " + ex.Message); }
                }
                if (_lapReplayFrames > 0) rec.Flags |= LapFlags.Replay;

                // Wheelbase and reference are stashed for PostLap, which hands them to the worker.
                _lapWheelbase[rec] = wheelbase;
                _lapV1Reference[rec] = _v1RefForWorker;
                // Marks this lap as awaiting validation; ProcessLap clears it.
                Interlocked.Exchange(ref _pendingCompletedLap, rec.LapNumber);
                _resolver.Offer(rec, baseline);
            }

            // The next lap opens on this same frame, started at the line if the count rose.
            OpenLap(f, startedAtLine: lineCross);
            _lapBoundarySimMs = f.SimTimeMs;
            _boundaryThisFrame = true;
        }

        void MeasureLapTime(LapRecord rec, TelemetryFrame boundary)
        {
            // Elapsed sim time since the lap opened.
            double elapsed = boundary.SimTimeMs - _lapOpenSimMs;
            // The game's lap clock wins if it is within max(500, 0.5 %) of elapsed; with 90000
            // elapsed the tolerance is 500, so 90300 is taken.
            if (_hasPrev && (_prev.Channels & TelemetryChannels.CurrentLapTime) != 0 && _prev.CurrentLapMs > 0
                && System.Math.Abs(_prev.CurrentLapMs - elapsed) <= System.Math.Max(500, 0.005 * elapsed))
            { rec.LapTimeMs = _prev.CurrentLapMs; rec.TimeSource = LapTimeSource.GameLapClock; return; }
            // Otherwise elapsed time is used, tagged as packet clock or stopwatch depending on the
            // clock source.
            if (Clock.UsesPacketId) { rec.LapTimeMs = (int)System.Math.Round(elapsed); rec.TimeSource = LapTimeSource.PacketClock; rec.Flags |= LapFlags.TimeFromPackets; return; }
            rec.LapTimeMs = (int)System.Math.Round(elapsed); rec.TimeSource = LapTimeSource.Stopwatch;
        }

        void Observe(TelemetryFrame f, FrameVerdict verdict, SessionState session)
        {
            // Nothing counts while no lap is open.
            if (!_lapOpen) return;
            if (session == SessionState.Driving) _lapDrivingFrames++;
            else _obs.NonDrivingFrames++;
            if (session == SessionState.Paused || session == SessionState.Loading) _obs.PausedFrames++;
            if (session == SessionState.ReplayOrDemo || f.GameReplay) _lapReplayFrames++;
            if (session == SessionState.Menu || f.GameInMenu) _lapMenuFrames++;
            if (verdict != FrameVerdict.Duplicate) _obs.FreshFrames++;

            // A reset verdict counts as one jump and skips the distance check.
            if (verdict == FrameVerdict.Reset) { _obs.ResetsOrJumps++; return; }
            // Distance checks skip duplicates and the default verdict, using the same limit as
            // ObserveAttempt.
            if (_hasPrev && verdict != FrameVerdict.Duplicate && verdict != default(FrameVerdict))
            {
                double dist = LapRecorder.Dist(_prev.PosX, _prev.PosZ, f.PosX, f.PosZ);
                double dt = System.Math.Max(f.DtS, 1.0 / 60.0);
                double allowed = System.Math.Max(f.SpeedMs, _prev.SpeedMs) * dt * 2.0 + JumpToleranceM;
                if (dist > allowed) _obs.ResetsOrJumps++;
            }
        }

        void FillContext(TelemetryFrame f, FrameVerdict verdict, SessionState session, ReferenceService refs)
        {
            var ctx = _ctx;
            ctx.Frame = f;
            ctx.Verdict = verdict;
            ctx.IsDuplicate = verdict == FrameVerdict.Duplicate;
            ctx.Derived = _derived;

            ctx.Session = session;
            ctx.Location = _lastLoc;
            ctx.Status = Status;
            ctx.Reference = null;
            ctx.Car = CarIdentity.Unknown;
            ctx.Track = TrackKey.Unknown;
            if (refs != null)
            {
                // All three are read under one try; a failure leaves the defaults set just above.
                try { ctx.Reference = refs.Active; ctx.Car = refs.Car ?? CarIdentity.Unknown; ctx.Track = refs.Track ?? TrackKey.Unknown; }
                catch (Exception ex) { _services.Log.Error("reference service state failed: " + ex.Message); }
            }
            var scheduler = _activeAttempt == null ? _scheduler : _attemptScheduler;
            // An armed attempt exposes its geometry as the cue reference.
            ctx.CueReference = _activeAttempt == null ? _cueRef : _activeAttempt.Geometry;

            // Cue scheduling state for the analyzers, from the scheduler that drives the beeps.
            ctx.CueOnsetIndex = scheduler.CornerIndex;
            ctx.CueStage = scheduler.Stage;
            ctx.NextBrakeInS = scheduler.NextBrakeIn;
            ctx.CueTargetS = scheduler.CurrentTargetS;
            ctx.AudioLeadS = System.Math.Max(0, _s.AudioLeadMs) / 1000.0;

            ctx.WallTimeMs = f.TimestampMs;
            ctx.SimTimeMs = f.SimTimeMs;
            ctx.LapNumber = f.LapCount;
            // Time since the last lap boundary; NaN until the first boundary.
            ctx.LapTimeS = double.IsNaN(_lapBoundarySimMs) ? double.NaN : (f.SimTimeMs - _lapBoundarySimMs) / 1000.0;
            ctx.LapStartedThisFrame = _boundaryThisFrame;
            // CompareExchange with equal values is an atomic read; true when the pending lap is
            // the one before the current one, such as pending 5 while on lap 6.
            ctx.PreviousLapValidationPending = Interlocked.CompareExchange(ref _pendingCompletedLap, -1, -1) == f.LapCount - 1;
            ctx.DerivativesAllowed = Clock.DerivativesAllowed;
            ctx.EffectiveHz = Clock.EffectiveHz;
            ctx.Tier = f.Tier;
            ctx.LiveChannels = f.Channels;
            ctx.ChannelsMissing = TelemetryChannels.None;

            // Corner fields are reset to unknown each frame.
            ctx.Phase = CornerPhase.Unknown;
            ctx.CornerId = -1;
            ctx.ApexPassed = false;

            ctx.Settings = _s;
            ctx.Feedback = _services.Feedback;
            ctx.Board = _board;
            ctx.Shared = _shared;
        }

        void PublishSnapshot(TelemetryFrame f, SessionState session)
        {
            // Public properties are read here, so the snapshot matches what callers would see this
            // frame.
            _board.Publish(new CoachingSnapshot
            {
                Status = Status,
                Session = session,
                Tier = Tiers.Tier,
                LiveChannels = f.Channels,
                EffectiveHz = Clock.EffectiveHz,
                DuplicateShare = Clock.DuplicateShare,
                DerivativesAllowed = Clock.DerivativesAllowed,
                HasReference = HasReference,
                NextBrakeInS = NextBrakeIn,
                CueOnsetIndex = CornerIndex,
                CueStage = CueStage,
                LateralErrorM = LateralError,
                LapNumber = f.LapCount,
                LapTimeS = _ctx.LapTimeS,
                NoseCheckMedianDeg = _kinematics.NoseCheckMedianDeg,
                AnalyzerFailures = Thread.VolatileRead(ref _analyzerFailures),
                WallTimeMs = f.TimestampMs
            });
        }

        void ApplyWorkerHandOffs()
        {
            // Exchange takes and clears each hand-off, so a profile or switch is applied once; the
            // two switches only ever turn on.
            if (Interlocked.Exchange(ref _pendingProfile, null) is CarKinematicsProfile profile) _kinematics.SetProfile(profile);
            if (Interlocked.Exchange(ref _pendingYawDisable, 0) == 1) _kinematics.SetYawRateDisabled(true);
            if (Interlocked.Exchange(ref _pendingDerivedAccel, 0) == 1) _kinematics.SetUseDerivedAccelerations(true);
        }

        void PostLap(LapRecord rec)
        {
            double wheelbase;
            // Records never stashed, such as partial attempts, get NaN wheelbase and no reference.
            if (!_lapWheelbase.TryGetValue(rec, out wheelbase)) wheelbase = double.NaN;
            _lapWheelbase.Remove(rec);
            ReferenceLap v1Reference;
            if (!_lapV1Reference.TryGetValue(rec, out v1Reference)) v1Reference = null;
            _lapV1Reference.Remove(rec);
            // Values are captured before posting so the worker never reads the caller's
            // dictionaries.
            _services.Worker.Post(() => ProcessLap(rec, wheelbase, v1Reference));
        }

        void ProcessLap(LapRecord lap, double wheelbase, ReferenceLap v1Reference)
        {
            // Partial attempts skip alignment, lose Valid and Clean, are recorded as attempt
            // references, and reach only OnAttemptCompleted.
            if ((lap.Flags & LapFlags.PartialAttempt) != 0)
            {
                bool failed; var partial = DetectEvents(lap, null, out failed);
                lap.Flags = LapValidityRules.Evaluate(lap, lap.Observations, partial, _s);
                lap.Flags &= ~(LapFlags.Valid | LapFlags.Clean);
                if (failed) lap.Flags &= ~LapFlags.FullyWitnessed;
                _attemptReferences.Record(lap);
                var attemptContext = new LapContext { Lap = lap, Events = partial, Settings = _s, Feedback = _services.Feedback,
                    Board = _board, Results = new AnalysisBag(), Persistent = _persistent, Profiles = _services.Profiles,
                    Store = _services.Store, Log = _services.Log, LiveChannels = lap.Trace.Channels, EffectiveHz = lap.Trace.SampleHz };
                foreach (var slot in _analyzers)
                    if (!slot.Disabled) { try { slot.Analyzer.OnAttemptCompleted(attemptContext); } catch (Exception ex) { Fail(slot, "OnAttemptCompleted", ex); } }
                return;
            }
            ReferenceService refs = _services.References;
            ReferenceRecord reference = refs != null ? refs.Active : null;
            // The active record's reference is used; the stashed selector reference only when
            // there is no service.
            ReferenceLap referenceLap = reference != null ? reference.ToReferenceLap() : (refs == null ? v1Reference : null);

            AlignedLap aligned = Align(lap, referenceLap);
            // Without an alignment the lap counts as within line; with one, 0.04 off line is 4 %,
            // within line if CleanLapMaxOffLinePct is at least 4.
            if (aligned == null || aligned.OffLineShare * 100.0 <= _s.CleanLapMaxOffLinePct) lap.Flags |= LapFlags.WithinLine;
            else lap.Flags &= ~LapFlags.WithinLine;

            // The worker profile is switched to this lap's car before event detection reads it.
            EnsureWorkerProfile(lap.Car);
            bool eventsFailed;
            var events = DetectEvents(lap, aligned, out eventsFailed);
            // Validity rules set the lap's flags from the observations and events.
            lap.Flags = LapValidityRules.Evaluate(lap, lap.Observations, events, _s);
            if (eventsFailed) lap.Flags &= ~LapFlags.FullyWitnessed;
            if (refs != null)
            {
                // Recording the lap may change the service's active reference, checked just below.
                try { refs.OnLapRecorded(lap); }
                catch (Exception ex) { _services.Log.Error("reference service OnLapRecorded failed: " + ex); }
            }
            // The active reference changed while the lap was recorded: align against the new one.
            var activeReference = refs != null ? refs.Active : null;
            // Alignment and events are redone against the new active reference, so analyzers see
            // one consistent reference.
            if (refs != null && !ReferenceEquals(activeReference, reference))
            {
                aligned = Align(lap, activeReference != null ? activeReference.ToReferenceLap() : null);
                events = DetectEvents(lap, aligned, out eventsFailed);
            }
            // Only clean laps calibrate kinematics.
            if (lap.IsClean) Calibrate(lap, wheelbase);

            var ctx = new LapContext
            {
                Lap = lap,
                Aligned = aligned,
                Reference = activeReference,
                ReferenceAligned = ReferenceSelf(activeReference),
                Events = events ?? new LapEvent[0],
                Kinematics = _workerProfile.Clone(),
                Settings = _s,
                Feedback = _services.Feedback,
                Board = _board,
                Results = new AnalysisBag(),
                Persistent = _persistent,
                Profiles = _services.Profiles,
                Store = _services.Store,
                Log = _services.Log,
                LiveChannels = lap.Trace.Channels,
                EffectiveHz = lap.Trace.SampleHz,
                DerivativesAllowed = lap.Trace.SampleHz >= _s.MinHzForDerivatives
            };
            for (int i = 0; i < _analyzers.Count; i++)
            {
                var slot = _analyzers[i];
                if (slot.Disabled) continue;
                try { slot.Analyzer.OnLapCompleted(ctx); }
                catch (Exception ex) { Fail(slot, "OnLapCompleted", ex); }
            }
            // Cleared only if the marker still names this lap and the session has not been reset
            // since.
            if (lap.SessionGeneration == _sessionGeneration)
                Interlocked.CompareExchange(ref _pendingCompletedLap, -1, lap.LapNumber);
        }

        AlignedLap Align(LapRecord lap, ReferenceLap reference)
        {
            // No alignment without a reference of two or more points or a non-empty trace;
            // failures are logged and give null.
            if (reference == null || reference.Points == null || reference.Points.Length < 2 || lap.Trace.Count == 0) return null;
            try { return LapAligner.Align(lap.Trace, reference, _s); }
            catch (Exception ex) { _services.Log.Error("lap alignment failed: " + ex.Message); return null; }
        }

        LapEvent[] DetectEvents(LapRecord lap, AlignedLap aligned, out bool failed)
        {
            // A detection failure yields an empty event array and sets failed, which removes
            // FullyWitnessed.
            failed = false;
            try { return LapEventDetector.Detect(lap.Trace, aligned, _workerProfile, _s); }
            catch (Exception ex) { failed = true; _services.Log.Error("lap event detection failed for lap " + lap.LapNumber + ": " + ex.Message); return new LapEvent[0]; }
        }

        /// <summary>Worker-side alignment of the active reference record to its own geometry. Cached per record.</summary>
        AlignedLap ReferenceSelf(ReferenceRecord reference)
        {
            // The cached record is set before aligning, so a failed alignment is cached as null
            // and not retried for that record.
            if (reference == null || reference.Trace == null) return null;
            if (ReferenceEquals(reference, _refSelfFor)) return _refSelf;
            _refSelfFor = reference;
            try { _refSelf = LapAligner.Align(reference.Trace, reference.ToReferenceLap(), _s); }
            catch (Exception ex) { _services.Log.Error("reference self-alignment failed: " + ex.Message); _refSelf = null; }
            return _refSelf;
        }

        void EnsureWorkerProfile(CarIdentity car)
        {
            // A null car is treated as unknown, which gets a default profile without loading.
            car = car ?? CarIdentity.Unknown;
            // A repeat call for the same car keeps the current profile, including learned changes.
            if (_workerCar != null && _workerCar.Equals(car)) return;
            _workerCar = car;
            CarKinematicsProfile profile;
            try { profile = car.Equals(CarIdentity.Unknown) ? new CarKinematicsProfile() : CarKinematicsProfile.ReadFrom(_services.Profiles.LoadCar(car)); }
            catch (Exception ex) { _services.Log.Warn("could not load the kinematics profile of " + car.Key + ": " + ex.Message); profile = new CarKinematicsProfile(); }
            _workerProfile = profile;
            // The caller gets a clone, so worker-side learning never mutates the profile
            // kinematics uses.
            Interlocked.Exchange(ref _pendingProfile, profile.Clone());
        }

        void Calibrate(LapRecord lap, double wheelbase)
        {
            var log = _services.Log;
            bool learned;
            // Learn receives the worker profile and reports whether it learned; an exception
            // abandons calibration for this lap.
            try { learned = _calibrator.Learn(lap.Trace, _workerProfile, wheelbase); }
            catch (Exception ex) { log.Error("kinematics calibration failed: " + ex.Message); return; }
            if (learned)
            {
                if (!lap.Car.Equals(CarIdentity.Unknown))
                {
                    // Learned values are saved only for a known car, then handed to the caller as
                    // a clone.
                    try { var kv = _services.Profiles.LoadCar(lap.Car); _workerProfile.WriteTo(kv); _services.Profiles.SaveCar(lap.Car, kv); }
                    catch (Exception ex) { log.Warn("could not save the kinematics profile of " + lap.Car.Key + ": " + ex.Message); }
                }
                Interlocked.Exchange(ref _pendingProfile, _workerProfile.Clone());
            }
            // A failed acceleration check switches kinematics to derived accelerations once.
            if (_calibrator.LastAccelCheck == KinematicsCalibrator.AccelCheck.Failed && !_accelWarned)
            {
                _accelWarned = true;
                Interlocked.Exchange(ref _pendingDerivedAccel, 1);
                log.Warn("self-check: Sway/Surge do not match the path accelerations on this car; derived accelerations are used for this session");
            }
            double yawAgreement = KinematicsCalibrator.YawSignAgreement(lap.Trace);
            // Example: 0.75 agreement logs "75 %" and turns yaw-rate channels off once.
            if (!double.IsNaN(yawAgreement) && yawAgreement < 0.8 && !_yawWarned)
            {
                _yawWarned = true;
                Interlocked.Exchange(ref _pendingYawDisable, 1);
                log.Warn("self-check: yaw rate sign agrees with the path on only "
                         + (yawAgreement * 100.0).ToString("0", CultureInfo.InvariantCulture) + " % of samples; yaw-rate based channels are off for this session");
            }
        }

        void Fail(AnalyzerSlot slot, string where, Exception ex)
        {
            // TryDisable succeeds for only one caller, so each slot is counted and logged once.
            if (!slot.TryDisable()) return; // another thread already disabled it: report once
            Interlocked.Increment(ref _analyzerFailures);
            // Falls back to the null log when there are no services.
            var log = _services != null ? _services.Log : CoachLog.Null;
            log.Error("analyzer " + SafeName(slot.Analyzer) + " failed in " + where + " and is disabled until SimHub restarts: " + ex);
        }

        static string SafeName(CoachAnalyzer a)
        {
            // A throwing Name getter falls back to the type name.
            try { return a.Name; } catch (Exception) { return a.GetType().Name; }
        }

        /// <summary>
        /// Not located: infinite lateral error, segment -1 and NaN position.
        /// </summary>
        static LocateResult NotLocated() => new LocateResult { Found = false, LateralError = double.PositiveInfinity, SegmentIndex = -1, S = double.NaN };

        /// <summary>One analyzer plus its failure state (sticky, flipped atomically).</summary>
        sealed class AnalyzerSlot
        {
            /// <summary>
            /// The analyzer and a 0/1 disabled flag that, once set, is never cleared.
            /// </summary>
            public readonly CoachAnalyzer Analyzer;
            int _disabled;

            public AnalyzerSlot(CoachAnalyzer analyzer) { Analyzer = analyzer; }

            /// <summary>
            /// Read with VolatileRead so a flag set on the worker is seen on the caller.
            /// </summary>
            public bool Disabled => Thread.VolatileRead(ref _disabled) != 0;

            /// <returns>True for the single caller that flipped the flag.</returns>
            public bool TryDisable() => Interlocked.Exchange(ref _disabled, 1) == 0;
        }
    }
}
