using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// O cálculo do ponto de freada: agrupa o pedal em aplicações, acha a
    /// onset de cada uma, descarta os toques e funde frenagens próximas.
    /// </summary>
    internal static class BrakeZoneMath
    {
        internal const double PickupThrottlePct = 20.0;

        /// <summary>
        /// Throttle a partir do qual o piloto reabriu antes da frenagem seguinte.
        /// </summary>
        internal const double ApproachThrottlePct = 50.0;

        /// <summary>
        /// Distância abaixo da qual frenagens seguidas sem reabertura entre
        /// elas viram uma frenagem só.
        /// </summary>
        internal const double ZoneMergeM = 60.0;

        /// <summary>
        /// Subida de pressão tolerada entre duas amostras ao recuar pela rampa
        /// de ataque.
        /// </summary>
        internal const double RampDropTolerancePct = 2.0;

        /// <summary>
        /// Coluna de throttle ao estilo dos leitores: entrada real de pedal
        /// quando o gravador a escreveu, saída do TCS como retrocompatibilidade.
        /// </summary>
        internal static float[] Throttle(LapTrace t)
        {
            if ((t.ThrottleInputPct != null) && t.Channels.HasFlag(TelemetryChannels.ThrottleInput))
                return t.ThrottleInputPct;
            return t.ThrottlePct;
        }

        /// <summary>
        /// Linear interpolation of the 0–100 columns. NaN when `column` is null.
        /// </summary>
        internal static double Lerp(float[] column, int i, double f)
        {
            if (column == null)
                return double.NaN;
            int j = Math.Min(i + 1, column.Length - 1);
            return column[i] + f * (column[j] - column[i]);
        }

        /// <summary>
        /// Linear fraction within [i, i+1] where `column` crosses `level`,
        /// clamped to [0, 1]; 0 on a flat step.
        /// </summary>
        internal static double CrossFraction(float[] column, int i, double level)
        {
            double left = column[i];
            double right = column[i + 1];
            if (Math.Abs(right - left) < 1e-9)
                return 0.0;
            double f = (level - left) / (right - left);
            return f < 0.0 ? 0.0 : (f > 1.0 ? 1.0 : f);
        }

        /// <summary>
        /// A column read at a given own-track s, clamped to the traversal.
        /// </summary>
        internal static double AtOwnS(LapTrace t, float[] column, double s)
        {
            if (column == null || t.Count == 0)
                return double.NaN;
            var own = t.OwnS;
            if (s <= own[0])
                return column[0];
            int last = t.Count - 1;
            if (s >= own[last])
                return column[last];

            int lo = 0;
            int hi = last;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (own[mid] <= s)
                    lo = mid;
                else
                    hi = mid;
            }

            double a = own[lo];
            double b = own[hi];
            double f = (b - a) < 1e-9 ? 0.0 : (s - a) / (b - a);
            return column[lo] + f * (column[hi] - column[lo]);
        }

        internal static double MaxBetween(float[] column, int from, int to)
        {
            if (column == null)
                return 0.0;
            double max = double.NegativeInfinity;
            for (int i = Math.Max(0, from); (i <= to) && (i < column.Length); i++)
            {
                if (column[i] > max)
                    max = column[i];
            }
            return double.IsNegativeInfinity(max) ? 0.0 : max;
        }

        /// <summary>
        /// Runs of pedal at or above `BrakeOnsetPct`, merged when the gap between
        /// them is below `BrakeApplicationMergeM`, keeping only those that last at
        /// least `BrakeApplicationMinSeconds`.
        /// </summary>
        internal static List<Application> FindApplications(LapTrace t, CoachSettings s)
        {
            float[] brake = t.BrakePct;
            int n = t.Count;

            var raw = new List<Application>();
            int i = 0;
            while (i < n)
            {
                if (brake[i] < s.BrakeOnsetPct)
                {
                    i++;
                    continue;
                }
                int start = i;
                while ((i + 1 < n) && (brake[i + 1] >= s.BrakeOnsetPct))
                    i++;
                raw.Add(new Application { Start = start, End = i, Peak = MaxBetween(brake, start, i) });
                i++;
            }

            var merged = new List<Application>();
            foreach (var a in raw)
            {
                if ((merged.Count > 0)
                    && (t.OwnS[a.Start] - t.OwnS[merged[merged.Count - 1].End]
                    < s.BrakeApplicationMergeM))
                {
                    var last = merged[merged.Count - 1];
                    last.End = a.End;
                    last.Peak = Math.Max(last.Peak, a.Peak);
                    merged[merged.Count - 1] = last;
                }
                else
                {
                    merged.Add(a);
                }
            }

            var applications = new List<Application>();
            foreach (var a in merged)
            {
                int after = Math.Min(a.End + 1, n - 1);
                double duration = t.TimeS[after] - t.TimeS[a.Start];
                if ((after == a.End) && (t.SampleHz > 0.0))
                    duration += 1.0 / t.SampleHz;
                if (duration >= s.BrakeApplicationMinSeconds - 0.0001)
                    applications.Add(a);
            }
            return applications;
        }

        /// <summary>
        /// The braking onset: the crossing of `BrakeOnsetPct` on the rise, pulled
        /// back to where the pedal left `BrakeReleasedPct` when the ramp below
        /// only rises (within `RampDropTolerancePct`) and takes no longer than
        /// `OnsetRampSeconds`.
        /// </summary>
        internal static void Onset(LapTrace t, Application a, CoachSettings s, out int index, out double fraction)
        {
            float[] brake = t.BrakePct;
            int start = a.Start;

            if (start == 0)
            {
                index = 0;
                fraction = 0.0;
                return;
            }

            index = start - 1;
            fraction = CrossFraction(brake, start - 1, s.BrakeOnsetPct);
            double onsetTime = Lerp(t.TimeS, index, fraction);

            int k = start - 1;
            while ((k >= 0) && (brake[k] >= s.BrakeReleasedPct) && (brake[k] <= brake[k + 1] + RampDropTolerancePct))
                k--;
            if ((k < 0) || (brake[k] >= s.BrakeReleasedPct))
                return;

            double extremeFraction = CrossFraction(brake, k, s.BrakeReleasedPct);
            double extremeTime = Lerp(t.TimeS, k, extremeFraction);
            if (onsetTime - extremeTime <= s.OnsetRampSeconds + 1e-9)
            {
                index = k;
                fraction = extremeFraction;
            }
        }

        /// <summary>
        /// First sample at or above `level` in [from, limit]; -1 if none.
        /// </summary>
        internal static int FirstAtOrAbove(float[] column, int from, int limit, double level)
        {
            if (column == null)
                return -1;
            for (int i = Math.Max(0, from); (i <= limit) && (i < column.Length); i++)
            {
                if (column[i] >= level)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The braking ends where the pedal falls and stays below `BrakeReleasedPct`
        /// for `BrakeReleasedWindowMs`. A shorter dip does not end the braking.
        /// Returns -1 when the pedal is never released again.
        /// </summary>
        internal static int ReleaseIndex(LapTrace t, int from, CoachSettings s)
        {
            float[] brake = t.BrakePct;
            int n = t.Count;
            for (int i = from + 1; i < n; i++)
            {
                if (brake[i] >= s.BrakeReleasedPct)
                    continue;
                bool confirmed = true;
                for (int j = i + 1; (j < n) && ((t.TimeS[j] - t.TimeS[i]) * 1000f < s.BrakeReleasedWindowMs); j++)
                {
                    if (brake[j] >= s.BrakeReleasedPct)
                    {
                        confirmed = false;
                        i = j;
                        break;
                    }
                }
                if (confirmed)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The released moment, on the own track: interpolated where the pressure
        /// crossed back under `BrakeReleasedPct`; the end of the trace when never
        /// released.
        /// </summary>
        internal static double ReleaseS(LapTrace t, int k, CoachSettings s)
        {
            if (k < 0)
                return t.OwnS[t.Count - 1];
            if (k == 0)
                return t.OwnS[0];
            double f = CrossFraction(t.BrakePct, k - 1, s.BrakeReleasedPct);
            return Lerp(t.OwnS, k - 1, f);
        }

        /// <summary>
        /// The constant-deceleration fit from the braking start over up to
        /// `ZoneDecelWindowM`, never past the release: `(v(s0)^2 - v(s0+w)^2) /
        /// (2*w)`. NaN when the span is under 1 m or the result is not positive.
        /// </summary>
        internal static double ZoneDecel(LapTrace t, float[] speed, double onsetS, double onsetSpeed, double releaseS, CoachSettings s)
        {
            double w = Math.Min(s.ZoneDecelWindowM, releaseS - onsetS);
            if ((w < 1.0) || double.IsNaN(onsetSpeed))
                return double.NaN;
            double aheadSpeed = AtOwnS(t, speed, onsetS + w);
            double dec = ((onsetSpeed * onsetSpeed) - (aheadSpeed * aheadSpeed)) / (2.0 * w);
            return dec > 0.0 ? dec : double.NaN;
        }

        /// <summary>
        /// Median time gap between consecutive samples; 1/60 s when it cannot
        /// be measured.
        /// </summary>
        internal static double MedianStep(float[] time)
        {
            int n = time.Length - 1;
            if (n < 1)
                return 1.0 / 60.0;
            double[] steps = new double[n];
            for (int i = 0; i < n; i++)
                steps[i] = time[i + 1] - time[i];
            double median = Signal.Median(steps, n);
            return median > 0.0 ? median : (1.0 / 60.0);
        }

        internal static double MinBetween(float[] column, int from, int to)
        {
            double min = double.PositiveInfinity;
            for (int i = Math.Max(0, from); (i <= to) && (i < column.Length); i++)
            {
                if (column[i] < min)
                    min = column[i];
            }
            return double.IsPositiveInfinity(min) ? double.NaN : min;
        }

        /// <summary>
        /// Candidato a ponto de freada, com as bordas já resolvidas.
        /// </summary>
        internal sealed class Candidate
        {
            public int StartIndex;
            public int EndIndex;
            public int OnsetIndex;
            public double OnsetFraction;
            public double OnsetSpeed;
            public double MinSpeed;
            public double PeakBrakePct;
            public double ReleaseS;
            public bool Significant;
            /// Onset recuada até o início do trecho gravado.
            public bool OnBeforeTraceStart;
        }

        /// <summary>
        /// Constrói os pontos de freada a partir dos candidatos: descarta os
        /// toques, funde frenagens significativas próximas sem reabertura entre
        /// elas, ignora as que começam antes do trecho ou abaixo da velocidade
        /// mínima e ordena por distância.
        /// </summary>
        internal static BrakePoint[] Finish(LapTrace t, float[] speed, List<Candidate> candidates, float[] throttle, CoachSettings s)
        {
            var survivors = new List<Candidate>(candidates.Count);
            for (int c = 0; c < candidates.Count; c++)
            {
                if (s.BrakeSignificanceFilterEnabled && !candidates[c].Significant && IsTap(t, candidates, c, throttle, s))
                    continue;
                survivors.Add(candidates[c]);
            }

            var fused = new List<Candidate>(survivors.Count);
            foreach (var c in survivors)
            {
                Candidate region = null;
                for (int i = fused.Count - 1; i >= 0; i--)
                {
                    if (fused[i].Significant)
                    {
                        region = fused[i];
                        break;
                    }
                }
                if (c.Significant && (region != null) && (t.OwnS[c.StartIndex] - t.OwnS[region.EndIndex] < ZoneMergeM)
                    && (MaxBetween(throttle, region.EndIndex, c.StartIndex) < ApproachThrottlePct))
                {
                    region.EndIndex = c.EndIndex;
                    region.PeakBrakePct = Math.Max(region.PeakBrakePct, c.PeakBrakePct);
                    region.MinSpeed = Math.Min(region.MinSpeed, c.MinSpeed);
                    region.ReleaseS = c.ReleaseS;
                    // Os não significativos depois da região fundida saem.
                    for (int i = fused.Count - 1; (i >= 0) && !ReferenceEquals(fused[i], region); i--)
                    {
                        if (!fused[i].Significant)
                            fused.RemoveAt(i);
                    }
                    continue;
                }
                fused.Add(c);
            }

            double minOnsetSpeed = s.MinOnsetSpeedKmh / 3.6;
            var points = new List<BrakePoint>(fused.Count);
            foreach (var c in fused)
            {
                if (c.OnBeforeTraceStart || (c.OnsetSpeed < minOnsetSpeed))
                    continue;
                double onsetS = Lerp(t.OwnS, c.OnsetIndex, c.OnsetFraction);
                double onsetX = Lerp(t.X, c.OnsetIndex, c.OnsetFraction);
                double onsetZ = Lerp(t.Z, c.OnsetIndex, c.OnsetFraction);
                double decel = ZoneDecel(t, speed, onsetS, c.OnsetSpeed, c.ReleaseS, s);
                points.Add(new BrakePoint(onsetS, onsetX, onsetZ, c.OnsetSpeed, c.MinSpeed, decel, c.PeakBrakePct, c.ReleaseS, c.Significant, -1));
            }

            points.Sort((p, q) => p.S.CompareTo(q.S));
            return points.ToArray();
        }

        /// <summary>
        /// Toque sobre o pedal: um candidato seguido, dentro de
        /// `BrakeZoneWindowM` e sem o throttle chegar a `ApproachThrottlePct`
        /// no meio, por uma frenagem significativa.
        /// </summary>
        private static bool IsTap(LapTrace t, List<Candidate> c, int i, float[] throttle, CoachSettings s)
        {
            double applicationS = t.OwnS[c[i].StartIndex];
            for (int j = i + 1; j < c.Count; j++)
            {
                if (t.OwnS[c[j].StartIndex] - applicationS > s.BrakeZoneWindowM)
                    return false;
                if (MaxBetween(throttle, c[i].EndIndex, c[j].StartIndex) >= ApproachThrottlePct)
                    return false;
                if (c[j].Significant)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Pontos de freada a partir das onsets da geometria da pista, ordenados
        /// por distância, com a posição {X, Z} interpolada no traçado. Velocidade,
        /// desaceleração e pressão ficam ausentes.
        /// </summary>
        internal static BrakePoint[] FromGeometryOnsets(CompletedLap geometry)
        {
            if (geometry == null || geometry.OnsetDistances == null)
                return new BrakePoint[0];

            double[] sorted = (double[])geometry.OnsetDistances.Clone();
            Array.Sort(sorted);

            var points = new BrakePoint[sorted.Length];
            for (int i = 0; i < sorted.Length; i++)
            {
                PositionOnPolyline(geometry.Points, geometry.LapLength, sorted[i], out double x, out double z);
                points[i] = new BrakePoint(sorted[i], x, z, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, true, -1);
            }
            return points;
        }

        /// <summary>
        /// A posição {X, Z} sobre o traçado em um comprimento s, por
        /// interpolação linear entre os vértices da geometria. Sem vértices a
        /// posição sai NaN.
        /// </summary>
        internal static void PositionOnPolyline(TracePoint[] pts, double lapLength, double s, out double x, out double z)
        {
            x = double.NaN;
            z = double.NaN;
            if (pts == null || pts.Length == 0)
                return;

            int n = pts.Length;
            if (lapLength > 0.0)
            {
                s %= lapLength;
                if (s < 0.0)
                    s += lapLength;
            }
            for (int i = 0; i < n; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % n];
                double next = (i + 1 < n) ? b.S : lapLength;
                if ((s >= a.S) && (s <= next))
                {
                    double span = next - a.S;
                    double f = span < 1e-9 ? 0.0 : (s - a.S) / span;
                    x = a.X + f * (b.X - a.X);
                    z = a.Z + f * (b.Z - a.Z);
                    return;
                }
            }
            x = pts[n - 1].X;
            z = pts[n - 1].Z;
        }


        /// <summary>
        /// A run of brake samples forming one braking application.
        /// </summary>
        internal struct Application
        {
            public int Start;
            public int End;
            public double Peak;
        }
    }
}
