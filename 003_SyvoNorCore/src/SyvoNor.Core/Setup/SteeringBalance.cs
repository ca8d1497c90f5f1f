/*
 * Builds a per-sample understeer-angle array for one lap and records which steering source
 * produced it, or returns an unavailable result with a reason in Note and a null array. For tries
 * the sources in a fixed order: Tier C road-wheel angles first, then a tier gate, then the
 * steering-ratio spread gate, then road-wheel angles, then the steering wheel angle with a gain
 * picked by speed band. Every sample passes through Normalised, which blanks slow or barely
 * turning samples and flips the sign so left and right corners both read positive understeer.
 */
using System;


namespace SyvoNor.Core
{
    /// <summary>
    /// The steering balance measure of section 11.1.2: atan(L*delta /
    /// (r*V)) per sample, positive understeer, normalised onto the positive
    /// yaw side. Road-wheel angles are preferred where present, else the
    /// steering wheel angle over the learned gain. Road-wheel sources carry
    /// a threshold scale of 1, the steering wheel source the assumed 12:1
    /// ratio.
    /// </summary>
    internal sealed class SteeringBalance
    {
        // Fallback wheelbase when the car profile has none.
        internal const double DefaultWheelbaseM = 2.6;

        // Threshold scale of the steering-wheel source.
        internal const double AssumedSteeringRatio = 12.0;

        /// <summary>
        /// Normalised turns samples below 15 m/s forward speed, or with absolute yaw rate below
        /// 0.02 rad/s, into NaN, because dividing by a small yaw rate or speed blows the angle up.
        /// </summary>
        internal const double MinSpeedMps = 15.0;
        internal const double MinYawRateRadS = 0.02;

        /// <summary>
        /// A learned ratio spread above 10% makes For return None, but only after the Tier C
        /// road-wheel branch has had its chance.
        /// </summary>
        internal const double MaxRatioSpreadPct = 10.0;
        /// <summary>
        /// Band edges in m/s: 100 km/h is about 27.78 and 160 km/h about 44.44; low is strictly
        /// below the first edge, mid includes the second.
        /// </summary>
        internal const double LowBandMaxMps = 100.0 / 3.6;
        internal const double MidBandMaxMps = 160.0 / 3.6;

        private SteeringBalance(BalanceSource source, TelemetryTier tier, double thresholdScale,
            float[] understeerRad, string note)
        {
            Source = source;
            Tier = tier;
            ThresholdScale = thresholdScale;
            UndersteerRad = understeerRad;
            Note = note;
        }

        public BalanceSource Source { get; }
        public TelemetryTier Tier { get; }
        public double ThresholdScale { get; }

        // Positive understeer, already multiplied onto the positive yaw side:
        // array index i aligns with trace sample i.
        public float[] UndersteerRad { get; }
        public string Note { get; }
        public bool Available => Source != BalanceSource.None;

        public static SteeringBalance For(LapTrace trace, CarKinematicsProfile profile)
        {
            if (profile == null) profile = new CarKinematicsProfile();
            // Yaw rate is required and at least one speed column must exist, so Forward always has
            // a column to read.
            if (trace == null || trace.YawRateRadS == null || (trace.VelLongMs == null && trace.SpeedMs == null))
            {
                return None("no yaw rate or speed");
            }
            // A NaN, zero or negative wheelbase falls back to the default, as SlipSignals also
            // does.
            double wheelbase = double.IsNaN(profile.WheelbaseM) || profile.WheelbaseM <= 0
                ? DefaultWheelbaseM : profile.WheelbaseM;

            bool hasRoadWheel = HasValues(trace.RoadWheelSteerRad);
            // Tier C with road-wheel angles uses them directly, before the
            // steering-ratio spread check.
            if (trace.Tier == TelemetryTier.C && hasRoadWheel)
            {
                return new SteeringBalance(BalanceSource.RoadWheel, TelemetryTier.C, 1.0,
                    RoadWheelAngles(trace, wheelbase), "");
            }
            // Only B, Tilde and C get past here; Tilde traces are reported with Tier B, as are C
            // traces that lack road-wheel angles.
            if (trace.Tier != TelemetryTier.B && trace.Tier != TelemetryTier.Tilde && trace.Tier != TelemetryTier.C)
            {
                return None("no steering in this telemetry format");
            }
            if (!double.IsNaN(profile.SteeringRatioSpreadPct)
                && profile.SteeringRatioSpreadPct > MaxRatioSpreadPct)
            {
                return None("steering ratio differs between speed bands (controller steering limit)");
            }
            if (hasRoadWheel)
            {
                return new SteeringBalance(BalanceSource.RoadWheel, TelemetryTier.B, 1.0,
                    RoadWheelAngles(trace, wheelbase), "");
            }
            if (!HasValues(trace.SteeringWheelRad))
            {
                return None("no steering angle");
            }
            // None is returned only when all three gains are NaN; if just some are missing,
            // samples in those speed bands come out NaN.
            if (double.IsNaN(profile.SteeringGainKLow) && double.IsNaN(profile.SteeringGainKMid)
                && double.IsNaN(profile.SteeringGainKHigh))
            {
                return None("steering gain not learned yet");
            }
            return new SteeringBalance(BalanceSource.SteeringWheel, TelemetryTier.B, AssumedSteeringRatio,
                SteeringWheelAngles(trace, profile), "");
        }

        private static SteeringBalance None(string note)
        {
            return new SteeringBalance(BalanceSource.None, TelemetryTier.Unknown, 1.0, null, note);
        }

        /// <summary>
        /// A column counts only if at least half its samples are present: 10 samples with 5 non-NaN
        /// gives 10 &gt;= 10, true; 4 present gives false.
        /// </summary>
        internal static bool HasValues(float[] column)
        {
            if (column == null || column.Length == 0) return false;
            int present = 0;
            foreach (float v in column) if (!float.IsNaN(v)) present++;
            return present * 2 >= column.Length;
        }

        private static float[] RoadWheelAngles(LapTrace t, double wheelbase)
        {
            var result = new float[t.Count];
            for (int i = 0; i < t.Count; i++)
            {
                result[i] = Normalised(
                    VehicleMath.UndersteerAngleRad(t.RoadWheelSteerRad[i], wheelbase, t.YawRateRadS[i], Forward(t, i)),
                    t.YawRateRadS[i], Forward(t, i));
            }
            return result;
        }

        private static float[] SteeringWheelAngles(LapTrace t, CarKinematicsProfile profile)
        {
            var result = new float[t.Count];
            for (int i = 0; i < t.Count; i++)
            {
                double v = Forward(t, i);
                // Example: 30 m/s (108 km/h) is not below 27.78 but is at most 44.44, so the mid
                // gain is used.
                double gain = v < LowBandMaxMps ? profile.SteeringGainKLow
                    : v <= MidBandMaxMps ? profile.SteeringGainKMid : profile.SteeringGainKHigh;
                result[i] = double.IsNaN(gain) ? float.NaN
                    : Normalised(VehicleMath.UndersteerAngleRad(t.SteeringWheelRad[i], gain, t.YawRateRadS[i], v),
                        t.YawRateRadS[i], v);
            }
            return result;
        }

        /// <summary>
        /// Uses the longitudinal body velocity per sample, falling back to the speed channel when
        /// that column is missing or the sample is NaN.
        /// </summary>
        private static double Forward(LapTrace t, int i)
        {
            float body = t.VelLongMs != null ? t.VelLongMs[i] : float.NaN;
            return float.IsNaN(body) && t.SpeedMs != null ? t.SpeedMs[i] : body;
        }

        private static float Normalised(double understeerAngle, double yawRate, double forwardSpeed)
        {
            if (double.IsNaN(understeerAngle) || double.IsNaN(yawRate) || double.IsNaN(forwardSpeed)) return float.NaN;
            if (forwardSpeed < MinSpeedMps || Math.Abs(yawRate) < MinYawRateRadS) return float.NaN;
            // Multiplying by the yaw sign maps both turn directions onto one side: an angle of
            // -0.03 with yaw rate -0.2 gives +0.03.
            return (float)(understeerAngle * Math.Sign(yawRate));
        }
    }
}
