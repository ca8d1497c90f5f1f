/*
 * Grades brake presses against the cued target position, one telemetry frame at a time. Update
 * keeps a 64-frame ring of brake, lap position and time. When the brake rises across BrakeOnsetPct
 * after a long enough release, it detects a press and places the onset by interpolating back
 * through that history. It then hands the onset to Grade, which picks the target and fills the
 * Last* fields through SetLast. Between frames it tracks an open approach (the target locked once
 * its first beep is due), an early grade made before that lock, and a short tap watch that lets a
 * quick reapplication replace the grade just given.
 */
using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// Grades each completed brake application against the committed braking request.
    /// Signed error uses Δs = target_s - brake_s, so positive is early and negative is late.
    /// </summary>
    public sealed class BrakeGrader
    {
        public BrakeGrade LastGrade { get; private set; }
        public double LastErrorM { get; private set; }
        public int LastIndex { get; private set; }
        public double LastTargetS { get; private set; }
        public double LastOnsetS { get; private set; }
        public int LastLapNumber { get; private set; }
        public bool LastWasReplacement { get; private set; }
        public ReferenceLap LastCue { get; private set; }

        public bool LastMayBeReplaced
        {
            // True from a graded press until the car is 50 m past its onset, provided the pedal is
            // released within 300 ms; a later or absent release ends it sooner. While true, the
            // next press re-grades the same target.
            get { return _tapWatch; }
        }

        public BrakeGrader(CoachSettings settings)
        {
            _s = settings;
            LastGrade = BrakeGrade.None;
            LastErrorM = double.NaN;
            LastIndex = -1;
            LastTargetS = double.NaN;
            LastOnsetS = double.NaN;
        }

        /// <summary>Pure classification of a signed error in metres.</summary>
        public static BrakeGrade Classify(double errorM, CoachSettings settings)
        {
            if (double.IsNaN(errorM)) return BrakeGrade.None;
            double mag = Math.Abs(errorM);
            // Both thresholds are inclusive: with, say, BrakeGradeGoodM 5 and BrakeGradeFarM 15,
            // an error of +5 is Good, -12 is Late and +20 is VeryEarly.
            if (mag <= settings.BrakeGradeGoodM) return BrakeGrade.Good;
            if (mag <= settings.BrakeGradeFarM) return errorM > 0.0 ? BrakeGrade.Early : BrakeGrade.Late;
            return errorM > 0.0 ? BrakeGrade.VeryEarly : BrakeGrade.VeryLate;
        }

        /// <summary>
        /// Clears the frame history, so the next press needs a fresh previous frame, and drops
        /// release timing, tap watch, the open approach and any early grade; the cue lap reference
        /// and the Last* fields are kept.
        /// </summary>
        public void Reset()
        {
            _hCount = 0;
            _head = 0;
            _releasedSinceMs = double.NaN;
            _tapWatch = false;
            _tapIndex = -1;
            _approachOpen = false;
            _earlyIndex = -1;
        }

        /// <summary>True if a fresh grade is available in the Last* fields.</summary>
        public bool Update(FrameContext ctx)
        {
            // Repeated frames are ignored entirely, leaving history and state untouched.
            if (ctx.IsDuplicate) return false;
            ReferenceLap lap = ctx.CueReference;
            if (ctx.Session != SessionState.Driving || !ctx.Location.Found || lap == null || ctx.Frame.Paused)
            {
                // Pausing, leaving the driving state or losing the lap position resets, so a press
                // is only detected from a frame that follows a live frame.
                Reset();
                return false;
            }

            // A new cue lap object keeps the open approach only if it has the same number of
            // onsets and the locked onset moved less than 30 m; otherwise the approach and tap
            // watch end, and the early grade is dropped only when the onset count changed.
            if (!ReferenceEquals(lap, _lap))
            {
                bool sameGeometry = _lap != null && lap.OnsetDistances.Length == _lap.OnsetDistances.Length;
                bool sameTarget = sameGeometry && _approachOpen && _approachIndex >= 0 &&
                    _approachIndex < lap.OnsetDistances.Length &&
                    Math.Abs(LapGeometry.Signed(lap.OnsetDistances[_approachIndex], _lap.OnsetDistances[
                        _approachIndex], lap.LapLength)) < SameTargetM;
                _lap = lap;
                if (!sameTarget)
                {
                    _approachOpen = false;
                    if (!sameGeometry) _earlyIndex = -1;
                    _tapWatch = false;
                }
            }

            double l = lap.LapLength;
            double s = ctx.Location.S;
            // Sim time is preferred and wall time is the fallback; the same clock feeds every
            // timing comparison below.
            double t = double.IsNaN(ctx.SimTimeMs) ? ctx.WallTimeMs : ctx.SimTimeMs;
            double brake = ctx.Frame.BrakePct;
            bool graded = false;

            // Once the first beep of a queued target is due, lock that target; later queued targets
            // are ignored while it is open.
            if (ctx.CueStage >= AudioCueStage.BraceNow && ctx.CueOnsetIndex >= 0 && !double.IsNaN(ctx.CueTargetS))
            {
                // Eligible when the car is no more than PassToleranceMetres beyond the target and
                // the time to brake, less the audio lead, is inside the first-beep window; the
                // 1e-6 absorbs rounding at the boundary.
                bool eligibility = LapGeometry.Signed(s, ctx.CueTargetS, l) <= _s.PassToleranceMetres &&
                    ctx.NextBrakeInS - ctx.AudioLeadS <= _s.FirstBeepSeconds + 1e-6;
                if (!_approachOpen || _approachIndex != ctx.CueOnsetIndex)
                {
                    if (eligibility)
                    {
                        // Switching to a new target while the old one was passed unpressed reports
                        // the old one as Missed before it is replaced.
                        if (_approachOpen && !_approachGraded &&
                            LapGeometry.Signed(s, _approachTargetS, l) > 0.0)
                        {
                            SetLast(BrakeGrade.Missed, double.NaN, _approachIndex, _approachTargetS,
                                double.NaN, ctx, s, false);
                            graded = true;
                        }
                        _approachOpen = true;
                        _approachIndex = ctx.CueOnsetIndex;
                        _approachTargetS = ctx.CueTargetS;
                        // If this onset was already graded before the lock, at a target within 30
                        // m, the approach opens as graded so it is neither graded again nor
                        // reported Missed.
                        _approachGraded = _earlyIndex == ctx.CueOnsetIndex &&
                            Math.Abs(LapGeometry.Signed(_earlyTargetS, ctx.CueTargetS, l)) <
                            SameTargetM;
                        _earlyIndex = -1;
                    }
                }
            }

            // The approach closes once the car is more than BrakeGradeMissM past its target; an
            // ungraded approach becomes Missed at that point.
            if (_approachOpen &&
                LapGeometry.Signed(s, _approachTargetS, l) > _s.BrakeGradeMissM)
            {
                if (!_approachGraded)
                {
                    SetLast(BrakeGrade.Missed, double.NaN, _approachIndex, _approachTargetS, double.NaN,
                        ctx, s, false);
                    graded = true;
                }
                _approachOpen = false;
            }

            bool released = brake < _s.BrakeReleasedPct;
            // Marks when the current release began; it is cleared further down whenever brake is
            // at or above the onset level.
            if (released && double.IsNaN(_releasedSinceMs)) _releasedSinceMs = t;

            // The tap watch ends when the car is over 50 m past the tap onset, when the release
            // comes more than 300 ms after the onset, or when 300 ms pass with no release; a
            // release within 300 ms arms a replacement.
            if (_tapWatch)
            {
                if (LapGeometry.Signed(s, _tapOnsetS, l) > TapReapplyM)
                    _tapWatch = false;
                else if (!_tapReleased && released)
                {
                    if (t - _tapOnsetMs <= TapReleaseMs) _tapReleased = true;
                    else _tapWatch = false;
                }
                else if (!_tapReleased && t - _tapOnsetMs > TapReleaseMs)
                    _tapWatch = false;
            }

            // A press is a rising crossing of BrakeOnsetPct between the previous frame and this
            // one, so at least one frame of history is required.
            if (_hCount > 0 && Newest(_hBrake) < _s.BrakeOnsetPct && brake >= _s.BrakeOnsetPct)
            {
                bool replacementPress = _tapWatch && _tapReleased;
                bool normalPress = !double.IsNaN(_releasedSinceMs) &&
                    t - _releasedSinceMs >= _s.BrakeReleasedWindowMs;
                // Because && binds tighter than ||, the minimum onset speed applies only to a
                // normal press, and a replacement is graded at any speed. A normal press also
                // needs the pedal to have stayed released for BrakeReleasedWindowMs.
                if (replacementPress || normalPress &&
                    ctx.Frame.SpeedMs * 3.6 >= _s.MinOnsetSpeedKmh)
                {
                    double onsetS = OnsetS(brake, s, t, l);
                    // Grade's result becomes the new tap watch, so a press that finds no target
                    // also ends any earlier watch.
                    _tapWatch = Grade(ctx, onsetS, s, l, replacementPress);
                    if (_tapWatch)
                    {
                        graded = true;
                        _tapReleased = false;
                        _tapOnsetS = onsetS;
                        _tapOnsetMs = t;
                    }
                }
            }
            if (brake >= _s.BrakeOnsetPct) _releasedSinceMs = double.NaN;
            Push(brake, s, t);
            return graded;
        }

        private bool Grade(
            FrameContext ctx, double onsetS, double carS, double l, bool replacement)
        {
            int index;
            double target;
            bool usesProgressGuard = false;
            // A replacement re-grades the target of the press it replaces and overwrites Last*
            // with LastWasReplacement set.
            if (replacement && _tapIndex >= 0)
            {
                index = _tapIndex;
                target = _tapTargetS;
            }
            else if (ctx.CueStage >= AudioCueStage.BraceNow && _approachOpen && _approachIndex == ctx.CueOnsetIndex)
            {
                // After the lock only the first press on the open target is graded; later presses
                // return false and so end any tap watch.
                if (_approachGraded) return false;
                index = _approachIndex;
                target = _approachTargetS;
                usesProgressGuard = true;
            }
            else
            {
                // Outside the open-target phase the objective advisory may be the legitimate target.
                // Expired targets are not accepted just because the rider brakes near them later.
                index = -1;
                target = double.NaN;
                double bestDistance = double.PositiveInfinity;
                // Candidates must lie within BrakeGradeMissM of the onset. The open ungraded
                // approach is tried first, and the current cue target wins only if strictly
                // closer, so ties go to the approach.
                if (_approachOpen && !_approachGraded)
                {
                    double d = Math.Abs(LapGeometry.Signed(_approachTargetS, onsetS, l));
                    if (d <= _s.BrakeGradeMissM)
                    {
                        bestDistance = d;
                        index = _approachIndex;
                        target = _approachTargetS;
                        usesProgressGuard = true;
                    }
                }
                if (ctx.CueOnsetIndex >= 0 && !double.IsNaN(ctx.CueTargetS))
                {
                    bool sameOpenTarget = _approachOpen &&
                        _approachIndex == ctx.CueOnsetIndex;
                    if (!sameOpenTarget)
                    {
                        double d = Math.Abs(LapGeometry.Signed(ctx.CueTargetS, onsetS, l));
                        if (d <= _s.BrakeGradeMissM && d < bestDistance)
                        {
                            bestDistance = d;
                            index = ctx.CueOnsetIndex;
                            target = ctx.CueTargetS;
                            usesProgressGuard = false;
                        }
                    }
                }
                if (index < 0) return false;

                if (!usesProgressGuard)
                {
                    // A grade against the unlocked cue target is remembered, so that when the same
                    // onset is locked later the approach opens as already graded.
                    _earlyIndex = index;
                    _earlyTargetS = target;
                }
            }

            if (usesProgressGuard) _approachGraded = true;
            // Positive error is early: target 1200 with onset 1190 gives +10 m.
            double error = LapGeometry.Signed(target, onsetS, l);
            SetLast(Classify(error, _s), error, index, target, onsetS, ctx, carS, replacement);
            // Kept so a quick reapplication can re-grade the same target.
            _tapIndex = index;
            _tapTargetS = target;
            return true;
        }

        private void SetLast(
            BrakeGrade grade, double error, int index, double target, double onsetS, FrameContext ctx,
            double carS, bool replacement)
        {
            double l = ctx.CueReference.LapLength;
            int number = ctx.LapNumber;
            // Attributes the grade to the lap the target lies on. With lap length 4000, a target
            // at 3950 and the car at 20 give diff 3930, above 2000, so the previous lap number is
            // used; target 30 with the car at 3980 gives -3950 and the next lap number.
            double diff = target - carS;
            if (diff > l / 2.0) number--;
            else if (diff < -l / 2.0) number++;
            LastGrade = grade;
            LastErrorM = error;
            LastIndex = index;
            LastTargetS = target;
            LastOnsetS = onsetS;
            LastLapNumber = number;
            LastWasReplacement = replacement;
            LastCue = ctx.CueReference;
        }

        /// <summary>Linear crossing of the onset level, valid between two consecutive frames.</summary>
        private double OnsetS(double brake, double s, double t, double l)
        {
            double prevBrake = Newest(_hBrake);
            double prevS = Newest(_hS);
            double prevT = Newest(_hT);
            // Fraction of the frame step at which brake reached BrakeOnsetPct: previous 2, current
            // 12 and onset level 5 give 0.3. Equal readings give 0 to avoid dividing by zero.
            double fraction = Math.Abs(brake - prevBrake) < 1e-9
                ? 0.0
                : (_s.BrakeOnsetPct - prevBrake) / (brake - prevBrake);
            double onsetS = prevS + fraction * LapGeometry.Signed(s, prevS, l);
            double onsetT = prevT + fraction * (t - prevT);
            double band = brake;
            double bandS = s, bandT = t;
            // Walks back from the previous frame while the pedal stays at or above the released
            // level and each earlier sample is at most 2 points above the later one, following the
            // ramp toward its foot.
            for (int i = 0; i < _hCount; i++)
            {
                int idx = (_head - 1 - i + HistorySize) % HistorySize;
                double b = _hBrake[idx];
                if (b >= _s.BrakeReleasedPct && b <= band + 2.0)
                {
                    band = b;
                    bandS = _hS[idx];
                    bandT = _hT[idx];
                    continue;
                }
                // Pressure that was clearly higher earlier means this is not a fresh ramp, so the
                // onset-level crossing stands.
                if (b >= _s.BrakeReleasedPct) break;

                // Below the released level: use the released-level crossing as the onset, but only
                // if it lies within the onset ramp time.
                double rampFraction = Math.Abs(band - b) < 1e-9
                    ? 0.0
                    : (_s.BrakeReleasedPct - b) / (band - b);
                double rampT = _hT[idx] + rampFraction * (bandT - _hT[idx]);
                // The released-level crossing replaces the onset only if it lies within
                // OnsetRampSeconds before the onset-level crossing; a slow creep keeps the
                // onset-level crossing.
                if (onsetT - rampT <= _s.OnsetRampSeconds * 1000.0 + 1e-6)
                {
                    onsetS = _hS[idx] + rampFraction * LapGeometry.Signed(bandS, _hS[idx], l);
                }
                break;
            }
            return LapGeometry.Wrap(onsetS, l);
        }

        /// <summary>
        /// _head always points at the next slot to write, and the oldest slot is overwritten once
        /// 64 frames are held, so Newest reads the slot just before _head.
        /// </summary>
        private void Push(double brake, double s, double t)
        {
            _hBrake[_head] = brake;
            _hS[_head] = s;
            _hT[_head] = t;
            _head = (_head + 1) % HistorySize;
            if (_hCount < HistorySize) _hCount++;
        }

        private double Newest(double[] column) { return column[(_head - 1 + HistorySize) % HistorySize]; }

        private const int HistorySize = 64;
        private const double TapReleaseMs = 300.0;
        private const double TapReapplyM = 50.0;
        private const double RampDropTolerancePct = 2.0;
        private const double SameTargetM = 30.0;

        private readonly CoachSettings _s;
        private readonly double[] _hBrake = new double[HistorySize];
        private readonly double[] _hS = new double[HistorySize];
        private readonly double[] _hT = new double[HistorySize];
        private int _hCount;
        private int _head;

        /// <summary>
        /// Start time of the current release, NaN while the pedal is pressed.
        /// </summary>
        private double _releasedSinceMs = double.NaN;

        // Tap tracking.
        private bool _tapWatch;
        private bool _tapReleased;
        private int _tapIndex = -1;
        private double _tapOnsetS;
        private double _tapOnsetMs;
        private double _tapTargetS;

        /// <summary>
        /// Cue lap seen on the previous frame, compared by reference to detect a swap.
        /// </summary>
        private ReferenceLap _lap;
        /// <summary>
        /// Open approach: the target locked once its first beep was due, graded at most once.
        /// </summary>
        private bool _approachOpen;
        private bool _approachGraded;
        private int _approachIndex = -1;
        private double _approachTargetS = double.NaN;
        /// <summary>
        /// Onset index and target graded before any lock; -1 and NaN when there is none.
        /// </summary>
        private int _earlyIndex = -1;
        private double _earlyTargetS = double.NaN;
    }
}
