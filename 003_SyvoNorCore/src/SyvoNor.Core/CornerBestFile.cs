/*
 * Reads and writes one car's pool of source laps on one track as a gzip-compressed binary file.
 * Save writes a magic header, the version and the lap count, then for each lap its time, UTC
 * ticks, era bytes, clean flag, off-track index pairs and trace, all inside the store's atomic
 * write. A null or empty list deletes the file instead. Load reads the same layout, rejects any
 * count, date or range outside its limits, and on any I/O, format or argument error logs a warning
 * and returns an empty list, never a partial one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>
    /// Persisted corner-bests pool: every source lap of one car on one track, so composition
    /// can be re-derived from source laps instead of freezing one answer in a pre-joined
    /// cache. Stored at `tracks/{trackKey}/{carKey}/cornerbests.gtbcb`, gzip, atomic writes,
    /// clamped loading, and a damaged file degrades to an empty pool.
    /// </summary>
    /// <remarks>
    /// Format, version 1, gzip stream:
    ///
    ///   byte[8]   magic = ASCII "GTBCBST\n"
    ///   int32     format version = 1
    ///   int32     source lap count
    ///   per source lap:
    ///     int32     lap time ms
    ///     int64     recorded UTC ticks
    ///     int32     era string byte length, then era string (UTF-8)
    ///     bool      clean
    ///     int32     range count; per range: int32 start, int32 end (frame indices
    ///               into the lap's own trace)
    ///     trace:    as written by LapTraceCodec
    /// </remarks>
    public static class CornerBestFile
    {
        /// <summary>
        /// Load accepts only this exact value; a file carrying any other version is treated as
        /// damaged and yields an empty pool.
        /// </summary>
        public const int FormatVersion = 1;

        /// <summary>
        /// These eight bytes are compared one by one in Load before any other field is trusted.
        /// </summary>
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("GTBCBST\n");
        /// <summary>
        /// The encoder is built without a byte-order mark, and the same instance is handed to
        /// BinaryWriter and BinaryReader so that both sides encode strings the same way.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        // Corruption and size clamps.
        const int MaxLaps = 64;
        /// <summary>
        /// This caps the per-lap allocation in Load: the ranges array holds two ints per range, so
        /// at most 200000 ints.
        /// </summary>
        const int MaxRanges = 100000;
        /// <summary>
        /// Only Load enforces this. Save writes the era at whatever length it has, and Load treats
        /// anything longer than 64 bytes as damage.
        /// </summary>
        const int MaxEraBytes = 64;

        public static string PathFor(TrackKey track, CarIdentity car)
        {
            if (track == null) throw new ArgumentNullException("track");
            if (car == null) throw new ArgumentNullException("car");
            // The track value and car key are joined as given, so two pairs share a file exactly
            // when both strings match.
            return "tracks/" + track.Value + "/" + car.Key + "/cornerbests.gtbcb";
        }

        public static void Save(FileStore store, string path, IList<CornerSourceLap> laps)
        {
            if (store == null) throw new ArgumentNullException("store");
            // An empty pool removes the file rather than writing a zero-lap one, and Load then
            // returns empty through its Exists check.
            if (laps == null || laps.Count == 0)
            {
                store.Delete(path);
                return;
            }
            // Both wrappers pass leaveOpen true, so the store keeps ownership of the output
            // stream. Disposing the GZipStream here flushes the gzip trailer before WriteAtomic
            // completes.
            store.WriteAtomic(path, delegate(Stream output)
            {
                using (var gz = new GZipStream(output, CompressionMode.Compress, true))
                using (var writer = new BinaryWriter(gz, Utf8, true))
                {
                    writer.Write(Magic);
                    writer.Write(FormatVersion);
                    writer.Write(laps.Count);
                    foreach (CornerSourceLap lap in laps)
                    {
                        writer.Write(lap.LapTimeMs);
                        // Times are stored as UTC ticks, and Load rebuilds them with
                        // DateTimeKind.Utc, so a local time is converted before it is written.
                        writer.Write(lap.RecordedUtc.ToUniversalTime().Ticks);
                        // A null era is written with zero length and comes back from Load as "",
                        // not null.
                        byte[] era = Utf8.GetBytes(lap.PhysicsEra ?? "");
                        writer.Write(era.Length);
                        writer.Write(era);
                        writer.Write(lap.Clean);
                        // OffTrackRanges is a flat start/end array, so the count written is the
                        // number of pairs. For example, {10,40,90,120} writes 2 followed by four
                        // ints.
                        writer.Write(lap.OffTrackRanges.Length / 2);
                        foreach (int index in lap.OffTrackRanges) writer.Write(index);
                        LapTraceCodec.Write(writer, lap.Trace);
                    }
                }
            });
        }

        /// <summary>
        /// File problems do not throw. A null store or a missing file gives an empty list.
        /// </summary>
        public static List<CornerSourceLap> Load(FileStore store, string path, CoachLog log)
        {
            var result = new List<CornerSourceLap>();
            if (store == null) return result;
            try
            {
                if (!store.Exists(path)) return result;
                using (Stream input = store.OpenRead(path))
                using (var gz = new GZipStream(input, CompressionMode.Decompress))
                using (var reader = new BinaryReader(gz, Utf8))
                {
                    byte[] magic = reader.ReadBytes(Magic.Length);
                    // ReadBytes returns fewer bytes at end of stream instead of throwing, so a
                    // short read is detected here.
                    if (magic.Length != Magic.Length) throw new InvalidDataException("Not a corner bests file.");
                    for (int i = 0; i < Magic.Length; i++)
                    {
                        if (magic[i] != Magic[i]) throw new InvalidDataException("Not a corner bests file.");
                    }
                    int version = reader.ReadInt32();
                    if (version != FormatVersion) throw new InvalidDataException("Unknown corner bests format " + version + ".");
                    int lapCount = reader.ReadInt32();
                    // Zero is valid here; any count above MaxLaps (64) marks the file as damaged.
                    if (lapCount < 0 || lapCount > MaxLaps) throw new InvalidDataException("Bad corner bests lap count " + lapCount + ".");
                    for (int i = 0; i < lapCount; i++)
                    {
                        int lapTimeMs = reader.ReadInt32();
                        long recordedTicks = reader.ReadInt64();
                        // Checking the range first gives a clear message where the DateTime
                        // constructor would otherwise throw ArgumentOutOfRangeException.
                        if (recordedTicks < DateTime.MinValue.Ticks || recordedTicks > DateTime.MaxValue.Ticks)
                        {
                            throw new InvalidDataException("Bad lap date.");
                        }
                        int eraLength = reader.ReadInt32();
                        if (eraLength < 0 || eraLength > MaxEraBytes) throw new InvalidDataException("Bad era length " + eraLength + ".");
                        byte[] eraBytes = reader.ReadBytes(eraLength);
                        // EndOfStreamException derives from IOException, so a truncated era lands
                        // in the catch below.
                        if (eraBytes.Length != eraLength) throw new EndOfStreamException();
                        bool clean = reader.ReadBoolean();
                        int rangeCount = reader.ReadInt32();
                        if (rangeCount < 0 || rangeCount > MaxRanges) throw new InvalidDataException("Bad off-track range count " + rangeCount + ".");
                        int[] ranges = new int[rangeCount * 2];
                        for (int j = 0; j < ranges.Length; j++) ranges[j] = reader.ReadInt32();
                        LapTrace trace = LapTraceCodec.Read(reader);
                        // Ranges can only be checked after the trace is read because the bound is
                        // the trace's frame count. Each pair needs 0 ≤ start ≤ end < Count; with
                        // 500 frames, (10,499) passes and (10,500) fails.
                        for (int j = 0; j < ranges.Length; j += 2)
                        {
                            if (ranges[j] < 0 || ranges[j + 1] < ranges[j] || ranges[j + 1] >= trace.Count)
                            {
                                throw new InvalidDataException("Bad off-track range.");
                            }
                        }
                        result.Add(new CornerSourceLap(
                            trace,
                            lapTimeMs,
                            new DateTime(recordedTicks, DateTimeKind.Utc),
                            Utf8.GetString(eraBytes),
                            clean,
                            ranges));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ArgumentException || ex is UnauthorizedAccessException)
            {
                (log ?? CoachLog.Null).Warn("Corner bests: " + path + " could not be read and is ignored (" + ex.Message + ")");
                // Laps already added from earlier in the file are discarded, so a damaged file
                // gives all or nothing.
                result.Clear();
            }
            return result;
        }
    }
}
