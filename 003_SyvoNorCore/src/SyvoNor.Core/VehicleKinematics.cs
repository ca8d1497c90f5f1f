using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// Fills a frame's <see cref="DerivedChannels"/> from the telemetry fields
    /// and the frame-to-frame state it carries between frames — including the
    /// nose check (the car's nose against its direction of travel) that
    /// latches the body-slip disable.
    ///
    /// Body velocity is the basis for the vehicle angles and slip ratios here
    /// whenever the rotation is usable; the world horizontal speed otherwise.
    /// </summary>
    public sealed class VehicleKinematics
    {
        /// <summary>First-order lag time constant (s) on longitudinal acceleration.</summary>
        private const double LongAccTauS = 0.10;

        // nose-check thresholds
        private const double NoseMinSpeedMs = 15.0;       // 54 km/h
        /// <summary>
        /// 0.05 rad/s is about 2.9°/s. At or above it the frame is not straight enough to sample.
        /// </summary>
        private const double NoseMaxYawRadS = 0.05;
        private const double NoseLimitDeg = 10.0;
        private const int NoseMinSamples = 200;
        /// <summary>
        /// Once full, each new sample overwrites the oldest, so the median covers the latest 1000.
        /// </summary>
        private const int NoseBufferSize = 1000;

        // per-lap wheelbase estimate: 0.5°, 5 m/s, 30-sample minimum,
        // 20000-value buffer.
        private const double WheelbaseMaxSteerRad = Math.PI / 360.0;
        /// <summary>
        /// π/360 rad is 0.5°. Below 30 samples the lap median is NaN.
        /// </summary>
        private const int WheelbaseMinSamples = 30;

        private readonly CoachSettings _s;

        // long acceleration: previous body speed + first-order EMA
        private bool _hasPrevU;
        private double _prevU;
        private double _ema;
        private bool _emaValid;

        // nose buffer: circular, 1000 — allocated at construction and
        // never again; the median reorders into its scratch copy, never in place
        private readonly double[] _nose = new double[NoseBufferSize];
        private readonly double[] _noseScratch = new double[NoseBufferSize];
        private int _noseCount;
        private int _noseNext;
        private int _noseSinceMedian;

        // per-lap wheelbase buffer: fixed at 20000; samples beyond it are dropped
        private readonly double[] _wheelbase = new double[20000];
        private int _wheelbaseCount;

        /// <summary>
        /// Latched: set by the nose check and never cleared, not even by Reset. Only a new instance
        /// starts with body slip enabled.
        /// </summary>
        private bool _bodySlipDisabled;
        /// <summary>
        /// volatile so that a write through the setters below, from another thread, is seen by the
        /// next Compute.
        /// </summary>
        private volatile bool _yawDisabled;
        private volatile bool _useDerivedAccel;

        // the car profile: steering ratio, track width, radius scaling and
        // driven axle used by Compute
        private CarKinematicsProfile _profile = new CarKinematicsProfile();

        public VehicleKinematics(CoachSettings settings)
        {
            _s = settings ?? throw new ArgumentNullException("settings");

            // "unmeasured" (not 0 = "ran, median 0°") until the first check runs
            NoseCheckMedianDeg = double.NaN;
        }

        /// <summary>
        /// Sets the car profile (a copy is kept; null restores the default):
        /// the steering ratio for the road-wheel angle when no wheel-steer
        /// channel is present, the track width, the radius scaling and the
        /// driven axle for the slip ratios.
        /// </summary>
        public void SetProfile(CarKinematicsProfile profile)
        {
            // Cloned so that later edits to the caller's object do not reach this instance.
            _profile = profile != null ? profile.Clone() : new CarKinematicsProfile();
        }

        /// <summary>
        /// The median nose-check angle over the buffered samples — last
        /// computed value, NaN until the first time it runs.
        /// </summary>
        public double NoseCheckMedianDeg { get; private set; }

        /// <summary>
        /// Computes derivatives for one frame into <paramref name="d"/>.
        /// derivativesAllowed comes from the engine; verdict is this frame's
        /// classification; f.DtS is the long-acc filter step.
        /// </summary>
        public void Compute(in TelemetryFrame f, FrameVerdict verdict, bool derivativesAllowed, ref DerivedChannels d)
        {
            // Read once so every step of this frame uses the same profile, even if SetProfile
            // replaces it meanwhile.
            CarKinematicsProfile kin = _profile;
            TelemetryChannels ch = f.Channels;
            bool hasVel = (ch & TelemetryChannels.Velocity) != 0;
            bool hasRot = (ch & TelemetryChannels.Rotation) != 0;
            bool hasAngVel = (ch & TelemetryChannels.AngularVelocity) != 0;

            // the rotation is usable only when its norm is within 0.05 of 1
            Quat q = Quat.FromFrame(in f);
            bool rotOk = hasRot && Math.Abs(q.Norm() - 1.0) < NoseMaxYawRadS;

            d = default;                                   // clears Valid and the NaNs
            // Uses X and Z only. Without velocity it falls back to the frame's scalar speed.
            d.HorizontalSpeedMs = hasVel ? Math.Sqrt(f.VelX * f.VelX + f.VelZ * f.VelZ) : f.SpeedMs;
            d.VelLongMs = double.NaN; d.VelLatMs = double.NaN; d.HeadingRad = double.NaN;
            d.YawRateRadS = double.NaN; d.LongAccMs2 = double.NaN; d.LatAccMs2 = double.NaN;
            d.RoadWheelSteerRad = double.NaN;
            d.SlipFL = d.SlipFR = d.SlipRL = d.SlipRR = double.NaN;
            d.DrivenSlip = double.NaN;

            // heading needs only the quaternion (the nose direction)
            if (rotOk)
            {
                d.HeadingRad = VehicleMath.HeadingRad(q);
                d.Valid |= DerivedFlags.Heading;
            }

            // the world-to-body-velocity transform needs the quaternion
            if (hasVel && rotOk)
            {
                Vec3 vCar = VehicleMath.WorldToCar(q, new Vec3(f.VelX, f.VelY, f.VelZ));
                d.VelLongMs = VehicleMath.ForwardSpeed(vCar);
                d.VelLatMs = VehicleMath.LateralSpeed(vCar);
                d.Valid |= DerivedFlags.BodyVelocity;

                // the body-slip disable latched by the nose check below
                // takes effect from the next frame on
                if (!_bodySlipDisabled)
                {
                    d.BodySlipRad = VehicleMath.BodySlipRad(vCar, _s.BodySlipMinSpeedMps);
                    d.Valid |= DerivedFlags.BodySlip;
                }
            }

            // The yaw disable blocks the yaw rate here, and with it the derived lateral
            // acceleration and the yaw term in the slip ratios.
            if (hasAngVel && !_yawDisabled)
            {
                d.YawRateRadS = f.AngVelY;
                d.Valid |= DerivedFlags.YawRate;
            }

            // sample only when every input for the contribution is present
            if (hasVel && rotOk && hasAngVel && verdict != FrameVerdict.Duplicate)
                NoseSample(q, in f);

            // body-axis speed when available, horizontal world speed otherwise
            double u = (d.Valid & DerivedFlags.BodyVelocity) != 0 ? d.VelLongMs : d.HorizontalSpeedMs;
            // Without a yaw rate r is 0, so left and right wheels get the same ground speed.
            double r = (d.Valid & DerivedFlags.YawRate) != 0 ? d.YawRateRadS : 0.0;
            bool accelNow = (ch & TelemetryChannels.Accel) != 0 && !_useDerivedAccel;

            // Called before the branch so the filter stays warm while measured acceleration is
            // used. Switching to derived values then gives a reading at once, when derivatives are
            // allowed.
            UpdateLongAccFilter(u, verdict, f.DtS);   // the filter runs for either basis

            if (accelNow)
            {
                // measured acceleration channels, taken as they are
                d.LongAccMs2 = f.SurgeMs2;
                d.LatAccMs2 = f.SwayMs2;
                d.Valid |= DerivedFlags.LongAcc | DerivedFlags.LatAcc;
            }
            else
            {
                // _emaValid needs two consecutive usable frames after a restart: the first stores
                // the speed, the second seeds the EMA.
                if (derivativesAllowed && _emaValid)
                {
                    d.LongAccMs2 = _ema;
                    d.Valid |= DerivedFlags.LongAcc;
                }
                if ((d.Valid & DerivedFlags.YawRate) != 0)  // lateral acceleration needs only the yaw rate
                {
                    // Example: u = 30 m/s and r = 0.2 rad/s give −6 m/s².
                    d.LatAccMs2 = -u * r;
                    d.Valid |= DerivedFlags.LatAcc;
                }
            }

            // road-wheel steer angle from the per-wheel steering channel
            if ((ch & TelemetryChannels.WheelSteer) != 0)
            {
                d.RoadWheelSteerRad = (f.WheelSteerFLRad + f.WheelSteerFRRad) / 2.0;
                d.Valid |= DerivedFlags.RoadWheelSteer;
            }
            // otherwise steering wheel angle over the configured steering ratio
            else if ((ch & TelemetryChannels.Steering) != 0 && kin.SteeringRatio > 0.0)
            {
                // Example: 1.57 rad at the wheel over a ratio of 15 gives about 0.105 rad (6°) at
                // the road wheel.
                d.RoadWheelSteerRad = f.SteeringWheelRad / kin.SteeringRatio;
                d.Valid |= DerivedFlags.RoadWheelSteer;
            }

            // per-wheel slip ratios: surface speeds against each contact's
            // ground speed from the speed and yaw rate above, plus the
            // driven-axle average
            if ((ch & TelemetryChannels.WheelOmega) != 0 && (ch & TelemetryChannels.TyreRadius) != 0)
            {
                // A profile without a positive track width falls back to 1.60 m.
                double track = kin.TrackWidthM > 0.0 ? kin.TrackWidthM : 1.60;
                double gFL = VehicleMath.WheelSurfaceSpeed(f.WheelOmegaFL, f.TyreRadiusFL) * kin.RadiusScaleFL;
                double gFR = VehicleMath.WheelSurfaceSpeed(f.WheelOmegaFR, f.TyreRadiusFR) * kin.RadiusScaleFR;
                double gRL = VehicleMath.WheelSurfaceSpeed(f.WheelOmegaRL, f.TyreRadiusRL) * kin.RadiusScaleRL;
                double gRR = VehicleMath.WheelSurfaceSpeed(f.WheelOmegaRR, f.TyreRadiusRR) * kin.RadiusScaleRR;
                // SlipRatio floors the ground speed at 1 m/s: a wheel surface at 0.5 m/s over
                // ground at 0.2 m/s gives 0.3, not 1.5.
                d.SlipFL = VehicleMath.SlipRatio(gFL, VehicleMath.WheelGroundSpeed(u, r, track, true));
                d.SlipFR = VehicleMath.SlipRatio(gFR, VehicleMath.WheelGroundSpeed(u, r, track, false));
                d.SlipRL = VehicleMath.SlipRatio(gRL, VehicleMath.WheelGroundSpeed(u, r, track, true));
                d.SlipRR = VehicleMath.SlipRatio(gRR, VehicleMath.WheelGroundSpeed(u, r, track, false));
                d.Valid |= DerivedFlags.WheelSlip;

                // With an Unknown axle DrivenSlip stays NaN and its flag stays clear.
                switch (kin.DrivenAxle)
                {
                    case DrivenAxle.Front: d.DrivenSlip = (d.SlipFL + d.SlipFR) / 2.0; break;
                    case DrivenAxle.Rear:  d.DrivenSlip = (d.SlipRL + d.SlipRR) / 2.0; break;
                    case DrivenAxle.All:   d.DrivenSlip = (d.SlipFL + d.SlipFR + d.SlipRL + d.SlipRR) / 4.0; break;
                    default: break; // Unknown: no driven-wheel channel is meaningful
                }
                if (kin.DrivenAxle != DrivenAxle.Unknown) d.Valid |= DerivedFlags.DrivenSlip;
            }

            // per-lap wheelbase estimate: straight-line samples only
            // (speed > 5 m/s, |steer| < 0.5°) and only while the buffer has
            // room — anything else is dropped.
            if ((ch & TelemetryChannels.Wheelbase) != 0
                && (ch & TelemetryChannels.WheelSteer) != 0
                && verdict != FrameVerdict.Duplicate
                && f.SpeedMs > 5.0 && Math.Abs(d.RoadWheelSteerRad) < WheelbaseMaxSteerRad
                && f.DynamicWheelbaseM > 0.0
                && _wheelbaseCount < _wheelbase.Length)
            {
                // Only reached with the per-wheel steer channel, so an angle from the steering
                // ratio never qualifies. Once full, later samples are dropped until
                // TakeLapWheelbaseMedian empties the buffer.
                _wheelbase[_wheelbaseCount++] = f.DynamicWheelbaseM;
            }
        }

        /// <summary>
        /// The lap's median dynamic wheelbase (m), or NaN when fewer than 30
        /// matching samples accumulated; empties the buffer either way.
        /// </summary>
        internal double TakeLapWheelbaseMedian()
        {
            double median = _wheelbaseCount >= WheelbaseMinSamples
                ? Signal.Median(_wheelbase, _wheelbaseCount) : double.NaN;
            // Cleared even when too few samples gave NaN, so each lap starts empty.
            _wheelbaseCount = 0;
            return median;
        }

        /// <summary>
        /// Resets the acceleration filter and the wheelbase buffer; the nose
        /// check and the disables are kept.
        /// </summary>
        public void Reset()
        {
            // The car profile is kept as well.
            _hasPrevU = false;
            _emaValid = false;
            _ema = 0.0;
            _wheelbaseCount = 0;
        }

        /// <summary>Latched once the nose-check median exceeds 10°.</summary>
        internal bool BodySlipDisabled { get { return _bodySlipDisabled; } }
        internal void SetYawRateDisabled(bool disabled) { _yawDisabled = disabled; }
        internal void SetUseDerivedAccelerations(bool useDerived) { _useDerivedAccel = useDerived; }

        /// <summary>
        /// First-order low-pass (τ = 0.10 s) over the backward-difference
        /// acceleration. Duplicate frames reset nothing, update nothing.
        /// First and Reset frames, a missing previous speed or a NaN speed
        /// restart the filter.
        /// </summary>
        private void UpdateLongAccFilter(double u, FrameVerdict verdict, double dt)
        {
            // Returning leaves _prevU and the EMA as they were, so the next real frame is
            // differenced against the last real one.
            if (verdict == FrameVerdict.Duplicate) return;

            if (verdict == FrameVerdict.First || verdict == FrameVerdict.Reset || !_hasPrevU || double.IsNaN(u))
            {
                // A NaN speed leaves _hasPrevU false, so the next frame restarts again instead of
                // differencing against NaN.
                _hasPrevU = !double.IsNaN(u);
                _prevU = u;
                _emaValid = false;
                return;
            }
            if (dt <= 0.0) return;

            double accel = (u - _prevU) / dt;   // raw backward difference
            _prevU = u;

            if (!_emaValid)
            {
                // Seeded with the first raw value rather than 0, so the output does not ramp up
                // from zero.
                _ema = accel;
                _emaValid = true;
                return;
            }

            // Example at 60 Hz: alpha = 0.0167 / 0.1167 ≈ 0.143, so each frame moves the EMA about
            // 14% toward the raw value.
            double alpha = dt / (LongAccTauS + dt);
            _ema += alpha * (accel - _ema);
        }

        /// <summary>
        /// One nose-check sample: the angle between the nose and the
        /// horizontal velocity, taken above 15 m/s (54 km/h) and nearly
        /// straight. The caller guarantees velocity, yaw rate and a usable
        /// orientation.
        /// </summary>
        private void NoseSample(Quat q, in TelemetryFrame f)
        {
            // Compute calls this only for non-duplicate frames, so a repeated frame never weighs
            // twice in the median.
            double horizSpeed = Math.Sqrt(f.VelX * f.VelX + f.VelZ * f.VelZ);
            // Strict limits: exactly 15 m/s, or exactly 0.05 rad/s, is rejected.
            if (horizSpeed <= NoseMinSpeedMs || Math.Abs(f.AngVelY) >= NoseMaxYawRadS) return;

            Vec3 nose = VehicleMath.NoseWorld(q);
            double noseH = nose.HorizontalLength();
            if (noseH < 1e-6) return;   // nose vertical — cosine undefined

            // Horizontal angle only: nose and velocity are projected onto X and Z. The clamp below
            // keeps Acos from returning NaN when rounding lands just past ±1.
            double cos = (nose.X * f.VelX + nose.Z * f.VelZ) / (noseH * horizSpeed);
            double angleDeg = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos))) * 180.0 / Math.PI;

            // circular, 1000
            _nose[_noseNext] = angleDeg;
            _noseNext = (_noseNext + 1) % NoseBufferSize;
            if (_noseCount < NoseBufferSize) _noseCount++;

            _noseSinceMedian++;
            if (_noseCount >= NoseMinSamples)
            {
                // Recomputed every 50 samples once 200 exist. The NaN test makes the first check
                // run as soon as 200 is reached.
                if (_noseSinceMedian >= 50 || double.IsNaN(NoseCheckMedianDeg))
                {
                    _noseSinceMedian = 0;
                    // Once a median above 10° has set the latch, it stays set even if later
                    // medians fall below.
                    NoseCheckMedianDeg = MedianInPlace(_nose, _noseCount, _noseScratch);

                    // (>, strictly): exactly 10° does not disable body-slip
                    if (NoseCheckMedianDeg > NoseLimitDeg)
                        _bodySlipDisabled = true;
                }
            }
        }

        /// <summary>
        /// Median of the first <paramref name="count"/> values, sorting a copy
        /// in a buffer allocated once at construction; the caller's buffer is
        /// never reordered.
        /// </summary>
        private static double MedianInPlace(double[] values, int count, double[] scratch)
        {
            // Callers must pass count ≥ 1; from NoseSample it is always at least 200.
            Array.Copy(values, scratch, count);
            Array.Sort(scratch, 0, count);
            int mid = count / 2;
            return count % 2 == 1 ? scratch[mid] : (scratch[mid - 1] + scratch[mid]) / 2.0;
        }
    }
}
