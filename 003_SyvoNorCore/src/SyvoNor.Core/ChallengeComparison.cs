/*
 * Compares a driver's recorded attempt with a fixed reference lap over the same short challenge
 * segment, and captures replay demonstrations that can serve as that reference. Compare checks
 * that game, track, car, physics era, geometry and alignment all agree, then splits the segment
 * into zones and builds a text summary of time, brake and speed differences; if any check fails,
 * it returns a review carrying only an exclusion reason. ChallengeDemonstrationCapture records
 * replay frames under a lock, optionally bounded by a personal segment's start and end gates, and
 * saves them on a worker thread through ChallengeDemonstrationFile. Load and Build rebuild and
 * revalidate a saved demonstration, so a file is accepted only if its trace passes the same checks
 * as a fresh capture.
 */
using System;
using System.Globalization;
using System.Linq;

namespace SyvoNor.Core
{
    public static class ChallengeComparison
    {
        /// <summary>
        /// Returns either a review with an empty Exclusion and the full summary, or a withheld
        /// review with the reason in both Exclusion and Summary. When a demonstration is passed,
        /// the reference must be that demonstration's lap, and the comparison uses fixed 50 m
        /// sections instead of brake zones.
        /// </summary>
        public static ChallengeReview Compare(LapRecord attempt, LapRecord reference, ChallengeGoal goal,
            CoachSettings settings, ChallengeDemonstration demonstration = null)
        {
            // The goal is replaced by a default before the demonstration identity check, so the
            // name comparison below never reads a null goal.
            goal = goal ?? new ChallengeGoal();
            if (attempt == null || reference == null) return Withheld("Select a retained clean segment as the comparison");
            bool demo = demonstration != null && demonstration.Lap.AttemptId == reference.AttemptId &&
                        demonstration.ChallengeName == goal.Name;
            if (demonstration != null && !demo)
                return Withheld("Selected demonstration challenge identity differs");
            if (attempt.GameContext != "gt7" || reference.GameContext != "gt7" ||
                string.IsNullOrWhiteSpace(attempt.PhysicsEra) || attempt.PhysicsEra != reference.PhysicsEra ||
                attempt.Track.Value != reference.Track.Value || attempt.Trace.CarCode != reference.Trace.CarCode)
                return Withheld("Game, track, car or physics context differs");
            if (attempt.Track.IsUnknown && string.IsNullOrWhiteSpace(goal.Name))
                return Withheld("Name the challenge before comparing unknown track identity; geometry still has to match");
            var observed = PartialAttemptReferences.Validate(attempt, false);
            var fixedRef = PartialAttemptReferences.Validate(reference, demo);
            // A demonstration reference needs only finite non-negative speeds, because capture
            // stores brake as NaN with the brake channel cleared; a personal reference must also
            // pass the brake and own-distance checks.
            if (observed == null || fixedRef == null || attempt.Trace.SampleHz < 20 || reference.Trace.SampleHz < 20 ||
                !ValidInputs(attempt.Trace) || !(demo ? reference.Trace.SpeedMs.All(v => Finite(v) && v >= 0f) : ValidInputs(reference.Trace)))
                return Withheld("Clean uninterrupted segment geometry, timing and finite brake/speed inputs are required");
            var at = attempt.Trace; var rt = reference.Trace;
            // Demonstration geometry is allowed a looser length match: a 300 m reference gives
            // max(5, 30) = 30 m, against a fixed 2 m between two personal attempts.
            double tolerance = demo ? Math.Max(5, fixedRef.Geometry.LapLength * .10) : 2;
            if (Math.Abs(observed.Geometry.LapLength - fixedRef.Geometry.LapLength) > tolerance ||
                LapRecorder.Dist(at.X[0], at.Z[0], rt.X[0], rt.Z[0]) > 2 ||
                LapRecorder.Dist(at.X[at.Count - 1], at.Z[at.Count - 1], rt.X[rt.Count - 1], rt.Z[rt.Count - 1]) > 2 ||
                !SameInitialDirection(at, rt))
                return Withheld("Observed segment geometry, start, end or direction differs");
            // Both traces are aligned onto the reference geometry, so every zone boundary below is
            // a reference distance shared by the two laps.
            var attemptAlignment = LapAligner.Align(at, fixedRef.Geometry, settings);
            var referenceAlignment = LapAligner.Align(rt, fixedRef.Geometry, settings);
            if (!Aligned(attemptAlignment) || !Aligned(referenceAlignment)) return Withheld("Complete comparable segment alignment unavailable");
            // The common window is the later of the two aligned starts and the earlier of the two
            // ends; both must lie within 2 m of the reference's own endpoints.
            double start = Math.Max(attemptAlignment.RefS[0], referenceAlignment.RefS[0]);
            double end = Math.Min(attemptAlignment.RefS[at.Count - 1], referenceAlignment.RefS[rt.Count - 1]);
            if (start > 2 || fixedRef.Geometry.LapLength - end > 2) return Withheld("Observed segment endpoints differ");
            // Demonstration mode uses ceil(span / 50) sections, for example a 180 m span gives 4;
            // otherwise there is one zone per brake onset in the reference geometry.
            int zones = demo ? Math.Max(1, (int)Math.Ceiling((end - start) / 50)) : fixedRef.Geometry.OnsetDistances.Length;
            var comparison = new ChallengeZoneReview[zones];
            for (int z = 0; z < zones; z++)
            {
                double onset = demo ? start + z * 50 : fixedRef.Geometry.OnsetDistances[z];
                // For brake zones, each zone after the first starts 25 m before its onset and ends
                // 25 m before the next onset. With onsets at 100 and 300 and an end at 500, zone 1
                // covers start to 275 with its onset searched from 75, and zone 2 covers 275 to
                // 500.
                double from = demo ? onset : z == 0 ? start : Math.Max(start, onset - 25);
                double to = demo ? Math.Min(end, from + 50) : z + 1 < zones ? fixedRef.Geometry.OnsetDistances[z + 1] - 25 : end;
                int a = demo ? -1 : BrakeOn(attemptAlignment, Math.Max(from, onset - 25), to, settings.BrakeOnsetPct);
                int b = demo ? -1 : BrakeOn(referenceAlignment, Math.Max(from, onset - 25), to, settings.BrakeOnsetPct);
                // Any zone with a missing brake onset, or an empty window, withholds the whole
                // comparison rather than reporting partial zones.
                if ((!demo && (a < 0 || b < 0)) || to <= from) return Withheld("A matching observed brake zone is unavailable");
                comparison[z] = new ChallengeZoneReview {
                    Zone = z + 1,
                    BrakeLaterM = demo ? double.NaN : attemptAlignment.RefS[a] - referenceAlignment.RefS[b],
                    TimeLossS = Elapsed(attemptAlignment, from, to) - Elapsed(referenceAlignment, from, to),
                    MinimumSpeedDifferenceKmh = (Minimum(attemptAlignment, from, to) - Minimum(referenceAlignment, from, to)) * 3.6,
                    ExitSpeedDifferenceKmh = (attemptAlignment.ValueAtRefS(at.SpeedMs, to) - referenceAlignment.ValueAtRefS(rt.SpeedMs, to)) * 3.6
                };
            }
            double attemptTime = Elapsed(attemptAlignment, start, end);
            double difference = attemptTime - Elapsed(referenceAlignment, start, end);
            if (!Finite(difference) || comparison.Any(z => !Finite(z.TimeLossS) || !Finite(z.ExitSpeedDifferenceKmh)))
                return Withheld("Common-gate timing or speed comparison unavailable");
            // A target gap is given only for confirmed endpoints, a positive finite target, and a
            // window within 0.5 m of both reference endpoints, which is tighter than the 2 m gate
            // used above.
            double? targetGap = goal.EndpointsConfirmed && goal.TargetSeconds is > 0 && Finite(goal.TargetSeconds.Value) &&
                                start <= .5 && fixedRef.Geometry.LapLength - end <= .5 ? attemptTime - goal.TargetSeconds.Value : null;
            string summary = (string.IsNullOrWhiteSpace(goal.Name) ? "Short challenge" : goal.Name) +
                ": telemetry segment " + N(attemptTime) + " s; " + Signed(difference) +
                " s versus " + (demo ? "driver-confirmed demonstration " : "selected personal attempt ") + reference.AttemptId + ".";
            // Zones are listed with the largest time loss first, so the costliest section leads
            // the summary.
            foreach (var z in comparison.OrderByDescending(z => z.TimeLossS))
                summary += (demo
                    ? "\nSection " + z.Zone + " (" + N((z.Zone - 1) * 50) + "–" + N(Math.Min(z.Zone * 50, end)) +
                      " m): pedal onset unavailable"
                    : "\nBrake zone " + z.Zone + ": " + N(Math.Abs(z.BrakeLaterM)) + " m " +
                      (z.BrakeLaterM >= 0 ? "later" : "earlier")) +
                    "; observed section " + Signed(z.TimeLossS) + " s; minimum speed " +
                    Signed(z.MinimumSpeedDifferenceKmh) + " km/h; exit " + Signed(z.ExitSpeedDifferenceKmh) +
                    " km/h. Compare this section with the selected run.";
            if (demo)
                summary += "\nReplay brake onset, brake release and driver throttle pickup are unavailable: pedal timing is unverified. Recorded conditions: " +
                           demonstration.Conditions + ". Source identity is driver-confirmed; official gold result is unverified.";
            summary += targetGap.HasValue ? "\nTelemetry estimate versus entered target: " + Signed(targetGap.Value) + " s. Confirm the official time and medal in GT7." : "\nTarget comparison waits for a positive entered target and confirmed full challenge endpoints. Confirm the official time and medal in GT7.";
            summary += "\nSection loss is an observation, not proof that the brake difference caused it. Setup/assist conditions are unverified. Demonstration capture is not inferred from personal runs.";
            return new ChallengeReview { Exclusion = "", Summary = summary, TimeLossS = difference, TargetGapS = targetGap, Zones = comparison };
        }
        /// <summary>
        /// Brake percentages must lie between 0 and 100, and speeds must be non-negative; any NaN
        /// or infinity rejects the whole trace.
        /// </summary>
        private static bool ValidInputs(LapTrace trace) => trace.OwnS != null && trace.BrakePct != null &&
            trace.BrakePct.All(v => Finite(v) && v >= 0 && v <= 100) && trace.SpeedMs.All(v => Finite(v) && v >= 0);
        /// <summary>
        /// Alignment counts only if every sample was located on the reference and none lies more
        /// than 5 m off it laterally.
        /// </summary>
        private static bool Aligned(AlignedLap lap) => lap.Located.All(v => v != 0) && lap.LateralErrorM.All(v => v <= 5);
        private static bool SameInitialDirection(LapTrace attempt, LapTrace reference)
        {
            int ai = FirstMotion(attempt), bi = FirstMotion(reference);
            // Compares the first 1 m of movement of each trace by dot product; a positive result
            // means the two runs leave the start in directions less than 90 degrees apart.
            return ai >= 0 && bi >= 0 && (attempt.X[ai] - attempt.X[0]) * (reference.X[bi] - reference.X[0]) + (attempt.Z[ai] - attempt.Z[0]) * (reference.Z[bi] - reference.Z[0]) > 0;
        }
        /// <summary>
        /// Returns the first sample at least 1 m from the first sample, or -1 if the car never
        /// moves that far.
        /// </summary>
        private static int FirstMotion(LapTrace trace) { for (int i = 1; i < trace.Count; i++) if (LapRecorder.Dist(trace.X[0], trace.Z[0], trace.X[i], trace.Z[i]) >= 1) return i; return -1; }
        /// <summary>
        /// Finds the first sample in the window where brake rises from below the threshold to at or
        /// above it.
        /// </summary>
        private static int BrakeOn(AlignedLap lap, double from, double to, double threshold)
        {
            int i = lap.IndexAtRefS(from);
            // Rejects a window whose start maps to the first sample, which has no predecessor, or
            // lies past the trace, or where brake is already at or above the threshold just before
            // it, since no rising edge can then be found at the window edge.
            if (i == 0 || i >= lap.Trace.Count || lap.Trace.BrakePct[i - 1] >= threshold) return -1;
            for (; i < lap.Trace.Count && lap.RefS[i] < to; i++)
                if (lap.Trace.BrakePct[i] >= threshold && lap.Trace.BrakePct[i - 1] < threshold) return i;
            return -1;
        }
        /// <summary>
        /// Elapsed time between two reference distances, using the lap's own time-at-distance
        /// lookup.
        /// </summary>
        private static double Elapsed(AlignedLap lap, double from, double to) => lap.TimeAtRefS(to) - lap.TimeAtRefS(from);
        private static double Minimum(AlignedLap lap, double from, double to)
        {
            // Seeds the minimum with interpolated speeds at both window edges, so a window between
            // two samples still yields a value; the loop then folds in every sample inside the
            // window.
            double value = Math.Min(lap.ValueAtRefS(lap.Trace.SpeedMs, from), lap.ValueAtRefS(lap.Trace.SpeedMs, to));
            for (int i = lap.IndexAtRefS(from); i < lap.Trace.Count && lap.RefS[i] <= to; i++) value = Math.Min(value, lap.Trace.SpeedMs[i]);
            return value;
        }
        private static ChallengeReview Withheld(string reason) => new ChallengeReview { Exclusion = reason, Summary = reason };
        private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
        private static string N(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        /// <summary>
        /// Signed formatting prints an explicit sign, for example +1.25 or -0.40, and plain 0.00
        /// for zero.
        /// </summary>
        private static string Signed(double v) => v.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Captures a short custom replay that the driver explicitly declared as a demonstration. The source
    /// identity stays local and driver-confirmed; the game's official gold result is not contacted or inferred.
    /// </summary>
    public sealed class ChallengeDemonstrationCapture : CoachAnalyzer
    {
        /// <summary>
        /// Guards all capture state; OnFrame, Arm, Cancel, session reset and both halves of the
        /// background save take it.
        /// </summary>
        private readonly object _gate = new object();
        private CoachServices _services;
        /// <summary>
        /// A null list means capture is not armed; every cancel and every finish sets it back to
        /// null.
        /// </summary>
        private System.Collections.Generic.List<TelemetryFrame> _frames;
        private string _name, _conditions, _era;
        private TrackKey _track;
        /// <summary>
        /// Increments on each arm and cancel, so a background save started under an older value
        /// discards its result and deletes any file it already wrote.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Optional personal segment whose first and last trace points act as start and finish
        /// gates.
        /// </summary>
        private LapRecord _bounds;
        /// <summary>
        /// _started marks that the first frame has been stored; _hasLead marks that _lead holds the
        /// previous frame, which the start gate needs to detect a crossing.
        /// </summary>
        private bool _started, _hasLead;
        private TelemetryFrame _lead;
        /// <summary>
        /// Running distance between stored frames, used to hold off the finish gate until half the
        /// segment is covered.
        /// </summary>
        private double _travel;
        /// <summary>
        /// Status and last saved id are read from other threads without the lock, so they are
        /// volatile.
        /// </summary>
        private volatile string _status = "Select a personal challenge segment, then arm its demonstration capture.", _lastId = "";
        public override string Name => "Short demonstration capture"; public override int Order => 905;
        public string Status => _status; public string LastSourceId => _lastId;
        public override void OnAttached(CoachServices services) { _services = services; }
        public bool Arm(string challengeName, string conditions, bool demonstrationConfirmed, LapRecord bounds = null)
        {
            // The retention limit is checked outside the lock by counting saved demonstration
            // files; at 20 or more, arming fails.
            if (_services.Store.List("challenge/demonstrations", "*.gtbdemo").Length >= 20)
            { _status = "Twenty demonstrations are retained. Export and remove an unneeded demonstration from your data folder before capturing another."; return false; }
            lock (_gate)
            {
                if (!demonstrationConfirmed || !ChallengeDemonstrationFile.TextValid(challengeName, 120) ||
                    !ChallengeDemonstrationFile.TextValid(conditions, 500) || _services.GameContext != "gt7" ||
                    !ChallengeDemonstrationFile.TextValid(_services.PhysicsEra, 120))
                { _status = "Enter the exact challenge, conditions/build and confirm the game's demonstration source."; return false; }
                // Arming discards any earlier capture state and raises the generation, which also
                // orphans a save still running from a previous capture.
                _generation++; _lastId = ""; _name = challengeName.Trim(); _conditions = conditions.Trim(); _era = _services.PhysicsEra;
                _track = null; _bounds = bounds; _started = false; _hasLead = false; _travel = 0; _frames = new System.Collections.Generic.List<TelemetryFrame>(18000);
                _status = bounds == null ? "Armed. Play the demonstration; finish after the observed segment." : "Armed. Play the demonstration from the beginning; personal segment endpoints bound capture automatically.";
                return true;
            }
        }
        public void Cancel() { lock (_gate) CancelLocked("Demonstration capture cancelled; saved comparisons are retained."); }
        /// <summary>
        /// A session reset discards the capture only after recording has begun and while no save
        /// has set the last id.
        /// </summary>
        public override void OnSessionReset() { lock (_gate) if (_started && _lastId.Length == 0) CancelLocked("Session reset during capture; demonstration discarded."); }
        private void CancelLocked(string reason) { _generation++; _frames = null; _status = reason; }
        public override void OnFrame(FrameContext ctx)
        {
            lock (_gate)
            {
                if (_frames == null) return; var frame = ctx.Frame;
                // The segment track from the references service takes precedence over the frame's
                // track; an unknown result falls back to the bounds track when a segment is
                // selected.
                var currentTrack = (_services.References == null ? ctx.Track : _services.References.SegmentTrack) ?? TrackKey.Unknown;
                if (currentTrack.IsUnknown && _bounds != null) currentTrack = _bounds.Track ?? TrackKey.Unknown;
                bool replay = ((frame.Channels & TelemetryChannels.HostReplayFlags) != 0 && frame.GameReplay) || (!frame.OnTrack && ctx.Session == SessionState.ReplayOrDemo);
                // Pause, loading, menus or a context change cancel a started capture; before the
                // first stored frame, such frames are just skipped.
                if (frame.Paused || frame.Loading || frame.GameInMenu || _services.PhysicsEra != _era || _services.GameContext != "gt7")
                { if (_started) CancelLocked("Replay paused, left the challenge or changed context; capture discarded."); return; }
                if (!replay) { if (_started) CancelLocked("Live driving cannot be saved as a demonstration."); return; }
                if (ctx.IsDuplicate || ctx.Verdict == FrameVerdict.Duplicate) return;
                // Missing car code or non-finite timing, position or speed cancels the capture
                // even before recording starts.
                if ((frame.Channels & TelemetryChannels.CarCode) == 0 || frame.CarCode < 0 || !Finite(frame.SimTimeMs) || !Finite(frame.PosX) || !Finite(frame.PosZ) || !Finite(frame.SpeedMs) || frame.SpeedMs < 0)
                { CancelLocked("Required replay timing, car or speed unavailable."); return; }
                if (!_started && _bounds != null)
                {
                    var bounds = _bounds.Trace;
                    if (frame.CarCode != bounds.CarCode || (_bounds.Track ?? TrackKey.Unknown).Value != currentTrack.Value || _bounds.PhysicsEra != _era)
                    { CancelLocked("Selected segment car, track or physics differs."); return; }
                    // Before start, a bounded capture waits for the car to cross the start gate
                    // between the previous and current frames; on a crossing, the interpolated
                    // crossing frame is stored first. The raw frame is kept as the next lead
                    // either way.
                    var continuation = frame; bool armed = _hasLead && Gate(_lead, frame, bounds, false, out frame);
                    _lead = continuation; _hasLead = true;
                    // Without a gate crossing, recording can still start if the car lies within
                    // 0.25 m of the segment's first point; otherwise the frame is dropped.
                    if (!armed) { frame = continuation; if (LapRecorder.Dist(frame.PosX, frame.PosZ, bounds.X[0], bounds.Z[0]) > .25) return; }
                }
                if (_started)
                {
                    var previous = _frames[_frames.Count - 1]; double dt = (frame.SimTimeMs - previous.SimTimeMs) / 1000d, travel = LapRecorder.Dist(frame.PosX, frame.PosZ, previous.PosX, previous.PosZ);
                    // Continuity check: each step must be 0 to 0.1 s with the same car and track,
                    // and travel no more than twice the faster speed times dt plus 2 m. At 50 m/s
                    // and 0.05 s that allows 7 m.
                    if (ctx.Verdict == FrameVerdict.Reset || !Finite(dt) || dt <= 0 || dt > .1 || frame.CarCode != previous.CarCode || currentTrack.Value != _track.Value || travel > Math.Max(frame.SpeedMs, previous.SpeedMs) * dt * 2 + 2)
                    { CancelLocked("Replay gap, reset, jump or context mismatch; capture discarded."); return; }
                    _travel += travel;
                }
                else { _track = currentTrack; _started = true; _status = "Recording short demonstration."; }
                // Caps capture at 18000 frames or 180 s of sim time from the first stored frame;
                // past either limit, the capture is discarded.
                if (_frames.Count >= 18000 || (_frames.Count > 0 && frame.SimTimeMs - _frames[0].SimTimeMs > 180000))
                { CancelLocked("Short demonstration exceeded 180 seconds or 18000 frames; capture discarded."); return; }
                bool finish = false;
                // The finish gate is tested only after half the segment length has been travelled,
                // so a segment whose end lies near its start does not finish at once.
                if (_bounds != null && _travel >= _bounds.Geometry.LapLength * .5)
                {
                    var bounds = _bounds.Trace;
                    if (_frames.Count > 0 && Gate(_frames[_frames.Count - 1], frame, bounds, true, out TelemetryFrame crossing))
                    { frame = crossing; finish = true; }
                }
                // The finishing frame is stored before FinishLocked runs, so the crossing point
                // ends the trace.
                _frames.Add(frame); if (finish) FinishLocked();
            }
        }
        public void Finish() { lock (_gate) FinishLocked(); }
        /// <summary>
        /// Must be called with the lock held. It detaches the frame list and snapshots the
        /// settings, so new frames or a new arm cannot change the data being saved.
        /// </summary>
        private void FinishLocked()
        {
            if (_frames == null) return;
            // Fewer than 20 frames cancels instead of saving, matching the minimum that Build
            // accepts.
            if (_frames.Count < 20) { CancelLocked("No complete replay segment observed."); return; }
            var frames = _frames; _frames = null; int generation = _generation; string name=_name,conditions=_conditions,era=_era; TrackKey track=_track; LapRecord bounds=_bounds;
            _status = "Validating and saving demonstration.";
            _services.Worker.Post(() => { try {
                var builder = new LapTraceBuilder(new CoachSettings(), frames.Count);
                foreach (var replayFrame in frames)
                {
                    var derived = new DerivedChannels { HorizontalSpeedMs = replayFrame.SpeedMs };
                    // Brake is stored as NaN with its channel cleared, so a saved demonstration
                    // never carries pedal data.
                    var stored = replayFrame; stored.BrakePct = double.NaN; stored.Channels &= ~TelemetryChannels.Brake;
                    builder.Append(in stored, in derived);
                }
                // The id is "demo-" plus 32 hex digits, 37 characters in all, which is the form
                // IsId accepts.
                string id = "demo-" + Guid.NewGuid().ToString("N"); var demo = ChallengeDemonstrationFile.Build(id, name, conditions, era, track, DateTime.UtcNow, builder.Finish());
                lock (_gate)
                {
                    if (generation != _generation) return;
                    // With bounds, the built lap must match the segment length within max(5, 10%)
                    // and end within 2 m of the segment's last point, or nothing is saved.
                    if (demo == null || (bounds != null && (Math.Abs(demo.Lap.Geometry.LapLength - bounds.Geometry.LapLength) > Math.Max(5, bounds.Geometry.LapLength * .1) || LapRecorder.Dist(demo.Lap.Trace.X[demo.Lap.Trace.Count - 1], demo.Lap.Trace.Z[demo.Lap.Trace.Count - 1], bounds.Trace.X[bounds.Trace.Count - 1], bounds.Trace.Z[bounds.Trace.Count - 1]) > 2)))
                    { _status = "Replay geometry/coverage invalid; demonstration not saved."; return; }
                }
                // The file is written outside the lock; the generation is then checked again, and
                // if a cancel or re-arm happened meanwhile, the file just written is deleted.
                ChallengeDemonstrationFile.Save(_services.Store, demo);
                bool retain;
                lock (_gate)
                {
                    retain=generation==_generation;
                    if (retain)
                    { _lastId = id; _status = "Saved driver-confirmed demonstration for " + name + ". Select it as the fixed comparison. Official gold result remains unverified."; }
                }
                if (!retain) _services.Store.Delete("challenge/demonstrations/"+id+".gtbdemo");
            } catch (Exception ex) { lock (_gate) if (generation == _generation) _status = "Demonstration could not be saved: " + ex.Message; } });
        }
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// Detects whether the step from prior to current crosses the line through a gate point,
        /// perpendicular to the segment's direction there. Gate index 0 is the start and the last
        /// index is the finish.
        /// </summary>
        private static bool Gate(TelemetryFrame prior, TelemetryFrame current, LapTrace bounds, bool finish, out TelemetryFrame crossing)
        {
            crossing = current; double dt = (current.SimTimeMs - prior.SimTimeMs) / 1000d;
            if (dt <= 0 || dt > .1 || prior.CarCode != current.CarCode || LapRecorder.Dist(prior.PosX, prior.PosZ, current.PosX, current.PosZ) > Math.Max(prior.SpeedMs, current.SpeedMs) * dt * 2 + 2) return false;
            int gate = finish ? bounds.Count - 1 : 0, forward = finish ? gate - 1 : 1;
            while (forward > 0 && forward < bounds.Count - 1 && LapRecorder.Dist(bounds.X[gate], bounds.Z[gate], bounds.X[forward], bounds.Z[forward]) < 1) forward += finish ? -1 : 1;
            double dx = finish ? bounds.X[gate] - bounds.X[forward] : bounds.X[forward] - bounds.X[gate], dz = finish ? bounds.Z[gate] - bounds.Z[forward] : bounds.Z[forward] - bounds.Z[gate];
            double before = (prior.PosX - bounds.X[gate]) * dx + (prior.PosZ - bounds.Z[gate]) * dz, after = (current.PosX - bounds.X[gate]) * dx + (current.PosZ - bounds.Z[gate]) * dz;
            // A crossing requires prior to lie behind the line and current on or ahead of it.
            if (before >= 0 || after < 0 || after <= before) return false;
            // The fraction along the step where the projection reaches zero: before -3 and after 1
            // give 0.75.
            double interpolation = -before / (after - before); crossing.PosX = prior.PosX + (current.PosX - prior.PosX) * interpolation; crossing.PosZ = prior.PosZ + (current.PosZ - prior.PosZ) * interpolation;
            // Crossings more than 2 m from the gate point are rejected, so passing the extended
            // line elsewhere on the track does not count.
            if (LapRecorder.Dist(crossing.PosX, crossing.PosZ, bounds.X[gate], bounds.Z[gate]) > 2) return false;
            // Time, timestamp and speed are interpolated with the same fraction; all other fields
            // come from the current frame.
            crossing.SimTimeMs = prior.SimTimeMs + (current.SimTimeMs - prior.SimTimeMs) * interpolation; crossing.TimestampMs = prior.TimestampMs + (current.TimestampMs - prior.TimestampMs) * interpolation; crossing.SpeedMs = prior.SpeedMs + (current.SpeedMs - prior.SpeedMs) * interpolation; return true;
        }
    }
    /// <summary>
    /// Pairs a demonstration lap with the challenge name and conditions; Compare requires this name
    /// to equal the goal name.
    /// </summary>
    public sealed class ChallengeDemonstration
    {
        public LapRecord Lap { get; internal set; }
        public string ChallengeName { get; internal set; }
        public string Conditions { get; internal set; }
    }
    public static class ChallengeDemonstrationFile
    {
        /// <summary>
        /// Accepts only "demo-" followed by exactly 32 hex digits, so an id can never add path
        /// segments to the file name built from it.
        /// </summary>
        public static bool IsId(string id) => id != null && id.StartsWith("demo-", StringComparison.Ordinal) && id.Length == 37 && id.Substring(5).All(Uri.IsHexDigit);
        /// <summary>
        /// Text must be non-blank, at most max characters long, and free of control characters.
        /// </summary>
        internal static bool TextValid(string text, int max) => !string.IsNullOrWhiteSpace(text) && text.Length <= max && !text.Any(char.IsControl);
        internal static void Save(FileStore store, ChallengeDemonstration demo) => store.WriteAtomic(
            "challenge/demonstrations/" + demo.Lap.AttemptId + ".gtbdemo", output =>
            {
                using var writer = new System.IO.BinaryWriter(output, System.Text.Encoding.UTF8, true);
                // File layout: magic string, format version 1, id, name, conditions, physics era,
                // track value, UTC ticks, then the encoded trace; Load reads back the same order.
                writer.Write("GTBDEMO"); writer.Write(1); writer.Write(demo.Lap.AttemptId); writer.Write(demo.ChallengeName); writer.Write(demo.Conditions);
                writer.Write(demo.Lap.PhysicsEra); writer.Write(demo.Lap.Track.Value); writer.Write(demo.Lap.RecordedUtc.Ticks); LapTraceCodec.Write(writer, demo.Lap.Trace);
            });
        public static ChallengeDemonstration Load(FileStore store, string id)
        {
            if (!IsId(id)) return null; string path = "challenge/demonstrations/" + id + ".gtbdemo";
            // Files that are empty or larger than 16 MiB are refused before reading.
            try { if (store.SizeOf(path) <= 0 || store.SizeOf(path) > 16 * 1024 * 1024) return null;
                using var reader = new System.IO.BinaryReader(store.OpenRead(path), System.Text.Encoding.UTF8);
                // The stored id must equal the id used to open the file, so a renamed file is
                // rejected.
                if (reader.ReadString() != "GTBDEMO" || reader.ReadInt32() != 1 || reader.ReadString() != id) return null;
                string name = reader.ReadString(), conditions = reader.ReadString(), era = reader.ReadString(), track = reader.ReadString();
                var date = new DateTime(reader.ReadInt64(), DateTimeKind.Utc); var trace = LapTraceCodec.Read(reader);
                // The stream must end exactly after the trace, with no trailing bytes, and the
                // rebuilt lap must pass Build.
                return reader.BaseStream.ReadByte() == -1 && TextValid(name, 120) && TextValid(conditions, 500) && TextValid(era, 120) && trace.Count <= 18000 ? Build(id, name, conditions, era, TrackKey.Parse(track, ""), date, trace) : null;
            } catch (Exception ex) when (ex is System.IO.IOException || ex is ArgumentException || ex is FormatException || ex is UnauthorizedAccessException) { return null; }
        }
        internal static ChallengeDemonstration Build(string id, string name, string conditions, string era, TrackKey track, DateTime date, LapTrace trace)
        {
            if (trace.Count < 20 || trace.X == null || trace.Z == null || trace.OwnS == null || trace.SpeedMs == null || trace.TimeS == null) return null;
            // Trapezoid integration of speed over time gives a second estimate of the distance
            // covered.
            double distance = 0; for (int i = 1; i < trace.Count; i++) distance += (trace.SpeedMs[i - 1] + trace.SpeedMs[i]) * .5 * (trace.TimeS[i] - trace.TimeS[i - 1]);
            // The integrated distance must match the trace's final own distance within max(2 m,
            // 15%). For a 400 m trace, the limit is 60 m, so 350 m passes and 330 m fails.
            if (double.IsNaN(distance) || double.IsInfinity(distance) || Math.Abs(distance - trace.OwnS[trace.Count - 1]) > Math.Max(2, trace.OwnS[trace.Count - 1] * .15)) return null;
            var points = new TracePoint[trace.Count]; for (int i = 0; i < points.Length; i++) points[i] = new TracePoint(trace.X[i], trace.Z[i], trace.OwnS[i]);
            var completed = new CompletedLap(points, new double[0], trace.OwnS[trace.Count - 1], false);
            // The lap is stamped as a clean replay partial attempt flagged for demonstration use
            // only, carrying the given id and track and the game context gt7.
            var lap = new LapRecord(0, completed, trace, new LapObservations(), date, era) { AttemptId = id, GameContext = "gt7", Track = track, Flags = LapFlags.NoPause | LapFlags.NoReset | LapFlags.Replay | LapFlags.PartialAttempt | LapFlags.CompleteTrace | LapFlags.SignificantTrace | LapFlags.DemonstrationOnly };
            return PartialAttemptReferences.Validate(lap, true) != null ? new ChallengeDemonstration { Lap = lap, ChallengeName = name, Conditions = conditions } : null;
        }
    }
}
