/*
 * Finds threshold events in one lap's sample trace and returns them as LapEvent records. Detect
 * bundles the trace, optional alignment, car profile, settings and output list into a Ctx, then
 * runs each detector. Most detectors scan the samples once and keep one open run, closing it at
 * the first sample that fails, or at a sentinel step one past the last index so that a run
 * reaching the trace's end is still emitted. Every event goes through Ctx.Add, which stamps
 * reference distances from the alignment, and the list is sorted before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>One detected moment, anchored in time, reference position and the wheel it hit.</summary>
    public sealed class LapEvent
    {
        public LapEvent(LapEventKind kind, int startIndex, int endIndex, double startRefS,
            double endRefS, WheelMask wheels, double severity)
        {
            // A single-sample event has StartIndex equal to EndIndex, so only a negative start or
            // an end before the start is rejected.
            if (startIndex < 0 || endIndex < startIndex)
                throw new ArgumentException("Bad event index range " +
                    startIndex.ToString(CultureInfo.InvariantCulture) + ".." +
                    endIndex.ToString(CultureInfo.InvariantCulture) + ".");
            Kind = kind; StartIndex = startIndex; EndIndex = endIndex;
            StartRefS = startRefS; EndRefS = endRefS; Wheels = wheels; Severity = severity;
        }

        public LapEventKind Kind { get; }

        /// <summary>First and last trace index of the run; the index is the event's time.</summary>
        public int StartIndex { get; }
        public int EndIndex { get; }
        public double StartRefS { get; }
        public double EndRefS { get; }

        /// <summary>Wheels involved; FL, FR, RL, RR as bits, or none for whole-car kinds.</summary>
        public WheelMask Wheels { get; }

        /// <summary>How strong the run is, in that kind's own units (slip, seconds, revs,
        /// gear) - a sort key, not an absolute one.</summary>
        public double Severity { get; }

        /// <summary>The event's length from the trace's own clock.</summary>
        public double DurationS(LapTrace trace)
        {
            // Returns zero when the trace, its time column or its samples are missing, rather than
            // throwing.
            if (trace == null || trace.TimeS == null || trace.Count == 0) return 0;
            // Both indices are clamped to the trace's last sample, so a trace shorter than the one
            // the event came from cannot be read past its end.
            int last = Math.Min(EndIndex, trace.Count - 1);
            int first = Math.Min(StartIndex, trace.Count - 1);
            // One sample period is added so the span counts both end samples, with 60 Hz assumed
            // when SampleHz is not positive; e.g. times 1.00 and 1.05 s at 60 Hz give 0.05 +
            // 0.0167 ≈ 0.067 s.
            double sampleSeconds = trace.SampleHz > 0 ? 1.0 / trace.SampleHz : 1.0 / 60.0;
            return trace.TimeS[last] - trace.TimeS[first] + sampleSeconds;
        }
    }

    /// <summary>
    /// The threshold event pass that makes lap one's markers precise: lockup, wheelspin, the
    /// traction-system runs the Flags word already carries, ABS runs, a rev-limiter
    /// witness, shifts, countersteer, and off-track/kerb runs read from the surface map.
    /// </summary>
    public static class LapEventDetector
    {
        /// <summary>
        /// Converts degrees to radians for the countersteer angle floors.
        /// </summary>
        const double Deg = Math.PI / 180;

        public static LapEvent[] Detect(LapTrace trace, AlignedLap aligned,
            CarKinematicsProfile car, CoachSettings settings)
        {
            if (trace == null) throw new ArgumentNullException(nameof(trace));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            var events = new List<LapEvent>();
            // A null car profile is replaced by a default one, so Wheelspin can still read
            // DrivenAxle.
            var ctx = new Ctx(trace, aligned, car ?? new CarKinematicsProfile(), settings, events);
            // An empty trace yields an empty array, but only after the null checks above.
            if (trace.Count == 0) return events.ToArray();
            Lockups(ctx);
            Wheelspin(ctx);
            FlagRuns(ctx);
            Countersteer(ctx);
            Surfaces(ctx);
            RevLimiter(ctx);
            Shifts(ctx);
            // Events are ordered by start index, and events that start on the same sample are
            // ordered by the kind's enum order.
            events.Sort((a, b) => a.StartIndex == b.StartIndex
                ? a.Kind.CompareTo(b.Kind) : a.StartIndex.CompareTo(b.StartIndex));
            return events.ToArray();
        }

        // ---------- lockup ----------

        static void Lockups(Ctx c)
        {
            var t = c.T;
            if (t.BrakePct == null || t.SpeedMs == null || t.SlipFL == null || t.SlipFR == null ||
                t.SlipRL == null || t.SlipRR == null) return;
            // Wheel w's slip array pairs with mask bit 1 << w, so array order must match the FL,
            // FR, RL, RR bit order.
            float[][] slips = { t.SlipFL, t.SlipFR, t.SlipRL, t.SlipRR };
            int runStart = -1;
            WheelMask runWheels = WheelMask.None;
            double runSeverity = 0;
            int end = t.Count;
            // The loop goes one past the last sample; at i == Count no wheel qualifies, which
            // closes a run still open at the end.
            for (int i = 0; i <= end; i++)
            {
                WheelMask wheels = WheelMask.None;
                double worst = 0;
                // A sample counts only with brake at 20% or more and speed above 10 m/s.
                if (i < t.Count && t.BrakePct[i] >= 20f && t.SpeedMs[i] > 10f)
                {
                    for (int w = 0; w < 4; w++)
                    {
                        float s = slips[w][i];
                        // Worst starts at 0 and keeps the lowest slip below LockupSlip; e.g.
                        // wheels at -0.3 and -0.5 give -0.5.
                        if (s < c.S.LockupSlip) { wheels |= (WheelMask)(1 << w); worst = Math.Min(worst, s); }
                    }
                }
                if (wheels != WheelMask.None)
                {
                    // Wheels and severity are cleared at each new run, so a run only reports its
                    // own samples.
                    if (runStart < 0) { runStart = i; runWheels = WheelMask.None; runSeverity = 0; }
                    runWheels |= wheels;
                    runSeverity = Math.Min(runSeverity, worst);
                }
                else if (runStart >= 0)
                {
                    // The run ends on the previous sample and is kept only if it lasts at least
                    // LockupMinSeconds; shorter runs are dropped.
                    if (c.Duration(runStart, i - 1) >= c.S.LockupMinSeconds)
                        c.Add(LapEventKind.Lockup, runStart, i - 1, runWheels, runSeverity);
                    runStart = -1;
                }
            }
        }

        // ---------- wheelspin ----------

        static void Wheelspin(Ctx c)
        {
            var t = c.T;
            if (t.ThrottlePct == null || t.BrakePct == null || t.SpeedMs == null ||
                t.SlipFL == null || t.SlipFR == null || t.SlipRL == null || t.SlipRR == null) return;
            var axle = c.Car.DrivenAxle;
            int runStart = -1;
            double runSeverity = 0;
            WheelMask runWheels = WheelMask.None;
            for (int i = 0; i <= t.Count; i++)
            {
                double slip = double.NaN;
                WheelMask wheels = WheelMask.None;
                // A sample counts as driving when throttle is at least 40%, brake is under 5% and
                // speed is above 10 m/s.
                bool push = i < t.Count && t.ThrottlePct[i] >= 40f && t.BrakePct[i] < 5f && t.SpeedMs[i] > 10f;
                if (push)
                {
                    double front = (t.SlipFL[i] + t.SlipFR[i]) / 2.0;
                    double rear = (t.SlipRL[i] + t.SlipRR[i]) / 2.0;
                    switch (axle)
                    {
                        // DrivenSlip is used when the column exists and holds a number at this
                        // sample; otherwise the driven axle's mean wheel slip is used.
                        case DrivenAxle.Front: slip = t.DrivenSlip != null && !float.IsNaN(t.DrivenSlip[i]) ? t.DrivenSlip[i] : front; wheels = WheelMask.Front; break;
                        case DrivenAxle.Rear: slip = t.DrivenSlip != null && !float.IsNaN(t.DrivenSlip[i]) ? t.DrivenSlip[i] : rear; wheels = WheelMask.Rear; break;
                        case DrivenAxle.All: slip = t.DrivenSlip != null && !float.IsNaN(t.DrivenSlip[i]) ? t.DrivenSlip[i] : (front + rear) / 2.0; wheels = WheelMask.All; break;
                        // For any other axle value, the axle with the higher mean slip is used,
                        // with ties going to the front; e.g. front 0.12 and rear 0.08 give slip
                        // 0.12 on Front.
                        default:
                            slip = front >= rear ? front : rear;
                            wheels = front >= rear ? WheelMask.Front : WheelMask.Rear;
                            break;
                    }
                }
                // A NaN slip fails this comparison, so it ends a run just as a non-driving sample
                // does.
                if (push && slip > c.S.WheelspinSlip)
                {
                    // Severity is the peak slip over the run, and the wheel mask gathers every
                    // wheel flagged during it.
                    if (runStart < 0) { runStart = i; runSeverity = slip; runWheels = WheelMask.None; }
                    runSeverity = Math.Max(runSeverity, slip);
                    runWheels |= wheels;
                }
                else if (runStart >= 0)
                {
                    if (c.Duration(runStart, i - 1) >= c.S.WheelspinMinSeconds)
                        c.Add(LapEventKind.Wheelspin, runStart, i - 1, runWheels, runSeverity);
                    runStart = -1;
                }
            }
        }

        /// <summary>
        /// The TCS, ASM and ABS runs: the flag word already says them, so the event is the run of
        /// samples the bit is on, not a re-derivation.
        /// </summary>
        static void FlagRuns(Ctx c)
        {
            var t = c.T;
            if (t.Flags != null)
            {
                // TC and ASM bits are scanned as separate passes, so their runs may overlap.
                Runs(c, LapEventKind.TcsActive, i => (t.Flags[i] & GtFlags.TC) != 0);
                Runs(c, LapEventKind.AsmActive, i => (t.Flags[i] & GtFlags.Asm) != 0);
            }
            if (t.AbsActive != null)
                Runs(c, LapEventKind.AbsActive, i => t.AbsActive[i] != 0);
        }

        /// <summary>
        /// Shared run finder: the run is kept by sample count rather than time, and its severity is
        /// its duration in seconds.
        /// </summary>
        static void Runs(Ctx c, LapEventKind kind, Func<int, bool> on)
        {
            int runStart = -1;
            for (int i = 0; i <= c.T.Count; i++)
            {
                if (i < c.T.Count && on(i))
                {
                    if (runStart < 0) runStart = i;
                }
                else if (runStart >= 0)
                {
                    // i - runStart is the run's sample count; e.g. samples 5 and 6 close at i = 7
                    // with 7 - 5 = 2, which is kept, while a single-sample run is dropped.
                    if (i - runStart >= 2)
                        c.Add(kind, runStart, i - 1, WheelMask.None, c.Duration(runStart, i - 1));
                    runStart = -1;
                }
            }
        }

        // ---------- countersteer ----------

        static void Countersteer(Ctx c)
        {
            var t = c.T;
            if (t.YawRateRadS == null || t.SpeedMs == null) return;
            // The road-wheel angle is used when present; the steering-wheel angle is used only
            // when the road-wheel column is absent.
            bool road = t.RoadWheelSteerRad != null;
            bool wheel = !road && t.SteeringWheelRad != null;
            if (!road && !wheel) return;
            int runStart = -1;
            for (int i = 0; i <= t.Count; i++)
            {
                bool counter = false;
                // Only samples above 15 m/s with a yaw rate beyond 0.1 rad/s are tested; a NaN yaw
                // fails the comparison and is skipped.
                if (i < t.Count && t.SpeedMs[i] > 15f && Math.Abs(t.YawRateRadS[i]) > 0.1)
                {
                    double steer = road ? t.RoadWheelSteerRad[i] : t.SteeringWheelRad[i];
                    // The minimum steer angle is 1 degree for the road-wheel column and 10 degrees
                    // for the steering-wheel column.
                    double floor = road ? 1.0 * Deg : 10.0 * Deg;
                    // Countersteer means steering sign opposite to yaw sign; e.g. yaw +0.3 rad/s
                    // and steer -0.05 rad (about 2.9°) clear the 1° floor and count.
                    counter = !double.IsNaN(steer) && Math.Abs(steer) > floor &&
                        Math.Sign(steer) != Math.Sign(t.YawRateRadS[i]);
                }
                if (counter)
                {
                    if (runStart < 0) runStart = i;
                }
                else if (runStart >= 0)
                {
                    if (i - runStart >= 2)
                        c.Add(LapEventKind.Countersteer, runStart, i - 1, WheelMask.None, c.Duration(runStart, i - 1));
                    runStart = -1;
                }
            }
        }

        // ---------- surfaces ----------

        static void Surfaces(Ctx c)
        {
            var t = c.T;
            if (t.Surfaces == null) return;
            int runStart = -1;
            int kerbStart = -1;
            WheelMask runWheels = WheelMask.None;
            WheelMask kerbWheels = WheelMask.None;
            for (int i = 0; i <= t.Count; i++)
            {
                int loose = 0;
                WheelMask looseWheels = WheelMask.None;
                WheelMask kerbs = WheelMask.None;
                if (i < t.Count)
                {
                    for (int w = 0; w < 4; w++)
                    {
                        // SurfaceOf reads wheel w's surface out of the packed per-sample word.
                        var surface = LapTrace.SurfaceOf(t.Surfaces[i], w);
                        if (surface == SurfaceType.Dirt || surface == SurfaceType.Grass ||
                            surface == SurfaceType.Sand || surface == SurfaceType.Snow)
                        { loose++; looseWheels |= (WheelMask)(1 << w); }
                        if (surface == SurfaceType.Kerb) kerbs |= (WheelMask)(1 << w);
                    }
                }
                // Off-track needs at least three wheels on dirt, grass, sand or snow, and
                // runWheels gathers every wheel that was loose at any point in the run.
                if (loose >= 3)
                {
                    if (runStart < 0) { runStart = i; runWheels = WheelMask.None; }
                    runWheels |= looseWheels;
                }
                else if (runStart >= 0)
                {
                    // An off-track run needs at least six samples, while a kerb run below needs at
                    // least two.
                    if (i - runStart >= 6)
                        c.Add(LapEventKind.OffTrack, runStart, i - 1, runWheels, c.Duration(runStart, i - 1));
                    runStart = -1;
                }
                // Kerb runs are tracked separately from off-track runs and may overlap them.
                if (kerbs != WheelMask.None)
                {
                    if (kerbStart < 0) { kerbStart = i; kerbWheels = WheelMask.None; }
                    kerbWheels |= kerbs;
                }
                else if (kerbStart >= 0)
                {
                    if (i - kerbStart >= 2)
                        c.Add(LapEventKind.KerbStrike, kerbStart, i - 1, kerbWheels, c.Duration(kerbStart, i - 1));
                    kerbStart = -1;
                }
            }
        }

        // ---------- limiter ----------

        static void RevLimiter(Ctx c)
        {
            var t = c.T;
            if (t.Rpm == null || t.ThrottlePct == null) return;
            // Collects the non-NaN revs seen at full throttle (98% or more) in the first n slots
            // of at.
            var at = new double[t.Count];
            int n = 0;
            for (int i = 0; i < t.Count; i++)
                if (t.ThrottlePct[i] >= 98f && !float.IsNaN(t.Rpm[i])) at[n++] = t.Rpm[i];
            double limiter;
            // With at least 30 such samples, the limiter is estimated as their 99.5% quantile;
            // with fewer there is no estimate.
            if (n >= 30)
            {
                limiter = Signal.Quantile(at, n, 0.995);
            }
            else limiter = double.NaN;
            // A positive MaxAlertRpm replaces the estimate when there is none or when it is
            // higher, so the larger of the two wins.
            if (t.MaxAlertRpm > 0 && (double.IsNaN(limiter) || t.MaxAlertRpm > limiter))
                limiter = t.MaxAlertRpm;
            // The negated test also returns when limiter is NaN.
            if (!(limiter > 0)) return;
            // E.g. a fraction of 0.97 with an 8000 rpm limiter sets the floor at 7760 rpm.
            double floor = c.S.LimiterRpmFraction * limiter;
            int runStart = -1;
            double runRpm = 0;
            for (int i = 0; i <= t.Count; i++)
            {
                // A NaN rpm fails the comparison and ends the run.
                bool hit = i < t.Count && t.ThrottlePct[i] >= 98f && t.Rpm[i] >= floor;
                if (hit)
                {
                    if (runStart < 0) { runStart = i; runRpm = 0; }
                    // Severity is the peak rpm reached in the run.
                    runRpm = Math.Max(runRpm, t.Rpm[i]);
                }
                else if (runStart >= 0)
                {
                    if (c.Duration(runStart, i - 1) >= c.S.LimiterMinSeconds)
                        c.Add(LapEventKind.RevLimiter, runStart, i - 1, WheelMask.None, runRpm);
                    runStart = -1;
                }
            }
        }

        /// <summary>
        /// Each gear change gives a one-sample event on the first sample in the new gear, with the
        /// new gear as severity.
        /// </summary>
        static void Shifts(Ctx c)
        {
            var gear = c.T.Gear;
            if (gear == null) return;
            for (int i = 1; i < c.T.Count; i++)
            {
                sbyte previous = gear[i - 1], current = gear[i];
                // Both gears must be 1 or higher, so 3→4 is an upshift while 2→0→1 gives no event
                // at all.
                if (current >= 1 && previous >= 1 && previous != current)
                    c.Add(current > previous ? LapEventKind.Upshift : LapEventKind.Downshift, i, i, WheelMask.None, current);
            }
        }

        /// <summary>
        /// Per-call state shared by every detector: the inputs, the output list and the sample
        /// period.
        /// </summary>
        sealed class Ctx
        {
            public readonly LapTrace T;
            public readonly AlignedLap A;
            public readonly CarKinematicsProfile Car;
            public readonly CoachSettings S;
            public readonly List<LapEvent> Out;
            public readonly double Dt;

            public Ctx(LapTrace t, AlignedLap a, CarKinematicsProfile car, CoachSettings s, List<LapEvent> output)
            {
                T = t; A = a; Car = car; S = s; Out = output;
                // Uses the same 60 Hz fallback as LapEvent.DurationS when SampleHz is not
                // positive.
                Dt = t.SampleHz > 0 ? 1.0 / t.SampleHz : 1.0 / 60.0;
            }

            /// <summary>
            /// Returns NaN without an alignment or for an index outside its RefS array.
            /// </summary>
            public double RefS(int i) => A != null && i >= 0 && i < A.RefS.Length ? A.RefS[i] : double.NaN;

            /// <summary>
            /// Duration includes both end samples; without a time column it is the sample count
            /// times Dt, e.g. 3 samples at 60 Hz give 0.05 s.
            /// </summary>
            public double Duration(int a, int b)
            {
                if (T.TimeS == null) return (b - a + 1) * Dt;
                return T.TimeS[b] - T.TimeS[a] + Dt;
            }

            public void Add(LapEventKind kind, int a, int b, WheelMask wheels, double severity)
            {
                Out.Add(new LapEvent(kind, a, b, RefS(a), RefS(b), wheels, severity));
            }
        }
    }
}
