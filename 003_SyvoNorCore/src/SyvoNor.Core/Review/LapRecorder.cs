using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// Accumulates one lap's frames into a polyline with its travelled distance and detects
    /// brake onsets along it. <see cref="Push"/> closes a lap when the frame's LapCount changes;
    /// <see cref="PushAttempt"/> only accumulates, and <see cref="SnapshotAttempt"/> reads the
    /// attempt so far.
    /// </summary>
    public sealed class LapRecorder
    {
        const int MinPointsForEligibility = 10;

        readonly CoachSettings _s;
        readonly List<TracePoint> _points = new List<TracePoint>();
        readonly List<double> _onsets = new List<double>();

        bool _hasLap;
        int _lapCount;
        bool _startedAtLine;
        bool _hasLastPoint;
        double _lastX, _lastZ;
        double _distance;

        // Brake-onset detection state.
        double _releasedSinceMs = double.NaN;
        double _lastOnsetS = double.NegativeInfinity;

        public LapRecorder(CoachSettings settings) { _s = settings; }

        /// <summary>Points currently in the in-progress (not yet finished) lap.</summary>
        public int PointCount => _points.Count;
        /// <summary>Detected brake onsets in the in-progress lap.</summary>
        public int OnsetCount => _onsets.Count;
        /// <summary>Distance travelled along the in-progress lap.</summary>
        public double DistanceSoFar => _distance;



        /// <summary>A snapshot of the lap currently being traced. `Eligible` is always false.</summary>
        public CompletedLap SnapshotAttempt()
            => new CompletedLap(_points.ToArray(), _onsets.ToArray(), _distance, false);
        /// <summary>
        /// Adds one frame of a lap attempt and detects brake onsets on it. Never closes or
        /// emits a finished lap.
        /// </summary>
        public void PushAttempt(TelemetryFrame frame)
        {
            if (!_hasLap) { _hasLap = true; StartLap(frame.LapCount, false); }
            AppendPoint(frame);
            DetectOnset(frame);
        }

        /// <summary>
        /// Feeds the next frame. Returns the previous lap the instant this frame's LapCount
        /// changes; otherwise null.
        /// </summary>
        public CompletedLap Push(TelemetryFrame f)
        {
            CompletedLap previous = null;
            if (!_hasLap)
            {
                _hasLap = true;
                StartLap(f.LapCount, false);
            }
            else if (f.LapCount != _lapCount)
            {
                previous = Finish();
                double carriedPending = _lastOnsetS - _distance;
                StartLap(f.LapCount, f.LapCount > _lapCount);
                _lastOnsetS = carriedPending;
            }
            AppendPoint(f);
            DetectOnset(f);
            return previous;
        }

        /// <summary>Drops the in-progress lap without emitting it (e.g. session reset).</summary>
        public void Reset()
        {
            _hasLap = false;
            StartLap(0, false);
            _releasedSinceMs = double.NaN;
        }

        void StartLap(int lapCount, bool startedAtLine)
        {
            _lapCount = lapCount;
            _startedAtLine = startedAtLine;
            _points.Clear();
            _onsets.Clear();
            _hasLastPoint = false;
            _distance = 0;
            _lastOnsetS = double.NegativeInfinity;
        }

        void AppendPoint(TelemetryFrame f)
        {
            if (!_hasLastPoint)
            {
                _points.Add(new TracePoint(f.PosX, f.PosZ, 0));
                _lastX = f.PosX; _lastZ = f.PosZ; _hasLastPoint = true;
                return;
            }
            double step = Dist(_lastX, _lastZ, f.PosX, f.PosZ);
            if (step < _s.MinPointSpacingMetres) return;
            _distance += step;
            _points.Add(new TracePoint(f.PosX, f.PosZ, _distance));
            _lastX = f.PosX; _lastZ = f.PosZ;
        }

        void DetectOnset(TelemetryFrame f)
        {
            if (f.BrakePct < _s.BrakeReleasedPct)
            {
                // Still releasing (or free) - arm on the first such frame only, and stay armed.
                if (double.IsNaN(_releasedSinceMs)) _releasedSinceMs = f.TimestampMs;
                return;
            }
            if (f.BrakePct < _s.BrakeOnsetPct) return; // already mid-pedal: neither arms nor extends

            bool wasRecentlyReleased = !double.IsNaN(_releasedSinceMs) &&
                                       (f.TimestampMs - _releasedSinceMs) >= _s.BrakeReleasedWindowMs;
            _releasedSinceMs = double.NaN; // this pedal application is spent either way

            if (!wasRecentlyReleased) return;
            if (f.SpeedMs * 3.6 < _s.MinOnsetSpeedKmh) return;

            double s = _distance + Dist(_lastX, _lastZ, f.PosX, f.PosZ);
            if (s - _lastOnsetS < _s.OnsetDebounceMetres) return;
            _onsets.Add(s);
            _lastOnsetS = s;
        }

        CompletedLap Finish()
        {
            double popDistance = _points.Count > 1 ? Dist(_lastX, _lastZ, _points[0].X, _points[0].Z) : 0;
            bool eligible = _startedAtLine && _points.Count >= MinPointsForEligibility;
            return new CompletedLap(_points.ToArray(), _onsets.ToArray(), _distance + popDistance, eligible);
        }

        internal static double Dist(double ax, double az, double bx, double bz)
        {
            double dx = bx - ax, dz = bz - az;
            return Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
