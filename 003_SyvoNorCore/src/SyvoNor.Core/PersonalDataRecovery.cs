/*
 * Builds zip snapshots of a personal data folder plus one settings file, checks them, and restores
 * from them. Each snapshot also holds a binary manifest listing each stored file's relative name,
 * length and SHA-256 digest. BeforeUpgrade reuses the archive named in a pointer file when it
 * matches the build; otherwise it calls Snapshot and records the new archive. Snapshot gathers
 * files through Walk, writes to a temporary name, rehashes and re-walks the sources to detect
 * changes, then validates and renames. Restore validates through ValidateEntries, snapshots the
 * current state, extracts into a staging folder beside the data folder and then swaps the folders.
 * Creation and validation share the same 500 MiB and 100000-file limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>Immutable recovery snapshots; the current build owns any migration.</summary>
    public sealed class PersonalDataRecovery
    {
        /// <summary>
        /// 524288000 bytes is 500 × 1024 × 1024, the 500 MiB named in the error text. It caps the
        /// summed source sizes, the summed manifest lengths and, in BudgetStatus, the summed size
        /// of the zip files.
        /// </summary>
        private const long MaxBytes = 524288000;
        private readonly string _data;
        private readonly string _settings;
        private readonly string _backups;

        public PersonalDataRecovery(string data, string settings, string backups)
        {
            // The paths are made absolute here, so BeforeUpgrade can compare a checkpoint's folder
            // with _backups as plain strings.
            _data = Path.GetFullPath(data);
            _settings = Path.GetFullPath(settings);
            _backups = Path.GetFullPath(backups);
        }

        /// <summary>
        /// The pointer file holds two lines: the build and the archive path. A second call for the
        /// same build returns the same archive instead of taking a new snapshot.
        /// </summary>
        public string BeforeUpgrade(string build)
        {
            if (string.IsNullOrWhiteSpace(build))
                throw new ArgumentException("An exact build identity is required.");
            Directory.CreateDirectory(_backups);
            string pointer = Path.Combine(_backups, "active-build.complete");
            if (File.Exists(pointer))
            {
                string[] marker = File.ReadAllLines(pointer);
                if (marker.Length == 2 && marker[0] == build && File.Exists(marker[1]))
                {
                    string path = marker[1];
                    // A recorded archive outside _backups throws instead of falling through to a
                    // new snapshot.
                    if (Path.GetDirectoryName(Path.GetFullPath(path)) != _backups)
                        throw new InvalidDataException("Invalid backup checkpoint.");
                    // Validate throws on a damaged archive, so a broken checkpoint raises an error
                    // here and is not silently replaced.
                    Validate(path);
                    return path;
                }
            }
            // The pointer is written only after Snapshot returns, so it only ever names an archive
            // that has already been validated and renamed.
            string created = Snapshot(build);
            AtomicText(pointer, build + "\n" + created);
            return created;
        }

        public string Snapshot(string build)
        {
            Directory.CreateDirectory(_backups);
            // The name joins the UTC second with a GUID, so two snapshots taken in the same second
            // get different names and the CreateNew open below does not fail.
            string path = Path.Combine(_backups, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".zip");
            string temp = path + ".incomplete";
            var source = new List<Tuple<string, string>>();
            // Walk adds pairs of ("data/" + relative path, full path), using forward slashes.
            if (Directory.Exists(_data)) Walk(_data, string.Empty, source);
            if (File.Exists(_settings))
            {
                if ((File.GetAttributes(_settings) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Backup refuses linked settings.");
                // The settings file is stored under this fixed name, which Restore and
                // ValidateEntries treat as the one name allowed outside "data/".
                source.Add(Tuple.Create("settings/original.json", _settings));
            }
            // Both limits are checked before any bytes are written. For example, 100001 tiny files
            // are rejected even though their total size is small.
            if (source.Sum(e => new FileInfo(e.Item2).Length) > MaxBytes || source.Count > 100000)
                throw new IOException("Personal-data snapshot exceeds 500 MiB; export or inspect data before updating. Originals are preserved.");
            var entries = new List<Tuple<string, long, string>>();
            try
            {
                // The ZipArchive is opened with leaveOpen set to true, so output stays open for
                // the Flush(true) call below; the outer using block closes it.
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                {
                    foreach (var item in source)
                    {
                        long length;
                        string digest;
                        // The file is hashed, rewound and then copied from the same open handle.
                        // FileShare.Read keeps other writers out while that handle is open.
                        using (var input = new FileStream(item.Item2, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            length = input.Length;
                            using (var sha = SHA256.Create()) digest = Hex(sha.ComputeHash(input));
                            input.Position = 0;
                            using (var destination = zip.CreateEntry(item.Item1, CompressionLevel.Optimal).Open()) input.CopyTo(destination);
                        }
                        entries.Add(Tuple.Create(item.Item1, length, digest));
                    }
                    // This second pass rehashes every source after all files are archived. A
                    // mismatch means a file changed after its bytes were stored, so the temporary
                    // archive is discarded by the finally block.
                    for (int i = 0; i < source.Count; i++)
                    {
                        using (var input = File.OpenRead(source[i].Item2))
                        using (var sha = SHA256.Create())
                            if (Hex(sha.ComputeHash(input)) != entries[i].Item3)
                                throw new IOException("Personal data changed during backup; retry with SimHub stopped.");
                    }
                    // A copied manifest interleaving old/new files must never become
                    // a valid restore point whose declared package is self-inconsistent.
                    var after = new List<Tuple<string, string>>();
                    // The re-walk is compared as ordinal-sorted name lists, so a file added or
                    // removed during the backup throws even when no stored file changed.
                    if (Directory.Exists(_data)) Walk(_data, string.Empty, after);
                    if (File.Exists(_settings)) after.Add(Tuple.Create("settings/original.json", _settings));
                    if (!source.Select(e => e.Item1).OrderBy(n => n, StringComparer.Ordinal).SequenceEqual(after.Select(e => e.Item1).OrderBy(n => n, StringComparer.Ordinal)))
                        throw new IOException("Personal file inventory changed during backup; retry with SimHub stopped.");
                    // Layout: magic string, version 1, build, UTC ticks, a note, the entry count,
                    // then name, length and digest for each entry, all as BinaryWriter values with
                    // length-prefixed strings. ValidateEntries reads them back in the same order.
                    // The manifest is added last, so the archive holds count + 1 entries.
                    using (var writer = new BinaryWriter(zip.CreateEntry("manifest.bin").Open(), Encoding.UTF8))
                    {
                        writer.Write("GTB-BACKUP");
                        writer.Write(1);
                        writer.Write(build ?? "unknown");
                        writer.Write(DateTime.UtcNow.Ticks);
                        writer.Write("Excludes captures and logs; originals remain local");
                        writer.Write(entries.Count);
                        foreach (var entry in entries)
                        {
                            writer.Write(entry.Item1); writer.Write(entry.Item2); writer.Write(entry.Item3);
                        }
                    }
                    output.Flush(true);
                }
                // Validate reopens the finished temporary archive and rechecks every digest. If it
                // throws, the finally block deletes the temporary file, so only a checked archive
                // ever receives the final .zip name.
                Validate(temp);
                File.Move(temp, path);
                return path;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Only reports, and deletes nothing. The budget is met with at most 5 .zip files whose
        /// total size is at most MaxBytes; six small archives already exceed it.
        /// </summary>
        public string BudgetStatus
        {
            get
            {
                if (!Directory.Exists(_backups)) return "Backups retained; captures and logs excluded";
                var files = Directory.GetFiles(_backups, "*.zip");
                return files.Length <= 5 && files.Sum(p => new FileInfo(p).Length) <= MaxBytes
                    ? "Backups retained; captures and logs excluded"
                    : "Backup budget exceeded; export or remove selected backups manually. No originals or snapshots were deleted.";
            }
        }

        public void Restore(string archive, bool hostRunning)
        {
            if (hostRunning) throw new InvalidOperationException("Close SimHub before restoring personal data.");
            // The selected archive is fully checked before anything on disk is touched.
            var expected = ValidateEntries(archive);
            // Preserve the current working state without overwriting the selected archive.
            Snapshot("before-user-restore");
            // The staging and displaced folders are GUID-suffixed siblings of the data folder, so
            // the Directory.Move swaps below stay under the same parent.
            string staging = _data + ".restore-" + Guid.NewGuid().ToString("N");
            string displaced = _data + ".preserved-" + Guid.NewGuid().ToString("N");
            string stagedSettings = _settings + ".restore-" + Guid.NewGuid().ToString("N");
            bool movedData = false, restored = false;
            try
            {
                Directory.CreateDirectory(staging);
                // Snapshots never contain captures or logs, so the current copies are moved into
                // staging and survive the swap. CopyTree returns at once when a folder is missing.
                foreach (string excluded in new[] { "captures", "logs" })
                    CopyTree(Path.Combine(_data, excluded), Path.Combine(staging, excluded));
                using (var zip = ZipFile.OpenRead(archive))
                {
                    // The archive is reopened and its entry count and uncompressed total are
                    // checked again, in case the file was replaced after validation. 16777216
                    // bytes (16 MiB) is the manifest allowance.
                    if (zip.Entries.Count != expected.Count + 1 ||
                        zip.Entries.Sum(e => e.Length) > MaxBytes + 16777216)
                        throw new InvalidDataException("Snapshot changed during recovery.");
                    foreach (var item in expected)
                    {
                        // Substring(5) strips "data/"; for example "data/laps/a.bin" becomes
                        // laps\a.bin under staging on Windows.
                        string destination = item.Key == "settings/original.json"
                            ? stagedSettings
                            : Path.Combine(staging, item.Key.Substring(5).Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        using (var source = zip.GetEntry(item.Key).Open())
                        using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        { source.CopyTo(output); output.Flush(true); }
                        // Each extracted file is rehashed against the digest from the validated
                        // manifest, so bytes changed since validation throw.
                        using (var input = File.OpenRead(destination))
                        using (var sha = SHA256.Create())
                            if (Hex(sha.ComputeHash(input)) != item.Value)
                                throw new InvalidDataException("Snapshot changed during recovery.");
                    }
                }
                // The pointer's first line becomes "restore-pending" before the swap, so the next
                // BeforeUpgrade for any ordinary build finds no match and takes a fresh snapshot.
                AtomicText(Path.Combine(_backups, "active-build.complete"), "restore-pending\n" + archive);
                // The current data folder is moved aside, not deleted. This method leaves the
                // displaced folder in place after a successful restore.
                if (Directory.Exists(_data)) { Directory.Move(_data, displaced); movedData = true; }
                Directory.Move(staging, _data); restored = true;
                if (File.Exists(stagedSettings))
                {
                    // File.Replace keeps the previous settings as a GUID-suffixed
                    // ".before-restore-" file next to the settings path.
                    if (File.Exists(_settings)) File.Replace(stagedSettings, _settings, _settings + ".before-restore-" + Guid.NewGuid().ToString("N"));
                    else File.Move(stagedSettings, _settings);
                }
            }
            catch
            {
                // Moves are undone in reverse order. The restored tree returns to the staging
                // path, where the finally block deletes it, and then the original data folder
                // returns to its place.
                if (restored) Directory.Move(_data, staging);
                if (movedData) Directory.Move(displaced, _data);
                throw;
            }
            finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); if (File.Exists(stagedSettings)) File.Delete(stagedSettings); }
        }

        /// <summary>
        /// Returns the manifest names of a fully checked archive; any problem throws
        /// InvalidDataException.
        /// </summary>
        public static string[] Validate(string archive) { return ValidateEntries(archive).Keys.ToArray(); }

        private static Dictionary<string, string> ValidateEntries(string archive)
        {
            using (var zip = ZipFile.OpenRead(archive))
            {
                // Validate the complete snapshot, not only selected sentinels.
                if (zip.Entries.Count > 100001 || zip.Entries.GroupBy(e => e.FullName, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() != 1))
                    throw new InvalidDataException("Duplicate or excessive snapshot entries.");
                var manifest = zip.GetEntry("manifest.bin");
                if (manifest == null || manifest.Length > 16777216) throw new InvalidDataException("Missing or excessive snapshot manifest.");
                var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                using (var reader = new BinaryReader(manifest.Open(), Encoding.UTF8))
                {
                    if (reader.ReadString() != "GTB-BACKUP" || reader.ReadInt32() != 1)
                        throw new InvalidDataException("Unsupported snapshot version.");
                    // The build, the timestamp and the note are read only to advance the reader;
                    // they are not checked.
                    reader.ReadString(); reader.ReadInt64(); reader.ReadString();
                    int count = reader.ReadInt32();
                    // With count + 1 equal to the entry count, every declared entry present and no
                    // duplicates, the archive can hold nothing beyond the manifest and the
                    // declared files.
                    if (count < 0 || count > 100000 || count + 1 != zip.Entries.Count) throw new InvalidDataException("Incomplete snapshot.");
                    for (int i = 0; i < count; i++)
                    {
                        string name = reader.ReadString(); long length = reader.ReadInt64(); string digest = reader.ReadString();
                        // A name must be the settings name or start with "data/" and contain no
                        // backslash; the "data/" prefix is what lets Restore cut it off with
                        // Substring(5).
                        if (name != "settings/original.json" && (!name.StartsWith("data/", StringComparison.Ordinal) || name.IndexOf('\\') >= 0))
                            throw new InvalidDataException("Invalid snapshot path.");
                        ValidatePath(name);
                        // total is increased inside the condition, so the running sum is checked
                        // at each entry. For example, two 300 MiB entries reach 600 MiB at the
                        // second one and throw.
                        if (entries.ContainsKey(name) || length < 0 || (total += length) > MaxBytes) throw new InvalidDataException("Invalid snapshot size or path.");
                        var entry = zip.GetEntry(name);
                        // ZipArchiveEntry.Length is the uncompressed size, so it must equal the
                        // length recorded at backup time.
                        if (entry == null || entry.Length != length) throw new InvalidDataException("Missing or changed snapshot entry.");
                        using (var stream = entry.Open()) using (var sha = SHA256.Create())
                            if (Hex(sha.ComputeHash(stream)) != digest) throw new InvalidDataException("Snapshot digest mismatch.");
                        entries.Add(name, digest);
                    }
                    // Any byte left after the last entry rejects the manifest, so the count cannot
                    // hide appended records.
                    if (reader.BaseStream.ReadByte() != -1) throw new InvalidDataException("Unexpected manifest content.");
                }
                return entries;
            }
        }

        /// <summary>
        /// Recurses with a "/"-joined relative prefix. Captures and logs are skipped only directly
        /// under the root, where relative is empty; deeper folders with those names are included. A
        /// linked file or folder throws instead of being followed.
        /// </summary>
        private static void Walk(string root, string relative, List<Tuple<string, string>> entries)
        {
            foreach (string file in Directory.GetFiles(root))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Backup refuses linked personal files.");
                entries.Add(Tuple.Create("data/" + relative + Path.GetFileName(file), file));
            }
            foreach (string dir in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(dir);
                if (relative.Length == 0 && (name.Equals("captures", StringComparison.OrdinalIgnoreCase) || name.Equals("logs", StringComparison.OrdinalIgnoreCase))) continue;
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Backup refuses linked personal folders.");
                Walk(dir, relative + name + "/", entries);
            }
        }

        private static void ValidatePath(string name)
        {
            // The name must equal FileStore.Normalize(name, false); an ArgumentException from it
            // becomes InvalidDataException, so callers see one exception type.
            try { if (FileStore.Normalize(name, false) != name) throw new InvalidDataException("Non-canonical snapshot path."); }
            catch (ArgumentException exception) { throw new InvalidDataException("Invalid snapshot path.", exception); }
            foreach (string segment in name.Split('/'))
            {
                // The base name is the part of a segment before its first dot, upper-cased. For
                // example, "com1.txt" gives "COM1", which is rejected, while "COM10" has five
                // characters and passes.
                string basename = segment.Split('.')[0].ToUpperInvariant();
                if (segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal) ||
                    segment.Any(c => c < 32 || "<>\"|?*".IndexOf(c) >= 0) || basename == "CON" || basename == "PRN" || basename == "AUX" || basename == "NUL" ||
                    (basename.Length == 4 && (basename.StartsWith("COM", StringComparison.Ordinal) || basename.StartsWith("LPT", StringComparison.Ordinal)) && basename[3] >= '1' && basename[3] <= '9'))
                    throw new InvalidDataException("Snapshot path is not safe on Windows.");
            }
            // This repeats Walk's exclusion on the read side, so an archive carrying captures or
            // logs cannot be restored.
            if (name.Equals("data/captures", StringComparison.OrdinalIgnoreCase) || name.StartsWith("data/captures/", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("data/logs", StringComparison.OrdinalIgnoreCase) || name.StartsWith("data/logs/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Raw captures and logs are excluded from recovery snapshots.");
        }

        /// <summary>
        /// Copies recursively. File.Copy is called without overwrite and throws if a target exists,
        /// and linked folders or files throw instead of being followed.
        /// </summary>
        private static void CopyTree(string source, string target)
        {
            if (!Directory.Exists(source)) return;
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Restore refuses linked excluded folders.");
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Restore refuses linked excluded files.");
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            foreach (string child in Directory.GetDirectories(source)) CopyTree(child, Path.Combine(target, Path.GetFileName(child)));
        }

        private static string Digest(byte[] bytes) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }

        /// <summary>
        /// Produces lowercase hex with no dashes, 64 characters for a SHA-256 digest, matching the
        /// manifest format.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Writes the whole text to a GUID-named temporary file first, then replaces or moves it
        /// into place, so a reader sees either the old content or the new content. The null backup
        /// argument means no backup of the old file is kept.
        /// </summary>
        private static void AtomicText(string path, string text)
        {
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, text);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
