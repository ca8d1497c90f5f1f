using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>
    /// A catalog of circuits and their stored GT7-frame centrelines.
    /// </summary>
    /// <remarks>
    /// A path is stored once, under its forward course; a reverse entry is served the
    /// path of the course it reverses. See <see cref="GetPath"/>.
    /// </remarks>
    public sealed class TrackCatalog
    {
        // Shared empty result for CornersFor when a course has no catalogued corners.
        private static readonly IList<SurveyedCorner> NoCorners = new ReadOnlyCollection<SurveyedCorner>(new SurveyedCorner[0]);

        private readonly Dictionary<string, TrackInfo> _byId = new Dictionary<string, TrackInfo>(StringComparer.Ordinal);
        private readonly Dictionary<int, TrackInfo> _byCourse = new Dictionary<int, TrackInfo>();
        private readonly Dictionary<string, TrackPath> _paths = new Dictionary<string, TrackPath>(StringComparer.Ordinal);
        private readonly Dictionary<string, IList<SurveyedCorner>> _corners =
            new Dictionary<string, IList<SurveyedCorner>>(StringComparer.Ordinal);
        private readonly TrackPath[] _pathList;

        public TrackCatalog(IEnumerable<TrackInfo> tracks, IEnumerable<TrackPath> paths)
            : this(tracks, paths, null)
        {
        }

        public TrackCatalog(IEnumerable<TrackInfo> tracks, IEnumerable<TrackPath> paths, IEnumerable<SurveyedCorner> corners)
        {
            var all = new List<TrackInfo>();
            if (tracks != null)
            {
                foreach (TrackInfo t in tracks)
                {
                    // Null entries are skipped and a repeated TrackId keeps its first entry; later
                    // duplicates never reach All.
                    if (t != null && !_byId.ContainsKey(t.TrackId))
                    {
                        all.Add(t);
                        _byId[t.TrackId] = t;
                        // Negative course codes stay out of the course index, and a shared code
                        // resolves to the first track carrying it.
                        if (t.CourseCode >= 0 && !_byCourse.ContainsKey(t.CourseCode))
                        {
                            _byCourse[t.CourseCode] = t;
                        }
                    }
                }
            }
            All = new ReadOnlyCollection<TrackInfo>(all);

            var pathList = new List<TrackPath>();
            if (paths != null)
            {
                foreach (TrackPath p in paths)
                {
                    // A path needs at least two points to be kept; a repeated TrackId keeps the
                    // first path seen.
                    if (p != null && p.Points.Length >= 2 && !_paths.ContainsKey(p.TrackId))
                    {
                        _paths[p.TrackId] = p;
                        pathList.Add(p);
                    }
                }
            }
            // Kept paths stay in input order, which is the order the file writer emits them.
            _pathList = pathList.ToArray();

            if (corners != null)
            {
                var byTrack = new Dictionary<string, List<SurveyedCorner>>(StringComparer.Ordinal);
                foreach (SurveyedCorner c in corners)
                {
                    if (c == null)
                    {
                        continue;
                    }
                    List<SurveyedCorner> list;
                    if (!byTrack.TryGetValue(c.TrackId, out list))
                    {
                        byTrack[c.TrackId] = list = new List<SurveyedCorner>();
                    }
                    list.Add(c);
                }
                // Corners are handed out in lap order, by their number.
                foreach (var kv in byTrack)
                {
                    // List.Sort is not stable, so corners sharing a number may come out in either
                    // order.
                    kv.Value.Sort((a, b) => a.Number.CompareTo(b.Number));
                    _corners[kv.Key] = new ReadOnlyCollection<SurveyedCorner>(kv.Value);
                }
            }
        }

        /// <summary>Every track, in the order given.</summary>
        public IList<TrackInfo> All { get; }

        public bool TryGet(string trackId, out TrackInfo track)
        {
            track = null;
            // The out value is cleared first so a miss yields null; a null id is refused before
            // the dictionary, which would throw on it.
            return trackId != null && _byId.TryGetValue(trackId, out track);
        }

        public bool TryGetByCourse(int courseCode, out TrackInfo track)
        {
            track = null;
            return courseCode >= 0 && _byCourse.TryGetValue(courseCode, out track);
        }

        /// <summary>
        /// The centreline for a course.
        /// </summary>
        /// <remarks>
        /// A reverse entry resolves to the path stored under the course it reverses;
        /// null when no path is stored.
        /// </remarks>
        public TrackPath GetPath(string trackId)
        {
            if (trackId == null)
            {
                return null;
            }
            TrackInfo t;
            string storedUnder = trackId;
            // A reverse entry with an empty ReverseOf falls back to its own id, and an id with no
            // catalog entry is still looked up among the paths directly.
            if (_byId.TryGetValue(trackId, out t) && t.IsReverse && t.ReverseOf.Length > 0)
            {
                storedUnder = t.ReverseOf;
            }
            TrackPath p;
            return _paths.TryGetValue(storedUnder, out p) ? p : null;
        }

        /// <summary>Surveyed corners for a course, in lap order; empty when none are catalogued.</summary>
        /// <remarks>
        /// These key on the course (<see cref="TrackInfo.TrackId"/>), not a route direction.
        /// A course with no entry yields an empty list.
        /// </remarks>
        public IList<SurveyedCorner> CornersFor(string trackId)
        {
            IList<SurveyedCorner> list;
            return trackId != null && _corners.TryGetValue(trackId, out list) ? list : NoCorners;
        }

        /// <summary>Every stored path, for the file writer.</summary>
        internal TrackPath[] Paths
        {
            get { return _pathList; }
        }

        internal int PathCount
        {
            get { return _pathList.Length; }
        }

        /// <summary>The reverse-direction track whose course is <paramref name="forwardTrackId"/>, or null.</summary>
        /// <returns>
        /// The first <see cref="TrackInfo.IsReverse"/> entry in this catalog whose
        /// <see cref="TrackInfo.ReverseOf"/> is <paramref name="forwardTrackId"/>, or null when
        /// that course has no reverse entry.
        /// </returns>
        internal TrackInfo ReverseTwinOf(string forwardTrackId)
        {
            // Linear scan in catalog order, so when several reverse entries name the same course
            // the earliest wins.
            foreach (TrackInfo t in All)
            {
                if (t.IsReverse &&
                    string.Equals(t.ReverseOf, forwardTrackId, StringComparison.Ordinal))
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>Display name for a trackId, or "" when it has no catalog entry.</summary>
        /// <remarks>
        /// O(1) over <see cref="_byId"/>.
        /// </remarks>
        internal string NameOf(string trackId)
        {
            TrackInfo t;
            return trackId != null && _byId.TryGetValue(trackId, out t) ? t.Name : "";
        }
    }

    /// <summary>
    /// Binary container for route paths.
    /// </summary>
    internal static class TrackPathFile
    {
        public const int FormatVersion = 1;

        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("GTBPATH\n");

        public static void Write(Stream output, IList<TrackPath> paths)
        {
            // The caller's stream is left open; the id string is length-prefixed UTF-8 without a
            // byte order mark.
            using (var writer = new BinaryWriter(output, new UTF8Encoding(false), true))
            {
                // Layout: magic, int32 version, int32 path count, then per path the id, start
                // X/Y/Z, heading, length, point count and points.
                writer.Write(Magic);
                writer.Write(FormatVersion);
                writer.Write(paths.Count);
                foreach (TrackPath p in paths)
                {
                    writer.Write(p.TrackId);
                    // Doubles are narrowed to float, so a round trip keeps only single precision.
                    writer.Write((float)p.StartPoint.X);
                    writer.Write((float)p.StartPoint.Y);
                    writer.Write((float)p.StartPoint.Z);
                    writer.Write((float)p.StartHeadingRad);
                    writer.Write((float)p.LengthM);
                    // Each point takes 12 bytes, so a 1000-point path stores 12,000 bytes after
                    // its count.
                    writer.Write(p.Points.Length);
                    foreach (Vec3 v in p.Points)
                    {
                        writer.Write((float)v.X);
                        writer.Write((float)v.Y);
                        writer.Write((float)v.Z);
                    }
                }
            }
        }

        public static List<TrackPath> Read(Stream input)
        {
            try
            {
                // Settings match Write so ids decode the same way, and the caller's stream again
                // stays open.
                using (var reader = new BinaryReader(input, new UTF8Encoding(false), true))
                {
                    byte[] magic = reader.ReadBytes(Magic.Length);
                    // ReadBytes returns fewer bytes at end of stream instead of throwing, so a
                    // short magic is caught here.
                    if (magic.Length != Magic.Length)
                    {
                        throw new InvalidDataException("track path file too short");
                    }
                    for (int i = 0; i < Magic.Length; i++)
                    {
                        if (magic[i] != Magic[i])
                        {
                            throw new InvalidDataException("not a track path file");
                        }
                    }
                    int format = reader.ReadInt32();
                    if (format != FormatVersion)
                    {
                        throw new InvalidDataException("unknown track path format " + format.ToString(CultureInfo.InvariantCulture));
                    }
                    int count = reader.ReadInt32();
                    // Counts are bounded before allocating, so a corrupt header cannot request a
                    // huge list or array; 1,000,000 points is already 12 MB of data.
                    if (count < 0 || count > 10000)
                    {
                        throw new InvalidDataException("bad path count " + count.ToString(CultureInfo.InvariantCulture));
                    }
                    var list = new List<TrackPath>(count);
                    for (int k = 0; k < count; k++)
                    {
                        string id = reader.ReadString();
                        // C# evaluates arguments left to right, so X, Y and Z are read in the
                        // order Write stored them.
                        var start = new Vec3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        double heading = reader.ReadSingle();
                        double length = reader.ReadSingle();
                        int n = reader.ReadInt32();
                        if (n < 0 || n > 1000000)
                        {
                            throw new InvalidDataException("bad point count " + n.ToString(CultureInfo.InvariantCulture));
                        }
                        var pts = new Vec3[n];
                        for (int i = 0; i < n; i++)
                        {
                            pts[i] = new Vec3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        }
                        // No minimum point count is enforced here; TrackCatalog drops paths with
                        // fewer than two points.
                        list.Add(new TrackPath(id, pts, start, heading, length));
                    }
                    return list;
                }
            }
            catch (EndOfStreamException e)
            {
                // A short read surfaces as InvalidDataException, so callers handle one exception
                // type for any bad file.
                throw new InvalidDataException("track path file truncated", e);
            }
        }
    }
}
