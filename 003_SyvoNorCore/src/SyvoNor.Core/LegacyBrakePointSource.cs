/*
 * Turns a completed lap's brake-onset distances into one brake marker per onset, measured against
 * an optional lap trace. Onsets are sorted, and each zone runs from its onset's trace index to the
 * next onset's index, or to the trace end for the last onset. The trace supplies entry speed,
 * minimum speed before throttle pickup, deceleration over a fixed window, peak brake and release
 * distance. Without a usable trace only the position is filled, the measurements stay NaN and
 * release equals the onset.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// Markers exactly as the format has always carried them, and exactly as 1.0-1.2 derived them on load:
    /// RDB1 zone = sorted onset cut through the trace.
    /// </summary>
    public sealed class LegacyBrakePointSource : BrakePointSource
    {
        /// <summary>
        /// Throttle at or above this percentage ends the minimum-speed scan; the window is how far
        /// past the onset the deceleration estimate reaches.
        /// </summary>
        private const double ThrottlePickupPct = 20d;
        private const double ZoneWindowM = 25d;

        public override BrakePoint[] Extract(CompletedLap geometry, LapTrace trace, CoachSettings settings)
        {
            if (geometry == null || geometry.OnsetDistances == null)
            {
                return new BrakePoint[0];
            }
            // Cloned before sorting so the lap's own onset array keeps its order.
            double[] cuts = (double[])geometry.OnsetDistances.Clone();
            Array.Sort(cuts);
            double brakeReleased = settings != null ? settings.BrakeReleasedPct : 5.0;
            List<BrakePoint> zones = new List<BrakePoint>(cuts.Length);
            for (int i = 0; i < cuts.Length; i++)
            {
                double sCut = cuts[i];
                double px, pz;
                ReferenceGeometry.PointAt(geometry.Points, geometry.LapLength, sCut, out px, out pz);
                double speedMs = double.NaN, minSpeedMs = double.NaN, decel = double.NaN, peakBrake = double.NaN;
                double releaseS = sCut;
                if (trace != null && trace.Count > 1 && trace.OwnS != null)
                {
                    // Clamped so an onset past the last sample still starts at a valid index.
                    int zoneStart = Math.Min(trace.IndexAtOwnS(sCut), trace.Count - 1);
                    int zoneEnd = i + 1 < cuts.Length ? Math.Min(trace.IndexAtOwnS(cuts[i + 1]), trace.Count) : trace.Count;
                    // A zone that collapses, such as two onsets mapping to the same index, gets
                    // one sample so the scans below still run.
                    if (zoneEnd <= zoneStart)
                    {
                        zoneEnd = Math.Min(zoneStart + 1, trace.Count);
                    }
                    if (trace.SpeedMs != null)
                    {
                        speedMs = ReferenceGeometry.ValueAtOwnS(trace, trace.SpeedMs, sCut);
                        minSpeedMs = speedMs;
                        for (int t = zoneStart; t < zoneEnd; t++)
                        {
                            // The first sample is exempt, so a zone entered with throttle still
                            // counts its entry speed. The scan stops at the first later sample
                            // with throttle at 20 percent or more.
                            if (trace.ThrottlePct != null && trace.ThrottlePct[t] >= ThrottlePickupPct && t > zoneStart)
                            {
                                break;
                            }
                            if (trace.SpeedMs[t] < minSpeedMs)
                            {
                                minSpeedMs = trace.SpeedMs[t];
                            }
                        }
                        // The second speed is sampled 25 m past the onset, or at the trace's last
                        // distance when less remains, and span shrinks to match.
                        double v2 = ReferenceGeometry.ValueAtOwnS(
                            trace, trace.SpeedMs, Math.Min(sCut + ZoneWindowM, trace.OwnS[trace.Count - 1]));
                        double span = Math.Min(ZoneWindowM, trace.OwnS[trace.Count - 1] - sCut);
                        // Constant-deceleration estimate: 50 m/s at the onset and 40 m/s 25 m
                        // later gives (2500 - 1600) / 50 = 18 m/s². A span of 1 m or less near the
                        // trace end yields NaN.
                        decel = span > 1.0 ? (speedMs * speedMs - v2 * v2) / (2.0 * span) : double.NaN;
                    }
                    if (trace.BrakePct != null)
                    {
                        int zoneEndForPeak = zoneEnd;
                        // For a non-final zone, walks back from the zone end over samples still at
                        // or above the release threshold, so braking that carries into the next
                        // onset is left out of this zone's peak. The trim applies only if samples
                        // remain after zoneStart.
                        if (zoneEnd < trace.Count)
                        {
                            int cross = zoneEnd;
                            while (cross - 1 > zoneStart && trace.BrakePct[cross - 1] >= brakeReleased)
                            {
                                cross--;
                            }
                            if (cross - 1 > zoneStart)
                            {
                                zoneEndForPeak = cross;
                            }
                        }
                        double releaseWindowS = settings != null ? settings.BrakeReleasedWindowMs / 1000.0 : 0.5;
                        peakBrake = 0;
                        int runStart = -1;
                        // Peak is the highest braked sample. A braked sample resets the run of low
                        // samples, and a low run ends the scan once it has lasted the release
                        // window in TimeS seconds (default 0.5 s), or at once when TimeS is
                        // missing.
                        for (int t = zoneStart; t < zoneEndForPeak; t++)
                        {
                            double b = trace.BrakePct[t];
                            if (b >= brakeReleased)
                            {
                                if (b > peakBrake)
                                {
                                    peakBrake = b;
                                }
                                runStart = -1;
                                continue;
                            }
                            if (runStart < 0)
                            {
                                runStart = t;
                            }
                            if (trace.TimeS == null || trace.TimeS[t] - trace.TimeS[runStart] >= releaseWindowS)
                            {
                                break;
                            }
                        }
                        // Release is the start of the last low run seen, or, when none was seen,
                        // the peak-zone end clamped to the last sample.
                        releaseS = trace.OwnS[runStart >= 0 ? runStart : Math.Min(zoneEndForPeak, trace.Count - 1)];
                    }
                }
                // Every marker is flagged significant with corner id -1.
                zones.Add(new BrakePoint(sCut, px, pz, speedMs, minSpeedMs, decel, peakBrake, releaseS, true, -1));
            }
            return zones.ToArray();
        }
    }
}
