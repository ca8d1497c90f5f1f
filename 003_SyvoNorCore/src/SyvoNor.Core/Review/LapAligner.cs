using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// A candidate lap laid on the reference: for every trace sample its reference distance,
    /// lateral error and whether it was locatable at all, plus the reference itself and how
    /// much of the lap was off the line.
    /// </summary>
    public sealed class AlignedLap
    {
        public AlignedLap(LapTrace trace, ReferenceLap reference, float[] refS,
            float[] lateralErrorM, byte[] located, double offLineShare)
        {
            if (trace == null) throw new ArgumentNullException(nameof(trace));
            if (reference == null) throw new ArgumentNullException(nameof(reference));
            if (refS == null || refS.Length != trace.Count)
                throw new ArgumentException("RefS must have one value per trace sample.", nameof(refS));
            if (lateralErrorM == null || lateralErrorM.Length != trace.Count)
                throw new ArgumentException("LateralErrorM must have one value per trace sample.", nameof(lateralErrorM));
            if (located == null || located.Length != trace.Count)
                throw new ArgumentException("Located must have one value per trace sample.", nameof(located));
            Trace = trace;
            Reference = reference;
            RefS = refS;
            LateralErrorM = lateralErrorM;
            Located = located;
            OffLineShare = offLineShare;
        }

        public LapTrace Trace { get; }
        public ReferenceLap Reference { get; }

        /// <summary>Reference distance of every trace sample, non-decreasing, 0..LapLength.</summary>
        public float[] RefS { get; }
        public float[] LateralErrorM { get; }
        public byte[] Located { get; }

        /// <summary>The share of samples whose lateral error is not within the clean-lap limit.</summary>
        public double OffLineShare { get; }
        public double LapLength => Reference.LapLength;

        /// <summary>First sample index at or beyond a reference distance (binary search over RefS).</summary>
        public int IndexAtRefS(double s)
        {
            int lo = 0, hi = RefS.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (RefS[mid] >= s) hi = mid;
                else lo = mid + 1;
            }
            return lo;
        }

        /// <summary>The value of a per-sample column interpolated at a reference distance; NaN outside the lap.</summary>
        public double ValueAtRefS(float[] column, double s)
        {
            int n = RefS.Length;
            if (column == null || n == 0 || double.IsNaN(s) || s < RefS[0] || s > RefS[n - 1]) return double.NaN;
            int hi = IndexAtRefS(s);
            if (hi >= n) return double.NaN;
            if (hi == 0 || RefS[hi] == s) return column[hi];
            double a = RefS[hi - 1], b = RefS[hi];
            if (b <= a) return column[hi];
            double t = (s - a) / (b - a);
            return column[hi - 1] + (column[hi] - column[hi - 1]) * t;
        }

        public double TimeAtRefS(double s) => ValueAtRefS(Trace.TimeS, s);
    }

    /// <summary>
    /// Places a lap on a reference sample by sample. The reference distance never decreases:
    /// backward steps and forward jumps of half a lap or more are held, and an early sample that
    /// lands near the end of the reference is taken as the start crossing.
    /// </summary>
    public static class LapAligner
    {
        /// <summary>Within the lap's first <see cref="StartFraction"/>, a position this close to the reference's end is the start crossing.</summary>
        const double StartUnwrapM = 50;
        const double StartFraction = 0.10;

        public static AlignedLap Align(LapTrace trace, ReferenceLap reference, CoachSettings settings)
        {
            if (trace == null) throw new ArgumentNullException(nameof(trace));
            if (reference == null) throw new ArgumentNullException(nameof(reference));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            int n = trace.Count;
            var refS = new float[n];
            var lateral = new float[n];
            var located = new byte[n];
            var locator = new TrackLocator(settings);
            locator.SetReference(reference);
            double lapLength = reference.LapLength;
            double current = 0;
            bool placed = false;
            int far = 0;
            int startWindow = (int)Math.Ceiling(n * StartFraction);
            for (int i = 0; i < n; i++)
            {
                var loc = locator.Locate(trace.X[i], trace.Z[i]);
                lateral[i] = (float)loc.LateralError;
                if (!(loc.LateralError <= settings.CleanLapMaxLateralM)) far++;
                if (!loc.Found)
                {
                    refS[i] = (float)current;
                    continue;
                }
                located[i] = 1;
                double s = loc.S;
                if (i < startWindow && s > lapLength - StartUnwrapM) s = 0;
                if (!placed) { current = s; placed = true; }
                else if (s > current && s - current < lapLength / 2) current = s;
                // otherwise hold: no backward steps, no jumps of half a lap or more
                refS[i] = (float)Math.Max(0, Math.Min(lapLength, current));
            }
            double share = n == 0 ? 0 : (double)far / n;
            return new AlignedLap(trace, reference, refS, lateral, located, share);
        }
    }
}
