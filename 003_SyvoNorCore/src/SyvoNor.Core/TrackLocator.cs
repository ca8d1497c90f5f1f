namespace SyvoNor.Core
{
    /// <summary>
    /// Locates the car's position on the reference lap. It finds the nearest
    /// point on a local window around the last known segment and falls back to
    /// a full scan when the car is lost. Segments that run against the
    /// direction of travel are skipped.
    /// Not thread-safe.
    /// </summary>
    public sealed class TrackLocator
    {
        private readonly CoachSettings _s;
        private ReferenceLap _ref;
        private int _lastIdx = -1;

        public TrackLocator(CoachSettings settings) { _s = settings; }

        public void SetReference(ReferenceLap reference)
        {
            _ref = reference;
            _lastIdx = -1;
            _hasPrevPos = false;
        }

        /// <summary>Clears the tracked segment and the heading memory.</summary>
        public void Reset()
        {
            _ref = null;
            _lastIdx = -1;
            _hasPrevPos = false;
        }

        // Minimum displacement between fixes required to trust the derived
        // heading. Below this the direction filter is skipped.
        private const double MinMoveForHeadingMetres = 0.2;

        private bool _hasPrevPos;
        private double _prevX, _prevZ;

        /// <summary>
        /// Locates the car at the given position. Keeps searching around the
        /// last valid segment within <c>LocatorWindowPoints</c>. When that
        /// fails it searches the whole lap, and beyond the lost threshold it
        /// reports <c>Found = false</c>.
        /// </summary>
        public LocateResult Locate(double x, double z)
        {
            if (_ref == null || _ref.Points.Length < 2)
                return new LocateResult { Found = false, LateralError = double.PositiveInfinity, SegmentIndex = -1 };

            // Travel heading from successive fixes, for the filter below. Zero
            // when there is no usable prior fix; the filter then skips itself.
            double dirX = 0.0, dirZ = 0.0;
            bool dirUsable = false;
            if (_hasPrevPos)
            {
                dirX = x - _prevX;
                dirZ = z - _prevZ;
                dirUsable = dirX * dirX + dirZ * dirZ >= MinMoveForHeadingMetres * MinMoveForHeadingMetres;
            }

            // The fix is recorded once the locator has run, on every path out of
            // here — including the steady-state early return below.
            _prevX = x; _prevZ = z; _hasPrevPos = true;

            int n = _ref.Points.Length;

            if (_lastIdx >= 0 && 2 * _s.LocatorWindowPoints + 1 < n)
            {
                int from = _lastIdx - _s.LocatorWindowPoints;
                int to = _lastIdx + _s.LocatorWindowPoints;
                var local = Search(x, z, from, to, dirUsable, dirX, dirZ);
                int fromNorm = ((from % n) + n) % n;
                int toNorm = ((to % n) + n) % n;
                bool edge = local.SegmentIndex == fromNorm || local.SegmentIndex == toNorm;
                if (!edge && local.LateralError <= _s.LostThresholdMetres)
                {
                    local.Found = true;
                    _lastIdx = local.SegmentIndex;
                    return local;
                }
            }

            var global = Search(x, z, 0, n - 1, dirUsable, dirX, dirZ);
            if (global.LateralError <= _s.LostThresholdMetres)
            {
                global.Found = true;
                _lastIdx = global.SegmentIndex;
            }
            else
            {
                global.Found = false;
                global.SegmentIndex = -1;
                _lastIdx = -1;
            }
            return global;
        }

        /// <summary>
        /// Nearest point over segments [from, to] (modular). Segments whose
        /// direction opposes the car's travel are dropped.
        /// </summary>
        private LocateResult Search(double x, double z, int from, int to,
                                    bool useDir, double dirX, double dirZ)
        {
            var pts = _ref.Points;
            int n = pts.Length;
            var best = new LocateResult { LateralError = double.PositiveInfinity, SegmentIndex = -1 };

            for (int i = from; i <= to; i++)
            {
                int idx = ((i % n) + n) % n;
                int nextIdx = (idx + 1) % n;

                // On an open reference the segment from the last point back to
                // index 0 is not part of the lap, so it is skipped.
                if (!_ref.IsClosed && nextIdx == 0)
                    continue;

                var a = pts[idx];
                var b = pts[nextIdx];

                double abX = b.X - a.X;
                double abZ = b.Z - a.Z;

                if (useDir && (abX * dirX + abZ * dirZ < 0.0))
                    continue;

                double abLenSq = abX * abX + abZ * abZ;
                // Projection parameter clamped to [0, 1] so the projected point
                // never leaves the segment.
                double tParam = abLenSq < 1e-9 ? 0.0 : Clamp(((x - a.X) * abX + (z - a.Z) * abZ) / abLenSq, 0.0, 1.0);

                double projX = a.X + tParam * abX;
                double projZ = a.Z + tParam * abZ;
                double lat = LapRecorder.Dist(projX, projZ, x, z);

                if (lat < best.LateralError)
                {
                    // The closing segment of a loop has no following S, so its
                    // length is the rest of the reference lap.
                    double segLen = (nextIdx == 0) ? _ref.LapLength - a.S : b.S - a.S;
                    double sMeters = a.S + tParam * segLen;
                    if (_ref.IsClosed && sMeters >= _ref.LapLength)
                        sMeters -= _ref.LapLength;

                    best = new LocateResult { LateralError = lat, SegmentIndex = idx, S = sMeters };
                }
            }
            return best;
        }

        private static double Clamp(double v, double lo, double hi) =>
            v < lo ? lo : (v > hi ? hi : v);
    }
}
