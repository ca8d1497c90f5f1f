using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>A point or direction in game world coordinates (Y up).</summary>
    public readonly struct Vec3
    {
        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vec3 Cross(Vec3 a, Vec3 b)
        {
            return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>Length in the X/Z plane.</summary>
        public double HorizontalLength() { return Math.Sqrt(X * X + Z * Z); }

        public static Vec3 operator +(Vec3 a, Vec3 b) { return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vec3 operator *(Vec3 v, double k) { return new Vec3(v.X * k, v.Y * k, v.Z * k); }
    }

    /// <summary>The car's orientation quaternion (x/y/z imaginary, w real), as the game sends it.</summary>
    public readonly struct Quat
    {
        public Quat(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double W { get; }

        public static Quat FromFrame(in TelemetryFrame f) { return new Quat(f.QuatX, f.QuatY, f.QuatZ, f.QuatW); }

        public Quat Conjugate() { return new Quat(-X, -Y, -Z, W); }

        public double Norm() { return Math.Sqrt(X * X + Y * Y + Z * Z + W * W); }
    }

    /// <summary>Lap-distance arithmetic on a closed lap of length L, and projection onto a reference line.</summary>
    public static class LapGeometry
    {
        /// <summary>s folded into [0, L).</summary>
        public static double Wrap(double s, double lapLength) { return CornerGeometry.Wrap(s, lapLength); }

        /// <summary>How far s is past target along the lap, in (-L/2, L/2]: positive once target is passed.</summary>
        public static double Signed(double s, double target, double lapLength) { return CornerGeometry.SignedDelta(target, s, lapLength); }

        /// <summary>
        /// Lap distance of the line point nearest (x, z), searched only within windowM of guessS.
        /// False when no line lies in the window or the nearest one is farther than lostM.
        /// </summary>
        public static bool Project(TracePoint[] pts, double lapLength, double x, double z,
            double guessS, double windowM, double lostM, out double s)
        {
            s = double.NaN;
            if (pts == null || pts.Length < 2) return false;
            double best = double.PositiveInfinity;
            int n = pts.Length;
            for (int i = 0; i < n; i++)
            {
                TracePoint a = pts[i];
                TracePoint b = pts[(i + 1) % n];
                double segLen = i == n - 1 ? lapLength - a.S : b.S - a.S;
                // the part of the segment inside the window, as a range of t
                double d0 = Signed(a.S, guessS, lapLength);
                double lo = 0.0, hi = 1.0;
                if (segLen > 1e-9)
                {
                    lo = Math.Max(0.0, (-windowM - d0) / segLen);
                    hi = Math.Min(1.0, (windowM - d0) / segLen);
                    if (lo > hi) continue;
                }
                else if (Math.Abs(d0) > windowM) continue;
                double dx = b.X - a.X;
                double dz = b.Z - a.Z;
                double len2 = dx * dx + dz * dz;
                double t = len2 < 1e-9 ? lo : ((x - a.X) * dx + (z - a.Z) * dz) / len2;
                t = Math.Max(lo, Math.Min(hi, t));
                double px = a.X + t * dx;
                double pz = a.Z + t * dz;
                double lat = Math.Sqrt((x - px) * (x - px) + (z - pz) * (z - pz));
                if (lat < best)
                {
                    best = lat;
                    s = Wrap(a.S + t * segLen, lapLength);
                }
            }
            if (best <= lostM) return true;
            s = double.NaN;
            return false;
        }

        /// <summary>A reference lap's own clock: the lap time at each distance along its line.</summary>
        public sealed class Clock
        {
            private readonly double[] _distances;
            private readonly double[] _times;
            private readonly double _lapLength;

            private Clock(double[] distances, double[] times, double lapLength, double lapTimeS)
            {
                _distances = distances; _times = times; _lapLength = lapLength; LapTimeS = lapTimeS;
            }

            public double LapTimeS { get; }

            /// <summary>The clock of the record's trace; null when it has no timed trace.</summary>
            public static Clock For(ReferenceRecord record)
            {
                LapTrace trace = record?.Trace;
                if (trace == null || trace.TimeS == null || trace.OwnS == null || record.LapTimeMs <= 0 || !(record.LapLength > 0.0))
                    return null;
                double lapTimeS = record.LapTimeMs / 1000.0;
                var d = new List<double> { 0.0 };
                var t = new List<double> { 0.0 };
                for (int i = 0; i < trace.Count; i++)
                {
                    double s = trace.OwnS[i], time = trace.TimeS[i];
                    if (!DashboardTiming.Finite(s) || !DashboardTiming.Finite(time) || s >= record.LapLength || time > lapTimeS) continue;
                    if (s <= d[d.Count - 1] || time < t[t.Count - 1]) continue;
                    d.Add(s); t.Add(time);
                }
                d.Add(record.LapLength); t.Add(lapTimeS);
                if (d.Count < 3) return null;
                return new Clock(d.ToArray(), t.ToArray(), record.LapLength, lapTimeS);
            }

            /// <summary>Seconds from the line to distance s (wrapped onto the lap).</summary>
            public double TimeAt(double s) { return DashboardTiming.Interpolate(_distances, _times, Wrap(s, _lapLength)); }
        }
    }

    /// <summary>Time step and longitudinal acceleration of a lap, for the gearing and aero analysis.</summary>
    internal static class GaDynamics
    {
        private const double Gravity = 9.80665;
        private const double HalfWindowS = 0.12;
        private const double MinGradeSpeedMs = 1.0;

        /// <summary>Median sample period of the lap's time column; 1/60 s when it cannot be measured.</summary>
        public static double StepSeconds(LapTrace t)
        {
            return BrakeZoneMath.MedianStep(t.TimeS ?? new float[0]);
        }

        /// <summary>
        /// dv/dt of the speed (least-squares over about ±0.12 s) plus g·sin(grade) from the height
        /// column when the trace has one: the acceleration the car would show on the flat.
        /// NaN where the speed is missing; null without speed and time.
        /// </summary>
        public static float[] GradeCorrectedAcceleration(LapTrace t)
        {
            if (t.SpeedMs == null || t.TimeS == null || t.Count < 2) return null;
            double step = StepSeconds(t);
            int half = Math.Max(1, (int)Math.Round(HalfWindowS / step));
            var acc = new float[t.Count];
            Signal.Derivative(t.SpeedMs, acc, half, step);
            float[] climb = null;
            if (t.Y != null)
            {
                climb = new float[t.Count];
                Signal.Derivative(t.Y, climb, half, step);
            }
            for (int i = 0; i < t.Count; i++)
            {
                double v = t.SpeedMs[i];
                if (double.IsNaN(v)) { acc[i] = float.NaN; continue; }
                if (climb == null || double.IsNaN(climb[i]) || v < MinGradeSpeedMs) continue;
                double tan = climb[i] / v;  // vertical over horizontal speed
                acc[i] += (float)(Gravity * tan / Math.Sqrt(1.0 + tan * tan));
            }
            return acc;
        }
    }
}
