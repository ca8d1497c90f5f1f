using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>The fitted lateral capacity envelope: capacity at speed v is B0 + B2 * v * v.</summary>
    public sealed class GripEnvelope
    {
        public GripEnvelope(double b0, double b2, int samples, bool isValid)
        {
            B0 = b0;
            B2 = b2;
            Samples = samples;
            IsValid = isValid;
        }

        public double B0 { get; }
        public double B2 { get; }
        public int Samples { get; }
        public bool IsValid { get; }

        /// <summary>Predicted limit at the given speed in metres per second, or NaN when invalid.</summary>
        public double LimitAt(double speedMps)
        {
            if (!IsValid) return double.NaN;
            // The speed is squared. For example, B0 12, B2 0.004 and 30 m/s give 12 + 3.6 = 15.6.
            return B0 + B2 * speedMps * speedMps;
        }
    }

    /// <summary>
    /// Fits the speed dependent lateral capacity envelope |ay| = B0 + B2 * v^2 from samples taken during
    /// locally quasi-steady cornering. Decides nothing: produces a limit model.
    /// </summary>
    internal sealed class GripEnvelopeFitter
    {
        // Width of each speed bin.
        internal const double BinWidthMps = 5.0;

        // Samples slower than this are not cornering at the limit.
        internal const double MinSpeedMps = 5.0;

        // A percentile of a tiny slow bin would drag the intercept toward zero and the intercept is the
        // exit predictor for every corner in the session.
        internal const int MinSamplesPerBin = 20;

        // Minimum samples across all retained laps.
        internal const int MinSamples = 300;

        // Enough history for one damp or interrupted lap to be displaced rather than corrupt the line.
        internal const int MaxLaps = 5;

        // Samples with less lateral acceleration are not cornering.
        internal const double MinCorneringLatAccMs2 = 2.0;
        /// <summary>
        /// At least this many bins must survive the per-bin sample floor before a line is fitted.
        /// </summary>
        internal const int MinBins = 3;

        // Without a speed lever arm the slope is a ratio of noise to noise.
        internal const double MinSpanMps = 10.0;

        // A percentile rather than the maximum keeps single outlier samples off the line.
        internal const double Percentile = 0.95;
        /// <summary>
        /// When the longitudinal channel exists, samples at or above this magnitude are dropped.
        /// </summary>
        internal const double QuasiSteadyLongAccMs2 = 2.0;
        private readonly Queue<float[][]> _laps = new Queue<float[][]>();

        /// <summary>
        /// The envelope stays invalid until a lap produces a successful fit.
        /// </summary>
        public GripEnvelope Current { get; private set; } = new GripEnvelope(double.NaN, double.NaN, 0, false);

        public void Reset()
        {
            _laps.Clear();
            Current = new GripEnvelope(double.NaN, double.NaN, 0, false);
        }

        public void AddLap(LapTrace trace)
        {
            // A lap without speed or lateral channels is ignored entirely and leaves Current
            // unchanged.
            if (trace == null || trace.SpeedMs == null || trace.LatAccMs2 == null) return;
            var speeds = new List<float>(trace.Count);
            var lats = new List<float>(trace.Count);
            for (int i = 0; i < trace.Count; i++)
            {
                float v = trace.SpeedMs[i];
                float ay = trace.LatAccMs2[i];
                if (float.IsNaN(v) || float.IsNaN(ay)) continue;
                if (v < MinSpeedMps) continue;
                if (Math.Abs(ay) < MinCorneringLatAccMs2) continue;

                // Steady combined state, not cornering in the abstract: accelerating has its capacity
                // consumed by drive torque and braking by retardation. A missing channel is tolerated,
                // a missing sample is not.
                if (trace.LongAccMs2 != null)
                {
                    float axg = trace.LongAccMs2[i];
                    if (float.IsNaN(axg) || Math.Abs(axg) >= QuasiSteadyLongAccMs2) continue;
                }

                speeds.Add(v);
                // The absolute value lets left and right corners feed one envelope.
                lats.Add((float)Math.Abs(ay));
            }
            // A lap with no qualifying samples is still queued and can displace an older lap.
            _laps.Enqueue(new[] { speeds.ToArray(), lats.ToArray() });
            while (_laps.Count > MaxLaps) _laps.Dequeue();

            // The fit is redone on every lap, and a failed fit replaces a previously valid
            // envelope with an invalid one.
            Current = Fit();
        }

        private GripEnvelope Fit()
        {
            var bins = new Dictionary<int, List<double>>();
            var binSpeed = new Dictionary<int, double>();
            int total = 0;
            foreach (var lap in _laps)
            {
                var speeds = lap[0];
                var lats = lap[1];
                for (int i = 0; i < speeds.Length; i++)
                {
                    // Floor division puts 23.7 m/s in bin 4, which covers 20 to 25 m/s.
                    int b = (int)Math.Floor(speeds[i] / BinWidthMps);
                    if (!bins.TryGetValue(b, out var list))
                    {
                        list = new List<double>();
                        bins[b] = list;
                        binSpeed[b] = 0;
                    }
                    list.Add(lats[i]);
                    // The speeds are summed to give each bin's mean speed later.
                    binSpeed[b] += speeds[i];
                    total++;
                }
            }

            // X is the true in-bin mean speed, not the bin centre: the centre error grows linearly with
            // the speed gradient and would pick up a fixed bias in the v^2 term.
            var xs = new List<double>();
            var ys = new List<double>();
            double minX = double.MaxValue, maxX = double.MinValue;
            foreach (var kv in bins)
            {
                // Sparse bins are dropped from the fit, but their samples still count toward total
                // and Samples.
                if (kv.Value.Count < MinSamplesPerBin) continue;
                double x = binSpeed[kv.Key] / kv.Value.Count;
                var values = kv.Value.ToArray();
                // Regressing on v squared makes the fitted slope B2 and the intercept B0.
                xs.Add(x * x);
                ys.Add(Signal.Quantile(values, values.Length, Percentile));
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
            }

            // The span is measured on the mean speeds of the kept bins, not on raw samples.
            if (total < MinSamples || xs.Count < MinBins || maxX - minX < MinSpanMps)
                return new GripEnvelope(double.NaN, double.NaN, 0, false);

            var fit = Signal.FitLine(xs.ToArray(), ys.ToArray(), xs.Count);
            double intercept = fit.Intercept;
            double slope = fit.Slope;

            // An envelope whose limit at the fastest fitted speed falls under half its intercept cannot
            // be a lateral capacity envelope, whatever R squared says; the negative branch rejects the
            // same way as the positive one.
            if (!(fit.Valid && intercept > 0
                  && !double.IsNaN(slope) && !double.IsInfinity(slope)
                  && intercept + slope * maxX * maxX > 0.5 * intercept))
                return new GripEnvelope(double.NaN, double.NaN, 0, false);

            // Samples is the total across all retained laps, including those in dropped bins.
            return new GripEnvelope(intercept, slope, total, true);
        }
    }
}
