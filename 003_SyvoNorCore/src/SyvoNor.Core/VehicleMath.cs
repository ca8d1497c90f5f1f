using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// Pure vehicle-dynamics math: body/world conversions, orientation, slip
    /// and steering angles. No state, no allocations, no thresholds — the
    /// callers carry the state and the gates.
    /// </summary>
    public static class VehicleMath
    {
        /// <summary>
        /// Rotates <paramref name="v"/> by the unit quaternion <paramref name="q"/>
        /// (x/y/z the imaginary part, w the real part). The formula is
        /// v' = v + w·t + qv × t with t = 2·(qv × v). Assumes <paramref name="q"/>
        /// has unit norm — callers validate that first.
        /// </summary>
        public static Vec3 Rotate(Quat q, Vec3 v)
        {
            Vec3 qv = new Vec3(q.X, q.Y, q.Z);
            Vec3 t = Vec3.Cross(qv, v) * 2.0;
            // Example: a 90° turn about +Y, q = (0, 0.7071, 0, 0.7071), takes (0, 0, −1) to (−1,
            // 0, 0).
            return v + t * q.W + Vec3.Cross(qv, t);
        }

        /// <summary>Body-to-world: the car's quaternion rotates the car frame onto the world frame.</summary>
        public static Vec3 CarToWorld(Quat q, Vec3 vCar) => Rotate(q, vCar);

        /// <summary>
        /// World-to-body through the inverse (conjugate) quaternion.
        /// </summary>
        public static Vec3 WorldToCar(Quat q, Vec3 vWorld) => Rotate(q.Conjugate(), vWorld);

        /// <summary>
        /// The nose direction in world coordinates: (0,0,−1) in the car frame
        /// rotated into the world.
        /// </summary>
        public static Vec3 NoseWorld(Quat q) => CarToWorld(q, new Vec3(0.0, 0.0, -1.0));

        /// <summary>The other body axis: (1,0,0) rotated — the right direction in world coordinates.</summary>
        public static Vec3 RightWorld(Quat q) => CarToWorld(q, new Vec3(1.0, 0.0, 0.0));

        /// <summary>Heading angle (rad), atan2(nose.x, nose.z).</summary>
        public static double HeadingRad(Quat q)
        {
            // The nose is −Z in the car frame, so the identity orientation gives π and the 90°
            // turn about +Y above gives −π/2. CourseRad uses the same atan2(x, z) form, so heading
            // and course compare directly.
            Vec3 nose = NoseWorld(q);
            return Math.Atan2(nose.X, nose.Z);
        }

        /// <summary>Course angle (rad), atan2(velX, velZ): 0 = +Z.</summary>
        public static double CourseRad(double velX, double velZ) => Math.Atan2(velX, velZ);

        /// <summary>Body-axis longitudinal speed (m/s), −velCar.z.</summary>
        public static double ForwardSpeed(Vec3 velCar) => -velCar.Z;

        /// <summary>Body-axis lateral speed (m/s), +X to the car's right.</summary>
        public static double LateralSpeed(Vec3 velCar) => velCar.X;

        /// <summary>
        /// Instantaneous body-slip angle (rad), atan2(−velCar.x, −velCar.z),
        /// where the horizontal body speed is at least
        /// <paramref name="minSpeedMs"/>; 0 below it, where the angle would be
        /// meaningless.
        /// </summary>
        public static double BodySlipRad(Vec3 velCar, double minSpeedMs)
        {
            // Returns 0 rather than NaN below the threshold. Example: (1, 0, −10) gives atan2(−1,
            // 10) ≈ −0.0997 rad.
            if (velCar.HorizontalLength() < minSpeedMs) return 0.0;
            return Math.Atan2(-velCar.X, -velCar.Z);
        }

        /// <summary>
        /// Body slip signed into the corner: the body-slip angle negated and
        /// multiplied by the sign of the yaw rate. NaN when the yaw rate is NaN.
        /// </summary>
        public static double BodySlipIntoCornerRad(double bodySlipRad, double yawRateRadS)
        {
            // Math.Sign throws ArithmeticException on NaN, hence this check comes first. A zero
            // yaw rate gives 0.
            if (double.IsNaN(yawRateRadS)) return double.NaN;
            return -bodySlipRad * Math.Sign(yawRateRadS);
        }

        /// <summary>Wheel surface speed (m/s): |angular velocity| × radius.</summary>
        public static double WheelSurfaceSpeed(double omegaRadS, double radiusM) => Math.Abs(omegaRadS) * radiusM;

        /// <summary>
        /// Slip ratio (wheel surface minus ground over ground, ground floored
        /// at 1 m/s).
        /// </summary>
        public static double SlipRatio(double wheelSurfaceSpeedMs, double groundSpeedMs)
            => (wheelSurfaceSpeedMs - groundSpeedMs) / Math.Max(Math.Abs(groundSpeedMs), 1.0);

        /// <summary>
        /// Per-wheel ground speed: the forward speed minus (left wheel) or
        /// plus (right wheel) half the track width times the yaw rate in rad/s.
        /// </summary>
        public static double WheelGroundSpeed(double forwardSpeedMs, double yawRateRadS, double trackWidthM, bool leftWheel)
        {
            // Example: 20 m/s, 0.5 rad/s and a 1.6 m track give 19.6 m/s left and 20.4 m/s right.
            double halfTrack = yawRateRadS * trackWidthM / 2.0;
            return leftWheel ? forwardSpeedMs - halfTrack : forwardSpeedMs + halfTrack;
        }

        /// <summary>
        /// Kinematic yaw rate from the bicycle model: forward speed times
        /// tan(road-wheel angle) over the wheelbase.
        /// </summary>
        public static double KinematicYawRate(double forwardSpeedMs, double roadWheelSteerRad, double wheelbaseM)
            => forwardSpeedMs * Math.Tan(roadWheelSteerRad) / wheelbaseM;

        /// <summary>
        /// Understeer angle (rad): the road-wheel angle minus the angle the
        /// measured yaw rate needs at the measured speed (wheelbase × yaw rate
        /// over forward speed). NaN below 1 m/s forward.
        /// </summary>
        public static double UndersteerAngleRad(double roadWheelSteerRad, double wheelbaseM, double yawRateRadS, double forwardSpeedMs)
        {
            // The 1 m/s floor stops the division from growing without bound as speed nears 0.
            if (forwardSpeedMs < 1.0) return double.NaN;
            // Example: 0.05 rad steer, 2.6 m wheelbase, 0.3 rad/s at 20 m/s give 0.05 − 0.039 =
            // 0.011 rad.
            return roadWheelSteerRad - wheelbaseM * yawRateRadS / forwardSpeedMs;
        }

        /// <summary>
        /// Kinematic rear slip angle (rad): the body-slip angle into the corner
        /// plus the cg-to-rear-axle distance times |yaw rate| over the forward
        /// speed. NaN below 1 m/s forward.
        /// </summary>
        public static double RearSlipAngleRad(double bodySlipIntoCornerRad, double cgToRearAxleM, double yawRateRadS, double forwardSpeedMs)
        {
            if (forwardSpeedMs < 1.0) return double.NaN;
            // |yaw rate| makes this term add whichever way the car turns. The turn's sign comes in
            // through the into-corner body slip.
            return bodySlipIntoCornerRad + cgToRearAxleM * Math.Abs(yawRateRadS) / forwardSpeedMs;
        }

        /// <summary>
        /// Wraps an angle into (-π, π] (IEEERemainder-based).
        /// </summary>
        public static double WrapAngle(double rad)
        {
            // IEEERemainder already lands in [−π, π]. The two checks move −π, and any rounding
            // just outside, into (−π, π]. Example: 3π/2 becomes −π/2. NaN and ±∞ give NaN.
            double wrapped = Math.IEEERemainder(rad, 2.0 * Math.PI);
            if (wrapped <= -Math.PI) wrapped += 2.0 * Math.PI;
            if (wrapped > Math.PI) wrapped -= 2.0 * Math.PI;
            return wrapped;
        }
    }
}
