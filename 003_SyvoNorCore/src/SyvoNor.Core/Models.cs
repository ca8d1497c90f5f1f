/*
 * Defines reference laps and the per-segment bests measured against them: status holders for
 * reporting, an immutable ReferenceRecord, a file store for records, SegmentBests with its CSV
 * persistence, SegmentValidity, and the TrackKey identity. ReferenceStore builds paths as
 * tracks/<TrackKey.Value>/<car key>/<kind file> and hands back ReferenceRecord instances, or null
 * when a file is missing, unreadable or filed under the wrong folder. SegmentBests splits an
 * own-best record into segments, one per cued brake onset, and keeps the fastest time seen for
 * each. SegmentValidity.Mask yields one flag per segment, the same shape as the usable array that
 * SegmentBests.Absorb reads. When the own-best lap changes, RebaseOnto carries over bests whose
 * segment boundaries still line up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>Whether a compatible reference is armed, and why not.</summary>
    public sealed class ReferenceReadinessStatus
    {
        public bool Armed {get;set;}
        /// <summary>
        /// This default matches Armed starting false, so a new instance reads as not armed because
        /// no compatible reference is selected.
        /// </summary>
        public string Reason {get;set;} = "No compatible reference selected";
        public string Source {get;set;} = "";
    }

    /// <summary>Live state of the pluggable reference source for the status command.</summary>
    public sealed class ReferenceStatus
    {
        public bool IsStale {get;set;}
        public bool HasTarget {get;set;}              // a catchable reference exists
        public bool LastLapClean {get;set;}           // the completed lap qualifies
        public int CleanLaps {get;set;}               // clean laps recorded this session
        public bool StoredSuppressed {get;set;}       // user reset ownBest; stored files ignored

        public string ActiveKind {get;set;} = "None";
        public string Pick {get;set;} = "Auto";
        public string Source {get;set;} = "";
        /// <summary>
        /// -1 marks an unknown lap time here and in every other *LapMs field of this class.
        /// </summary>
        public int ActiveLapMs {get;set;} = -1;
        public string ActiveLapText {get;set;} = "";
        public int OwnBestLapMs {get;set;} = -1;
        public int CompositeLapMs {get;set;} = -1;
        public int CapturedLapMs {get;set;} = -1;

        public int TargetLapMs {get;set;} = -1;
        public int LastLapMs {get;set;} = -1;
        public string LastLapSource {get;set;} = "Unknown";
        /// <summary>
        /// NaN means no gap has been computed; test it with double.IsNaN, because NaN never
        /// compares equal to anything, itself included.
        /// </summary>
        public double GapToTargetMs {get;set;} = double.NaN;
        public double GapToTargetPct {get;set;} = double.NaN;
        public double GapToReferenceMs {get;set;} = double.NaN;
        public string DataPackText {get;set;} = "";
        public string PhysicsEra {get;set;} = ""; // the era the active reference was set in
        public string ActiveEra {get;set;} = "";  // the current physics era
        public string CapturedNote {get;set;} = ""; // captured reference metadata

        // One source per available kind; "" when none.
        public string OwnBestSource {get;set;} = "";
        public string CompositeSource {get;set;} = "";
        public string CapturedSource {get;set;} = "";

        public string ImportedId {get;set;} = "";              // user-facing import id
        public int ImportedLapMs {get;set;} = -1;              // lap time of that record
        public string ImportedSource {get;set;} = "";          // its Source
    }

    /// <summary>
    /// An immutable snapshot of one reference lap; each array passed to the constructor is cloned,
    /// so later changes to the caller's arrays do not reach the record.
    /// </summary>
    public sealed class ReferenceRecord
    {
        public ReferenceRecord(ReferenceKind kind, TrackKey track, CarIdentity car,
            int lapTimeMs, DateTime recordedUtc, string physicsEra, TracePoint[] points,
            float[] pointSpeedsMs, double lapLength, BrakePoint[] brakePoints, LapTrace trace,
            string source, double appliedOffsetMetres)
        {
            // Only points is required; every other reference argument falls back to Unknown, an
            // empty string or an empty array.
            if (points == null) throw new ArgumentNullException("points");
            Kind = kind;
            Track = track ?? TrackKey.Unknown;
            Car = car ?? CarIdentity.Unknown;
            LapTimeMs = lapTimeMs;
            RecordedUtc = recordedUtc;
            PhysicsEra = physicsEra ?? "";
            Points = (TracePoint[])points.Clone();
            PointSpeedsMs = pointSpeedsMs == null ? new float[0] : (float[])pointSpeedsMs.Clone();
            // For example, 500 trace points accept either 500 speeds or none; 499 speeds throw.
            if (PointSpeedsMs.Length != 0 && PointSpeedsMs.Length != Points.Length)
                throw new ArgumentException("PointSpeedsMs must be empty or have one value per point.", "pointSpeedsMs");
            LapLength = lapLength;
            // Null onsets are dropped and the rest sorted by S, so CueBrakePointIndices and
            // ReferenceSummary counts refer to this filtered, sorted array and not to the
            // caller's.
            BrakePoints = (brakePoints ?? new BrakePoint[0]).Where(delegate(BrakePoint b) { return b != null; }).OrderBy(delegate(BrakePoint b) { return b.S; }).ToArray();
            Trace = trace;   // optional
            Source = source ?? "";
            AppliedOffsetMetres = appliedOffsetMetres;

            // Significant onsets are the only cues whenever any exist;
            // otherwise keep the legacy behavior of cueing every onset.
            bool any = System.Linq.Enumerable.Any(BrakePoints, delegate(BrakePoint b) { return b.Significant; });
            // For example, Significant flags [F,T,F,T] give cue indices [1,3], all false give
            // [0,1,2,3], and no brake points give an empty array.
            var idx = new List<int>();
            for (int i = 0; i < BrakePoints.Length; i++)
                if (!any || BrakePoints[i].Significant) idx.Add(i);
            CueBrakePointIndices = idx.ToArray();
        }

        public ReferenceKind Kind {get;private set;}
        public TrackKey Track {get;private set;}
        public CarIdentity Car {get;private set;}
        public int LapTimeMs {get;private set;}
        public DateTime RecordedUtc {get;private set;}
        public string PhysicsEra {get;private set;}         // "" when unknown
        public TracePoint[] Points {get;private set;}
        public float[] PointSpeedsMs {get;private set;}     // parallel to Points; empty when unknown
        public double LapLength {get;private set;}
        public BrakePoint[] BrakePoints {get;private set;}
        public LapTrace Trace {get;private set;}            // may be null
        public string Source {get;private set;}
        public double AppliedOffsetMetres {get;private set;}

        /// <summary>
        /// Indices into BrakePoints, not S values; both ToReferenceLap and SegmentBests index
        /// BrakePoints through them.
        /// </summary>
        public int[] CueBrakePointIndices {get;private set;}

        /// <summary>
        /// A lazily built ReferenceLap that all callers share once it has been published.
        /// </summary>
        private ReferenceLap _lap;
        public ReferenceLap ToReferenceLap()
        {
            // Volatile.Read picks up a lap another thread has already stored, so the common path
            // skips rebuilding it.
            ReferenceLap cached = System.Threading.Volatile.Read(ref _lap);
            if (cached != null) return cached;
            // Only the cued onsets' S positions go into the ReferenceLap; uncued onsets produce no
            // cue.
            double[] s = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(CueBrakePointIndices, delegate(int i) { return BrakePoints[i].S; }));
            cached = new ReferenceLap(Points, s, LapLength);
            // When two threads race, both build a lap, but CompareExchange stores only the first
            // one, and the loser returns the stored instance, so every caller ends up with the
            // same object.
            return System.Threading.Interlocked.CompareExchange(ref _lap, cached, null) ?? cached;
        }
    }

    /// <summary>
    /// A light listing view of a record; BrakePointCount counts every kept onset, not only the cued
    /// ones.
    /// </summary>
    public sealed class ReferenceSummary
    {
        public ReferenceSummary(ReferenceKind kind, int lapTimeMs, DateTime recordedUtc,
            string physicsEra, string source, int brakePointCount)
        { Kind = kind; LapTimeMs = lapTimeMs; RecordedUtc = recordedUtc;
          PhysicsEra = physicsEra ?? ""; Source = source ?? ""; BrakePointCount = brakePointCount; }

        public ReferenceKind Kind {get;private set;}
        public int LapTimeMs {get;private set;}
        public DateTime RecordedUtc {get;private set;}
        public string PhysicsEra {get;private set;}
        public string Source {get;private set;}
        public int BrakePointCount {get;private set;}
    }

    /// <summary>Per-track reference lap files. Loading is hardened:
    /// a missing or unreadable file reads as "no reference".</summary>
    public sealed class ReferenceStore
    {
        private readonly FileStore _root;
        internal CoachLog Log {get;set;}

        public ReferenceStore(FileStore root)
        {
            if (root == null) throw new ArgumentNullException("root");
            _root = root;
            // Log starts as CoachLog.Null rather than null, so the Warn calls below need no null
            // check unless a caller sets Log to null.
            Log = CoachLog.Null;
        }

        internal FileStore Root { get { return _root; } }

        /// <summary>
        /// For example, track c12 with Composite gives "tracks/c12/&lt;car
        /// key&gt;/composite.gtbref"; the track and car values become folder names directly.
        /// </summary>
        public static string PathFor(TrackKey track, CarIdentity car, ReferenceKind kind)
        {
            return "tracks/" + track.Value + "/" + car.Key + "/" + FileName(kind);
        }

        /// <summary>
        /// Any kind other than Composite or Captured, OwnBest included, maps to the own-best file
        /// name.
        /// </summary>
        internal static string FileName(ReferenceKind kind)
        {
            switch (kind)
            {
                case ReferenceKind.Composite: return "composite.gtbref";
                case ReferenceKind.Captured: return "captured.gtbref";
                default: return "ownbest.gtbref";
            }
        }

        /// <summary>Load a kind for a track and car; null when absent or unreadable.</summary>
        public ReferenceRecord Load(TrackKey track, CarIdentity car, ReferenceKind kind)
        {
            // The path is computed before the try so the catch block can still describe it.
            string path = PathFor(track, car, kind);
            try
            {
                // A missing file returns null quietly; only a file that exists but fails produces
                // a warning.
                if (!_root.Exists(path)) return null;
                ReferenceRecord record;
                using (var stream = _root.OpenRead(path)) record = ReferenceFile.Read(stream);
                if (record == null)
                {
                    Log.Warn("unreadable reference file " + _root.Describe(path));
                    return null;
                }
                // The kind, track and car stored in the file must equal the ones requested, so a
                // file copied into another car's or track's folder is ignored rather than used for
                // the wrong combination.
                if (record.Kind != kind || !record.Track.Equals(track) || !record.Car.Equals(car))
                {
                    Log.Warn("reference file " + _root.Describe(path) + " does not match its folder; ignored");
                    return null;
                }
                return record;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only IOException and UnauthorizedAccessException reach this point; any other
                // exception from opening or reading propagates to the caller.
                Log.Warn("could not read " + _root.Describe(path) + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Atomically write the record to its own folder. Last write wins.</summary>
        public void Save(ReferenceRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            // The path comes from the record's own track, car and kind, the same values Load
            // compares against when it reads the file back.
            _root.WriteAtomic(PathFor(record.Track, record.Car, record.Kind), delegate(Stream s) {
                ReferenceFile.Write(s, record);
            });
        }

        public bool Delete(TrackKey track, CarIdentity car, ReferenceKind kind)
        {
            // Passes FileStore.Delete's result straight through.
            return _root.Delete(PathFor(track, car, kind));
        }

        /// <summary>Summaries of every kind present for the track and car.</summary>
        public ReferenceSummary[] List(TrackKey track, CarIdentity car)
        {
            var found = new List<ReferenceSummary>(3);
            // The order is fixed, and each kind goes through Load, so unreadable or mismatched
            // files are left out with a warning instead of being listed.
            foreach (var kind in new[] {ReferenceKind.OwnBest, ReferenceKind.Composite, ReferenceKind.Captured})
            {
                var record = Load(track, car, kind);
                if (record != null)
                    found.Add(new ReferenceSummary(record.Kind, record.LapTimeMs, record.RecordedUtc,
                        record.PhysicsEra, record.Source, record.BrakePoints.Length));
            }
            return found.ToArray();
        }
    }

    /// <summary>
    /// Best time per segment of the own-best lap, each segment starting a little
    /// before a cued brake point, together with the onset that set it.
    /// </summary>
    public sealed class SegmentBests
    {
        /// <summary>
        /// Each segment starts this many metres before its cued onset; RebaseOnto also uses this
        /// value as its tolerance for matching boundaries.
        /// </summary>
        public const double BoundaryBeforeBrakeM = 20d;
        /// <summary>
        /// The furthest a lap onset may lie from the own-best line, and from the own-best cued
        /// onset, and still count as that segment's onset.
        /// </summary>
        public const double MatchWindowM = 60d;
        /// <summary>
        /// On load, a stored segment start must lie within this distance of the start recomputed
        /// from the current own-best lap.
        /// </summary>
        private const double LoadStartToleranceM = 5d;
        /// <summary>
        /// Times are kept to whole seconds in UTC, so any fractional second is lost when saving.
        /// </summary>
        private const string UtcFormat = "yyyy-MM-ddTHH:mm:ssZ";

        /// <summary>
        /// The CSV column order; Load looks columns up by name, not by position.
        /// </summary>
        internal static readonly string[] Header =
            { "Index", "StartS", "BestTimeS", "LapRecordedUtc", "OnsetX", "OnsetZ", "OnsetSpeedMps", "ZoneDecelMps2", "PeakBrakePct", "ReleaseS" };

        /// <summary>
        /// Parallel arrays indexed by segment k, each Count long; segment k runs from _start[k] to
        /// _start[k+1], and the last segment wraps to the first.
        /// </summary>
        private readonly double[] _start;
        private readonly double[] _bestTime;
        private readonly BrakePoint[] _bestPoint;
        private readonly DateTime[] _bestUtc;

        public SegmentBests(ReferenceRecord ownBest)
        {
            if (ownBest == null) throw new ArgumentNullException("ownBest");
            OwnBest = ownBest;
            var cues = ownBest.CueBrakePointIndices;
            Count = cues.Length;
            _start = new double[Count];
            _bestTime = new double[Count];
            _bestPoint = new BrakePoint[Count];
            _bestUtc = new DateTime[Count];
            double L = ownBest.LapLength;
            for (int k = 0; k < Count; k++)
            {
                // For example, with L = 3000 a cued onset at S = 10 gives -10, which the modulo
                // wraps to 2990; if L is not positive the start is left unwrapped and may be
                // negative.
                _start[k] = ownBest.BrakePoints[cues[k]].S - BoundaryBeforeBrakeM;
                if (L > 0d) _start[k] = ((_start[k] % L) + L) % L;
                // NaN marks a segment with no best yet; _bestPoint stays null and _bestUtc stays
                // at default until Absorb, RebaseOnto or Load fills it.
                _bestTime[k] = double.NaN;
            }
        }

        public ReferenceRecord OwnBest {get;private set;}
        public int Count {get;private set;}

        public double StartS(int k) { return _start[k]; }
        public double BestTimeS(int k) { return _bestTime[k]; }
        public BrakePoint BestPoint(int k) { return _bestPoint[k]; }
        public DateTime BestLapUtc(int k) { return _bestUtc[k]; }

        /// <summary>Sum of every segment best; NaN until each segment has one.</summary>
        public double SumOfBestsS
        {
            get
            {
                // For example, bests of 12.1 s, 8.4 s and NaN sum to NaN; no segments at all also
                // give NaN rather than 0.
                if (Count == 0) return double.NaN;
                double sum = 0d;
                for (int k = 0; k < Count; k++)
                {
                    if (double.IsNaN(_bestTime[k])) return double.NaN;
                    sum += _bestTime[k];
                }
                return sum;
            }
        }

        public int Absorb(AlignedLap aligned, int lapTimeMs, DateTime lapUtc, BrakePoint[] lapPoints)
        {
            // Treats every segment as usable.
            return Absorb(aligned, lapTimeMs, lapUtc, lapPoints, null);
        }

        /// <summary>Take every segment of the lap that beats its best; returns how many improved.</summary>
        public int Absorb(AlignedLap aligned, int lapTimeMs, DateTime lapUtc, BrakePoint[] lapPoints, bool[] usable)
        {
            // Returns 0 with nothing changed when there is no aligned lap or no segments.
            if (aligned == null || Count == 0) return 0;
            // A non-positive lap time falls back to the aligned trace's duration, which wrapping
            // segments need.
            double lapTimeS = lapTimeMs > 0 ? lapTimeMs / 1000d : aligned.Trace.DurationS;
            // The lap's onsets are projected onto the own-best line once, before the loop, so
            // every segment looks them up in own-best distance.
            BrakePoint[] rebased = Rebase(lapPoints);
            int improved = 0;
            for (int k = 0; k < Count; k++)
            {
                int next = (k + 1) % Count;
                // A usable array shorter than Count treats each missing entry as unusable.
                if (usable != null && (k >= usable.Length || !usable[k])) continue;
                double enter = aligned.TimeAtRefS(_start[k]);
                double leave = aligned.TimeAtRefS(_start[next]);
                // A NaN time means the aligned lap did not cover that boundary, so the segment
                // cannot be timed.
                if (double.IsNaN(enter) || double.IsNaN(leave)) continue;
                // A wrapping segment runs across the line: with a 90 s lap, entry at 87 s and exit
                // at 4 s, it takes 90 - 87 + 4 = 7 s.
                double time = _start[k] < _start[next] ? leave - enter : lapTimeS - enter + leave;
                // A single segment starts and ends at the same point, so it covers the whole lap.
                if (Count == 1) time = lapTimeS;
                if (time <= 0d) continue;
                // Even a faster time is skipped unless a lap onset lies within MatchWindowM of the
                // own-best cued onset, because each best is stored together with the onset that
                // set it.
                BrakePoint onset = Nearest(rebased, OwnBest.BrakePoints[OwnBest.CueBrakePointIndices[k]].S);
                if (onset == null) continue;
                // The 1e-6 s margin stops ties and rounding noise from replacing an existing best.
                if (double.IsNaN(_bestTime[k]) || time < _bestTime[k] - 1e-6)
                {
                    _bestTime[k] = time;
                    _bestPoint[k] = onset;
                    _bestUtc[k] = lapUtc;
                    improved++;
                }
            }
            return improved;
        }

        /// <summary>Carry bests over to a new own-best lap where both segment boundaries still match.</summary>
        public SegmentBests RebaseOnto(ReferenceRecord newOwnBest)
        {
            // Starts from empty bests on the new lap; a new segment takes an old best only when
            // the old segment's start and end are both within BoundaryBeforeBrakeM of the new
            // ones, cyclically on the new lap length, and the first such old segment wins.
            var rebased = new SegmentBests(newOwnBest);
            double L = newOwnBest.LapLength;
            for (int k = 0; k < rebased.Count; k++)
            {
                double start = rebased._start[k];
                double nextStart = rebased._start[(k + 1) % rebased.Count];
                for (int j = 0; j < Count; j++)
                {
                    if (_bestPoint[j] == null || double.IsNaN(_bestTime[j])) continue;
                    if (CyclicDistance(_start[j], start, L) > BoundaryBeforeBrakeM) continue;
                    if (CyclicDistance(_start[(j + 1) % Count], nextStart, L) > BoundaryBeforeBrakeM) continue;
                    // Re-projects the stored onset onto the new own-best line, which may drop it
                    // if it now lies more than MatchWindowM from the line.
                    BrakePoint[] moved = rebased.Rebase(new[] { _bestPoint[j] });
                    BrakePoint onset = rebased.Nearest(moved, newOwnBest.BrakePoints[newOwnBest.CueBrakePointIndices[k]].S);
                    // Without an onset near the new cued onset the old best is not carried over,
                    // and the segment stays NaN.
                    if (onset == null) continue;
                    rebased._bestTime[k] = _bestTime[j];
                    rebased._bestPoint[k] = onset;
                    rebased._bestUtc[k] = _bestUtc[j];
                    break;
                }
            }
            return rebased;
        }

        public void Save(FileStore store, string path)
        {
            var rows = new List<string[]>(Count);
            for (int k = 0; k < Count; k++)
            {
                // Only segments that have a best are written; each row keeps its index, so gaps
                // are allowed.
                if (double.IsNaN(_bestTime[k]) || _bestPoint[k] == null) continue;
                BrakePoint p = _bestPoint[k];
                rows.Add(new[] {
                    k.ToString(CultureInfo.InvariantCulture), D(_start[k]), D(_bestTime[k]),
                    _bestUtc[k].ToUniversalTime().ToString(UtcFormat, CultureInfo.InvariantCulture),
                    D(p.X), D(p.Z), D(p.SpeedMs), D(p.ZoneDecelMs2), D(p.PeakBrakePct), D(p.ReleaseS) });
            }
            store.WriteAtomic(path, delegate(Stream s) {
                // UTF-8 without a byte-order mark; leaveOpen is true, so disposing the writer
                // flushes it without closing the stream WriteAtomic gave it.
                using (var writer = new StreamWriter(s, new UTF8Encoding(false), 4096, true))
                {
                    // A version marker line written ahead of the CSV table.
                    writer.WriteLine("# SyvoNor segments v1");
                    CsvTable.Write(writer, Header, rows);
                }
            });
        }

        /// <summary>
        /// Read stored bests for the own-best lap. Rows whose boundaries moved, whose
        /// era is no longer current, or whose onset no longer projects are dropped;
        /// an unreadable file yields no bests.
        /// </summary>
        public static SegmentBests Load(FileStore store, string path, ReferenceRecord ownBest, PhysicsEras eras)
        {
            // Missing files and any rows that get dropped leave the affected segments with no
            // best.
            var loaded = new SegmentBests(ownBest);
            try
            {
                if (!store.Exists(path)) return loaded;
                CsvTable table;
                using (Stream stream = store.OpenRead(path))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    table = CsvTable.Parse(reader);

                // A first pass collects every row's start, because a row can only be checked
                // against its next segment's start, which lives on another row.
                var storedStarts = new Dictionary<int, double>();
                for (int row = 0; row < table.RowCount; row++)
                {
                    int index;
                    if (!int.TryParse(table.Get(row, "Index"), NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index < 0)
                        continue;
                    // An index beyond the current segment count discards the whole file; no bests
                    // have been applied yet at this point.
                    if (index >= loaded.Count) return loaded;
                    // If an index appears twice, the later row's start overwrites the earlier one.
                    storedStarts[index] = P(table.Get(row, "StartS"));
                }

                for (int row = 0; row < table.RowCount; row++)
                {
                    int index;
                    if (!int.TryParse(table.Get(row, "Index"), NumberStyles.Integer, CultureInfo.InvariantCulture, out index)
                        || index < 0 || index >= loaded.Count)
                        continue;
                    if (!loaded.SameStart(P(table.Get(row, "StartS")), index)) continue;
                    int next = (index + 1) % loaded.Count;
                    double nextStart;
                    // Both boundaries must still match; for example, with Count 3 and rows only
                    // for 0 and 2, row 0 is dropped because segment 1 has no row, while row 2 is
                    // checked against row 0.
                    if (!storedStarts.TryGetValue(next, out nextStart) || !loaded.SameStart(nextStart, next)) continue;
                    DateTime lapUtc;
                    if (!DateTime.TryParseExact(table.Get(row, "LapRecordedUtc"), UtcFormat, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lapUtc))
                        continue;
                    lapUtc = DateTime.SpecifyKind(lapUtc, DateTimeKind.Utc);
                    // With no eras given, the era check is skipped.
                    if (eras != null && !eras.IsCurrent(eras.EraAt(lapUtc))) continue;
                    double bestTime = P(table.Get(row, "BestTimeS"));
                    if (double.IsNaN(bestTime) || bestTime <= 0d) continue;
                    double x = P(table.Get(row, "OnsetX"));
                    double z = P(table.Get(row, "OnsetZ"));
                    double offset;
                    // The stored onset is projected again from its X and Z onto the current
                    // own-best line; unlike Rebase, no distance limit is applied here.
                    double s = ReferenceGeometry.Project(ownBest.Points, ownBest.LapLength, x, z, out offset);
                    if (double.IsNaN(s)) continue;
                    BrakePoint own = ownBest.BrakePoints[ownBest.CueBrakePointIndices[index]];
                    double releaseS = P(table.Get(row, "ReleaseS"));
                    loaded._bestTime[index] = bestTime;
                    // MinSpeedMs is not stored, so it is taken from the own-best cued onset; a
                    // missing release falls back to the onset's S.
                    loaded._bestPoint[index] = new BrakePoint(s, x, z, P(table.Get(row, "OnsetSpeedMps")), own.MinSpeedMs,
                        P(table.Get(row, "ZoneDecelMps2")), P(table.Get(row, "PeakBrakePct")),
                        double.IsNaN(releaseS) ? s : releaseS, true, -1);
                    loaded._bestUtc[index] = lapUtc;
                }
            }
            catch (Exception)
            {
                // Any failure part-way through discards the rows already applied and returns fresh
                // empty bests.
                return new SegmentBests(ownBest);
            }
            return loaded;
        }

        // Project onsets onto the own-best line; only significant ones when any are.
        private BrakePoint[] Rebase(BrakePoint[] points)
        {
            // When any onset is significant, only significant ones are kept, which mirrors
            // ReferenceRecord's cue rule.
            if (points == null) return new BrakePoint[0];
            bool any = false;
            foreach (var p in points)
                if (p.Significant) { any = true; break; }
            var result = new List<BrakePoint>(points.Length);
            foreach (var p in points)
            {
                if (any && !p.Significant) continue;
                double distance;
                double s = ReferenceGeometry.Project(OwnBest.Points, OwnBest.LapLength, p.X, p.Z, out distance);
                if (double.IsNaN(s) || distance > MatchWindowM) continue;
                // The release keeps its distance from the onset: an onset at S 1200 with release
                // at 1260, projected to 1195, gets its release at 1255.
                double release = double.IsNaN(p.ReleaseS) ? s : s + (p.ReleaseS - p.S);
                result.Add(new BrakePoint(s, p.X, p.Z, p.SpeedMs, p.MinSpeedMs, p.ZoneDecelMs2, p.PeakBrakePct, release, true, -1));
            }
            return result.ToArray();
        }

        private BrakePoint Nearest(BrakePoint[] rebased, double ownS)
        {
            BrakePoint nearest = null;
            // Starting the search at MatchWindowM means no onset further than that is ever chosen;
            // because the test is <=, a later onset at an equal distance replaces an earlier one.
            double best = MatchWindowM;
            foreach (var p in rebased)
            {
                double distance = CyclicDistance(p.S, ownS, OwnBest.LapLength);
                if (distance <= best)
                {
                    best = distance;
                    nearest = p;
                }
            }
            return nearest;
        }

        private bool SameStart(double storedStartS, int k)
        {
            return CyclicDistance(storedStartS, _start[k], OwnBest.LapLength) <= LoadStartToleranceM;
        }

        private static double CyclicDistance(double a, double b, double L)
        {
            // For example, with L = 3000, positions 2990 and 10 are 20 m apart across the line,
            // not 2980 m; a non-positive L gives the plain difference.
            double d = Math.Abs(a - b);
            if (L > 0d)
            {
                d %= L;
                d = Math.Min(d, L - d);
            }
            return d;
        }

        /// <summary>
        /// The "R" format round-trips the double, and the invariant culture keeps the decimal point
        /// as '.'.
        /// </summary>
        private static string D(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        private static double P(string text)
        {
            double v;
            // Empty, unparseable or infinite text becomes NaN, as does the text "NaN", which
            // callers treat as absent.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.IsInfinity(v))
                return double.NaN;
            return v;
        }
    }

    /// <summary>
    /// Whether each segment of a just-completed lap was driven cleanly enough to
    /// measure. A segment is invalid if too little of it was located, any
    /// off-track/wide-out event falls inside its window (a guard lead-in plus the
    /// segment), the car entered it more than a small margin over the reference
    /// speed, or failed to open. A segment that wraps across the line, or the
    /// single segment of a one-segment lap, also needs a lap that started at the
    /// line and completed.
    /// </summary>
    public static class SegmentValidity
    {
        // Share of aligned samples in a segment that must carry a located position.
        private const double LocatedShare = 0.95;
        /// <summary>
        /// Entry speed may exceed the reference speed at the segment start by at most this many
        /// m/s.
        /// </summary>
        private const double EntrySpeedMarginMs = 0.8333333333333333;

        /// <summary>
        /// Mark each segment valid or invalid for the lap just completed. A
        /// segment whose window lies outside the aligned extent stays invalid:
        /// an unlocated stretch cuts no usable time, however clean it looked.
        /// </summary>
        public static bool[] Mask(SegmentBests segments, AlignedLap aligned, LapRecord lap, LapEvent[] events, CoachSettings settings)
        {
            if (segments == null) throw new ArgumentNullException("segments");
            if (settings == null) throw new ArgumentNullException("settings");
            var valid = new bool[segments.Count];
            // Every flag starts false, so without an aligned lap, a lap record or aligned samples,
            // no segment is valid.
            if (aligned == null || lap == null || aligned.RefS == null || aligned.RefS.Length == 0)
                return valid;
            double L = aligned.LapLength;
            var reference = segments.OwnBest;
            // A ReferenceLap with no onsets, built only to read the own-best speed along the line
            // from PointSpeedsMs.
            var opening = new ReferenceLap(reference.Points, new double[0], reference.LapLength, reference.PointSpeedsMs, new OnsetCueMode[0]);
            // Both flags must be set and the lap time must be positive.
            bool completed = (lap.Flags & (LapFlags.StartedAtLine | LapFlags.Complete)) == (LapFlags.StartedAtLine | LapFlags.Complete)
                && lap.LapTimeMs > 0;
            for (int k = 0; k < valid.Length; k++)
            {
                double s = segments.StartS(k);
                // The length is the forward distance to the next segment's start, which makes s +
                // len exceed L exactly when the window crosses the line.
                double len = valid.Length == 1 ? L : CornerGeometry.Forward(s, segments.StartS((k + 1) % valid.Length), L);
                // A window across the line, or the whole lap, only counts on a complete lap from the line.
                if ((valid.Length == 1 || s + len > L) && !completed) continue;
                if (!Located(aligned, s, len, L)) continue;
                // The guard extends the window backwards, so events just before the segment start
                // also invalidate it.
                double guard = CornerPassEvaluator.GuardLength(s, L);
                if (CornerPassEvaluator.OffTrackIn(aligned, events, s - guard, guard + len)) continue;
                if (CornerPassEvaluator.WideIn(aligned, s - guard, guard + len, settings.CleanLapMaxLateralM)) continue;
                double referenceSpeed = opening.SpeedAt(s);
                double actualSpeed = CornerPassEvaluator.SpeedAt(aligned, s);
                // The opening check runs before the NaN speed checks, so a segment that failed to
                // open is rejected even when no speeds are available.
                if (CornerPassEvaluator.OpeningReason(aligned, s, referenceSpeed).Length > 0) continue;
                if (double.IsNaN(referenceSpeed) || double.IsNaN(actualSpeed)) continue;
                // For example, a reference speed of 30.0 m/s and an actual speed of 30.9 m/s
                // exceed the 0.833 margin, so the segment is invalid.
                if (actualSpeed > referenceSpeed + EntrySpeedMarginMs) continue;
                valid[k] = true;
            }
            return valid;
        }

        private static bool Located(AlignedLap aligned, double start, double length, double lapLength)
        {
            int total = 0, located = 0;
            double end = start + length;
            // A window that crosses the line is counted in two parts: with L = 3000, a start of
            // 2950 and a length of 100 count [2950,3000) and then [0,50).
            Count(aligned, start, Math.Min(end, lapLength), ref total, ref located);
            if (end > lapLength) Count(aligned, 0d, end - lapLength, ref total, ref located);
            // A window with no samples is never located, and one with samples needs at least 95
            // percent of them located.
            return total > 0 && located >= LocatedShare * total;
        }

        private static void Count(AlignedLap aligned, double from, double to, ref int total, ref int located)
        {
            // Each part is walked from IndexAtRefS(from) until the first sample at or past to; a
            // null Located array counts every sample as located.
            for (int i = aligned.IndexAtRefS(from); i < aligned.RefS.Length && aligned.RefS[i] < to; i++)
            {
                total++;
                if (aligned.Located == null || aligned.Located[i] == 1) located++;
            }
        }
    }

    /// <summary>
    /// Stable identity for a track. Equality is by Value (ordinal); DisplayName is
    /// presentation only and never takes part in equality. IsFingerprint is set only
    /// for fp- keys; it is advisory, not identity.
    /// </summary>
    public sealed class TrackKey : System.IEquatable<TrackKey>
    {
        /// <summary>
        /// The constructor is private, so instances come only from the factory methods and Unknown.
        /// </summary>
        private TrackKey(string value, int courseCode, string displayName,
            bool isFingerprint, bool isUnknown)
        {
            Value = value;
            CourseCode = courseCode;
            DisplayName = displayName;
            IsFingerprint = isFingerprint;
            IsUnknown = isUnknown;
        }

        public static TrackKey FromCourse(int courseCode, string displayName)
        {
            // Any negative course code maps to Unknown.
            if (courseCode < 0) return Unknown;
            // For example, course 42 gives the value "c42" and, without a display name, "Track
            // c42".
            string value = "c" + courseCode.ToString(CultureInfo.InvariantCulture);
            return new TrackKey(value, courseCode, Name(displayName, "Track " + value), false, false);
        }

        /// <summary>
        /// Accepts c&lt;course&gt; ids and opaque x-&lt;slug&gt; labels. An empty id
        /// is not an error: Unknown means "no usable track", not "bad input".
        /// </summary>
        public static TrackKey FromTrackId(string trackId, string displayName)
        {
            if (string.IsNullOrEmpty(trackId)) return Unknown;
            int code;
            // The value is rebuilt from the parsed number, so "c007" becomes "c7"; digits that
            // overflow int fail the parse and end as Unknown.
            if (IsCourseValue(trackId, out code)) return FromCourse(code, displayName);
            // The slug must be non-empty and use only lowercase letters, digits and '-', so "x-"
            // and "x-Foo" are both Unknown.
            if (trackId.StartsWith("x-", StringComparison.Ordinal) && trackId.Length > 2 && IsSlug(trackId.Substring(2)))
                return new TrackKey(trackId, -1, Name(displayName, "Track " + trackId), false, false);
            return Unknown;
        }

        public static TrackKey FromFingerprint(ulong hash, string displayName)
        {
            // "x16" always gives 16 lowercase, zero-padded hex digits, which is exactly the form
            // Parse accepts back.
            string value = "fp-" + hash.ToString("x16", CultureInfo.InvariantCulture);
            return new TrackKey(value, -1, Name(displayName, "Unknown track (" + value + ")"), true, false);
        }

        /// <summary>Parse a folder or file-name value. Anything unrecognized is Unknown.</summary>
        public static TrackKey Parse(string value, string displayName)
        {
            if (string.IsNullOrEmpty(value)) return Unknown;
            if (value.StartsWith("fp-", StringComparison.Ordinal))
            {
                ulong hash;
                string hex = value.Substring(3);
                // Uppercase hex or any length other than 16 makes the key Unknown instead of a
                // fingerprint.
                if (hex.Length == 16 && IsLowerHex(hex) &&
                    ulong.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out hash))
                    return FromFingerprint(hash, displayName);
                return Unknown;
            }
            return FromTrackId(value, displayName);
        }

        /// <summary>
        /// Parse("unknown") goes through FromTrackId and also returns this instance.
        /// </summary>
        public static readonly TrackKey Unknown = new TrackKey("unknown", -1, "Unknown track", false, true);

        /// <summary>Folder and key: "unknown", "c&lt;course&gt;", "x-&lt;slug&gt;", or "fp-" + 16 lower hex.</summary>
        public string Value { get; private set; }
        /// <summary>Game course code for "c&lt;course&gt;" keys; -1 otherwise.</summary>
        public int CourseCode { get; private set; }
        /// <summary>Presentation only; never part of equality.</summary>
        public string DisplayName { get; private set; }
        /// <summary>Key comes from a track fingerprint; advisory only.</summary>
        public bool IsFingerprint { get; private set; }
        /// <summary>The "unknown" designation.</summary>
        public bool IsUnknown { get; private set; }

        /// <summary>
        /// Only Value takes part: FromCourse(5, "A") equals FromCourse(5, "B") despite the
        /// different display names.
        /// </summary>
        public bool Equals(TrackKey other) { return other != null && string.Equals(Value, other.Value, StringComparison.Ordinal); }
        public override bool Equals(object obj) { return Equals(obj as TrackKey); }
        public override int GetHashCode() { return StringComparer.Ordinal.GetHashCode(Value); }
        public override string ToString() { return Value; }

        /// <summary>
        /// A display name of only whitespace also uses the fallback.
        /// </summary>
        private static string Name(string displayName, string fallback)
        { return string.IsNullOrWhiteSpace(displayName) ? fallback : displayName; }

        private static bool IsCourseValue(string s, out int code)
        {
            code = -1;
            // Requires a lowercase 'c' followed by at least one digit and nothing else.
            if (s.Length < 2 || s[0] != 'c') return false;
            for (int i = 1; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
            // NumberStyles.None rejects signs and whitespace, which the digit loop has already
            // excluded.
            return int.TryParse(s.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out code);
        }

        private static bool IsSlug(string s)
        {
            foreach (char c in s)
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) return false;
            return true;
        }

        private static bool IsLowerHex(string s)
        {
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
    }
}
