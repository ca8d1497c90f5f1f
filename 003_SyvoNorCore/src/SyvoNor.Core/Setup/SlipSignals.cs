using System;


namespace SyvoNor.Core
{
    /// <summary>
    /// The [SLIP] signals of section 7.3.1, computed once per lap: body slip
    /// re-signed into the corner (10.4), its rate (a central difference over
    /// RateHalfWindow samples either side, left NaN outside a steady turn),
    /// and the modelled rear slip angle from the front-axle distance, yaw
    /// rate and forward speed.
    /// </summary>
    internal sealed class SlipSignals
    {
        internal const double RadToDeg = 180.0 / Math.PI;
        internal const int RateHalfWindow = 3;            // 30 ms either side at 100 Hz
        internal const double MinRateYawRadS = 0.05;       // yaw sign stable across the whole window

        public bool Available;                             // false: instrument blank this install
        public bool RateAvailable;
        public float[] BetaInDeg;                          // positive rotates the car into its corner
        public float[] BetaInRateDegS;                     // 7.3.1's beta-in-dot; NaN where unreliable
        public float[] RearSlipDeg;                        // modelled rear slip angle

        public static SlipSignals For(LapTrace t, CarKinematicsProfile profile, bool derivativesAllowed)
        {
            var result = new SlipSignals();
            if (t == null || t.BodySlipRad == null || t.YawRateRadS == null || t.SpeedMs == null)
            {
                return result;
            }

            double wheelbase = profile == null || double.IsNaN(profile.WheelbaseM) || profile.WheelbaseM <= 0
                ? SteeringBalance.DefaultWheelbaseM : profile.WheelbaseM;
            double frontDistance = 0.5 * wheelbase;
            int n = t.Count;

            result.BetaInDeg = new float[n];
            result.RearSlipDeg = new float[n];
            result.BetaInRateDegS = new float[n];
            for (int i = 0; i < n; i++)
            {
                double yawRate = t.YawRateRadS[i];
                // Forward speed: the body's longitudinal velocity where it is
                // recorded, else the speed channel.
                double speed = t.VelLongMs != null && !float.IsNaN(t.VelLongMs[i])
                    ? t.VelLongMs[i] : t.SpeedMs[i];
                double betaIn = VehicleMath.BodySlipIntoCornerRad(t.BodySlipRad[i], yawRate);
                result.BetaInDeg[i] = (float)(betaIn * RadToDeg);
                result.RearSlipDeg[i] = (float)(VehicleMath.RearSlipAngleRad(betaIn, frontDistance, yawRate, speed) * RadToDeg);
                result.BetaInRateDegS[i] = float.NaN;
            }

            if (derivativesAllowed)
            {
                for (int i = RateHalfWindow; i < n - RateHalfWindow; i++)
                {
                    int a = i - RateHalfWindow;
                    int z = i + RateHalfWindow;
                    if (!SameTurn(t.YawRateRadS, a, z)) continue;
                    double elapsed = t.TimeS[z] - t.TimeS[a];
                    if (elapsed <= 0) continue;
                    result.BetaInRateDegS[i] = (float)((result.BetaInDeg[z] - result.BetaInDeg[a]) / elapsed);
                }
                result.RateAvailable = true;
            }

            result.Available = true;
            return result;
        }

        // Both ends of the window turn the same way and are actually turning:
        // straights carry no steering, so the division would be dividing noise.
        private static bool SameTurn(float[] yaw, int a, int z)
        {
            if (float.IsNaN(yaw[a])) return false;
            int sign = Math.Sign(yaw[a]);
            if (sign == 0) return false;
            for (int i = a; i <= z; i++)
            {
                if (float.IsNaN(yaw[i]) || Math.Sign(yaw[i]) != sign || Math.Abs(yaw[i]) < MinRateYawRadS)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
