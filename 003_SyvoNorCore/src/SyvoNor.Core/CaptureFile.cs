using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace SyvoNor.Core
{
    /// Captured telemetry file identity: the header fields (format version,
    /// creation time in UTC, plugin and host-application versions, a user note,
    /// and the number of fields per record).
    public sealed class CaptureHeader
    {
        public CaptureHeader(int formatVersion, DateTime createdUtc, string pluginVersion, string simHubVersion, string note, int frameFieldCount)
        {
            FormatVersion = formatVersion;
            CreatedUtc = createdUtc;
            PluginVersion = pluginVersion ?? "";
            SimHubVersion = simHubVersion ?? "";
            Note = note ?? "";
            FrameFieldCount = frameFieldCount;
        }

        /// The file's format version.
        public int FormatVersion { get; }
        /// The capture start time in UTC.
        public DateTime CreatedUtc { get; }
        /// The plugin version the file was written with.
        public string PluginVersion { get; }
        /// The SimHub product version the file was written with.
        public string SimHubVersion { get; }
        /// The user note attached to the capture; empty when none was given.
        public string Note { get; }
        /// How many properties each CaptureRecord carries.
        public int FrameFieldCount { get; }
    }

    /// Captured telemetry IO over a caller-owned stream.
    public static class CaptureFile
    {
        /// Writes a complete captured file to `output`: the header and every
        /// record from `records` in order, in one gzip member; `output` is left
        /// open for the caller to close.
        public static void Write(Stream output, CaptureHeader header, IEnumerable<CaptureRecord> records)
        {
            if (output == null) throw new ArgumentNullException("output");
            if (header == null) throw new ArgumentNullException("header");
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
            using (var writer = new BinaryWriter(gzip))
            {
                CaptureFormat.WriteHeader(writer, header);
                if (records == null) return;
                foreach (var record in records) CaptureFormat.WriteRecord(writer, record);
            }
        }
    }
}
