using System;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// Speed-based early/late shift of the cue's brake onset. Arriving faster than the cue shifts the
    /// onset earlier, arriving slower shifts it later.
    /// </summary>
    public sealed class ApproachShiftCalculator : OnsetShiftProvider
    {
        /// <summary>
        /// Deceleration used while the decel model is not usable and the zone supplies no valid value.
        /// </summary>
        public const double DefaultZoneDecelMs2 = 10.0;

        private readonly CoachSettings _s;
        private CuePlan _cue;
        private DecelModel _model = DecelModel.None;

        public ApproachShiftCalculator(CoachSettings settings)
        {
            _s = settings;
        }

        public DecelModel Model
        {
            get { return Volatile.Read(ref _model); }
        }

        public void SetModel(DecelModel model)
        {
            Volatile.Write(ref _model, model ?? DecelModel.None);
        }

        public void SetCue(ReferenceLap cueLap, double[] zoneDecelMs2)
        {
            // The lap and a copy of the deceleration array are published together as one object,
            // so a reader never pairs a new lap with old zone values. Later edits to the caller's
            // array do not reach the plan.
            var next = cueLap == null
                ? null
                : new CuePlan
                {
                    Lap = cueLap,
                    ZoneDecelMs2 = (double[])(zoneDecelMs2 ?? new double[0]).Clone(),
                };
            Volatile.Write(ref _cue, next);
        }

        public ReferenceLap CueLap
        {
            get { return Volatile.Read(ref _cue)?.Lap; }
        }

        public override double GetShiftMetres(int onsetIndex, double onsetS, double carS, double speedMs)
        {
            if (!_s.ApproachShiftEnabled) return 0.0;
            // Read the plan once so the whole calculation uses one cue even if SetCue runs at the
            // same time.
            CuePlan cue = Volatile.Read(ref _cue);
            if (cue == null) return 0.0;
            // An index outside the array gives NaN, which fails the positive test in ComputeShift
            // and falls back to the default deceleration.
            double decel = onsetIndex >= 0 && onsetIndex < cue.ZoneDecelMs2.Length
                ? cue.ZoneDecelMs2[onsetIndex]
                : double.NaN;
            return ComputeShift(
                cue.Lap.SpeedAt(onsetS), cue.Lap.SpeedAt(carS), speedMs, decel, Model, _s);
        }

        /// <summary>
        /// Given the cue onset's speed (vRefOn), the cue's speed at the car's projection (vBaseNow) and
        /// the current speed (vNow), the continuation speed is v* = max(0, vRefOn + (vNow - vBaseNow)).
        /// Speed errors inside the deadband give no shift. The shift comes from the decel model when it
        /// is valid, otherwise it is (v*² - vRefOn²) / (2a) with the zone's deceleration or the default.
        /// A later shift is scaled by the later gain and capped by the later distance cap; an earlier
        /// shift is capped by the smaller of the earlier distance cap and the earlier time cap at the
        /// current speed. Positive is earlier.
        /// </summary>
        public static double ComputeShift(
            double vRefOn, double vBaseNow, double vNow, double zoneDecelMs2, DecelModel model,
            CoachSettings s)
        {
            if (double.IsNaN(vRefOn) || double.IsNaN(vBaseNow) || double.IsNaN(vNow))
                return 0.0;

            double speedError = vNow - vBaseNow;
            if (Math.Abs(speedError) < s.ApproachShiftDeadbandMps)
                return 0.0;

            // Example: vRefOn 30, vBaseNow 40, vNow 42 gives an error of 2 and v* of 32. With 10
            // m/s² that is (1024 - 900) / 20 = 6.2 m earlier.
            double continuationSpeed = Math.Max(0.0, vRefOn + speedError);
            double shift;
            if (model != null && model.IsValid)
            {
                shift = model.ShiftMetres(continuationSpeed, vRefOn);
            }
            else
            {
                // NaN, zero, negative and infinite decelerations all fall back to the default.
                double decel = zoneDecelMs2 > 0.0 && !double.IsInfinity(zoneDecelMs2)
                    ? zoneDecelMs2
                    : DefaultZoneDecelMs2;
                shift = (continuationSpeed * continuationSpeed - vRefOn * vRefOn) / (2.0 * decel);
            }

            if (double.IsNaN(shift) || double.IsInfinity(shift))
                return 0.0;
            if (shift < 0.0)
            {
                // The gain is applied before the cap, so the cap bounds the scaled value.
                shift *= s.ApproachShiftLaterGain;
                if (shift < -s.ApproachShiftMaxLaterM) shift = -s.ApproachShiftMaxLaterM;
            }
            else
            {
                // Example: 0.5 s at 40 m/s gives a 20 m time cap. A negative speed counts as zero,
                // which allows no earlier shift.
                double earlierCap = Math.Min(
                    s.ApproachShiftMaxEarlierM,
                    s.ApproachShiftMaxEarlierSeconds * Math.Max(0.0, vNow));
                if (shift > earlierCap) shift = earlierCap;
            }
            return shift;
        }

        private sealed class CuePlan
        {
            public ReferenceLap Lap;
            public double[] ZoneDecelMs2;
        }
    }
}
