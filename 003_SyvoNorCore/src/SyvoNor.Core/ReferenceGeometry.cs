using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// Geometry over a reference polyline. Points carry their own lap distance, so interpolation and
    /// projection respect a coordinate that wraps at the final sample rather than assuming a fixed
    /// grid spacing.
    /// </summary>
    internal static class ReferenceGeometry
    {
        /// <summary>The interpolated (x, z) at lap distance <paramref name="s"/>.</summary>
        public static void PointAt(TracePoint[] pts, double lapLength, double s, out double x, out double z)
        {
            x = double.NaN;
            z = double.NaN;
            if (pts == null || pts.Length == 0)
            {
                return;
            }
            if (lapLength > 0.0)
            {
                s = ((s % lapLength) + lapLength) % lapLength;
            }
            int n = pts.Length;
            for (int i = 0; i < n; i++)
            {
                TracePoint p = pts[i];
                bool tail = i == n - 1;
                double sNext = tail ? lapLength : pts[i + 1].S;
                if (s < sNext || tail)
                {
                    // the wrap segment runs final sample -> sample 0, not off the end of the array
                    TracePoint q = tail ? pts[0] : pts[i + 1];
                    double span = sNext - p.S;
                    double t = span > 1e-9 ? Math.Max(0.0, Math.Min(1.0, (s - p.S) / span)) : 0.0;
                    x = p.X + t * (q.X - p.X);
                    z = p.Z + t * (q.Z - p.Z);
                    return;
                }
            }
        }

        /// <summary>
        /// Lap distance of the polyline point nearest (x, z), and the perpendicular distance to it.
        /// NaN distance when the set has fewer than two points and so no segment to project onto.
        /// </summary>
        public static double Project(TracePoint[] pts, double lapLength, double x, double z, out double lateral)
        {
            lateral = double.PositiveInfinity;
            if (pts == null || pts.Length < 2)
            {
                return double.NaN;
            }
            double bestS = double.NaN;
            int n = pts.Length;
            for (int i = 0; i < n; i++)
            {
                TracePoint a = pts[i];
                TracePoint b = pts[(i + 1) % n];
                double dx = b.X - a.X;
                double dz = b.Z - a.Z;
                double len2 = dx * dx + dz * dz;
                double t = len2 < 1e-9 ? 0.0 : ((x - a.X) * dx + (z - a.Z) * dz) / len2;
                t = Math.Max(0.0, Math.Min(1.0, t));
                double px = a.X + t * dx;
                double pz = a.Z + t * dz;
                double lat = Math.Sqrt((x - px) * (x - px) + (z - pz) * (z - pz));
                if (lat < lateral)
                {
                    lateral = lat;
                    double segLen = i == n - 1 ? lapLength - a.S : b.S - a.S;
                    double s = a.S + t * segLen;
                    if (lapLength > 0.0 && s >= lapLength)
                    {
                        s -= lapLength;
                    }
                    bestS = s;
                }
            }
            return bestS;
        }

        /// <summary>
        /// Linear sample of a per-snapshot column at an OWN-trace lap distance. NaN when the trace carries
        /// no OwnS.
        /// </summary>
        public static double ValueAtOwnS(LapTrace trace, float[] column, double s)
        {
            if (trace == null || column == null || trace.Count == 0 || trace.OwnS == null)
            {
                return double.NaN;
            }
            int i = trace.IndexAtOwnS(s);
            if (i >= trace.Count)
            {
                return column[trace.Count - 1];
            }
            if (i == 0)
            {
                return column[0];
            }
            double s0 = trace.OwnS[i - 1];
            double s1 = trace.OwnS[i];
            double t = s1 > s0 ? (s - s0) / (s1 - s0) : 1.0;
            return column[i - 1] + t * (column[i] - column[i - 1]);
        }

        /// <summary>
        /// This line's speed read FROM an own-reference trace at this line's polyline points (keyed by each
        /// point's own lap distance S). The trace's OwnS coordinate is this line's own lap distance, so
        /// ValueAtOwnS resolves the SpeedMs column at exactly the point's distance.
        /// </summary>
        public static float[] SpeedsAtPoints(TracePoint[] pts, LapTrace trace)
        {
            if (trace == null || trace.SpeedMs == null || pts == null)
            {
                return new float[0];
            }
            float[] speeds = new float[pts.Length];
            for (int i = 0; i < pts.Length; i++)
            {
                speeds[i] = (float)ValueAtOwnS(trace, trace.SpeedMs, pts[i].S);
            }
            return speeds;
        }
    }
}
