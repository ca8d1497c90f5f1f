/*
 * Converts an own-best reference's recorded trace into a strictly increasing distance-to-time
 * table for live timing, or returns null when the trace does not qualify. Samples are aligned onto
 * the reference line, and the table is padded to start at 0 m and 0 s and to end at the lap length
 * and lap time.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>Time trace validated and prepared off runtime frames.</summary>
    public sealed class DashboardTimedReference
    {
        private DashboardTimedReference(ReferenceRecord record, double[] distances, double[] times)
        { Record = record; Distances = distances; Times = times; GeometryIdentity = DashboardComparisonIdentity.Geometry(record); }

        public ReferenceRecord Record { get; }
        public string GeometryIdentity { get; }
        internal double[] Distances { get; }
        internal double[] Times { get; }
        public double TimeAt(double progress) { return DashboardTiming.Interpolate(Distances, Times, progress); }
        /// <summary>
        /// A match requires a known track and car and the same physics era as the record.
        /// </summary>
        public bool Compatible(TrackKey track, CarIdentity car, string era)
        { return track != null && car != null && !track.IsUnknown && car.Key != "car-unknown" && Record.Track.Equals(track) && Record.Car.Equals(car) && Record.PhysicsEra == era; }

        public static DashboardTimedReference Create(ReferenceRecord own, CoachSettings settings)
        {
            var trace = own?.Trace;
            if (own == null || own.Kind != Core.ReferenceKind.OwnBest || own.LapTimeMs <= 0 || own.LapLength <= 0
                || own.Points.Length < 3 || trace == null || trace.Count < 3 || trace.TimeS == null || trace.OwnS == null
                || trace.X == null || trace.Z == null) return null;
            int count = trace.Count;
            // The trace must start within 5 m and 0.25 s and end within 5 m of the lap length. Its
            // last time must match the lap time within the larger of 500 ms or 0.5%, which for a
            // 90000 ms lap is 500 ms.
            if (trace.OwnS[0] > 5 || trace.TimeS[0] > .25 || trace.TimeS[0] < 0
                || trace.OwnS[count - 1] < own.LapLength - 5
                || Math.Abs(trace.TimeS[count - 1] * 1000.0 - own.LapTimeMs) > Math.Max(500, own.LapTimeMs * .005)) return null;
            var aligned = LapAligner.Align(trace, own.ToReferenceLap(), settings);
            var d = new List<double>(); var t = new List<double>();
            for (int i = 0; i < count; i++)
            {
                if (!DashboardTiming.Finite(trace.TimeS[i]) || !DashboardTiming.Finite(trace.X[i]) || !DashboardTiming.Finite(trace.Z[i])
                    || aligned.Located[i] == 0 || i > 0 && trace.TimeS[i] < trace.TimeS[i - 1]) return null;
                double distance = aligned.RefS[i];
                if (i == count - 1 && trace.OwnS[i] >= own.LapLength - 5) distance = Math.Min(own.LapLength, trace.OwnS[i]);
                // Samples that do not advance distance are skipped, which keeps distances strictly
                // increasing as the binary search in Interpolate requires.
                if (d.Count > 0 && distance <= d[d.Count - 1]) continue;
                d.Add(distance); t.Add(trace.TimeS[i]);
            }
            if (d.Count < 3 || d[0] > 5 || d[d.Count - 1] < own.LapLength - 5) return null;
            // Extend coverage to the exact start and full-lap vertices when they are missing.
            if (d[0] > 0) { d.Insert(0, 0); t.Insert(0, 0); }
            if (d[d.Count - 1] < own.LapLength)
            {
                // The lap-end point is appended only if the lap time is not earlier than the last
                // sample's time.
                if (own.LapTimeMs / 1000.0 < t[t.Count - 1]) return null;
                d.Add(own.LapLength); t.Add(own.LapTimeMs / 1000.0);
            }
            return new DashboardTimedReference(own, d.ToArray(), t.ToArray());
        }
    }

}
