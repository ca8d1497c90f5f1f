using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SyvoNor.Core
{
    /// <summary>One car from the data pack — a row of cars.csv.</summary>
    public sealed class CarInfo
    {
        public CarInfo(int carCode, string name, string maker, CarCategory group, string drivetrain)
        {
            CarCode = carCode;
            Name = name ?? "";
            Maker = maker ?? "";
            Group = group;
            Drivetrain = drivetrain ?? "";
        }

        public int CarCode { get; }
        public string Name { get; }
        public string Maker { get; }
        public CarCategory Group { get; }
        public string Drivetrain { get; }
    }

    /// <summary>The cars named by the pack, keyed by id.</summary>
    public sealed class CarCatalog
    {
        private readonly Dictionary<int, CarInfo> _byCode = new Dictionary<int, CarInfo>();

        public CarCatalog(IEnumerable<CarInfo> cars)
        {
            if (cars == null) return;
            foreach (var c in cars)
            {
                // Null entries are skipped; with a duplicate CarCode the later car replaces the
                // earlier one.
                if (c != null) _byCode[c.CarCode] = c;
            }
        }

        public int Count { get { return _byCode.Count; } }

        public bool TryGet(int carCode, out CarInfo car)
        {
            return _byCode.TryGetValue(carCode, out car);
        }
    }

    /// <summary>The data pack in one object: its header, cars, tracks and
    /// physics eras.</summary>
    public sealed class DataPack
    {
        public DataPack(string packVersion, DateTime builtUtc, string physicsEra, CarCatalog cars,
            TrackCatalog tracks, PhysicsEras eras, string sourceFolder)
        {
            PackVersion = packVersion ?? "";
            BuiltUtc = builtUtc;
            PhysicsEra = physicsEra ?? "";
            // Null parts become empty catalogs, so consumers never have to check for null.
            Cars = cars ?? new CarCatalog(new CarInfo[0]);
            Tracks = tracks ?? new TrackCatalog(new TrackInfo[0], new TrackPath[0]);
            Eras = eras ?? new PhysicsEras(new KeyValuePair<string, DateTime>[0]);
            SourceFolder = sourceFolder ?? "";
        }

        public string PackVersion { get; }
        public DateTime BuiltUtc { get; }
        public string PhysicsEra { get; }
        public CarCatalog Cars { get; }
        public TrackCatalog Tracks { get; }
        public PhysicsEras Eras { get; }

        /// <summary>Where the pack came from: "bundled", "downloaded" or "none".</summary>
        public string SourceFolder { get; }

        /// <summary>No data at all: consumers answer "unknown" for everything.</summary>
        public static readonly DataPack Empty = new DataPack(
            "", DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc), "1.71",
            new CarCatalog(new CarInfo[0]), new TrackCatalog(new TrackInfo[0], new TrackPath[0]), new PhysicsEras(new KeyValuePair<string, DateTime>[0]), "none");
    }

    /// <summary>The single data-pack loading path: the bundled pack and the
    /// downloaded pack both pass through here.
    /// 
    /// A pack is used only when all required files are present and every one
    /// of them reads. A file that fails never raises out of <see cref="Load"/>;
    /// the failure becomes a sentence in the report.</summary>
    public static class DataPackLoader
    {
        /// <summary>Reads both folders and puts the newer pack in front.
        /// 
        /// Either folder may be null; with no usable pack the answer is
        /// <see cref="DataPack.Empty"/>.
        /// 
        /// <paramref name="report"/> is one line per folder plus the choice.</summary>
        public static DataPack Load(FileStore bundled, FileStore downloaded, out string report)
        {
            var msg = new System.Text.StringBuilder();

            string bundledReason;
            var fromBundle = TryLoad(bundled, "bundled", out bundledReason);
            msg.Append("bundled: ").Append(fromBundle != null ? Describe(fromBundle) : bundledReason).Append('\n');

            string downloadReason;
            var fromDownload = TryLoad(downloaded, "downloaded", out downloadReason);
            msg.Append("downloaded: ").Append(fromDownload != null ? Describe(fromDownload) : downloadReason).Append('\n');

            DataPack chosen;
            if (fromBundle != null && fromDownload != null)
                chosen = CompareVersions(fromDownload.PackVersion, fromBundle.PackVersion) > 0 ? fromDownload : fromBundle;
            else chosen = fromBundle ?? fromDownload ?? DataPack.Empty;

            // A reference comparison: only the shared Empty instance is reported as the empty data
            // pack.
            msg.Append("using: ").Append(chosen == DataPack.Empty ? "empty data pack" : chosen.PackVersion + " (" + chosen.SourceFolder + ")");
            report = msg.ToString();
            return chosen;
        }

        /// <summary>Dotted-numeric ordering; an unreadable version sorts below
        /// a readable one.</summary>
        internal static int CompareVersions(string a, string b)
        {
            int[] x = ParseVersion(a), y = ParseVersion(b);
            if (x == null && y == null) return 0;
            // An unreadable version sorts below a readable one, so a readable pack always wins
            // over an unreadable one.
            if (x == null) return -1;
            if (y == null) return 1;
            for (int i = 0; i < 3; i++)
                if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            return 0;
        }

        internal static int[] ParseVersion(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            var parts = v.Split('.');
            if (parts.Length != 3) return null;
            var r = new int[3];
            for (int i = 0; i < 3; i++)
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out r[i])) return null;
            return r;
        }

        private static string Describe(DataPack p)
        {
            return p.PackVersion + " loaded (" + p.Cars.Count.ToString(CultureInfo.InvariantCulture) + " cars, "
                + p.Tracks.All.Count.ToString(CultureInfo.InvariantCulture) + " tracks, "
                + p.Tracks.PathCount.ToString(CultureInfo.InvariantCulture) + " paths, era " + p.PhysicsEra + ")";
        }

        internal static readonly string[] RequiredFiles =
        {
            "datapack.txt", "cars.csv", "tracks.csv", "track_paths.bin", "corners.csv", "physics_eras.csv",
        };

        /// <summary>One folder, to completion or not at all: every file is
        /// read and checked before anything is published.</summary>
        private static DataPack TryLoad(FileStore store, string sourceName, out string reason)
        {
            reason = "";
            if (store == null) { reason = "no folder"; return null; }
            try
            {
                foreach (var file in RequiredFiles)
                {
                    // Every required file is checked for presence before any of them is read, so a
                    // missing file is reported by name.
                    if (!store.Exists(file)) { reason = "missing " + file; return null; }
                }
                var header = KeyValueFile.Load(store, "datapack.txt");
                if (header.GetInt("format", -1) != 1)
                {
                    reason = "rejected: datapack.txt format is not 1"; return null;
                }

                string packVersion = header.GetString("packVersion", "");
                if (ParseVersion(packVersion) == null)
                {
                    reason = "rejected: bad packVersion '" + packVersion + "'"; return null;
                }
                // A missing builtUtc does not reject the pack; it reads as the minimum date,
                // marked UTC.
                var builtUtc = header.GetUtc("builtUtc",
                    DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc));
                var physicsEra = header.GetString("physicsEra", "");

                var cars = ReadCars(store);
                var infos = ReadTracks(store);
                List<TrackPath> paths;
                using (var s = store.OpenRead("track_paths.bin")) paths = TrackPathFile.Read(s);
                var corners = ReadCorners(store);
                var eras = ReadEras(store);
                // The header's era wins; without one, the latest era of
                // physics_eras.csv.
                var tracks = new TrackCatalog(infos, paths, corners);
                // Nothing is returned until every file has been read, so a pack is either complete
                // or absent.
                return new DataPack(packVersion,
                    builtUtc,
                    physicsEra.Length > 0 ? physicsEra : eras.Current,
                    new CarCatalog(cars), tracks, eras, sourceName);
            }
            catch (Exception x)
            {
                reason = "rejected: " + x.Message;
                return null;
            }
        }

        /// <summary>The pack's csv files are read as UTF-8.</summary>
        private static CsvTable ReadCsv(FileStore store, string path)
        {
            using (var s = store.OpenRead(path))
            using (var r = new StreamReader(s, System.Text.Encoding.UTF8))
                return CsvTable.Parse(r);
        }

        private static void RequireColumns(CsvTable t, string file, params string[] columns)
        {
            foreach (var c in columns)
            {
                if (t.ColumnIndex(c) < 0)
                    throw new InvalidDataException(file + ": missing column " + c);
            }
        }

        private static int Int(CsvTable t, int row, string col, string file)
        {
            int v;
            var raw = t.Get(row, col);
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                throw new InvalidDataException(file + " row " + (row + 1).ToString(CultureInfo.InvariantCulture) + ": bad " + col + " '" + raw + "'");
            return v;
        }

        private static double Dbl(CsvTable t, int row, string col, string file)
        {
            double v;
            var raw = t.Get(row, col);
            // An empty cell is allowed and reads as NaN; only non-empty text that fails to parse
            // is an error.
            if (raw.Length == 0) return double.NaN;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                throw new InvalidDataException(file + " row " + (row + 1).ToString(CultureInfo.InvariantCulture) + ": bad " + col + " '" + raw + "'");
            return v;
        }

        private static bool Bool(CsvTable t, int row, string col, string file)
        {
            var raw = t.Get(row, col);
            if (raw == "1") return true;
            // An empty cell reads as false; any value other than 1, 0 or empty rejects the file.
            if (raw == "0" || raw.Length == 0) return false;
            throw new InvalidDataException(file + " row " + (row + 1).ToString(CultureInfo.InvariantCulture) + ": bad " + col + " '" + raw + "'");
        }

        internal static CarCategory ParseGroup(string text)
        {
            switch (text)
            {
                case "Gr1": return CarCategory.Gr1;
                case "Gr2": return CarCategory.Gr2;
                case "Gr3": return CarCategory.Gr3;
                case "Gr4": return CarCategory.Gr4;
                case "GrB": return CarCategory.GrB;
                case "GrN": return CarCategory.GrN;
                case "GrX": return CarCategory.GrX;
                // An empty Group is Unknown, while an unlisted group name rejects the whole pack.
                case "": return CarCategory.Unknown;
                default: throw new InvalidDataException("cars.csv: bad Group '" + text + "'");
            }
        }

        /// <summary>cars.csv: CarCode, Name, Maker, Group, Drivetrain.
        /// Columns are read by NAME.</summary>
        private static List<CarInfo> ReadCars(FileStore store)
        {
            var t = ReadCsv(store, "cars.csv");
            RequireColumns(t, "cars.csv", "CarCode", "Name", "Maker", "Group", "Drivetrain");
            var list = new List<CarInfo>(t.RowCount);
            for (int i = 0; i < t.RowCount; i++)
            {
                list.Add(new CarInfo(
                    Int(t, i, "CarCode", "cars.csv"),
                    t.Get(i, "Name"), t.Get(i, "Maker"),
                    ParseGroup(t.Get(i, "Group")),
                    t.Get(i, "Drivetrain")));
            }
            return list;
        }

        /// <summary>tracks.csv, every column read by NAME; a row whose TrackId
        /// does not parse rejects the file.</summary>
        private static List<TrackInfo> ReadTracks(FileStore store)
        {
            var t = ReadCsv(store, "tracks.csv");
            RequireColumns(t, "tracks.csv",
                "TrackId", "CourseCode", "Name", "Base", "Layout", "IsReverse", "ReverseOf",
                "LengthM", "Corners", "LongestStraightM", "ElevationM", "BopClass", "HasPath");
            var list = new List<TrackInfo>(t.RowCount);
            for (int i = 0; i < t.RowCount; i++)
            {
                var trackId = t.Get(i, "TrackId");
                // A TrackId that TrackKey reads as unknown rejects the file rather than being
                // skipped.
                if (TrackKey.FromTrackId(trackId, "").IsUnknown)
                    throw new InvalidDataException("tracks.csv: bad TrackId '" + trackId + "'");
                int courseCode = Int(t, i, "CourseCode", "tracks.csv");
                list.Add(new TrackInfo(
                    trackId,
                    courseCode,
                    t.Get(i, "Name"), t.Get(i, "Base"),
                    Int(t, i, "Layout", "tracks.csv"),
                    Bool(t, i, "IsReverse", "tracks.csv"),
                    t.Get(i, "ReverseOf"),
                    Dbl(t, i, "LengthM", "tracks.csv"),
                    Int(t, i, "Corners", "tracks.csv"),
                    Dbl(t, i, "LongestStraightM", "tracks.csv"),
                    Dbl(t, i, "ElevationM", "tracks.csv"),
                    t.Get(i, "BopClass"),
                    Bool(t, i, "HasPath", "tracks.csv")));
            }
            return list;
        }

        /// <summary>corners.csv: the surveyed corners with their apex coordinates.</summary>
        private static List<SurveyedCorner> ReadCorners(FileStore store)
        {
            var t = ReadCsv(store, "corners.csv");
            RequireColumns(t, "corners.csv", "TrackId", "Number", "Name", "Direction", "ApexX", "ApexZ");
            var list = new List<SurveyedCorner>(t.RowCount);
            for (int i = 0; i < t.RowCount; i++)
            {
                list.Add(new SurveyedCorner(
                    t.Get(i, "TrackId"),
                    Int(t, i, "Number", "corners.csv"),
                    t.Get(i, "Name"), t.Get(i, "Direction"),
                    Dbl(t, i, "ApexX", "corners.csv"), Dbl(t, i, "ApexZ", "corners.csv")));
            }
            return list;
        }

        /// <summary>physics_eras.csv: each era with its UTC start.
        /// <c>StartUtc</c> is the era's UTC instant; an era is "the latest
        /// row starting at or before ts".</summary>
        private static PhysicsEras ReadEras(FileStore store)
        {
            var t = ReadCsv(store, "physics_eras.csv");
            RequireColumns(t, "physics_eras.csv", "Era", "StartUtc");
            var list = new List<KeyValuePair<string, DateTime>>();
            for (int i = 0; i < t.RowCount; i++)
            {
                DateTime start;
                var raw = t.Get(i, "StartUtc");
                // Only this exact form with a trailing Z is accepted; the styles keep the parsed
                // instant in UTC with no local shift.
                if (!DateTime.TryParseExact(raw, "yyyy-MM-ddTHH:mm:ssZ",
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out start))
                    throw new InvalidDataException("physics_eras.csv: bad StartUtc '" + raw + "'");
                list.Add(new KeyValuePair<string, DateTime>(t.Get(i, "Era"), DateTime.SpecifyKind(start, DateTimeKind.Utc)));
            }
            // An empty era file rejects the pack, unlike the PhysicsEras constructor, which would
            // fall back to its built-in table.
            if (list.Count == 0) throw new InvalidDataException("physics_eras.csv: no eras");
            return new PhysicsEras(list);
        }
    }

    /// <summary>When each physics era began.</summary>
    public sealed class PhysicsEras
    {
        private readonly KeyValuePair<string, DateTime>[] _eras;

        /// <summary>Eras in ANY order; the latest is "current". An empty set,
        /// or one with only unnamed eras, falls back to the built-in table.</summary>
        public PhysicsEras(IEnumerable<KeyValuePair<string, DateTime>> erasByStartUtc)
        {
            var list = erasByStartUtc == null
                ? new List<KeyValuePair<string, DateTime>>()
                : erasByStartUtc.Where(e => !string.IsNullOrEmpty(e.Key)).ToList();
            // With the fallback added, the array is never empty, so Current and EraAt can index it
            // safely.
            if (list.Count == 0) list.AddRange(Fallback);
            _eras = list.Select(e => new KeyValuePair<string, DateTime>(e.Key, AsUtc(e.Value)))
                        .OrderBy(e => e.Value).ToArray();
            Current = _eras[_eras.Length - 1].Key;
        }

        private static DateTime AsUtc(DateTime d)
        {
            // An Unspecified time is taken as already UTC and relabelled, not shifted.
            return d.Kind == DateTimeKind.Local
                ? d.ToUniversalTime()
                : DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }

        /// <summary>The latest era.</summary>
        public string Current { get; }

        /// <summary>The era an instant falls in: the latest one starting at or
        /// before it. An instant before the first era reads "pre-" plus that era.</summary>
        public string EraAt(DateTime utc)
        {
            DateTime u = AsUtc(utc);
            string best = null;
            foreach (var e in _eras)
            {
                // The array is sorted, so the last match is the latest era starting at or before
                // the instant; an instant equal to a start falls in that era.
                if (e.Value <= u) best = e.Key;
            }
            // Example: before the first era "1.71" begins, the answer is "pre-1.71".
            return best ?? "pre-" + _eras[0].Key;
        }

        /// <summary>Whether an era string is the CURRENT era.</summary>
        public bool IsCurrent(string era)
        {
            return string.Equals(era, Current, StringComparison.Ordinal);
        }

        /// <summary>Used only when a caller offers no era table of its own.</summary>
        private static readonly KeyValuePair<string, DateTime>[] Fallback =
        {
            new KeyValuePair<string, DateTime>("1.71",   new DateTime(2026, 08, 20, 0, 0, 0, DateTimeKind.Utc)),
        };
    }
}
