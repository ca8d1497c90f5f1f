/*
 * Writes and describes share packages: a zip holding manifest.json followed by one stored .gtbref
 * record per reference. SharePackageWriter decodes each ShareExportItem payload, optionally
 * rebuilds it without its lap trace, describes the record with ShareReferenceInfo.Describe, adds
 * hashes and the user's text, then writes the manifest and the records in the same order.
 * ShareManifest turns that description into JSON with a fixed key order and parses it back,
 * refusing other formats, games, codecs and newer schema versions. ShareReferenceInfo.FromJson
 * checks each listed reference, and Mismatch compares a manifest entry with a description built
 * from the record itself. SharePackage, SharePackageEntry and SharePackageReadResult hold what
 * reading a package produces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// One reference as shown, copied or stored in a share package. Built with
    /// <see cref="ShareReferenceInfo.Describe"/> from the record it came from; read back from a
    /// file with <see cref="ShareReferenceInfo.FromJson"/>, which validates every field.
    /// </summary>
    public sealed class ShareReferenceInfo
    {
        /// <summary>
        /// Path of the record inside the zip, such as refs/1.gtbref. It is written and read only in
        /// package form (forPackage true) and stays empty otherwise.
        /// </summary>
        public string Entry = "";
        /// <summary>
        /// Lowercase hex SHA-256 of the normalized bytes that decoding produces. The writer uses it
        /// to catch the same reference chosen twice, even when the stored bytes differ.
        /// </summary>
        public string ContentId = "";
        /// <summary>
        /// Lowercase hex SHA-256 of the stored .gtbref bytes exactly as they sit in the zip.
        /// PayloadLength is their length.
        /// </summary>
        public string PayloadSha256 = "";
        public int PayloadLength;
        public string TrackKey = "";
        public string TrackName = "";
        public string CarKey = "";
        /// <summary>
        /// -1 means no car code is known. FromJson accepts -1 and any value from 0 to int.MaxValue.
        /// </summary>
        public int CarCode = -1;
        public string CarName = "";
        public string CarMaker = "";
        public string SourceKind = "";
        public string LapMeaning = "lap";
        /// <summary>
        /// -1 means the time is unknown. Describe maps any time of zero or less to -1, so 0 never
        /// comes from a record.
        /// </summary>
        public int LapTimeMs = -1;
        public DateTime? RecordedUtc;
        public string PhysicsEra = "";
        public string Source = "";
        public double AppliedOffsetMetres;
        public double LapLengthM;
        public int Points;
        public int BrakePoints;
        public bool HasTrace;
        public int TraceSamples;
        public string Label = "";
        public string SharedBy = "";
        public string Note = "";
        /// <summary>
        /// Keyed by the names in ShareConditionKeys.All with ordinal comparison. Both writing and
        /// reading skip any other key, so an unknown key never reaches a file.
        /// </summary>
        public Dictionary<string, ShareCondition> Conditions = new Dictionary<string, ShareCondition>(StringComparer.Ordinal);

        public ShareReferenceInfo() { }

        public bool IsComposite { get { return LapMeaning == "composite"; } }

        /// <summary>The user's own label when there is one; otherwise who shared it and what it is.</summary>
        public string DisplayLabel
        {
            get
            {
                if (Label.Length > 0) return Label;
                // With no label, a sharer named X gives "X's lap" or "X's composite". With neither
                // a label nor a sharer, Source is used, and failing that a fixed fallback text.
                if (SharedBy.Length > 0) return SharedBy + "'s " + (IsComposite ? "composite" : "lap");
                return Source.Length > 0 ? Source : "Shared reference";
            }
        }

        /// <summary>The lap time with what it is. A composite says so instead of pretending a driver set it.</summary>
        public string LapTimeText
        {
            get
            {
                string time = ShareText.Lap(LapTimeMs);
                // A composite with a time shows the time followed by the explanation. One with
                // LapTimeMs of 0 or -1 shows only the explanation in brackets.
                if (IsComposite) return (LapTimeMs > 0 ? time + " " : "") + "(composite of best segments, not one driven lap)";
                return LapTimeMs <= 0 ? "lap time unknown" : time;
            }
        }

        /// <summary>
        /// Takes only what the record itself can vouch for. Hashes, entry path, label, sharer, note
        /// and conditions are left empty, and the writer or reader fills them in afterwards.
        /// </summary>
        internal static ShareReferenceInfo Describe(ReferenceRecord r)
        {
            ShareReferenceInfo info = new ShareReferenceInfo();
            info.TrackKey = r.Track.Value;
            info.TrackName = r.Track.DisplayName ?? "";
            info.CarKey = r.Car.Key;
            info.CarCode = r.Car.CarCode;
            info.CarName = r.Car.Name;
            info.CarMaker = r.Car.Maker;
            info.SourceKind = r.Kind.ToString();
            info.LapMeaning = r.Kind == ReferenceKind.Composite ? "composite" : "lap";
            info.LapTimeMs = r.LapTimeMs > 0 ? r.LapTimeMs : -1;
            // Drops the fraction of a second by removing the ticks past the last whole second, so
            // 12.7 s past a minute becomes 12 s. Years before 2000 are treated as no known time
            // and stored as null.
            info.RecordedUtc = r.RecordedUtc.Year >= 2000 ? (DateTime?)new DateTime(r.RecordedUtc.Ticks - r.RecordedUtc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc) : null;
            info.PhysicsEra = r.PhysicsEra ?? "";
            info.Source = r.Source ?? "";
            info.AppliedOffsetMetres = r.AppliedOffsetMetres;
            info.LapLengthM = r.LapLength;
            // Only counts are kept here, not the geometry or brake data. Mismatch later compares
            // these counts with the counts in the manifest.
            info.Points = r.Points.Length;
            info.BrakePoints = r.BrakePoints.Length;
            info.HasTrace = r.Trace != null;
            info.TraceSamples = r.Trace != null ? r.Trace.Count : 0;
            return info;
        }

        internal ShareReferenceInfo Clone()
        {
            // MemberwiseClone copies every field. The strings are immutable, so sharing them is
            // harmless.
            ShareReferenceInfo c = (ShareReferenceInfo)MemberwiseClone();
            // The dictionary is copied so that adding or removing conditions on the clone leaves
            // the original unchanged. The ShareCondition objects themselves are still shared by
            // both.
            c.Conditions = new Dictionary<string, ShareCondition>(Conditions, StringComparer.Ordinal);
            return c;
        }

        /// <summary>
        /// Returns an ordered list of pairs instead of a dictionary, so ShareJson.Write can emit
        /// keys in this exact order. The manifest's bytes, and any hash taken of them, then come
        /// out the same for the same inputs.
        /// </summary>
        internal List<KeyValuePair<string, object>> ToJson(bool forPackage)
        {
            List<KeyValuePair<string, object>> o = new List<KeyValuePair<string, object>>();
            if (forPackage) Add(o, "entry", Entry);
            Add(o, "contentId", ContentId);
            Add(o, "payloadSha256", PayloadSha256);
            Add(o, "payloadLength", PayloadLength);
            Add(o, "track", new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("key", TrackKey), new KeyValuePair<string, object>("name", TrackName) });
            Add(o, "car", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("key", CarKey), new KeyValuePair<string, object>("code", CarCode),
                new KeyValuePair<string, object>("name", CarName), new KeyValuePair<string, object>("maker", CarMaker)
            });
            Add(o, "sourceKind", SourceKind);
            Add(o, "lapMeaning", LapMeaning);
            Add(o, "lapTimeMs", LapTimeMs);
            // An unknown recording time and an empty physics era are written as null, not as an
            // empty string.
            Add(o, "recordedUtc", RecordedUtc.HasValue ? ShareText.FormatUtc(RecordedUtc.Value) : null);
            Add(o, "physicsEra", PhysicsEra.Length > 0 ? PhysicsEra : null);
            Add(o, "source", Source);
            Add(o, "appliedOffsetMetres", AppliedOffsetMetres);
            Add(o, "lapLengthM", LapLengthM);
            Add(o, "points", Points);
            Add(o, "brakePoints", BrakePoints);
            Add(o, "hasTrace", HasTrace);
            Add(o, "traceSamples", TraceSamples);
            Add(o, "label", Label);
            Add(o, "sharedBy", SharedBy);
            Add(o, "note", Note);
            // Fixed order: the file's hash must not depend on how a dictionary happened to be filled in.
            List<KeyValuePair<string, object>> conditions = new List<KeyValuePair<string, object>>();
            foreach (string key in ShareConditionKeys.All)
            {
                ShareCondition c;
                // A condition is written only when its value is non-empty. An empty or null entry
                // is dropped, so a round trip never brings back blank conditions.
                if (Conditions.TryGetValue(key, out c) && c != null && c.Value.Length > 0)
                    conditions.Add(new KeyValuePair<string, object>(key, new List<KeyValuePair<string, object>>
                    {
                        new KeyValuePair<string, object>("value", c.Value), new KeyValuePair<string, object>("basis", c.Basis)
                    }));
            }
            Add(o, "conditions", conditions);
            return o;
        }

        private static void Add(List<KeyValuePair<string, object>> o, string key, object value) { o.Add(new KeyValuePair<string, object>(key, value)); }

        /// <summary>
        /// Rebuilds a description from parsed JSON and checks each field against
        /// SharePackageLimits. A bad required field or a value outside the fixed choices throws
        /// ShareFormatException and does not get a default. Optional numbers fall back to the last
        /// argument passed to ShareJson.Int or Number.
        /// </summary>
        internal static ShareReferenceInfo FromJson(Dictionary<string, object> o, bool forPackage)
        {
            ShareReferenceInfo r = new ShareReferenceInfo();
            if (forPackage) r.Entry = ShareJson.Text(o, "entry", 32, true);
            r.ContentId = Hash(o, "contentId");
            r.PayloadSha256 = Hash(o, "payloadSha256");
            // The payload length must be between 1 and MaxPayloadBytes, so a manifest cannot claim
            // an empty record or one larger than the reader will accept.
            r.PayloadLength = ShareJson.Int(o, "payloadLength", 1, SharePackageLimits.MaxPayloadBytes, true, 0);
            object track;
            o.TryGetValue("track", out track);
            Dictionary<string, object> t = ShareJson.AsObject(track, "track");
            r.TrackKey = ShareJson.Text(t, "key", SharePackageLimits.MaxKeyChars, true);
            r.TrackName = ShareJson.Text(t, "name", SharePackageLimits.MaxNameChars, false);
            object car;
            o.TryGetValue("car", out car);
            Dictionary<string, object> c = ShareJson.AsObject(car, "car");
            r.CarKey = ShareJson.Text(c, "key", SharePackageLimits.MaxKeyChars, true);
            r.CarCode = ShareJson.Int(c, "code", -1, int.MaxValue, false, -1);
            r.CarName = ShareJson.Text(c, "name", SharePackageLimits.MaxNameChars, false);
            r.CarMaker = ShareJson.Text(c, "maker", SharePackageLimits.MaxNameChars, false);
            r.SourceKind = ShareJson.Text(o, "sourceKind", 16, true);
            // The accepted names match the ReferenceKind values that Describe writes through
            // Kind.ToString(). This check does not test whether the kind agrees with lapMeaning;
            // Mismatch compares both against the record.
            if (r.SourceKind != "OwnBest" && r.SourceKind != "Composite" && r.SourceKind != "Captured") throw new ShareFormatException("The description names an unknown reference kind.");
            r.LapMeaning = ShareJson.Text(o, "lapMeaning", 16, true);
            if (r.LapMeaning != "lap" && r.LapMeaning != "composite") throw new ShareFormatException("The description names an unknown lap meaning.");
            r.LapTimeMs = ShareJson.Int(o, "lapTimeMs", -1, SharePackageLimits.MaxLapTimeMs, true, -1);
            r.RecordedUtc = ShareJson.Utc(o, "recordedUtc", false);
            r.PhysicsEra = ShareJson.Text(o, "physicsEra", SharePackageLimits.MaxEraChars, false);
            r.Source = ShareJson.Text(o, "source", SharePackageLimits.MaxSourceChars, false);
            // The offset must stay within plus or minus 1000 metres, and the lap length between 0
            // and MaxLapLengthM. When either is missing it reads as 0.
            r.AppliedOffsetMetres = ShareJson.Number(o, "appliedOffsetMetres", -1000d, 1000d, false, 0d);
            r.LapLengthM = ShareJson.Number(o, "lapLengthM", 0d, SharePackageLimits.MaxLapLengthM, false, 0d);
            r.Points = ShareJson.Int(o, "points", 0, SharePackageLimits.MaxPoints, false, 0);
            r.BrakePoints = ShareJson.Int(o, "brakePoints", 0, SharePackageLimits.MaxBrakePoints, false, 0);
            r.HasTrace = ShareJson.Bool(o, "hasTrace", false, false);
            r.TraceSamples = ShareJson.Int(o, "traceSamples", 0, SharePackageLimits.MaxTraceSamples, false, 0);
            r.Label = ShareJson.Text(o, "label", SharePackageLimits.MaxLabelChars, false);
            r.SharedBy = ShareJson.Text(o, "sharedBy", SharePackageLimits.MaxSharedByChars, false);
            r.Note = ShareJson.Text(o, "note", SharePackageLimits.MaxNoteChars, false);
            object cond;
            // A missing or null "conditions" object simply leaves Conditions empty. The loop reads
            // only the keys that ShareConditionKeys.All names, in that order.
            if (o.TryGetValue("conditions", out cond) && cond != null)
            {
                Dictionary<string, object> cs = ShareJson.AsObject(cond, "conditions");
                foreach (string key in ShareConditionKeys.All)
                {
                    object one;
                    if (!cs.TryGetValue(key, out one) || one == null) continue;
                    Dictionary<string, object> co = ShareJson.AsObject(one, "condition");
                    string value = ShareJson.Text(co, "value", SharePackageLimits.MaxConditionChars, true);
                    string basis = ShareJson.Text(co, "basis", 16, true);
                    // The basis is checked even when the value is empty. That entry is still
                    // dropped, but only after it has passed the check.
                    if (basis != "declared" && basis != "observed") throw new ShareFormatException("The description names an unknown basis for a condition.");
                    if (value.Length > 0) r.Conditions[key] = new ShareCondition(value, basis);
                }
            }
            return r;
        }

        /// <summary>
        /// Accepts only 64 characters of 0-9 and a-f. Uppercase hex is rejected, which matches the
        /// lowercase form that the writer's Sha256Hex output is compared with.
        /// </summary>
        private static string Hash(Dictionary<string, object> o, string key)
        {
            string h = ShareJson.Text(o, key, 64, true);
            if (h.Length != 64) throw new ShareFormatException("\"" + key + "\" in the description is not a SHA-256 value.");
            foreach (char c in h) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) throw new ShareFormatException("\"" + key + "\" in the description is not a SHA-256 value.");
            return h;
        }

        /// <summary>
        /// What differs between this description and the records the file itself carries; null when they match.
        /// </summary>
        internal static string Mismatch(ShareReferenceInfo manifest, ShareReferenceInfo payload)
        {
            // Returns a short name for the first field group that differs, checking in this order:
            // track, car, kind, time, era, trace, geometry, offset, recording time. Names, label,
            // note, sharer and lap length are not compared.
            if (manifest.TrackKey != payload.TrackKey) return "track";
            if (manifest.CarKey != payload.CarKey || manifest.CarCode != payload.CarCode) return "car";
            if (manifest.SourceKind != payload.SourceKind || manifest.LapMeaning != payload.LapMeaning) return "reference kind";
            if (manifest.LapTimeMs != payload.LapTimeMs) return "lap time";
            if (manifest.PhysicsEra != payload.PhysicsEra) return "physics version";
            if (manifest.HasTrace != payload.HasTrace || manifest.TraceSamples != payload.TraceSamples) return "lap trace";
            if (manifest.BrakePoints != payload.BrakePoints || manifest.Points != payload.Points) return "geometry";
            // The offset uses a tolerance of 1e-6 m rather than exact equality, so a tiny rounding
            // difference between the two sources does not count as a mismatch.
            if (Math.Abs(manifest.AppliedOffsetMetres - payload.AppliedOffsetMetres) > 1e-6) return "replay offset";
            if (manifest.RecordedUtc != payload.RecordedUtc) return "recording time";
            return null;
        }
    }

    /// <summary>The description of a share package: what it claims to hold and who was using which version.</summary>
    public sealed class ShareManifest
    {
        /// <summary>
        /// Parse accepts schema version 1 only. The other defaults here are the values Parse
        /// requires and the writer leaves as they are.
        /// </summary>
        public int SchemaVersion = 1;
        public string App = "SyvoNor";
        public string AppVersion = "";
        public string Game = "GT7";
        public string PayloadCodec = "gtbref";
        public int PayloadCodecVersion = 1;
        public DateTime CreatedUtc;
        public List<ShareReferenceInfo> References = new List<ShareReferenceInfo>();

        /// <summary>Serializes in a fixed order, so writing the same inputs twice gives the same bytes.</summary>
        internal string ToJsonText()
        {
            List<object> refs = new List<object>();
            // Each reference is written in package form, so its "entry" path is included.
            foreach (ShareReferenceInfo r in References) refs.Add(r.ToJson(true));
            return ShareJson.Write(new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("format", "gtbshare"),
                new KeyValuePair<string, object>("schemaVersion", SchemaVersion),
                new KeyValuePair<string, object>("app", App),
                new KeyValuePair<string, object>("appVersion", AppVersion),
                new KeyValuePair<string, object>("game", Game),
                new KeyValuePair<string, object>("payloadCodec", PayloadCodec),
                new KeyValuePair<string, object>("payloadCodecVersion", PayloadCodecVersion),
                new KeyValuePair<string, object>("createdUtc", ShareText.FormatUtc(CreatedUtc)),
                new KeyValuePair<string, object>("references", refs)
            });
        }

        internal static ShareManifest Parse(string text)
        {
            // ShareJson.Parse is given a fresh default Limits. The text must parse to an object,
            // or AsObject rejects it.
            Dictionary<string, object> o = ShareJson.AsObject(ShareJson.Parse(text, new ShareJson.Limits()), "content");
            if (ShareJson.Text(o, "format", 16, true) != "gtbshare") throw new ShareFormatException("This is not a SyvoNor share file.");
            ShareManifest m = new ShareManifest();
            // Versions below 1 are refused by the minimum of 1 passed here. Versions above 1 are
            // refused on the next line with a message asking the user to update.
            m.SchemaVersion = ShareJson.Int(o, "schemaVersion", 1, int.MaxValue, true, 0);
            // Only the newest layout this build understands. An older file still holds the same records; a
            // newer one may hold records this build cannot read at all, so it is declined, not guessed at.
            if (m.SchemaVersion > 1) throw new ShareFormatException("This share file was made by a newer SyvoNor (file version " + m.SchemaVersion.ToString(CultureInfo.InvariantCulture) + "). Update SyvoNor, then import it again.");
            m.App = ShareJson.Text(o, "app", 32, false);
            m.AppVersion = ShareJson.Text(o, "appVersion", 32, false);
            m.Game = ShareJson.Text(o, "game", 16, true);
            // The game check compares exact ordinal text, so "gt7" in lowercase is refused.
            if (m.Game != "GT7") throw new ShareFormatException("This share file is for another game (" + m.Game + "). This SyvoNor only uses Gran Turismo 7 references.");
            m.PayloadCodec = ShareJson.Text(o, "payloadCodec", 16, true);
            m.PayloadCodecVersion = ShareJson.Int(o, "payloadCodecVersion", 1, int.MaxValue, true, 0);
            if (m.PayloadCodec != "gtbref" || m.PayloadCodecVersion > 1) throw new ShareFormatException("This share file holds reference data in a format this SyvoNor cannot read. Update SyvoNor, then import it again.");
            // A missing creation time becomes DateTime.MinValue marked as UTC, never null.
            m.CreatedUtc = ShareJson.Utc(o, "createdUtc", false) ?? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            object refs;
            o.TryGetValue("references", out refs);
            List<object> list = ShareJson.AsList(refs, "list of references");
            // A package must list at least one reference and at most MaxReferences. Both limits
            // are checked before any entry is parsed, so an oversized list is refused before its
            // entries are read.
            if (list.Count == 0) throw new ShareFormatException("This share file contains no references.");
            if (list.Count > SharePackageLimits.MaxReferences) throw new ShareFormatException("This share file lists more than " + SharePackageLimits.MaxReferences.ToString(CultureInfo.InvariantCulture) + " references.");
            foreach (object raw in list) m.References.Add(ShareReferenceInfo.FromJson(ShareJson.AsObject(raw, "reference"), true));
            return m;
        }
    }

    /// <summary>One reference to put into a share package, with who shared it and how to show it.</summary>
    public sealed class ShareExportItem
    {
        /// <summary>
        /// Keeps the array it is given without copying it. Changing that array later changes what
        /// gets exported.
        /// </summary>
        public ShareExportItem(byte[] payload)
        {
            Payload = payload ?? throw new ArgumentNullException("payload");
        }

        /// <summary>A reference already on this disk: the current one to this car and kind when it records this track.</summary>
        public static ShareExportItem FromStore(FileStore root, TrackKey track, CarIdentity car, ReferenceKind kind)
        {
            // Returns null for any missing argument, for an unknown track, or when ReadStoreFile
            // returns nothing for the stored path. That read is bounded by MaxPayloadBytes.
            if (root == null || track == null || car == null || track.IsUnknown) return null;
            byte[] bytes = SharePackageReader.ReadStoreFile(root, ReferenceStore.PathFor(track, car, kind), SharePackageLimits.MaxPayloadBytes);
            return bytes == null ? null : new ShareExportItem(bytes);
        }

        /// <summary>The record exactly as it is stored: a .gtbref file.</summary>
        public byte[] Payload { get; private set; }
        /// <summary>The user's own label for it; shown by the reader, never a source of what the record is.</summary>
        public string Label { get; set; } = "";
        public string SharedBy { get; set; } = "";
        public string Note { get; set; } = "";
        /// <summary>
        /// The writer cleans each value and keeps only keys listed in ShareConditionKeys.All. The
        /// basis is copied across as given.
        /// </summary>
        public Dictionary<string, ShareCondition> Conditions { get; } = new Dictionary<string, ShareCondition>(StringComparer.Ordinal);
        /// <summary>False drops the lap telemetry and keeps only the line, which is what a quick invite needs.</summary>
        public bool IncludeTrace { get; set; } = true;
    }

    /// <summary>One reference decoded out of a verified share package; the bytes are already checked.</summary>
    public sealed class SharePackageEntry
    {
        internal SharePackageEntry(ShareReferenceInfo info, byte[] payload) { Info = info; Payload = payload; }

        /// <summary>The description, cross-checked against what the file itself says the record is.</summary>
        public ShareReferenceInfo Info { get; private set; }
        /// <summary>The verified record, exactly as it was decoded.</summary>
        public byte[] Payload { get; private set; }

        /// <summary>
        /// Decodes the payload again on every call, so callers that use the record more than once
        /// should keep it. The normalized bytes and the failure reason are thrown away, and the
        /// record is null if decoding fails.
        /// </summary>
        public ReferenceRecord DecodeRecord()
        {
            byte[] re;
            string why;
            return SharePackageReader.DecodePayload(Payload, SharePackageLimits.MaxDecodedBytes, CancellationToken.None, out re, out why);
        }
    }

    /// <summary>A verified share package: the file opened, every record checked against its hash and decoded.</summary>
    public sealed class SharePackage
    {
        internal SharePackage(ShareManifest manifest, List<SharePackageEntry> entries)
        {
            Manifest = manifest;
            // Entries is a read-only wrapper around the given list, so callers cannot add or
            // remove entries through it.
            Entries = entries.AsReadOnly();
        }

        public ShareManifest Manifest { get; private set; }
        public IList<SharePackageEntry> Entries { get; private set; }
    }

    /// <summary>
    /// The outcome of opening a share file. A file that is corrupt, too large, oddly packed or not a share file
    /// at all stays an outcome: the reader never throws at anyone, and never crashes, hangs or uses more than a
    /// bounded amount of memory on one of those files.
    /// </summary>
    public sealed class SharePackageReadResult
    {
        internal SharePackageReadResult(SharePackage package, string error)
        {
            Package = package;
            // A null error becomes an empty string, so Error never needs a null check. Ok depends
            // only on whether Package is set, not on Error.
            Error = error ?? "";
        }

        public bool Ok { get { return Package != null; } }
        public SharePackage Package { get; private set; }
        /// <summary>Why the file was refused; calm and sentence-shaped, and empty when it was readable.</summary>
        public string Error { get; private set; }
    }

    /// <summary>Writes share packages. Everything that goes in is re-checked, so a corrupt one is never written out.</summary>
    public static class SharePackageWriter
    {
        /// <summary>
        /// Writes the references to the stream and reports the description it wrote. Every record is decoded
        /// first, so one that cannot be shared throws here instead of being handed over.
        /// </summary>
        public static ShareManifest Write(Stream output, IList<ShareExportItem> items, string appVersion, DateTime createdUtc)
        {
            if (output == null) throw new ArgumentNullException("output");
            // A null list and an empty list both throw the same user-facing message, and so does a
            // null item inside the list.
            if (items == null || items.Count == 0) throw new ShareFormatException("Choose at least one reference to share.");
            if (items.Count > SharePackageLimits.MaxReferences) throw new ShareFormatException("A share file holds at most " + SharePackageLimits.MaxReferences.ToString(CultureInfo.InvariantCulture) + " references.");
            ShareManifest manifest = new ShareManifest();
            manifest.AppVersion = ShareText.Clean(appVersion, 32);
            // ToUniversalTime treats an Unspecified kind as local time. A caller holding a UTC
            // value should mark it as DateTimeKind.Utc, or the time will be shifted.
            manifest.CreatedUtc = createdUtc.ToUniversalTime();
            List<byte[]> bytesOfEntries = new List<byte[]>();
            // Holds the ContentIds already added, using ordinal comparison, to catch duplicates.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // A running sum of normalized (decoded) sizes, not stored sizes. The limit therefore
            // bounds what a reader must hold after decoding.
            long total = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ShareExportItem item = items[i] ?? throw new ShareFormatException("Choose at least one reference to share.");
                byte[] bytes = item.Payload;
                string why;
                byte[] normal;
                // Decoding first means a payload that cannot be read is refused here and never
                // reaches the archive. normal receives the normalized bytes that ContentId is
                // hashed from.
                ReferenceRecord record = SharePackageReader.DecodePayload(bytes, SharePackageLimits.MaxDecodedBytes, CancellationToken.None, out normal, out why);
                if (record == null) throw new ShareFormatException("This reference cannot be shared: " + why + ".");
                if (!item.IncludeTrace && record.Trace != null)
                {
                    // Rebuilds the record with every field copied except the trace, which is
                    // passed as null. The rebuild happens only when a trace exists and the item
                    // asks for it to be left out.
                    record = new ReferenceRecord(record.Kind, record.Track, record.Car, record.LapTimeMs, record.RecordedUtc, record.PhysicsEra, record.Points, record.PointSpeedsMs, record.LapLength, record.BrakePoints, null, record.Source, record.AppliedOffsetMetres);
                    // The trimmed record is written out as fresh .gtbref bytes and then decoded
                    // again. That second decode checks the new bytes and also refreshes normal, so
                    // both hashes and the size total describe what is actually stored.
                    using (MemoryStream m = new MemoryStream()) { ReferenceFile.Write(m, record); bytes = m.ToArray(); }
                    record = SharePackageReader.DecodePayload(bytes, SharePackageLimits.MaxDecodedBytes, CancellationToken.None, out normal, out why);
                    if (record == null) throw new ShareFormatException("This reference cannot be shared: " + why + ".");
                }
                // The size limit is checked after any trace is removed, so a record that is too
                // large with its trace can still be shared without it.
                if (bytes.Length > SharePackageLimits.MaxPayloadBytes) throw new ShareFormatException("This reference is too large to share.");
                total += normal.Length;
                if (total > SharePackageLimits.MaxTotalDecodedBytes) throw new ShareFormatException("These references are too large to share in one file.");
                ShareReferenceInfo info = ShareReferenceInfo.Describe(record);
                // Entry names are numbered from 1 by list position, so the first item becomes
                // refs/1.gtbref. This keeps names unique and ties each zip entry to its place in
                // References.
                info.Entry = "refs/" + (i + 1).ToString(CultureInfo.InvariantCulture) + ".gtbref";
                info.ContentId = SharePackageReader.Sha256Hex(normal);
                info.PayloadSha256 = SharePackageReader.Sha256Hex(bytes);
                info.PayloadLength = bytes.Length;
                // User text is trimmed to its limit by ShareText.Clean before it goes into the
                // manifest. FromJson applies the same limits when the file is read back.
                info.Label = ShareText.Clean(item.Label, SharePackageLimits.MaxLabelChars);
                info.SharedBy = ShareText.Clean(item.SharedBy, SharePackageLimits.MaxSharedByChars);
                info.Note = ShareText.Clean(item.Note, SharePackageLimits.MaxNoteChars);
                foreach (string key in ShareConditionKeys.All)
                {
                    ShareCondition c;
                    if (!item.Conditions.TryGetValue(key, out c) || c == null) continue;
                    string value = ShareText.Clean(c.Value, SharePackageLimits.MaxConditionChars);
                    if (value.Length > 0) info.Conditions[key] = new ShareCondition(value, c.Basis);
                }
                // Two different items with the same normalized content are refused, even when
                // their stored bytes or labels differ.
                if (!seen.Add(info.ContentId)) throw new ShareFormatException("The same reference was chosen twice.");
                manifest.References.Add(info);
                bytesOfEntries.Add(bytes);
            }
            // UTF8Encoding(false) writes no byte-order mark, so the manifest bytes are exactly the
            // JSON text.
            byte[] manifestBytes = new UTF8Encoding(false).GetBytes(manifest.ToJsonText());
            if (manifestBytes.Length > SharePackageLimits.MaxManifestBytes) throw new ShareFormatException("The description of this share file is too large.");
            DateTime created = manifest.CreatedUtc;
            // Zip entry times can only express dates from 1980 onward. Any creation year outside
            // 1980 to 2100 falls back to the start of 1980. The fraction of a second is dropped,
            // and every entry gets the same stamp, so the archive does not depend on the clock at
            // the moment of writing.
            DateTimeOffset stamp = created.Year >= 1980 && created.Year <= 2100 ? new DateTimeOffset(created.Year, created.Month, created.Day, created.Hour, created.Minute, created.Second, TimeSpan.Zero) : new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
            // The last argument, leaveOpen true, leaves the caller's stream open after the archive
            // is finished. The caller still owns that stream and must close it.
            using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                // The manifest is the first entry and is compressed. The records follow in the
                // same order as manifest.References, so entry i and reference i describe the same
                // record.
                ZipArchiveEntry m = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);
                m.LastWriteTime = stamp;
                using (Stream s = m.Open()) s.Write(manifestBytes, 0, manifestBytes.Length);
                for (int i = 0; i < bytesOfEntries.Count; i++)
                {
                    // Stored flat keeps writing and checking the file as fast as a copy.
                    ZipArchiveEntry e = archive.CreateEntry(manifest.References[i].Entry, CompressionLevel.NoCompression);
                    e.LastWriteTime = stamp;
                    using (Stream s = e.Open()) s.Write(bytesOfEntries[i], 0, bytesOfEntries[i].Length);
                }
            }
            // Returns the manifest that was written, with its hashes and entry paths filled in, so
            // the caller can show or store exactly what went into the file.
            return manifest;
        }
    }
}
