/*
 * Holds the live answer to which track is being driven and how sure it is, as an immutable
 * TrackMatch replaced under a lock. OnLineCrossing compares the car's position and heading with
 * the start points of forward catalog tracks and fingerprint entries, and gives a Provisional
 * match when exactly one track fits. OnLapCompleted runs Identify, which scores surveyed catalog
 * paths by coverage and margin and then tries the fingerprint index, and may catalogue a clean
 * unknown lap as a new fingerprint track. Every state change goes through Set, which bumps the
 * generation. Callers capture Generation before a lap and pass it back, so a result computed
 * against a replaced identity is dropped as stale.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// Provisional comes from a start crossing or a newly catalogued lap; Confirmed comes from a
    /// surveyed path, a fingerprint match or a user pick.
    /// </summary>
    public enum TrackMatchQuality { Unknown, Provisional, Confirmed }

    /// <summary>One answer to "which track is this": the key, how sure, and why.</summary>
    public sealed class TrackMatch
    {
        /// <summary>
        /// NaN coverage and margin mark matches that were not scored against a surveyed path.
        /// </summary>
        public static readonly TrackMatch None = new TrackMatch(TrackKey.Unknown, TrackMatchQuality.Unknown, double.NaN, double.NaN, "");

        public TrackMatch(TrackKey key, TrackMatchQuality quality, double coverage, double margin, string reason)
        {
            // A null key or reason is normalised, so readers never need null checks.
            Key = key ?? TrackKey.Unknown;
            Quality = quality;
            Coverage = coverage;
            Margin = margin;
            Reason = reason ?? "";
        }

        public TrackKey Key { get; }
        public TrackMatchQuality Quality { get; }
        public double Coverage { get; }
        public double Margin { get; }
        public string Reason { get; }
    }

    /// <summary>
    /// The live track identity. A start-line crossing gives a provisional match; a completed lap is
    /// compared with the data pack's surveyed paths, then with the fingerprint index, and an unknown
    /// clean lap is catalogued as a new fingerprint track. Every change bumps <see cref="Generation"/>.
    /// </summary>
    public sealed class TrackIdentifier
    {
        readonly TrackCatalog _catalog;
        readonly FingerprintIndex _fingerprints;
        readonly CoachSettings _s;
        /// <summary>
        /// _gate serialises the read-compare-Set sequences; _current is volatile so Current can be
        /// read without the lock, and _generation changes only through Interlocked in Set.
        /// </summary>
        readonly object _gate = new object();
        volatile TrackMatch _current = TrackMatch.None;
        int _generation;

        public TrackIdentifier(TrackCatalog catalog, FingerprintIndex fingerprints, CoachSettings settings)
        {
            _catalog = catalog;
            _fingerprints = fingerprints;
            _s = settings;
        }

        public TrackMatch Current => _current;
        public int Generation => Volatile.Read(ref _generation);

        /// <summary>Which track this lap drove; no state changes.</summary>
        public TrackMatch Identify(LapTrace lap)
        {
            double length;
            // IsClosedLap also supplies the lap length that the catalog's length filter uses.
            if (!PathGeometry.IsClosedLap(lap, out length)) return new TrackMatch(TrackKey.Unknown, TrackMatchQuality.Unknown, double.NaN, double.NaN, "not a closed lap");
            var catalogMatch = MatchCatalog(lap, length);
            // The fingerprint index is consulted only when the catalog gave no key, so a surveyed
            // match wins; when neither helps, the catalog's result is returned for its reason and
            // scores.
            if (catalogMatch.Quality != TrackMatchQuality.Unknown || _fingerprints == null) return catalogMatch;
            var key = _fingerprints.Match(lap, _s);
            if (key == null || key.IsUnknown) return catalogMatch;
            TrackInfo info;
            // A fingerprint key tied to a course code the catalog knows is rebuilt through
            // TrackKey.FromCourse with the catalog's track name.
            if (_catalog != null && key.CourseCode >= 0 && _catalog.TryGetByCourse(key.CourseCode, out info))
                key = TrackKey.FromCourse(key.CourseCode, info.Name);
            return new TrackMatch(key, TrackMatchQuality.Confirmed, double.NaN, double.NaN, "fingerprint match");
        }

        /// <summary>A line crossing at this position and heading; a single known start gives a provisional match.</summary>
        public TrackMatch OnLineCrossing(in TelemetryFrame f, double headingRad)
        {
            lock (_gate)
            {
                var current = _current;
                // A Confirmed identity is never replaced by a crossing, and a NaN heading cannot
                // be compared; both return the current match without bumping the generation.
                if (current.Quality == TrackMatchQuality.Confirmed || double.IsNaN(headingRad)) return current;
                TrackKey found = null;
                if (_catalog != null)
                {
                    foreach (var info in _catalog.All)
                    {
                        // Reverse layouts are skipped, so only forward tracks' start points are
                        // compared.
                        if (info.IsReverse) continue;
                        var path = _catalog.GetPath(info.TrackId);
                        if (path == null || !AtStart(in f, headingRad, path.StartPoint, path.StartHeadingRad)) continue;
                        // Two different tracks at the same start give no single answer, so the
                        // current match stands.
                        if (!Add(ref found, TrackKey.FromTrackId(info.TrackId, info.Name))) return current;
                    }
                }
                if (_fingerprints != null)
                {
                    foreach (var e in _fingerprints.Snapshot())
                        if (AtStart(in f, headingRad, e.Start, e.StartHeadingRad) && !Add(ref found, FingerprintIndex.Resolve(e))) return current;
                }
                // An unchanged key returns early, so repeated crossings of the same start do not
                // bump the generation.
                if (found == null || found.Equals(current.Key)) return current;
                return Set(new TrackMatch(found, TrackMatchQuality.Provisional, double.NaN, double.NaN, "start line of " + found.DisplayName));
            }
        }

        /// <summary>Identifies a completed lap; stale (no change) when the generation moved since the caller began.
        /// An unidentified clean lap is catalogued as a new track unless the identity is already confirmed.</summary>
        public TrackMatch OnLapCompleted(LapRecord lap, int generation, out bool stale)
        {
            // This lock-free check lets the costly Identify be skipped; it is repeated under the
            // lock because Set may have run while Identify was working.
            stale = generation != Generation;
            if (stale || lap == null || lap.Trace == null) return _current;
            var m = Identify(lap.Trace);
            if (m.Quality == TrackMatchQuality.Unknown)
            {
                // Judged on the lap's own verdicts: its line and time were measured against another track's reference.
                const LapFlags own = LapFlags.CleanMask & ~LapFlags.WithinLine;
                double length;
                // Masking with own | Replay and comparing to own requires every clean bit except
                // WithinLine to be set and Replay to be clear; a clean lap flagged Replay, for
                // example, is not catalogued, nor is any lap once the identity is Confirmed.
                if (_fingerprints == null || (lap.Flags & (own | LapFlags.Replay)) != own || _current.Quality == TrackMatchQuality.Confirmed
                    || !PathGeometry.IsClosedLap(lap.Trace, out length)) return _current;
                // The fingerprint Add runs outside the lock, so the new entry stays in the index
                // even if the result is then dropped as stale below.
                m = new TrackMatch(_fingerprints.Add(lap.Trace), TrackMatchQuality.Provisional, double.NaN, double.NaN, "new track catalogued from this lap");
            }
            lock (_gate)
            {
                stale = generation != _generation;
                var current = _current;
                // && binds before ||, so a stale call returns at once, and the same key with the
                // same quality also returns without a generation bump.
                if (stale || m.Key.Equals(current.Key) && m.Quality == current.Quality) return current;
                return Set(m);
            }
        }

        /// <summary>The user named the track.</summary>
        public void PublishUserPick(TrackKey key)
        {
            if (key == null || key.IsUnknown) return;
            // A user pick becomes Confirmed at once, replacing any current match and holding
            // against later line crossings; a null or unknown key is ignored.
            lock (_gate) Set(new TrackMatch(key, TrackMatchQuality.Confirmed, double.NaN, double.NaN, "picked by the user"));
        }

        public void Reset()
        {
            // Reset bumps the generation too, so laps begun before it come back stale.
            lock (_gate) Set(TrackMatch.None);
        }

        /// <summary>
        /// Every caller holds _gate; the new match is published first and the generation is bumped
        /// after it.
        /// </summary>
        TrackMatch Set(TrackMatch m)
        {
            _current = m;
            Interlocked.Increment(ref _generation);
            return m;
        }

        // Collects the one key a start matches; false once two different tracks match (ambiguous).
        static bool Add(ref TrackKey found, TrackKey key)
        {
            // Null or unknown keys are ignored and a repeat of the key already found is accepted;
            // keys A, A, then B return true, true, false.
            if (key == null || key.IsUnknown) return true;
            if (found != null && !found.Equals(key)) return false;
            found = key;
            return true;
        }

        static bool AtStart(in TelemetryFrame f, double headingRad, Vec3 start, double startHeadingRad)
        {
            // A start with no heading never matches; distance is measured on the horizontal X/Z
            // plane, and both tolerances come from FingerprintIndex.
            return !double.IsNaN(startHeadingRad)
                && PathGeometry.Dist(f.PosX, f.PosZ, start.X, start.Z) <= FingerprintIndex.StartToleranceM
                && PathGeometry.AngleDiff(headingRad, startHeadingRad) <= FingerprintIndex.HeadingToleranceRad;
        }

        // Surveyed paths: the best coverage wins when it clears the minimum and the runner-up trails by the margin.
        TrackMatch MatchCatalog(LapTrace lap, double length)
        {
            if (_catalog == null) return new TrackMatch(TrackKey.Unknown, TrackMatchQuality.Unknown, double.NaN, double.NaN, "no data pack tracks");
            // Height joins the comparison only when the lap recorded a Y channel.
            bool useY = lap.Y != null && (lap.Channels & TelemetryChannels.PosY) != 0;
            var samples = PathGeometry.SampleLap(lap, PathGeometry.LapSampleCount, useY);
            var scores = new Dictionary<TrackPath, PathGeometry.Score>();
            TrackInfo best = null;
            double bestCoverage = 0, second = 0;
            foreach (var info in _catalog.All)
            {
                var path = _catalog.GetPath(info.TrackId);
                if (path == null) continue;
                double expected = double.IsNaN(info.LengthM) ? path.LengthM : info.LengthM;
                // The catalog's stated length wins over the surveyed path length; with a tolerance
                // of 5, for example, a 5000 m track accepts laps from 4750 m to 5250 m, and others
                // are skipped before any comparison.
                if (Math.Abs(length - expected) > _s.TrackMatchLengthTolPct / 100.0 * expected) continue;
                PathGeometry.Score score;
                // Scores are cached per path, so entries that share one path are compared once;
                // Compare gets the sample spacing as lap length divided by sample count.
                if (!scores.TryGetValue(path, out score))
                    scores[path] = score = PathGeometry.Compare(samples, length / samples.Length, path.Points, useY);
                // ForwardShare must be at least 0.75 for a forward entry and at most 0.25 for a
                // reverse one; values in between count for neither.
                bool direction = info.IsReverse ? score.ForwardShare <= 0.25 : score.ForwardShare >= 0.75;
                if (!direction) continue;
                // Best and runner-up coverage are tracked in one pass; a tie with the best only
                // raises second, which drives the margin to 0.
                if (score.Coverage > bestCoverage) { second = bestCoverage; bestCoverage = score.Coverage; best = info; }
                else if (score.Coverage > second) second = score.Coverage;
            }
            if (best == null) return new TrackMatch(TrackKey.Unknown, TrackMatchQuality.Unknown, double.NaN, double.NaN, "no surveyed track of this length and direction");
            // Coverage 0.9 against a runner-up of 0.6 gives 1 - 0.6/0.9, about 0.33; a lone
            // candidate gives 1. bestCoverage is above 0 here, since best is only set when a
            // coverage beats it.
            double margin = 1.0 - second / bestCoverage;
            if (bestCoverage < _s.TrackMatchMinCoverage)
                return new TrackMatch(TrackKey.Unknown, TrackMatchQuality.Unknown, bestCoverage, margin, "coverage too low for " + best.Name);
            if (margin < _s.TrackMatchMinMargin)
                return new TrackMatch(TrackKey.Unknown, TrackMatchQuality.Unknown, bestCoverage, margin, "ambiguous between surveyed tracks");
            var key = TrackKey.FromTrackId(best.TrackId, best.Name);
            // An id that FromTrackId cannot turn into a key still yields Unknown, with the scores
            // kept.
            if (key.IsUnknown) return new TrackMatch(TrackKey.Unknown, TrackMatchQuality.Unknown, bestCoverage, margin, "unusable track id " + best.TrackId);
            return new TrackMatch(key, TrackMatchQuality.Confirmed, bestCoverage, margin, "surveyed path");
        }
    }
}
