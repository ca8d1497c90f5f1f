/*
 * Geometry helpers for a closed loop of length L. They wrap distances into [0, L), measure forward
 * and signed offsets, interpolate and project positions on a reference lap's points, resample the
 * loop evenly, estimate curvature, and find the minimum throttle over an arc. Reference points are
 * expected to be sorted by S, starting near zero, because PointAt uses binary search and both
 * PointAt and Project close the loop from the last point back to the first at S=L. Forward is the
 * basic distance used by the classifier and the corner map.
 */
using System;

namespace SyvoNor.Core {
    // Геометрические примитивы закрытого контура. Все — чистые функции
    // (входные данные + трасса → результат).
    internal static class CornerGeometry {
        // Отдельная константа маски по смене передачи.
        internal const double ShiftMaskSeconds = 0.15;

        /// <summary>
        /// Maps s into [0, L), so -15 on a 3000 m lap becomes 2985 and 3005 becomes 5. When L isn't
        /// positive (including NaN) or s is NaN, s is returned unchanged.
        /// </summary>
        internal static double Wrap(double s, double lapLength) {
            if (!(lapLength > 0.0) || double.IsNaN(s)) {
                return s;
            }
            s %= lapLength;
            if (s < 0.0) {
                s += lapLength;
            }
            return s;
        }

        // Прямое расстояние от from до to по ходу петли: [0, L).
        internal static double Forward(double from, double to, double lapLength) {
            // Example on a 3000 m lap: from 2990 to 10 gives 20, and from 10 to 2990 gives 2980.
            return Wrap(to - from, lapLength);
        }

        // Знаковое отклонение (-L/2, L/2] — назад отрицательно.
        internal static double SignedDelta(double from, double to, double lapLength) {
            double d = Wrap(to - from, lapLength);
            // Example: from 10 to 2990 gives -20. A gap of exactly L/2 stays positive.
            return d > lapLength / 2.0 ? d - lapLength : d;
        }

        internal static bool IsFinite(double v) {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        // Ссылочное равенство, затем — структурное (длина круга и точки).
        internal static bool SameGeometry(ReferenceLap a, ReferenceLap b) {
            if (a == null || b == null) {
                return false;
            }
            if (ReferenceEquals(a, b)) {
                return true;
            }
            // The comparison is exact, so any rounding difference in length or point coordinates
            // counts as different geometry.
            if (a.LapLength != b.LapLength || a.Points.Length != b.Points.Length) {
                return false;
            }
            for (int i = 0; i < a.Points.Length; i++) {
                TracePoint p = a.Points[i];
                TracePoint q = b.Points[i];
                if (p.X != q.X || p.Z != q.Z || p.S != q.S) {
                    return false;
                }
            }
            return true;
        }

        // Позиция петли при пути s: бинарный поиск по S, линейная
        // интерполяция на отрезке до следующей точки (замыкание в 0 —
        // к первой точке с S=L).
        internal static void PointAt(ReferenceLap lap, double s, out double x, out double z) {
            // Needs at least one point. The search finds the last point whose S is at or below s;
            // if s is below the first point's S, lo stays 0 and t is clamped to 0.
            TracePoint[] pts = lap.Points;
            int n = pts.Length;
            s = Wrap(s, lap.LapLength);
            int lo = 0;
            int hi = n - 1;
            while (lo < hi) {
                // Rounding mid upward keeps the loop from stalling when lo and hi are adjacent.
                int mid = (lo + hi + 1) / 2;
                if (pts[mid].S <= s) {
                    lo = mid;
                } else {
                    hi = mid - 1;
                }
            }
            TracePoint a = pts[lo];
            TracePoint b = lo + 1 < n ? pts[lo + 1] : pts[0];
            // After the last point, the line runs back to the first point and ends at S=L.
            double end = lo + 1 < n ? b.S : lap.LapLength;
            double span = end - a.S;
            // A segment of zero length uses its start point instead of dividing by zero.
            double t = span > 1e-9 ? (s - a.S) / span : 0.0;
            if (t < 0.0) {
                t = 0.0;
            }
            if (t > 1.0) {
                t = 1.0;
            }
            x = a.X + t * (b.X - a.X);
            z = a.Z + t * (b.Z - a.Z);
        }

        // Равномерный ресемплинг петли: N = max(8, round(L/spacing)) точек
        // на s_j = j*L/N.
        internal static void Resample(ReferenceLap lap, double targetSpacing,
                                      out double[] xs, out double[] zs, out double spacing) {
            // Example: L=3000 with spacing 5 gives 600 points, 5 m apart. L=30 with spacing 5
            // rounds to 6, is raised to 8, and gives spacing 3.75.
            int n = Math.Max(8, (int)Math.Round(lap.LapLength / targetSpacing));
            spacing = lap.LapLength / n;
            xs = new double[n];
            zs = new double[n];
            for (int j = 0; j < n; j++) {
                PointAt(lap, j * spacing, out xs[j], out zs[j]);
            }
        }

        // Кривизна по центральной разности: h = round(chord/spacing) шагов
        // в обе стороны по кольцу; κ = wrap(θ_out − θ_in)/(h*spacing).
        // Знак > 0 — право, < 0 — лево.
        internal static double[] Curvature(double[] xs, double[] zs, double spacing, double chordM) {
            int n = xs.Length;
            // h is at least one step. Example: chord 20 with spacing 5 gives h=4 and an arc of 20
            // m.
            int h = Math.Max(1, (int)Math.Round(chordM / spacing));
            double hArcM = h * spacing;
            var kappa = new double[n];
            for (int j = 0; j < n; j++) {
                // The double modulo keeps the index non-negative when j < h, wrapping back from
                // the end of the ring.
                int a = ((j - h) % n + n) % n;
                int b = (j + h) % n;
                // Atan2(dx, dz) gives heading from +Z toward +X. Wrapping the difference stops a
                // heading that crosses ±π from looking like a turn of almost 2π.
                double thetaIn = Math.Atan2(xs[j] - xs[a], zs[j] - zs[a]);
                double thetaOut = Math.Atan2(xs[b] - xs[j], zs[b] - zs[j]);
                kappa[j] = WrapAngle(thetaOut - thetaIn) / hArcM;
            }
            return kappa;
        }

        /// <summary>
        /// Brings a into (-π, π], one 2π step at a time, so -π becomes π.
        /// </summary>
        internal static double WrapAngle(double a) {
            while (a > Math.PI) {
                a -= 2.0 * Math.PI;
            }
            while (a <= -Math.PI) {
                a += 2.0 * Math.PI;
            }
            return a;
        }

        // Проекция точки на ближайший сегмент петли. Возвращает s и
        // расстояние до сегмента. Для петли из менее чем двух точек
        // возвращает false: нужен хотя бы один сегмент.
        internal static bool Project(ReferenceLap lap, double x, double z, out double s, out double distance) {
            s = double.NaN;
            distance = double.PositiveInfinity;
            TracePoint[] pts = lap.Points;
            int n = pts.Length;
            if (n < 2) {
                return false;
            }
            // Every segment is tested, including the closing one from the last point to the first,
            // which ends at S=L. The cost grows linearly with the point count on each call.
            for (int i = 0; i < n; i++) {
                TracePoint a = pts[i];
                TracePoint b = pts[(i + 1) % n];
                double end = i + 1 < n ? b.S : lap.LapLength;
                double dx = b.X - a.X;
                double dz = b.Z - a.Z;
                double len2 = dx * dx + dz * dz;
                // A segment of zero length projects onto its start point.
                double t = len2 < 1e-12 ? 0.0 : ((x - a.X) * dx + (z - a.Z) * dz) / len2;
                if (t < 0.0) {
                    t = 0.0;
                }
                if (t > 1.0) {
                    t = 1.0;
                }
                double px = a.X + t * dx;
                double pz = a.Z + t * dz;
                double d = Math.Sqrt((px - x) * (px - x) + (pz - z) * (pz - z));
                // Strict < means the first segment found keeps a tie.
                if (d < distance) {
                    distance = d;
                    s = Wrap(a.S + t * (end - a.S), lap.LapLength);
                }
            }
            return true;
        }

        internal static double Distance(double ax, double az, double bx, double bz) {
            double dx = bx - ax;
            double dz = bz - az;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        // Буфер ±ShiftMaskSeconds вокруг сэмплов, где передача отличается
        // от передачи предыдущего сэмпла.
        internal static bool[] ShiftMask(LapTrace t) {
            // The mask stays all false when gear or time data is missing. Both inner loops stop at
            // the first sample outside the window, so TimeS must be ascending.
            var mask = new bool[t.Count];
            if (t.Gear == null || t.TimeS == null) {
                return mask;
            }
            for (int i = 1; i < t.Count; i++) {
                if (t.Gear[i] == t.Gear[i - 1]) {
                    continue;
                }
                double tShift = t.TimeS[i];
                // Example: a shift at 10.00 s with samples every 0.05 s marks samples from about
                // 9.85 s to 10.15 s, on both sides of the change.
                for (int j = i - 1; j >= 0 && tShift - t.TimeS[j] <= ShiftMaskSeconds; j--) {
                    mask[j] = true;
                }
                for (int j = i; j < t.Count && t.TimeS[j] - tShift <= ShiftMaskSeconds; j++) {
                    mask[j] = true;
                }
            }
            return mask;
        }

        // Минимум педали газа на дуге [fromS, toS] через RefS. Если входа
        // педали нет, берётся газ с маской смены передачи.
        internal static double MinThrottle(AlignedLap lap, double fromS, double toS) {
            // The pedal input is used when present, and only the fallback throttle channel gets
            // the gear-shift mask. The result is NaN when there is no source, no RefS, no samples,
            // or when every sample is skipped.
            LapTrace t = lap.Trace;
            bool useInput = t.ThrottleInputPct != null;
            float[] src = useInput ? t.ThrottleInputPct : t.ThrottlePct;
            if (src == null || lap.RefS == null || t.Count == 0) {
                return double.NaN;
            }
            double lapLength = lap.LapLength;
            double from = Wrap(fromS, lapLength);
            // Measuring span forward lets an arc cross the lap start. Example: 2950 to 50 on a
            // 3000 m lap gives span 100, and a sample at RefS 20 is 70 m ahead, so it is included.
            // When fromS equals toS, the span is 0.
            double span = Forward(fromS, toS, lapLength);
            bool[] shift = useInput ? null : ShiftMask(t);
            double min = double.NaN;
            for (int i = 0; i < t.Count; i++) {
                if (shift != null && shift[i]) {
                    continue;
                }
                if (Forward(from, lap.RefS[i], lapLength) > span) {
                    continue;
                }
                double v = src[i];
                if (double.IsNaN(v)) {
                    continue;
                }
                if (double.IsNaN(min) || v < min) {
                    min = v;
                }
            }
            return min;
        }
    }
}
