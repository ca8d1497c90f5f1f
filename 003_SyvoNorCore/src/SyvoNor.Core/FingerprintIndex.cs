using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SyvoNor.Core
{
    /// <summary>
    /// One place where a lap is asked "which known track?", and where a new
    /// track is catalogued.
    ///
    /// Every call is a function of the single lap it is handed. The index is
    /// one CSV, loaded once. A track that has not been seen before gets a
    /// stable key, and a later lap of it matches that key.
    /// </summary>
    public sealed class FingerprintIndex
    {
        internal const string IndexPath = "tracks/fingerprints.csv";

        /// <summary>Minimum overlap for an old lap to count as the same circuit.</summary>
        internal const double MinCoverage = 0.90;

        /// <summary>
        /// Longest stretch of the new lap that may lie off a candidate's path
        /// before the candidate is disqualified.
        /// </summary>
        internal const double MaxOffRunM = 60.0;

        /// <summary>Start/finish agreement.</summary>
        internal const double StartToleranceM = 25.0;

        /// <summary>Bounding-box centre agreement.</summary>
        internal const double CentreToleranceM = 120.0;

        /// <summary>Box span agreement between the two laps.</summary>
        internal const double ExtentTolerance = 0.20;

        private readonly FileStore _store;
        private volatile Entry[] _entries;
        private readonly bool _indexUnreadable;

        public FingerprintIndex(FileStore store)
        {
            _store = store;
            _entries = LoadIndex(store, out _indexUnreadable);
        }

        internal Entry[] Snapshot() => _entries;

        internal static string PathFileFor(TrackKey key) => "tracks/" + key.Value + "/path.gtbpath";

        /// <summary>The index entry's identity, folded onto its canonical track.</summary>
        internal static TrackKey Resolve(Entry e)
        {
            if (!string.IsNullOrEmpty(e.AliasOf))
            {
                var parsed = TrackKey.Parse(e.AliasOf, e.DisplayName);
                if (!parsed.IsUnknown) return parsed;
            }
            return e.Key;
        }

        /// <summary>Routes a possibly-aliased key to its canonical one.</summary>
        internal TrackKey Canonical(TrackKey key)
        {
            if (key == null || !key.IsFingerprint) return key;
            foreach (var e in _entries)
                if (e.Key.Equals(key)) return Resolve(e);
            return key;
        }

        /// <summary>
        /// Which known track this lap drove, or null. The cheap filters run
        /// first and the path comparison runs last.
        /// </summary>
        public TrackKey Match(LapTrace lap, CoachSettings settings)
        {
            double length;
            if (!PathGeometry.IsClosedLap(lap, out length)) return null;

            bool useY = lap.Y != null && (lap.Channels & TelemetryChannels.PosY) != 0;
            var samples = PathGeometry.SampleLap(lap, 600, useY);
            var box = PathGeometry.Bounds(samples);
            double heading = PathGeometry.StartHeading(lap);
            double minCoverage = Math.Max(settings.TrackMatchMinCoverage, MinCoverage);

            Entry best = null;
            double bestCoverage = -1.0;
            foreach (var e in _entries)
            {
                // --- dynamic filters: strictly cheaper than the sweep ---

                if (Math.Abs(length - e.LengthM) > settings.TrackMatchLengthTolPct / 100.0 * e.LengthM)
                    continue;
                if (PathGeometry.Dist(box.CentreX, box.CentreZ, e.Box.CentreX, e.Box.CentreZ) > CentreToleranceM)
                    continue;
                if (!WithinFraction(box.SpanX, e.Box.SpanX) || !WithinFraction(box.SpanZ, e.Box.SpanZ))
                    continue;
                if (PathGeometry.Dist(lap.X[0], lap.Z[0], e.Start.X, e.Start.Z) > StartToleranceM)
                    continue;

                // Heading prune: a lap without a usable start heading, or one
                // starting off in another direction, drops out before the sweep.
                if (double.IsNaN(heading)
                    || PathGeometry.AngleDiff(heading, e.StartHeadingRad) > HeadingToleranceRad)
                    continue;

                var path = PathOf(e);
                if (path == null) continue;
                var score = PathGeometry.Compare(samples, length / samples.Length, path, useY);
                if (score.Coverage < minCoverage) continue;
                if (score.ForwardShare < 0.75) continue;
                if (score.LongestOffRunM > MaxOffRunM) continue;
                if (score.Coverage > bestCoverage)
                {
                    bestCoverage = score.Coverage;
                    best = e;
                }
            }
            return best == null ? null : Resolve(best);
        }

        /// <summary>
        /// Catalogues a lap the index has never seen, and returns the key for
        /// that circuit. An id collision is resolved by a deterministic salt,
        /// so both identities survive.
        /// </summary>
        public TrackKey Add(LapTrace lap)
        {
            double length;
            PathGeometry.IsClosedLap(lap, out length);

            var global = new List<Vec3>(lap.Count);
            bool useY = lap.Y != null && (lap.Channels & TelemetryChannels.PosY) != 0;
            for (int i = 0; i < lap.Count; i++)
                global.Add(new Vec3(lap.X[i], useY ? lap.Y[i] : 0f, lap.Z[i]));

            double lenM;
            var path = PathGeometry.Resample(global, PathGeometry.PathSpacingM, out lenM);
            var box = PathGeometry.Bounds(global);
            var start = global[0];
            double headingRad = PathGeometry.StartHeading(lap);
            if (double.IsNaN(headingRad)) headingRad = 0.0;

            // Same circuit almost always recovers the same id from near-identical
            // coordinates; the explicit loop is the collision escape.
            ulong id = 14695981039346656037;
            foreach (double v in new[] { length / 10.0, box.MinX / 10.0, box.MaxX / 10.0, box.MinZ / 10.0, box.MaxZ / 10.0, start.X / 10.0, start.Z / 10.0 })
                id = Fnv(id, (long)Math.Round(v));
            var existing = _entries;
            TrackKey key;
            for (int salt = 0; ; salt++)
            {
                ulong candidate = salt == 0 ? id : Fnv(id, salt);
                key = TrackKey.FromFingerprint(candidate,
                    "Unknown track (fp-" + candidate.ToString("x16", CultureInfo.InvariantCulture).Substring(0, 6) + ")");
                bool collides = false;
                foreach (var e in existing) if (e.Key.Equals(key)) { collides = true; break; }
                if (!collides) break;
            }

            // The path file is written before the index that refers to it.
            if (!_indexUnreadable)
            {
                var rec = new TrackPath(key.Value, path, start, headingRad, length);
                _store.WriteAtomic(PathFileFor(key), s => TrackPathFile.Write(s, new[] { rec }));
            }

            var entry = new Entry
            {
                Key = key,
                DisplayName = key.DisplayName,
                AliasOf = "",
                LengthM = length,
                Box = box,
                Start = start,
                StartHeadingRad = headingRad,
                CreatedUtc = DateTime.UtcNow,
                Path = path,
            };
            var next = new Entry[existing.Length + 1];
            Array.Copy(existing, next, existing.Length);
            next[existing.Length] = entry;
            SaveIndex(next);
            _entries = next;
            return key;
        }

        /// <summary>
        /// The track's recorded start position and start heading, looked up by
        /// its key or by an alias.
        /// </summary>
        public bool TryGetStart(TrackKey key, out Vec3 start, out double headingRad)
        {
            start = default(Vec3);
            headingRad = double.NaN;
            if (key == null) return false;
            foreach (var e in _entries)
            {
                if (!IsFinite(e.Start.X) || !IsFinite(e.Start.Y) || !IsFinite(e.Start.Z) || !IsFinite(e.StartHeadingRad)) continue;
                if (e.Key.Equals(key) || string.Equals(e.AliasOf, key.Value, StringComparison.Ordinal))
                {
                    start = e.Start;
                    headingRad = e.StartHeadingRad;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The track's reference path, whether it is queried by alias or by
        /// fingerprint. Null for a key the index has never seen.
        /// </summary>
        internal Vec3[] PathFor(TrackKey key)
        {
            if (key == null) return null;
            foreach (var e in _entries)
                if (e.Key.Equals(key) || string.Equals(e.AliasOf, key.Value, StringComparison.Ordinal))
                    return PathOf(e);
            return null;
        }

        /// <summary>
        /// Folds an old fingerprint identity into a curated one. The index entry
        /// is kept (its fingerprint lap still exists and still matches); the
        /// answer to the next query is the curated key.
        /// </summary>
        internal bool SetAlias(TrackKey fingerprint, TrackKey alias)
        {
            var old = _entries;
            var next = new Entry[old.Length];
            bool found = false;
            for (int i = 0; i < old.Length; i++)
            {
                var e = old[i];
                if (e.Key.Equals(fingerprint))
                {
                    found = true;
                    e = new Entry
                    {
                        Key = e.Key, DisplayName = alias.DisplayName, AliasOf = alias.Value,
                        LengthM = e.LengthM, Box = e.Box, Start = e.Start,
                        StartHeadingRad = e.StartHeadingRad, CreatedUtc = e.CreatedUtc, Path = e.Path,
                    };
                }
                next[i] = e;
            }
            if (!found) return false;
            SaveIndex(next);
            _entries = next;
            return true;
        }

        private Vec3[] PathOf(Entry e)
        {
            if (e.Path != null) return e.Path;
            try
            {
                string file = PathFileFor(e.Key);
                if (!_store.Exists(file)) return null;
                using (var s = _store.OpenRead(file)) e.Path = TrackPathFile.Read(s) is var all && all.Count > 0 ? all[0].Points : null;
            }
            catch (Exception) { e.Path = null; }
            return e.Path;
        }

        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        private static bool WithinFraction(double a, double b)
        {
            double scale = Math.Max(Math.Abs(a), Math.Abs(b));
            return scale < 1.0 || Math.Abs(a - b) <= ExtentTolerance * scale;
        }

        private static ulong Fnv(ulong hash, long value)
        {
            for (int i = 0; i < 8; i++)
            {
                hash ^= (byte)(value >> (8 * i));
                hash *= 1099511628211;
            }
            return hash;
        }

        // ---------------- tracks/fingerprints.csv ----------------

        internal static readonly string[] Header =
        {
            "Key", "DisplayName", "AliasOf", "LengthM",
            "MinX", "MaxX", "MinY", "MaxY", "MinZ", "MaxZ",
            "StartX", "StartY", "StartZ", "StartHeadingRad",
            "CreatedUtc",
        };

        private static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        private void SaveIndex(Entry[] entries)
        {
            if (_indexUnreadable) return;
            var rows = new List<string[]>(entries.Length);
            foreach (var e in entries)
                rows.Add(new[]
                {
                    e.Key.Value, e.DisplayName, e.AliasOf ?? "", D(e.LengthM),
                    D(e.Box.MinX), D(e.Box.MaxX), D(e.Box.MinY), D(e.Box.MaxY), D(e.Box.MinZ), D(e.Box.MaxZ),
                    D(e.Start.X), D(e.Start.Y), D(e.Start.Z), D(e.StartHeadingRad),
                    e.CreatedUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                });
            _store.WriteAtomic(IndexPath, s =>
            {
                using (var w = new StreamWriter(s, new System.Text.UTF8Encoding(false), 4096, leaveOpen: true))
                {
                    w.WriteLine("# SyvoNor fingerprints v1");
                    CsvTable.Write(w, Header, rows);
                }
            });
        }

        private static Entry[] LoadIndex(FileStore store, out bool unreadable)
        {
            unreadable = false;
            var list = new List<Entry>();
            try
            {
                if (store == null || !store.Exists(IndexPath)) return list.ToArray();
                CsvTable t;
                using (var s = store.OpenRead(IndexPath))
                using (var r = new StreamReader(s, System.Text.Encoding.UTF8))
                    t = CsvTable.Parse(r);
                for (int i = 0; i < t.RowCount; i++)
                {
                    var key = TrackKey.Parse(t.Get(i, "Key"), t.Get(i, "DisplayName"));
                    if (!key.IsFingerprint) continue;
                    DateTime created;
                    DateTime.TryParseExact(t.Get(i, "CreatedUtc"), "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out created);
                    list.Add(new Entry
                    {
                        Key = key,
                        DisplayName = t.Get(i, "DisplayName"),
                        AliasOf = t.Get(i, "AliasOf"),
                        LengthM = PD(t.Get(i, "LengthM")),
                        Box = new PathGeometry.Box
                        {
                            MinX = PD(t.Get(i, "MinX")), MaxX = PD(t.Get(i, "MaxX")),
                            MinY = PD(t.Get(i, "MinY")), MaxY = PD(t.Get(i, "MaxY")),
                            MinZ = PD(t.Get(i, "MinZ")), MaxZ = PD(t.Get(i, "MaxZ")),
                        },
                        Start = new Vec3(PD(t.Get(i, "StartX")), PD(t.Get(i, "StartY")), PD(t.Get(i, "StartZ"))),
                        StartHeadingRad = PD(t.Get(i, "StartHeadingRad")),
                        CreatedUtc = DateTime.SpecifyKind(created, DateTimeKind.Utc),
                    });
                }
            }
            catch (FileNotFoundException) { list.Clear(); }
            catch (DirectoryNotFoundException) { list.Clear(); }
            catch (Exception) { list.Clear(); unreadable = true; }
            return list.ToArray();
        }

        private static double PD(string text)
        {
            double v;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN;
        }

        internal sealed class Entry
        {
            public TrackKey Key;
            public string DisplayName;
            public string AliasOf;
            public double LengthM;
            public PathGeometry.Box Box;
            public Vec3 Start;
            public double StartHeadingRad;
            public DateTime CreatedUtc;
            public Vec3[] Path;                  // loaded lazily
        }

        /// <summary>
        /// Start-heading agreement between the new lap and a candidate: 30 deg.
        /// </summary>
        internal static readonly double HeadingToleranceRad = 30.0 * Math.PI / 180.0;
    }

    /// <summary>Pure geometry for fingerprints — no I/O, no clock.</summary>
    internal static class PathGeometry
    {
        public const double PathSpacingM = 5.0;
        public const int LapSampleCount = 600;
        public const double CoverXzM = 12.0;
        public const double CoverYM = 4.0;
        public const double MinClosedLapM = 400.0;
        public const double CloseAbsM = 60.0;
        public const double CloseFraction = 0.05;

        /// <summary>
        /// A lap whose driven length AND closure gap say "roughly one circuit".
        /// The gap is measured between the first and last sample positions.
        /// </summary>
        public static bool IsClosedLap(LapTrace lap, out double lengthM)
        {
            lengthM = 0.0;
            if (lap == null || lap.Count < 10 || lap.X == null || lap.Z == null || lap.OwnS == null) return false;
            int last = lap.Count - 1;
            double gap = Dist(lap.X[last], lap.Z[last], lap.X[0], lap.Z[0]);
            lengthM = lap.OwnS[last] + gap;
            return lengthM > MinClosedLapM && gap <= Math.Max(CloseAbsM, CloseFraction * lengthM);
        }

        /// <summary>
        /// Positions at S = i·Lap/count, linearly interpolated between driven
        /// samples.
        /// </summary>
        public static Vec3[] SampleLap(LapTrace lap, int count, bool useY)
        {
            var o = new Vec3[count];
            double laps = lap.OwnS[lap.Count - 1];
            int hint = 0;
            for (int i = 0; i < count; i++)
            {
                double s = laps * i / count;
                while (hint < lap.Count - 2 && lap.OwnS[hint + 1] < s) hint++;
                double a = lap.OwnS[hint], b = lap.OwnS[hint + 1];
                double t = b > a ? Clamp((s - a) / (b - a), 0.0, 1.0) : 0.0;
                double x = lap.X[hint] + t * (lap.X[hint + 1] - lap.X[hint]);
                double z = lap.Z[hint] + t * (lap.Z[hint + 1] - lap.Z[hint]);
                double y = useY && lap.Y != null ? lap.Y[hint] + t * (lap.Y[hint + 1] - lap.Y[hint]) : double.NaN;
                o[i] = new Vec3(x, y, z);
            }
            return o;
        }

        /// <summary>
        /// The lap's start heading: the course to the first sample at least
        /// 10 m from the first one.
        /// </summary>
        public static double StartHeading(LapTrace lap)
        {
            for (int i = 1; i < lap.Count; i++)
            {
                double dx = lap.X[i] - lap.X[0], dz = lap.Z[i] - lap.Z[0];
                if (dx * dx + dz * dz >= 10.0 * 10.0)
                    return VehicleMath.CourseRad(dx, dz);
            }
            return double.NaN;
        }

        public static Vec3[] Resample(IList<Vec3> pts, double spacing, out double lengthM)
        {
            lengthM = 0.0;
            if (pts == null || pts.Count == 0) return new Vec3[0];
            int n = pts.Count;
            var cum = new double[n + 1];
            for (int i = 0; i < n; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                cum[i + 1] = cum[i] + Dist(a.X, a.Z, b.X, b.Z);
            }
            lengthM = cum[n];
            if (lengthM <= 0.0) return new[] { pts[0] };
            int count = Math.Max(1, (int)Math.Ceiling(lengthM / spacing - 1e-9));
            var o = new Vec3[count];
            int hint = 0;
            for (int i = 0; i < count; i++)
            {
                double s = i * spacing;
                while (hint < n - 1 && cum[hint + 1] < s) hint++;
                var a = pts[hint]; var b = pts[(hint + 1) % n];
                double seg = cum[hint + 1] - cum[hint];
                double t = seg > 0.0 ? Clamp((s - cum[hint]) / seg, 0.0, 1.0) : 0.0;
                o[i] = new Vec3(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y), a.Z + t * (b.Z - a.Z));
            }
            return o;
        }

        internal struct Box
        {
            public double MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
            public double CentreX { get { return (MinX + MaxX) * 0.5; } }
            public double CentreZ { get { return (MinZ + MaxZ) * 0.5; } }
            public double SpanX { get { return MaxX - MinX; } }
            public double SpanZ { get { return MaxZ - MinZ; } }
        }

        public static Box Bounds(IList<Vec3> pts)
        {
            var b = new Box { MinX = double.MaxValue, MaxX = double.MinValue, MinY = double.MaxValue, MaxY = double.MinValue, MinZ = double.MaxValue, MaxZ = double.MinValue };
            foreach (var p in pts)
            {
                if (p.X < b.MinX) b.MinX = p.X;
                if (p.X > b.MaxX) b.MaxX = p.X;
                if (!double.IsNaN(p.Y) && p.Y < b.MinY) b.MinY = p.Y;
                if (!double.IsNaN(p.Y) && p.Y > b.MaxY) b.MaxY = p.Y;
                if (p.Z < b.MinZ) b.MinZ = p.Z;
                if (p.Z > b.MaxZ) b.MaxZ = p.Z;
            }
            if (b.MinY > b.MaxY) { b.MinY = 0.0; b.MaxY = 0.0; }
            return b;
        }

        internal sealed class Score
        {
            public double Coverage;        // share of samples within CoverXzM/CoverYM
            public double ForwardShare;    // of coverage-advancing steps, share that go +S
            public double MedianAbsDy;
            public double LongestOffRunM;
        }

        /// <summary>
        /// Every sample point against its nearest point on the other lap's
        /// closed path. NEVER nearest-PARAMETER-wise: the two parameterisations
        /// differ by an unknown offset and the track crosses itself.
        /// </summary>
        public static Score Compare(Vec3[] samples, double sampleSpacingM, Vec3[] path, bool useY)
        {
            int n = path.Length;
            var s = new Score { ForwardShare = 0.5, MedianAbsDy = double.NaN };
            if (n < 2 || samples.Length == 0) return s;
            var param = new double[samples.Length];
            var good = new bool[samples.Length];
            var dys = new List<double>(samples.Length);
            int goodCount = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                var q = samples[i];
                double bestD2 = double.MaxValue, bestP = 0.0, bestY = 0.0;
                for (int j = 0; j < n; j++)
                {
                    var a = path[j]; var b = path[(j + 1) % n];
                    double abx = b.X - a.X, abz = b.Z - a.Z;
                    double lenSq = abx * abx + abz * abz;
                    double t = lenSq < 1e-9 ? 0.0 : Clamp(((q.X - a.X) * abx + (q.Z - a.Z) * abz) / lenSq, 0.0, 1.0);
                    double px = a.X + t * abx, pz = a.Z + t * abz;
                    double d2 = (q.X - px) * (q.X - px) + (q.Z - pz) * (q.Z - pz);
                    if (d2 < bestD2) { bestD2 = d2; bestP = j + t; bestY = a.Y + t * (b.Y - a.Y); }
                }
                double dist = Math.Sqrt(bestD2);
                param[i] = bestP;
                bool ok = dist <= CoverXzM;
                bool okY = ok;
                if (useY && ok && !double.IsNaN(q.Y))
                {
                    double dy = Math.Abs(q.Y - bestY);
                    dys.Add(dy);
                    okY = dy <= CoverYM;
                }
                good[i] = okY;
                if (okY) goodCount++;
            }
            s.Coverage = (double)goodCount / samples.Length;

            // Walk order: the circular delta between consecutive matching
            // samples. A forward-arriving path reads close to +spacing and a
            // reverse line to -spacing. Only trusted over steps where BOTH
            // ends matched, so an off-run drop-out never counts as direction.
            int fwd = 0, rev = 0;
            for (int i = 0; i + 1 < samples.Length; i++)
            {
                if (!good[i] || !good[i + 1]) continue;
                double dp = param[i + 1] - param[i];
                if (dp > n / 2.0) dp -= n;
                if (dp < -n / 2.0) dp += n;
                if (dp > 1e-6) fwd++;
                else if (dp < -1e-6) rev++;
            }
            if (fwd + rev > 0) s.ForwardShare = (double)fwd / (fwd + rev);
            if (dys.Count > 0)
            {
                dys.Sort();
                int m = dys.Count / 2;
                s.MedianAbsDy = dys.Count % 2 == 1 ? dys[m] : (dys[m - 1] + dys[m]) / 2.0;
            }
            int run = 0, worst = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                run = good[i] ? 0 : run + 1;
                if (run > worst) worst = run;
            }
            s.LongestOffRunM = worst * sampleSpacingM;
            return s;
        }

        public static double AngleDiff(double a, double b)
        {
            return Math.Abs(Math.IEEERemainder(a - b, 2.0 * Math.PI));
        }

        public static double Dist(double ax, double az, double bx, double bz)
        {
            double dx = bx - ax, dz = bz - az;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        private static double Clamp(double v, double lo, double hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
