/*
 * Keeps references imported from share files in an "imported" sub-store: one payload file per
 * reference, named from its id, plus a JSON catalogue with a backup copy. Every public catalogue
 * operation takes one lock, reads the catalogue fresh through Load and writes it through Save.
 * Save copies the last readable catalogue to the backup before it rewrites the index. Import
 * writes the new payload files first and then the catalogue once, deletes its own files again on
 * cancellation or a storage or format failure, and afterwards removes payload files the catalogue
 * does not list. When the index cannot be read, Load rebuilds the list from the backup and from
 * the payload files on disk. ReferenceImportValidator checks a decoded reference record rule by
 * rule and returns the first failure as readable text, or null when every rule passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>The folder of references imported from share files, with its catalogue.</summary>
    public sealed class ImportedReferenceCatalog
    {
        internal const string IndexPath = "catalog.json";
        internal const string BackupPath = "catalog.bak.json";
        /// <summary>
        /// Upper size for reading catalog.json or its backup, also reused as the parser's character
        /// limit in TryRead.
        /// </summary>
        private const int MaxIndexBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Sub-store named "imported" under the data root; every path in this class is relative to
        /// it.
        /// </summary>
        private readonly FileStore _store;
        /// <summary>
        /// Serialises load-modify-save sequences within this instance, so two callers cannot
        /// interleave a read and a write of the catalogue.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// Defaults to CoachLog.Null; recovery notices and failed deletes or reads are reported
        /// here rather than thrown.
        /// </summary>
        public CoachLog Log { get; set; } = CoachLog.Null;

        public ImportedReferenceCatalog(FileStore dataRoot)
        {
            if (dataRoot == null) throw new ArgumentNullException("dataRoot");
            // Only the "imported" sub-folder is kept, so catalogue and payload files never mix
            // with other data under the root.
            _store = dataRoot.Sub("imported");
        }

        internal FileStore Store { get { return _store; } }

        /// <summary>
        /// Example: id "imp-0123456789ab" gives "imp-0123456789ab.gtbref"; Recover and
        /// RemoveOrphans find payload files with the pattern "imp-*.gtbref", which depends on this
        /// naming.
        /// </summary>
        internal static string PayloadPath(string id) { return id + ".gtbref"; }

        public ImportedReference[] List()
        {
            // Newest import first; entries with the same import time are ordered by ordinal id, so
            // the order is stable between calls.
            lock (_gate)
                return Load().OrderByDescending(e => e.ImportedUtc).ThenBy(e => e.Id, StringComparer.Ordinal).ToArray();
        }

        public ImportedReference Find(string id)
        {
            // Null or empty ids return null without touching the disk.
            if (string.IsNullOrEmpty(id)) return null;
            lock (_gate) return Load().FirstOrDefault(e => e.Id == id);
        }

        /// <summary>Active imports for the same track and car, for other drivers: keep both or replace one.</summary>
        public ImportedReference[] FindOthersForPair(ShareReferenceInfo info)
        {
            // Only active entries count: replaced ones are skipped, as is the entry with the same
            // content id, since that is a duplicate rather than another driver's lap.
            if (info == null) return new ImportedReference[0];
            lock (_gate)
                return Load().Where(e => !e.IsReplaced
                    && e.Info.TrackKey == info.TrackKey && e.Info.CarKey == info.CarKey
                    && e.Info.ContentId != info.ContentId).OrderByDescending(e => e.ImportedUtc).ToArray();
        }

        /// <summary>The imported entry with this content id, if any: adding it again is a no-op.</summary>
        public ImportedReference FindDuplicate(ShareReferenceInfo info)
        {
            // Matches on content id whatever the state, so a replaced entry also counts as already
            // imported.
            if (info == null) return null;
            lock (_gate)
                return Load().FirstOrDefault(e => e.Info.ContentId == info.ContentId);
        }

        /// <summary>
        /// Adds the selected references. Replacements mark the displaced entry so it can be restored later.
        /// </summary>
        public ShareImportResult Import(SharePackage package, IList<ShareImportSelection> selections, DateTime nowUtc,
            System.Threading.CancellationToken cancel)
        {
            // A missing package or an empty selection returns an error result before anything is
            // loaded or written.
            if (package == null || selections == null || selections.Count == 0)
                return new ShareImportResult("Nothing was selected to import.", null);
            lock (_gate)
            {
                // Payload paths written by this call; Rollback deletes them on failure, and the
                // list is cleared once the catalogue is saved so committed files are never rolled
                // back.
                List<string> written = new List<string>();
                try
                {
                    List<ImportedReference> existing = Load();
                    List<ShareImportItemResult> results = new List<ShareImportItemResult>();
                    List<ImportedReference> added = new List<ImportedReference>();
                    Dictionary<string, string> replacements = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Guards against the same package entry being selected twice in one call.
                    HashSet<int> seen = new HashSet<int>();
                    foreach (ShareImportSelection sel in selections)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Any bad selection aborts the whole import; no file has been written at
                        // this point, so returning directly needs no rollback.
                        if (sel == null || sel.EntryIndex < 0 || sel.EntryIndex >= package.Entries.Count || !seen.Add(sel.EntryIndex))
                            return new ShareImportResult("The selection does not match the share file.", null);
                        SharePackageEntry entry = package.Entries[sel.EntryIndex];
                        // Content already in the catalogue, active or replaced, is reported as
                        // AlreadyImported and its replacement request is ignored.
                        ImportedReference same = existing.FirstOrDefault(e => e.Info.ContentId == entry.Info.ContentId);
                        if (same != null)
                        {
                            results.Add(new ShareImportItemResult(sel.EntryIndex, ShareImportOutcome.AlreadyImported, same));
                            continue;
                        }
                        // NewId checks both the stored entries and those added earlier in this
                        // loop, so two new entries in one call cannot share an id.
                        string id = NewId(existing, added);
                        if (sel.ReplaceId.Length > 0)
                        {
                            // Only an active entry can be displaced; an entry already marked
                            // replaced makes the whole import fail.
                            ImportedReference displaced = existing.FirstOrDefault(e => e.Id == sel.ReplaceId && !e.IsReplaced);
                            // The replacements map also rejects two selections that would displace
                            // the same entry.
                            if (displaced == null || replacements.ContainsKey(sel.ReplaceId))
                                return new ShareImportResult("The imported reference to replace no longer exists.", null);
                            if (displaced.Info.TrackKey != entry.Info.TrackKey || displaced.Info.CarKey != entry.Info.CarKey)
                                return new ShareImportResult("A reference can only replace an imported reference for the same track and car.", null);
                            // Maps displaced id to new id; step 2 uses it to rewrite the displaced
                            // entry as "replaced" with this id as its replacer.
                            replacements[sel.ReplaceId] = id;
                        }
                        // The package's own info object stays untouched; only the clone is stored.
                        ShareReferenceInfo info = entry.Info.Clone();
                        info.Entry = "";                 // local-only: cannot be exported onward
                        // New entries start active with an empty replacedBy, stamped with the
                        // given time converted to UTC.
                        ImportedReference reference = new ImportedReference(id, "active", nowUtc.ToUniversalTime(), "", info);
                        added.Add(reference);
                        results.Add(new ShareImportItemResult(sel.EntryIndex, ShareImportOutcome.Added, reference));
                    }
                    // Every selection was a duplicate: success with the per-item results and no
                    // writes.
                    if (added.Count == 0)
                        return new ShareImportResult(null, results);     // everything was already there
                    // Replaced entries count towards the limit too, since they stay in the
                    // catalogue until deleted.
                    if (existing.Count + added.Count > SharePackageLimits.MaxCatalogEntries)
                        return new ShareImportResult("The imported list is full (" + SharePackageLimits.MaxCatalogEntries.ToString(CultureInfo.InvariantCulture) + " references). Delete some imported references first.", null);
                    // 1. payloads first: an entry without its file could never be imported.
                    foreach (ShareImportItemResult r in results)
                    {
                        // Only Added results have a payload to write; AlreadyImported items reuse
                        // the stored file.
                        if (r.Outcome != ShareImportOutcome.Added) continue;
                        cancel.ThrowIfCancellationRequested();
                        byte[] payload = package.Entries[r.EntryIndex].Payload;
                        string path = PayloadPath(r.Reference.Id);
                        // Recorded before the write so that a failure during this write still gets
                        // a delete attempt in Rollback.
                        written.Add(path);
                        _store.WriteAtomic(path, s => s.Write(payload, 0, payload.Length));
                    }
                    // Last cancellation point; once the catalogue write starts the import can no
                    // longer be cancelled.
                    cancel.ThrowIfCancellationRequested();
                    // 2. one catalogue write: displacements and the new entries together.
                    List<ImportedReference> list = new List<ImportedReference>();
                    // Existing entries keep their order; only the displaced ones are rebuilt with
                    // state "replaced" and the id of the entry replacing them.
                    foreach (ImportedReference e in existing)
                    {
                        string by;
                        list.Add(replacements.TryGetValue(e.Id, out by)
                            ? new ImportedReference(e.Id, "replaced", e.ImportedUtc, by, e.Info)
                            : e);
                    }
                    list.AddRange(added);
                    // If Save throws, the catch below deletes the new payloads and the previous
                    // index stays in place.
                    Save(list);
                    written.Clear();
                    // Also clears leftover payload files from earlier interrupted runs; it catches
                    // its own storage errors, so a tidy failure cannot undo a committed import.
                    RemoveOrphans(list);
                    return new ShareImportResult(null, results);
                }
                catch (OperationCanceledException)
                {
                    // Payloads already written are deleted; the catalogue was not saved, so no
                    // entry refers to them.
                    Rollback(written);
                    return new ShareImportResult("Import cancelled. Nothing was changed.", null);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ShareFormatException)
                {
                    // Only storage, access and share-format errors are turned into a result here;
                    // any other exception type propagates without a rollback.
                    Rollback(written);
                    return new ShareImportResult("The import could not be saved (" + ex.Message + "). Nothing was changed.", null);
                }
            }
        }

        /// <summary>Removes an imported reference and its file. Reports whether it was removed.</summary>
        public bool Delete(string id)
        {
            // Null or empty ids return false without loading.
            if (string.IsNullOrEmpty(id)) return false;
            lock (_gate)
                try
                {
                    List<ImportedReference> list = Load();
                    if (!list.Any(e => e.Id == id)) return false;
                    List<ImportedReference> keep = list.Where(e => e.Id != id).ToList();
                    // The reverse order would leave an entry whose data file is gone; this way a
                    // failed file delete only leaves an orphan that RemoveOrphans removes after a
                    // later import. Entries this one had displaced stay marked as replaced.
                    Save(keep);                      // catalogue first, file second
                    // TryDelete only logs failures, so Delete reports true even if the payload
                    // file remains.
                    TryDelete(PayloadPath(id));
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log.Warn("could not delete imported reference " + id + ": " + ex.Message);
                    return false;
                }
        }

        /// <summary>Brings a displaced reference back (undo of a replacement).</summary>
        public bool Restore(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            lock (_gate)
                try
                {
                    List<ImportedReference> list = Load();
                    // Only replaced entries can be restored; an active or unknown id returns
                    // false.
                    if (!list.Any(e => e.Id == id && e.IsReplaced)) return false;
                    // The entry is set active and its replacedBy cleared; the entry that replaced
                    // it stays active, so afterwards both are listed as active.
                    Save(list.Select(e => e.Id == id ? new ImportedReference(e.Id, "active", e.ImportedUtc, "", e.Info) : e).ToList());
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log.Warn("could not restore imported reference " + id + ": " + ex.Message);
                    return false;
                }
        }

        /// <summary>The strict payload bytes of an imported entry, or null when its file is unreadable.</summary>
        public byte[] ReadPayload(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_gate)
                try
                {
                    // Only ids listed in the catalogue are read, so a stray file with a valid name
                    // is never returned.
                    if (!Load().Any(e => e.Id == id)) return null;
                    // The read is capped at the share payload limit; whatever the reader returns,
                    // null included, is passed to the caller.
                    return SharePackageReader.ReadStoreFile(_store, PayloadPath(id), SharePackageLimits.MaxPayloadBytes);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log.Warn("could not read imported reference " + id + ": " + ex.Message);
                    return null;
                }
        }

        /// <summary>The strict payload and the manifest entry's human fields, ready to write into a share file (verbatim export).</summary>
        public ShareExportItem ExportItem(string id)
        {
            // Returns null when the entry is gone or its payload cannot be read.
            ImportedReference reference = Find(id);
            byte[] payload = reference == null ? null : ReadPayload(id);
            if (payload == null) return null;
            // The human fields and conditions come from the stored manifest info, and the payload
            // bytes are exported as stored.
            ShareExportItem item = new ShareExportItem(payload)
            {
                Label = reference.Info.Label, SharedBy = reference.Info.SharedBy, Note = reference.Info.Note,
            };
            foreach (KeyValuePair<string, ShareCondition> c in reference.Info.Conditions)
                item.Conditions[c.Key] = c.Value;
            return item;
        }

        /// <summary>The full record of an imported reference.</summary>
        public ReferenceRecord LoadRecord(string id, out ImportedReference reference, out string error)
        {
            // Four checks in order, each with its own error text: entry exists, payload readable,
            // payload decodes, and payload still matches the catalogue.
            reference = Find(id);
            if (reference == null) { error = "this imported reference no longer exists"; return null; }
            byte[] payload = ReadPayload(id);
            if (payload == null) { error = "its data file is missing"; return null; }
            byte[] gzip;
            // DecodePayload also hands back the inner gzip bytes, which the content check below
            // needs.
            ReferenceRecord record = SharePackageReader.DecodePayload(payload, SharePackageLimits.MaxDecodedBytes,
                System.Threading.CancellationToken.None, out gzip, out error);
            if (record == null) return null;
            // The content id is the SHA-256 hex of the gzip bytes, the same value Recover
            // computes, so recomputing it detects a file changed on disk after import.
            if (SharePackageReader.Sha256Hex(gzip) != reference.Info.ContentId)
            {
                error = "its data file was changed after the import";
                return null;
            }
            // The decoded track and car keys must also agree with the catalogue, as replacements
            // and pair lookups rely on those keys.
            if (record.Track.Value != reference.Info.TrackKey || record.Car.Key != reference.Info.CarKey)
            {
                error = "its data file does not match the imported list";
                return null;
            }
            return record;
        }

        // -------- storage --------

        private static string NewId(List<ImportedReference> existing, List<ImportedReference> added)
        {
            string id;
            // The "N" format gives 32 lowercase hex digits; the first 12 after "imp-" make a
            // 16-character id that always passes IsValidId. A collision with a known id just draws
            // again.
            do { id = "imp-" + Guid.NewGuid().ToString("N").Substring(0, 12); }
            while (existing.Any(e => e.Id == id) || added.Any(e => e.Id == id));
            return id;
        }

        /// <summary>An import id: "imp-" plus twelve lowercase hex characters. Everything else is junk.</summary>
        internal static bool IsValidId(string id)
        {
            // Exactly 16 characters with the "imp-" prefix; every later character must be 0-9 or
            // a-f, so uppercase hex is rejected.
            if (id == null || id.Length != 16 || !id.StartsWith("imp-", StringComparison.Ordinal)) return false;
            for (int i = 4; i < id.Length; i++)
                if (!((id[i] >= '0' && id[i] <= '9') || (id[i] >= 'a' && id[i] <= 'f'))) return false;
            return true;
        }

        private List<ImportedReference> Load()
        {
            // A readable index is returned directly; every other case goes through recovery.
            bool hasIndex = _store.Exists(IndexPath);
            if (hasIndex)
            {
                List<ImportedReference> list = TryRead(IndexPath);
                if (list != null) return list;
                Log.Warn("imported catalogue " + _store.Describe(IndexPath) + " is unreadable; recovering from the backup and the data files");
            }
            bool hasBackup = _store.Exists(BackupPath);
            // Neither file exists, as on first use: an empty catalogue and nothing written.
            if (!hasIndex && !hasBackup) return new List<ImportedReference>();
            // A missing or unreadable backup becomes an empty list, so recovery then relies on the
            // data files alone.
            List<ImportedReference> recovered = hasBackup ? TryRead(BackupPath) : null;
            recovered = recovered ?? new List<ImportedReference>();
            // Backup entries whose payload file has gone are dropped, so the recovered catalogue
            // never lists a missing file.
            recovered = recovered.Where(e => _store.Exists(PayloadPath(e.Id))).ToList();
            Recover(recovered);
            // The recovered list is returned even when saving it fails, so callers still work from
            // the rebuilt view for this call.
            try { Save(recovered); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Log.Warn("could not save the recovered imported catalogue: " + ex.Message); }
            return recovered;
        }

        /// <summary>
        /// Returns null rather than throwing on any problem, and one bad entry rejects the whole
        /// file, which sends Load into recovery.
        /// </summary>
        private List<ImportedReference> TryRead(string path)
        {
            try
            {
                byte[] bytes = SharePackageReader.ReadStoreFile(_store, path, MaxIndexBytes);
                if (bytes == null) return null;
                // The decoder throws on invalid UTF-8; that exception derives from
                // ArgumentException and is caught below.
                string text = new UTF8Encoding(false, true).GetString(bytes);
                ShareJson.Limits limits = new ShareJson.Limits { MaxChars = MaxIndexBytes, MaxNodes = 20000, MaxDepth = 8 };
                Dictionary<string, object> root = ShareJson.AsObject(ShareJson.Parse(text, limits), "content");
                // Only schema version 1 is accepted; any other version is treated as unreadable.
                if (ShareJson.Int(root, "schemaVersion", 1, 1, true) != 1) return null;
                object raw;
                root.TryGetValue("entries", out raw);
                List<ImportedReference> list = new List<ImportedReference>();
                HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (object o in ShareJson.AsList(raw, "entries"))
                {
                    Dictionary<string, object> e = ShareJson.AsObject(o, "entry");
                    string id = ShareJson.Text(e, "id", 16, true);
                    string state = ShareJson.Text(e, "state", 16, true);
                    // A malformed id or an id seen earlier in the file rejects the whole file,
                    // since payload paths are built from ids.
                    if (!IsValidId(id) || !ids.Add(id)) return null;
                    // The only states written by this class are "active" and "replaced".
                    if (state != "active" && state != "replaced") return null;
                    string replacedBy = ShareJson.Text(e, "replacedBy", 16, false);
                    DateTime imported = ShareJson.Utc(e, "importedUtc", true).Value;
                    object infoRaw;
                    e.TryGetValue("info", out infoRaw);
                    list.Add(new ImportedReference(id, state, imported, replacedBy, ShareReferenceInfo.FromJson(ShareJson.AsObject(infoRaw, "info"), false)));
                    // A file with more entries than the catalogue limit is rejected as a whole.
                    if (list.Count > SharePackageLimits.MaxCatalogEntries) return null;
                }
                return list;
            }
            catch (Exception ex) when (ex is ShareFormatException || ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException)
            { return null; }
        }

        private void Recover(List<ImportedReference> list)
        {
            // Ids and content ids already listed from the backup, so a data file is never added
            // twice under either key.
            HashSet<string> ids = new HashSet<string>(list.Select(e => e.Id), StringComparer.Ordinal);
            HashSet<string> payloads = new HashSet<string>(list.Select(e => e.Info.ContentId), StringComparer.Ordinal);
            int recovered = 0;
            foreach (string file in _store.List("", "imp-*.gtbref"))
            {
                // Recovery stops adding once the list reaches the catalogue limit; later files
                // stay on disk unlisted.
                if (list.Count >= SharePackageLimits.MaxCatalogEntries) break;
                // The "imp-*.gtbref" pattern guarantees the extension, so stripping its length
                // leaves the id; IsValidId then filters odd names.
                string id = file.Substring(0, file.Length - ".gtbref".Length);
                if (!IsValidId(id) || ids.Contains(id)) continue;
                try
                {
                    byte[] payload = SharePackageReader.ReadStoreFile(_store, file, SharePackageLimits.MaxPayloadBytes);
                    if (payload == null) continue;
                    byte[] gzip;
                    string why;
                    ReferenceRecord record = SharePackageReader.DecodePayload(payload, SharePackageLimits.MaxDecodedBytes, System.Threading.CancellationToken.None, out gzip, out why);
                    if (record == null) continue;       // a damaged orphan is not trusted
                    // With no manifest available, the info is rebuilt from the decoded record
                    // itself.
                    ShareReferenceInfo info = ShareReferenceInfo.Describe(record);
                    // Same hashing as LoadRecord's check, so recovered entries pass it later.
                    info.ContentId = SharePackageReader.Sha256Hex(gzip);
                    info.PayloadSha256 = SharePackageReader.Sha256Hex(payload);
                    info.PayloadLength = payload.Length;
                    // A second file with the same content is skipped; it stays unlisted and is
                    // removed as an orphan after a later import.
                    if (!payloads.Add(info.ContentId)) continue;
                    ids.Add(id);
                    // Recovered entries get the current time, so List shows them as the newest
                    // imports.
                    list.Add(new ImportedReference(id, "active", DateTime.UtcNow, "", info));
                    recovered++;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                { Log.Warn("imported reference " + _store.Describe(file) + " could not be recovered: " + ex.Message); }
            }
            // The summary is logged on every recovery, including when no data file was added.
            Log.Warn("imported catalogue recovered: " + list.Count.ToString(CultureInfo.InvariantCulture)
                + " references (" + recovered.ToString(CultureInfo.InvariantCulture) + " from data files alone)");
        }

        private void Save(List<ImportedReference> entries)
        {
            List<object> rows = new List<object>();
            // Each row is an ordered key list, so every entry is written with its fields in the
            // same order.
            foreach (ImportedReference e in entries)
                rows.Add(new List<KeyValuePair<string, object>>
                {
                    new KeyValuePair<string, object>("id", e.Id), new KeyValuePair<string, object>("state", e.State),
                    new KeyValuePair<string, object>("importedUtc", ShareText.FormatUtc(e.ImportedUtc)),
                    new KeyValuePair<string, object>("replacedBy", e.ReplacedBy),
                    new KeyValuePair<string, object>("info", e.Info.ToJson(false)),
                });
            string json = ShareJson.Write(new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("schemaVersion", 1), new KeyValuePair<string, object>("entries", rows),
            });
            byte[] bytes = new UTF8Encoding(false).GetBytes(json);
            // The previous index is copied to the backup only when it still parses, so a damaged
            // index never overwrites a good backup.
            byte[] previous = _store.Exists(IndexPath) && TryRead(IndexPath) != null
                ? SharePackageReader.ReadStoreFile(_store, IndexPath, MaxIndexBytes) : null;
            if (previous != null)
                _store.WriteAtomic(BackupPath, s => s.Write(previous, 0, previous.Length));
            // The backup is written before the index, so a failure here leaves the backup holding
            // the last good catalogue.
            _store.WriteAtomic(IndexPath, s => s.Write(bytes, 0, bytes.Length));
        }

        private void Rollback(List<string> written)
        {
            // Each delete is attempted on its own; a failure is logged and the loop continues.
            foreach (string path in written) TryDelete(path);
        }

        private void RemoveOrphans(List<ImportedReference> entries)
        {
            try
            {
                // Any payload file not named after a catalogue id, active or replaced, is treated
                // as an orphan and deleted.
                HashSet<string> wanted = new HashSet<string>(entries.Select(e => PayloadPath(e.Id)), StringComparer.Ordinal);
                foreach (string file in _store.List("", "imp-*.gtbref"))
                    if (!wanted.Contains(file)) TryDelete(file);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { Log.Warn("could not tidy the imported folder: " + ex.Message); }
        }

        private void TryDelete(string path)
        {
            // Storage and access errors are logged and swallowed, so callers continue after a
            // failed delete.
            try { _store.Delete(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { Log.Warn("could not delete " + _store.Describe(path) + ": " + ex.Message); }
        }
    }

    /// <summary>Structural checks on a shared reference record. Never repairs.</summary>
    public static class ReferenceImportValidator
    {
        /// <summary>
        /// Largest replay offset accepted, in metres, in either direction.
        /// </summary>
        internal const double MaxOffsetM = 1000.0;
        private const double MaxDecelMs2 = 200.0;           // about 20 g
        /// <summary>
        /// Brake points may lie this many metres outside the bounding box of the lap geometry.
        /// </summary>
        private const double BoxMarginM = 500.0;

        /// <summary>The reason this is not a reference this build can read, or null.</summary>
        public static string Check(ReferenceRecord r)
        {
            // Rules run in a fixed order and the first failure is returned, so the order decides
            // which message a user sees.
            if (r == null) return "the reference data is damaged or not a SyvoNor reference";
            if (r.Track == null || r.Track.IsUnknown) return "it does not say which track it is for";
            if (r.Car == null || r.Car.Equals(CarIdentity.Unknown)) return "it does not say which car it is for";
            if (r.Track.Value.Length > SharePackageLimits.MaxKeyChars || r.Car.Key.Length > SharePackageLimits.MaxKeyChars) return "its track or car key is too long";
            // Car code -1 passes; anything below -1 fails.
            if (r.Car.CarCode < -1) return "its car code is not valid";
            if (!Enum.IsDefined(typeof(CarCategory), r.Car.Category)) return "its car category is not valid";
            // Each text is checked in turn and the first problem wins; null or empty texts pass.
            string badText = BadText(r.Track.DisplayName, SharePackageLimits.MaxNameChars, "track name") ?? BadText(r.Car.Name, SharePackageLimits.MaxNameChars, "car name")
                ?? BadText(r.Car.Maker, SharePackageLimits.MaxNameChars, "car maker") ?? BadText(r.Source, SharePackageLimits.MaxSourceChars, "source text") ?? BadText(r.PhysicsEra, SharePackageLimits.MaxEraChars, "physics version");
            if (badText != null) return badText;
            // Lap numbers and geometry.
            if (r.LapTimeMs > SharePackageLimits.MaxLapTimeMs || r.LapTimeMs < -1 || r.LapTimeMs == 0) return "its lap time is not valid";
            if (!Finite(r.LapLength) || r.LapLength < SharePackageLimits.MinLapLengthM || r.LapLength > SharePackageLimits.MaxLapLengthM) return "its lap length is not valid";
            if (!Finite(r.AppliedOffsetMetres) || Math.Abs(r.AppliedOffsetMetres) > MaxOffsetM) return "its replay offset is not valid";
            // Only a Captured reference may carry a non-zero offset.
            if (r.Kind != ReferenceKind.Captured && r.AppliedOffsetMetres != 0.0) return "it carries a replay offset but is not a replay capture";
            TracePoint[] pts = r.Points;
            // Fewer than ten geometry points counts as no geometry at all.
            if (pts.Length < 10) return "it has no lap geometry";
            if (pts.Length > SharePackageLimits.MaxPoints) return "its lap geometry has too many points";
            double minX = double.MaxValue, maxX = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            double lastS = -1.0;
            for (int i = 0; i < pts.Length; i++)
            {
                TracePoint p = pts[i];
                if (!Finite(p.X) || !Finite(p.Z) || !Finite(p.S)) return "its lap geometry contains values that are not numbers";
                if (Math.Abs(p.X) > SharePackageLimits.MaxCoordinateM || Math.Abs(p.Z) > SharePackageLimits.MaxCoordinateM) return "its lap geometry lies outside any track";
                // The first S must be at least 0 and each later S strictly larger: S values 0, 5,
                // 5 fail at the third point.
                if (i == 0 ? p.S < 0.0 : p.S <= lastS) return "its lap geometry does not run forwards";
                // A metre of tolerance over the lap length is allowed for the last points.
                if (p.S > r.LapLength + 1.0) return "its lap geometry is longer than its lap length";
                lastS = p.S;
                // Builds the bounding box of the geometry, which the brake point checks below rely
                // on.
                if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                if (p.Z < minZ) minZ = p.Z; if (p.Z > maxZ) maxZ = p.Z;
            }
            // Per-node speeds.
            float[] speeds = r.PointSpeedsMs;
            // Speeds are optional, but when present there must be exactly one per geometry point.
            if (speeds.Length != 0 && speeds.Length != pts.Length) return "its speeds do not match its geometry";
            for (int i = 0; i < speeds.Length; i++)
                if (!Finite(speeds[i]) || speeds[i] < 0f || speeds[i] > SharePackageLimits.MaxSpeedMs) return "it contains speeds that are not valid";
            // Brake points, against the same bounding box.
            BrakePoint[] bps = r.BrakePoints;
            if (bps.Length > SharePackageLimits.MaxBrakePoints) return "it has too many brake points";
            for (int i = 0; i < bps.Length; i++)
            {
                BrakePoint b = bps[i];
                if (!Finite(b.S) || !Finite(b.X) || !Finite(b.Z)) return "a brake point contains values that are not numbers";
                // Same one-metre tolerance at both ends of the lap.
                if (b.S < -1.0 || b.S > r.LapLength + 1.0) return "a brake point lies outside the lap";
                // Example: geometry X from -200 to 300 allows brake point X from -700 to 800.
                if (b.X < minX - BoxMarginM || b.X > maxX + BoxMarginM || b.Z < minZ - BoxMarginM || b.Z > maxZ + BoxMarginM)
                    return "a brake point lies far away from the lap";
                // NaN means unknown and passes; any known speed must lie in range.
                if (!(UnknownOrIn(b.SpeedMs, 0.0, SharePackageLimits.MaxSpeedMs) && UnknownOrIn(b.MinSpeedMs, 0.0, SharePackageLimits.MaxSpeedMs))) return "a brake point has a speed that is not valid";
                if (!UnknownOrIn(b.ZoneDecelMs2, -MaxDecelMs2, MaxDecelMs2)) return "a brake point has a deceleration that is not valid";
                if (!UnknownOrIn(b.PeakBrakePct, 0.0, 101.0)) return "a brake point has a brake pressure that is not valid";
                // The release position may fall up to one lap before or after, to allow for
                // wrapping.
                if (!UnknownOrIn(b.ReleaseS, -r.LapLength, 2.0 * r.LapLength)) return "a brake point has a release position that is not valid";
                // -1 and values from 0 to 10000 pass.
                if (b.CornerId < -1 || b.CornerId > 10000) return "a brake point has a corner number that is not valid";
            }
            return CheckTrace(r.Trace, r.LapLength);
        }

        private static string CheckTrace(LapTrace t, double lapLength)
        {
            // A record without a trace passes this part.
            if (t == null) return null;
            if (t.Count > SharePackageLimits.MaxTraceSamples) return "its lap trace has too many samples";
            if (!Finite(t.SampleHz) || t.SampleHz < 0.0 || t.SampleHz > 1000.0) return "its lap trace has a sample rate that is not valid";
            // The first eight gear ratios must be finite numbers.
            for (int g = 0; g < 8; g++)
                if (!Finite(t.GearRatios[g])) return "its lap trace has gear ratios that are not valid";
            // Every float column except gear and ABS must match the trace's sample count and hold
            // no infinity.
            for (int c = 0; c < LapTraceBuilder.ColumnCount; c++)
            {
                object o = LapTraceCodec.Column(t, c);
                float[] f = o as float[];
                // Columns that are not float arrays, plus gear and ABS, are skipped here.
                if (f == null || c == LapTraceBuilder.CGear || c == LapTraceBuilder.CAbs) continue;
                if (f.Length != t.Count) return "its lap trace columns have different lengths";
                for (int i = 0; i < f.Length; i++)
                    if (float.IsInfinity(f[i])) return "its lap trace contains values that are not numbers";
            }
            // Time must not go backwards and stays under 7200 seconds; distance may exceed the lap
            // length by up to 100 metres.
            return Core(t.TimeS, "time", -1.0, 7200.0, true)
                ?? Core(t.OwnS, "distance", -1.0, lapLength + 100.0, false)
                ?? Core(t.X, "position", -SharePackageLimits.MaxCoordinateM, SharePackageLimits.MaxCoordinateM, false)
                ?? Core(t.Z, "position", -SharePackageLimits.MaxCoordinateM, SharePackageLimits.MaxCoordinateM, false)
                ?? Core(t.SpeedMs, "speed", 0.0, SharePackageLimits.MaxSpeedMs, false);
        }

        private static string Core(float[] column, string what, double min, double max, bool monotonic)
        {
            // A missing column passes.
            if (column == null) return null;
            float last = float.NegativeInfinity;
            for (int i = 0; i < column.Length; i++)
            {
                float v = column[i];
                // NaN needs its own test because every comparison with NaN is false, so the range
                // checks alone would let it through.
                if (float.IsNaN(v) || v < min || v > max) return "its lap trace has a " + what + " that is not valid";
                // Equal neighbours pass; only a decrease fails, and the first value always passes
                // because last starts at negative infinity.
                if (monotonic && v < last) return "its lap trace " + what + " runs backwards";
                last = v;
            }
            return null;
        }

        /// <summary>Text from a shared file: bounded and free of disallowed characters; null when it is fine.</summary>
        private static string BadText(string s, int maxChars, string what)
        {
            // Absent text is allowed.
            if (string.IsNullOrEmpty(s)) return null;
            if (s.Length > maxChars) return "its " + what + " is too long";
            // Text passes only when ShareText.Clean leaves it identical to its trimmed form.
            if (!string.Equals(ShareText.Clean(s, maxChars), s.Trim(), StringComparison.Ordinal))
                return "its " + what + " contains characters that are not allowed";
            return null;
        }

        /// <summary>
        /// False for NaN and both infinities.
        /// </summary>
        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        /// <summary>NaN means unknown and is accepted.</summary>
        private static bool UnknownOrIn(double v, double min, double max) { return double.IsNaN(v) || (v >= min && v <= max); }

        internal static string Hex(byte[] hash)
        {
            // Two lowercase hex characters per byte: byte 0x0A becomes "0a".
            char[] chars = new char[hash.Length * 2];
            for (int i = 0; i < hash.Length; i++)
            {
                string h = hash[i].ToString("x2", CultureInfo.InvariantCulture);
                chars[2 * i] = h[0];
                chars[2 * i + 1] = h[1];
            }
            return new string(chars);
        }
    }
}
