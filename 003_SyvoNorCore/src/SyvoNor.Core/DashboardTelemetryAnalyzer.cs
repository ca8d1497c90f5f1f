/*
 * Turns frames into the dashboard's published telemetry snapshot. A prepared own-best time trace
 * is frozen for the current game, track, car and era, and located progress plus lap-clock time are
 * fed into DashboardTiming. Traces are built on the worker and handed back through _prepared.
 * Completed laps, brake grades and feedback arrive through bounded concurrent queues and are
 * drained on the frame path. A lap's timing is parked in _finishing until OnLapCompleted supplies
 * its resolved time. An epoch counter, bumped on session reset, stops worker results and late
 * events from an earlier session from being used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>Frame facade for timing, conversion, optional outlines, and bounded event facts.</summary>
    public sealed class DashboardTelemetryAnalyzer : CoachAnalyzer
    {
        private readonly CoachSettings _settings;
        private CoachServices _services;
        private TrackLocator _locator;
        private readonly DashboardLapClock _clock = new DashboardLapClock();
        private DashboardTiming _timing = new DashboardTiming();
        private readonly DashboardCueEvents _cues = new DashboardCueEvents();
        private readonly ConcurrentQueue<FeedbackLifecycleEvent> _feedback = new ConcurrentQueue<FeedbackLifecycleEvent>();
        private readonly ConcurrentQueue<BrakeGradeObservation> _grades = new ConcurrentQueue<BrakeGradeObservation>();
        private readonly ConcurrentQueue<LapRecord> _completed = new ConcurrentQueue<LapRecord>();
        /// <summary>
        /// Keyed by lap number, these hold the timing object and gate identity of a lap that has
        /// ended but has not yet been resolved by a completed lap record.
        /// </summary>
        private readonly Dictionary<int, DashboardTiming> _finishing = new Dictionary<int, DashboardTiming>();
        private readonly Dictionary<int, string> _finishingGates = new Dictionary<int, string>();
        private readonly DashboardPitbox _pitbox = new DashboardPitbox();
        private DashboardTimedReference _prepared, _frozen;
        private ReferenceRecord _requested, _selected;
        private DashboardPitboxSnapshot _pitPublished;
        private DashboardTelemetrySnapshot _snapshot;
        /// <summary>
        /// _context keys frame state by epoch and pair. _workerContext and _pitContext key the pit
        /// box history built in OnLapCompleted, so a pit snapshot from another context is not
        /// published.
        /// </summary>
        private string _context = "", _gateIdentity = "", _gateLabel = "Sectors unavailable",
            _workerContext = "", _pitContext = "";
        private double _lastPublish = double.NegativeInfinity, _previousProgress = double.NaN,
            _previousWall = double.NaN;
        /// <summary>
        /// _epoch is captured by each worker job and compared when the job finishes, so a
        /// preparation started before a session reset cannot store its result.
        /// </summary>
        private int _lap = -1, _epoch;
        private bool _beepPending, _beepMuted, _beepLong, _lapInvalid, _comparisonPending;
        private DateTime _resetUtc = DateTime.MinValue;
        /// <summary>
        /// _resetUtc filters lap records made before the last session reset. _resetAt is the wall
        /// time of the last context change and filters older grades and feedback.
        /// </summary>
        private double _resetAt;

        public DashboardTelemetryAnalyzer(CoachSettings settings) { _settings = settings; _locator = new TrackLocator(settings); }
        public override string Name { get { return "DashboardTelemetry"; } }
        public override int Order { get { return 960; } }

        /// <summary>Returns the last published snapshot.</summary>
        public DashboardTelemetrySnapshot Snapshot { get { return Volatile.Read(ref _snapshot); } }

        public override void OnAttached(CoachServices services) { _services = services; }
        public void OnFeedback(FeedbackLifecycleEvent ev)
        {
            if (ev == null || ev.Message == null || ev.Message.CreatedWallMs < _resetAt) return;
            // The queue keeps the newest 128 events and drops the oldest first.
            _feedback.Enqueue(ev); while (_feedback.Count > 128) { FeedbackLifecycleEvent ignored; _feedback.TryDequeue(out ignored); }
        }
        public void OnGrade(BrakeGradeObservation grade)
        {
            if (grade == null) return;
            _grades.Enqueue(grade); while (_grades.Count > 128) { BrakeGradeObservation ignored; _grades.TryDequeue(out ignored); }
        }
        /// <summary>
        /// Brake cues only raise flags here. The next frame turns them into one cue event, and the
        /// muted and long flags accumulate by OR until then.
        /// </summary>
        public void OnBrakeCue(Cue cue, bool muted) { _beepPending = true; _beepMuted |= muted; _beepLong |= cue == Cue.Long; }
        public override void OnSessionReset()
        {
            // Bumping the epoch and clearing _context forces the next frame to be treated as a new
            // context. It also invalidates any in-flight trace preparation.
            _epoch++; _context = ""; _lap = -1; _frozen = null; _requested = _selected = null; _prepared = null;
            _comparisonPending = false; _timing.Reset(); _finishing.Clear(); _finishingGates.Clear(); _clock.Reset(); _locator.Reset();
            _cues.Reset(""); _resetUtc = DateTime.UtcNow; Volatile.Write(ref _snapshot, null);
            FeedbackLifecycleEvent f; while (_feedback.TryDequeue(out f)) { }
            BrakeGradeObservation g; while (_grades.TryDequeue(out g)) { }
            LapRecord ignoredLap; while (_completed.TryDequeue(out ignoredLap)) { }
        }

        public override void OnFrame(FrameContext ctx)
        {
            var mgr = _services?.References as ReferenceManager; var own = mgr?.OwnBest;
            string pair = Pair(ctx.Track, ctx.Car, _services?.PhysicsEra, _services?.GameContext);
            // The key combines the reset epoch with game, track, car and era. Any change resets
            // cues, timing and locator and moves _resetAt to this frame's wall time.
            string context = _epoch + "|" + pair;
            if (_context != context)
            {
                _context = context; _cues.Reset(context); _timing.Reset(); _finishing.Clear(); _finishingGates.Clear();
                _frozen = null; _lap = -1; _clock.Reset(); _locator.Reset(); _resetAt = ctx.WallTimeMs;
            }
            // A change of own best posts trace preparation to the worker. The result is stored
            // only if no reset happened and the same record is still requested, so an older,
            // slower job cannot overwrite a newer one.
            if (!ReferenceEquals(own, _requested)) { _requested = own; int epoch = _epoch; _services?.Worker?.Post(() => { var r = DashboardTimedReference.Create(own, _settings); if (_epoch == epoch && ReferenceEquals(Volatile.Read(ref _requested), own)) Volatile.Write(ref _prepared, r); }); }
            // A boundary is a reported lap start or any lap-number change. A change without a
            // reported start marks the new lap invalid.
            bool boundary = ctx.LapStartedThisFrame || _lap != ctx.LapNumber;
            if (boundary)
            {
                // Only a lap that had a frozen reference is parked. Its timing object is handed
                // off, and the new one shares its bests and shows its sectors as retained.
                if (_lap >= 0 && _frozen != null) { _finishing[_lap] = _timing; _finishingGates[_lap] = _gateIdentity; }
                // Parked laps more than two behind the new lap are dropped; entering lap 7, for
                // example, removes laps 4 and below.
                foreach (int stale in _finishing.Keys.Where(k => k < ctx.LapNumber - 2).ToArray()) { _finishing.Remove(stale); _finishingGates.Remove(stale); }
                _timing = new DashboardTiming(_timing); _clock.Reset(); _lap = ctx.LapNumber; _lapInvalid = !ctx.LapStartedThisFrame; _comparisonPending = ctx.PreviousLapValidationPending;
                _selected = _comparisonPending ? null : own; _frozen = null; _previousProgress = _previousWall = double.NaN;
            }
            LapRecord done;
            while (_completed.TryDequeue(out done))
            {
                // Records from before the reset, or for a different game, track, car or era, are
                // skipped.
                if (done.RecordedUtc < _resetUtc || Pair(done.Track, done.Car, done.PhysicsEra, done.GameContext) != pair)
                    continue;
                DashboardTiming timing;
                if (!_finishing.TryGetValue(done.LapNumber, out timing))
                    continue;
                // The resolved lap time closes the final sector. Personal bests count only for a
                // clean lap that is neither a replay nor a partial attempt.
                var final = timing.Finish(done.LapTimeMs / 1000d, done.IsClean && (done.Flags & (LapFlags.Replay | LapFlags.PartialAttempt)) == 0);
                string gate;
                // Finished sectors replace the current lap's retained row only when the current
                // lap still uses the same gate identity.
                if (_finishingGates.TryGetValue(done.LapNumber, out gate) && gate == _gateIdentity)
                    _timing.Retain(final);
                _finishing.Remove(done.LapNumber);
                _finishingGates.Remove(done.LapNumber);
            }
            if (_comparisonPending && !ctx.PreviousLapValidationPending) { _selected = own; _comparisonPending = false; }
            TryFreeze(ctx, pair);
            // A reset verdict, a replay, a menu or an off-track frame invalidates the lap, as does
            // a wall-time gap over 2000 ms between unpaused frames.
            if (ctx.Verdict == FrameVerdict.Reset || ctx.Frame.GameReplay || ctx.Frame.GameInMenu || !ctx.Frame.OnTrack) _lapInvalid = true;
            if (DashboardTiming.Finite(_previousWall) && ctx.WallTimeMs - _previousWall > 2000 && !ctx.Frame.Paused) _lapInvalid = true;
            _previousWall = ctx.WallTimeMs;

            double elapsed = _clock.Read(ctx);
            // While the clock counts as frozen, the car is not located and speed is published as
            // -1.
            bool clockFrozen = ctx.Frame.Paused || ctx.Frame.Loading || ctx.Frame.GameReplay || ctx.Frame.GameInMenu || !ctx.Frame.OnTrack || ctx.IsDuplicate;
            DashboardTimingSnapshot timingSnapshot = null;
            string status = ctx.Frame.GameReplay ? "Replay" : ctx.Frame.Paused ? "Paused"
                : _comparisonPending ? "Waiting for previous lap validation" : "No compatible timed own best";
            if (_frozen != null)
            {
                LocateResult located = clockFrozen ? new LocateResult() : _locator.Locate(ctx.Frame.PosX, ctx.Frame.PosZ);
                // A location is accepted only with finite progress and a lateral error within
                // CleanLapMaxLateralM.
                bool accepted = located.Found && DashboardTiming.Finite(located.S) && located.LateralError <= _settings.CleanLapMaxLateralM;
                double progress = located.S;
                // In the first 2 s, progress within the last 30 m or 5% of the lap (whichever is
                // smaller) is read as 0. On a 5000 m lap the limit is min(30, 250) = 30, so
                // progress above 4970 m becomes 0.
                if (accepted && elapsed <= 2 && progress > _frozen.Record.LapLength - Math.Min(30, _frozen.Record.LapLength * .05))
                    progress = 0;
                // Progress moving back more than 1 m between accepted frames, except on a boundary
                // frame, invalidates the lap.
                if (accepted && DashboardTiming.Finite(_previousProgress) && progress < _previousProgress - 1 && !boundary) _lapInvalid = true;
                if (accepted) _previousProgress = progress;
                // Duplicate, paused or loading frames of a valid lap hold the sectors without a
                // delta. Otherwise Update runs, and it advances sectors only with a live clock, an
                // accepted location and a valid lap.
                timingSnapshot = ((ctx.IsDuplicate || ctx.Frame.Paused || ctx.Frame.Loading) && !_lapInvalid) ? _timing.Hold(elapsed)
                    : _timing.Update(progress, elapsed, !clockFrozen && accepted && !_lapInvalid);
                status = ctx.Frame.GameReplay ? "Replay" : ctx.Frame.Paused ? "Paused" : _lapInvalid ? "Invalid / partial lap" : !accepted ? "Off reference" : "Available";
            }

            if (_beepPending) { _cues.BrakeCue(ctx.LapNumber, ctx.CornerId, CueHistory.Target(_beepLong ? Cue.Long : Cue.Short, ctx), ctx.WallTimeMs, _beepMuted); _beepPending = _beepMuted = _beepLong = false; }
            BrakeGradeObservation grade;
            // Grades from before _resetAt, or more than one lap behind the current lap, are
            // discarded.
            while (_grades.TryDequeue(out grade))
                if (grade.WallTimeMs >= _resetAt && grade.LapNumber >= ctx.LapNumber - 1) _cues.Grade(grade);
            FeedbackLifecycleEvent feedback;
            while (_feedback.TryDequeue(out feedback)) if (feedback.Message.CreatedWallMs >= _resetAt) _cues.Feedback(feedback);
            // Publishing is limited to one snapshot per 50 ms of wall time, while cue and timing
            // state above still update on every frame.
            if (ctx.WallTimeMs - _lastPublish < 50) return;
            _lastPublish = ctx.WallTimeMs;
            // The pit box snapshot is attached only when it was built for this same epoch and
            // pair.
            var pit = _pitContext == context ? Volatile.Read(ref _pitPublished) : null;
            Volatile.Write(ref _snapshot, new DashboardTelemetrySnapshot(timingSnapshot, pit, _cues.Snapshot(ctx.WallTimeMs), context,
                status, _clock.Source, _frozen != null ? _gateLabel : "Sectors unavailable",
                _frozen?.Record.Source ?? (own != null ? "Own best has no compatible timed trace" : "No own best"), elapsed,
                _frozen?.Record.LapTimeMs ?? own?.LapTimeMs ?? -1, ctx.Frame.LastLapMs,
                (!clockFrozen && DashboardTiming.Finite(ctx.Frame.SpeedMs)) ? (int)Math.Round(ctx.Frame.SpeedMs * 3.6) : -1, _lap,
                ctx.Track?.DisplayName ?? "Unknown track", ctx.Car?.Name ?? "Unknown car",
                _cues.Hits, _cues.Misses, _cues.Played, _cues.Skipped, _cues.Failed));
        }

        public override void OnLapCompleted(LapContext ctx)
        {
            var lap = ctx.Lap; if (lap.RecordedUtc < _resetUtc) return;
            string pair = Pair(lap.Track, lap.Car, lap.PhysicsEra, lap.GameContext);
            // The pit context also separates game from calculated lap time sources, so pit box
            // history restarts when the source changes.
            string context = pair + "|" + _epoch + "|" + (lap.TimeSource == LapTimeSource.Game || lap.TimeSource == LapTimeSource.GameLapClock ? "game" : "calculated");
            if (_workerContext != context) { _pitbox.Reset(); _workerContext = context; }
            var own = ctx.Reference; var outlines = ctx.Results?.Get<CornerMetricsSet>();
            _pitbox.AddLap(lap.LapTimeMs, lap.IsClean, (lap.Flags & (LapFlags.Replay | LapFlags.PartialAttempt)) != 0,
                lap.LapNumber, outlines, own == null ? "No corner reference" : own.Kind + " · " + own.Source, DashboardComparisonIdentity.Corners(own, outlines));
            Volatile.Write(ref _pitPublished, _pitbox.Snapshot);
            _pitContext = _epoch + "|" + pair;
            // Completed laps are queued for the frame path to resolve parked timings, and only the
            // newest 8 are kept.
            _completed.Enqueue(lap); while (_completed.Count > 8) { LapRecord dropped; _completed.TryDequeue(out dropped); }
        }

        private void TryFreeze(FrameContext ctx, string pair)
        {
            // Freezing happens at most once per lap, and only after a record is selected and no
            // validation is pending.
            if (_frozen != null || _selected == null || _comparisonPending) return;
            var ready = Volatile.Read(ref _prepared);
            // The prepared trace must belong to the selected record and match the current track,
            // car and era.
            if (ready == null || !ReferenceEquals(ready.Record, _selected) || !ready.Compatible(ctx.Track, ctx.Car, _services.PhysicsEra)) return;
            _frozen = ready;
            // Configured gates are used when valid for this track. Otherwise, with calculated
            // splits on, gates sit at thirds of the lap, so a 4500 m lap gets 1500, 3000 and 4500
            // m; otherwise there are no gates.
            var corrected = _settings.DashboardGates; bool local = corrected != null && corrected.ValidFor(ctx.Track.Value);
            double[] fractions = local ? (double[])corrected.Fractions.Clone()
                : _settings.DashboardCalculatedSplits ? new[] { 1d / 3d, 2d / 3d, 1d }
                : new double[0];
            _gateLabel = local ? "Local configured gates · calculated timing"
                : fractions.Length > 0 ? "Calculated splits · thirds of distance" : "Sectors unavailable";
            // The identity covers the pair, the gate set and the trace geometry, and
            // DashboardTiming keeps sector bests only while it stays the same.
            _gateIdentity = pair + "|" + (local ? corrected.Identity : "calculated-thirds-v1") + "|" + ready.GeometryIdentity;
            _timing.Start(ready.Distances, ready.Times, fractions.Select(f => f * ready.Record.LapLength).ToArray(), _lap, _gateIdentity);
            _locator.SetReference(ready.Record.ToReferenceLap());
        }

        /// <summary>
        /// Missing parts fall back to gt7, unknown and car-unknown, and the era is appended as
        /// given.
        /// </summary>
        private static string Pair(TrackKey track, CarIdentity car, string era, string game) { return (game ?? "gt7") + "|" + (track?.Value ?? "unknown") + "|" + (car?.Key ?? "car-unknown") + "|" + era; }
    }
}
