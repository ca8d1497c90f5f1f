/*
 * Writes a zip archive into the caller's stream. It holds copies of selected data files under
 * "data/" and a text inventory covering build provenance, simple settings, group presence and the
 * outcome for each selected file. Each selected path is normalized, checked against the group and
 * extension allow-list, checked against a shared byte budget, and read fully into memory. Log
 * files then have credential-looking lines replaced before the bytes are hashed and stored. The
 * manifest is built up throughout and written last as inventory.txt, so it records every exclusion
 * decided in the loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SyvoNor.Core
{
    /// <summary>Private local diagnostic archive of explicitly selected files and settings.</summary>
    public static class DiagnosticExport
    {
        /// <summary>
        /// These top-level folders are reported in the manifest, and Allowed accepts them as a
        /// path's first segment.
        /// </summary>
        private static readonly string[] Groups = {
            "captures", "journal", "attempts", "segmentrefs", "cue-markers", "tracks",
            "logs", "setup-sheets", "imported", "challenge"
        };
        /// <summary>
        /// Total budget of 134,217,728 bytes across all data entries, counted after log redaction.
        /// </summary>
        private const long MaxBytes = 128L * 1024 * 1024;

        /// <summary>
        /// The archive is opened with leaveOpen set, so output stays open and remains the caller's
        /// to dispose. droppedFrames is only printed.
        /// </summary>
        public static void Write(Stream output, FileStore store, CoachSettings settings,
            BuildProvenance provenance, IEnumerable<string> selected, long droppedFrames,
            IEnumerable<string> assetInventory = null)
        {
            var manifest = new StringBuilder("SyvoNor private diagnostic export v1\n");
            manifest.AppendLine("Export UTC: " + DateTime.UtcNow.ToString("O"))
                .AppendLine("Data root: " + store.Describe(""))
                .AppendLine("Loaded plugin: " + provenance)
                .AppendLine("loaded assembly: " + provenance.LoadedAssemblyPath + " sha256=" + provenance.LoadedAssemblySha256)
                .AppendLine("dropped frames: " + droppedFrames.ToString(CultureInfo.InvariantCulture))
                .AppendLine("Imported dashboard: unknown; SimHub import identity requires owner verification.")
                .AppendLine("Effective coaching persona: engineer/en; inactive saved persona retained.")
                .AppendLine("Default exclusions: credentials, raw settings JSON, unrelated files, private voice WAVs. No upload performed.");
            // Lists only primitive, enum and string properties, in name order; DataPackUpdateUrl
            // is always skipped and properties of other types are not listed.
            foreach (PropertyInfo p in typeof(CoachSettings).GetProperties().OrderBy(p => p.Name))
                if (p.Name != "DataPackUpdateUrl" && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string)))
                    manifest.AppendLine(p.Name + "=" + Convert.ToString(p.GetValue(settings), CultureInfo.InvariantCulture));
            foreach (string g in Groups)
            {
                try
                {
                    // A group counts as "missing" only when it has neither files nor subfolders;
                    // reporting presence adds no files to the archive.
                    manifest.AppendLine(g + ": " + (store.List(g, "*").Length == 0 && store.ListFolders(g).Length == 0 ? "missing" : "present (only selected files included)"));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    manifest.AppendLine(g + ": unreadable");
                }
            }
            if (assetInventory != null)
                foreach (string line in assetInventory)
                    manifest.AppendLine(line);

            long included = 0;
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                // A null selection is treated as empty. Duplicates are removed before the cap of
                // 1024, and entries past the cap are dropped with no manifest line.
                foreach (string raw in (selected ?? new string[0]).Distinct().Take(1024))
                {
                    try
                    {
                        string rel = FileStore.Normalize(raw, false);
                        if (!Allowed(rel))
                        {
                            manifest.AppendLine("excluded: " + rel);
                            continue;
                        }
                        long length = store.SizeOf(rel);
                        // A negative size from the store is taken to mean the file does not exist.
                        if (length < 0)
                        {
                            manifest.AppendLine("missing selected: " + rel);
                            continue;
                        }
                        // Compares against the remaining space. With 100 MiB already included, a
                        // 30 MiB file is skipped, but a later 20 MiB file still fits.
                        if (length > MaxBytes - included)
                        {
                            manifest.AppendLine("budget excluded: " + rel);
                            continue;
                        }
                        using (Stream s = store.OpenRead(rel))
                        using (var buffer = new MemoryStream())
                        {
                            byte[] b = new byte[8192];
                            int n;
                            while ((n = s.Read(b, 0, b.Length)) > 0)
                            {
                                // Rechecked while reading in case the file is larger than SizeOf
                                // reported. The IOException is caught below, and because the entry
                                // is created only after a full read, no partial entry is written.
                                if (buffer.Length + n > MaxBytes - included)
                                    throw new IOException("File grew beyond export budget");
                                buffer.Write(b, 0, n);
                            }
                            // The log is decoded as UTF-8, split on '\n' and rejoined with '\n'.
                            // Any line matching one of the case-insensitive patterns, including a
                            // URL with user:password@, is replaced whole.
                            if (rel.StartsWith("logs/", StringComparison.Ordinal))
                            {
                                var txt = Encoding.UTF8.GetString(buffer.ToArray());
                                string redacted = string.Join("\n", txt.Split('\n').Select(line =>
                                    Regex.IsMatch(line, "password|secret|token|authorization|api.?key|credential|https?://[^ /:@]+:[^ /@]+@", RegexOptions.IgnoreCase)
                                        ? "[REDACTED credential-bearing line]" : line));
                                var b2 = Encoding.UTF8.GetBytes(redacted);
                                buffer.SetLength(0);
                                buffer.Write(b2, 0, b2.Length);
                                manifest.AppendLine("redacted log (hash identifies exported bytes, not original): " + rel);
                            }
                            // The budget grows by the bytes actually exported, which for a log is
                            // the redacted length.
                            included += buffer.Length;
                            buffer.Position = 0;
                            string hash;
                            // The hash covers the bytes as exported, so it matches the zip entry
                            // content rather than the file on disk.
                            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(buffer)).Replace("-", "").ToLowerInvariant();
                            // ComputeHash reads the buffer to its end, so the position is rewound
                            // before copying.
                            buffer.Position = 0;
                            using (Stream alias = zip.CreateEntry("data/" + rel).Open()) buffer.CopyTo(alias);
                            // A tab-separated line: relative path, exported byte count, hash.
                            manifest.AppendLine(rel + "\t" + buffer.Length + "\tsha256=" + hash);
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                        ex is ArgumentException)
                    {
                        // Any I/O, access or argument exception, including one from path
                        // normalization, is logged with the raw selection string and the exception
                        // type name.
                        manifest.AppendLine("unreadable/excluded: " + raw + " (" + ex.GetType().Name + ")");
                    }
                }
                // Written as UTF-8 without a byte-order mark.
                using (var writer = new StreamWriter(zip.CreateEntry("inventory.txt").Open(), new UTF8Encoding(false)))
                    writer.Write(manifest);
            }
        }

        /// <summary>
        /// Expects a normalized path with forward slashes. Files under "challenge/demonstrations/"
        /// may also be .gtbdemo, logs accept only .txt or .log, and other groups need a listed
        /// extension. For example, "captures/a.gtbcap" passes, while "logs/a.json" and
        /// "captures/a.wav" are excluded.
        /// </summary>
        private static bool Allowed(string path)
        {
            string first = path.Split('/')[0];
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (first == "challenge" && path.StartsWith("challenge/demonstrations/", StringComparison.Ordinal) &&
                extension == ".gtbdemo") return true;
            if (first == "logs") return extension == ".txt" || extension == ".log";
            return Groups.Contains(first) && new[] { ".gtbcap", ".gtbat", ".gtbref", ".gtbj", ".json", ".jsonl", ".bin", ".txt", ".csv" }.Contains(extension);
        }
    }
}
