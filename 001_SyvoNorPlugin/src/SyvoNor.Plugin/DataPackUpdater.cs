/*
 * Fetches a key-value manifest over https and validates it before any download. The checks are
 * format, zip URL under the fixed release prefix, SHA-256 shape, a pack version newer than the
 * loaded one, and the minimum plugin version. The zip is then streamed to a unique temp file under
 * a 64 MB cap and its hash is compared. Its flat entries are extracted into a datapack.new staging
 * folder under per-entry and total caps. The staged folder must load through DataPackLoader with
 * the same pack version, and its rule CSVs must have the expected header, before it replaces
 * datapack. The finally block tries to delete the temp zip and the staging folder on every return
 * path, including early rejections.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyvoNor.Core;
using SimHub.Logging;

namespace SyvoNor.Plugin
{
    // Downloads a versioned data pack, verifies it (https only, the fixed
    // SyvoNor release prefix, SHA-256, and the whole pack loading through the
    // real DataPackLoader) and swaps it in. Every failure is a log line and a
    // status string; nothing throws into SimHub. Runs off the UI thread only.
    public sealed class DataPackUpdater
    {
        /// <summary>
        /// Checked twice in ValidateManifest: against the raw zipUrl string and against the parsed,
        /// normalised AbsoluteUri.
        /// </summary>
        internal const string ReleasePrefix = "https://github.com/coach-releases/SyvoNor/releases/download/";
        /// <summary>
        /// Applied both to the declared Content-Length and to the bytes actually streamed by
        /// CopyLimitedAsync.
        /// </summary>
        internal const long MaxZipBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Budget for the sum of the entry lengths declared in the zip headers; CopyAtMost then
        /// holds each entry to its declared length.
        /// </summary>
        internal const long MaxUnpackedBytes = 256L * 1024 * 1024;
        /// <summary>
        /// Becomes the HttpClient buffer limit, which bounds the buffered manifest read; the zip
        /// request streams with ResponseHeadersRead and is capped separately.
        /// </summary>
        internal const long MaxManifestBytes = 1L * 1024 * 1024;

        private readonly string _dataRoot;
        private readonly CoachLog _log;
        /// <summary>
        /// Computed once here; used for the User-Agent header and the minPluginVersion check.
        /// </summary>
        private readonly Version _pluginVersion;

        public DataPackUpdater(string dataRoot, CoachLog log)
        {
            if (dataRoot == null) { throw new ArgumentNullException("dataRoot"); }
            _dataRoot = dataRoot;
            // A null log is replaced by CoachLog.Null, so later Warn and Info calls need no null
            // checks.
            _log = log ?? CoachLog.Null;
            _pluginVersion = PluginVersion();
        }

        // Informational version wins over the assembly version: AssemblyVersion ends
        // ".0" while plugin.version releases as x.y.z.
        internal static Version PluginVersion()
        {
            Assembly asm = typeof(DataPackUpdater).Assembly;
            AssemblyInformationalVersionAttribute info =
                asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            Version parsed;
            // Build metadata after '+' and a prerelease tag after '-' are cut off first, e.g.
            // "1.4.2-beta.1+abc" becomes "1.4.2". If that does not parse, the assembly version is
            // used, and failing that 0.0.0.
            if (info != null && Version.TryParse(info.InformationalVersion.Split('+')[0].Split('-')[0], out parsed))
            {
                return parsed;
            }
            return asm.GetName().Version ?? new Version(0, 0, 0);
        }

        // Returns a one-line status the UI forwards to the panel and the log.
        public async Task<string> CheckAndInstallAsync(string manifestUrl, string loadedPackVersion, CancellationToken cancel)
        {
            if (string.IsNullOrWhiteSpace(manifestUrl) || !manifestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return "Update check needs an https manifest address (setting DataPackUpdateUrl).";
            }
            // ORs TLS 1.2 into the process-wide protocol set without removing protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // A fresh GUID per call keeps temp zip names from colliding with earlier leftovers.
            string tempZip = Path.Combine(Path.GetTempPath(), "syvonor-datapack-" + Guid.NewGuid().ToString("N") + ".zip");
            // Staging folder next to the live pack, so the final swap is a directory move within
            // one root.
            string newDir = Path.Combine(_dataRoot, "datapack.new");
            try
            {
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    // A manifest larger than this fails during the read and ends in the general
                    // catch as "Update failed".
                    http.MaxResponseContentBufferSize = MaxManifestBytes;
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("SyvoNor/" + ThreePart(_pluginVersion));
                    string manifestText;
                    using (HttpResponseMessage resp = await http.GetAsync(manifestUrl, cancel).ConfigureAwait(false))
                    {
                        // A 404 is reported as nothing published yet rather than as a failure; any
                        // other non-success status throws at EnsureSuccessStatusCode.
                        if (resp.StatusCode == HttpStatusCode.NotFound)
                        {
                            return "No data pack is published yet.";
                        }
                        resp.EnsureSuccessStatusCode();
                        manifestText = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                    KeyValueFile manifest = KeyValueFile.Parse(new StringReader(manifestText));
                    string reject;
                    // All manifest checks run before the zip is requested, so a rejected manifest
                    // costs no download.
                    if (!ValidateManifest(manifest, loadedPackVersion, _pluginVersion, out reject))
                    {
                        return reject;
                    }
                    string packVersion = manifest.GetString("packVersion", "");
                    string zipUrl = manifest.GetString("zipUrl", "");
                    // Lowercased because Sha256Of produces lowercase hex and the comparison below
                    // is ordinal.
                    string sha = manifest.GetString("sha256", "").ToLowerInvariant();

                    // Headers-only completion lets the body be streamed to disk under the cap
                    // instead of buffered in memory.
                    using (HttpResponseMessage resp = await http.GetAsync(zipUrl, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                    {
                        resp.EnsureSuccessStatusCode();
                        // With no Content-Length header the nullable comparison is false, so only
                        // the streamed cap in CopyLimitedAsync applies.
                        if (resp.Content.Headers.ContentLength > MaxZipBytes)
                        {
                            return "Rejected: the data pack is larger than 64 MB.";
                        }
                        using (Stream input = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream output = File.Create(tempZip))
                        {
                            await CopyLimitedAsync(input, output, MaxZipBytes, cancel).ConfigureAwait(false);
                        }
                    }
                    // Runs after the using block has closed the temp file, so the hash covers
                    // every written byte.
                    if (!string.Equals(Sha256Of(tempZip), sha, StringComparison.Ordinal))
                    {
                        return "Rejected: the download does not match its SHA-256.";
                    }
                    // A staging folder left from an earlier run is cleared so no stray files join
                    // the new pack.
                    if (Directory.Exists(newDir)) { Directory.Delete(newDir, true); }
                    Directory.CreateDirectory(newDir);
                    using (ZipArchive zip = ZipFile.OpenRead(tempZip))
                    {
                        long total = 0;
                        // A rejection returns partway through, leaving a partly filled staging
                        // folder that the finally block removes.
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            if (!IsAllowedEntry(entry.FullName))
                            {
                                return "Rejected: unexpected file '" + entry.FullName + "' in the data pack.";
                            }
                            // Uses the length declared in the entry header; a header that
                            // understates the real size is caught by CopyAtMost below.
                            total += entry.Length;
                            if (total > MaxUnpackedBytes)
                            {
                                return "Rejected: the data pack unpacks to more than 256 MB.";
                            }
                            using (Stream input = entry.Open())
                            using (FileStream output = File.Create(Path.Combine(newDir, entry.FullName)))
                            {
                                // Limit is the declared entry length, so an entry that inflates
                                // beyond its header is rejected after at most that many bytes.
                                if (!CopyAtMost(input, output, entry.Length))
                                {
                                    return "Rejected: '" + entry.FullName + "' unpacks to more than its zip header declares.";
                                }
                            }
                        }
                    }
                    string loadReport;
                    DataPack loaded = DataPackLoader.Load(new DirectoryFileStore(newDir), null, out loadReport);
                    // A pack that does not load fully is detected by its version not coming back
                    // equal to the manifest's packVersion; the full report goes to the log and
                    // only its first problem line goes to the status.
                    if (!string.Equals(loaded.PackVersion, packVersion, StringComparison.Ordinal))
                    {
                        _log.Warn("downloaded data pack rejected\n" + loadReport);
                        return "Rejected: the downloaded data pack does not load (" + FirstProblemLine(loadReport) + ").";
                    }
                    // Every setup_rules*.csv file in the pack must carry exactly the RuleColumns
                    // header.
                    foreach (string file in Directory.GetFiles(newDir, "setup_rules*.csv"))
                    {
                        if (!HasRuleHeader(file))
                        {
                            return "Rejected: " + Path.GetFileName(file) + " has an unexpected header.";
                        }
                    }

                    // Swap: rename away the old pack, move the new one in, roll back on
                    // failure. The running module keeps its loaded data until restart.
                    string current = Path.Combine(_dataRoot, "datapack");
                    // Backup location for the live pack during the swap; any leftover from before
                    // is deleted first.
                    string old = Path.Combine(_dataRoot, "datapack.old");
                    if (Directory.Exists(old)) { Directory.Delete(old, true); }
                    // Order matters: the live pack is renamed away before the new one moves in. If
                    // that move fails and no live pack exists, the backup is moved back and the
                    // exception is rethrown to the general catch.
                    if (Directory.Exists(current)) { Directory.Move(current, old); }
                    try
                    {
                        Directory.Move(newDir, current);
                    }
                    catch (Exception)
                    {
                        if (!Directory.Exists(current) && Directory.Exists(old)) { Directory.Move(old, current); }
                        throw;
                    }
                    try
                    {
                        // A backup that cannot be deleted is tolerated; the new pack is already in
                        // place.
                        if (Directory.Exists(old)) { Directory.Delete(old, true); }
                    }
                    catch (IOException) { /* old files still in use; the next update removes them */ }
                    catch (UnauthorizedAccessException) { }
                    _log.Info("data pack " + packVersion + " installed in " + current);
                    return "Data pack " + packVersion + " installed; restart SimHub to use it.";
                }
            }
            catch (OperationCanceledException)
            {
                // HttpClient's 15 s timeout surfaces as a cancellation exception too, which is why
                // both cases share this message.
                return "Update check cancelled or timed out.";
            }
            catch (Exception ex)
            {
                // Covers network errors, the 64 MB InvalidDataException from CopyLimitedAsync, zip
                // read errors and swap failures; the message goes into both log and status.
                _log.Warn("data pack update failed: " + ex.Message);
                return "Update failed: " + ex.Message;
            }
            finally
            {
                // Runs on every exit, including the early rejection returns inside the try.
                TryDelete(tempZip);
                try { if (Directory.Exists(newDir)) { Directory.Delete(newDir, true); } }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        // Accept or reject a manifest. URL validation is exact-prefix, never
        // substring, and the version numbers are parsed integers (not SemVer).
        internal static bool ValidateManifest(KeyValueFile manifest, string loadedPackVersion, Version pluginVersion, out string reason)
        {
            // Left empty on success; each rejection sets a status text the UI shows as is.
            reason = "";
            // A missing or non-numeric format key reads as -1 and is rejected; only format 1 is
            // accepted.
            if (manifest.GetInt("format", -1) != 1)
            {
                reason = "Rejected: unknown manifest format.";
                return false;
            }
            string zipUrl = manifest.GetString("zipUrl", "");
            Uri uri;
            // The raw check is ordinal and case-sensitive. Every path segment after the prefix
            // must be plain, so "v1/../x", a query "?" or a "%" escape all fail. The parsed URI
            // must still begin with the prefix after normalisation.
            if (!zipUrl.StartsWith(ReleasePrefix, StringComparison.Ordinal)
                || !IsPlainReleasePath(zipUrl.Substring(ReleasePrefix.Length))
                || !Uri.TryCreate(zipUrl, UriKind.Absolute, out uri)
                || !uri.AbsoluteUri.StartsWith(ReleasePrefix, StringComparison.Ordinal))
            {
                reason = "Rejected: the zip is not on the SyvoNor releases page.";
                return false;
            }
            // Hex of either case passes here; the value is lowercased before the comparison with
            // the computed hash.
            if (!IsSha256Hex(manifest.GetString("sha256", "")))
            {
                reason = "Rejected: the manifest has no valid SHA-256.";
                return false;
            }
            string packVersion = manifest.GetString("packVersion", "");
            int[] packParts = ParsePackVersion(packVersion);
            if (packParts == null)
            {
                reason = "Rejected: bad packVersion '" + packVersion + "'.";
                return false;
            }
            // An empty or unparseable loaded version gives null, so any valid pack is then treated
            // as newer. Parts compare as integers: pack 1.2.0 against loaded 1.10.0 compares 2
            // with 10 and reports up to date.
            int[] loaded = ParsePackVersion(loadedPackVersion);
            if (loaded != null && Compare(packParts, loaded) <= 0)
            {
                reason = "Your data pack " + loadedPackVersion + " is up to date.";
                return false;
            }
            Version minPlugin;
            // A manifest without minPluginVersion defaults to "0.0.0", which every plugin version
            // meets.
            if (!Version.TryParse(manifest.GetString("minPluginVersion", "0.0.0"), out minPlugin))
            {
                reason = "Rejected: bad minPluginVersion.";
                return false;
            }
            if (pluginVersion < minPlugin)
            {
                reason = "Data pack " + packVersion + " needs SyvoNor " + ThreePart(minPlugin) + " or newer.";
                return false;
            }
            return true;
        }

        // major.minor.patch, each an unsigned run of digits.
        internal static int[] ParsePackVersion(string v)
        {
            // Empty or null returns null, which callers treat as "no usable version".
            if (string.IsNullOrEmpty(v)) { return null; }
            string[] parts = v.Split('.');
            if (parts.Length != 3) { return null; }
            int[] result = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // NumberStyles.None refuses signs and whitespace, so "1.-2.3" and " 1.2.3" give
                // null; digit runs too large for int also fail. "1.2.3" gives [1,2,3], and "1.2"
                // fails the part count.
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out result[i])) { return null; }
            }
            return result;
        }

        /// <summary>
        /// Formats as x.y.z for messages and the User-Agent; Build is -1 when a Version has only
        /// two parts, so 2.1 prints as "2.1.0".
        /// </summary>
        private static string ThreePart(Version v)
        {
            return v.Major.ToString(CultureInfo.InvariantCulture) + "." + v.Minor.ToString(CultureInfo.InvariantCulture) + "."
                   + Math.Max(0, v.Build).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The first differing part decides: [1,3,0] against [1,2,9] returns positive at the minor
        /// part.
        /// </summary>
        private static int Compare(int[] a, int[] b)
        {
            for (int i = 0; i < 3; i++)
            {
                if (a[i] != b[i]) { return a[i].CompareTo(b[i]); }
            }
            return 0;
        }

        // Path after the fixed release prefix: '/'-separated, each segment [A-Za-z0-9._+-]+
        // and neither '.' nor '..'. Keeps the guaranteed https + prefix on the final URL.
        internal static bool IsPlainReleasePath(string rest)
        {
            // An empty remainder would let the bare prefix pass as a zip address.
            if (string.IsNullOrEmpty(rest)) { return false; }
            foreach (string segment in rest.Split('/'))
            {
                // Empty segments reject doubled or trailing slashes; "." and ".." would change the
                // path once the URI is normalised.
                if (segment.Length == 0 || segment == "." || segment == "..") { return false; }
                foreach (char c in segment)
                {
                    bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                              || c == '.' || c == '_' || c == '-' || c == '+';
                    if (!ok) { return false; }
                }
            }
            return true;
        }

        private static bool IsSha256Hex(string sha)
        {
            // Exactly 64 hex characters, the length of a 32-byte digest.
            return sha.Length == 64 && sha.All(delegate(char c)
            {
                return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            });
        }

        // The data pack is flat text: no directories, no path tricks, no odd types.
        internal static bool IsAllowedEntry(string name)
        {
            // Any separator or colon, or a leading dot, is refused, so every entry is a plain file
            // name at the top level of the staging folder.
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name.StartsWith(".", StringComparison.Ordinal))
            {
                return false;
            }
            // The extension test ignores case; a name with no extension gives "" and is rejected.
            string extension = Path.GetExtension(name).ToLowerInvariant();
            return extension == ".csv" || extension == ".txt" || extension == ".bin";
        }

        /// <summary>
        /// The file is read as UTF-8 and parsed by CsvTable; the header must match RuleColumns in
        /// length, order and exact ordinal spelling.
        /// </summary>
        private static bool HasRuleHeader(string file)
        {
            using (StreamReader reader = new StreamReader(file, Encoding.UTF8))
            {
                CsvTable table = CsvTable.Parse(reader);
                return table.Header.Length == RuleColumns.Length && table.Header.SequenceEqual(RuleColumns);
            }
        }

        /// <summary>
        /// Required header for rule CSVs, in this exact order.
        /// </summary>
        internal static readonly string[] RuleColumns =
        {
            "RuleId", "Symptom", "Phase", "SpeedBand", "DrivenAxle", "Setting", "Direction",
            "Step", "Rank", "Need", "Disputed", "Caveat", "Source", "ValidatedOn"
        };

        /// <summary>
        /// Returns false as soon as the running total passes the limit, before that chunk is
        /// written. Exactly limit bytes succeeds. With limit 100 and reads of 80 then 30, the total
        /// reaches 110, only 80 bytes are written, and the result is false.
        /// </summary>
        internal static bool CopyAtMost(Stream input, Stream output, long limit)
        {
            byte[] buffer = new byte[81920];
            long total = 0;
            int n;
            while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += n;
                if (total > limit) { return false; }
                output.Write(buffer, 0, n);
            }
            return true;
        }

        /// <summary>
        /// Same cap logic as CopyAtMost, but it throws instead of returning false and honours the
        /// cancellation token on each read and write.
        /// </summary>
        private static async Task CopyLimitedAsync(Stream input, Stream output, long limit, CancellationToken cancel)
        {
            byte[] buffer = new byte[81920];
            long total = 0;
            int n;
            while ((n = await input.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0)
            {
                total += n;
                if (total > limit) { throw new InvalidDataException("data pack larger than 64 MB"); }
                await output.WriteAsync(buffer, 0, n, cancel).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Lowercase two-digit hex per digest byte, concatenated into 64 characters to match the
        /// lowercased manifest hash.
        /// </summary>
        private static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return string.Concat(sha.ComputeHash(stream).Select(delegate(byte b) { return b.ToString("x2", CultureInfo.InvariantCulture); }));
            }
        }

        /// <summary>
        /// Returns the first line containing "rejected" or "missing" (case-sensitive), or "" when
        /// there is none or the text is null.
        /// </summary>
        private static string FirstProblemLine(string text)
        {
            return (text ?? "").Split('\n').FirstOrDefault(delegate(string l) { return l.Contains("rejected") || l.Contains("missing"); }) ?? "";
        }

        /// <summary>
        /// Deletion failures from locks or permissions are swallowed; a missing file is a no-op.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) { File.Delete(path); } }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
