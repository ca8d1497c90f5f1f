using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>
    /// Composes a virtual reference lap: ONE own fastest lap's line with every braking zone stitched from
    /// that zone's own BEST observed braking across all laps. The sum of the corners is the potential time —
    /// a theoretical bound no single lap need achieve. Needs no other author's reference.
    /// </summary>
    public static class CompositeBuilder
    {
        /// <param name="ownBest">The standalone own reference — its line, markers and speed profile.</param>
        /// <param name="bests">
        /// NOT an observation dictionary: keeping only one fold per zone keeps the zone's point, speed and
        /// release TOGETHER.
        /// </param>
        /// <param name="cleanLaps">Contributing laps, for the status text only.</param>
        public static ReferenceRecord Build(ReferenceRecord ownBest, SegmentBests bests, int cleanLaps)
        {
            if (ownBest == null || bests == null || bests.Count == 0
                || !ReferenceEquals(bests.OwnBest, ownBest))
            {
                return null;   // the bests hold speeds in another line's corner order
            }
            double ownSum = bests.SumOfBestsS;
            if (double.IsNaN(ownSum))
            {
                return null;
            }
            List<BrakePoint> zones = new List<BrakePoint>(ownBest.BrakePoints);
            int[] cue = ownBest.CueBrakePointIndices;
            DateTime recorded = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            for (int corner = 0; corner < bests.Count; corner++)
            {
                BrakePoint best = bests.BestPoint(corner);
                if (best != null)
                {
                    zones[cue[corner]] = best;    // all fields together
                }
                DateTime lapUtc = bests.BestLapUtc(corner);
                if (lapUtc > recorded)
                {
                    recorded = lapUtc;
                }
            }
            if (recorded == DateTime.MinValue)
            {
                recorded = ownBest.RecordedUtc;
            }
            zones.Sort(delegate (BrakePoint a, BrakePoint b) { return a.S.CompareTo(b.S); });
            string source = "Composite of " + cleanLaps.ToString(CultureInfo.InvariantCulture)
                            + (cleanLaps == 1 ? " lap" : " laps");
            return new ReferenceRecord(
                ReferenceKind.Composite, ownBest.Track, ownBest.Car,
                (int)Math.Round(ownSum * 1000d),
                recorded,
                ownBest.PhysicsEra,
                ownBest.Points, ownBest.PointSpeedsMs, ownBest.LapLength, zones.ToArray(), ownBest.Trace,
                source, 0d);
        }
    }
}
