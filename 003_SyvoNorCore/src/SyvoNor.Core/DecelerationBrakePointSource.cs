using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// Brake points of a recorded trace from its speed alone, as a replay gives it: each
    /// deceleration of at least `ReplayDecelOnsetMps2` held for `ReplayDecelMinSeconds` is one
    /// braking, its onset where the speed began to fall (within `OnsetRampSeconds`).
    public sealed class DecelerationBrakePointSource : BrakePointSource
    {
        public override BrakePoint[] Extract(CompletedLap geometry, LapTrace trace, CoachSettings settings)
        {
            if (trace == null || trace.Count < 3 || trace.OwnS == null || trace.TimeS == null ||
                trace.SpeedMs == null || trace.X == null || trace.Z == null)
                return new BrakePoint[0];

            float[] v = trace.SpeedMs, t = trace.TimeS;
            var candidates = new List<BrakeZoneMath.Candidate>();
            for (int i = 0; i < trace.Count - 1; i++)
            {
                if (Decel(v, t, i) < settings.ReplayDecelOnsetMps2) continue;
                int start = i;
                while (i + 1 < trace.Count - 1 && Decel(v, t, i + 1) >= settings.ReplayDecelOnsetMps2) i++;
                int end = i + 1;
                if (t[end] - t[start] < settings.ReplayDecelMinSeconds - 0.0001) continue;
                int onset = start;
                while (onset > 0 && v[onset - 1] > v[onset] && t[start] - t[onset - 1] <= settings.OnsetRampSeconds + 1e-9) onset--;
                var c = new BrakeZoneMath.Candidate
                {
                    StartIndex = start,
                    EndIndex = end,
                    OnsetIndex = onset,
                    OnsetSpeed = v[onset],
                    MinSpeed = BrakeZoneMath.MinBetween(v, start, end),
                    PeakBrakePct = double.NaN,
                    ReleaseS = trace.OwnS[end],
                    OnBeforeTraceStart = onset == 0,
                };
                c.Significant = !settings.BrakeSignificanceFilterEnabled || c.OnsetSpeed - c.MinSpeed >= settings.SignificantSpeedDropMps;
                candidates.Add(c);
            }
            return BrakeZoneMath.Finish(trace, v, candidates, BrakeZoneMath.Throttle(trace), settings);
        }

        /// <summary>Deceleration (m/s2) between sample i and the next; 0 across a repeated time.</summary>
        private static double Decel(float[] v, float[] t, int i)
        {
            double dt = t[i + 1] - t[i];
            return dt > 0.0 ? (v[i] - v[i + 1]) / dt : 0.0;
        }
    }
}
