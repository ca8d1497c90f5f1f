/*
 * Turns each completed lap into handling symptoms and lap metrics for one track and car pair. The
 * pair key is checked first, and a change clears the envelope, the high-speed history, the sample
 * pools and the balance setpoint. Only clean laps feed the envelope and reach Detect. Detect
 * builds the corner windows and marks driver-caused corners before any detector runs. It then runs
 * the balance and slip analyses and every detector into a per-lap set, and merges that set into
 * the shared SymptomSet. HandlingCoverage, HandlingLapMetrics and HighSpeedBalance all read the
 * same DetectionInput built for that lap.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// Coach of the handling-balance path: measures lap handling,
    /// fits the grip envelope, runs the balance detectors and the slip
    /// diagnostics over the per-corner phase windows, and publishes
    /// SymptomObservations.
    /// </summary>
    public sealed class HandlingAnalyzer : CoachAnalyzer
    {
        private readonly CoachSettings _settings;
        private readonly GripEnvelopeFitter _envelope = new GripEnvelopeFitter();
        private readonly HighSpeedBalance _highSpeed = new HighSpeedBalance();
        private readonly HandlingPools _pools = new HandlingPools();

        /// <summary>
        /// NaN means no setpoint yet. Each lap passes the current value into
        /// BalanceDetector.Analyze, and it is replaced only when that lap's balance is available,
        /// so a lap without balance keeps the last setpoint.
        /// </summary>
        private double _kLin = double.NaN; // last available balance setpoint of the pair
        /// <summary>
        /// A real key always contains "|", so it never equals this empty start value, and the first
        /// lap always runs the reset branch.
        /// </summary>
        private string _pairKey = "";

        public HandlingAnalyzer(CoachSettings settings)
        {
            // A null settings argument falls back to a default CoachSettings, so later reads of
            // _settings never see null.
            _settings = settings ?? new CoachSettings();
        }

        public override string Name { get { return "Handling"; } }
        public override int Order { get { return 400; } }
        public override TelemetryChannels RequiredChannels
        {
            get { return TelemetryChannels.Velocity | TelemetryChannels.Rotation
                | TelemetryChannels.AngularVelocity; }
        }

        public override void OnLapCompleted(LapContext ctx)
        {
            // The SymptomSet is shared through ctx.Results; if no earlier analyzer stored one,
            // this creates it and stores it for later readers.
            var set = ctx.Results.Get<SymptomSet>();
            if (set == null) { set = new SymptomSet(); ctx.Results.Set(set); }

            var lap = ctx.Lap;
            if (lap == null || lap.Trace == null)
            {
                // No material: keep the last good envelope and report nothing new.
                ctx.Results.Set(_envelope.Current);
                return;
            }

            // A null track or car maps to its Unknown key, so laps without identity still share
            // one pool set instead of resetting on every lap.
            string pairKey = (lap.Track ?? TrackKey.Unknown).Value + "|"
                + (lap.Car ?? CarIdentity.Unknown).Key;
            if (pairKey != _pairKey)
            {   // different car or track: pools and setpoint start over
                _pairKey = pairKey;
                _envelope.Reset();
                _highSpeed.Reset();
                _pools.Reset();
                _kLin = double.NaN;
            }
            // Dirty laps do not widen the envelope, but the current envelope is still published
            // just below for other readers.
            if (lap.IsClean) _envelope.AddLap(lap.Trace);

            var envelope =  _envelope.Current;
            ctx.Results.Set(envelope);

            if (!lap.IsClean) return; // dirty laps measure nothing here

            Detect(ctx, lap.Trace, envelope, set);
        }

        private void Detect(LapContext ctx, LapTrace trace,  GripEnvelope envelope,  SymptomSet set)
        {
            // Missing kinematics or events fall back to empty defaults, so the detectors below
            // never receive null for these two inputs.
            var kin = ctx.Kinematics ??  new CarKinematicsProfile();
            var events = ctx.Events ??  new LapEvent[0];

            // DriverCause.Apply must run right after Build, because the detectors and the balance
            // points below depend on the Excluded flags it sets.
            var corners = CornerPhaseWindows.Build(ctx.Results.Get<CornerMetricsSet>(),
                ctx.Aligned, events);
            DriverCause.Apply(corners);

            var steering = SteeringBalance.For(trace, kin);
            // The setpoint is read before it is updated, so the analysis uses the previous lap's
            // value and this lap only refreshes it for the next one.
            var balance = BalanceDetector.Analyze(trace, steering, envelope, _kLin);
            if (balance.Available) _kLin = balance.KLin;

            var slip = SlipSignals.For(trace, kin, ctx.DerivativesAllowed);

            // Rear slip angle pools feed the quantile thresholds.
            if (slip.Available)
                _pools.AddRearSlip(CorneringRearSlip(trace, slip));

            // One DetectionInput is shared by every detector, the coverage measurement and the lap
            // metrics. The pool object passed here is the live one, already holding this lap's
            // rear-slip samples.
            var input = new DetectionInput
            {
                Trace = trace,
                Aligned = ctx.Aligned,
                ReferenceAligned = ctx.ReferenceAligned,
                Events = events,
                Corners = corners,
                Envelope = envelope,
                Balance = balance,
                Slip = slip,
                Pools = _pools,
                Settings = _settings,
                Axle = kin.DrivenAxle,
                DerivativesAllowed = ctx.DerivativesAllowed
            };

            // Observations are gathered per lap first, so the countersteer filter at the end is
            // applied before anything reaches the shared set.
            var lapSet =  new SymptomSet();
            var points = new List<CornerBalancePoint>();

            foreach (var c in corners)
            {
                // Detect sees every corner, excluded ones included. Only non-excluded corners add
                // a point to the high-speed fit.
                BalanceDetector.Detect(balance, trace, c, events,  _settings,  kin.DrivenAxle,  lapSet);
                if (!c.Excluded)
                {
                    // Without balance the mid index is the negated median rear slip, so a rear
                    // sliding at 2 deg gives -2, which is the oversteer sign. The value may be
                    // NaN, and HighSpeedBalance skips NaN points.
                    double mid = balance.Available
                        ? BalanceDetector.MidBalanceDeg(balance, trace, c)
                        : -MidRearSlipDeg(input, c); // inferred fallback
                    points.Add( new CornerBalancePoint
                    {
                        CornerId = c.Corner.Id,
                        Class = c.Corner.SpeedClass,
                        ApexSpeedMs = c.Lap.MinSpeedMs,
                        BalanceDeg = mid
                    });
                }
            }

            // Each detector reads the shared input and appends to lapSet; none of them depends on
            // the results of another.
            SlipDetectors.RearSlide(input, lapSet);
            SlipDetectors.InferredUndersteer(input, lapSet);
            SlipDetectors.BrakingInstability(input, lapSet);
            SlipDetectors.LiftOff(input, lapSet);
            SlipDetectors.Power(input, lapSet);
            SlipDetectors.Snap(input, lapSet);
            EventSymptoms.Wheelspin(input, lapSet);
            EventSymptoms.Lockups(input, lapSet);
            BottomingDetector.Detect(input, lapSet);

            if (balance.Available || slip.Available)
            {
                // The fallback flag is !balance.Available, and switching between measured and
                // inferred balance clears HighSpeedBalance's history. SetupMinLaps is used as the
                // window length in laps.
                _highSpeed.AddLap(points, !balance.Available,
                     _settings.SetupMinLaps);
                // Without balance the evaluation runs at the Reduced tier, because its points come
                // from the rear-slip fallback.
                lapSet.Add(_highSpeed.Evaluate(_settings,
                    balance.Available ? balance.Tier : TelemetryTier.Reduced));
            }

            ctx.Results.Set(HandlingLapMetrics.Compute(input));
            // Coverage is written on the shared set for every clean lap, replacing the previous
            // lap's value.
            set.MeasuredHandling = HandlingCoverage.Measure(input, steering);

            // Countersteer assist on: oversteer symptoms are withheld.
            bool countersteerAssistOn = _settings.AssistCountersteer ==  AssistLevel.Weak
                || _settings.AssistCountersteer ==  AssistLevel.Strong;
            // With countersteer assist Weak or Strong, oversteer observations are dropped here,
            // and coverage also leaves those symptoms out.
            foreach (var o in lapSet.All)
            {
                if (countersteerAssistOn &&  SymptomKinds.IsOversteer(o.Symptom)) continue;
                set.Add(o);
            }
        }

        /// <summary>Rear slip angles of a lap, filtered to cornering samples.</summary>
        private static float[] CorneringRearSlip(LapTrace t,  SlipSignals slip)
        {
            // Keeps only cornering samples: speed at least 15 and absolute lateral acceleration at
            // least 2, with no NaN. A sample at speed 20 and lateral 1.5 is skipped. Without a
            // lateral channel every sample is NaN and the result is empty.
            var values = new List<float>();
            for (int i = 0; i < t.Count; i++)
            {
                float speed = t.SpeedMs[i];
                float lat = t.LatAccMs2 != null ? t.LatAccMs2[i] : float.NaN;
                float rear = slip.RearSlipDeg[i];
                if (float.IsNaN(speed) || float.IsNaN(lat) || float.IsNaN(rear)
                    || speed < 15.0 || Math.Abs(lat) < 2.0) continue;
                values.Add(rear);
            }
            return values.ToArray();
        }

        /// <summary>
        /// Median rear slip angle over a corner's owned mid window — the
        /// inferred balance index (positive rear slip·yaw sense = rear
        /// sliding = oversteer = negative index).
        /// </summary>
        private static double MidRearSlipDeg(DetectionInput d, CornerPhases corner)
        {
            // Scans the mid window clipped to the trace length and uses only samples the corner
            // owns. Fewer than five valid samples give NaN rather than a noisy median.
            if (!d.Slip.Available) return double.NaN;
            var values = new List<double>();
            int hi = Math.Min(corner.Mid.End, d.Trace.Count);
            for (int i = corner.Mid.Start; i < hi; i++)
                if (corner.Owns(SetupPhase.Mid, d.Trace, i) && !float.IsNaN(d.Slip.RearSlipDeg[i]))
                    values.Add(d.Slip.RearSlipDeg[i]);
            if (values.Count < 5) return double.NaN;
            var v = values.ToArray();
            return Signal.Median(v, v.Length);
        }
    }

    /// <summary>
    /// Coverage measurement for the feature report: a symptom counts as
    /// measured when all of its channels and its anchor exist over every
    /// corner of the lap.
    /// </summary>
    internal static class HandlingCoverage
    {
        /// <summary>
        /// Coverage is all or nothing per lap: no corners, or any excluded corner, returns an empty
        /// set. A symptom is added only when its channels are finite over every corner.
        /// </summary>
        public static  System.Collections.Generic.HashSet<SetupSymptom> Measure(DetectionInput d,  SteeringBalance steering)
        {
            var measured = new  System.Collections.Generic.HashSet<SetupSymptom>();
            if (d.Corners.Count == 0) return measured;
            foreach (var c in d.Corners) if (c.Excluded) return measured; // dirty line: not used for guidance

            var t = d.Trace;
            // allTires needs all four tire slip channels finite over the whole trace. Exit push,
            // inside spin, power oversteer, wheelspin and lockups all depend on it.
            bool allTires = Complete(t.SlipFL) && Complete(t.SlipFR)
                && Complete(t.SlipRL) && Complete(t.SlipRR);
            // slipSet needs the slip analysis plus complete yaw rate, body slip and speed, and
            // gates every oversteer rule after the phase loop.
            bool slipSet = d.Slip.Available && Complete(t.YawRateRadS)
                && Complete(t.BodySlipRad) && Complete(t.SpeedMs);
            bool steerable = steering.Available && d.Balance.Available;

            bool countersteerAssistOn = d.Settings.AssistCountersteer ==  AssistLevel.Weak
                || d.Settings.AssistCountersteer ==  AssistLevel.Strong;

            SetupPhase[] phases = { SetupPhase.Entry, SetupPhase.Mid, SetupPhase.Exit };
            foreach (var phase in phases)
            {
                // The required channels must be finite in this phase of every corner. The optional
                // body slip and tire slips pass when absent, but if present they must also be
                // finite there.
                bool steerGrip = steerable && PhaseMeasured(d, phase, steering.UndersteerRad)
                    && PhaseMeasured(d, phase, t.LatAccMs2) && PhaseMeasured(d, phase, t.SpeedMs)
                    && OptionalPhaseMeasured(d, phase, t.BodySlipRad) && OptionalPhaseMeasured(d, phase, t.SlipFL)
                    && OptionalPhaseMeasured(d, phase, t.SlipFR) && OptionalPhaseMeasured(d, phase, t.SlipRL)
                    && OptionalPhaseMeasured(d, phase, t.SlipRR);
                // The percentile setting is in percent, so 90 becomes quantile 0.9. The value is
                // NaN while the pools are empty, and it is the same in every phase.
                double pool = d.Pools.RearSlipQuantile(d.Settings.RearSlipPercentile / 100.0);
                // The rear-slip route counts only when balance is unavailable. It also needs a
                // finite pool threshold and finite rear slip in this phase.
                bool slipGrip = !d.Balance.Available && slipSet && !double.IsNaN(pool)
                    && !double.IsInfinity(pool) && PhaseMeasured(d, phase, d.Slip.RearSlipDeg);

                // Entry and mid understeer need only steerGrip. Exit understeer also needs all
                // four tire slips, which then add the inside-spin variant as well.
                if (steerGrip && (phase !=  SetupPhase.Exit || allTires))
                {
                    measured.Add(phase ==  SetupPhase.Entry ?  SetupSymptom.EntryUndersteer
                        : phase ==  SetupPhase.Exit ?  SetupSymptom.ExitUndersteerPush
                        :  SetupSymptom.MidUndersteer);
                    if (phase == SetupPhase.Exit && allTires)
                        measured.Add( SetupSymptom.ExitUndersteerInsideSpin);
                }
                // Oversteer has entry and mid forms only, reachable by either route, and none is
                // measured while countersteer assist is on.
                if (!countersteerAssistOn && phase != SetupPhase.Exit && (steerGrip || slipGrip))
                    measured.Add(phase ==  SetupPhase.Entry ?  SetupSymptom.EntryOversteer
                        :  SetupSymptom.MidOversteer);
            }

            if (!countersteerAssistOn && slipSet && Complete(t.BrakePct)) measured.Add( SetupSymptom.BrakingInstability);
            if (!countersteerAssistOn && slipSet && allTires && Complete(t.ThrottlePct) && d.DerivativesAllowed
                && PhaseMeasured(d, SetupPhase.Exit, d.Slip.BetaInRateDegS))
                measured.Add( SetupSymptom.PowerOversteer);
            if (!countersteerAssistOn && slipSet && d.DerivativesAllowed && Complete(t.ThrottlePct)
                && d.Envelope.IsValid && Complete(t.LatAccMs2)) measured.Add( SetupSymptom.LiftOffOversteer);
            if (!countersteerAssistOn && slipSet && d.DerivativesAllowed && Complete(t.SteeringWheelRad))
                measured.Add( SetupSymptom.SnapOversteer);

            // Measurable but maybe not present this lap — coverage is what
            // a rule can measure, not what a particular lap produced.
            if (allTires && Complete(t.ThrottlePct)) measured.Add( SetupSymptom.Wheelspin);
            if (allTires && Complete(t.BrakePct))
            {
                measured.Add( SetupSymptom.LockupFront);
                measured.Add( SetupSymptom.LockupRear);
            }
            // Bottoming needs all four suspension heights. Heave is optional but, if present, must
            // be complete.
            bool suspensionHeightsComplete = Complete(t.SuspHeightFL) && Complete(t.SuspHeightFR)
                && Complete(t.SuspHeightRL) && Complete(t.SuspHeightRR);
            if (suspensionHeightsComplete && (t.HeaveMs2 == null || Complete(t.HeaveMs2)))
                measured.Add( SetupSymptom.Bottoming);

            // High-speed symptoms need corners of both classes; their anchor
            // is balance or its inferred fallback.
            var slowSeen = new  System.Collections.Generic.HashSet<int>();
            var fastSeen = new  System.Collections.Generic.HashSet<int>();
            // With steering balance, a corner counts only where its mid balance is defined.
            // Without it, any corner with a known apex speed counts. Corners are counted by
            // distinct id per class.
            foreach (var c in d.Corners)
            {
                if (double.IsNaN(c.Lap.MinSpeedMs)) continue;
                double mid = steerable ? BalanceDetector.MidBalanceDeg(d.Balance,  t,  c) : double.NaN;
                if (steerable && double.IsNaN(mid)) continue;
                if (c.Corner.SpeedClass ==  SpeedClass.Low) slowSeen.Add(c.Corner.Id);
                if (c.Corner.SpeedClass ==  SpeedClass.High) fastSeen.Add(c.Corner.Id);
            }
            // High-speed symptoms also require their mid-corner counterpart to be measured
            // already, which is why this block comes last.
            if (slowSeen.Count >= d.Settings.SetupMinCornersPerClass
                && fastSeen.Count >= d.Settings.SetupMinCornersPerClass)
            {
                if (measured.Contains( SetupSymptom.MidUndersteer))
                    measured.Add( SetupSymptom.HighSpeedUndersteer);
                if (measured.Contains( SetupSymptom.MidOversteer))
                    measured.Add( SetupSymptom.HighSpeedOversteer);
            }
            return measured;
        }

        /// <summary>
        /// Fails on a null channel, on any NaN or infinite owned sample, or on any corner with
        /// fewer than five owned samples in its phase window. The window is clipped to the trace
        /// length.
        /// </summary>
        private static bool PhaseMeasured(DetectionInput d, SetupPhase phase, float[] values)
        {
            if (values == null) return false;
            foreach (var corner in d.Corners)
            {
                PhaseWindow w = corner.Window(phase);
                int owned = 0;
                int hi = Math.Min(w.End, d.Trace.Count);
                for (int i = w.Start; i < hi; i++)
                    if (corner.Owns(phase, d.Trace, i))
                    {
                        if (float.IsNaN(values[i]) || float.IsInfinity(values[i]))
                            return false;
                        owned++;
                    }
                if (owned < 5) return false;
            }
            return true;
        }

        private static bool OptionalPhaseMeasured(DetectionInput d, SetupPhase phase, float[] values)
        { return values == null || PhaseMeasured(d, phase, values); }

        /// <summary>
        /// Null, empty, or any non-finite sample anywhere in the trace makes a channel incomplete.
        /// </summary>
        private static bool Complete(float[] values)
        {
            if (values == null || values.Length == 0) return false;
            foreach (var v in values)
                if (float.IsNaN(v) || float.IsInfinity(v)) return false;
            return true;
        }
    }

    /// <summary>
    /// Lap-level handling metrics of a clean lap: entry index from the
    /// envelope-normalised balance (median over the entry windows) and
    /// mean braking slip bias.
    /// </summary>
    internal sealed class HandlingLapMetrics
    {
        /// <summary>
        /// Both metrics stay NaN when nothing qualifies; ToString then prints NaN.
        /// </summary>
        public double EntryBalanceIndexDeg = double.NaN;
        public double BrakeSlipBias = double.NaN;
        public bool EntryBalanceFromRearSlip;

        public static HandlingLapMetrics Compute(DetectionInput d)
        {
            var m = new HandlingLapMetrics();
            var perCorner = new List<double>();
            foreach (var c in d.Corners)
            {
                if (c.Excluded) continue;
                var vals = new List<double>();
                int hi = Math.Min(c.Entry.End, d.Trace.Count);
                for (int i = c.Entry.Start; i < hi; i++)
                {
                    if (!c.Owns(SetupPhase.Entry, d.Trace, i)) continue;
                    // With balance, the excess is converted from radians to degrees, negated and
                    // scaled. An excess of -0.01 rad with scale 1 gives +0.573. Without balance,
                    // the raw rear slip angle in degrees is used.
                    double idx = d.Balance.Available
                        ? -d.Balance.ExcessRad[i] / (Math.PI / 180.0) / d.Balance.ThresholdScale
                        : !d.Slip.Available
                            ? double.NaN
                            : d.Slip.RearSlipDeg[i];
                    if (!double.IsNaN(idx)) vals.Add(idx);
                }
                // A corner with at least five values contributes its median. The lap index is the
                // unweighted mean of those medians, so long and short corners weigh the same.
                if (vals.Count >= 5)
                {
                    var arr = vals.ToArray();
                    perCorner.Add(Signal.Median(arr, arr.Length));
                }
            }
            if (perCorner.Count > 0)
            {
                double sum = 0.0;
                foreach (var v in perCorner) sum += v;
                m.EntryBalanceIndexDeg = sum / perCorner.Count;
                // The flag is set only when an index was produced, so it stays false whenever the
                // index is NaN.
                m.EntryBalanceFromRearSlip = !d.Balance.Available;
            }

            var t = d.Trace;
            // Bias is front mean slip minus rear mean slip, averaged over straight-braking
            // samples. FL 0.10, FR 0.12, RL 0.04 and RR 0.06 give 0.11 - 0.05 = 0.06.
            if (t.SlipFL != null && t.SlipFR != null && t.SlipRL != null && t.SlipRR != null
                && t.BrakePct != null && t.SpeedMs != null)
            {
                double sum = 0.0;
                int n = 0;
                for (int i = 0; i < t.Count; i++)
                {
                    if (!SlipDetectors.IsStraightBraking(t, i)) continue;
                    double bias = (t.SlipFL[i] + t.SlipFR[i]) / 2.0 - (t.SlipRL[i] + t.SlipRR[i]) / 2.0;
                    if (double.IsNaN(bias)) continue;
                    sum += bias;
                    n++;
                }
                if (n > 0) m.BrakeSlipBias = sum / n;
            }
            return m;
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "entry {0:0.00} deg, brake slip bias {1:0.000}",
                EntryBalanceIndexDeg, BrakeSlipBias);
        }
    }

    /// <summary>
    /// Driver cause vs car cause: a corner whose entry is driven clearly
    /// faster or which is braked clearly later than the reference lap is
    /// excluded — with its reason — from balance guidance.
    /// </summary>
    internal static class DriverCause
    {
        /// <summary>
        /// Both thresholds compare one lap with the reference: entry speed in km/h and brake-on
        /// difference against metres.
        /// </summary>
        internal const double EntryOverspeedKmh = 3.0;
        internal const double LateBrakeM = 10.0;

        public static void Apply( System.Collections.Generic.List<CornerPhases> corners)
        {
            foreach (var c in corners)
            {
                // Corners already excluded keep their first reason, and corners without a
                // reference or lap data are left untouched.
                if (c.Excluded || c.Reference == null || c.Lap == null) continue;
                // The m/s difference times 3.6 gives km/h. An entry of 30.0 against 29.0 m/s gives
                // 3.6 km/h, which is over 3, so the corner is excluded.
                double overKmh = (c.Lap.EntrySpeedMs - c.Reference.EntrySpeedMs) * 3.6;
                // The difference is positive when this lap's BrakeOnS is larger than the
                // reference's. It is checked only when the overspeed test did not fire, so each
                // corner gets a single reason.
                double lateM = c.Lap.BrakeOnS - c.Reference.BrakeOnS;
                if (overKmh > EntryOverspeedKmh)
                {
                    c.Excluded = true;
                    c.ExcludedReason = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "driver cause: entry {0:0} km/h faster than the reference", overKmh);
                }
                else if (lateM > LateBrakeM)
                {
                    c.Excluded = true;
                    c.ExcludedReason = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "driver cause: braked {0:0} m later than the reference", lateM);
                }
            }
        }
    }

    /// <summary>Bounded sample pools of recent clean material for quantile thresholds.</summary>
    internal sealed class HandlingPools
    {
        /// <summary>
        /// Each pool keeps the sample arrays of the last five pushes at most, so older laps fall
        /// out first.
        /// </summary>
        internal const int MaxLaps = 5;
        private readonly  System.Collections.Generic.Queue<float[]> _rearSlip =  new  System.Collections.Generic.Queue<float[]>();
        private readonly  System.Collections.Generic.Queue<float[]> _brakeBeta =  new  System.Collections.Generic.Queue<float[]>();
        private readonly  System.Collections.Generic.Queue<float[]> _brakeYaw =  new  System.Collections.Generic.Queue<float[]>();

        /// <summary>Running per-tire suspension floors.</summary>
        public readonly double[] SuspensionFloor = { double.NaN, double.NaN, double.NaN, double.NaN };

        public void Reset()
        {
            _rearSlip.Clear(); _brakeBeta.Clear(); _brakeYaw.Clear();
            for (int i = 0; i < 4; i++) SuspensionFloor[i] = double.NaN;
        }

        public void AddRearSlip(float[] samples) { Push(_rearSlip, samples); }

        /// <summary>
        /// Braking beta and yaw are pushed as a pair, so both queues stay in step by lap.
        /// </summary>
        public void AddBraking(float[] absBetaDeg,  float[] absYawRadS)
        {
            Push(_brakeBeta, absBetaDeg);
            Push(_brakeYaw, absYawRadS);
        }

        public double RearSlipQuantile(double q) { return Quantile(_rearSlip, q); }
        public double BrakeBetaQuantile(double q) { return Quantile(_brakeBeta, q); }
        public double BrakeYawQuantile(double q) { return Quantile(_brakeYaw, q); }

        private static void Push( System.Collections.Generic.Queue<float[]> queue,  float[] samples)
        {
            // A null push is stored as an empty array, so it still takes a lap slot and can push
            // out the oldest lap.
            queue.Enqueue(samples != null ? samples : new float[0]);
            while (queue.Count > MaxLaps) queue.Dequeue();
        }

        /// <summary>
        /// Flattens every stored array into one sample set. With no samples at all the result is
        /// NaN, which coverage treats as not measurable.
        /// </summary>
        private static double Quantile( System.Collections.Generic.Queue<float[]> queue, double q)
        {
            int total = 0;
            foreach (var a in queue) total += a.Length;
            if (total == 0) return double.NaN;
            var all = new double[total];
            int k = 0;
            foreach (var a in queue)
                foreach (var v in a) all[k++] = v;
            return Signal.Quantile(all, total, q);
        }
    }

    /// <summary>
    /// Speed-dependent balance: per-corner balance over squared apex speed,
    /// fitted over recent laps. A significant positive slope (towards
    /// understeer) yields HighSpeedUndersteer, a negative one
    /// HighSpeedOversteer; neither below the minimum corners per class.
    /// </summary>
    internal sealed class HighSpeedBalance
    {
        /// <summary>
        /// Each entry is one lap's corner points; the queue keeps the most recent laps for the fit.
        /// </summary>
        private readonly  System.Collections.Generic.Queue< System.Collections.Generic.List<CornerBalancePoint>> _laps =  new  System.Collections.Generic.Queue< System.Collections.Generic.List<CornerBalancePoint>>();
        private bool _fromRearSlip;

        public void Reset() { _laps.Clear(); }

        public void AddLap( System.Collections.Generic.List<CornerBalancePoint> points,
            bool fromRearSlip, int maxLaps)
        {
            if (_laps.Count > 0 && fromRearSlip != _fromRearSlip) _laps.Clear();
            _fromRearSlip = fromRearSlip;
            // At least one lap is always kept, even if maxLaps is zero or negative.
            _laps.Enqueue(points);
            while (_laps.Count > Math.Max(1, maxLaps)) _laps.Dequeue();
        }

        public SymptomObservation Evaluate(CoachSettings settings,  TelemetryTier tier)
        {
            var xs = new  System.Collections.Generic.List<double>();
            var ys = new  System.Collections.Generic.List<double>();
            var slowCorners = new  System.Collections.Generic.HashSet<int>();
            var fastCorners = new  System.Collections.Generic.HashSet<int>();
            double slowV2 = 0, fastV2 = 0;
            int slowN = 0, fastN = 0;
            int completedLaps = 0;
            foreach (var lap in _laps)
            {
                // Only laps with at least one point count toward the lap number in the message.
                if (lap.Count > 0) completedLaps++;
                foreach (var p in lap)
                {
                    if (double.IsNaN(p.BalanceDeg) || double.IsNaN(p.ApexSpeedMs)) continue;
                    // The x axis is apex speed squared, so the slope is balance change per unit of
                    // v².
                    double v2 = p.ApexSpeedMs * p.ApexSpeedMs;
                    xs.Add(v2);
                    ys.Add(p.BalanceDeg);
                    if (p.Class ==  SpeedClass.Low) { slowCorners.Add(p.CornerId); slowV2 += v2; slowN++; }
                    if (p.Class ==  SpeedClass.High) { fastCorners.Add(p.CornerId); fastV2 += v2; fastN++; }
                }
            }
            // Both classes need enough distinct corner ids, not just enough points. Repeat laps of
            // the same corner do not add to the count.
            if (slowCorners.Count < settings.SetupMinCornersPerClass
                || fastCorners.Count < settings.SetupMinCornersPerClass) return null;

            var fit = Signal.FitLine(xs.ToArray(), ys.ToArray(), xs.Count);
            if (!fit.Valid) return null;
            // The slope is divided by its standard error. A zero error gives an infinite t with
            // the slope's sign, or 0 for a flat line.
            double t = fit.SlopeStdErr > 0.0 ? fit.Slope / fit.SlopeStdErr
                : (fit.Slope == 0.0 ?  0.0 :  Math.Sign(fit.Slope) * double.PositiveInfinity);
            if (double.IsNaN(t) || Math.Abs(t) < settings.SetupMinConfidenceT) return null;

            var symptom = fit.Slope > 0.0
                ?  SetupSymptom.HighSpeedUndersteer
                :  SetupSymptom.HighSpeedOversteer;
            // The span applies the slope across the gap between mean fast and mean slow v². A
            // slope of 0.002 with means of 400 and 2500 gives 0.002 × 2100 = 4.2 deg.
            double span = fit.Slope * (fastV2 / fastN - slowV2 / slowN);
            string observed = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "balance moves {0:0.0} deg towards {1} from slow to fast corners ({2} corners, {3} laps{4})",
                Math.Abs(span), fit.Slope > 0.0 ? "understeer" : "oversteer",
                slowCorners.Count + fastCorners.Count, completedLaps,
                _fromRearSlip ? ", from rear slip" : "");
            return  new SymptomObservation(symptom, -1, SetupPhase.Mid,
                 SpeedBand.High, 1, 1, Math.Abs(span), Math.Abs(t),
                 SymptomKinds.TierCap(tier, symptom), observed, tier);
        }
    }
}
