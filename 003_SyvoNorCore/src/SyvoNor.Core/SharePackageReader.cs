/*
 * Reads a share archive from a stream into a SharePackage, or into a message a person can read,
 * checking everything the archive states before accepting it. ReadCore raises ShareFormatException
 * with the wording for each refusal, and Read turns that and the usual damaged-file and I/O
 * exceptions into a result, letting cancellation and out-of-memory through. ReadCore bounds every
 * read with ReadBounded and pairs the archive's entries with the manifest's declarations. For each
 * declared reference it then checks compressed length and hash, inflates and validates it through
 * DecodePayload, checks the decoded hash and the measured lap against the declaration, and finally
 * rebuilds the manifest's reference list from what was measured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// Reads a share package: a zip archive holding manifest.json and up to eight
    /// references stored as refs/1.gtbref ... refs/8.gtbref.
    ///
    /// The manifest is not trusted. Every reference it names must be in the archive, match
    /// its declared length and hashes, decode to a usable lap, and describe the same car,
    /// track and session that the manifest states for it.
    /// </summary>
    public static class SharePackageReader
    {
        /// <summary>
        /// Every failure except cancellation and out-of-memory comes back as a result holding a
        /// message instead of an exception; a ShareFormatException keeps its own wording and
        /// file-system errors add the system's message, while cancellation still propagates so a
        /// cancelled read is not reported as a damaged file.
        /// </summary>
        public static SharePackageReadResult Read(Stream input, CancellationToken cancel)
        {
            try
            {
                return new SharePackageReadResult(ReadCore(input, cancel), null);
            }
            catch (ShareFormatException ex)
            {
                return new SharePackageReadResult(null, ex.Message);
            }
            catch (InvalidDataException)
            {
                return new SharePackageReadResult(null, "This file is damaged or not a SyvoNor share file.");
            }
            catch (IOException ex)
            {
                return new SharePackageReadResult(null, "The file could not be read: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return new SharePackageReadResult(null, "The file could not be read: " + ex.Message);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException)
                && !(ex is OutOfMemoryException))
            {
                return new SharePackageReadResult(null, "This file is damaged or not a SyvoNor share file.");
            }
        }

        private static SharePackage ReadCore(Stream input, CancellationToken cancel)
        {
            if (input == null) throw new ShareFormatException("No file was chosen.");
            // The file is read whole into memory, but never past the package limit; ReadBounded
            // gives null rather than a partial array.
            byte[] bytes = ReadBounded(input, SharePackageLimits.MaxPackageBytes, cancel);
            if (bytes == null)
                throw new ShareFormatException("This file is larger than " +
                    64.ToString(CultureInfo.InvariantCulture) +
                    " MB, which is more than a SyvoNor share file can be.");
            // A zip archive starts with "PK"; a gzip stream starts with 0x1f 0x8b, the form of a
            // single reference payload, so that case gets its own advice.
            if (bytes.Length < 4 || bytes[0] != (byte)'P' || bytes[1] != (byte)'K')
            {
                if (bytes.Length >= 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
                    throw new ShareFormatException("This looks like a bare .gtbref file. Ask your friend to use Export in SyvoNor, which makes a .gtbshare file that says which car and track it is for.");
                throw new ShareFormatException("This is not a SyvoNor share file.");
            }

            using (MemoryStream ms = new MemoryStream(bytes, false))
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read, false))
            {
                System.Collections.ObjectModel.ReadOnlyCollection<ZipArchiveEntry> entries = zip.Entries;
                // Nine is the manifest plus the eight reference names refs/1 to refs/8, the most
                // that distinct allowed names can reach.
                if (entries.Count > 9)
                    throw new ShareFormatException("This share file contains more entries than a SyvoNor share file can have.");
                // Case-insensitive names: the same file must not be stored twice with lettercase
                // that only differs.
                Dictionary<string, ZipArchiveEntry> byName = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (ZipArchiveEntry e in entries)
                {
                    string name = e.FullName ?? "";
                    // Any entry whose name is not exactly an allowed one, folders included, stops
                    // the import before anything is read.
                    if (!IsAllowedName(name))
                        throw new ShareFormatException("This share file contains an entry that does not belong in it (\"" + ShareText.Clean(name, 60) + "\"). It was not imported.");
                    if (byName.ContainsKey(name))
                        throw new ShareFormatException("This share file contains the same entry twice. It was not imported.");
                    byName[name] = e;
                }

                ZipArchiveEntry manifestEntry;
                if (!byName.TryGetValue("manifest.json", out manifestEntry) || manifestEntry.FullName != "manifest.json")
                    throw new ShareFormatException("This is not a SyvoNor share file (it has no description).");
                byte[] manifestBytes = ReadEntry(manifestEntry, SharePackageLimits.MaxManifestBytes, cancel);
                if (manifestBytes == null)
                    throw new ShareFormatException("The description of this share file is too large.");
                string manifestText;
                // The decoder is set to throw on invalid UTF-8 rather than substitute characters,
                // and its ArgumentException becomes a readable message.
                try { manifestText = new UTF8Encoding(false, true).GetString(manifestBytes); }
                catch (ArgumentException) { throw new ShareFormatException("The description of this share file is not readable text."); }
                ShareManifest manifest = ShareManifest.Parse(manifestText);

                // With this count check, and each declaration below being a distinct reference
                // name found in the archive, every entry other than the manifest is paired with
                // exactly one declaration. Example: declaring refs/1 and refs/2 for an archive
                // holding refs/1 and refs/3 passes here, then fails at the lookup of refs/2.
                if (manifest.References.Count != entries.Count - 1)
                    throw new ShareFormatException("This share file contains entries its description does not mention. It was not imported.");

                List<SharePackageEntry> kept = new List<SharePackageEntry>();
                HashSet<string> declaredEntries = new HashSet<string>(StringComparer.Ordinal);
                HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal);
                // Decoded sizes add up across references, so several references each under the
                // per-reference limit can still be refused together.
                long totalDecoded = 0;
                foreach (ShareReferenceInfo declared in manifest.References)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (!IsReferenceName(declared.Entry) || !declaredEntries.Add(declared.Entry))
                        throw new ShareFormatException("The description of this share file names reference data that is not in the file.");
                    ZipArchiveEntry entry;
                    if (!byName.TryGetValue(declared.Entry, out entry) || entry.FullName != declared.Entry)
                        throw new ShareFormatException("The description of this share file names reference data that is not in the file.");

                    byte[] payload = ReadEntry(entry, SharePackageLimits.MaxPayloadBytes, cancel);
                    if (payload == null)
                        throw new ShareFormatException("A reference in this share file is larger than SyvoNor accepts.");
                    // The length and hash cover the compressed payload as stored, so a changed
                    // payload is refused before it is inflated.
                    if (payload.Length != declared.PayloadLength || Sha256Hex(payload) != declared.PayloadSha256)
                        throw new ShareFormatException("A reference in this share file does not match its description (the file was changed or damaged in transit). Ask for it again.");

                    string error;
                    byte[] decoded;
                    ReferenceRecord reference = DecodePayload(payload, SharePackageLimits.MaxDecodedBytes, cancel, out decoded, out error);
                    if (reference == null)
                        throw new ShareFormatException("A reference in this share file cannot be used: " + error + ".");
                    totalDecoded += decoded.Length;
                    // Checked after each reference is decoded, so the reference that crosses the
                    // overall limit is the one refused.
                    if (totalDecoded > SharePackageLimits.MaxTotalDecodedBytes)
                        throw new ShareFormatException("The references in this share file are larger than SyvoNor accepts.");

                    // The content identity hashes the decoded lap, not the payload, so the same
                    // lap compressed differently is still caught as a duplicate.
                    string contentId = Sha256Hex(decoded);
                    if (contentId != declared.ContentId)
                        throw new ShareFormatException("A reference in this share file does not match its description (content identity). Ask for it again.");
                    if (!seenIds.Add(contentId))
                        throw new ShareFormatException("This share file contains the same reference twice. It was not imported.");

                    ShareReferenceInfo measured = ShareReferenceInfo.Describe(reference);
                    // A non-null result names what differs between the stated and the measured
                    // description and stops the import.
                    string mismatch = ShareReferenceInfo.Mismatch(declared, measured);
                    if (mismatch != null)
                        throw new ShareFormatException("A reference in this share file does not match its description (" + mismatch + "). It was not imported.");

                    // The label, sender, note and conditions are the sender's framing and are
                    // kept as stated; the rest of the description is what was measured.
                    measured.Entry = declared.Entry;
                    measured.ContentId = contentId;
                    measured.PayloadSha256 = declared.PayloadSha256;
                    measured.PayloadLength = payload.Length;
                    measured.Label = declared.Label;
                    measured.SharedBy = declared.SharedBy;
                    measured.Note = declared.Note;
                    // Copied into a new dictionary, so the returned info does not share the one
                    // parsed from the manifest.
                    measured.Conditions = new Dictionary<string, ShareCondition>(declared.Conditions, StringComparer.Ordinal);
                    kept.Add(new SharePackageEntry(measured, payload));
                }

                List<ShareReferenceInfo> usable = new List<ShareReferenceInfo>();
                foreach (SharePackageEntry e in kept) usable.Add(e.Info);
                // The stated list is replaced by the measured infos, in declared order, so callers
                // read measured values rather than the sender's claims.
                manifest.References = usable;
                return new SharePackage(manifest, kept);
            }
        }

        /// <summary>
        /// Only the description and the reference data belong in a share file.
        /// </summary>
        internal static bool IsAllowedName(string name)
        {
            return name == "manifest.json" || IsReferenceName(name);
        }

        /// <summary>refs/1.gtbref ... refs/8.gtbref</summary>
        internal static bool IsReferenceName(string name)
        {
            if (name == null || !name.StartsWith("refs/", StringComparison.Ordinal)
                || !name.EndsWith(".gtbref", StringComparison.Ordinal)) return false;
            // Matching is ordinal, and the part between prefix and suffix must be one digit from 1
            // to 8. Example: refs/3.gtbref passes, while refs/10.gtbref, refs/0.gtbref and
            // REFS/1.gtbref fail.
            string index = name.Substring("refs/".Length,
                name.Length - "refs/".Length - ".gtbref".Length);
            if (index.Length != 1 || index[0] < '1' || index[0] > '8') return false;
            return true;
        }

        /// <summary>
        /// Inflates one reference payload under a decoded-size bound, reads the lap and runs
        /// the import checks on it. Extra content after the lap is refused.
        /// </summary>
        internal static ReferenceRecord DecodePayload(byte[] payload, int maxDecodedBytes, CancellationToken cancel, out byte[] decoded, out string error)
        {
            decoded = null;
            error = null;
            // Eighteen bytes is the smallest gzip stream, a 10-byte header plus an 8-byte trailer;
            // with the 0x1f 0x8b signature this refuses non-gzip data before inflating.
            if (payload == null || payload.Length < 18 || payload[0] != 0x1f || payload[1] != 0x8b)
            {
                error = "the reference data is damaged or not a SyvoNor reference";
                return null;
            }
            try
            {
                using (MemoryStream source = new MemoryStream(payload, false))
                using (GZipStream gz = new GZipStream(source, CompressionMode.Decompress, false))
                    decoded = ReadBounded(gz, maxDecodedBytes, cancel);
            }
            catch (Exception ex)
            {
                // Only format and I/O errors count as damage; anything else, including
                // cancellation raised inside ReadBounded, is rethrown.
                if (!(ex is InvalidDataException) && !(ex is IOException)) throw;
                error = "the reference data is damaged";
                return null;
            }
            // Null means inflation passed maxDecodedBytes; reading stopped there instead of
            // inflating the rest.
            if (decoded == null) { error = "the reference data unpacks to more than SyvoNor accepts"; return null; }

            ReferenceRecord reference;
            using (MemoryStream content = new MemoryStream(decoded, false))
            {
                reference = ReferenceFile.ReadDecoded(content);
                // A lap that reads correctly but leaves the stream short of its end means trailing
                // bytes were present, and the payload is refused.
                if (reference != null && content.Position != content.Length)
                {
                    error = "the reference data has extra content after the lap";
                    return null;
                }
            }
            if (reference == null) { error = "the reference data is damaged, or it was made by a newer SyvoNor"; return null; }
            // The validator's text, or null when the lap passes, becomes the error the caller
            // quotes.
            error = ReferenceImportValidator.Check(reference);
            if (error != null) return null;
            return reference;
        }

        // ------------------------------------------------------------------
        // Byte readers.
        // ------------------------------------------------------------------

        private static byte[] ReadEntry(ZipArchiveEntry entry, int maxBytes, CancellationToken cancel)
        {
            // entry.Length is the uncompressed size the archive's header states; it allows an
            // early refusal, and ReadBounded still enforces the limit on the bytes actually read.
            if (entry.Length > maxBytes) return null; // the header already says more than is accepted
            using (Stream s = entry.Open()) return ReadBounded(s, maxBytes, cancel);
        }

        /// <summary>
        /// Reads in 80 KB chunks until the stream ends and returns null as soon as the total would
        /// pass maxBytes, so exactly maxBytes is accepted. Example: limit 100, reads of 60 then 50
        /// give 110 after the second read, and the result is null. Cancellation is checked before
        /// every read.
        /// </summary>
        internal static byte[] ReadBounded(Stream input, int maxBytes, CancellationToken cancel)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                while (true)
                {
                    cancel.ThrowIfCancellationRequested();
                    int n = input.Read(buffer, 0, buffer.Length);
                    if (n <= 0) break;
                    if (ms.Length + n > maxBytes) return null;
                    ms.Write(buffer, 0, n);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Null for a missing file, for one removed between the check and the open, and for one
        /// larger than maxBytes; callers cannot tell these apart.
        /// </summary>
        internal static byte[] ReadStoreFile(FileStore store, string path, int maxBytes)
        {
            if (!store.Exists(path)) return null;
            try { using (Stream s = store.OpenRead(path)) return ReadBounded(s, maxBytes, CancellationToken.None); }
            catch (FileNotFoundException) { return null; }
        }

        /// <summary>
        /// The manifest's hash texts are compared with this result by ordinary string equality, so
        /// they must be written in the same form that ReferenceImportValidator.Hex produces.
        /// </summary>
        internal static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return ReferenceImportValidator.Hex(sha.ComputeHash(bytes));
        }
    }
}
