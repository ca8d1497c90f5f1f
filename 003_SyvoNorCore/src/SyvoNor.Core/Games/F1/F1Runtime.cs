/*
 * Turns a stream of normalized F1 samples into a learned own-best reference lap, braking beeps and
 * a status snapshot. Update runs each sample through a chain of gates: source identity, session
 * state, field ranges, UTC freshness, timestamp and lap-clock monotonicity, and pose continuity.
 * Most failures call Suspend, which bumps the generation counter once per suspended run and
 * discards recorder, trace and scheduler state. A clean, nearly complete lap seen at a boundary is
 * held as pending until the game publishes a matching last-lap time. A faster lap is saved by a
 * job on the worker queue and handed back through the publication queue. ApplyPublications, called
 * from Update, adopts a queued record only while its generation and runtime key still match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SyvoNor.Core;
namespace SyvoNor.Core.Games.F1
{
/// <summary>
/// Watches one declared F1 source and publishes state only after every
/// observed lap, state and freshness check has passed.
/// </summary>
public sealed class F1Runtime
{
    /// <summary>
    /// Raised on the thread calling Update, either from ResolveLapTime for a lap that is not a new
    /// best or from ApplyPublications when a new best is adopted.
    /// </summary>
    public event Action<F1LapFeedback> LapFeedback;
    /// <summary>
    /// Raised when an invalid or pit segment begins and on the first Suspend of a run; listeners
    /// should drop any output already shown.
    /// </summary>
    public event Action OutputInvalidated;

    public ReferenceRecord Active { get { return _active; } }
    /// <summary>
    /// Read with Volatile because worker jobs compare their captured generation against it.
    /// </summary>
    public int Generation { get { return Volatile.Read(ref _generation); } }
    public F1Context Context { get { return _context; } }
    public F1RuntimeSnapshot Snapshot { get { return _snapshot; } }
    public double NextBrakeIn { get { return _scheduler.NextBrakeIn; } }
    public int CueStage { get { return _scheduler.Stage; } }
    public int CornerIndex { get { return _scheduler.CornerIndex; } }

    /// <summary>Lateral distance from the reference, or NaN when not located.</summary>
    public double LateralError
    {
        get
        {
            return FeedbackFrame != null && FeedbackFrame.Location.Found
                ? FeedbackFrame.Location.LateralError : double.NaN;
        }
    }

    /// <summary>
    /// The full situation behind the last cue and log line: where the car
    /// is, and the reference point the scheduler measured against.
    /// </summary>
    public FrameContext FeedbackFrame { get; private set; }

    private readonly CoachSettings _settings;
    private readonly IBeepPlayer _beeps;
    private readonly FileStore _root;
    private readonly WorkQueue _worker;
    private readonly LapRecorder _recorder;
    private readonly LapTraceBuilder _trace;
    private readonly TrackLocator _locator;
    private readonly BrakeCueScheduler _scheduler;
    private readonly List<Cue> _cues;
    /// <summary>
    /// The only path by which worker jobs hand records back; it is drained on the Update thread in
    /// ApplyPublications.
    /// </summary>
    private readonly ConcurrentQueue<Publication> _publications;
    private volatile ReferenceRecord _active;
    private volatile F1RuntimeSnapshot _snapshot;
    private F1Context _context;
    /// <summary>
    /// Staleness stamp copied into pending laps, worker jobs and publications; Suspend increments
    /// it only when not already suspended.
    /// </summary>
    private int _generation;
    /// <summary>
    /// False until the first accepted sample after a suspend; every continuity comparison against
    /// the previous sample is gated on it.
    /// </summary>
    private bool _seen;
    /// <summary>
    /// Latches for the rest of the current lap once any invalid or pit sample arrives; it is
    /// cleared only by a clean boundary sample.
    /// </summary>
    private bool _invalidLap;
    /// <summary>
    /// Becomes true only at a clean observed boundary, so cues need a full lap start seen since the
    /// last suspend.
    /// </summary>
    private bool _cueAllowed;
    /// <summary>
    /// Ensures at most one reference-load job per run; Suspend clears it so the next run loads
    /// again.
    /// </summary>
    private bool _loadRequested;
    private int _lap;
    /// <summary>
    /// Last-lap time from the previous sample; it lets a pending lap tell a newly published result
    /// from the old one.
    /// </summary>
    private int _lastResultMs;
    private Guid _lastLapId;
    private long _sourceTicks;
    private double _lapClock;
    /// <summary>
    /// Sum of accepted sample deltas; only StartContext resets it, so it keeps counting across
    /// suspends within one context.
    /// </summary>
    private double _simMs;
    /// <summary>
    /// Arrival of the last sample whose lap clock advanced, used to detect a stalled lap clock.
    /// </summary>
    private double _lastAdvanceArrival;
    /// <summary>
    /// Arrival of the last sample with a new source timestamp, used to detect a stalled or gapped
    /// source.
    /// </summary>
    private double _lastDistinctArrival;
    private double _lastX;
    private double _lastZ;
    /// <summary>
    /// Last positive step in ms, or 100 when the step was zero; it extrapolates the lap end across
    /// a boundary and widens the lap-time tolerance.
    /// </summary>
    private double _lastDtMs;
    /// <summary>
    /// Furthest progress seen this lap; a lap qualifies only if this reaches 95% of the track
    /// length.
    /// </summary>
    private double _maxProgress;
    private double _trackLength;
    private PendingLap _pending;
    /// <summary>
    /// Makes repeated Suspend calls idempotent for the generation bump and the OutputInvalidated
    /// event.
    /// </summary>
    private bool _suspended;

    /// <summary>Builds the runtime around settings, beeps, storage and worker.</summary>
    public F1Runtime(CoachSettings settings, IBeepPlayer beeps,
        FileStore store, WorkQueue worker)
    {
        _settings = settings
            ?? throw new ArgumentNullException("settings");
        _beeps = beeps ?? throw new ArgumentNullException("beeps");
        _root = store ?? throw new ArgumentNullException("store");
        _worker = worker ?? throw new ArgumentNullException("worker");
        _recorder = new LapRecorder(settings);
        _trace = new LapTraceBuilder(settings, 1024);
        _locator = new TrackLocator(settings);
        _scheduler = new BrakeCueScheduler(settings)
        {
            RearmLoneOnset = true
        };
        _cues = new List<Cue>();
        _publications = new ConcurrentQueue<Publication>();
        // Initial snapshot carries generation 0 and no reference.
        _snapshot = new F1RuntimeSnapshot("Experimental F1 disabled",
            double.NaN, double.NaN, null, false, null, 0, 0);
    }

    /// <summary>Clears all state when the selected game leaves F1 mode.</summary>
    public void LeaveGame()
    {
        // Suspend runs before the context is cleared; ApplyPublications also skips publications
        // when _context is null, so queued records cannot attach to a departed game.
        Suspend("F1 game departed");
        _context = null;
        _active = null;
        _locator.Reset();
        _scheduler.SetReference(null);
    }

    /// <summary>Suspends output and removes the context's saved reference.</summary>
    public void ResetReference()
    {
        // Captured before Suspend so the posted delete still knows which track and car to remove.
        F1Context context = _context;
        Suspend("F1 reference reset; waiting for a complete clean lap");
        _active = null;
        _locator.Reset();
        _scheduler.SetReference(null);
        // The delete runs on the worker queue and only for persistent contexts with reference
        // persistence enabled.
        if (context != null && context.Persistent && _settings.PersistReferences)
            _worker.Post(() => new ReferenceStore(
                _root.Sub(context.Namespace)).Delete(context.Track,
                context.Car, ReferenceKind.OwnBest));
        // Replaces the status Suspend just wrote so the reset reason is what is displayed.
        _snapshot = new F1RuntimeSnapshot(
            "F1 reference reset", double.NaN, double.NaN, null,
            false, null, 0, _generation);
    }

    /// <summary>Applies one normalized sample from the active source.</summary>
    public void Update(F1NormalizedSample s, F1SourceProfile configured)
    {
        if (s == null || configured == null)
        {
            Suspend("F1 telemetry unavailable");
            return;
        }
        F1SourceProfile profile = configured.Snapshot();
        int? gearRecord = ParseGear(s.Gear);
        // Out-of-range speed or rpm becomes NaN, for example 460 km/h; NaN then fails the
        // required-field gate below, so such a sample always suspends.
        double displayedSpeed = Finite(s.SpeedKmh) && s.SpeedKmh >= 0.0
            && s.SpeedKmh <= 450.0 ? s.SpeedKmh : double.NaN;
        double displayedRpm = Finite(s.Rpm) && s.Rpm >= 0.0 && s.Rpm <= 25000.0
            ? s.Rpm : double.NaN;
        // Display values refresh before any gate, so speed, rpm and gear still update on samples
        // that are then rejected; the status text carries over.
        _snapshot = new F1RuntimeSnapshot(_snapshot.Status, displayedSpeed,
            displayedRpm, gearRecord, false, _active, _trace.Count,
            _generation);
        if (!profile.Enabled || !string.Equals(s.GameName,
            profile.ExpectedGameName, StringComparison.Ordinal))
        {
            Suspend("F1 selected source is not running");
            return;
        }
        F1Context candidate = new F1Context(profile, s);
        // A runtime-key change restarts the context before the remaining checks, so the switch is
        // recorded even when this sample then fails a later gate.
        if (_context == null || _context.RuntimeKey != candidate.RuntimeKey)
            StartContext(candidate);
        if (!string.Equals(s.ReaderVariant ?? "",
            profile.ExpectedReaderVariant ?? "", StringComparison.Ordinal))
        {
            Suspend("F1 reader variant differs from declared source");
            return;
        }
        if (!string.IsNullOrEmpty(profile.LearningProblem))
        {
            Suspend(profile.LearningProblem);
            return;
        }
        if (string.IsNullOrWhiteSpace(s.LayoutId)
            || string.IsNullOrWhiteSpace(s.CarId)
            || s.SessionId == Guid.Empty
            || string.IsNullOrWhiteSpace(s.SessionType))
        {
            Suspend("F1 stable layout/car or host session identity unavailable");
            return;
        }
        if (!s.Running || s.Paused || s.InMenu || s.Replay || s.Spectating
            || s.Restart)
        {
            Suspend("F1 non-player, paused/menu/replay or restarted interval");
            return;
        }
        // Accepted ranges: lap clock 0 to 3,600,000 ms, lap number at least 1, non-negative
        // progress, and track length 100 m to 100 km; negative progress before the line is
        // rejected here.
        if (s.Coordinates == null || s.Coordinates.Length < 3
            || !Finite(s.Coordinates[0]) || !Finite(s.Coordinates[1])
            || !Finite(s.Coordinates[2]) || double.IsNaN(displayedSpeed)
            || double.IsNaN(displayedRpm) || !Percent(s.BrakePct)
            || !Percent(s.ThrottlePct) || !Finite(s.CurrentLapMs)
            || s.CurrentLapMs < 0.0 || s.CurrentLapMs > 3600000.0
            || s.LapNumber < 1 || !Finite(s.ProgressM) || s.ProgressM < 0.0
            || !Finite(s.TrackLengthM) || s.TrackLengthM < 100.0
            || s.TrackLengthM > 100000.0)
        {
            Suspend("F1 required field unavailable, invalid or pre-line progress");
            return;
        }
        if (s.SourceUtc.Kind != DateTimeKind.Utc
            || s.ArrivalUtc.Kind != DateTimeKind.Utc || !Finite(s.ArrivalMs))
        {
            Suspend("F1 PacketTime UTC semantics unavailable");
            return;
        }
        // Age is arrival minus source time, allowing up to 50 ms of clock skew into the future;
        // with a 200 ms budget, a source stamp 250 ms before arrival is stale.
        double snapshotAge = (s.ArrivalUtc - s.SourceUtc).TotalMilliseconds;
        if (snapshotAge < -50.0 || snapshotAge > profile.FreshnessBudgetMs)
        {
            Suspend("F1 stale or future source watermark");
            return;
        }
        // An invalid or pit sample does not return; it keeps lap tracking going while latching the
        // lap invalid, dropping any pending lap and resetting the scheduler.
        bool pitSegment = s.InPit != 0 || s.InPitLane != 0;
        bool invalidSegment = !s.IsLapValid || s.LapInvalidated || pitSegment;
        if (invalidSegment)
        {
            // The event fires only on a transition into the invalid state, not on every invalid
            // sample.
            bool changed = !_invalidLap || _cueAllowed || _pending != null;
            _invalidLap = true;
            _cueAllowed = false;
            _pending = null;
            _scheduler.Reset();
            if (changed) OutputInvalidated?.Invoke();
        }
        long sourceTicks = s.SourceUtc.Ticks;
        if (_seen && sourceTicks < _sourceTicks)
        {
            Suspend("F1 source timestamp rewind");
            return;
        }
        // A repeated source timestamp only refreshes the status, until the time since the last
        // distinct stamp exceeds the budget and counts as a stall.
        if (_seen && sourceTicks == _sourceTicks)
        {
            if (s.ArrivalMs - _lastDistinctArrival > profile.FreshnessBudgetMs)
            {
                Suspend("F1 source watermark stalled");
                return;
            }
            Publish("F1 duplicate source snapshot", s, false);
            return;
        }
        // No return after this Suspend: with _seen now false the same sample continues as the
        // first sample of a new run and can start a fresh trace.
        if (_seen && s.ArrivalMs - _lastDistinctArrival
            > profile.FreshnessBudgetMs)
            Suspend("F1 telemetry gap; waiting for a valid boundary");
        _sourceTicks = sourceTicks;
        _lastDistinctArrival = s.ArrivalMs;
        // A boundary is exactly one lap-number increment; larger jumps or decrements are rejected
        // just below.
        bool boundary = _seen && s.LapNumber == _lap + 1;
        if (_seen && (s.LapNumber < _lap || s.LapNumber > _lap + 1))
        {
            Suspend("F1 lap count discontinuity");
            return;
        }
        if (_seen && s.LapNumber == _lap && s.CurrentLapMs < _lapClock)
        {
            Suspend("F1 lap clock rewind");
            return;
        }
        // An unchanged lap clock is tolerated like a duplicate snapshot, measured from the last
        // sample whose clock advanced.
        if (_seen && s.LapNumber == _lap && s.CurrentLapMs == _lapClock)
        {
            if (s.ArrivalMs - _lastAdvanceArrival > profile.FreshnessBudgetMs)
            {
                Suspend("F1 lap clock stalled");
                return;
            }
            Publish("F1 duplicate lap clock", s, false);
            return;
        }
        double delta = 0.0;
        if (_seen)
        {
            // Across a boundary the step is the previous step plus the new lap clock, for example
            // 16 + 4 = 20 ms; within a lap it is the clock difference.
            delta = boundary
                ? Math.Max(0.0, _lastDtMs + s.CurrentLapMs)
                : s.CurrentLapMs - _lapClock;
            double moved = LapRecorder.Dist(
                _lastX, _lastZ, s.Coordinates[0], s.Coordinates[2]);
            // Allowed movement is three times the distance at current speed plus 10 m, at least 30
            // m; at 252 km/h (70 m/s) a 20 ms step gives 14.2 m, so the 30 m floor applies, and
            // 500 ms gives 115 m.
            double speedAllowance = s.SpeedKmh / 3.6
                * Math.Max(delta, 1.0) / 1000.0 * 3.0 + 10.0;
            if (delta > profile.FreshnessBudgetMs + 50.0
                || moved > Math.Max(30.0, speedAllowance))
            {
                Suspend("F1 pose/time discontinuity");
                return;
            }
            // A boundary must be seen within 500 ms of lap clock and 30 m of progress after the
            // line, otherwise the lap start was missed.
            if (boundary && (s.CurrentLapMs > 500.0 || s.ProgressM > 30.0))
            {
                Suspend("F1 boundary not observed near start line");
                return;
            }
        }
        // Records finished by the worker are applied before the load request and again after
        // ResolveLapTime, so they take effect within the same sample.
        ApplyPublications();
        // Posted once per run; the job drops itself if the generation moved, if context.txt is
        // missing or differs from the context's canonical text, or if the record's physics era
        // differs from the context key.
        if (!_loadRequested && _context.Persistent && _settings.PersistReferences)
        {
            _loadRequested = true;
            F1Context captured = _context;
            int generation = _generation;
            _worker.Post(() =>
            {
                if (generation != Volatile.Read(ref _generation)) return;
                FileStore store = _root.Sub(captured.Namespace);
                if (!store.Exists("context.txt")) return;
                string canonical;
                using (Stream input = store.OpenRead("context.txt"))
                using (StreamReader reader = new StreamReader(
                    input, Encoding.UTF8))
                    canonical = reader.ReadToEnd();
                if (canonical != captured.Canonical) return;
                ReferenceRecord loaded = new ReferenceStore(store).Load(
                    captured.Track, captured.Car, ReferenceKind.OwnBest);
                if (loaded != null && loaded.PhysicsEra == captured.Key)
                    _publications.Enqueue(
                        new Publication(generation, captured.RuntimeKey,
                            loaded, null));
            });
        }
        // The first sample of a run adds a delta of 0.
        _simMs += delta;
        TelemetryFrame frame = new TelemetryFrame
        {
            TimestampMs = s.ArrivalMs, SimTimeMs = _simMs, DtS = delta / 1000.0,
            PosX = s.Coordinates[0], PosY = s.Coordinates[1], PosZ = s.Coordinates[2],
            SpeedMs = s.SpeedKmh / 3.6, BrakePct = s.BrakePct, ThrottlePct = s.ThrottlePct,
            Rpm = s.Rpm, Gear = gearRecord ?? 0, LapCount = s.LapNumber,
            LastLapMs = LapMs(s.LastLapMs), CurrentLapMs = LapMs(s.CurrentLapMs),
            OnTrack = true, CarCode = -1, Tier = TelemetryTier.Unknown,
            Channels = TelemetryChannels.Position | TelemetryChannels.Velocity |
                TelemetryChannels.Throttle | TelemetryChannels.Brake |
                TelemetryChannels.Rpm | (gearRecord.HasValue
                    ? TelemetryChannels.Gear : TelemetryChannels.None)
        };
        // The recorder sees every accepted sample; its completed lap is only used when this sample
        // is a boundary.
        CompletedLap geometry = _recorder.Push(frame);
        if (boundary)
        {
            LapTrace closedTrace = _trace.Finish();
            // A lap becomes pending only if its geometry is eligible, no sample in it or this one
            // was invalid, progress reached 95% (4750 m on a 5000 m track), and the path closes.
            if (geometry != null && geometry.Eligible && !_invalidLap
                && !invalidSegment && _maxProgress >= _trackLength * 0.95
                && Closed(geometry, _trackLength))
                _pending = new PendingLap(geometry, closedTrace, _context,
                    _generation, s.LapNumber - 1,
                    _lastLapId.ToString("D"), _lapClock + _lastDtMs,
                    s.ArrivalMs, _lastResultMs);
            // A new trace starts at the boundary; the lap's invalid flag and cue permission
            // restart from this sample alone.
            _trace.Begin(_simMs);
            _maxProgress = 0.0;
            _invalidLap = invalidSegment;
            _cueAllowed = !invalidSegment;
            _scheduler.Reset();
        }
        else if (!_seen)
        {
            _trace.Begin(_simMs);
            _invalidLap = invalidSegment;
            _cueAllowed = false;
            _maxProgress = 0.0;
        }
        _trace.Append(frame, new DerivedChannels
        {
            HorizontalSpeedMs = frame.SpeedMs
        });
        _maxProgress = Math.Max(_maxProgress, s.ProgressM);
        _trackLength = s.TrackLengthM;
        // Runs on every sample while a lap is pending, until it resolves or expires.
        ResolveLapTime(s, profile);
        ApplyPublications();
        LocateResult location = default(LocateResult);
        // Cues need an active reference, cue permission and a clean sample; otherwise the location
        // stays default and LateralError reports NaN.
        if (_active != null && _cueAllowed && !invalidSegment)
        {
            location = _locator.Locate(frame.PosX, frame.PosZ);
            _cues.Clear();
            _scheduler.Update(location, frame.SpeedMs, _cues);
            // Every cue the scheduler produced for this sample is played at once, in order.
            for (int i = 0; i < _cues.Count; ++i) _beeps.Play(_cues[i]);
        }
        // Set even when no location was computed, so it describes every accepted sample.
        FeedbackFrame = new FrameContext
        {
            Frame = frame, WallTimeMs = s.ArrivalMs, SimTimeMs = _simMs,
            LapNumber = s.LapNumber, LapTimeS = s.CurrentLapMs / 1000.0,
            LapStartedThisFrame = boundary,
            Session = invalidSegment ? SessionState.InvalidNoSector
                : SessionState.Driving,
            Location = location, Reference = _active,
            CueReference = _active == null ? null : _active.ToReferenceLap(),
            CueStage = _scheduler.Stage, CueOnsetIndex = _scheduler.CornerIndex,
            NextBrakeInS = _scheduler.NextBrakeIn,
            CueTargetS = _scheduler.CurrentTargetS,
            AudioLeadS = _settings.AudioLeadMs / 1000.0, Settings = _settings,
            Phase = CornerPhase.Unknown, Track = _context.Track,
            Car = _context.Car
        };
        // Committed only after every gate passed; these fields are the baseline for the next
        // sample's continuity checks.
        _seen = true;
        _suspended = false;
        _lap = s.LapNumber;
        _lastLapId = s.LapId;
        _lapClock = s.CurrentLapMs;
        _lastDtMs = delta > 0.0 ? delta : 100.0;
        _lastAdvanceArrival = s.ArrivalMs;
        _lastX = frame.PosX;
        _lastZ = frame.PosZ;
        _lastResultMs = LapMs(s.LastLapMs);
        // Status priority is invalid, then pending lap time, then learning, then waiting for a
        // boundary; the learning flag is set only for a clean sample with cues allowed.
        Publish(invalidSegment || _invalidLap
            ? "F1 invalid/pit interval latched: lap and cues excluded"
            : _pending != null ? "F1 waiting for the finished lap time publication"
            : _cueAllowed ? "Experimental F1 normalized: own lap learning; channel ages unknown"
            : "F1 waiting for a complete observed lap boundary", s, !invalidSegment && _cueAllowed);
    }

    /// <summary>Stops analysis at a boundary and removes temporary live state.</summary>
    public void Suspend(string reason)
    {
        // Only the first call of a suspended run bumps the generation and raises the event; later
        // calls just refresh the status.
        bool invalidate = !_suspended;
        if (invalidate) Interlocked.Increment(ref _generation);
        _suspended = true;
        // The reference and context are kept, so a later run resumes cueing against the same
        // reference once a clean boundary is seen.
        _seen = false;
        _invalidLap = true;
        _cueAllowed = false;
        _pending = null;
        _loadRequested = false;
        _lastResultMs = 0;
        _recorder.Reset();
        _trace.Reset();
        _scheduler.Reset();
        FeedbackFrame = null;
        if (invalidate) OutputInvalidated?.Invoke();
        // Keeps the last displayed speed, rpm and gear, with the trace count shown as 0.
        _snapshot = new F1RuntimeSnapshot(reason,
            _snapshot.SpeedKmh, _snapshot.Rpm, _snapshot.Gear, false,
            _active, 0, _generation);
    }

    private void StartContext(F1Context context)
    {
        // Suspend runs before the context is replaced, so a pending lap from the old context is
        // dropped; a stored reference for the new context can return through the load job on a
        // later sample.
        Suspend("F1 game/session/context switch");
        _context = context;
        _active = null;
        _simMs = 0.0;
        _locator.Reset();
        _scheduler.SetReference(null);
    }

    /// <summary>
    /// Waits for the game's last-lap field to show the finished lap, then either reports it against
    /// the active best or starts saving it as the new best.
    /// </summary>
    private void ResolveLapTime(F1NormalizedSample sample, F1SourceProfile profile)
    {
        PendingLap pending = _pending;
        if (pending == null) return;
        // The pending lap expires on a generation or context change, once the lap number moves
        // past the next lap, or when the publication budget since the boundary arrival runs out.
        if (pending.Generation != _generation || pending.Context.RuntimeKey
            != _context.RuntimeKey || sample.LapNumber != pending.Lap + 1
            || sample.ArrivalMs - pending.BoundaryArrival
            > profile.LapTimePublicationBudgetMs)
        {
            _pending = null;
            return;
        }
        int resultMs = LapMs(sample.LastLapMs);
        // A -1 reading is out of range or not finite; the lap stays pending.
        if (resultMs < 0) return;
        if (resultMs == 0)
        {
            // Only an exact 0.0 marks the field as cleared; after that even a result equal to the
            // previous lap's is accepted as new.
            if (sample.LastLapMs == 0.0) pending.ResultCleared = true;
            return;
        }
        if (resultMs == pending.PreviousResultMs && !pending.ResultCleared)
            return;
        // The result must lie within max(300, 2 × last step) ms of the estimate; an estimate of
        // 92340 and a result of 92500 differ by 160 and are accepted.
        if (Math.Abs(resultMs - pending.EstimatedTime)
            > Math.Max(300.0, _lastDtMs * 2.0))
            return;
        _pending = null;
        // A tie with the active best is not a new best; 93250 against 92500 reports 0.750 behind
        // own best.
        if (_active != null && resultMs >= _active.LapTimeMs)
        {
            double delta = (resultMs - _active.LapTimeMs) / 1000.0;
            F1LapFeedback feedback = new F1LapFeedback("F1 lap " + (resultMs / 1000.0)
                .ToString("0.000", CultureInfo.InvariantCulture)
                + " seconds; " + delta.ToString("0.000",
                    CultureInfo.InvariantCulture) + " behind own best",
                pending.Lap, pending.SourceLapId, false);
            LapFeedback?.Invoke(feedback);
            return;
        }
        PendingLap captured = pending;
        F1Context context = captured.Context;
        BrakePoint[] brakePoints = new LegacyBrakePointSource().Extract(
            captured.Geometry, captured.Trace, _settings);
        ReferenceRecord candidate = new ReferenceRecord(ReferenceKind.OwnBest,
            context.Track, context.Car, resultMs, sample.ArrivalUtc, context.Key,
            captured.Geometry.Points, ReferenceGeometry.SpeedsAtPoints(
                captured.Geometry.Points, captured.Trace),
            captured.Geometry.LapLength, brakePoints, captured.Trace,
            context.SourceDescription, 0.0);
        // The worker job rechecks the generation, requires any stored context.txt to match, and
        // stops without a publication when the stored best is equal or faster; context.txt is
        // written before the record.
        _worker.Post(() =>
        {
            if (captured.Generation != Volatile.Read(ref _generation)) return;
            if (captured.Context.Persistent && _settings.PersistReferences)
            {
                FileStore store = _root.Sub(captured.Context.Namespace);
                ReferenceStore references = new ReferenceStore(store);
                if (store.Exists("context.txt"))
                {
                    string canonical;
                    using (Stream input = store.OpenRead("context.txt"))
                    using (StreamReader reader = new StreamReader(
                        input, Encoding.UTF8)) canonical = reader.ReadToEnd();
                    if (canonical != captured.Context.Canonical) return;
                }
                ReferenceRecord current = references.Load(
                    captured.Context.Track, captured.Context.Car,
                    ReferenceKind.OwnBest);
                if (current != null && current.LapTimeMs <= resultMs) return;
                store.WriteAtomic("context.txt", output =>
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(
                        captured.Context.Canonical);
                    output.Write(bytes, 0, bytes.Length);
                });
                references.Save(candidate);
            }
            F1LapFeedback feedback = new F1LapFeedback("F1 own best reference: "
                + (resultMs / 1000.0).ToString("0.000",
                    CultureInfo.InvariantCulture) + " seconds", captured.Lap,
                captured.SourceLapId, true);
            // Non-persistent contexts skip storage but still publish, so the new best becomes
            // active in memory.
            _publications.Enqueue(new Publication(captured.Generation,
                captured.Context.RuntimeKey, candidate, feedback));
        });
    }

    private void ApplyPublications()
    {
        Publication publication;
        while (_publications.TryDequeue(out publication))
        {
            // Publications from an older generation or another runtime key are discarded without
            // effect.
            if (publication.Generation != _generation || _context == null
                || publication.RuntimeKey != _context.RuntimeKey) continue;
            // A record replaces the active one only if strictly faster, so a late load cannot
            // overwrite a faster lap learned in this run; feedback is raised only for an adopted
            // record.
            if (_active == null || _active.LapTimeMs > publication.Record.LapTimeMs)
            {
                _active = publication.Record;
                ReferenceLap active = _active.ToReferenceLap();
                _locator.SetReference(active);
                _scheduler.SetReference(active);
                if (publication.Feedback != null) LapFeedback?.Invoke(publication.Feedback);
            }
        }
    }

    private void Publish(string status, F1NormalizedSample s, bool learning)
    {
        _snapshot = new F1RuntimeSnapshot(status, s.SpeedKmh, s.Rpm,
            ParseGear(s.Gear), learning, _active, _trace.Count, _generation);
    }

    private static bool Closed(CompletedLap lap, double expected)
    {
        // Closed requires at least 10 points, a length of at least 100 m, endpoints within 35 m,
        // and a length within 10% of the expected; 5000 m accepts 4500 to 5500 m.
        if (lap.Points.Length < 10 || lap.LapLength < 100.0) return false;
        TracePoint first = lap.Points[0];
        TracePoint last = lap.Points[lap.Points.Length - 1];
        return LapRecorder.Dist(first.X, first.Z, last.X, last.Z) <= 35.0
            && Math.Abs(lap.LapLength - expected) <= expected * 0.1;
    }

    /// <summary>Decodes documented gear strings while rejecting undeclared aliases.</summary>
    public static int? ParseGear(string raw)
    {
        // R maps to -1 and N to 0, in either case; digits map to gears 1 to 12, and anything else,
        // including "0" or "13", gives null.
        if (string.Equals(raw, "R", StringComparison.OrdinalIgnoreCase)) return -1;
        if (string.Equals(raw, "N", StringComparison.OrdinalIgnoreCase)) return 0;
        int gear;
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out gear)
            || gear < 1 || gear > 12) return null;
        return gear;
    }

    /// <summary>Converts one finite, bounded timing value to integer milliseconds.</summary>
    public static int LapMs(double value)
    {
        // Returns -1 for NaN, infinity, negative values and values over one hour; valid values are
        // truncated, so 92345.9 gives 92345.
        if (!Finite(value) || value < 0.0 || value > 3600000.0) return -1;
        return (int)value;
    }

    private static bool Finite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static bool Percent(double value)
    {
        return Finite(value) && value >= 0.0 && value <= 100.0;
    }

    private sealed class Publication
    {
        /// <summary>
        /// Generation and runtime key under which the job was posted; ApplyPublications compares
        /// both before adopting the record.
        /// </summary>
        public int Generation;
        public string RuntimeKey;
        public ReferenceRecord Record;
        public F1LapFeedback Feedback;

        public Publication(int generation, string key, ReferenceRecord record,
            F1LapFeedback feedback)
        {
            Generation = generation;
            RuntimeKey = key;
            Record = record;
            Feedback = feedback;
        }
    }

    private sealed class PendingLap
    {
        /// <summary>
        /// Geometry and trace of the finished lap, kept until the lap time is confirmed and the
        /// reference can be built.
        /// </summary>
        public CompletedLap Geometry;
        public LapTrace Trace;
        public F1Context Context;
        public int Generation;
        public int Lap;
        /// <summary>
        /// Last-lap result present at the boundary; an equal value later is treated as not yet
        /// updated unless the field was cleared in between.
        /// </summary>
        public int PreviousResultMs;
        public bool ResultCleared;
        public string SourceLapId;
        /// <summary>
        /// Expected lap time in ms that the published result must match within tolerance.
        /// </summary>
        public double EstimatedTime;
        public double BoundaryArrival;

        public PendingLap(CompletedLap geometry, LapTrace trace, F1Context context,
            int generation, int lap, string id, double estimated, double arrival,
            int previousResult)
        {
            Geometry = geometry;
            Trace = trace;
            Context = context;
            Generation = generation;
            Lap = lap;
            SourceLapId = id;
            EstimatedTime = estimated;
            BoundaryArrival = arrival;
            PreviousResultMs = previousResult;
        }
    }
}
}
