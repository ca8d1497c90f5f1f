/*
 * Learns per-car kinematics constants from one recorded lap at a time and keeps them in a profile
 * that can be saved to and restored from a key-value file under "kin." keys. Learn gates the lap
 * on size and speed data, then runs four learners in a fixed order: wheel radius scales, driven
 * axle, wheelbase, then steering. Each learner blends its new median or fit into the profile with
 * a weight that shrinks as LapsLearned grows. An acceleration consistency check then runs and its
 * verdict is kept in LastAccelCheck. LapsLearned goes up only when at least one learner changed
 * the profile.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// Per-car kinematics profile: what the game's numbers mean for THIS car.
    /// Defaults are neutral (1.0 / NaN); the calibrator learns from each clean
    /// lap and the coach's feed-forward uses whatever has been learned.
    /// </summary>
    public sealed class CarKinematicsProfile
    {
        /// <summary>Steering wheel (rad) per road-wheel (rad); NaN until learnt.</summary>
        public double SteeringRatio { get; set; } = double.NaN;
        /// <summary>% spread of the per-band ratio or gain; NaN until learnt.</summary>
        public double SteeringRatioSpreadPct { get; set; } = double.NaN;
        /// <summary>
        /// Yaw-rate-over-speed per steering-wheel radian for the low (below 100 km/h), mid and high
        /// (above 160 km/h) bands; only the yaw-gain path sets them, and each stays NaN until its
        /// band yields a good fit.
        /// </summary>
        public double SteeringGainKLow { get; set; } = double.NaN;
        public double SteeringGainKMid { get; set; } = double.NaN;
        public double SteeringGainKHigh { get; set; } = double.NaN;
        /// <summary>
        /// Set only from the lap wheelbase median handed to the internal Learn overload; NaN until
        /// such a median falls inside 1.5 to 4.5 m.
        /// </summary>
        public double WheelbaseM { get; set; } = double.NaN;
        /// <summary>
        /// No learner in this calibrator writes the track width, so it keeps 1.6 unless a saved
        /// profile supplies another value.
        /// </summary>
        public double TrackWidthM { get; set; } = 1.6;
        /// <summary>
        /// Starts at the enum's default value; LearnDrivenAxle runs only while this is Unknown, so
        /// once an axle is set it is not learnt again.
        /// </summary>
        public DrivenAxle DrivenAxle { get; set; }
        /// <summary>
        /// Multiplier on wheel omega times tyre radius so that it matches longitudinal speed; 1.0
        /// is neutral and learnt values stay inside 0.97 to 1.03.
        /// </summary>
        public double RadiusScaleFL { get; set; } = 1.0;
        public double RadiusScaleFR { get; set; } = 1.0;
        public double RadiusScaleRL { get; set; } = 1.0;
        public double RadiusScaleRR { get; set; } = 1.0;
        /// <summary>How many laps have informed this profile; drives the blend weight.</summary>
        public int LapsLearned { get; set; }

        /// <summary>
        /// Writes every property under its own "kin." key, with the axle stored as its enum name;
        /// ReadFrom reads the same keys, so a new property needs a key in both methods.
        /// </summary>
        public void WriteTo(KeyValueFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }
            file.Set("kin.steeringRatio", SteeringRatio);
            file.Set("kin.steeringRatioSpreadPct", SteeringRatioSpreadPct);
            file.Set("kin.steeringGainKLow", SteeringGainKLow);
            file.Set("kin.steeringGainKMid", SteeringGainKMid);
            file.Set("kin.steeringGainKHigh", SteeringGainKHigh);
            file.Set("kin.wheelbaseM", WheelbaseM);
            file.Set("kin.trackWidthM", TrackWidthM);
            file.Set("kin.drivenAxle", DrivenAxle.ToString());
            file.Set("kin.radiusScaleFL", RadiusScaleFL);
            file.Set("kin.radiusScaleFR", RadiusScaleFR);
            file.Set("kin.radiusScaleRL", RadiusScaleRL);
            file.Set("kin.radiusScaleRR", RadiusScaleRR);
            file.Set("kin.lapsLearned", LapsLearned);
        }

        /// <summary>
        /// A null file gives a default profile, and any missing key leaves that property at its
        /// default.
        /// </summary>
        public static CarKinematicsProfile ReadFrom(KeyValueFile file)
        {
            var p = new CarKinematicsProfile();
            if (file == null)
            {
                return p;
            }
            p.SteeringRatio = file.GetDouble("kin.steeringRatio", p.SteeringRatio);
            p.SteeringRatioSpreadPct = file.GetDouble("kin.steeringRatioSpreadPct", p.SteeringRatioSpreadPct);
            p.SteeringGainKLow = file.GetDouble("kin.steeringGainKLow", p.SteeringGainKLow);
            p.SteeringGainKMid = file.GetDouble("kin.steeringGainKMid", p.SteeringGainKMid);
            p.SteeringGainKHigh = file.GetDouble("kin.steeringGainKHigh", p.SteeringGainKHigh);
            p.WheelbaseM = file.GetDouble("kin.wheelbaseM", p.WheelbaseM);
            p.TrackWidthM = file.GetDouble("kin.trackWidthM", p.TrackWidthM);
            DrivenAxle axle;
            // The parse is case-sensitive, and IsDefined rejects numeric strings that parse to no
            // named member; on failure the axle keeps its default.
            if (Enum.TryParse(file.GetString("kin.drivenAxle", ""), false, out axle)
                && Enum.IsDefined(typeof(DrivenAxle), axle))
            {
                p.DrivenAxle = axle;
            }
            p.RadiusScaleFL = file.GetDouble("kin.radiusScaleFL", p.RadiusScaleFL);
            p.RadiusScaleFR = file.GetDouble("kin.radiusScaleFR", p.RadiusScaleFR);
            p.RadiusScaleRL = file.GetDouble("kin.radiusScaleRL", p.RadiusScaleRL);
            p.RadiusScaleRR = file.GetDouble("kin.radiusScaleRR", p.RadiusScaleRR);
            p.LapsLearned = file.GetInt("kin.lapsLearned", 0);
            return p;
        }

        /// <summary>
        /// All properties are value types, so the shallow member-wise copy can be changed without
        /// touching the source.
        /// </summary>
        public CarKinematicsProfile Clone()
        {
            return (CarKinematicsProfile)MemberwiseClone();
        }
    }

    /// <summary>
    /// Learns a car's kinematics constants from existing lap data.
    /// Never persists or sends anything — the caller writes the profile.
    /// </summary>
    public sealed class KinematicsCalibrator
    {
        // Reliability gate
        private const int MinSamples = 300;
        /// <summary>
        /// Per speed band: how many samples a band needs before its median or line fit is used.
        /// </summary>
        private const int MinBandSamples = 50;
        /// <summary>
        /// Each of the two acceleration fits needs this many samples, or the check reports NotRun.
        /// </summary>
        private const int MinAccelSamples = 150;
        /// <summary>
        /// Caps the blend divisor, so from the fifth learnt lap on each new lap moves a value by
        /// one fifth of its gap.
        /// </summary>
        private const int MaxBlendLaps = 5;

        // Speed-band edges: 100 and 160 km/h
        private const double LowBandMs = 100.0 / 3.6;
        /// <summary>
        /// The band edges are about 27.78 m/s and 44.44 m/s.
        /// </summary>
        private const double HighBandMs = 160.0 / 3.6;

        // One degree in radians
        private const double Deg = Math.PI / 180.0;

        // Sample filters
        private const int RadiusMinSamples = MinSamples; // same 300-sample gate as a learn
        /// <summary>
        /// A wheel whose median lands outside 0.97 to 1.03 is left unchanged for this lap.
        /// </summary>
        private const double RadiusBandLo = 0.97;        // reject implausible radius-scales
        private const double RadiusBandHi = 1.03;
        private const float RadiusStraightSpeedMs = 15f; // steady straight
        private const double RadiusStraightAccel = 0.5;  // m/s^2
        private const double RadiusStraightYaw = 0.03;   // rad/s
        private const float RadiusMaxThrottle = 60f;     // reject heavy throttle
        private const float DrivenAxleMinThrottlePct = 90f; // pure launch / on-power slope
        private const double DrivenAxleMinSpeedMs = 8.0;    // very low speed noise guard

        /// <summary>
        /// The settings are only checked for null; the calibrator stores nothing from them.
        /// </summary>
        public KinematicsCalibrator(CoachSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // No settings kept.
        }

        /// <summary>
        /// Reset to NotRun at the start of every internal Learn call, so a lap rejected by the
        /// early gate also reports NotRun.
        /// </summary>
        internal AccelCheck LastAccelCheck { get; private set; }

        /// <summary>
        /// Passes a NaN wheelbase median, so LearnWheelbase returns at once.
        /// </summary>
        public bool Learn(LapTrace lap, CarKinematicsProfile profile)
        {
            return Learn(lap, profile, double.NaN);
        }

        internal bool Learn(LapTrace lap, CarKinematicsProfile profile, double lapWheelbaseMedian)
        {
            bool changed = false;
            if (lap == null)
            {
                throw new ArgumentNullException("lap");
            }
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }
            // Cleared before the gate so that no verdict from an earlier lap survives.
            LastAccelCheck = AccelCheck.NotRun;
            // Fewer than 300 samples, or no speed channel, leaves the profile and LapsLearned
            // untouched.
            if (lap.Count < MinSamples || lap.SpeedMs == null)
            {
                return false;
            }
            // Weight toward the running profile as lap count grows, capped at five blended laps
            double w = 1.0 / Math.Min(Math.Max(0, profile.LapsLearned) + 1, MaxBlendLaps);
            // The radius scales are learnt first because LearnDrivenAxle multiplies wheel speeds
            // by them; the |= form still runs every learner after one reports a change.
            changed |= LearnRadiusScales(lap, profile, w);
            changed |= LearnDrivenAxle(lap, profile);
            changed |= LearnWheelbase(profile, lapWheelbaseMedian, w);
            changed |= LearnSteering(lap, profile, w);
            // The acceleration check runs whatever the learners did and does not affect the return
            // value.
            LastAccelCheck = CheckAccelerations(lap);
            if (changed)
            {
                // A lap that changes nothing does not count toward the blend weight.
                profile.LapsLearned++;
            }
            return changed;
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>Longitudinal velocity, falling back to speed when it is absent.</summary>
        private static float[] Longitudinal(LapTrace lap)
        {
            return lap.VelLongMs ?? lap.SpeedMs;
        }

        /// <summary>
        /// Prefers the recorded longitudinal acceleration; otherwise it differentiates longitudinal
        /// velocity into a fresh array, using a time step of 1/SampleHz, or 1/60 s when SampleHz is
        /// not positive.
        /// </summary>
        private float[] LongAcc(LapTrace lap)
        {
            if (lap.LongAccMs2 != null)
            {
                return lap.LongAccMs2;
            }
            var acc = new float[lap.Count];
            Signal.Derivative(Longitudinal(lap), acc, 7, lap.SampleHz > 0 ? 1.0 / lap.SampleHz : 1.0 / 60.0);
            return acc;
        }

        // ------------------------------------------------------------------ radius scales

        /// <summary>
        /// Steady-straight samples: longitudinal speed / (omega * radius).
        /// Each wheel's median ratio is its radius-scale.
        /// Straight-line: no yaw, no braking, no heavy throttle.
        /// </summary>
        private bool LearnRadiusScales(LapTrace lap, CarKinematicsProfile p, double w)
        {
            // Only the front-left arrays and yaw rate are checked here; the other three wheels'
            // arrays are indexed without a check.
            if (lap.WheelOmegaFL == null || lap.TyreRadiusFL == null || lap.YawRateRadS == null)
            {
                return false;
            }
            float[] vx = Longitudinal(lap);
            float[] acc = LongAcc(lap);
            var ratio = new[] { new List<double>(), new List<double>(), new List<double>(), new List<double>() };
            float[][] omega = { lap.WheelOmegaFL, lap.WheelOmegaFR, lap.WheelOmegaRL, lap.WheelOmegaRR };
            float[][] radius = { lap.TyreRadiusFL, lap.TyreRadiusFR, lap.TyreRadiusRL, lap.TyreRadiusRR };
            for (int i = 0; i < lap.Count; i++)
            {
                // Keeps steady straight-line samples: above 15 m/s, under 0.5 m/s² acceleration,
                // under 0.03 rad/s yaw, and brake under 1%. The negated form also drops any sample
                // with a NaN value.
                if (!(vx[i] > RadiusStraightSpeedMs &&
                      Math.Abs(acc[i]) < RadiusStraightAccel &&
                      Math.Abs(lap.YawRateRadS[i]) < RadiusStraightYaw &&
                      lap.BrakePct[i] < 1f)) { continue; }
                // The throttle filter applies only when throttle data exists, and it drops
                // throttle of 60% or more.
                if (lap.ThrottlePct != null && !(lap.ThrottlePct[i] < RadiusMaxThrottle)) { continue; }
                for (int j = 0; j < 4; j++)
                {
                    // This is the wheel's surface speed; values of 1 m/s or less are skipped so
                    // the division below cannot blow up.
                    double r = omega[j][i] * radius[j][i];
                    if (r > 1.0)
                    {
                        // Example: vx 30 m/s over a surface speed of 29.7 m/s gives a ratio of
                        // about 1.0101.
                        ratio[j].Add(vx[i] / r);
                    }
                }
            }
            bool changed = false;
            double[] scales = { p.RadiusScaleFL, p.RadiusScaleFR, p.RadiusScaleRL, p.RadiusScaleRR };
            for (int j = 0; j < 4; j++)
            {
                // Each wheel is gated on its own, so one wheel can update while another keeps its
                // old scale.
                if (ratio[j].Count < RadiusMinSamples) { continue; }
                double m = Signal.Median(ratio[j].ToArray(), ratio[j].Count);
                // Rejects an off-band cluster and outright nonsense
                if (!(m > RadiusBandLo && m < RadiusBandHi)) { continue; }
                // Example: a stored 1.000, a median of 1.012 and w 0.5 give 1.006.
                double blended = scales[j] + (m - scales[j]) * w;
                // Moves of 1e-6 or less do not count as a change, so a settled wheel does not mark
                // the lap as learnt.
                if (Math.Abs(blended - scales[j]) > 1e-6)
                {
                    scales[j] = blended;
                    changed = true;
                }
            }
            p.RadiusScaleFL = scales[0];
            p.RadiusScaleFR = scales[1];
            p.RadiusScaleRL = scales[2];
            p.RadiusScaleRR = scales[3];
            return changed;
        }

        // ------------------------------------------------------------------ driven axle

        private bool LearnDrivenAxle(LapTrace lap, CarKinematicsProfile p)
        {
            // An axle that is already known is never revised.
            if (p.DrivenAxle != DrivenAxle.Unknown)
            {
                return false;
            }
            if (lap.WheelOmegaFL == null || lap.TyreRadiusFL == null || lap.ThrottlePct == null)
            {
                return false;
            }
            float[] vx = Longitudinal(lap);
            float[] acc = LongAcc(lap);
            var front = new List<double>();
            var rear = new List<double>();
            for (int i = 0; i < lap.Count; i++)
            {
                // hard on power only
                if (!(lap.ThrottlePct[i] >= DrivenAxleMinThrottlePct &&
                      acc[i] > 2f &&
                      vx[i] > DrivenAxleMinSpeedMs &&
                      lap.BrakePct[i] < 1f)) { continue; }
                // Wheel surface speeds are corrected by the radius scales, including any update
                // made earlier in this same Learn call.
                double vfl = lap.WheelOmegaFL[i] * lap.TyreRadiusFL[i] * p.RadiusScaleFL;
                double vfr = lap.WheelOmegaFR[i] * lap.TyreRadiusFR[i] * p.RadiusScaleFR;
                double vrl = lap.WheelOmegaRL[i] * lap.TyreRadiusRL[i] * p.RadiusScaleRL;
                double vrr = lap.WheelOmegaRR[i] * lap.TyreRadiusRR[i] * p.RadiusScaleRR;
                // A ratio above 1 means that axle's wheels turn faster than the car moves, that
                // is, they slip under power; vx is above 8 m/s here, so the division is safe.
                front.Add((vfl + vfr) / 2.0 / vx[i]);
                rear.Add((vrl + vrr) / 2.0 / vx[i]);
            }
            // Both lists grow together, so checking the front count is enough.
            if (front.Count < MinSamples) { return false; }
            double mf = Signal.Median(front.ToArray(), front.Count);
            double mr = Signal.Median(rear.ToArray(), rear.Count);
            DrivenAxle axle = DrivenAxle.Unknown;
            // Example: front 1.005 and rear 1.04 give Rear, and both above 1.02 give All. A median
            // between 1.01 and 1.02 on the other axle matches no branch, so an unclear lap sets
            // nothing.
            if (mf > 1.02 && mr > 1.02)
            {
                axle = DrivenAxle.All;
            }
            else if (mr > 1.02 && mf < 1.01)
            {
                axle = DrivenAxle.Rear;
            }
            else if (mf > 1.02 && mr < 1.01)
            {
                axle = DrivenAxle.Front;
            }
            // else stays Unknown (neither clearly over unity)
            if (axle == DrivenAxle.Unknown) { return false; }
            p.DrivenAxle = axle;
            return true;
        }

        // ------------------------------------------------------------------ wheelbase

        private static bool LearnWheelbase(CarKinematicsProfile p, double median, double w)
        {
            // Medians of 1.5 m or less, 4.5 m or more, or NaN (as sent by the public overload) are
            // ignored.
            if (double.IsNaN(median) || median <= 1.5 || median >= 4.5) { return false; }
            // This value is used only when no wheelbase is stored yet, and in that case it equals
            // the median.
            double oldVal = double.IsNaN(p.WheelbaseM) ? median : p.WheelbaseM + (median - p.WheelbaseM) * w;
            if (!double.IsNaN(p.WheelbaseM))
            {
                double blended = p.WheelbaseM + (median - p.WheelbaseM) * w;
                // The same 1e-6 threshold as the radius scales decides whether a blend counts as a
                // change.
                if (Math.Abs(blended - p.WheelbaseM) <= 1e-6) { return false; }
                p.WheelbaseM = blended;
                return true;
            }
            // The first wheelbase taken always counts as a change.
            p.WheelbaseM = oldVal;
            return true;
        }

        // ------------------------------------------------------------------ steering

        private bool LearnSteering(LapTrace lap, CarKinematicsProfile p, double w)
        {
            if (lap.SteeringWheelRad == null)
            {
                return false;
            }
            // The ratio path needs both the WheelSteer channel flag and the road-wheel angle
            // array; otherwise the yaw-gain path is tried.
            bool useWheelSteerRad = (lap.Channels & TelemetryChannels.WheelSteer) != 0 &&
                                    lap.RoadWheelSteerRad != null;
            // Both steering paths gate and band on plain speed, not on longitudinal velocity.
            float[] vx = lap.SpeedMs;

            if (useWheelSteerRad)
            {
                // Steering-ratio path: median SW/RW over moving samples
                var ratios = new List<double>();
                var bandRatios = new[] { new List<double>(), new List<double>(), new List<double>() };
                for (int i = 0; i < lap.Count; i++)
                {
                    double rw = lap.RoadWheelSteerRad[i];
                    double sw = lap.SteeringWheelRad[i];
                    // Road-wheel angles within one degree of centre are skipped, since dividing by
                    // them would make the ratio blow up.
                    if (!(vx[i] > 5f && Math.Abs(rw) > Deg)) { continue; }
                    // Opposite signs give a negative ratio, which the 3 to 40 window then rejects
                    // along with extreme values.
                    double r = sw / rw;
                    if (!(r > 3 && r < 40)) { continue; }
                    ratios.Add(r);
                    bandRatios[Band(vx[i])].Add(r);
                }
                // The 300-sample gate counts all bands together; once it passes, the method
                // returns true even if the blend leaves the ratio where it was.
                if (ratios.Count < MinSamples) { return false; }
                double m = Signal.Median(ratios.ToArray(), ratios.Count);
                // The first learnt lap takes the median directly; later laps blend toward it with
                // weight w.
                p.SteeringRatio = double.IsNaN(p.SteeringRatio) ? m : p.SteeringRatio + (m - p.SteeringRatio) * w;
                var bandMedians = new List<double>();
                foreach (List<double> bl in bandRatios)
                {
                    if (bl.Count >= MinBandSamples) { bandMedians.Add(Signal.Median(bl.ToArray(), bl.Count)); }
                }
                // The spread is updated only when at least two bands have 50 or more samples;
                // otherwise the stored spread stays.
                if (bandMedians.Count >= 2)
                {
                    p.SteeringRatioSpreadPct = Spread(bandMedians);
                }
                return true;
            }

            // Yaw-gain path: yawRate/speed = k * steerWheel, fitted per speed band
            if (lap.YawRateRadS == null)
            {
                return false;
            }
            var yBand = new[] { new List<double>(), new List<double>(), new List<double>() };
            var xBand = new[] { new List<double>(), new List<double>(), new List<double>() };
            int trainN = 0;
            for (int i = 0; i < lap.Count; i++)
            {
                double sw = lap.SteeringWheelRad[i];
                double yaw = lap.YawRateRadS[i];
                // Keeps samples above 15 m/s, with more than 5 degrees of steering-wheel angle and
                // more than 0.01 rad/s of yaw.
                if (!(vx[i] > 15f && Math.Abs(sw) > 5.0 * Deg && Math.Abs(yaw) > 0.01)) { continue; }
                // When lateral acceleration is recorded, samples at or above 3 m/s² are dropped.
                if (lap.LatAccMs2 != null && !(Math.Abs(lap.LatAccMs2[i]) < 3f)) { continue; }
                int b = Band(vx[i]);
                // yaw/speed is the path curvature; each band fits curvature against steering-wheel
                // angle.
                yBand[b].Add(yaw / vx[i]);
                xBand[b].Add(sw);
                trainN++;
            }
            // The 300-sample gate counts all bands together, but each band still needs 50 samples
            // to be fitted.
            if (trainN < MinSamples) { return false; }
            var bandGains = new[] { double.NaN, double.NaN, double.NaN };
            var pool = new List<double>();
            for (int b = 0; b < 3; b++)
            {
                if (yBand[b].Count < MinBandSamples) { continue; }
                LineFit fit = Signal.FitThroughOrigin(xBand[b].ToArray(), yBand[b].ToArray(), xBand[b].Count);
                // A band whose fit is invalid, has R² of 0.8 or less, or has a non-positive slope
                // is left out.
                if (!(fit.Valid && fit.R2 > 0.8 && fit.Slope > 0.0)) { continue; }
                bandGains[b] = fit.Slope;
                pool.Add(fit.Slope);
            }
            if (pool.Count == 0) { return false; }
            // Only bands with an accepted fit are blended; a gain still at NaN takes the new slope
            // as it is.
            if (!double.IsNaN(bandGains[0])) { p.SteeringGainKLow = Blend(p.SteeringGainKLow, bandGains[0], w); }
            if (!double.IsNaN(bandGains[1])) { p.SteeringGainKMid = Blend(p.SteeringGainKMid, bandGains[1], w); }
            if (!double.IsNaN(bandGains[2])) { p.SteeringGainKHigh = Blend(p.SteeringGainKHigh, bandGains[2], w); }
            // This writes the same spread property as the ratio path, but measured across band
            // gains.
            if (pool.Count >= 2)
            {
                p.SteeringRatioSpreadPct = Spread(pool);
            }
            return true;
        }

        // ------------------------------------------------------------------ accelerations

        internal enum AccelCheck { NotRun, Passed, Failed }

        /// <summary>
        /// Needs the Accel channel flag and all four arrays; without them the verdict is NotRun.
        /// </summary>
        private AccelCheck CheckAccelerations(LapTrace lap)
        {
            if ((lap.Channels & TelemetryChannels.Accel) == 0 ||
                lap.LatAccMs2 == null || lap.LongAccMs2 == null ||
                lap.YawRateRadS == null || lap.VelLongMs == null)
            {
                return AccelCheck.NotRun;
            }
            // Lateral is checked against -Vx·r, longitudinal against the derivative of
            // the car's longitudinal velocity.
            var accAcc = new float[lap.Count];
            // Velocity is always differentiated here, even when a recorded acceleration exists,
            // because that recorded channel is what gets compared against it.
            Signal.Derivative(lap.VelLongMs, accAcc, 7, lap.SampleHz > 0 ? 1.0 / lap.SampleHz : 1.0 / 60.0);
            var xs = new List<double>();
            var ys = new List<double>();
            var xs2 = new List<double>();
            var ys2 = new List<double>();
            for (int i = 0; i < lap.Count; i++)
            {
                if (!(lap.VelLongMs[i] > 15f)) { continue; }
                // Example: Vx 40 m/s and yaw -0.1 rad/s predict +4 m/s² of lateral acceleration.
                double magA = -lap.VelLongMs[i] * lap.YawRateRadS[i];
                // Predicted values of 1 m/s² or less are left out of the lateral fit, and small
                // derivatives are left out of the longitudinal fit on the next line.
                if (Math.Abs(magA) > 1) { xs.Add(magA); ys.Add(lap.LatAccMs2[i]); }
                if (Math.Abs(accAcc[i]) > 1) { xs2.Add(accAcc[i]); ys2.Add(lap.LongAccMs2[i]); }
            }
            // Too few samples in either fit gives NotRun rather than Failed.
            if (xs.Count < MinAccelSamples || xs2.Count < MinAccelSamples) { return AccelCheck.NotRun; }
            LineFit lat = Signal.FitThroughOrigin(xs.ToArray(), ys.ToArray(), xs.Count);
            LineFit lon = Signal.FitThroughOrigin(xs2.ToArray(), ys2.ToArray(), xs2.Count);
            // Passed needs both fits to have slopes between 0.8 and 1.2 and R² of at least 0.75.
            return (Good(lat) && Good(lon)) ? AccelCheck.Passed : AccelCheck.Failed;
        }

        /// <summary>
        /// Share of samples where the yaw-rate sign agrees with the along-track heading
        /// change. Only samples above 15 m/s with a heading rate of at least 0.05 rad/s
        /// count. Returns NaN when fewer than 100 samples qualify.
        /// </summary>
        internal static double YawSignAgreement(LapTrace lap)
        {
            // Learn does not call this method.
            if (lap == null || lap.YawRateRadS == null || lap.OwnS == null || lap.Count < 3)
            {
                return double.NaN;
            }
            int agree = 0;
            int gated = 0;
            for (int i = 0; i < lap.Count; i++)
            {
                if (!(lap.SpeedMs[i] > 15f) || float.IsNaN(lap.YawRateRadS[i])) { continue; }
                // The heading is taken over chords about 8 m behind and 8 m ahead of the sample
                // along the lap distance.
                int lo = lap.IndexAtOwnS(lap.OwnS[i] - 8f);
                int hi = Math.Min(lap.Count - 1, lap.IndexAtOwnS(lap.OwnS[i] + 8f));
                // Skips samples whose window does not straddle i, such as those at the start or
                // end of the lap.
                if (lo >= i || hi <= i) { continue; }
                // Atan2 of the X change over the Z change measures heading from the Z axis toward
                // X.
                double h0 = Math.Atan2(lap.X[i] - lap.X[lo], lap.Z[i] - lap.Z[lo]);
                double h1 = Math.Atan2(lap.X[hi] - lap.X[i], lap.Z[hi] - lap.Z[i]);
                // Half the time across both chords is the mean time per chord, so the heading
                // change divided by it is a rate.
                double span = (lap.TimeS[hi] - lap.TimeS[lo]) / 2f;
                if (!(span > 0)) { continue; }
                // Example: headings 0.10 and 0.14 rad with a span of 0.4 s give 0.1 rad/s.
                double hdgRate = VehicleMath.WrapAngle(h1 - h0) / span;
                if (!(Math.Abs(hdgRate) >= 0.05)) { continue; }
                gated++;
                // Math.Sign of a zero yaw rate is 0, which never matches the non-zero heading
                // rate.
                if (Math.Sign(hdgRate) == Math.Sign(lap.YawRateRadS[i])) { agree++; }
            }
            // Example: 180 agreeing out of 200 counted samples returns 0.9.
            return gated >= 100 ? (double)agree / gated : double.NaN;
        }

        // ------------------------------------------------------------------ primitives

        private static bool Good(LineFit f)
        {
            // Fixed floors for a near-unity fit
            return f.Valid && f.Slope >= 0.8 && f.Slope <= 1.2 && f.R2 >= 0.75;
        }

        /// <summary>
        /// Speeds below about 27.78 m/s go to band 0, speeds up to 44.44 m/s inclusive to band 1,
        /// and faster ones to band 2.
        /// </summary>
        private static int Band(double speedMs)
        {
            if (speedMs < LowBandMs) { return 0; }
            return speedMs <= HighBandMs ? 1 : 2;
        }

        /// <summary>
        /// A NaN old value is replaced outright; otherwise the value moves by a share w of the gap.
        /// </summary>
        private static double Blend(double old, double value, double w)
        {
            return double.IsNaN(old) ? value : old + (value - old) * w;
        }

        /// <summary>
        /// Example: band values 12.0 and 13.2 give (13.2 - 12.0) / 12.0 × 100 = 10%. A lowest value
        /// of zero or less gives NaN.
        /// </summary>
        private static double Spread(List<double> values)
        {
            double lo = double.MaxValue;
            double hi = double.MinValue;
            foreach (double v in values)
            {
                if (v < lo) { lo = v; }
                if (v > hi) { hi = v; }
            }
            return lo > 0 ? (hi - lo) / lo * 100.0 : double.NaN;
        }
    }
}
