/*
 * Stores a lap as an immutable reference and chooses which lap becomes the reference. ReferenceLap
 * copies the trace points, the onset distances sorted together with their cue modes, and optional
 * per-point speeds, and interpolates speed by track distance. ReferenceSelector keeps one pending
 * eligible lap from Offer. On each Tick it waits for the host's last-lap time to change, and makes
 * the lap Current only when that new time equals the best lap. The pending lap is dropped after
 * PendingTimeoutFrames frames without a change.
 */
using System;

namespace SyvoNor.Core
{
    // A completed lap becomes the reference only when the host confirms,
    // over frames, that it truly equals the session best. That check is
    // what makes a traffic-polluted first lap self-correcting later.
    public sealed class ReferenceLap
    {
        public TracePoint[] Points { get; }
        public double[] OnsetDistances { get; }
        public double LapLength { get; }
        /// <summary>
        /// Segment references are open, so SpeedAt clamps past the ends instead of wrapping the
        /// distance.
        /// </summary>
        public static ReferenceLap Segment(TracePoint[] points, double[] onsetDistances, double length)
        {
            return new ReferenceLap(points, onsetDistances, length) { IsClosed = false };
        }
        public float[] PointSpeedsMs { get; }
        public OnsetCueMode[] OnsetModes { get; }
        // Legacy references preserve the historical wrapping projection.
        public bool IsClosed { get; private set; } = true;

        public ReferenceLap(TracePoint[] points, double[] onsetDistances, double lapLength)
        {
            // The arrays are cloned, so sorting here and later changes to the caller's arrays do
            // not affect each other.
            Points = (TracePoint[])points.Clone();
            OnsetDistances = (double[])onsetDistances.Clone();
            Array.Sort(OnsetDistances);
            LapLength = lapLength;
            PointSpeedsMs = NoSpeeds;
            OnsetModes = new OnsetCueMode[OnsetDistances.Length];
        }

        public ReferenceLap(
            TracePoint[] points, double[] onsetDistances, double lapLength,
            float[] pointSpeedsMs, OnsetCueMode[] onsetModes)
        {
            if (points == null) throw new ArgumentNullException("points");
            if (onsetDistances == null) throw new ArgumentNullException("onsetDistances");
            Points = (TracePoint[])points.Clone();
            var distances = (double[])onsetDistances.Clone();
            var modes = onsetModes == null
                ? new OnsetCueMode[distances.Length] : (OnsetCueMode[])onsetModes.Clone();
            if (modes.Length != distances.Length)
                throw new ArgumentException("onsetModes needs one entry per onset", "onsetModes");
            if (pointSpeedsMs != null && pointSpeedsMs.Length != 0 &&
                pointSpeedsMs.Length != Points.Length)
                throw new ArgumentException("pointSpeedsMs must be empty or one value per point", "pointSpeedsMs");
            // Sorting keys and items together keeps each mode with its distance; for example
            // distances [300, 120] with modes [A, B] become [120, 300] with [B, A].
            Array.Sort(distances, modes);
            OnsetDistances = distances;
            OnsetModes = modes;
            LapLength = lapLength;
            PointSpeedsMs = pointSpeedsMs == null || pointSpeedsMs.Length == 0
                ? NoSpeeds : (float[])pointSpeedsMs.Clone();
        }

        /// <summary>
        /// Returns NaN when there are no speeds, no points or a non-finite s. A closed lap wraps
        /// the distance: with LapLength 1000, s 1050 becomes 50 and s -20 becomes 980.
        /// </summary>
        public double SpeedAt(double s)
        {
            int n = Points.Length;
            if (PointSpeedsMs.Length == 0 || n == 0 || double.IsNaN(s) || double.IsInfinity(s)) return double.NaN;
            if (n == 1) return PointSpeedsMs[0];
            if (IsClosed && LapLength > 0)
            {
                s %= LapLength;
                if (s < 0) s += LapLength;
            }
            // Before the first point, the first speed is returned unchanged.
            if (s <= Points[0].S) return PointSpeedsMs[0];
            if (s >= Points[n - 1].S)
            {
                double terminalGap = LapLength - Points[n - 1].S;
                if (terminalGap <= 1e-9) return PointSpeedsMs[n - 1];
                // Between the last point and LapLength the speed blends toward the first point's
                // speed. For example, last S 990 at 40, first speed 60, LapLength 1000 and s 995
                // give tail 0.5 and 50.
                double tail = Math.Min(1, (s - Points[n - 1].S) / terminalGap);
                return PointSpeedsMs[n - 1] + tail * (PointSpeedsMs[0] - PointSpeedsMs[n - 1]);
            }
            // The binary search relies on Points being in ascending S order. It ends with
            // Points[lo].S <= s < Points[hi].S.
            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (Points[mid].S <= s) lo = mid; else hi = mid;
            }
            double sLo = Points[lo].S, sHi = Points[hi].S;
            // Two points at the same distance would divide by zero, so the lower point's speed is
            // used instead.
            double f = (sHi - sLo) <= 1e-9 ? 0.0 : (s - sLo) / (sHi - sLo);
            return PointSpeedsMs[lo] + f * (PointSpeedsMs[hi] - PointSpeedsMs[lo]);
        }

        public static ReferenceLap From(CompletedLap lap)
        {
            return new ReferenceLap(lap.Points, lap.OnsetDistances, lap.LapLength);
        }

        private static readonly float[] NoSpeeds = new float[0];
    }

    public sealed class ReferenceSelector
    {
        // A reference arms only on confirmed session-best lap times, so no
        // completed lap ever needs to be discarded; the record is a bounded
        // safety valve in case best-lap confirmation stalls.
        public const int PendingTimeoutFrames = 60; // ~1 s at 60 Hz

        /// <summary>
        /// The pending lap, the last-lap time seen before its boundary and the frames waited so
        /// far; Offer sets all three together.
        /// </summary>
        private CompletedLap _pending;
        private int _pendingPrevLastLapMs;
        private int _pendingFrames;

        public ReferenceLap Current { get; private set; }

        /// <summary>
        /// A null or ineligible lap is ignored and leaves any earlier pending lap as it was. An
        /// eligible lap replaces the pending one and restarts the frame count.
        /// </summary>
        public void Offer(CompletedLap lap, int lastLapMsBeforeBoundary)
        {
            if (lap == null || !lap.Eligible) return;
            _pending = lap;
            _pendingPrevLastLapMs = lastLapMsBeforeBoundary;
            _pendingFrames = 0;
        }

        // Returns true the frame a new reference becomes active.
        public bool Tick(TelemetryFrame f)
        {
            if (_pending == null) return false;
            _pendingFrames++;
            // A positive last-lap time that differs from the value seen before the boundary means
            // the host has published this lap's time.
            if (f.LastLapMs > 0 && f.LastLapMs != _pendingPrevLastLapMs)
            {
                var lap = _pending;
                _pending = null;
                // LastLap == BestLap iff this exact lap set the session best.
                // A slower lap is observed and rejected.
                if (f.LastLapMs == f.BestLapMs)
                {
                    Current = ReferenceLap.From(lap);
                    return true;
                }
                return false;
            }
            // The count must exceed 60, so the pending lap is dropped on the 61st frame without a
            // time change, and no reference is set.
            if (_pendingFrames > PendingTimeoutFrames) _pending = null;
            return false;
        }

        /// <summary>
        /// Clears both the pending lap and the active reference; the frame counters are reset by
        /// the next Offer.
        /// </summary>
        public void Reset()
        {
            _pending = null;
            Current = null;
        }
    }
}
