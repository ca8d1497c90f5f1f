/*
 * Stores one corner map per track as a CSV file with two header lines, and reconciles a saved map
 * with fresh lap geometry. Load reads the version line and then the CSV table, and rejects the
 * whole file (returns null) on a missing column, a duplicate id, an undefined enum value or any
 * exception. Save writes the rows sorted by id through FileStore.WriteAtomic. Resolve picks the
 * saved anchors, then builds a map by one of three paths: fresh segmentation, anchors only, or
 * anchors merged with fresh corners. It saves the result unless the track is unknown. Numbered and
 * Matched both pair items greedily, closest first, within MatchM.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
namespace SyvoNor.Core {
    // Персист CornerMap одного трека (corners/v1) + корректировочная перестройка: якоря из сохранённой карты,
    // геометрия/классификация заново из свежего AlignedLap, порядок номеров по спека §7 (id — pinned номер пользовательской записи).
    // Все IO через FileStore; сбой чтения — null.
    public sealed class CornerMapStore {
        private const string Header1 = "# SyvoNor corners v1";
        /// <summary>
        /// Used three ways: X/Z apex distance in Numbered and NameOf, and along-lap ApexS distance
        /// in Matched.
        /// </summary>
        private const double MatchM = 60.0;            // порог совпадения корпуса/записи для §7
        /// <summary>
        /// Example: 10 saved corners and 7 survive Rebase, so 3 are lost; 3 &gt; 2.0 triggers a
        /// fresh rebuild. With 8 surviving, 2 are lost, which is not &gt; 2.0, so the anchors are
        /// kept.
        /// </summary>
        private const double RebuildFailShare = 0.20;  // R6: сломано > 20 % сохранённых — полный ребилд
        private readonly FileStore _store;
        public CornerMapStore(FileStore store) { _store = store ?? throw new ArgumentNullException("store"); }
        /// <summary>
        /// The path is relative to the FileStore root, with one file per track key value.
        /// </summary>
        public static string PathFor(TrackKey track) { return "tracks/" + track.Value + "/corners.csv"; }
        // ---- файл v1 -------------------------------------------------------
        public CornerMap Load(TrackKey track) {
            // Unknown tracks never have a file, so there is nothing to read.
            if (track == null || track.IsUnknown) { return null; }
            string path = PathFor(track);
            if (!_store.Exists(path)) { return null; }
            try {
                // The whole file is read once and scanned twice: first for the meta line, then as
                // a CSV table.
                string raw; using (StreamReader sr = new StreamReader(_store.OpenRead(path), Encoding.UTF8)) { raw = sr.ReadToEnd(); }
                // These defaults stand when the meta line is absent or lacks a key.
                int version = 1; DateTime builtUtc = DateTime.MinValue; double lapLength = double.NaN;
                foreach (string line in raw.Split('\n')) {
                    string t = line.Trim();
                    // Only a trimmed line starting with "# version=" is meta. Substring(2) drops
                    // "# ", and the pairs are split on single spaces. Unknown keys are ignored. A
                    // malformed number throws, and the catch below turns that into null.
                    if (t.StartsWith("# version=", StringComparison.Ordinal)) {
                        foreach (string pair in t.Substring(2).Split(' ')) {
                            int eq = pair.IndexOf('=');
                            if (eq <= 0) { continue; }
                            string k = pair.Substring(0, eq), v = pair.Substring(eq + 1);
                            if (k == "version") { version = int.Parse(v, Inv); }
                            else if (k == "builtUtc") { builtUtc = DateTime.Parse(v, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal); }
                            else if (k == "lapLength") { lapLength = double.Parse(v, Inv); }
                        }
                    }
                }
                CsvTable table = CsvTable.Parse(new StringReader(raw));
                // Every column, Name included, must be present. Name is checked but never read
                // back.
                foreach (string col in Columns) { if (table.ColumnIndex(col) < 0) { return null; } }
                List<Corner> corners = new List<Corner>();
                HashSet<int> seen = new HashSet<int>();
                for (int r = 0; r < table.RowCount; r++) {
                    int id = int.Parse(table.Get(r, "Id"), Inv);
                    // A duplicate id rejects the whole file rather than skipping the row.
                    if (!seen.Add(id)) { return null; }
                    // Enum.Parse also accepts numeric strings such as "7", so the IsDefined check
                    // below is what rejects numbers outside the enums.
                    CornerDirection dir = (CornerDirection)Enum.Parse(typeof(CornerDirection), table.Get(r, "Direction"));
                    CornerType type = (CornerType)Enum.Parse(typeof(CornerType), table.Get(r, "Type"));
                    SpeedClass sc = (SpeedClass)Enum.Parse(typeof(SpeedClass), table.Get(r, "SpeedClass"));
                    if (!Enum.IsDefined(typeof(CornerDirection), dir) || !Enum.IsDefined(typeof(CornerType), type) || !Enum.IsDefined(typeof(SpeedClass), sc)) { return null; }
                    // Angles are stored in degrees. Example: 90 becomes π/2.
                    double turnAngleRad = double.Parse(table.Get(r, "TurnAngleDeg"), Inv) * Math.PI / 180.0;
                    int complexId = int.Parse(table.Get(r, "ComplexId"), Inv);
                    // A loaded corner carries only its id, direction, apex X/Z, angle, type, speed
                    // class and complex id. The S positions are NaN and the brake index is -1, so
                    // Resolve rebases it before use.
                    corners.Add(new Corner(id, dir, double.NaN, double.NaN, double.NaN,
                        double.Parse(table.Get(r, "ApexX"), Inv), double.Parse(table.Get(r, "ApexZ"), Inv), turnAngleRad,
                        double.NaN, type, sc, double.NaN, -1, double.NaN, complexId, true));
                }
                return new CornerMap(track, corners.ToArray(), lapLength, version, builtUtc);
            } catch (Exception) { return null; }
        }
        public void Save(CornerMap map, IList<SurveyedCorner> surveyed) {
            if (map == null || map.Track.IsUnknown) { return; }
            List<string[]> rows = new List<string[]>();
            List<Corner> ordered = new List<Corner>(map.Corners);
            // Sorts a copy; the map's own corner order is untouched.
            ordered.Sort(delegate(Corner a, Corner b) { return a.Id.CompareTo(b.Id); });
            foreach (Corner c in ordered) {
                // "R" keeps the coordinates exactly round-trippable. The angle is rounded to three
                // decimals of a degree, so it does not come back bit-identical.
                rows.Add(new string[] {
                    c.Id.ToString(Inv), c.Direction.ToString(), c.ApexX.ToString("R", Inv), c.ApexZ.ToString("R", Inv),
                    (c.TurnAngleRad * 180.0 / Math.PI).ToString("0.###", Inv), c.Type.ToString(), c.SpeedClass.ToString(), c.ComplexId.ToString(Inv), NameOf(c, surveyed) });
            }
            // Load reads exactly these three keys. Pairs are split on spaces, so no value may
            // contain one.
            string meta = "# version=" + map.Version.ToString(Inv) + " builtUtc=" + map.BuiltUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv) + " lapLength=" + map.LapLength.ToString("R", Inv);
            _store.WriteAtomic(PathFor(map.Track), delegate(Stream s) {
                // No BOM is written. leaveOpen is true, so the stream stays owned by WriteAtomic.
                using (StreamWriter sw = new StreamWriter(s, new UTF8Encoding(false), 4096, true)) {
                    // "\n" matches Load's split on '\n'.
                    sw.NewLine = "\n";
                    sw.WriteLine(Header1);
                    sw.WriteLine(meta);
                    CsvTable.Write(sw, Columns, rows);
                    sw.Flush();
                }
            });
        }
        public bool Delete(TrackKey track) {
            // A null or unknown track returns false without touching the store.
            return track != null && !track.IsUnknown && _store.Delete(PathFor(track));
        }
        // ---- корректировка --------------------------------------------------
        // Решение пайплайна §7: сохранённый файл — якоря, свежий AlignedLap —
        // геометрия/классификация; проход ApexOrder после удаления якорей (R3); matched-путь (R0) совпадает по ApexS и передаёт
        // свежую ApexS matched-якорю (impl-guide §26); неуспех поиска — полный ребилд (R6). forceRebuild — «свежие данные» R0.
        public CornerMap Resolve(TrackKey track, ReferenceRecord reference, AlignedLap referenceSelf, CornerMap current, IList<SurveyedCorner> surveyed, CoachSettings settings, DateTime utc, bool forceRebuild) {
            // Reference is mandatory: every path uses its brake points and lap length.
            if (reference == null) { throw new ArgumentNullException("reference"); }
            track = track ?? TrackKey.Unknown;
            BrakePoint[] brakePoints = reference.BrakePoints ?? new BrakePoint[0];
            double lapLength = reference.LapLength;
            CornerMap saved = null;
            int version = 0;
            // A passed-in map for the same track wins over disk. Its version is kept so that a
            // fresh build gets version + 1.
            if (current != null && current.Track.Equals(track)) { saved = current; version = current.Version; }
            else {
                CornerMap loaded = Load(track);
                if (loaded != null) { saved = loaded; version = loaded.Version; }
            }
            // Неизвестный/fingerprint-трек: файла нет, берётся live-карта текущего сеанса.
            if (saved == null && current != null && (current.Track.IsUnknown || current.Track.IsFingerprint)) { saved = current; version = current.Version; }
            // Drops the anchors but keeps the version, so the forced rebuild still bumps it.
            if (forceRebuild) { saved = null; }
            CornerMap result;
            // Without anchors only segmentation can help, and that needs referenceSelf; without it
            // the result is null.
            if (saved == null || saved.Corners.Length == 0) {
                result = referenceSelf == null ? null : Fresh(referenceSelf, brakePoints, track, surveyed, settings, version + 1, utc);
            } else {
                // Geometry comes from referenceSelf when present, otherwise from the record's own
                // lap.
                ReferenceLap geomRef = referenceSelf != null ? referenceSelf.Reference : reference.ToReferenceLap();
                CornerMap rebased = saved.Rebase(geomRef, settings);
                // Compares the corners lost in Rebase against 20% of the saved count.
                if ((saved.Corners.Length - rebased.Corners.Length) > RebuildFailShare * saved.Corners.Length) {
                    result = referenceSelf == null ? null : Fresh(referenceSelf, brakePoints, track, surveyed, settings, version + 1, utc);
                } else if (referenceSelf == null) {
                    // Live без трека: якоря без свежих углов описания — классификация по якорям (спека §5 «готов к §7»).
                    result = new CornerMap(track, CornerClassifier.Finalize(CornerClassifier.ApexOrder(rebased.Corners), brakePoints, lapLength), lapLength, saved.Version, saved.BuiltUtc);
                } else {
                    // Fresh segmentation supplies geometry and classification; the rebased anchors
                    // supply ids and apex coordinates.
                    CornerMap fresh = CornerSegmenter.Segment(referenceSelf, brakePoints, track, settings);
                    result = Matched(saved, rebased, fresh, surveyed, brakePoints, track, lapLength);
                }
            }
            if (result != null) {
                // Records which lap and record this map was derived from, before saving.
                result.GeometryReference = referenceSelf != null ? referenceSelf.Reference : reference.ToReferenceLap();
                result.SourceRecord = reference;
                // Only a known track is persisted; for an unknown track the map is returned but
                // not written.
                if (!track.IsUnknown) { Save(result, surveyed); }
            }
            return result;
        }
        // R6 / born-corner: аналоги без якоря — полный Segment + нумерация + Finalize.
        private static CornerMap Fresh(AlignedLap referenceSelf, BrakePoint[] brakePoints, TrackKey track, IList<SurveyedCorner> surveyed, CoachSettings settings, int version, DateTime utc) {
            // ApexOrder runs before numbering, so new numbers follow lap order. It runs again
            // after, because the surveyed numbers can come out of sequence. Finalize uses the
            // segmenter's lap length, not the record's.
            CornerMap fresh = CornerSegmenter.Segment(referenceSelf, brakePoints, track, settings);
            Corner[] apex = CornerClassifier.ApexOrder(Numbered(CornerClassifier.ApexOrder(fresh.Corners), surveyed));
            Corner[] finalized = CornerClassifier.Finalize(apex, brakePoints, fresh.LapLength);
            return new CornerMap(track, finalized, fresh.LapLength, version, utc);
        }
        // §7: id — pinned номер пользовательской записи строго в пределах 60 м (расстояние апексов по X/Z), иначе — новый.
        private static Corner[] Numbered(Corner[] apexOrder, IList<SurveyedCorner> surveyed) {
            // With no survey records, the segmenter's ids are kept unchanged.
            if (surveyed == null || surveyed.Count == 0) { return apexOrder; }
            List<Tuple<double, int, int>> pairs = new List<Tuple<double, int, int>>();
            for (int i = 0; i < apexOrder.Length; i++) {
                for (int j = 0; j < surveyed.Count; j++) {
                    SurveyedCorner s = surveyed[j];
                    // This parses as (s.Direction == "L") == isLeft. An empty direction fits
                    // either side; any value other than "L" fits only non-left corners.
                    bool dirOk = string.IsNullOrEmpty(s.Direction) || s.Direction == "L" == (apexOrder[i].Direction == CornerDirection.Left);
                    double d = CornerGeometry.Distance(apexOrder[i].ApexX, apexOrder[i].ApexZ, s.ApexX, s.ApexZ);
                    if (dirOk && d <= MatchM) { pairs.Add(Tuple.Create(d, i, j)); }
                }
            }
            // Closest pairs claim first. Each corner takes at most one number, and each survey
            // record and each number is used once.
            pairs.Sort(delegate(Tuple<double, int, int> a, Tuple<double, int, int> b) { return a.Item1.CompareTo(b.Item1); });
            int[] assigned = new int[apexOrder.Length];
            HashSet<int> usedCorners = new HashSet<int>(), usedSurveys = new HashSet<int>();
            foreach (Tuple<double, int, int> p in pairs) {
                if (assigned[p.Item2] == 0 && !usedSurveys.Contains(p.Item3) && !usedCorners.Contains(surveyed[p.Item3].Number)) {
                    assigned[p.Item2] = surveyed[p.Item3].Number;
                    usedSurveys.Add(p.Item3); usedCorners.Add(surveyed[p.Item3].Number);
                }
            }
            // Numbers for unmatched corners start above the highest survey number. Example:
            // surveys 1, 2 and 5 mean unmatched corners get 6, 7, ... in apex order.
            int next = 1;
            foreach (SurveyedCorner s in surveyed) { next = Math.Max(next, s.Number + 1); }
            Corner[] result = new Corner[apexOrder.Length];
            for (int i = 0; i < apexOrder.Length; i++) {
                result[i] = apexOrder[i].With(assigned[i] > 0 ? assigned[i] : next++, null, null, null, null, null, null, null, null, null, null);
            }
            return result;
        }
        // matched-путь (R0): совпадение по ApexS в пределах 60 м (dir равно); сохранённый якорь держит ApexX/ApexZ,
        // fresh — ApexS (и прочую геометрию/классификацию); несовпавший сохранённый остаётся, если его ApexS не лежит внутри
        // какого-либо fresh-угла; несовпавшие fresh — born-корпуса с новыми номерами.
        private static CornerMap Matched(CornerMap anchors, CornerMap rebased, CornerMap fresh, IList<SurveyedCorner> surveyed, BrakePoint[] brakePoints, TrackKey track, double lapLength) {
            Corner[] b = rebased.Corners, f = fresh.Corners;
            List<Tuple<double, int, int>> pairs = new List<Tuple<double, int, int>>();
            for (int i = 0; i < b.Length; i++) {
                for (int j = 0; j < f.Length; j++) {
                    if (b[i].Direction != f[j].Direction) { continue; }
                    // Distance is the absolute along-lap ApexS difference from
                    // CornerGeometry.SignedDelta, given lapLength, and only between same-direction
                    // corners.
                    double d = Math.Abs(CornerGeometry.SignedDelta(b[i].ApexS, f[j].ApexS, lapLength));
                    if (d <= MatchM) { pairs.Add(Tuple.Create(d, i, j)); }
                }
            }
            pairs.Sort(delegate(Tuple<double, int, int> a, Tuple<double, int, int> c) { return a.Item1.CompareTo(c.Item1); });
            // Indexed by fresh corner; holds the matched rebased index, or -1 when there is none.
            int[] bToF = new int[f.Length];
            for (int j = 0; j < f.Length; j++) { bToF[j] = -1; }
            bool[] bUsed = new bool[b.Length];
            foreach (Tuple<double, int, int> p in pairs) {
                if (!bUsed[p.Item2] && bToF[p.Item3] < 0) { bUsed[p.Item2] = true; bToF[p.Item3] = p.Item2; }
            }
            List<Corner> merged = new List<Corner>();
            int next = 1;
            // Born corners start above every anchor id and survey number, so they collide with
            // neither.
            foreach (Corner c in anchors.Corners) { next = Math.Max(next, c.Id + 1); }
            if (surveyed != null) { foreach (SurveyedCorner s in surveyed) { next = Math.Max(next, s.Number + 1); } }
            foreach (Corner c in CornerClassifier.ApexOrder(f)) {
                // ApexOrder returns a reordered array, so the corner's index in f is looked up
                // again to read bToF.
                int fi = Array.IndexOf(f, c);
                if (bToF[fi] >= 0) {
                    Corner a = b[bToF[fi]]; // ApexS от fresh, координаты от anchor (impl-guide §26)
                    merged.Add(new Corner(a.Id, c.Direction, c.EntryS, c.ApexS, c.ExitS, a.ApexX, a.ApexZ, c.TurnAngleRad, c.RadiusM, c.Type, c.SpeedClass, c.ReferenceApexSpeedMs, c.BrakePointIndex, c.SegmentStartS, c.ComplexId, c.StableIdentity));
                } else {
                    // A born corner: it takes the next free number and passes false as the last
                    // With argument.
                    merged.Add(c.With(next++, null, null, null, null, null, null, null, null, null, false));
                }
            }
            for (int i = 0; i < b.Length; i++) {
                if (bUsed[i]) { continue; }
                bool spawned = false;
                // An unmatched anchor is dropped if its ApexS falls within any fresh corner's
                // span. The test compares Forward from entry to the anchor's apex against Forward
                // from entry to exit.
                foreach (Corner nc in f) { if (CornerGeometry.Forward(nc.EntryS, b[i].ApexS, lapLength) <= CornerGeometry.Forward(nc.EntryS, nc.ExitS, lapLength)) { spawned = true; } }
                // The kept anchor passes false as the last With argument and leaves its other
                // values as they are.
                if (!spawned) { merged.Add(b[i].With(default(int?), default(double?), default(double?), default(double?), default(CornerType?), default(SpeedClass?), default(double?), default(int?), default(double?), default(int?), false)); }
            }
            // Re-sorts everything into apex order before Finalize. The version and build time stay
            // the anchors', not bumped.
            Corner[] finalized = CornerClassifier.Finalize(CornerClassifier.ApexOrder(merged), brakePoints, lapLength);
            return new CornerMap(track, finalized, lapLength, anchors.Version, anchors.BuiltUtc);
        }
        private static string NameOf(Corner c, IList<SurveyedCorner> surveyed) {
            // A name is written only when a survey number equals the id and the apexes are within
            // 60 m; otherwise the field is empty.
            if (surveyed == null) { return ""; }
            foreach (SurveyedCorner s in surveyed) {
                if (s.Number == c.Id && CornerGeometry.Distance(c.ApexX, c.ApexZ, s.ApexX, s.ApexZ) <= MatchM) { return s.Name ?? ""; }
            }
            return "";
        }
        /// <summary>
        /// This order is the file's column order. Load requires every column by name.
        /// </summary>
        private static readonly string[] Columns = new string[] { "Id", "Direction", "ApexX", "ApexZ", "TurnAngleDeg", "Type", "SpeedClass", "ComplexId", "Name" };
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
