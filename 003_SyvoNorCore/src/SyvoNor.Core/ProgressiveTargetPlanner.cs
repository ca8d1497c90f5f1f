/*
 * Keeps a per-point brake target for the progressive coaching mode that walks between the player's
 * own-best brake point and a matching point from a source reference lap. SetBase pairs each
 * own-best point with the nearest rebased source point and the nearest previously stored row.
 * ApplyLap then steps targets lap by lap from per-point results and rebuilds the target set, and
 * PublishTo hands that set on. LoadRows must run before SetBase for stored progress to carry over;
 * SetBase replaces the stored rows with the new point rows, which WriteRows and Save persist as
 * CSV. Without a distinct source, or outside progressive mode, no rows exist and ApplyLap does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SyvoNor.Core
{
    /// The progressive mode's working copy: one row for every generated
    /// point. Each row walks its target from the own-best point toward the
    /// matching source point, a step per lap while the player loses time
    /// there and brakes toward it, and backs off after repeated overshoots.
    /// The rows persist per track and car as a small CSV file.
    public sealed class ProgressiveTargetPlanner
    {
        /// <summary>
        /// Bit flags combined in the per-point events array given to ApplyLap. Lockup and off-track
        /// count as overshoots, while any set flag, countersteer included, stops a move toward the
        /// source on that lap.
        /// </summary>
        public const int EventLockup = 1;
        public const int EventOffTrack = 2;
        public const int EventCountersteer = 4;

        /// <summary>
        /// Largest distance at which an own-best point is paired with a source point or a stored
        /// row; also the search window when projecting a stored target onto a new base.
        /// </summary>
        private const double MatchWindowM = 60d;
        /// <summary>
        /// Search window for projecting a source brake point onto a base lap of different geometry;
        /// points that cannot be placed within it are dropped.
        /// </summary>
        private const double RebaseWindowM = 150d;
        /// <summary>
        /// Segments begin this far before each own-best point, so the braking run-in counts toward
        /// that point's segment.
        /// </summary>
        private const double SegmentLeadM = 20d;
        /// <summary>
        /// A target within this many metres of its source point is treated as arrived and only
        /// gathers clean laps.
        /// </summary>
        private const double SettledGapM = 1d;
        private const string UtcFormat = "yyyy-MM-ddTHH:mm:ssZ";

        /// <summary>
        /// Column order written by WriteRows; LoadRows reads by name and ignores Index, which is
        /// just the row's position.
        /// </summary>
        public static readonly string[] CsvHeader = { "Index", "OwnBestS", "TargetS", "SourceS", "CleanLapsAtTarget", "LastMoveUtc" };

        private sealed class Row
        {
            public double OwnBestS;
            public double TargetS;
            public double SourceS;
            public int CleanLaps;
            public DateTime LastMoveUtc;
            /// <summary>
            /// Consecutive overshooting laps. Neither WriteRows nor LoadRows handles this field, so
            /// it restarts at zero after a load.
            /// </summary>
            public int Overshoots;
        }

        private readonly CoachSettings _s;
        /// <summary>
        /// Null after LoadRows, which makes StoredTargetOn treat loaded rows as already on the
        /// current geometry.
        /// </summary>
        private ReferenceRecord _rowsBase;            // the base the stored rows were made on
        private CueTargetSet _set;
        private Row[] _pointRows;                     // one per point of _set; null unless progressive
        /// <summary>
        /// Rows that are saved and matched against on the next SetBase. After a progressive SetBase
        /// it holds the same Row objects as _pointRows, so ApplyLap changes reach WriteRows.
        /// </summary>
        private List<Row> _rows = new List<Row>();

        public ProgressiveTargetPlanner(CoachSettings settings)
        {
            _s = settings;
        }

        public static string PathFor(TrackKey track, CarIdentity car)
        {
            return "tracks/" + track.Value + "/" + car.Key + "/targets.csv";
        }

        public ReferenceRecord Base { get { return _set?.Base; } }
        public ReferencePick SourceKind { get { return _set != null ? _set.SourceKind : ReferencePick.OwnBest; } }
        public ReferenceRecord Source { get { return _set?.Source; } }
        public bool Progressive { get { return _pointRows != null; } }
        public int Count { get { return _set != null ? _set.Count : 0; } }

        public int MovesTotal { get; set; }

        /// <summary>
        /// These index into the current set and throw when no base is set; the row accessors below
        /// instead return NaN, 0 or MinValue outside progressive mode.
        /// </summary>
        public double OwnBestS(int i) { return _set.OwnBestS[i]; }
        public double TargetS(int i) { return _set.TargetS[i]; }
        public double SourceS(int i) { return _pointRows != null ? _pointRows[i].SourceS : double.NaN; }
        public int CleanLapsAtTarget(int i) { return _pointRows != null ? _pointRows[i].CleanLaps : 0; }
        public DateTime LastMoveUtc(int i) { return _pointRows != null ? _pointRows[i].LastMoveUtc : DateTime.MinValue; }

        public double SegmentStartS(int i)
        {
            return _set.OwnBestS[i] - SegmentLeadM;
        }

        /// <summary>
        /// The segment runs up to the next point's start; for the last point the next one is the
        /// first, so a lap length is added. With a 5000 m lap and own-best points at 400, 1800 and
        /// 4200, SegmentEndS(2) is 400 - 20 + 5000 = 5380. In a fixed set OwnBestS is NaN, so both
        /// bounds are NaN.
        /// </summary>
        public double SegmentEndS(int i)
        {
            int count = Count;
            double end = _set.OwnBestS[(i + 1) % count] - SegmentLeadM;
            if (i + 1 >= count) return end + _set.Base.LapLength;
            return end;
        }

        public void SetBase(ReferenceRecord baseRecord, bool progressive, ReferencePick kind, ReferenceRecord source)
        {
            // Cleared first so every path below leaves the planner non-progressive unless rows are
            // built at the end.
            _pointRows = null;
            if (baseRecord == null)
            {
                _set = null;
                return;
            }
            // With no distinct source there is nothing to walk toward, so the own points are used
            // as they are and no rows are made. _rows is left alone here and in the fixed branch,
            // so stored progress stays available for a later progressive base.
            if (kind == ReferencePick.OwnBest || source == null || ReferenceEquals(source, baseRecord))
            {
                _set = CueTargetSet.OwnPoints(baseRecord, progressive, ReferencePick.OwnBest, null);
                return;
            }

            var rebased = Rebase(baseRecord, source);
            // Fixed mode targets the rebased source points directly. Their count can differ from
            // the own points, so no own-best position exists for them and OwnBestS is NaN.
            if (!progressive)
            {
                int n = rebased.Count;
                var fixedSet = new CueTargetSet
                {
                    Base = baseRecord,
                    Progressive = false,
                    SourceKind = kind,
                    Source = source,
                    TargetS = new double[n],
                    OwnBestS = new double[n],
                    ReleaseS = new double[n],
                    ZoneDecelMs2 = new double[n],
                };
                for (int i = 0; i < n; i++)
                {
                    fixedSet.TargetS[i] = rebased[i].S;
                    fixedSet.OwnBestS[i] = double.NaN;
                    fixedSet.ReleaseS[i] = rebased[i].ReleaseS;
                    fixedSet.ZoneDecelMs2[i] = rebased[i].ZoneDecelMs2;
                }
                _set = fixedSet;
                return;
            }

            var set = CueTargetSet.OwnPoints(baseRecord, true, kind, source);
            int count = set.Count;
            var rows = new Row[count];
            for (int i = 0; i < count; i++)
            {
                double ownS = set.OwnBestS[i];

                // Nearest source point within the match window.
                double sourceS = ownS;
                // Starting at the window size means only source points within 60 m qualify, and
                // with <= a later point at an equal distance wins. sourceS is kept as ownS plus
                // the signed offset from ownS. With no match sourceS equals ownS, the gap is zero
                // and the row never moves.
                double bestDistance = MatchWindowM;
                foreach (var point in rebased)
                {
                    double signed = LapGeometry.Signed(point.S, ownS, baseRecord.LapLength);
                    if (Math.Abs(signed) <= bestDistance)
                    {
                        bestDistance = Math.Abs(signed);
                        sourceS = ownS + signed;
                    }
                }

                // Nearest stored row within the match window.
                Row stored = null;
                // Stored rows, whether loaded from file or left by the previous base, are matched
                // by their own-best position, taking the nearest within the window.
                double storedDistance = MatchWindowM;
                foreach (var candidate in _rows)
                {
                    double distance = Math.Abs(LapGeometry.Signed(candidate.OwnBestS, ownS, baseRecord.LapLength));
                    if (distance <= storedDistance)
                    {
                        storedDistance = distance;
                        stored = candidate;
                    }
                }

                var row = new Row { OwnBestS = ownS, SourceS = sourceS, TargetS = ownS };
                if (stored != null)
                {
                    // The carried target is clamped between the new own-best and source positions,
                    // so a stored target never lies outside the span it may walk. Stored rows that
                    // match no point are dropped when _rows is replaced below.
                    row.TargetS = Clamp(StoredTargetOn(baseRecord, stored, ownS), ownS, sourceS);
                    row.CleanLaps = stored.CleanLaps;
                    row.LastMoveUtc = stored.LastMoveUtc;
                    row.Overshoots = stored.Overshoots;
                }
                rows[i] = row;
            }

            _pointRows = rows;
            _rows = new List<Row>(rows);
            _rowsBase = baseRecord;

            set.Progressive = true;
            set.SourceKind = kind;
            set.Source = source;
            for (int i = 0; i < count; i++)
            {
                // Each release position shifts by the same amount the target sits from its
                // own-best point, keeping the zone's length; NaN releases stay NaN.
                double shift = rows[i].TargetS - set.OwnBestS[i];
                set.TargetS[i] = rows[i].TargetS;
                if (!double.IsNaN(set.ReleaseS[i])) set.ReleaseS[i] += shift;
            }
            _set = set;
        }

        /// Applies one completed lap's per-point results and returns the
        /// indices of the rows whose target moved.
        public int[] ApplyLap(double[] segmentLossMs, BrakeGrade[] grades, double[] errorsM, int[] events, DateTime utc)
        {
            // Returns an empty array when not progressive.
            if (_pointRows == null) return new int[0];

            var moved = new List<int>();
            for (int i = 0; i < _pointRows.Length; i++)
            {
                var row = _pointRows[i];
                // Missing or short input arrays fall back to no event, no grade, a NaN error and a
                // NaN loss for that point.
                int evt = events == null || i >= events.Length ? 0 : events[i];
                var grade = grades == null || i >= grades.Length ? BrakeGrade.None : grades[i];
                double errorM = errorsM == null || i >= errorsM.Length ? double.NaN : errorsM[i];
                double lossMs = segmentLossMs == null || i >= segmentLossMs.Length ? double.NaN : segmentLossMs[i];

                // A very late grade, a lockup or an off-track event is an overshoot, and any other
                // lap resets the run. Two in a row step the target back toward own best by
                // ProgressiveBackoffM and restart the count. If the target already sits at own
                // best nothing moves, and the rules below still apply.
                bool overshoot = grade == BrakeGrade.VeryLate || (evt & (EventLockup | EventOffTrack)) != 0;
                row.Overshoots = overshoot ? row.Overshoots + 1 : 0;
                if (row.Overshoots >= 2)
                {
                    row.Overshoots = 0;
                    double backedOff = Towards(row.TargetS, row.OwnBestS, _s.ProgressiveBackoffM);
                    if (Math.Abs(backedOff - row.TargetS) > 1e-9)
                    {
                        row.TargetS = backedOff;
                        row.CleanLaps = 0;
                        row.LastMoveUtc = utc;
                        MovesTotal++;
                        moved.Add(i);
                        continue;
                    }
                }

                // A positive gap means the source lies further along the lap than the target.
                double gap = row.SourceS - row.TargetS;
                if (Math.Abs(gap) <= SettledGapM)
                {
                    row.CleanLaps++;
                    continue;
                }

                bool towardsSource;
                switch (grade)
                {
                    case BrakeGrade.Good:
                        towardsSource = true;
                        break;
                    case BrakeGrade.Missed:
                        towardsSource = false;
                        break;
                    default:
                        // For other grades the error must be known and within BrakeGradeFarM. A
                        // negative error counts only when the source lies ahead (gap > 0), and a
                        // non-negative one only when it lies behind.
                        towardsSource = !double.IsNaN(errorM) && Math.Abs(errorM) <= _s.BrakeGradeFarM && (errorM < 0d) == (gap > 0d);
                        break;
                }
                // A NaN loss compares false, so points without a measured loss never move forward.
                bool worthMoving = lossMs >= _s.ProgressiveMinLossMs;

                if (towardsSource && worthMoving && evt == 0)
                {
                    // Towards never passes the source. With target 1000, source 1025 and a 10 m
                    // step the target goes to 1010; from 1020 it goes straight to 1025, since the
                    // remaining 5 m fits in one step.
                    row.TargetS = Towards(row.TargetS, row.SourceS, _s.ProgressiveStepM);
                    row.CleanLaps = 0;
                    row.LastMoveUtc = utc;
                    MovesTotal++;
                    moved.Add(i);
                }
                else
                {
                    row.CleanLaps++;
                }
            }

            // Targets are rebuilt only when something moved; clean-lap counts change in the rows
            // alone.
            if (moved.Count > 0) RefreshTargets();
            return moved.ToArray();
        }

        public void PublishTo(BrakingCueTargets targets)
        {
            // Nothing is published while no base is set.
            if (targets != null && _set != null) targets.Publish(_set);
        }

        public void LoadRows(CsvTable table)
        {
            // Loading discards the current rows and clears their base; rows lacking a numeric
            // own-best, target or source position are skipped.
            _rows = new List<Row>();
            _rowsBase = null;
            if (table == null) return;
            for (int i = 0; i < table.RowCount; i++)
            {
                double ownS, targetS, sourceS;
                if (!TryDouble(table.Get(i, "OwnBestS"), out ownS) ||
                    !TryDouble(table.Get(i, "TargetS"), out targetS) ||
                    !TryDouble(table.Get(i, "SourceS"), out sourceS))
                    continue;

                // A bad clean-lap count reads as 0, and a bad or empty time reads as MinValue.
                int cleanLaps;
                if (!int.TryParse(table.Get(i, "CleanLapsAtTarget"), NumberStyles.Integer, CultureInfo.InvariantCulture, out cleanLaps))
                    cleanLaps = 0;

                DateTime lastMove;
                if (!DateTime.TryParseExact(table.Get(i, "LastMoveUtc"), UtcFormat, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lastMove))
                    lastMove = DateTime.MinValue;

                _rows.Add(new Row { OwnBestS = ownS, TargetS = targetS, SourceS = sourceS, CleanLaps = cleanLaps, LastMoveUtc = lastMove });
            }
        }

        public void WriteRows(TextWriter writer)
        {
            var lines = new List<string[]>();
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                // Positions use the round-trip format so a reload gives back the same doubles. An
                // unset MinValue time is written empty, which LoadRows turns back into MinValue.
                lines.Add(new[]
                {
                    i.ToString(CultureInfo.InvariantCulture),
                    row.OwnBestS.ToString("R", CultureInfo.InvariantCulture),
                    row.TargetS.ToString("R", CultureInfo.InvariantCulture),
                    row.SourceS.ToString("R", CultureInfo.InvariantCulture),
                    row.CleanLaps.ToString(CultureInfo.InvariantCulture),
                    row.LastMoveUtc == DateTime.MinValue ? "" : row.LastMoveUtc.ToUniversalTime().ToString(UtcFormat, CultureInfo.InvariantCulture),
                });
            }
            writer.WriteLine("# SyvoNor targets v1");
            CsvTable.Write(writer, CsvHeader, lines);
        }

        public void Save(FileStore store, TrackKey track, CarIdentity car)
        {
            // The writer is flushed inside the callback so buffered text reaches the stream before
            // WriteAtomic finishes the write.
            store.WriteAtomic(PathFor(track, car), stream =>
            {
                var writer = new StreamWriter(stream);
                WriteRows(writer);
                writer.Flush();
            });
        }

        /// The stored rows for this track and car, or null when there are
        /// none or they cannot be read.
        public static CsvTable Load(FileStore store, TrackKey track, CarIdentity car)
        {
            var path = PathFor(track, car);
            try
            {
                // A missing file, an IO or access failure, or an InvalidDataException while
                // parsing all give null, so callers start without stored rows.
                if (!store.Exists(path)) return null;
                using (var reader = new StreamReader(store.OpenRead(path)))
                    return CsvTable.Parse(reader);
            }
            catch (IOException)
            {
                return null;
            }
            catch (InvalidDataException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// A stored row's target carried over to the current base: unchanged
        /// on the same geometry, otherwise projected by position.
        private double StoredTargetOn(ReferenceRecord baseRecord, Row stored, double ownS)
        {
            var oldBase = _rowsBase;
            // Loaded rows, rows from this very base, or a base with the same outline keep their
            // target position unchanged.
            if (oldBase == null || ReferenceEquals(oldBase, baseRecord) || SameGeometry(oldBase, baseRecord))
                return stored.TargetS;

            // On other geometry the stored offset from own best is the first guess. The target's
            // world position on the old lap is then projected onto the new lap near that guess,
            // falling back to the guess if either step fails. The result is expressed as ownS plus
            // a signed offset.
            double guess = ownS + (stored.TargetS - stored.OwnBestS);
            double x, z;
            BrakeZoneMath.PositionOnPolyline(oldBase.Points, oldBase.LapLength, stored.TargetS, out x, out z);
            if (double.IsNaN(x) || double.IsNaN(z)) return guess;

            double projected;
            if (!LapGeometry.Project(baseRecord.Points, baseRecord.LapLength, x, z, guess, MatchWindowM, _s.LostThresholdMetres, out projected))
                return guess;
            return ownS + LapGeometry.Signed(projected, ownS, baseRecord.LapLength);
        }

        private void RefreshTargets()
        {
            // A new set object is built instead of editing the current one. The own-best and
            // deceleration arrays are shared, and each release moves by its target's change: a
            // target moved from 1010 to 1020 with a release at 1080 gives a release at 1090.
            var old = _set;
            var set = new CueTargetSet
            {
                Base = old.Base,
                Progressive = old.Progressive,
                SourceKind = old.SourceKind,
                Source = old.Source,
                TargetS = new double[old.Count],
                OwnBestS = old.OwnBestS,
                ReleaseS = new double[old.Count],
                ZoneDecelMs2 = old.ZoneDecelMs2,
            };
            for (int i = 0; i < old.Count; i++)
            {
                set.TargetS[i] = _pointRows[i].TargetS;
                set.ReleaseS[i] = old.ReleaseS[i] + (set.TargetS[i] - old.TargetS[i]);
            }
            _set = set;
        }

        /// The source's cue brake points moved onto the base lap, in lap order.
        private List<BrakePoint> Rebase(ReferenceRecord baseRecord, ReferenceRecord source)
        {
            var result = new List<BrakePoint>();
            bool sameGeometry = SameGeometry(baseRecord, source);
            // Only source points listed as cue points are rebased; a null list yields none.
            foreach (int index in source.CueBrakePointIndices ?? new int[0])
            {
                var point = source.BrakePoints[index];
                double s;
                if (sameGeometry)
                {
                    s = point.S;
                }
                else
                {
                    // For different geometry the start guess scales the position by the lap-length
                    // ratio: 2000 m on a 4000 m source lap becomes 2050 m on a 4100 m base. The
                    // point's world position is then projected onto the base within RebaseWindowM,
                    // and points that do not project are skipped.
                    double guess = source.LapLength > 0d ? point.S * baseRecord.LapLength / source.LapLength : point.S;
                    if (!LapGeometry.Project(baseRecord.Points, baseRecord.LapLength, point.X, point.Z, guess, RebaseWindowM, _s.LostThresholdMetres, out s))
                        continue;
                }
                // The release keeps its distance after the brake point.
                double releaseS = double.IsNaN(point.ReleaseS) ? double.NaN : s + (point.ReleaseS - point.S);
                result.Add(new BrakePoint(s, point.X, point.Z, point.SpeedMs, point.MinSpeedMs, point.ZoneDecelMs2, point.PeakBrakePct, releaseS, true, point.CornerId));
            }
            // Sorted by base position so the result is in lap order.
            result.Sort((a, b) => a.S.CompareTo(b.S));
            return result;
        }

        private static bool SameGeometry(ReferenceRecord a, ReferenceRecord b)
        {
            // The same array means the same geometry. Otherwise equal nonzero point counts, lap
            // lengths within 1e-6 m, and matching first and last positions plus last S count as
            // the same outline; interior points are not compared.
            if (a.Points == b.Points) return true;
            if (a.Points == null || b.Points == null || a.Points.Length != b.Points.Length || a.Points.Length == 0) return false;
            if (Math.Abs(a.LapLength - b.LapLength) > 1e-6) return false;
            int last = a.Points.Length - 1;
            return a.Points[0].X == b.Points[0].X && a.Points[0].Z == b.Points[0].Z &&
                   a.Points[last].X == b.Points[last].X && a.Points[last].Z == b.Points[last].Z &&
                   a.Points[last].S == b.Points[last].S;
        }

        private static double Towards(double from, double to, double step)
        {
            double delta = to - from;
            if (Math.Abs(delta) <= step) return to;
            return from + Math.Sign(delta) * step;
        }

        /// <summary>
        /// The bounds may come in either order, since the source can lie before or after own best.
        /// </summary>
        private static double Clamp(double v, double a, double b)
        {
            double lo = Math.Min(a, b);
            double hi = Math.Max(a, b);
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        private static bool TryDouble(string text, out double value)
        {
            // NaN text is rejected so a loaded row never carries a NaN position.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value);
        }
    }
}
