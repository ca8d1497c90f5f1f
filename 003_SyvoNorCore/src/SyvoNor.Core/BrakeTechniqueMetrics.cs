/*
 * Measures how one brake zone was driven on an aligned lap trace. Measure copies the zone's onset,
 * release, trail and minimum speed. It then widens the zone window back to the foot of the
 * pressure ramp and forward to the first released sample. Over that window it computes peak, 10–90
 * % rise time, plateau, release length and linearity, reapplications, brake–steer overlap, lockup
 * counts and ABS share. Valid is set only when the window is finite and its peak reaches
 * BrakeOnsetPct; otherwise later values keep their NaN and -1 defaults.
 */
using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// Diagnostics for the speed-control task after brake onset. These values are observation metrics,
    /// not coaching thresholds.
    /// </summary>
    public sealed class BrakeTechniqueMetrics
    {
        /// <summary>
        /// Longest span, in trace time before the zone's onset sample, searched for the start of
        /// the ramp.
        /// </summary>
        private const double RampWalkBackSeconds = 2.0;
        /// <summary>
        /// Longest span after the zone's release sample searched for the pedal to reach the
        /// released level.
        /// </summary>
        private const double ReleaseWalkForwardSeconds = 4.0;
        /// <summary>
        /// Rise in brake points above a running minimum that counts as a reapplication, and the
        /// drop from a peak that re-arms counting.
        /// </summary>
        private const double ReapplicationRisePct = 10.0;
        /// <summary>
        /// Steering overlaps when above this share of the largest absolute steer in the corner.
        /// </summary>
        private const double SteerOverlapFraction = 0.20;
        /// <summary>
        /// Fixed lateral acceleration threshold used when no steering channel exists.
        /// </summary>
        private const double OverlapLatAccMs2 = 4.0;
        private const double AbsDifferencePct = 5.0;
        private static readonly bool UseBrakeOutputForAbs;

        public int CornerId = -1;
        public double BrakeOnS = double.NaN;
        public double BrakeOffS = double.NaN;
        public double TrailM = double.NaN;
        public double MinSpeedMs = double.NaN;
        public double BrakeOffToApexM = double.NaN;
        public int StartIndex = -1;
        public int EndIndex = -1;
        public double PeakPct = double.NaN;
        public double TimeToPeakS = double.NaN;
        public double ApplicationRatePctS = double.NaN;
        public double PlateauS = double.NaN;
        public double ReleaseS = double.NaN;
        public double ReleaseM = double.NaN;
        public double ReleaseSmoothness = double.NaN;
        public double BrakeSteerOverlapPct = double.NaN;
        public double AbsActivePct = double.NaN;
        public bool Valid;
        public int Reapplications;
        public bool OverlapFromLatAcc;
        public bool LockupsAvailable;
        public int LockupsFront;
        public int LockupsRear;

        public BrakeTechniqueMetrics()
        {
        }

        /// <summary>
        /// Follows the trace forward from the configured onset until the pedal is genuinely released.
        /// </summary>
        public static BrakeTechniqueMetrics Measure(
            AlignedLap aligned, Corner corner, CornerMetrics zone, LapEvent[] events,
            bool derivativesAllowed, CoachSettings settings, double nextBrakeOnS = double.NaN)
        {
            var m = new BrakeTechniqueMetrics();
            // The corner id is taken from the corner when given, else from the zone, and is set
            // even when nothing else can be measured.
            if (corner != null)
                m.CornerId = corner.Id;
            else if (zone != null)
                m.CornerId = zone.CornerId;
            if (zone == null || settings == null) return m;

            m.BrakeOnS = zone.BrakeOnS;
            m.BrakeOffS = zone.BrakeOffS;
            m.TrailM = zone.TrailM;
            m.MinSpeedMs = zone.MinSpeedMs;
            if (corner != null && !double.IsNaN(zone.BrakeOffS))
                m.BrakeOffToApexM = zone.BrakeOffS - corner.ApexS;

            if (aligned == null || aligned.Trace == null || aligned.RefS == null) return m;
            if (double.IsNaN(zone.BrakeOnS) || double.IsNaN(zone.BrakeOffS) ||
                zone.BrakeOffS < zone.BrakeOnS)
                return m;

            LapTrace t = aligned.Trace;
            float[] brake = t.BrakePct;
            float[] time = t.TimeS;
            float[] refS = aligned.RefS;
            int n = t.Count;
            // Needs brake and time channels, at least three samples and one reference position per
            // sample.
            if (brake == null || time == null || n < 3 || refS.Length != n) return m;

            int onIndex = Clamp(aligned.IndexAtRefS(zone.BrakeOnS), 0, n - 1);
            // Clamped to at least the onset index so the window is never reversed.
            int offIndex = Clamp(aligned.IndexAtRefS(zone.BrakeOffS), onIndex, n - 1);
            int start = onIndex;
            // Steps back while each earlier sample is strictly lower, so start lands on the foot
            // of the rising ramp, at most 2 s before the onset sample.
            for (; start > 0 && brake[start - 1] < brake[start] &&
                   time[onIndex] - time[start - 1] <= RampWalkBackSeconds; start--) { }

            int end = n - 1;
            // With a following zone the forward search stops at the lowest brake reading between
            // this release and the next onset, the first one on ties, so it cannot run into the
            // next application.
            if (!double.IsNaN(nextBrakeOnS) && nextBrakeOnS > zone.BrakeOffS)
            {
                int nextIdx = Clamp(aligned.IndexAtRefS(nextBrakeOnS), offIndex, n - 1);
                end = offIndex;
                for (int i = offIndex + 1; i < nextIdx; i++)
                    if (brake[i] < brake[end]) end = i;
            }

            double released = settings.BrakeReleasedPct;
            int hardEnd = offIndex;
            // Stops at the first sample below the released level, at the 4 s limit or at end,
            // whichever comes first, so that first released sample is included.
            for (; hardEnd < end && brake[hardEnd] >= released &&
                   time[hardEnd] - time[offIndex] <= ReleaseWalkForwardSeconds; hardEnd++) { }
            for (int i = start; i <= hardEnd; i++)
            {
                // One non-finite sample in the window leaves the result invalid.
                if (!IsFinite(brake[i]) || !IsFinite(time[i]) || !IsFinite(refS[i])) return m;
            }

            int peakIndex = start;
            double peak = brake[start];
            for (int i = start + 1; i <= hardEnd; i++)
            {
                if (brake[i] > peak) { peak = brake[i]; peakIndex = i; }
            }
            // A window whose peak never reaches the onset level is not treated as braking.
            if (peak < settings.BrakeOnsetPct) return m;

            m.Valid = true;
            m.StartIndex = start;
            m.EndIndex = hardEnd;
            m.PeakPct = peak;

            double p10 = 0.10 * peak, p90 = 0.90 * peak;
            if (derivativesAllowed)
            {
                int prefixStart = start;
                // Extends further back than start, allowing flat steps, until pressure is at or
                // below 10 % of peak, so the 10 % crossing can be found even when the ramp had a
                // pause.
                for (; prefixStart > 0 && brake[prefixStart] > p10 &&
                       IsFinite(brake[prefixStart - 1]) && IsFinite(time[prefixStart - 1]) &&
                       brake[prefixStart - 1] <= brake[prefixStart] &&
                       time[onIndex] - time[prefixStart - 1] <= RampWalkBackSeconds; prefixStart--) { }

                // Without a sample at or below 10 % of peak the rise time stays unmeasured.
                double t10 = brake[prefixStart] <= p10
                    ? CrossingTime(brake, time, prefixStart, peakIndex, p10)
                    : double.NaN;
                double t90 = CrossingTime(brake, time, start, peakIndex, p90);
                if (!double.IsNaN(t10) && !double.IsNaN(t90) && t90 >= t10)
                {
                    // Rise time spans 10 % to 90 % of peak, so the rate uses 80 % of peak: peak 80
                    // with a 0.4 s rise gives 64 / 0.4 = 160 %/s.
                    m.TimeToPeakS = t90 - t10;
                    if (m.TimeToPeakS > 0.0) m.ApplicationRatePctS = 0.80 * peak / m.TimeToPeakS;
                }
            }

            double plateau = 0.0;
            // Each interval whose starting sample is at or above 90 % of peak adds its duration.
            for (int i = start; i < hardEnd; i++)
                if (brake[i] >= p90) plateau += time[i + 1] - time[i];
            m.PlateauS = plateau;

            int releaseStart = peakIndex;
            // The release begins at the last sample at or above 90 % of peak, searched back from
            // hardEnd.
            for (int i = hardEnd; i >= peakIndex; i--)
            {
                if (brake[i] >= p90) { releaseStart = i; break; }
            }
            m.ReleaseS = time[hardEnd] - time[releaseStart];
            m.ReleaseM = refS[hardEnd] - refS[releaseStart];
            int span = hardEnd - releaseStart + 1;
            // Smoothness is the R² of a straight line fitted to brake against distance over the
            // release, clamped to 0..1; fewer than three samples leave it NaN.
            if (span >= 3)
            {
                var x = new double[span];
                var y = new double[span];
                for (int i = 0; i < span; i++)
                {
                    x[i] = refS[releaseStart + i];
                    y[i] = brake[releaseStart + i];
                }
                LineFit fit = Signal.FitLine(x, y, span);
                if (fit.Valid && !double.IsNaN(fit.R2))
                    m.ReleaseSmoothness = Math.Max(0.0, Math.Min(1.0, fit.R2));
            }

            int settleStart = peakIndex;
            // Counting starts at the first sample after the peak below 90 % of peak.
            for (; settleStart < hardEnd && brake[settleStart] >= p90; settleStart++) { }
            double min = brake[settleStart], max = brake[settleStart];
            bool climbing = false;
            for (int i = settleStart + 1; i <= hardEnd; i++)
            {
                double v = brake[i];
                // Example: 60, 40, then 52 rises 12 points over the minimum 40 and counts one
                // reapplication; counting re-arms only after pressure falls 10 points below the
                // new maximum.
                if (!climbing)
                {
                    if (v < min) min = v;
                    else if (v - min >= ReapplicationRisePct)
                    {
                        m.Reapplications++;
                        climbing = true;
                        max = v;
                    }
                }
                else if (v > max)
                {
                    max = v;
                }
                else if (max - v >= ReapplicationRisePct)
                {
                    // After a reapplication the rise can be measured from the new local minimum.
                    climbing = false;
                    min = v;
                }
            }

            MeasureOverlap(m, aligned, corner, start, hardEnd, released);

            // Availability depends only on the channels present, not on whether any lockup
            // occurred.
            m.LockupsAvailable = LockupsCanBeDetected(t);
            if (events != null)
            {
                foreach (LapEvent e in events)
                {
                    if (e == null || e.Kind != LapEventKind.Lockup) continue;
                    // An event counts if it overlaps the window at all, and one that involves both
                    // axles counts once on each.
                    if (e.EndIndex < start || e.StartIndex > hardEnd) continue;
                    if ((e.Wheels & WheelMask.Front) != 0) m.LockupsFront++;
                    if ((e.Wheels & WheelMask.Rear) != 0) m.LockupsRear++;
                }
            }

            if (t.AbsActive != null)
            {
                int active = 0;
                for (int i = start; i <= hardEnd; i++)
                    if (t.AbsActive[i] != 0) active++;
                // Share of window samples flagged by the ABS channel.
                m.AbsActivePct = 100.0 * active / (hardEnd - start + 1);
            }
            else if (UseBrakeOutputForAbs && t.BrakeOutputPct != null)
            {
                int active = 0;
                for (int i = start; i <= hardEnd; i++)
                    if (brake[i] - t.BrakeOutputPct[i] > AbsDifferencePct) active++;
                m.AbsActivePct = 100.0 * active / (hardEnd - start + 1);
            }
            return m;
        }

        /// <summary>
        /// Reports the share of braking distance spent steering, judged against a corner-relative
        /// steer threshold or, without steering, a fixed lateral acceleration threshold.
        /// </summary>
        private static void MeasureOverlap(
            BrakeTechniqueMetrics m, AlignedLap aligned, Corner corner, int start, int end,
            double released)
        {
            LapTrace t = aligned.Trace;
            float[] brake = t.BrakePct;
            float[] refS = aligned.RefS;
            // Road-wheel steer is preferred over steering-wheel angle.
            float[] steer = t.RoadWheelSteerRad ?? t.SteeringWheelRad;
            float[] lat = t.LatAccMs2;
            if (steer == null && lat == null) return;

            double threshold;
            float[] signal;
            if (steer != null)
            {
                int n = t.Count;
                // The threshold scale runs to the corner exit and never covers less than the
                // window, so steering after release also sets it.
                int cornerEnd = corner != null
                    ? Clamp(aligned.IndexAtRefS(corner.ExitS), end, n - 1)
                    : end;
                double local = 0.0;
                for (int i = start; i <= cornerEnd; i++)
                {
                    double v = Math.Abs(steer[i]);
                    if (v > local) local = v;
                }
                // No steering in that span means zero overlap rather than NaN.
                if (local <= 0.0) { m.BrakeSteerOverlapPct = 0.0; return; }
                threshold = SteerOverlapFraction * local;
                signal = steer;
            }
            else
            {
                threshold = OverlapLatAccMs2;
                signal = lat;
                m.OverlapFromLatAcc = true;
            }

            double braking = 0.0, overlap = 0.0;
            // Distance-weighted: each interval adds its forward reference distance only while the
            // pedal is at or above the released level, and zero or backward steps are skipped;
            // with no braking distance the value stays NaN.
            for (int i = start; i < end; i++)
            {
                if (brake[i] < released) continue;
                double ds = refS[i + 1] - refS[i];
                if (ds <= 0.0) continue;
                braking += ds;
                if (Math.Abs(signal[i]) > threshold) overlap += ds;
            }
            if (braking > 0.0) m.BrakeSteerOverlapPct = 100.0 * overlap / braking;
        }

        /// <summary>
        /// Time at which brake first reaches level between from and to, interpolated between the
        /// bracketing samples: 30 at 1.00 s and 70 at 1.10 s give 1.05 s for level 50. The first
        /// sample or a non-rising step returns that sample's time, and NaN means never reached.
        /// </summary>
        private static double CrossingTime(float[] brake, float[] time, int from, int to, double level)
        {
            for (int i = from; i <= to; i++)
            {
                if (brake[i] < level) continue;
                if (i == from) return time[i];
                double a = brake[i - 1], b = brake[i];
                if (b <= a) return time[i];
                return time[i - 1] + (level - a) / (b - a) * (time[i] - time[i - 1]);
            }
            return double.NaN;
        }

        /// <summary>
        /// Detection needs brake, speed and slip for all four wheels.
        /// </summary>
        internal static bool LockupsCanBeDetected(LapTrace trace)
        {
            return trace != null && trace.BrakePct != null && trace.SpeedMs != null &&
                   trace.SlipFL != null && trace.SlipFR != null &&
                   trace.SlipRL != null && trace.SlipRR != null;
        }

        private static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
