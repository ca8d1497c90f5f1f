/*
 * Turns a lap's recorded brake trace into candidate brake points, one for each brake application
 * found, and hands them to BrakeZoneMath.Finish for the final list. A null trace, one with fewer
 * than three samples, or any missing channel falls back to the geometric onsets.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// Brake points from the brake applications of a recorded trace. When the
    /// trace is missing or too short, only the geometric onsets the lap
    /// capture already found are returned.
    public sealed class RobustBrakePointSource : BrakePointSource
    {
        public RobustBrakePointSource()
        {
        }

        public override BrakePoint[] Extract(CompletedLap geometry, LapTrace trace, CoachSettings settings)
        {
            if (trace == null || trace.Count < 3 || trace.BrakePct == null || trace.OwnS == null || trace.TimeS == null ||
                trace.SpeedMs == null || trace.X == null || trace.Z == null)
                return BrakeZoneMath.FromGeometryOnsets(geometry);

            var apps = BrakeZoneMath.FindApplications(trace, settings);
            var throttle = BrakeZoneMath.Throttle(trace);
            int n = trace.Count;
            var candidates = new List<BrakeZoneMath.Candidate>(apps.Count);
            for (int i = 0; i < apps.Count; i++)
            {
                var app = apps[i];
                // Each zone runs to the sample before the next application, or to the trace end,
                // and is cut short at the first sample after the application where throttle
                // reaches 20.
                int end = i + 1 < apps.Count ? apps[i + 1].Start - 1 : n - 1;
                int tEnd = BrakeZoneMath.FirstAtOrAbove(throttle, app.End + 1, end, 20d);
                if (tEnd >= 0) end = tEnd;
                // The onset is an index plus a fraction toward the next sample, used to
                // interpolate the onset speed.
                BrakeZoneMath.Onset(trace, app, settings, out var onsetIndex, out var onsetFraction);
                var c = new BrakeZoneMath.Candidate
                {
                    StartIndex = app.Start,
                    EndIndex = app.End,
                    OnsetIndex = onsetIndex,
                    OnsetFraction = onsetFraction,
                    OnsetSpeed = BrakeZoneMath.Lerp(trace.SpeedMs, onsetIndex, onsetFraction),
                    MinSpeed = BrakeZoneMath.MinBetween(trace.SpeedMs, app.Start, end),
                    PeakBrakePct = app.Peak,
                    ReleaseS = BrakeZoneMath.ReleaseS(
                        trace, BrakeZoneMath.ReleaseIndex(trace, app.End, settings), settings),
                    OnBeforeTraceStart = app.Start == 0,
                };
                // With the filter off every candidate is significant; otherwise it must pass both
                // the speed-drop and the peak-brake thresholds.
                c.Significant = !settings.BrakeSignificanceFilterEnabled ||
                                c.OnsetSpeed - c.MinSpeed >= settings.SignificantSpeedDropMps &&
                                c.PeakBrakePct >= settings.SignificantPeakBrakePct;
                candidates.Add(c);
            }
            return BrakeZoneMath.Finish(trace, trace.SpeedMs, candidates, throttle, settings);
        }
    }
}
