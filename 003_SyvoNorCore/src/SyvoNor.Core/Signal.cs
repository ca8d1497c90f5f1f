using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// Least-squares (Savitzky–Golay) smoothing and differentiation, plus the
    /// robust statistics and line fits the analyzers are built on. Everything
    /// here is pure functions over float/double arrays.
    ///
    /// Within <c>halfWindow</c> of either edge the window is shrunk
    /// symmetrically (the same stencil, smaller). NaN samples are bridged
    /// from their finite neighbours before filtering; an input that is NaN
    /// throughout comes out NaN throughout.
    /// </summary>
    public static class Signal
    {
        // ----------------------------------------------------------------- SG

        /// <summary>
        /// Least-squares cubic smoothing (Savitzky–Golay): the centre value of a
        /// window of 2·<paramref name="halfWindow"/>+1 samples.
        /// </summary>
        public static void Smooth(float[] input, float[] output, int halfWindow)
        {
            Check(input, output, halfWindow);
            int n = input.Length;
            double[] x = Bridge(input);
            // All NaN: the whole output becomes NaN, including any entries past input.Length.
            if (x == null) { Fill(output, float.NaN); return; }
            // Stencils are cached per shrunk half window, so each size is built once per call
            // rather than once per sample.
            var coef = new double[halfWindow + 1][];

            for (int i = 0; i < n; i++)
            {
                // Shrinks the window at the edges so it stays symmetric and in range. With
                // halfWindow 3, i=1 uses h=1 and i=0 uses h=0, whose stencil is [1], so the end
                // samples pass through unchanged after bridging.
                int h = Math.Min(halfWindow, Math.Min(i, n - 1 - i));
                var c = coef[h] ?? (coef[h] = SmoothingCoefficients(h));
                double acc = 0.0;
                for (int k = -h; k <= h; k++) acc += c[k + h] * x[i + k];
                output[i] = (float)acc;
            }
        }

        /// <summary>
        /// Least-squares derivative with respect to the sampled axis, in
        /// output units per unit of that axis. <paramref name="h"/> is the
        /// sample spacing.
        /// </summary>
        public static void Derivative(float[] input, float[] output, int halfWindow, double h)
        {
            Check(input, output, halfWindow);
            if (!(h > 0)) throw new ArgumentOutOfRangeException("h", "Sample spacing must be positive.");
            int n = input.Length;
            double[] x = Bridge(input);
            if (x == null) { Fill(output, float.NaN); return; }
            // Checked before the loop because the one-sided difference at i=0 reads x[1].
            if (n == 1) { output[0] = 0f; return; }
            var coef = new double[halfWindow + 1][];

            for (int i = 0; i < n; i++)
            {
                int hw = Math.Min(halfWindow, Math.Min(i, n - 1 - i));
                // hw is 0 only at the two ends, or everywhere when halfWindow is 0. Then every
                // sample but the first gets a backward difference.
                if (hw == 0)
                {
                    // No symmetric window: one-sided difference at the far edge.
                    output[i] = (float)(i == 0 ? (x[1] - x[0]) / h : (x[i] - x[i - 1]) / h);
                    continue;
                }
                var c = coef[hw] ?? (coef[hw] = DerivativeCoefficients(hw, h));
                double acc = 0.0;
                for (int k = -hw; k <= hw; k++) acc += c[k + hw] * x[i + k];
                output[i] = (float)acc;
            }
        }

        /// <summary>
        /// The SG smoothing stencil for a symmetric window of 2·halfWindow+1
        /// equally spaced samples: weights over relative offsets −h..+h that sum
        /// to 1 (exact for polynomials up to degree 3).
        /// </summary>
        public static double[] SmoothingCoefficients(int halfWindow)
        {
            if (halfWindow < 0) throw new ArgumentOutOfRangeException("halfWindow");
            int h = halfWindow;
            var c = new double[2 * h + 1];
            // Example, h=2: den = 5·3·7 = 105 and the weights are (−9, 36, 51, 36, −9)/105 = (−3,
            // 12, 17, 12, −3)/35. For h=0, den is −3 and the single weight is 1.
            double den = (2.0 * h + 1) * (2.0 * h - 1) * (2.0 * h + 3);
            for (int k = -h; k <= h; k++)
                c[k + h] = (3.0 * (3.0 * h * h + 3.0 * h - 1) - 15.0 * k * k) / den;
            return c;
        }

        /// <summary>
        /// The least-squares derivative stencil for a symmetric window of
        /// 2·halfWindow+1 samples <paramref name="h"/> apart: weights over relative
        /// offsets −h..+h that differentiate any quadratic exactly. The
        /// half-window must be at least 1 (a single point has no slope).
        /// </summary>
        public static double[] DerivativeCoefficients(int halfWindow, double h)
        {
            if (halfWindow < 1) throw new ArgumentOutOfRangeException("halfWindow", "The derivative needs a half window of at least 1.");
            if (!(h > 0)) throw new ArgumentOutOfRangeException("h");
            int hw = halfWindow;
            var c = new double[2 * hw + 1];
            // Example, halfWindow 1 and h 0.1: den = 0.6 and the weights are (−5, 0, 5), i.e. the
            // central difference (x[i+1]−x[i−1])/0.2.
            double den = hw * (hw + 1.0) * (2.0 * hw + 1) * h;
            for (int k = -hw; k <= hw; k++)
                c[k + hw] = 3.0 * k / den;
            return c;
        }

        // ----------------------------------------------------------- statistics

        /// <summary>
        /// Linearly interpolated quantile (q in 0..1, clamped) of the non-NaN
        /// values among the first <paramref name="count"/> entries; NaN when
        /// there are none.
        /// </summary>
        public static double Quantile(double[] values, int count, double q)
        {
            // Only NaN is dropped; ±∞ stay in and sort to the ends.
            var v = SortedFinite(values, count);
            if (v.Length == 0) return double.NaN;

            // With an infinite neighbour the weighted form is used, so a
            // finite/infinite pair gives the infinity instead of NaN.
            double pos = Math.Max(0.0, Math.Min(1.0, q)) * (v.Length - 1);
            // Example: four values with q=0.5 give pos 1.5, halfway between v[1] and v[2]. Five
            // values with q=0.25 give pos 1 and return v[1] exactly.
            int lo = (int)Math.Floor(pos), hi = Math.Min(v.Length - 1, lo + 1);
            double frac = pos - lo, a = v[lo], b = v[hi];
            // Returning early keeps an exact hit on an infinite value from becoming 0·∞ = NaN in
            // the forms below.
            if (frac == 0.0) return a;
            if (IsFinite(a) && IsFinite(b)) return a + (b - a) * frac;
            return (1.0 - frac) * a + frac * b;
        }

        /// <summary>
        /// Median of the non-NaN values among the first <paramref name="count"/>
        /// entries; NaN when there are none. Averages the two middle values on an
        /// even count.
        /// </summary>
        public static double Median(double[] values, int count) => Quantile(values, count, 0.5);

        /// <summary>
        /// Median absolute deviation of the non-NaN values among the first
        /// <paramref name="count"/> entries; NaN when there are none.
        /// </summary>
        public static double Mad(double[] values, int count)
        {
            double m = Median(values, count);
            if (double.IsNaN(m)) return double.NaN;
            // Sized to count, but only the first n slots (the deviations of non-NaN values) are
            // passed on.
            var dev = new double[count];
            int n = 0;
            for (int i = 0; i < count; i++) if (!double.IsNaN(values[i])) dev[n++] = Math.Abs(values[i] - m);
            return Median(dev, n);
        }

        /// <summary>
        /// Robust t-statistic against zero: the median over 1.85814258·MAD/√n
        /// (the MAD scaled to a standard deviation, times the median's
        /// standard-error factor). NaN below two values; with a zero MAD, 0 for
        /// a zero median and ±∞ otherwise.
        /// </summary>
        public static double RobustT(double[] values, int count)
        {
            int n = 0;
            for (int i = 0; i < count; i++) if (!double.IsNaN(values[i])) n++;
            if (n < 2) return double.NaN;
            // Example: 1, 2, 3 give median 2 and MAD 1, so t = 2 / (1.858/√3) ≈ 1.86.
            double m = Median(values, count);
            double mad = Mad(values, count);
            if (mad == 0.0)
                return m == 0.0 ? 0.0 : (m > 0.0 ? double.PositiveInfinity : double.NegativeInfinity);
            return m / (1.85814258 * mad / Math.Sqrt(n));
        }

        /// <summary>
        /// Simple least-squares line fit of y on x over finite pairs.
        /// Slope, intercept, R² and the standard error of the slope (NaN below
        /// 3 points).
        /// </summary>
        public static LineFit FitLine(double[] x, double[] y, int count)
        {
            double sx = 0, sy = 0, xMin = double.PositiveInfinity, xMax = double.NegativeInfinity;
            int n = 0;
            // First pass collects the means and the x range. The range lets an all-equal x be
            // caught before the slope divides by zero.
            for (int i = 0; i < count; i++)
            {
                if (!IsFinite(x[i]) || !IsFinite(y[i])) continue;
                sx += x[i]; sy += y[i]; n++;
                if (x[i] < xMin) xMin = x[i]; if (x[i] > xMax) xMax = x[i];
            }
            var fit = new LineFit
            {
                N = n, Slope = double.NaN, Intercept = double.NaN,
                R2 = double.NaN, SlopeStdErr = double.NaN
            };
            // A single distinct x means a vertical line, so slope and intercept stay NaN and Valid
            // stays false.
            if (n < 2 || xMin == xMax) return fit;

            // Centred second pass instead of raw sums of squares, which lose precision to
            // cancellation when x or y sit far from zero.
            double mx = sx / n, my = sy / n, sxx = 0, sxy = 0, syy = 0;
            for (int i = 0; i < count; i++)
            {
                if (!IsFinite(x[i]) || !IsFinite(y[i])) continue;
                double dx = x[i] - mx, dy = y[i] - my;
                sxx += dx * dx; sxy += dx * dy; syy += dy * dy;
            }
            if (sxx <= 0.0) return fit;

            fit.Slope = sxy / sxx;
            fit.Intercept = my - fit.Slope * mx;
            // Rounding can leave syy − slope·sxy slightly negative, which would give R² above 1
            // and a NaN standard error.
            double ssRes = Math.Max(0.0, syy - fit.Slope * sxy);
            // A flat y (syy 0) is fitted exactly, hence R² 1.
            fit.R2 = syy > 0.0 ? 1.0 - ssRes / syy : 1.0;
            // n−2 degrees of freedom because two parameters are estimated.
            fit.SlopeStdErr = n > 2 ? Math.Sqrt(ssRes / (n - 2) / sxx) : double.NaN;
            // A valid fit needs at least three points, so the scatter says something.
            fit.Valid = n >= 3 && IsFinite(fit.Slope) && IsFinite(fit.Intercept);
            return fit;
        }

        /// <summary>
        /// Least-squares slope of y on x forced through the origin.
        /// </summary>
        public static LineFit FitThroughOrigin(double[] x, double[] y, int count)
        {
            double sxx = 0, sxy = 0, syy = 0;
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                if (!IsFinite(x[i]) || !IsFinite(y[i])) continue;
                sxx += x[i] * x[i]; sxy += x[i] * y[i]; syy += y[i] * y[i]; n++;
            }
            var fit = new LineFit
            {
                N = n, Intercept = 0.0, Slope = double.NaN, R2 = double.NaN, SlopeStdErr = double.NaN
            };
            // An all-zero x leaves sxx at 0, so the slope stays NaN.
            if (n < 1 || sxx <= 0.0) return fit;

            fit.Slope = sxy / sxx;
            double ssRes = Math.Max(0.0, syy - fit.Slope * sxy);
            // No intercept is being estimated, so syy (not a centred sum) is the
            // baseline.
            fit.R2 = syy > 0.0 ? 1.0 - ssRes / syy : 1.0;
            // n−1 degrees of freedom, since only the slope is estimated. Valid still asks for
            // three points.
            fit.SlopeStdErr = n > 1 ? Math.Sqrt(ssRes / (n - 1) / sxx) : double.NaN;
            fit.Valid = n >= 3 && IsFinite(fit.Slope);
            return fit;
        }

        /// <summary>
        /// Welch's t statistic from pre-computed means and sample variances.
        /// Returns NaN when either count is below 1 or the mean difference is
        /// not a number; a negative variance counts as 0. With no variance at
        /// all, equal means give 0 and differing means give ±∞.
        /// </summary>
        public static double WelchT(double meanA, double varianceA, int countA, double meanB, double varianceB, int countB)
        {
            if (countA < 1 || countB < 1) return double.NaN;
            // Example: means 10 and 8, variances 4 and 1, counts 4 and 1 give se² = 1 + 1 = 2 and
            // t = 2/√2 ≈ 1.41.
            double se2 = Math.Max(0.0, varianceA) / countA + Math.Max(0.0, varianceB) / countB;
            double deltaMean = meanA - meanB;
            // Without this check a NaN difference would fall through to −∞ in the zero-variance
            // branch.
            if (double.IsNaN(deltaMean)) return double.NaN;
            if (se2 == 0.0) return deltaMean == 0.0 ? 0.0 : (deltaMean > 0.0 ? double.PositiveInfinity : double.NegativeInfinity);
            return deltaMean / Math.Sqrt(se2);
        }

        // ------------------------------------------------------------ internals

        private static void Check(float[] input, float[] output, int halfWindow)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (output == null) throw new ArgumentNullException("output");
            // A longer output is allowed. Only the first input.Length entries are written, except
            // on the all-NaN path, which fills it all.
            if (output.Length < input.Length) throw new ArgumentException("Output is shorter than input.", "output");
            if (halfWindow < 0) throw new ArgumentOutOfRangeException("halfWindow");
        }

        /// <summary>
        /// Copies the input to doubles with every NaN run filled: linearly
        /// interpolated between its finite neighbours, held from the nearest
        /// finite sample at either end. The input is never modified. Null when
        /// every sample is NaN.
        /// </summary>
        private static double[] Bridge(float[] input)
        {
            // Example: [NaN, 1, NaN, NaN, 4, NaN] becomes [1, 1, 2, 3, 4, 4].
            int n = input.Length;
            var x = new double[n];
            int first = -1;
            for (int i = 0; i < n; i++) if (!float.IsNaN(input[i])) { first = i; break; }
            if (first < 0) return null;   // all NaN: the caller maps this to NaN

            int prev = -1;
            for (int i = 0; i < n; i++)
            {
                if (float.IsNaN(input[i])) continue;
                x[i] = input[i];
                if (prev < 0) { for (int b = 0; b < i; b++) x[b] = input[i]; }  // (leading run: held from the first finite sample)
                else if (i - prev > 1)
                {
                    for (int b = prev + 1; b < i; b++)
                        x[b] = input[prev] + (double)((input[i] - input[prev]) * (b - prev)) / (i - prev);
                }
                prev = i;
            }
            // prev is the last finite index here. first ≥ 0 guarantees one exists.
            for (int i = prev + 1; i < n; i++) x[i] = input[prev];  // (trailing run)
            return x;
        }

        private static double[] SortedFinite(double[] values, int count)
        {
            if (values == null) throw new ArgumentNullException("values");
            int n = 0;
            // A negative count yields an empty array, and so a NaN result in the callers.
            var v = new double[Math.Max(0, count)];
            for (int i = 0; i < count; i++) if (!double.IsNaN(values[i])) v[n++] = values[i];
            if (n != v.Length) Array.Resize(ref v, n);
            Array.Sort(v);
            return v;
        }

        private static void Fill(float[] a, float v) { for (int i = 0; i < a.Length; i++) a[i] = v; }

        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    }
}
