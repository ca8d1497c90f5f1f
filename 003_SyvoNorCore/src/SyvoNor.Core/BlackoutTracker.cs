using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// <c>BLACKOUT_SPEC.md</c> §3.3 + §6: the radio-silence window around an immediate/running
    /// cue. Opens the moment the cue's immediate/running window starts; closes when the driver
    /// releases (or never begins) the brake after the cue has passed, relaxing on a
    /// brief-brake-then-handoff. Steering or lateral-load activity additionally holds the
    /// blackout for a short time.
    /// <para>
    /// Deliberately tiny: this class decides only when over-speech back-off is in force, not when
    /// a cue should fire.
    /// </para>
    /// </summary>
    public sealed class BlackoutTracker
    {
        /// <summary>“Stationary”: below this ground speed (§3.2).</summary>
        private const double StationarySpeedMps = 1.0;   // 3.6 km/h

        /// <summary>Stationary sustain timer (§3.2): how long speed must stay below
        /// <see cref="StationarySpeedMps"/> before Stationary is declared.</summary>
        private const double StationaryAfterMs = 3000;

        // Safety cap: once the cue has passed, the window closes at the latest this long afterwards,
        // so a released-but-never-finished cue cannot hold the window open into corner exit.
        private const double PassedCapMs = 8000;

        /// <summary>One-pole low-pass time constant (s) for |lateral accel|: smooths sample noise
        /// before the change-rate below is measured.</summary>
        private const double LatAccSmoothingS = 0.1;

        /// <summary>Change-rate threshold (m/s³) on the smoothed |lateral accel|: a fast RISE in
        /// lateral load is the driver committing to the corner.</summary>
        private const double LatAccRateLimitMs3 = 15.0;

        /// <summary>Hold (wall ms) for the driver-activity brake: once steering rate or lateral-load
        /// rise crosses its threshold the blackout stays in force at least this long, so a single
        /// noisy sample cannot strobe the blackout open and shut.</summary>
        private const double ActivityHoldMs = 500.0;

        /// <summary>Human-readable <see cref="FeedbackGate.Reason"/> values.</summary>
        private const string ReasonNotDriving = "not driving";

        private const string ReasonStationary = "stationary";
        private const string ReasonClear = "clear";
        private const string ReasonCueWindow = "cue window";
        private const string ReasonBraking = "braking";
        private const string ReasonBeforeApex = "before apex";
        private const string ReasonAfterRelease = "after release";
        private const string ReasonSteering = "steering";
        private const string ReasonLateralLoad = "lateral load";

        private readonly CoachSettings _s;
        private bool _active;
        /// <summary>
        /// -1 means there is no cue instance.
        /// </summary>
        private int _targetIndex = -1;   // onset index of the cue instance this window belongs to
        private double _targetS = double.NaN;  // current-lap nominal point of that cue
        private bool _passed;            // the cue has passed us (stage 3)
        private bool _apexWasFalse;
        private bool _apexRose;          // reached the apex since the cue passed us
        private double _passedAtMs = double.NaN;
        private double _releasedAtMs = double.NaN;    // when the brake was fully released (NaN = it was still/again held)
        // When the car first dropped below StationarySpeedMps, for the sustained Stationary timer
        // (§3.2). NaN = currently moving.
        private double _slowSinceMs = double.NaN;
        // Smoothed |lat accel|. NaN until the first valid lateral-load sample primes it.
        private double _latAbsFiltered = double.NaN;
        private double _activityUntilMs = double.NegativeInfinity;
        private string _activityReason = ReasonClear;

        public BlackoutTracker(CoachSettings settings)
        {
            _s = settings ?? throw new ArgumentNullException("settings");
        }

        public FeedbackGate Evaluate(FrameContext ctx)
        {
            var gate = new FeedbackGate { MsUntilBlackout = double.PositiveInfinity };
            var now = ctx.WallTimeMs;

            // Radio silence only applies while Driving.
            if (ctx.Session != SessionState.Driving)
            {
                // Clearing the slow-since timer here means the 3 s Stationary sustain starts over
                // after a return to Driving.
                Reset();
                gate.Stationary = true;   // "not driving": the documented no-cue window
                gate.Reason = ReasonNotDriving;
                return gate;
            }

            var stationary = UpdateStationary(ctx.Frame.SpeedMs, now);
            var cue = ctx.CueReference;
            // A non-finite audio lead is treated as zero.
            var audioLead = IsFinite(ctx.AudioLeadS) ? ctx.AudioLeadS : 0.0;
            var located = cue != null && ctx.Location.Found && IsFinite(ctx.NextBrakeInS);
            const double unknownSeconds = double.PositiveInfinity;
            // For example, NextBrakeInS 5, audio lead 0.2, FirstBeepSeconds 3 and
            // BlackoutLeadSeconds 1 give 0.8 s, which is reported as 800 ms until blackout.
            var secondsUntilZero = located
                ? ctx.NextBrakeInS - audioLead - _s.FirstBeepSeconds - _s.BlackoutLeadSeconds
                : unknownSeconds;
            var windowOpens = (located && secondsUntilZero <= 0.0) ||
                              ctx.CueStage == AudioCueStage.BraceNow ||
                              ctx.CueStage == AudioCueStage.Immediate;
            var windowReason = default(string);
            // Advance runs before Open, so a window that closes this frame can reopen in the same
            // frame for the next cue.
            if (_active) windowReason = Advance(ctx, cue, located, windowOpens, now);
            if (!_active && windowOpens)
            {
                Open(ctx);
                windowReason = ReasonCueWindow;
            }
            UpdateDrivingActivity(ctx, now);

            // Steering or lateral-load activity holds the blackout for ActivityHoldMs.
            bool drivingActivity = now < _activityUntilMs;
            gate.Stationary = stationary;
            gate.Driving = !stationary;   // speed-gated driving (sustain timer in Stationary, §3.2)
            // Cue window and driver activity each force the blackout on their own.
            gate.InBlackout = _active || drivingActivity;
            if (gate.InBlackout) gate.MsUntilBlackout = 0.0;
            else if (located) gate.MsUntilBlackout = Math.Max(0.0, secondsUntilZero * 1000.0);
            // else: stays +inf — honestly unknown.
            gate.Reason = _active ? windowReason
                        : drivingActivity ? _activityReason
                        : stationary ? ReasonStationary
                        : ReasonClear;
            return gate;
        }

        public void Reset()
        {
            _slowSinceMs = double.NaN;
            _active = false;
            _passed = false;
            _targetIndex = -1;
            _targetS = double.NaN;
            _passedAtMs = _releasedAtMs = double.NaN;
            _apexWasFalse = _apexRose = false;
            _latAbsFiltered = double.NaN;
            _activityUntilMs = double.NegativeInfinity;
            _activityReason = ReasonClear;
        }

        private void Open(FrameContext ctx)
        {
            _active = true;
            _passed = false;
            _targetIndex = ctx.CueOnsetIndex;
            _targetS = ctx.CueTargetS;
            _passedAtMs = _releasedAtMs = double.NaN;
            _apexWasFalse = _apexRose = false;
        }

        private string Advance(FrameContext ctx, ReferenceLap cue, bool located, bool windowOpens, double now)
        {
            if (!_passed)
            {
                // Stage 2/3: the window stays open until the cue has passed us.
                var nominalPassed = false;
                var onsetMatches = ctx.CueOnsetIndex == _targetIndex;
                // Advance the close gate's own point to the current-lap nominal before it is tested.
                if (onsetMatches && IsFinite(ctx.CueTargetS)) _targetS = ctx.CueTargetS;
                // This runs only when located is true, which implies cue is non-null.
                if (located && IsFinite(_targetS)) nominalPassed = SignedForward(ctx.Location.S, _targetS, cue.LapLength) >= 0.0;
                // Losing location also counts as passed. The close gate and the PassedCapMs
                // backstop then start instead of the window waiting on a cue it can no longer
                // track.
                if (!onsetMatches || ctx.CueStage == AudioCueStage.Passed || nominalPassed || !located)
                {
                    _passed = true;
                    _passedAtMs = now;
                    // The apex must go false and then true after the pass. An apex flag already
                    // true at this moment does not close the window by itself.
                    _apexWasFalse = !ctx.ApexPassed;
                    _apexRose = false;
                    _releasedAtMs = double.NaN;
                }
                else
                {
                    return ReasonCueWindow;
                }
            }

            // A different cue can take over a window that is still waiting for release. It
            // restarts from stage 2 for the new onset.
            if (windowOpens && ctx.CueOnsetIndex != _targetIndex) { Open(ctx); return ReasonCueWindow; }

            var released = ctx.Frame.BrakePct < _s.BrakeReleasedPct;
            if (!released) _releasedAtMs = double.NaN;
            else if (double.IsNaN(_releasedAtMs)) _releasedAtMs = now;
            if (!ctx.ApexPassed) _apexWasFalse = true;
            else if (_apexWasFalse) _apexRose = true;

            var cornering = ctx.Phase != default(CornerPhase);
            var corneringReleased = released && (cornering ? _apexRose                       // reached the apex, brake released
                                                           : now - _releasedAtMs >= _s.BlackoutPostReleaseMs); // brief brake-then-handoff
            // The cap counts from the pass, whatever the brake is doing.
            if (corneringReleased || now - _passedAtMs >= PassedCapMs)                       // hang backstop
            {
                _active = false;
                _passed = false;
                // The reason is null here, but Evaluate only reads it while the window is active.
                return null;   // closed: not a close reason, this frame
            }

            // Spec §6 / BLACKOUT_SPEC.md §3.3: the blackout window holds while the driver is still
            // braking through a corner — released on apex passage, or after the brief brake-then-handoff.
            if (!released) return ReasonBraking;
            return cornering ? ReasonBeforeApex : ReasonAfterRelease;
        }

        /// <summary>
        /// Driver-activity brake: a steering rate above the configured limit, or a fast rise in the
        /// smoothed lateral load, holds the blackout for <see cref="ActivityHoldMs"/>.
        /// </summary>
        private void UpdateDrivingActivity(FrameContext ctx, double now)
        {
            // Input 1 — steering RATE (only when the wheel channel is actually present this frame).
            var steerRateActive = (ctx.Frame.Channels & TelemetryChannels.Steering) != 0 &&
                                  Math.Abs(ctx.Frame.SteeringRateRadS) > _s.BlackoutSteerRateRadS;
            if (steerRateActive)
            {
                _activityUntilMs = now + ActivityHoldMs;
                _activityReason = ReasonSteering;
            }

            // Input 2 — smoothed |lateral accel| (one-pole low-pass, 100 ms time constant) and its
            // change rate in m/s³. Invalid data resets the filter so an old level never creates a
            // fake change when data resumes.
            var latInvalid = (ctx.Derived.Valid & DerivedFlags.LatAcc) == 0 || !IsFinite(ctx.Derived.LatAccMs2);
            if (latInvalid)
            {
                _latAbsFiltered = double.NaN;
                return;
            }
            var dtS = ctx.Frame.DtS;
            // Duplicate frames and a zero, negative or NaN dt leave the filter untouched; this
            // also keeps the rate division away from a zero dt.
            if (ctx.IsDuplicate || !(dtS > 0.0)) return;
            var abs = Math.Abs(ctx.Derived.LatAccMs2);
            // The first valid sample only primes the filter, so the step up from "no level" is
            // never measured as a rise.
            if (double.IsNaN(_latAbsFiltered))
            {
                _latAbsFiltered = abs;
                return;
            }
            var prev = _latAbsFiltered;
            // One-pole low-pass with alpha = dt / (tau + dt). At dt = 0.02 s and tau = 0.1 s,
            // alpha is about 0.167, so a jump in |lat accel| from 0 to 12 m/s² moves the filter by
            // 2.0, a rate of 100 m/s³.
            _latAbsFiltered += (dtS / (LatAccSmoothingS + dtS)) * (abs - _latAbsFiltered);
            // Only a rise counts. A falling load gives a negative rate and never extends the hold.
            if ((_latAbsFiltered - prev) / dtS > LatAccRateLimitMs3)
            {
                _activityUntilMs = now + ActivityHoldMs;
                _activityReason = ReasonLateralLoad;
            }
        }

        /// <summary>Stationary sustain timer (§3.2): true once speed has stayed below
        /// <see cref="StationarySpeedMps"/> for <see cref="StationaryAfterMs"/>.</summary>
        private bool UpdateStationary(double speedMs, double now)
        {
            if (speedMs < StationarySpeedMps)
            {
                if (double.IsNaN(_slowSinceMs)) _slowSinceMs = now;
                // For example, speed below 1 m/s from t = 10000 ms reads as Stationary from t =
                // 13000 ms. One faster frame restarts the timer.
                return now - _slowSinceMs >= StationaryAfterMs;
            }
            _slowSinceMs = double.NaN;
            return false;
        }

        private static double SignedForward(double s, double target, double lapLength)
        {
            double d = s - target;
            if (lapLength > 0.0)
            {
                // This folds the difference into (-L/2, L/2] so the start/finish line does not
                // break the test. With L = 5000, s = 10 and target = 4990, d is -4980 + 5000 = 20,
                // which counts as passed. A non-positive lap length keeps the raw difference.
                if (d > lapLength / 2) d -= lapLength;
                else if (d <= -lapLength / 2) d += lapLength;
            }
            return d; // >= 0 once the nominal point has been reached/passed
        }

        private static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }
}
