using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>
    /// The car's braking deceleration against speed, a(v) = A + B·v², fitted per physics era
    /// from the held part of clean laps' brake applications. A fit that misses the settings'
    /// sample, speed-bin or R² gate is not valid, and the approach shift then uses the zone's
    /// own deceleration ("per-zone").
    /// </summary>
    public sealed class DecelModel
    {
        /// <summary>Width of the speed bins the bin gate counts, and the samples a bin needs.</summary>
        private const double BinWidthMs = 5.0;
        private const int MinBinSamples = 10;

        /// <summary>Samples count while the pedal holds this share of the application's peak.</summary>
        private const double HeldFraction = 0.9;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static readonly DecelModel None = new DecelModel(double.NaN, double.NaN, double.NaN, 0, 0, double.NaN, false);

        private readonly double _a;
        private readonly double _b;
        private readonly double _r2;
        private readonly int _samples;
        private readonly int _bins;
        private readonly double _maxSpeedMs;

        private DecelModel(double a, double b, double r2, int samples, int bins, double maxSpeedMs, bool valid)
        {
            _a = a; _b = b; _r2 = r2; _samples = samples; _bins = bins; _maxSpeedMs = maxSpeedMs;
            IsValid = valid;
        }

        public bool IsValid { get; }

        /// <summary>Distance the car needs to brake from fromMs down to toMs (negative when
        /// fromMs is the lower speed); NaN when the model does not cover it.</summary>
        public double ShiftMetres(double fromMs, double toMs)
        {
            if (!IsValid) return double.NaN;
            if (Math.Abs(_b) < 1e-12) return (fromMs * fromMs - toMs * toMs) / (2.0 * _a);
            double hi = _a + _b * fromMs * fromMs;
            double lo = _a + _b * toMs * toMs;
            if (hi <= 0.0 || lo <= 0.0) return double.NaN;
            return Math.Log(hi / lo) / (2.0 * _b);
        }

        public string Describe()
        {
            if (!IsValid) return "per-zone";
            return string.Format(Inv, "{0:0.00} + {1:0.00000} v^2 m/s2 (R2 {2:0.00}, {3} samples)", _a, _b, _r2, _samples);
        }

        /// <summary>The model stored for the era, or None when there is none or it no longer
        /// passes the gates.</summary>
        public static DecelModel ReadFrom(KeyValueFile file, string era, CoachSettings settings)
        {
            string p = Prefix(era);
            if (!file.Contains(p + "a")) return None;
            return Make(file.GetDouble(p + "a", double.NaN), file.GetDouble(p + "b", double.NaN),
                file.GetDouble(p + "r2", double.NaN), file.GetInt(p + "samples", 0), file.GetInt(p + "bins", 0),
                file.GetDouble(p + "maxSpeedMs", double.NaN), settings);
        }

        public void WriteTo(KeyValueFile file, string era)
        {
            string p = Prefix(era);
            file.Set(p + "a", _a);
            file.Set(p + "b", _b);
            file.Set(p + "r2", _r2);
            file.Set(p + "samples", _samples);
            file.Set(p + "bins", _bins);
            file.Set(p + "maxSpeedMs", _maxSpeedMs);
        }

        /// <summary>Adds (speed, deceleration) pairs from the lap's brake applications where the
        /// pedal is held near its peak, leaving out lockups, off-track moments and countersteer.</summary>
        public static void CollectSamples(LapTrace trace, LapEvent[] events, CoachSettings settings,
            List<double> speeds, List<double> decels)
        {
            if (trace == null || trace.Count < 3 || trace.BrakePct == null || trace.SpeedMs == null ||
                trace.TimeS == null || trace.OwnS == null) return;
            int n = trace.Count;
            bool[] skip = new bool[n];
            if (events != null)
            {
                foreach (LapEvent e in events)
                {
                    if (e.Kind != LapEventKind.Lockup && e.Kind != LapEventKind.OffTrack &&
                        e.Kind != LapEventKind.Countersteer) continue;
                    for (int i = e.StartIndex; i <= e.EndIndex && i < n; i++) skip[i] = true;
                }
            }

            double minSpeed = settings.MinOnsetSpeedKmh / 3.6;
            foreach (BrakeZoneMath.Application a in BrakeZoneMath.FindApplications(trace, settings))
            {
                double held = Math.Max(settings.BrakeOnsetPct, a.Peak * HeldFraction);
                for (int i = Math.Max(1, a.Start); i <= a.End && i < n - 1; i++)
                {
                    if (skip[i] || !(trace.BrakePct[i] >= held)) continue;
                    double dt = trace.TimeS[i + 1] - trace.TimeS[i - 1];
                    double v = trace.SpeedMs[i];
                    double d = (trace.SpeedMs[i - 1] - trace.SpeedMs[i + 1]) / dt;
                    if (!(dt > 0.0) || !(v >= minSpeed) || !(d > 0.0) || double.IsInfinity(d)) continue;
                    speeds.Add(v);
                    decels.Add(d);
                }
            }
        }

        /// <summary>Least-squares fit of deceleration on speed²; None unless every gate passes.</summary>
        public static DecelModel Fit(List<double> speeds, List<double> decels, CoachSettings settings)
        {
            int n = Math.Min(speeds.Count, decels.Count);
            if (n < 3) return None;
            var x = new double[n];
            var y = new double[n];
            var bins = new Dictionary<int, int>();
            double maxSpeed = 0.0;
            for (int i = 0; i < n; i++)
            {
                double v = speeds[i];
                x[i] = v * v;
                y[i] = decels[i];
                int bin = (int)Math.Floor(v / BinWidthMs);
                int count;
                bins[bin] = (bins.TryGetValue(bin, out count) ? count : 0) + 1;
                if (v > maxSpeed) maxSpeed = v;
            }
            int filled = 0;
            foreach (int count in bins.Values) if (count >= MinBinSamples) filled++;
            LineFit fit = Signal.FitLine(x, y, n);
            if (!fit.Valid) return None;
            return Make(fit.Intercept, fit.Slope, fit.R2, fit.N, filled, maxSpeed, settings);
        }

        /// <summary>A valid model when the gates pass and the deceleration stays positive up to
        /// the fastest sample; None otherwise.</summary>
        private static DecelModel Make(double a, double b, double r2, int samples, int bins, double maxSpeedMs, CoachSettings s)
        {
            if (!(a > 0.0) || double.IsInfinity(a) || double.IsNaN(b) || double.IsInfinity(b) ||
                !(a + b * maxSpeedMs * maxSpeedMs > 0.0) || samples < s.DecelFitMinSamples ||
                bins < s.DecelFitMinBins || !(r2 >= s.DecelFitMinR2)) return None;
            return new DecelModel(a, b, r2, samples, bins, maxSpeedMs, true);
        }

        private static string Prefix(string era)
        {
            return "decel." + (string.IsNullOrEmpty(era) ? "unknown" : era) + ".";
        }
    }
}
