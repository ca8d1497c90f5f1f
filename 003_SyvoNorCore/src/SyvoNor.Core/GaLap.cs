using System;
using System.Collections.Generic;

namespace SyvoNor.Core;

/// <summary>Lap-level measurements: the longest straight, top speed and high-speed share.</summary>
internal static class GaLap
{
    public const double FullThrottlePct = 98.0;
    public const double MergeGapSeconds = 0.5;
    public const double BrakeOffPct = 5.0;
    public const double WrapSeconds = 1.0;

    /// <summary>
    /// A straight is the longest run where throttle stays flat out, merged over short off-throttle dips
    /// when no braking occurred in between. When the run reaches both the first and last sample and the
    /// lap starts and ends within a second, it is continued across the wrap using its tail start.
    /// </summary>
    public static GaStraightRun LongestStraight(LapTrace t)
    {
        var thr = GaSignals.Throttle(t);
        if (thr == null || t.OwnS == null || t.TimeS == null || t.Count < 2) return null;

        var starts = new List<int>();
        var ends = new List<int>();
        int i = 0;
        while (i < t.Count)
        {
            // The negated comparison also skips NaN throttle samples, so they never start or
            // extend a run.
            if (!(thr[i] >= FullThrottlePct)) { i++; continue; }
            int s = i;
            while (i + 1 < t.Count && thr[i + 1] >= FullThrottlePct) i++;
            starts.Add(s);
            ends.Add(i);
            i++;
        }
        if (starts.Count == 0) return null;

        // Merge adjacent runs separated by a brief lift with no braking in between.
        var mergedStarts = new List<int> { starts[0] };
        var mergedEnds = new List<int> { ends[0] };
        for (int k = 1; k < starts.Count; k++)
        {
            int last = mergedEnds[mergedEnds.Count - 1];
            // The gap runs from the end of the merged run to the next start. For example, an end
            // at 10.2 s and a start at 10.6 s is 0.4 s, which merges unless braking occurred.
            bool close = t.TimeS[starts[k]] - t.TimeS[last] <= MergeGapSeconds;
            if (close && !BrakedBetween(t, last, starts[k]))
            {
                mergedEnds[mergedEnds.Count - 1] = ends[k];
            }
            else
            {
                mergedStarts.Add(starts[k]);
                mergedEnds.Add(ends[k]);
            }
        }

        // At least two runs are required, so a single run that spans the whole lap is never
        // counted twice.
        bool wraps = mergedStarts.Count >= 2
                     && t.TimeS[mergedStarts[0]] - t.TimeS[0] <= WrapSeconds
                     && t.TimeS[t.Count - 1] - t.TimeS[mergedEnds[mergedEnds.Count - 1]] <= WrapSeconds;

        GaStraightRun best = null;
        for (int k = 0; k < mergedStarts.Count; k++)
        {
            // The first and last runs are one physical straight only when the lap wraps.
            if (wraps && k == mergedStarts.Count - 1) continue;
            var run = new GaStraightRun
            {
                StartIndex = mergedStarts[k],
                EndIndex = mergedEnds[k],
                LengthM = t.OwnS[mergedEnds[k]] - t.OwnS[mergedStarts[k]],
            };
            if (wraps && k == 0)
            {
                int tail = mergedStarts[mergedStarts.Count - 1];
                run.TailStartIndex = tail;
                // Adds the tail distance. For example, a 300 m head and a tail from 4800 m to the
                // lap end at 4950 m give 450 m.
                run.LengthM += t.OwnS[t.Count - 1] - t.OwnS[tail];
            }
            // The strict comparison keeps the earlier run on equal lengths.
            if (best == null || run.LengthM > best.LengthM) best = run;
        }
        return best;
    }

    public static double TopSpeedMs(LapTrace t)
    {
        if (t.SpeedMs == null || t.Count == 0) return double.NaN;
        // Starting at zero means a lap of only NaN or non-positive speeds returns 0, not NaN.
        double best = 0;
        for (int i = 0; i < t.Count; i++)
            if (t.SpeedMs[i] > best) best = t.SpeedMs[i];
        return best;
    }

    public const double HighSpeedFraction = 0.95;

    /// <summary>Share of the lap at or above 95 percent of top speed, time weighted.</summary>
    public static double HighSpeedShare(LapTrace t, double topSpeedMs)
    {
        // The negated test rejects a top speed that is zero, negative or NaN.
        if (t.SpeedMs == null || t.TimeS == null || t.Count < 2 || !(topSpeedMs > 0)) return double.NaN;
        double fallback = GaDynamics.StepSeconds(t);
        double seconds = 0;
        double total = 0;
        for (int i = 0; i < t.Count; i++)
        {
            // The last sample has no successor, so it is weighted with the fallback step.
            double dt = i + 1 < t.Count ? t.TimeS[i + 1] - t.TimeS[i] : fallback;
            total += dt;
            if (t.SpeedMs[i] >= HighSpeedFraction * topSpeedMs) seconds += dt;
        }
        return total > 0 ? seconds / total : double.NaN;
    }

    // True when the brake was applied anywhere between the two samples.
    private static bool BrakedBetween(LapTrace t, int from, int to)
    {
        // Without a brake channel, every close gap counts as unbraked and merges.
        if (t.BrakePct == null) return false;
        // The range is inclusive at both ends, so braking on either boundary sample blocks the
        // merge.
        for (int i = from; i <= to; i++)
            if (t.BrakePct[i] >= BrakeOffPct) return true;
        return false;
    }
}
