/*
 * Computes a per-sample steering-balance excess for a lap and turns sustained excursions into
 * setup symptoms. Analyze fits understeer angle against |lateral acceleration| through the origin
 * over the linear range, falls back to a passed setpoint, and fills BalanceLap.ExcessRad. Detect
 * then scans each corner's entry, mid and exit windows for the longest owned run beyond the
 * thresholds. It drops runs that overlap lockups, kerb strikes or leaving the track, and adds an
 * observation for each surviving run. MidBalanceDeg reduces the mid window to a median. Both
 * return nothing until Analyze has marked the lap Available.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>
    /// The steering-balance detectors: the lap's understeer angle (SteeringBalance) against its
    /// linear setpoint KLin·|ay|, fitted over the linear cornering range under the grip envelope.
    /// Excess above the setpoint is understeer, below it oversteer; a run beyond the settings'
    /// excess threshold through a corner phase is a symptom.
    /// </summary>
    internal static class BalanceDetector
    {
        // The linear range: cornering above this lateral acceleration and under this fraction
        // of the envelope's limit at the sample's speed.
        internal const double MinLatAccMs2 = 2.0;
        internal const double LinearEnvelopeFraction = 0.5;
        /// <summary>
        /// With fewer usable samples than this, the lap's own fit is skipped and the passed
        /// setpoint is used.
        /// </summary>
        internal const int MinLinearSamples = 50;

        // An excursion counts once it lasts this long.
        internal const double MinRunSeconds = 0.25;
        /// <summary>
        /// MidBalanceDeg returns NaN when fewer owned, non-NaN mid samples than this remain.
        /// </summary>
        internal const int MinMidSamples = 5;

        private const double RadToDeg = 180.0 / Math.PI;

        /// <summary>
        /// Any and any other phase fall to "corner".
        /// </summary>
        public static string PhaseName(SetupPhase phase)
        {
            switch (phase)
            {
                case SetupPhase.Entry: return "entry";
                case SetupPhase.Mid: return "mid-corner";
                case SetupPhase.Exit: return "exit";
                case SetupPhase.Braking: return "braking";
                case SetupPhase.Straight: return "straight";
                default: return "corner";
            }
        }

        /// <summary>Balance excess per sample. The setpoint comes from this lap's linear range,
        /// else <paramref name="kLin"/>, the last setpoint of the car and track.</summary>
        public static BalanceLap Analyze(LapTrace trace, SteeringBalance steering, GripEnvelope envelope, double kLin)
        {
            // Tier and ThresholdScale are set before any early return, so an unavailable lap still
            // carries them.
            var lap = new BalanceLap { Tier = steering.Tier, ThresholdScale = steering.ThresholdScale };
            if (!steering.Available)
            {
                lap.Note = steering.Note;
                return lap;
            }
            // Both channels are indexed per sample below, so either one missing leaves the lap
            // unavailable.
            if (trace.LatAccMs2 == null || trace.SpeedMs == null)
            {
                lap.Note = "no lateral acceleration";
                return lap;
            }
            float[] u = steering.UndersteerRad;
            var xs = new List<double>();
            var ys = new List<double>();
            // Without a valid envelope no sample qualifies as linear, so the setpoint can only
            // come from kLin.
            if (envelope != null && envelope.IsValid)
            {
                for (int i = 0; i < trace.Count; i++)
                {
                    double ay = Math.Abs(trace.LatAccMs2[i]);
                    double v = trace.SpeedMs[i];
                    if (float.IsNaN(u[i]) || double.IsNaN(ay) || double.IsNaN(v)) continue;
                    // Example: with a limit of 12 m/s² at the sample's speed, only |ay| from 2 to
                    // 6 m/s² enters the fit.
                    if (ay < MinLatAccMs2 || ay > LinearEnvelopeFraction * envelope.LimitAt(v)) continue;
                    xs.Add(ay);
                    ys.Add(u[i]);
                }
            }
            double k = kLin;
            if (xs.Count >= MinLinearSamples)
            {
                var fit = Signal.FitThroughOrigin(xs.ToArray(), ys.ToArray(), xs.Count);
                // An invalid fit keeps kLin silently, without the earlier-lap note.
                if (fit.Valid) k = fit.Slope;
            }
            else if (!double.IsNaN(kLin))
            {
                lap.Note = "linear balance from an earlier lap";
            }
            // NaN here means neither this lap nor the caller gave a setpoint; ExcessRad stays null
            // and Available false.
            if (double.IsNaN(k))
            {
                lap.Note = "not enough linear cornering to set the balance yet";
                return lap;
            }
            lap.KLin = k;
            lap.ExcessRad = new float[trace.Count];
            for (int i = 0; i < trace.Count; i++)
            {
                // With k = 0.01 rad per m/s² and |ay| = 5, the setpoint is 0.05 rad; u = 0.07
                // gives +0.02 (understeer). NaN in either channel yields NaN, which the scans
                // below skip.
                lap.ExcessRad[i] = (float)(u[i] - k * Math.Abs(trace.LatAccMs2[i]));
            }
            lap.Available = true;
            return lap;
        }

        /// <summary>Entry/mid/exit understeer and entry/mid oversteer of one corner.</summary>
        public static void Detect(BalanceLap balance, LapTrace trace, CornerPhases corner, LapEvent[] events,
            CoachSettings settings, DrivenAxle axle, SymptomSet output)
        {
            if (!balance.Available || balance.ExcessRad == null || corner.Excluded) return;
            // Settings' degrees become radians multiplied by ThresholdScale: 1.5 deg is 0.0262
            // rad, and with scale 2 it is 0.0524.
            double under = settings.UndersteerExcessDeg / RadToDeg * balance.ThresholdScale;
            double over = settings.OversteerExcessDeg / RadToDeg * balance.ThresholdScale;
            foreach (SetupPhase phase in new[] { SetupPhase.Entry, SetupPhase.Mid, SetupPhase.Exit })
            {
                // Sign +1 looks for understeer and -1 for oversteer; negating the excess lets one
                // run scanner serve both.
                for (int sign = 1; sign >= -1; sign -= 2)
                {
                    if (sign < 0 && phase == SetupPhase.Exit) continue; // exit oversteer is power oversteer
                    int start, end;
                    double peak;
                    double seconds = LongestRun(balance, trace, corner, phase, sign, sign > 0 ? under : over,
                        out start, out end, out peak);
                    // No run at all returns 0 seconds and ends of -1, which this threshold also
                    // rejects.
                    if (seconds < MinRunSeconds || Disturbed(events, start, end)) continue;
                    bool spin = false;
                    SetupSymptom symptom;
                    if (sign < 0) symptom = phase == SetupPhase.Entry ? SetupSymptom.EntryOversteer : SetupSymptom.MidOversteer;
                    else if (phase == SetupPhase.Entry) symptom = SetupSymptom.EntryUndersteer;
                    else if (phase == SetupPhase.Mid) symptom = SetupSymptom.MidUndersteer;
                    else
                    {
                        // Exit understeer splits on whether the inside driven wheel spun during
                        // the run.
                        spin = InsideSpin(trace, corner, axle, settings, events, start, end);
                        symptom = spin ? SetupSymptom.ExitUndersteerInsideSpin : SetupSymptom.ExitUndersteerPush;
                    }
                    // Dividing by ThresholdScale undoes the scaling, so the reported degrees are
                    // on the settings' scale.
                    double deg = peak * RadToDeg / balance.ThresholdScale;
                    // Each phase and direction adds at most one observation per corner, capped by
                    // the tier for that symptom.
                    output.Add(new SymptomObservation(symptom, corner.Corner.Id, phase, corner.Band, 1, 1,
                        deg, double.NaN, SymptomKinds.TierCap(balance.Tier, symptom),
                        string.Format(CultureInfo.InvariantCulture,
                            "{0} {1}: {2} {3:0.0} deg beyond the car's linear balance for {4:0.00} s{5}",
                            SymptomKinds.CornerLabel(corner.Corner.Id), PhaseName(phase),
                            sign > 0 ? "understeer" : "oversteer", deg, seconds,
                            spin ? ", inside wheel spinning" : ""),
                        balance.Tier));
                }
            }
        }

        /// <summary>Median balance excess over the corner's owned mid window, in degrees of
        /// road-wheel angle (positive understeer); NaN with too few samples.</summary>
        public static double MidBalanceDeg(BalanceLap balance, LapTrace trace, CornerPhases corner)
        {
            if (!balance.Available || balance.ExcessRad == null) return double.NaN;
            var values = new List<double>();
            // The window end is clamped to the trace length, and samples a neighbouring corner
            // owns are left out.
            int hi = Math.Min(corner.Mid.End, trace.Count);
            for (int i = corner.Mid.Start; i < hi; i++)
            {
                if (corner.Owns(SetupPhase.Mid, trace, i) && !float.IsNaN(balance.ExcessRad[i]))
                    values.Add(balance.ExcessRad[i] * RadToDeg / balance.ThresholdScale);
            }
            if (values.Count < MinMidSamples) return double.NaN;
            var v = values.ToArray();
            // A median keeps short spikes in the window from moving the result.
            return Signal.Median(v, v.Length);
        }

        // Longest owned run with sign·excess above the threshold: its seconds, ends and peak.
        private static double LongestRun(BalanceLap balance, LapTrace t, CornerPhases corner, SetupPhase phase,
            int sign, double threshold, out int bestStart, out int bestEnd, out double peak)
        {
            // Adding one sample period to each span makes a single-sample run last dt; 60 Hz is
            // assumed when the rate is unknown. At 60 Hz a run from 10.00 to 10.20 s lasts 0.217
            // s, under MinRunSeconds.
            double dt = t.SampleHz > 0 ? 1.0 / t.SampleHz : 1.0 / 60.0;
            double best = 0, runPeak = 0;
            int start = -1;
            bestStart = bestEnd = -1;
            peak = 0;
            PhaseWindow w = corner.Window(phase);
            for (int i = w.Start; i < Math.Min(w.End, t.Count); i++)
            {
                double e = sign * balance.ExcessRad[i];
                // A sample that is not owned, is NaN or only equals the threshold ends the current
                // run.
                if (!corner.Owns(phase, t, i) || double.IsNaN(e) || e <= threshold)
                {
                    start = -1;
                    continue;
                }
                if (start < 0)
                {
                    start = i;
                    // The peak belongs to one run; only the longest run's peak is reported, and on
                    // equal lengths the earlier run is kept.
                    runPeak = 0;
                }
                runPeak = Math.Max(runPeak, e);
                double seconds = t.TimeS[i] - t.TimeS[start] + dt;
                if (seconds > best)
                {
                    best = seconds;
                    bestStart = start;
                    bestEnd = i;
                    peak = runPeak;
                }
            }
            return best;
        }

        // A locked wheel, a kerb or leaving the track moves the car for reasons other than balance.
        private static bool Disturbed(LapEvent[] events, int start, int end)
        {
            // An event touching any sample from start to end inclusive disturbs the run.
            return CornerPhaseWindows.Overlaps(events, LapEventKind.Lockup, start, end)
                || CornerPhaseWindows.Overlaps(events, LapEventKind.KerbStrike, start, end)
                || CornerPhaseWindows.Overlaps(events, LapEventKind.OffTrack, start, end);
        }

        // The inside driven wheel spinning through the run; without slip channels a wheelspin event.
        private static bool InsideSpin(LapTrace t, CornerPhases corner, DrivenAxle axle, CoachSettings settings,
            LapEvent[] events, int start, int end)
        {
            // The inside wheels of a left turn are on the left side.
            bool left = corner.Corner.Direction == CornerDirection.Left;
            float[] front = left ? t.SlipFL : t.SlipFR;
            float[] rear = left ? t.SlipRL : t.SlipRR;
            // Only the driven axle's inside wheel is checked; any other axle value keeps both.
            if (axle == DrivenAxle.Front) rear = null;
            if (axle == DrivenAxle.Rear) front = null;
            // With no slip channel for the checked wheels, a wheelspin event overlapping the run
            // decides instead.
            if (front == null && rear == null) return CornerPhaseWindows.Overlaps(events, LapEventKind.Wheelspin, start, end);
            for (int i = start; i <= end; i++)
            {
                // One sample above WheelspinSlip on a checked wheel is enough.
                if ((front != null && front[i] > settings.WheelspinSlip) || (rear != null && rear[i] > settings.WheelspinSlip))
                    return true;
            }
            return false;
        }
    }
}
