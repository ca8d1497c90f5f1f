using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>
    /// The engine side of the gearing advice.  The rev limiter is learned from rpm plateaus at
    /// full throttle in gear (the GT7 limiter flag, or rpm held at its maximum with the speed no
    /// longer rising); the power curve from grade-corrected acceleration times speed per rpm bin
    /// at full throttle without slip; the rpm per speed of each gear from engaged samples.
    /// </summary>
    public sealed class PowerCurve
    {
        public const double BinRpm = 250.0;
        private const int MinBinSamples = 10;
        private const int MaxBinSamples = 2000;
        private const int MinCurveBins = 6;
        private const double CurveQuantile = 0.9;
        private const double MinSpeedMs = 5.0;
        private const double MaxSlip = 0.05;
        private const int RevLimiterFlag = 1 << 5; // GT7 flags bit 5: RevLimiterBlinkAlertActive
        private const int MinLimiterSamples = 6;
        private const double LimiterMovedFraction = 0.02;
        private const double PlateauBandFraction = 0.005; // rpm this close to the run's maximum
        private const double PlateauSpeedRise = 0.0025; // speed gain across a plateau at most
        private const double UpshiftStepMs = 0.1;

        private readonly Dictionary<int, List<float>> _bins = new Dictionary<int, List<float>>();
        private readonly Dictionary<int, double> _restored = new Dictionary<int, double>();
        private readonly List<float>[] _rpmPerSpeed = new List<float>[GearTable.MaxGears];
        private readonly List<double> _limiterLaps = new List<double>();
        private int _flagged;
        private double[] _rpm = new double[0];
        private double[] _power = new double[0];

        public PowerCurve()
        {
            for (int g = 0; g < GearTable.MaxGears; g++) _rpmPerSpeed[g] = new List<float>();
            Reset();
        }

        public double LimiterRpm { get; private set; }
        public double PeakRpm { get; private set; }
        public int LimiterSamples { get; private set; }
        public bool LowConfidence { get; private set; }

        /// <summary>Share of this session's limiter samples that carried the limiter flag.</summary>
        public double LimiterFlagSharePct => LimiterSamples > 0 ? 100.0 * _flagged / LimiterSamples : double.NaN;

        public void Reset()
        {
            ResetCurve();
            ResetLimiter();
            MarkTransmissionChange();
        }

        public void ResetCurve()
        {
            _bins.Clear();
            _restored.Clear();
            _rpm = new double[0];
            _power = new double[0];
            PeakRpm = double.NaN;
            LowConfidence = true;
        }

        public void ResetLimiter()
        {
            _limiterLaps.Clear();
            _flagged = 0;
            LimiterSamples = 0;
            LimiterRpm = double.NaN;
        }

        /// <summary>Sets a limiter known from earlier; it does not count as seen this session.</summary>
        public void RestoreLimiter(double rpm)
        {
            if (rpm > 0 && !double.IsInfinity(rpm)) LimiterRpm = rpm;
        }

        /// <summary>The gear ratios changed: the rpm per speed of every gear is relearned.</summary>
        public void MarkTransmissionChange()
        {
            foreach (List<float> list in _rpmPerSpeed) list.Clear();
        }

        /// <summary>Learns the limiter from the lap; true when it moved by more than 2 % (ECU change).</summary>
        public bool LearnLimiter(LapTrace trace, CoachSettings settings)
        {
            float[] thr = GaSignals.Throttle(trace);
            if (trace.Rpm == null || trace.Gear == null || thr == null) return false;
            bool[] plateau = Plateaus(trace, thr, settings);
            var rpms = new List<double>();
            int flagged = 0;
            for (int i = 0; i < trace.Count; i++)
            {
                if (trace.Gear[i] < 1 || !(thr[i] >= GaLap.FullThrottlePct) || float.IsNaN(trace.Rpm[i])) continue;
                bool flag = trace.Flags != null && (trace.Flags[i] & RevLimiterFlag) != 0;
                if (!flag && !plateau[i]) continue;
                rpms.Add(trace.Rpm[i]);
                if (flag) flagged++;
            }
            if (rpms.Count < MinLimiterSamples) return false;
            var arr = rpms.ToArray();
            double lap = Signal.Median(arr, arr.Length);
            bool moved = !double.IsNaN(LimiterRpm) && Math.Abs(lap - LimiterRpm) > LimiterMovedFraction * LimiterRpm;
            if (moved) ResetLimiter();
            _limiterLaps.Add(lap);
            LimiterSamples += rpms.Count;
            _flagged += flagged;
            var laps = _limiterLaps.ToArray();
            LimiterRpm = Signal.Median(laps, laps.Length);
            return moved;
        }

        /// <summary>Adds the lap's full-throttle power samples and every gear's rpm per speed.</summary>
        public void Learn(LapTrace trace, CoachSettings settings, DrivenAxle axle)
        {
            float[] thr = GaSignals.Throttle(trace);
            if (trace.Rpm == null || trace.Gear == null || trace.SpeedMs == null || thr == null) return;
            float[] accel = GaDynamics.GradeCorrectedAcceleration(trace);
            if (accel == null) return;
            bool[] shifting = CornerGeometry.ShiftMask(trace);
            double cut = settings.LimiterRpmFraction * LimiterRpm; // NaN: no limiter to leave out
            for (int i = 0; i < trace.Count && i < accel.Length; i++)
            {
                int g = trace.Gear[i];
                double rpm = trace.Rpm[i], v = trace.SpeedMs[i];
                if (g < 1 || g > GearTable.MaxGears || shifting[i] || !(rpm > 0) || !(v > MinSpeedMs)) continue;
                if (!GaSignals.Engaged(trace, i, GearTable.MinEngagement)) continue;
                double slip = GaSignals.DrivenSlip(trace, i, axle);
                if (!double.IsNaN(slip) && !(Math.Abs(slip) < MaxSlip)) continue;
                Add(_rpmPerSpeed[g - 1], rpm / v);
                if (!(thr[i] >= GaLap.FullThrottlePct) || float.IsNaN(accel[i]) || rpm >= cut) continue;
                if (trace.BrakePct != null && !(trace.BrakePct[i] < GaLap.BrakeOffPct)) continue;
                int bin = (int)(rpm / BinRpm);
                List<float> list;
                if (!_bins.TryGetValue(bin, out list))
                {
                    list = new List<float>();
                    _bins[bin] = list;
                }
                Add(list, accel[i] * v);
            }
        }

        /// <summary>Rebuilds the curve: per bin a high quantile of the learned power, else the
        /// restored value; the peak and the confidence follow.</summary>
        public void Rebuild()
        {
            var keys = new SortedSet<int>(_restored.Keys);
            foreach (KeyValuePair<int, List<float>> kv in _bins)
                if (kv.Value.Count >= MinBinSamples) keys.Add(kv.Key);
            var rpm = new List<double>();
            var power = new List<double>();
            foreach (int key in keys)
            {
                List<float> list;
                double p;
                if (_bins.TryGetValue(key, out list) && list.Count >= MinBinSamples)
                {
                    var arr = new double[list.Count];
                    for (int i = 0; i < arr.Length; i++) arr[i] = list[i];
                    p = Signal.Quantile(arr, arr.Length, CurveQuantile);
                }
                else p = _restored[key];
                rpm.Add((key + 0.5) * BinRpm);
                power.Add(p);
            }
            _rpm = rpm.ToArray();
            _power = power.ToArray();
            int peak = PeakIndex();
            PeakRpm = peak < 0 ? double.NaN : _rpm[peak];
            int last = _rpm.Length - 1;
            LowConfidence = _rpm.Length < MinCurveBins || peak == 0
                || (peak == last && !(LimiterRpm - _rpm[last] <= 2 * BinRpm));
        }

        /// <summary>Restores a curve written by <see cref="ToText"/> and its peak rpm.</summary>
        public void Restore(string text, double peakRpm)
        {
            _restored.Clear();
            foreach (string pair in (text ?? "").Split(';'))
            {
                string[] parts = pair.Split(':');
                double r, p;
                if (parts.Length == 2
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out r)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out p)
                    && r > 0 && !double.IsNaN(p) && !double.IsInfinity(p))
                {
                    _restored[(int)(r / BinRpm)] = p;
                }
            }
            Rebuild();
            if (_rpm.Length == 0 && peakRpm > 0 && !double.IsInfinity(peakRpm)) PeakRpm = peakRpm;
        }

        /// <summary>The curve as "rpm:power;…" (power per kg, W/kg); empty without a curve.</summary>
        public string ToText()
        {
            var parts = new string[_rpm.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = _rpm[i].ToString("0", CultureInfo.InvariantCulture) + ":"
                    + _power[i].ToString("0.###", CultureInfo.InvariantCulture);
            }
            return string.Join(";", parts);
        }

        /// <summary>The rpm under the peak below which power falls under the fraction of peak
        /// power; NaN when the learned curve does not fall that far.</summary>
        public double RpmBelowFraction(double fraction)
        {
            int peak = PeakIndex();
            if (peak < 0) return double.NaN;
            double target = fraction * _power[peak];
            for (int k = peak; k > 0; k--)
            {
                if (_power[k - 1] < target)
                {
                    return _rpm[k - 1] + (target - _power[k - 1]) / (_power[k] - _power[k - 1]) * (_rpm[k] - _rpm[k - 1]);
                }
            }
            return double.NaN;
        }

        /// <summary>The speed at which the next gear gives at least the power of this one, or the
        /// limiter speed of this gear when it never does; NaN without both gears or a curve.</summary>
        public double OptimalUpshiftSpeedMs(int gear)
        {
            double k1 = RpmPerSpeed(gear), k2 = RpmPerSpeed(gear + 1);
            if (double.IsNaN(k1) || double.IsNaN(k2) || _rpm.Length < 2) return double.NaN;
            double top = !double.IsNaN(LimiterRpm) ? LimiterRpm : _rpm[_rpm.Length - 1];
            double vMax = top / k1;
            for (double v = _rpm[0] / k2; v < vMax; v += UpshiftStepMs)
            {
                double here = PowerAt(k1 * v), next = PowerAt(k2 * v);
                if (!double.IsNaN(here) && !double.IsNaN(next) && next >= here) return v;
            }
            return vMax;
        }

        private int PeakIndex()
        {
            int peak = -1;
            for (int i = 0; i < _power.Length; i++)
                if (peak < 0 || _power[i] > _power[peak]) peak = i;
            return peak;
        }

        private double PowerAt(double rpm)
        {
            for (int i = 1; i < _rpm.Length; i++)
            {
                if (rpm >= _rpm[i - 1] && rpm <= _rpm[i])
                    return _power[i - 1] + (rpm - _rpm[i - 1]) / (_rpm[i] - _rpm[i - 1]) * (_power[i] - _power[i - 1]);
            }
            return double.NaN;
        }

        private double RpmPerSpeed(int gear)
        {
            if (gear < 1 || gear > GearTable.MaxGears) return double.NaN;
            List<float> list = _rpmPerSpeed[gear - 1];
            if (list.Count < GearTable.MinSamplesPerGear) return double.NaN;
            var arr = new double[list.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = list[i];
            return Signal.Median(arr, arr.Length);
        }

        // Samples on an rpm plateau: within a run at full throttle in one gear, the stretch at the
        // run's maximum rpm lasting the limiter time with the speed no longer rising, above the
        // shift-light rpm when it is known.
        private static bool[] Plateaus(LapTrace t, float[] thr, CoachSettings settings)
        {
            var mask = new bool[t.Count];
            double dt = t.SampleHz > 0 ? 1.0 / t.SampleHz : 1.0 / 60.0;
            int start = 0;
            for (int i = 1; i <= t.Count; i++)
            {
                bool same = i < t.Count && t.Gear[i] >= 1 && t.Gear[i] == t.Gear[i - 1]
                    && thr[i] >= GaLap.FullThrottlePct && thr[i - 1] >= GaLap.FullThrottlePct;
                if (same) continue;
                double max = 0;
                for (int j = start; j < i; j++) if (t.Rpm[j] > max) max = t.Rpm[j];
                int first = -1, last = -1;
                for (int j = start; j < i; j++)
                {
                    if (!(t.Rpm[j] >= (1 - PlateauBandFraction) * max)) continue;
                    if (first < 0) first = j;
                    last = j;
                }
                bool plateau = first >= 0 && t.Gear[first] >= 1 && thr[first] >= GaLap.FullThrottlePct
                    && (t.MaxAlertRpm <= 0 || max >= GearingAnalyzer.TopGearRpmFraction * t.MaxAlertRpm)
                    && (t.TimeS == null ? (last - first + 1) * dt : t.TimeS[last] - t.TimeS[first] + dt) >= settings.LimiterMinSeconds
                    && (t.SpeedMs == null || t.SpeedMs[last] - t.SpeedMs[first] <= PlateauSpeedRise * t.SpeedMs[first]);
                for (int j = first; plateau && j <= last; j++)
                    mask[j] = t.Rpm[j] >= settings.LimiterRpmFraction * max;
                start = i;
            }
            return mask;
        }

        private static void Add(List<float> list, double value)
        {
            if (list.Count >= MaxBinSamples) list.RemoveRange(0, MaxBinSamples / 2);
            list.Add((float)value);
        }
    }
}
