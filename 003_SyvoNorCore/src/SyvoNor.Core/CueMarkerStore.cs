/*
 * Keeps the driver's cue markers as small key/value files under cue-markers/, each optionally
 * paired with a capture file that holds the recorded frames. Save picks a free id, writes the
 * capture first and the metadata last, so the metadata can record whether the capture failed. The
 * Set methods reload a marker, change one field and rewrite it. List and Load parse the files and
 * flag damaged ones instead of dropping them, and Prune deletes the oldest eligible markers chosen
 * by PruneCandidates. Every public instance member takes _gate, and the *Locked helpers expect the
 * caller to hold it already.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>
    /// Cue markers under <c>cue-markers/</c> in the file store — the driver's
    /// "that cue was wrong" button.
    ///
    /// One small key/value record per press and, when recorded frames are handed over,
    /// a capture of them (<c>.gtbcap</c>, the ordinary session format plus a
    /// <c>cuemarker.*</c> info block).
    ///
    /// Thread safety: all public instance members lock one gate.
    /// </summary>
    public sealed class CueMarkerStore
    {
        /// <summary>One marker = "&lt;id&gt;.marker" (small key/value file) plus, when frames
        /// were given, "&lt;id&gt;.gtbcap" (capture).</summary>
        public const string MarkerExtension = ".marker";
        public const string CaptureExtension = ".gtbcap";

        private readonly FileStore _store;
        private readonly CoachSettings _s;
        private readonly CoachLog _log;
        private readonly string _pluginVersion;
        /// <summary>
        /// Running total of markers deleted by Prune; it is never reset.
        /// </summary>
        private int _pruned;
        /// <summary>
        /// Result of the last finished prune pass, kept so the over-budget warning is logged only
        /// when the state turns on, not on every pass.
        /// </summary>
        private bool _overBudget;
        private readonly object _gate = new object();
        /// <summary>
        /// Message of the most recent failure; Save clears it after a full success.
        /// </summary>
        private string _lastError = "";

        /// <summary>Goes into a marker's capture header so an offline issue names the
        /// running build.</summary>
        public string SimHubVersion { get; set; } = "";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Write and LoadLocked share this exact format (milliseconds and a literal Z), so changing
        /// it makes existing marker files unreadable.
        /// </summary>
        private const string UtcFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

        public CueMarkerStore(FileStore store, CoachSettings settings, CoachLog log, string pluginVersion)
        {
            _store = store ?? throw new ArgumentNullException("store");
            _s = settings ?? throw new ArgumentNullException("settings");
            // A null log is replaced, so _log is never null below.
            _log = log ?? CoachLog.Null;
            _pluginVersion = pluginVersion ?? "";
        }

        #region Paths

        public string PluginVersion { get { return _pluginVersion; } }
        public string LastError { get { lock (_gate) { return _lastError; } } }
        /// <summary>Markers removed to keep the budget, since the store started — status line only.</summary>
        public int Pruned { get { lock (_gate) { return _pruned; } } }
        /// <summary>True while the kept markers do not fit the budget because the rest are
        /// pinned or unreadable. Reset at the next prune pass.</summary>
        public bool OverBudget { get { lock (_gate) { return _overBudget; } } }
        /// <summary>Description of the store location at <paramref name="path"/>.</summary>
        public string Describe(string path) { return _store.Describe(path); }

        /// <summary>
        /// The id is used as given; callers pass it through SafeId first so it cannot form a path.
        /// </summary>
        public static string MarkerPath(string id) { return "cue-markers/" + id + MarkerExtension; }
        public static string CapturePath(string id) { return "cue-markers/" + id + CaptureExtension; }

        #endregion

        #region Save

        /// <summary>Save the <paramref name="ev"/> marker; when <paramref name="frames"/> is
        /// given, also its capture. The ids of <paramref name="ev"/> may be changed to a free
        /// one. Returns false only when the marker metadata could not be written — a failed
        /// capture of an otherwise written marker is reported through
        /// <c>ev.Capture == <see cref="CueMarkerCapture.SaveFailed"/></c> and
        /// <see cref="CueMarkerEvent.CaptureProblem"/>.</summary>
        public bool Save(CueMarkerEvent ev, TelemetryFrame[] frames, int count, double pressWallMs)
        {
            if (ev == null) throw new ArgumentNullException("ev");
            lock (_gate)
            {
                try
                {
                    // The id lives in the file NAME: bump the letter if one for that
                    // instant exists already.
                    string baseId = SafeId(ev.MarkerId);
                    string id = baseId;
                    // Tries the base id, then base+'b', base+'c' … up to base+'z'. Example: if
                    // "m1" and "m1b" exist, the marker becomes "m1c"; the search stops after 'z'.
                    for (char letter = 'b'; _store.Exists(MarkerPath(id)) && letter <= 'z'; letter++)
                        id = baseId + letter;
                    // Written back so the caller learns the id actually used.
                    ev.MarkerId = id;
                }
                catch (Exception e) { return Fail("checking the marker folder failed: " + e.Message); }

                // Without frames no capture is written, and Capture keeps whatever value the
                // caller set.
                if (frames != null && count > 0)
                {
                    // Set before the capture is written, because Shareable copies Frames into the
                    // capture's cuemarker.frames record, which Validate later compares with the
                    // frame count.
                    ev.Frames = count;
                    ev.Capture = CueMarkerCapture.Buffered;
                    try
                    {
                        // The header names the marker id, the plugin version and SimHubVersion, so
                        // a capture carries its own origin.
                        var header = new CaptureHeader(
                            1,
                            ev.CreatedUtc,
                            _pluginVersion,
                            SimHubVersion,
                            "SyvoNor cue marker " + ev.MarkerId,
                            88);
                        // Records is lazy, so the frames are turned into records while the file is
                        // being written.
                        _store.WriteAtomic(CapturePath(ev.MarkerId),
                            s => CaptureFile.Write(s, header, Records(ev, frames, count, pressWallMs)));
                    }
                    catch (Exception e)
                    {
                        // A failed capture does not stop the save: the metadata written next
                        // records SaveFailed and the reason.
                        ev.Capture = CueMarkerCapture.SaveFailed;
                        ev.CaptureProblem = "the " + count.ToString(Inv) + " recorded frames could not be written: " + e.Message;
                        _lastError = "cue marker " + ev.MarkerId + ": " + ev.CaptureProblem;
                        _log.Warn(_lastError);
                    }
                }

                // Metadata is written after the capture so that its capture field reflects the
                // real outcome.
                if (!Write(ev)) return false;             // _lastError set by Write
                // A capture failure stays in LastError even though the method returns true.
                if (ev.Capture != CueMarkerCapture.SaveFailed) _lastError = "";
                return true;
            }
        }

        public bool SetCategory(string id, CueMarkerCategory category, string note)
        {
            lock (_gate)
            {
                var ev = LoadLocked(id);
                // Missing or unreadable markers are refused rather than rewritten with default
                // values.
                if (ev == null || !ev.Readable) return false;
                ev.Category = category;
                // The note is flattened to one line and cut at 400 characters.
                ev.Note = OneLine(note);
                return Write(ev);
            }
        }

        public bool SetPinned(string id, bool pinned)
        {
            lock (_gate)
            {
                var ev = LoadLocked(id);
                if (ev == null || !ev.Readable) return false;
                ev.Pinned = pinned;
                return Write(ev);
            }
        }

        /// <summary>Record that a session's journal holds this marker too.</summary>
        public bool SetJournalLink(string id, string sessionId, string annotationId)
        {
            lock (_gate)
            {
                var ev = LoadLocked(id);
                if (ev == null || !ev.Readable) return false;
                // Null links are stored as "" so the key/value file always gets a value.
                ev.JournalSessionId = sessionId ?? "";
                ev.JournalAnnotationId = annotationId ?? "";
                return Write(ev);
            }
        }

        /// <summary>
        /// The id is sanitised here; DeleteLocked itself does no sanitising.
        /// </summary>
        public bool Delete(string id) { lock (_gate) return DeleteLocked(SafeId(id)); }

        #endregion

        #region Read

        /// <summary>All markers, newest first. Damaged files appear too — as
        /// <see cref="CueMarkerEvent.Readable"/> false — so the driver can still delete them.</summary>
        public CueMarkerEvent[] List() { lock (_gate) return ListLocked(); }

        /// <summary>
        /// Returns null when the marker file does not exist; a damaged file yields an instance with
        /// Readable false.
        /// </summary>
        public CueMarkerEvent Load(string id) { lock (_gate) return LoadLocked(id); }

        public bool HasCapture(string id)
        {
            lock (_gate)
            {
                // Any store error is reported as "no capture".
                try { return _store.Exists(CapturePath(SafeId(id))); } catch (Exception) { return false; }
            }
        }

        /// <summary>Recorded frames of the marker's capture; empty when there is none or it is
        /// unreadable.</summary>
        public TelemetryFrame[] Frames(string id)
        {
            lock (_gate)
            {
                try
                {
                    string path = CapturePath(SafeId(id));
                    if (!_store.Exists(path)) return new TelemetryFrame[0];
                    // The reader's frames are collected into an array; both a missing file and a
                    // read error give an empty array.
                    return CaptureReader.ReadFrames(_store.OpenRead(path)).ToArray();
                }
                catch (Exception e) { _log.Warn("cue marker " + id + ": the capture could not be read: " + e.Message); return new TelemetryFrame[0]; }
            }
        }

        #endregion

        #region Budget

        /// <summary>Pruning decision: which markers leave the folder so the kept ones fit the
        /// budget. Oldest first; pinned markers and markers whose metadata cannot be read
        /// survive. <paramref name="keepId"/> (the marker just saved) survives as well.</summary>
        public static CueMarkerEvent[] PruneCandidates(
            IEnumerable<CueMarkerEvent> markers, int maxEvents, long maxBytes, string keepId = null)
        {
            // Sorted newest first with an ordinal id tie-break, the same order List uses; the loop
            // below walks it from the end, oldest first.
            var all = (markers ?? new CueMarkerEvent[0])
                .OrderByDescending(m => m.CreatedUtc).ThenByDescending(m => m.MarkerId, StringComparer.Ordinal)
                .ToList();
            int liveEvents = all.Count;
            // Negative sizes count as zero.
            long liveBytes = all.Sum(m => Math.Max(0L, m.Bytes));
            var removed = new List<CueMarkerEvent>();
            for (int i = all.Count - 1; i >= 0; i--)          // oldest first
            {
                // A limit of zero or less means no limit on that measure; the loop stops as soon
                // as neither limit is exceeded.
                bool overCount = maxEvents > 0 && liveEvents > maxEvents;
                bool overBytes = maxBytes > 0 && liveBytes > maxBytes;
                if (!overCount && !overBytes) break;
                var m = all[i];
                // Skipped markers still count toward the totals, so the result can leave the set
                // over budget. Example: maxEvents 3, markers A–E oldest first, B pinned: A is
                // removed (4 left), B skipped, C removed (3 left), stop; result is A and C.
                if (!m.Readable || m.Pinned) continue;
                if (keepId != null && string.Equals(m.MarkerId, keepId, StringComparison.Ordinal)) continue;
                removed.Add(m);
                liveEvents--;
                liveBytes -= Math.Max(0L, m.Bytes);
            }
            return removed.ToArray();
        }

        /// <summary>Keep <c>CueMarkerMaxEvents</c> and <c>CueMarkerMaxTotalMb</c> (0 = unlimited).
        /// Never deletes a pinned or unreadable marker and never the one at
        /// <paramref name="keepId"/>; when those survive, <see cref="OverBudget"/> says so.
        /// Returns markers removed. When <paramref name="removedMarkers"/> is given, each
        /// removed marker is also appended to it.</summary>
        public int Prune(string keepId = null, List<CueMarkerEvent> removedMarkers = null)
        {
            lock (_gate)
            {
                int removed = 0;
                // Any exception ends the pass early; markers already deleted still count, and
                // _overBudget keeps its previous value.
                try
                {
                    // Megabytes to bytes, e.g. 50 → 52,428,800; zero or negative settings become
                    // 0, meaning unlimited.
                    long maxBytes = _s.CueMarkerMaxTotalMb <= 0 ? 0 : _s.CueMarkerMaxTotalMb * 1024L * 1024L;
                    int maxEvents = _s.CueMarkerMaxEvents;
                    // Reads every marker file, so sizes and pinned flags are current for this
                    // pass.
                    var all = ListLocked();
                    int liveEvents = all.Length;
                    long liveBytes = all.Sum(m => Math.Max(0L, m.Bytes));
                    var deleteIds = PruneCandidates(all, maxEvents, maxBytes, keepId);
                    foreach (var m in deleteIds)
                    {
                        // Only successful deletes reduce the totals; a marker that could not be
                        // deleted stays counted and can leave the store over budget.
                        if (DeleteLocked(m.MarkerId))
                        {
                            removed++;
                            liveEvents--;
                            liveBytes -= Math.Max(0L, m.Bytes);
                            if (removedMarkers != null) removedMarkers.Add(m);
                            _log.Info("cue marker budget: removed " + m.MarkerId);
                        }
                    }
                    // && binds tighter than ||, so this is "over the count limit" or "over the
                    // byte limit".
                    bool limited = maxEvents > 0 && liveEvents > maxEvents || maxBytes > 0 && liveBytes > maxBytes;
                    // Warns only on the change from within budget to over budget.
                    if (limited && !_overBudget)
                        _log.Warn("cue marker budget: " + liveEvents.ToString(Inv)
                            + " markers are kept although the limit is exceeded, because the others are pinned or cannot be read."
                            + " Unpin or delete markers, or raise the limit.");
                    _overBudget = limited;
                }
                catch (Exception e) { _log.Warn("pruning cue markers failed: " + e.Message); }
                _pruned += removed;
                return removed;
            }
        }

        #endregion

        #region Export

        /// <summary>Copy the marker (plus its capture, when it has one) and a human-readable
        /// summary into cue-markers/exports, for attaching to an issue.
        /// Returns a short description of the copy or null when it failed.</summary>
        public string Export(string id)
        {
            lock (_gate)
            {
                var ev = LoadLocked(id);
                // A missing or damaged marker is not exported; LastError explains why.
                if (ev == null || !ev.Readable)
                { _lastError = "cue marker " + id + " cannot be read"; return null; }
                try
                {
                    // Each export goes into its own folder named after the marker id, so exporting
                    // again overwrites the earlier copy.
                    string folder = "cue-markers/exports/" + ev.MarkerId;
                    string capture = CapturePath(ev.MarkerId);
                    bool hasCapture = _store.Exists(capture);
                    var text = CueMarkerText.Export(ev, hasCapture);
                    _store.WriteAtomic(folder + "/" + ev.MarkerId + ".txt", stream =>
                    {
                        // UTF-8 without a byte-order mark.
                        var bytes = new UTF8Encoding(false).GetBytes(text);
                        stream.Write(bytes, 0, bytes.Length);
                    });
                    if (hasCapture)
                        _store.WriteAtomic(folder + "/" + ev.MarkerId + CaptureExtension, stream =>
                        {
                            // The capture is copied byte for byte, not rewritten.
                            using (var input = _store.OpenRead(capture)) input.CopyTo(stream);
                        });
                    return _store.Describe(folder);
                }
                catch (Exception e) { _lastError = "exporting cue marker " + id + " failed: " + e.Message; _log.Warn(_lastError); return null; }
            }
        }

        /// <summary>Plausibility pass over a marker's capture, comparing the declared
        /// bookkeeping with the records that are actually inside — a marker cut off by a
        /// crash fails here before it is attached to an issue.</summary>
        public static CueMarkerBundleCheck Validate(Stream capture)
        {
            // Frames and marker records are counted, and each cuemarker.* info record is collected
            // with the prefix removed; Ok stays false unless every check below passes.
            var check = new CueMarkerBundleCheck();
            CaptureRecord rec;
            // Any read error, including a file cut off mid-record, returns right away with Problem
            // set.
            try
            {
                using (var reader = new CaptureReader(capture))
                {
                    check.CaptureFormatVersion = reader.Header.FormatVersion;
                    while (reader.Next(out rec))
                    {
                        if (rec.Type == CaptureRecordType.Frame) check.Frames++;
                        else if (rec.Type == CaptureRecordType.Marker) check.Markers++;
                        else if (rec.Text != null && rec.Text.StartsWith("cuemarker.", StringComparison.Ordinal))
                            check.Values.Add(new KeyValuePair<string, string>(
                                rec.Text.Substring("cuemarker.".Length), rec.Value ?? ""));
                    }
                }
            }
            catch (Exception e) { check.Problem = "not a readable capture: " + e.Message; return check; }

            string schema = null, frames = null;
            // If a key appears more than once, the last value wins.
            foreach (var kv in check.Values)
            {
                if (kv.Key == "schema") schema = kv.Value;
                else if (kv.Key == "id") check.MarkerId = kv.Value;
                else if (kv.Key == "frames") frames = kv.Value;
            }
            int sv;
            if (schema == null || !int.TryParse(schema, NumberStyles.Integer, Inv, out sv))
            { check.Problem = "no cue-marker schema record"; return check; }
            check.SchemaVersion = sv;
            // Only schema 1 is accepted.
            if (sv < 1 || sv > 1)
            { check.Problem = "cue-marker schema " + sv.ToString(Inv) + " is not supported"; return check; }
            if (check.MarkerId.Length == 0) { check.Problem = "no marker id"; return check; }
            // sv is reused here for the declared frame count.
            if (frames == null || !int.TryParse(frames, NumberStyles.Integer, Inv, out sv))
            { check.Problem = "no frame count"; return check; }
            check.DeclaredFrames = sv;
            // Example: declared 120, found 80 → the capture was cut short.
            if (sv != check.Frames)
            { check.Problem = "the capture holds " + check.Frames.ToString(Inv) + " frames, the marker declares " + sv.ToString(Inv) + " (cut off?)"; return check; }
            // Records writes exactly one marker record per capture, so any other count means the
            // file was not produced that way.
            if (check.Markers != 1)
            { check.Problem = check.Markers.ToString(Inv) + " marker records, expected 1"; return check; }
            check.Ok = true;
            return check;
        }

        #endregion

        #region Inside

        // The capture written here: the ordinary session format. The cuemarker.* info block
        // comes FIRST and the marker record before the first frame after the press.
        private static IEnumerable<CaptureRecord> Records(CueMarkerEvent ev, TelemetryFrame[] frames, int count, double pressWallMs)
        {
            // The info block comes first, so a reader sees the marker's fields before any frame.
            foreach (var kv in Shareable(ev))
                yield return new CaptureRecord { Type = CaptureRecordType.Info, Utc = ev.CreatedUtc, Text = "cuemarker." + kv.Key, Value = kv.Value };
            bool marked = false;
            for (int i = 0; i < count; i++)
            {
                // The marker goes before the first frame stamped after the press. Example:
                // timestamps 100, 200, 300 with the press at 150 give frame 100, marker, frame
                // 200, frame 300.
                if (!marked && frames[i].TimestampMs > pressWallMs)
                {
                    marked = true;
                    yield return new CaptureRecord { Type = CaptureRecordType.Marker, Utc = ev.CreatedUtc, Text = "cue problem " + ev.MarkerId };
                }
                yield return new CaptureRecord { Type = CaptureRecordType.Frame, Frame = frames[i] };
            }
            // A press later than every frame puts the marker at the end, so each capture holds
            // exactly one marker record.
            if (!marked)     // a capture always has one marker
                yield return new CaptureRecord { Type = CaptureRecordType.Marker, Utc = ev.CreatedUtc, Text = "cue problem " + ev.MarkerId };
        }

        /// <summary>The marker's identifying fields (camelCase keys, invariant culture) —
        /// embedded in the capture. Local values are never here.</summary>
        public static List<KeyValuePair<string, string>> Shareable(CueMarkerEvent ev)
        {
            var list = new List<KeyValuePair<string, string>>();
            // Null values become "", and the values are not flattened here the way Write does it.
            Action<string, string> add = (k, v) => list.Add(new KeyValuePair<string, string>(k, v ?? ""));
            add("schema", ev.SchemaVersion.ToString(Inv));
            add("id", ev.MarkerId);
            // Converted to UTC first, so the literal Z in the format is correct.
            add("createdUtc", ev.CreatedUtc.ToUniversalTime().ToString(UtcFormat, Inv));
            add("track", ev.Track);
            add("trackName", ev.TrackName);
            add("car", ev.Car);
            add("carName", ev.CarName);
            add("lap", ev.LapNumber.ToString(Inv));
            add("corner", ev.CornerId.ToString(Inv));
            add("lapDistanceM", Num(ev.LapDistanceM));
            add("association", ev.Association.ToString());
            add("associationReason", ev.AssociationReason);
            add("cueLabel", ev.CueLabel);
            add("messageKey", ev.MessageKey);
            add("frames", ev.Frames.ToString(Inv));
            add("truncated", ev.Truncated ? "true" : "false");
            add("truncatedReason", ev.TruncatedReason);
            // Extra values whose key starts with "local." stay out of the capture; the marker file
            // keeps them all.
            foreach (var kv in ev.Values)
                if (!kv.Key.StartsWith("local.", StringComparison.Ordinal)) add(kv.Key, kv.Value);
            return list;
        }

        private bool Write(CueMarkerEvent ev)
        {
            try
            {
                // The keys match Shareable, plus the locally edited fields: capture state,
                // category, note, pin and journal links.
                var kv = new KeyValueFile();
                kv.Set("schema", ev.SchemaVersion);
                kv.Set("id", ev.MarkerId);
                kv.Set("createdUtc", ev.CreatedUtc.ToUniversalTime().ToString(UtcFormat, Inv));
                kv.Set("track", OneLine(ev.Track));
                kv.Set("trackName", OneLine(ev.TrackName));
                kv.Set("car", OneLine(ev.Car));
                kv.Set("carName", OneLine(ev.CarName));
                kv.Set("lap", ev.LapNumber);
                kv.Set("corner", ev.CornerId);
                kv.Set("lapDistanceM", Num(ev.LapDistanceM));
                kv.Set("association", ev.Association.ToString());
                kv.Set("associationReason", OneLine(ev.AssociationReason));
                kv.Set("cueLabel", OneLine(ev.CueLabel));
                kv.Set("messageKey", OneLine(ev.MessageKey));
                kv.Set("capture", ev.Capture.ToString());
                kv.Set("captureProblem", OneLine(ev.CaptureProblem));
                kv.Set("frames", ev.Frames);
                kv.Set("truncated", ev.Truncated);
                kv.Set("truncatedReason", OneLine(ev.TruncatedReason));
                kv.Set("category", ev.Category.ToString());
                kv.Set("note", OneLine(ev.Note));
                kv.Set("pinned", ev.Pinned);
                kv.Set("journalSessionId", OneLine(ev.JournalSessionId));
                kv.Set("journalAnnotationId", OneLine(ev.JournalAnnotationId));
                // Extra values get a "v." prefix that LoadLocked removes again.
                foreach (var pair in ev.Values) kv.Set("v." + pair.Key, OneLine(pair.Value));
                // Written last; LoadLocked treats a file without "end" as incomplete.
                kv.Set("end", "1");
                kv.Save(_store, MarkerPath(ev.MarkerId), "SyvoNor cue marker (issue 18). A driver's report, not proof of a defect.");
                return true;
            }
            catch (Exception e) { return Fail("cue marker " + ev.MarkerId + " could not be saved: " + e.Message); }
        }

        /// <summary>
        /// Records and logs the message and returns false, so callers can return it directly.
        /// </summary>
        private bool Fail(string message) { _lastError = message; _log.Warn(message); return false; }

        private CueMarkerEvent[] ListLocked()
        {
            var list = new List<CueMarkerEvent>();
            string[] files;
            // A listing failure gives an empty array rather than an exception.
            try { files = _store.List("cue-markers", "*" + MarkerExtension); }
            catch (Exception e) { _log.Warn("listing cue markers failed: " + e.Message); return new CueMarkerEvent[0]; }
            foreach (var f in files)
            {
                // Removes the folder and the extension to get the id; LoadLocked sanitises it
                // again.
                string name = f.Substring(f.LastIndexOf('/') + 1);
                string id = name.Substring(0, name.Length - MarkerExtension.Length);
                var ev = LoadLocked(id);
                // Null only when the file disappeared between listing and loading.
                if (ev != null) list.Add(ev);
            }
            return list.OrderByDescending(m => m.CreatedUtc).ThenByDescending(m => m.MarkerId, StringComparer.Ordinal).ToArray();
        }

        private CueMarkerEvent LoadLocked(string id)
        {
            id = SafeId(id);
            string path = MarkerPath(id);
            // Created before the try block so that every failure path can return it, with its id,
            // as unreadable.
            var ev = new CueMarkerEvent { MarkerId = id };
            try
            {
                if (!_store.Exists(path)) return null;
                // Bytes is the marker file plus its capture, with negative sizes counted as zero;
                // pruning uses this total.
                ev.Bytes = Math.Max(0L, _store.SizeOf(path)) + Math.Max(0L, _store.SizeOf(CapturePath(id)));
                KeyValueFile kv;
                using (var input = _store.OpenRead(path))
                using (var reader = new StreamReader(input, Encoding.UTF8)) kv = KeyValueFile.Parse(reader);

                int schema = kv.GetInt("schema", -1);
                // The id stored inside must match the file name, and the "end" key must be
                // present.
                if (schema < 1 || kv.GetString("id", "") != id || !kv.Contains("end")) return Unreadable(ev, "damaged or incomplete marker file");
                // Files with a higher schema are shown as unreadable instead of being guessed at.
                if (schema > 1) return Unreadable(ev, "written by a newer version (schema " + schema.ToString(Inv) + ")");
                ev.SchemaVersion = schema;
                DateTime created;
                // Only the exact format Write uses is accepted, and the result is read as UTC.
                if (!DateTime.TryParseExact(kv.GetString("createdUtc", ""), UtcFormat, Inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out created))
                    return Unreadable(ev, "damaged marker file (no time)");
                ev.CreatedUtc = created;

                // Missing keys fall back to these defaults, so older files still load.
                ev.Track = kv.GetString("track", "unknown");
                ev.TrackName = kv.GetString("trackName", "");
                ev.Car = kv.GetString("car", "car-unknown");
                ev.CarName = kv.GetString("carName", "");
                ev.LapNumber = kv.GetInt("lap", -1);
                ev.CornerId = kv.GetInt("corner", -1);
                ev.LapDistanceM = kv.GetDouble("lapDistanceM", double.NaN);
                ev.Association = ParseEnum(kv.GetString("association", ""), CueAssociationKind.Unknown);
                ev.AssociationReason = kv.GetString("associationReason", "");
                ev.CueLabel = kv.GetString("cueLabel", "");
                ev.MessageKey = kv.GetString("messageKey", "");
                ev.Capture = ParseEnum(kv.GetString("capture", ""), CueMarkerCapture.None);
                ev.CaptureProblem = kv.GetString("captureProblem", "");
                ev.Frames = kv.GetInt("frames", 0);
                ev.Truncated = kv.GetBool("truncated", false);
                ev.TruncatedReason = kv.GetString("truncatedReason", "");
                ev.Category = ParseEnum(kv.GetString("category", ""), CueMarkerCategory.Unsorted);
                ev.Note = kv.GetString("note", "");
                ev.Pinned = kv.GetBool("pinned", false);
                ev.JournalSessionId = kv.GetString("journalSessionId", "");
                ev.JournalAnnotationId = kv.GetString("journalAnnotationId", "");
                foreach (var key in kv.Keys)
                    if (key.StartsWith("v.", StringComparison.Ordinal))
                        ev.Values.Add(new KeyValuePair<string, string>(key.Substring(2), kv.GetString(key, "")));
                // The marker stays readable; only the problem text tells that the capture file is
                // missing.
                if (ev.Capture == CueMarkerCapture.Buffered && !_store.Exists(CapturePath(id)))
                    ev.CaptureProblem = "the capture file is missing";
                return ev;
            }
            catch (Exception e) { return Unreadable(ev, "could not be read: " + e.Message); }
        }

        /// <summary>
        /// Marks the marker unreadable with a reason and returns the same instance.
        /// </summary>
        private static CueMarkerEvent Unreadable(CueMarkerEvent ev, string problem)
        { ev.Readable = false; ev.Problem = problem; return ev; }

        // Caller holds _gate.
        private bool DeleteLocked(string id)
        {
            try
            {
                string cap = CapturePath(id);
                if (_store.Exists(cap) && !_store.Delete(cap)) return Fail("cue marker " + id + ": the capture could not be deleted");
                return _store.Delete(MarkerPath(id));
            }
            catch (Exception e) { return Fail("cue marker " + id + " could not be deleted: " + e.Message); }
        }

        private static T ParseEnum<T>(string text, T fallback) where T : struct
        {
            T value;
            // Case-sensitive. IsDefined rejects numeric text such as "42", which TryParse would
            // accept as an undefined value.
            if (!Enum.TryParse(text, false, out value) || !Enum.IsDefined(typeof(T), value)) return fallback;
            return value;
        }

        #endregion

        #region Text

        /// <summary>Invariant, non-locale decimal digits; empty for NaN/Infinity.</summary>
        internal static string Num(double v)
        { return double.IsNaN(v) || double.IsInfinity(v) ? "" : v.ToString("0.###", Inv); }

        /// <summary>A marker id from untrusted text (query parameter, file name) is never a
        /// path: A–Z a–z 0–9 and '-' only; anything else yields "marker".</summary>
        internal static string SafeId(string id)
        {
            // Keeps only ASCII letters, digits and '-', e.g. "../a b" → "ab"; if nothing remains,
            // the id becomes "marker".
            var b = new StringBuilder();
            foreach (char ch in id ?? "")
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-')
                    b.Append(ch);
            return b.Length == 0 ? "marker" : b.ToString();
        }

        /// <summary>One value per line, capped — a driver's note can never break the file
        /// format or bloat it.</summary>
        internal static string OneLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var b = new StringBuilder(text.Length);
            // Tabs and line breaks become spaces, so a value can never start a new key/value line.
            foreach (char ch in text) b.Append(ch == '\r' || ch == '\n' || ch == '\t' ? ' ' : ch);
            string s = b.ToString().Trim();
            // Cut to 400 characters after trimming.
            return s.Length <= 400 ? s : s.Substring(0, 400);
        }

        #endregion
    }
}
