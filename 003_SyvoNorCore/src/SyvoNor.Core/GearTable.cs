using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>
    /// Turns the decoded <c>m_gearRatios</c> into measured overall ratios.
    ///
    /// <para>Neutral is excluded by requiring a confirmed engaged clutch, a positive gearbox speed and a
    /// bounded driven slip. The <c>m_gears</c> index is used as the gear label.</para>
    ///
    /// <para>Effective radius and ratios come from the axle whose gears measured most consistently.
    /// Wheelspin is excluded by the slip gate rather than by radius.</para>
    ///
    /// <para>If no measured gears ever appear the estimator has nothing to add and says so, rather than
    /// pretending. See <see cref="Note"/>.</para>
    /// </summary>
    public sealed class GearTable
    {
        /// <summary>
        /// Gear labels run 1..MaxGears and map to array index gear - 1; labels outside that range
        /// are skipped everywhere.
        /// </summary>
        public const int MaxGears = 10;

        /// <summary>
        /// Absolute axle slip must be strictly below this for a sample to count; a NaN slip fails
        /// the comparison.
        /// </summary>
        public const double MaxSlip = 0.02;

        public const double MinEngagement = 0.98;

        /// <summary>
        /// Limit on the spread of per-gear final-drive estimates, as (hi - lo) / median * 100. For
        /// example 3.40 and 3.42 with median 3.41 give about 0.59 %, which passes.
        /// </summary>
        public const double MaxFinalDriveSpreadPct = 1.0;

        /// <summary>
        /// A gear needs at least this many samples before it gets a median. The radius list of the
        /// chosen axle needs the same count before it replaces the nominal tyre radius.
        /// </summary>
        public const int MinSamplesPerGear = 30;

        /// <summary>
        /// When a list is full, the oldest half is dropped (see Add). A list therefore never
        /// exceeds this size and leans towards recent driving.
        /// </summary>
        private const int MaxSamplesPerGear = 4000;
        /// <summary>
        /// Below this average wheel speed, rpm / omega grows without bound, so slow samples are
        /// skipped.
        /// </summary>
        private const double MinWheelOmegaRadS = 10.0;

        // Without slip sensors, a sample counts only with the brakes off.
        private const double NoSlipBrakePct = 5.0;

        /// <summary>
        /// 1 rpm is about 0.1047 rad/s.
        /// </summary>
        private const double RpmToRadS = 2.0 * System.Math.PI / 60.0;

        private readonly List<float>[] _front = NewLists();
        private readonly List<float>[] _rear = NewLists();
        private readonly List<float> _radiusFront = new List<float>();
        private readonly List<float> _radiusRear = new List<float>();
        /// <summary>
        /// A value of 0 marks an unpopulated gear; SetTelemetryRatios never stores a negative or
        /// NaN value here.
        /// </summary>
        private readonly double[] _telemetry = new double[MaxGears];

        /// <summary>
        /// NaN for a gear that is neither measured nor filled from a final drive.
        /// </summary>
        private readonly double[] _overall = new double[MaxGears];
        private readonly bool[] _measured = new bool[MaxGears];
        private double _restoredFinalDrive = double.NaN;
        private double _nominalRadius = double.NaN;

        // Highest forward gear label seen, so a gear that never sampled cleanly still counts.
        private int _highestGearSeen;

        public GearTable()
        {
            Reset();
        }

        /// <summary>The axle whose gear train produced the measurement, or <see cref="DrivenAxle.Unknown"/>.</summary>
        public DrivenAxle MeasuredAxle { get; private set; }

        public double EffectiveRadiusM { get; private set; }

        /// <summary>Calculated final drive, or NaN when telemetry ratios cannot be used.</summary>
        public double FinalDrive { get; private set; }

        public double FinalDriveSpreadPct { get; private set; }
        public bool RatiosConsistent { get; private set; }
        public bool RatiosIncludeFinalDrive { get; private set; }
        public string Note { get; private set; }

        /// <summary>Gears that can actually reach forward speed, above neutral and reverse.</summary>
        public int TopGear
        {
            get
            {
                // Counts only the leading populated gears and stops at the first zero.
                int named = 0;
                while (named < MaxGears && _telemetry[named] > 0.0) named++;

                int measured = 0;
                for (int i = 0; i < MaxGears; i++)
                    if (_measured[i]) measured = i + 1;

                // Takes the largest of three counts, so a gear that was seen, measured or named in
                // telemetry is never dropped.
                return Math.Max(named, Math.Max(measured, _highestGearSeen));
            }
        }

        public void Reset()
        {
            for (int i = 0; i < MaxGears; i++)
            {
                _front[i].Clear();
                _rear[i].Clear();
                _telemetry[i] = 0;
                _overall[i] = double.NaN;
                _measured[i] = false;
            }
            _radiusFront.Clear();
            _radiusRear.Clear();
            // Reset also drops a restored final drive, so RestoreFinalDrive has to be called after
            // it.
            _restoredFinalDrive = double.NaN;
            _nominalRadius = double.NaN;
            _highestGearSeen = 0;
            MeasuredAxle = DrivenAxle.Unknown;
            EffectiveRadiusM = double.NaN;
            FinalDrive = double.NaN;
            FinalDriveSpreadPct = double.NaN;
            RatiosConsistent = false;
            RatiosIncludeFinalDrive = false;
            Note = "Drive a clean lap to learn the gear table";
        }

        /// <summary>
        /// Restores a calculated final drive learned during an earlier session. <see cref="Reset"/>
        /// clears measured ratios, so without this the fallback would go backwards whenever the track
        /// or car changes and the selector refreshes.
        /// </summary>
        public void RestoreFinalDrive(double finalDrive)
        {
            // A zero, negative, NaN or infinite value clears any earlier restored value rather
            // than keeping it.
            _restoredFinalDrive = finalDrive > 0 && !double.IsInfinity(finalDrive) ? finalDrive : double.NaN;
        }

        public void SetTelemetryRatios(float[] gearRatios)
        {
            for (int i = 0; i < MaxGears; i++)
            {
                // A null or short array leaves the remaining gears at 0, which means unpopulated.
                double v = gearRatios != null && i < gearRatios.Length ? gearRatios[i] : 0f;
                _telemetry[i] = v > 0.0 && !double.IsNaN(v) ? v : 0.0;
            }
        }

        /// <summary>Learns from a trace using the raw <c>m_gears</c> index as the gear label.</summary>
        public int Learn(LapTrace trace, DrivenAxle axle)
        {
            if (trace == null) return 0;
            // Ratios are taken before the gear and rpm checks, so a trace without them still
            // refreshes the telemetry table.
            SetTelemetryRatios(trace.GearRatios);
            if (trace.Gear == null || trace.Rpm == null) return 0;

            UpdateNominalRadius(trace);

            // Any axle value other than Front or Rear, including Unknown, samples both axles.
            bool useFront = axle != DrivenAxle.Rear;
            bool useRear = axle != DrivenAxle.Front;
            bool frontAxle = useFront && trace.WheelOmegaFL != null && trace.WheelOmegaFR != null;
            bool rearAxle = useRear && trace.WheelOmegaRL != null && trace.WheelOmegaRR != null;

            int added = 0;
            for (int i = 0; i < trace.Count; i++)
            {
                int g = trace.Gear[i];
                if (g < 1 || g > MaxGears) continue;
                // Recorded before the engagement and slip gates, so a gear that never sampled
                // cleanly still raises TopGear.
                if (g > _highestGearSeen) _highestGearSeen = g;
                if (!GaSignals.Engaged(trace, i, MinEngagement)) continue;

                // Prefer the gearbox output speed; fall back to the engine speed when it is absent.
                double rpm = trace.GearboxRpm != null && trace.GearboxRpm[i] > 0f
                           ? trace.GearboxRpm[i] : trace.Rpm[i];
                // The negated comparison also rejects NaN.
                if (!(rpm > 0)) continue;

                if (!SlipOk(trace, i, useFront, useRear)) continue;

                // A missing speed channel gives a NaN radius: the ratio is still learned, but no
                // radius sample is added.
                double speed = trace.SpeedMs != null ? trace.SpeedMs[i] : double.NaN;

                // Each axle adds its own sample, so one trace point can add up to 2 to the
                // returned count.
                if (frontAxle) added += AddAxleSample(g, true, rpm, speed, trace.WheelOmegaFL[i], trace.WheelOmegaFR[i]);
                if (rearAxle) added += AddAxleSample(g, false, rpm, speed, trace.WheelOmegaRL[i], trace.WheelOmegaRR[i]);
            }
            return added;
        }

        public void AddSample(int gear, DrivenAxle axle, double overallRatio, double effectiveRadiusM)
        {
            if (gear < 1 || gear > MaxGears) return;
            // Rejects zero, negative, NaN and infinite ratios.
            if (!(overallRatio > 0.0) || double.IsInfinity(overallRatio)) return;

            // Every axle value other than Front goes to the rear lists.
            var list = axle == DrivenAxle.Front ? _front[gear - 1] : _rear[gear - 1];
            Add(list, overallRatio);
            // The ratio is kept even when the radius is unusable; the two lists can grow at
            // different rates.
            if (effectiveRadiusM > 0.0 && !double.IsInfinity(effectiveRadiusM))
                Add(axle == DrivenAxle.Front ? _radiusFront : _radiusRear, effectiveRadiusM);
        }

        public void Recompute()
        {
            double spreadFront, spreadRear;
            double[] front = Medians(_front, out spreadFront);
            double[] rear = Medians(_rear, out spreadRear);

            // Pick the axle whose gears measured cleanly.
            bool frontOk = !double.IsInfinity(spreadFront);
            bool rearOk = !double.IsInfinity(spreadRear);
            double[] chosen;
            List<float> chosenRadius;
            if (!frontOk && !rearOk)
            {
                chosen = null; chosenRadius = null; MeasuredAxle = DrivenAxle.Unknown;
            }
            else if (rearOk && (!frontOk || spreadRear <= spreadFront))
            {
                chosen = rear; chosenRadius = _radiusRear; MeasuredAxle = DrivenAxle.Rear;
            }
            else
            {
                chosen = front; chosenRadius = _radiusFront; MeasuredAxle = DrivenAxle.Front;
            }

            // May still be NaN if no tyre radius channel has given a positive median.
            EffectiveRadiusM = chosenRadius != null && chosenRadius.Count >= MinSamplesPerGear
                               ? MedianOf(chosenRadius) : _nominalRadius;

            for (int i = 0; i < MaxGears; i++)
            {
                // A gear counts as measured only from the chosen axle's samples; the other axle's
                // data is ignored here.
                _measured[i] = chosen != null && !double.IsNaN(chosen[i]);
                _overall[i] = _measured[i] ? chosen[i] : double.NaN;
            }

            bool monotonic = TelemetryMonotonic();

            // Derive the final drive from any measured gears. Extrapolating gears that were never
            // driven through is what lets the estimate span top speed rather than only the driven range.
            var ratios = new List<double>();
            for (int i = 0; i < MaxGears; i++)
                if (_measured[i] && _telemetry[i] > 0.0) ratios.Add(_overall[i] / _telemetry[i]);

            double final = double.NaN;
            RatiosIncludeFinalDrive = false;
            // With fewer than two implied values, including exactly one measured gear, a restored
            // final drive takes over if there is one.
            if (ratios.Count >= 2)
            {
                var arr = ratios.ToArray();
                double median = Signal.Median(arr, arr.Length);
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (var r in arr) { if (r < lo) lo = r; if (r > hi) hi = r; }
                FinalDriveSpreadPct = (hi - lo) / median * 100.0;
                RatiosConsistent = monotonic && FinalDriveSpreadPct <= MaxFinalDriveSpreadPct;

                // A value near unity means the telemetry ratios already include the final drive.
                // Measured gear ratios then use 1.0 as the final drive instead of multiplying it a second time.
                RatiosIncludeFinalDrive = RatiosConsistent && Math.Abs(median - 1.0) < 0.05;
                // When the ratios are inconsistent, no gear is extrapolated; only measured gears
                // carry an overall ratio.
                final = RatiosConsistent ? median : double.NaN;
                FinalDrive = RatiosConsistent && !RatiosIncludeFinalDrive ? median : double.NaN;
                if (!RatiosConsistent) Note = "Telemetry gear ratios do not match this car; using the measured ratio of each gear";
                else if (RatiosIncludeFinalDrive) Note = "Telemetry gear ratios already include the final drive; using the measured ratio of each gear";
                else Note = "Final drive measured from " + ratios.Count.ToString(CultureInfo.InvariantCulture) + " gears";
            }
            else if (!double.IsNaN(_restoredFinalDrive))
            {
                // Nothing was measured this session (different track or car), but a calculated final
                // drive from an earlier session is still valid. Size from it and say so plainly.
                FinalDriveSpreadPct = double.NaN;
                // No spread check is possible here. FinalDrive is reported either way, but
                // unmeasured gears are filled only when the telemetry ratios decrease.
                RatiosConsistent = monotonic;
                final = monotonic ? _restoredFinalDrive : double.NaN;
                FinalDrive = _restoredFinalDrive;
                Note = "Final drive from an earlier session; drive a clean lap to confirm it";
            }
            else
            {
                FinalDriveSpreadPct = double.NaN;
                RatiosConsistent = false;
                FinalDrive = double.NaN;
                Note = chosen == null ? "Drive a clean lap to learn the gear table" : "The final drive needs two measured gears";
            }

            for (int i = 0; i < MaxGears; i++)
            {
                // Measured gears keep their median. The others become final * telemetry, for
                // example 3.4 * 0.8 = 2.72.
                if (!_measured[i] && !double.IsNaN(final) && _telemetry[i] > 0.0) _overall[i] = final * _telemetry[i];
            }
        }

        public bool IsMeasured(int gear)
            => gear >= 1 && gear <= MaxGears && _measured[gear - 1];

        public double OverallRatio(int gear)
            => gear < 1 || gear > MaxGears ? double.NaN : _overall[gear - 1];

        public double TelemetryRatio(int gear)
            => gear < 1 || gear > MaxGears || !(_telemetry[gear - 1] > 0.0) ? double.NaN : _telemetry[gear - 1];

        /// <summary>Speed in metres per second at a spin rate, for a gear and effective radius.</summary>
        public double SpeedAtRpmMs(int gear, double rpm)
            => rpm * RpmToRadS * EffectiveRadiusM / OverallRatio(gear);

        /// <summary>
        /// The inverse of SpeedAtRpmMs; NaN when the radius or the gear's ratio is unknown.
        /// </summary>
        public double RpmAtSpeed(int gear, double speedMs)
            => speedMs / EffectiveRadiusM * OverallRatio(gear) / RpmToRadS;

        /// <summary>The speed this gear holds at the protection limiter, in kilometres per hour.</summary>
        public double LimiterSpeedKmh(int gear, double limiterRpm)
            => SpeedAtRpmMs(gear, limiterRpm) * 3.6;

        /// <summary>
        /// A stable fingerprint of the car's gear structure, from its decoded drivetrain ratios.
        /// Empty when no engaged gear is populated.
        /// </summary>
        public static string RatioHash(float[] gearRatios, int calculatedMaxSpeedKmh)
        {
            if (gearRatios == null) return "";
            bool any = false;
            ulong h = 14695981039346656037UL; // FNV-1a
            for (int i = 0; i < gearRatios.Length; i++)
            {
                float r = gearRatios[i];
                // Rounding to 0.0001 keeps float noise below that from changing the hash; NaN and
                // infinite entries hash as 0.
                long tenThousandths = float.IsNaN(r) || float.IsInfinity(r) ? 0L : (long)Math.Round(r * 10000.0);
                // Zeros are still mixed in, so both array length and position affect the result.
                if (tenThousandths != 0L) any = true;
                h = Mix(h, tenThousandths);
            }
            // An all-zero or all-invalid table gives no fingerprint instead of a hash shared by
            // every such car.
            if (!any) return "";
            // The same ratios with a different calculated top speed produce a different
            // fingerprint.
            h = Mix(h, calculatedMaxSpeedKmh);
            // Always 16 lowercase hex digits, independent of culture.
            return h.ToString("x16", CultureInfo.InvariantCulture);
        }

        private static ulong Mix(ulong h, long v)
        {
            // Feeds all eight bytes, least significant first, XOR then multiply, as in FNV-1a.
            for (int b = 0; b < 8; b++)
            {
                h ^= (byte)(v >> (8 * b));
                h *= 1099511628211UL;
            }
            return h;
        }

        private static bool SlipOk(LapTrace t, int i, bool front, bool rear)
        {
            double sFront = GaSignals.AxleSlip(t, i, true);
            double sRear = GaSignals.AxleSlip(t, i, false);

            // Without sensors, require the brakes off and accept the sample.
            if ((front && double.IsNaN(sFront)) || (rear && double.IsNaN(sRear)))
                return t.BrakePct == null || t.BrakePct[i] < NoSlipBrakePct;

            if (front && !(Math.Abs(sFront) < MaxSlip)) return false;
            if (rear && !(Math.Abs(sRear) < MaxSlip)) return false;
            return true;
        }

        private int AddAxleSample(int gear, bool front, double rpm, double speedMs, float omegaLeft, float omegaRight)
        {
            // Absolute values ignore spin direction, and averaging left and right evens out the
            // difference between inner and outer wheels in corners.
            double omega = 0.5 * (Math.Abs(omegaLeft) + Math.Abs(omegaRight));
            if (!(omega >= MinWheelOmegaRadS)) return 0;
            // For example 30 m/s at 90 rad/s gives a radius of 0.333 m.
            double radius = speedMs > 0.0 ? speedMs / omega : double.NaN;
            // Overall ratio = drive-side rad/s over wheel rad/s. For example 6000 rpm = 628.3
            // rad/s, divided by 90 rad/s, gives about 6.98.
            AddSample(gear, front ? DrivenAxle.Front : DrivenAxle.Rear, rpm * RpmToRadS / omega, radius);
            return 1;
        }

        private void UpdateNominalRadius(LapTrace t)
        {
            // Each side prefers the rear channel and falls back to the front independently.
            float[] fl = t.TyreRadiusRL ?? t.TyreRadiusFL;
            float[] fr = t.TyreRadiusRR ?? t.TyreRadiusFR;
            if (fl == null || fr == null || t.Count == 0) return;
            var avg = new double[t.Count];
            for (int i = 0; i < t.Count; i++) avg[i] = 0.5 * (fl[i] + fr[i]);
            double median = Signal.Median(avg, avg.Length);
            // A zero, negative or NaN median leaves the earlier nominal radius in place.
            if (median > 0) _nominalRadius = median;
        }

        // Telemetry ratios must strictly decrease from first gear up to the last populated gear.
        // Otherwise the index is taken as misaligned for that car and no final drive is derived from it.
        private bool TelemetryMonotonic()
        {
            for (int i = 1; i < MaxGears; i++)
            {
                // Stops at the first unpopulated gear; an empty table counts as monotonic, and
                // equal neighbours fail.
                if (_telemetry[i] <= 0.0) break;
                if (!(_telemetry[i] < _telemetry[i - 1])) return false;
            }
            return true;
        }

        /// <summary>Median overall ratio per gear with the median relative MAD as spread; infinite spread when too few clean samples.</summary>
        private static double[] Medians(List<float>[] lists, out double spread)
        {
            var medians = new double[MaxGears];
            int gears = 0;
            var spreads = new List<double>();
            for (int i = 0; i < MaxGears; i++)
            {
                medians[i] = double.NaN;
                // Gears under the sample minimum stay NaN and add no spread.
                if (lists[i].Count < MinSamplesPerGear) continue;
                var values = ToArray(lists[i]);
                double m = Signal.Median(values, values.Length);
                medians[i] = m;
                // Dividing by the median makes the spread scale-free, so axles with different
                // overall ratios can be compared.
                spreads.Add(Signal.Mad(values, values.Length) / m);
                gears++;
            }
            if (gears == 0) { spread = double.PositiveInfinity; return medians; }
            var arr = spreads.ToArray();
            spread = Signal.Median(arr, arr.Length);
            return medians;
        }

        private static double MedianOf(List<float> list)
        {
            var arr = ToArray(list);
            return Signal.Median(arr, arr.Length);
        }

        private static double[] ToArray(List<float> list)
        {
            var arr = new double[list.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = list[i];
            return arr;
        }

        private static void Add(List<float> list, double value)
        {
            // Drops the oldest half in one step rather than one element per add.
            if (list.Count >= MaxSamplesPerGear) list.RemoveRange(0, MaxSamplesPerGear / 2);
            list.Add((float)value);
        }

        private static List<float>[] NewLists()
        {
            var lists = new List<float>[MaxGears];
            for (int i = 0; i < MaxGears; i++) lists[i] = new List<float>();
            return lists;
        }
    }

}
