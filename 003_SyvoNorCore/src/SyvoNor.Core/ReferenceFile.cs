/*
 * Serializes a reference record into a gzip-compressed binary body and parses it back. Write and
 * ReadBody keep the field order in lockstep: magic, version, kind, track, car, timing and
 * metadata, points, per-point speeds, brake markers, then an optional trace handed to
 * LapTraceCodec. Read unwraps gzip, while ReadDecoded takes an already decompressed body; both
 * funnel into ReadBody and turn any exception into null. ReadBody returns null on a wrong magic,
 * version or kind, an unknown track, or out-of-range counts, and strings go through a
 * length-capped reader.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>
    /// The .rdb1 container: a gzip stream over one self-describing binary body. ASCII magic first so a stray
    /// file fails fast and legibly; a version int guards every future field change; strings are
    /// length-prefixed UTF-8.
    /// </summary>
    public static class ReferenceFile
    {
        /// <summary>Bumped on any field change; a reader rejects versions it doesn't know (degrades to none).</summary>
        public const int FormatVersion = 1;

        /// <summary>
        /// Eight bytes, compared one by one at the start of every body; the trailing CR LF is part
        /// of the match.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("GTBREF\r\n");
        /// <summary>
        /// Shared by the writer and both readers so string bytes encode and decode the same way.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        public static void Write(Stream output, ReferenceRecord record)
        {
            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }
            // leaveOpen keeps the caller's stream open. Disposing the writer and then the gzip
            // stream at the end of this block flushes the compressed tail, so the output is
            // complete only after the block exits.
            using (GZipStream gz = new GZipStream(output, CompressionMode.Compress, leaveOpen: true))
            using (BinaryWriter w = new BinaryWriter(gz, Utf8, leaveOpen: true))
            {
                w.Write(Magic);
                w.Write(FormatVersion);
                // Kind and car category are written as single bytes, so their enum values must fit
                // in 0-255.
                w.Write((byte)record.Kind);
                w.Write(record.Track.Value);
                w.Write(record.Track.DisplayName ?? "");
                w.Write(record.Track.CourseCode);
                w.Write(record.Car.Key);
                w.Write(record.Car.CarCode);
                w.Write(record.Car.Name ?? "");
                w.Write(record.Car.Maker ?? "");
                w.Write((byte)record.Car.Category);
                w.Write(record.Car.InCatalog);
                w.Write(record.LapTimeMs);
                // Stored as UTC ticks; the reader rebuilds it with DateTimeKind.Utc.
                w.Write(record.RecordedUtc.ToUniversalTime().Ticks);
                w.Write(record.PhysicsEra ?? "");
                w.Write(record.Source ?? "");
                w.Write(record.AppliedOffsetMetres);
                w.Write(record.LapLength);
                // Each array is preceded by its count so the reader can bound and size it. The
                // reader requires the speed count to be zero or equal to the point count.
                w.Write(record.Points.Length);
                foreach (TracePoint p in record.Points)
                {
                    w.Write(p.X);
                    w.Write(p.Z);
                    w.Write(p.S);
                }
                float[] speeds = record.PointSpeedsMs;
                w.Write(speeds.Length);
                foreach (float v in speeds)
                {
                    w.Write(v);
                }
                w.Write(record.BrakePoints.Length);
                foreach (BrakePoint b in record.BrakePoints)
                {
                    w.Write(b.S);
                    w.Write(b.X);
                    w.Write(b.Z);
                    // Speed, minimum speed, deceleration and peak are narrowed to float, so
                    // round-tripped values lose double precision; position and release stay
                    // doubles.
                    w.Write((float)b.SpeedMs);
                    w.Write((float)b.MinSpeedMs);
                    w.Write((float)b.ZoneDecelMs2);
                    w.Write((float)b.PeakBrakePct);
                    w.Write(b.ReleaseS);
                    w.Write(b.Significant);
                    w.Write(b.CornerId);
                }
                // Presence flag for the optional trace, checked by the reader before it calls the
                // trace codec.
                w.Write(record.Trace != null);
                if (record.Trace != null)
                {
                    LapTraceCodec.Write(w, record.Trace);
                }
            }
        }

        /// <summary>
        /// Null on anything malformed or an unknown version — a corrupt reference must degrade to "no
        /// reference", never throw into the UDP thread (the codec no-throw discipline).
        /// </summary>
        public static ReferenceRecord Read(Stream input)
        {
            if (input == null)
            {
                return null;
            }
            // Any failure in decompression or parsing, including truncated input, comes back as
            // null rather than an exception.
            try
            {
                using (GZipStream gz = new GZipStream(input, CompressionMode.Decompress, leaveOpen: true))
                using (BinaryReader r = new BinaryReader(gz, Utf8, leaveOpen: true))
                {
                    return ReadBody(r);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses an already-decompressed, format-versioned .rdb1 body. Null on malformed or foreign input.
        /// </summary>
        internal static ReferenceRecord ReadDecoded(Stream decoded)
        {
            if (decoded == null)
            {
                return null;
            }
            try
            {
                // Reads the body straight from the given stream without gzip and leaves the stream
                // open.
                using (BinaryReader r = new BinaryReader(decoded, Utf8, leaveOpen: true))
                {
                    return ReadBody(r);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads fields in exactly Write's order; an early null return leaves the stream partly
        /// consumed.
        /// </summary>
        private static ReferenceRecord ReadBody(BinaryReader r)
        {
            // ReadBytes returns fewer bytes at end of stream, so a short file is caught by the
            // length check instead of an exception.
            byte[] magic = r.ReadBytes(Magic.Length);
            if (magic.Length != Magic.Length)
            {
                return null;
            }
            for (int i = 0; i < Magic.Length; i++)
            {
                if (magic[i] != Magic[i])
                {
                    return null;
                }
            }
            // Any version other than the current one returns null, so raising FormatVersion makes
            // files written with the old value unreadable.
            if (r.ReadInt32() != FormatVersion)
            {
                return null;
            }
            // Only the three listed kinds pass; any other byte value returns null.
            ReferenceKind kind = (ReferenceKind)r.ReadByte();
            if (kind != ReferenceKind.OwnBest && kind != ReferenceKind.Composite && kind != ReferenceKind.Captured)
            {
                return null;
            }
            string trackId = ReadBoundedString(r);
            string trackName = ReadBoundedString(r);
            // The stored course code is read only to keep the stream aligned; the track is parsed
            // from its id and name.
            r.ReadInt32(); // course code diagnostics only
            TrackKey track = TrackKey.Parse(trackId, trackName);
            // Never mint a false "course 0" identity for a corrupt file.
            if (track.IsUnknown)
            {
                return null;
            }
            string carKey = ReadBoundedString(r);
            int carCode = r.ReadInt32();
            string carName = ReadBoundedString(r);
            string carMaker = ReadBoundedString(r);
            CarCategory carCategory = (CarCategory)r.ReadByte();
            bool carInCatalog = r.ReadBoolean();
            // The unknown-car key resolves to the shared Unknown instance. Any other key goes
            // through the constructor, which throws on characters outside [a-z0-9-], and the
            // public readers turn that into null.
            CarIdentity car = string.Equals(carKey, CarIdentity.Unknown.Key, StringComparison.Ordinal)
                ? CarIdentity.Unknown
                : new CarIdentity(carKey, carCode, carName, carMaker, carCategory, carInCatalog);
            int lapTimeMs = r.ReadInt32();
            // Ticks are taken as UTC; an out-of-range value throws and becomes null.
            DateTime recordedUtc = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
            string eraPhysics = ReadBoundedString(r);
            string source = ReadBoundedString(r);
            double appliedOffset = r.ReadDouble();
            double lapLength = r.ReadDouble();
            int pointCount = r.ReadInt32();
            // Caps the allocation at two million points so a corrupt count cannot request a huge
            // array.
            if (pointCount < 0 || pointCount > 2000000)
            {
                return null;
            }
            TracePoint[] points = new TracePoint[pointCount];
            for (int i = 0; i < pointCount; i++)
            {
                points[i] = new TracePoint(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
            }
            int speedCount = r.ReadInt32();
            // Speeds are either absent (zero) or one per point. A negative count also fails here,
            // since it cannot equal a non-negative point count.
            if (speedCount != 0 && speedCount != pointCount)
            {
                return null;
            }
            float[] speeds = new float[speedCount];
            for (int i = 0; i < speedCount; i++)
            {
                speeds[i] = r.ReadSingle();
            }
            int pinCount = r.ReadInt32();
            // Brake markers are capped at 10,000 for the same reason.
            if (pinCount < 0 || pinCount > 10000)
            {
                return null;
            }
            BrakePoint[] pins = new BrakePoint[pinCount];
            for (int i = 0; i < pinCount; i++)
            {
                double ps = r.ReadDouble();
                double pinX = r.ReadDouble();
                double pinZ = r.ReadDouble();
                // The four narrowed fields are read as floats and widened, matching the casts in
                // Write.
                double sp = r.ReadSingle();
                double mn = r.ReadSingle();
                double dc = r.ReadSingle();
                double pk = r.ReadSingle();
                double rl = r.ReadDouble();
                bool sig = r.ReadBoolean();
                int cid = r.ReadInt32();
                pins[i] = new BrakePoint(ps, pinX, pinZ, sp, mn, dc, pk, rl, sig, cid);
            }
            LapTrace trace = null;
            // The trace is read only when the presence flag is set; otherwise the record carries
            // none.
            if (r.ReadBoolean())
            {
                trace = LapTraceCodec.Read(r);
            }
            return new ReferenceRecord(
                kind, track, car, lapTimeMs, recordedUtc, eraPhysics, points, speeds, lapLength, pins, trace, source,
                appliedOffset);
        }

        /// <summary>
        /// Decodes the 7-bit length prefix that BinaryWriter writes before a string, then the UTF-8
        /// bytes. Bad input throws InvalidDataException or EndOfStreamException, which the public
        /// readers turn into null.
        /// </summary>
        private static string ReadBoundedString(BinaryReader r)
        {
            // 7-bit length prefix cap so a corrupt file can't ask for 2 GB.
            const int maxBytes = 1 << 16;
            int length = 0;
            int shift = 0;
            while (true)
            {
                // At most five prefix bytes are accepted (shifts 0, 7, 14, 21, 28); a sixth
                // continuation byte throws.
                if (shift > 28)
                {
                    throw new InvalidDataException("Bad string length prefix.");
                }
                byte b = r.ReadByte();
                // Each byte adds seven low bits. For example, bytes 0x96 0x01 give 22 + (1 << 7) =
                // 150.
                length |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    break;
                }
                shift += 7;
            }
            // A fifth byte can set the sign bit, so a negative length is rejected along with any
            // length above 65,536 bytes.
            if (length < 0 || length > maxBytes)
            {
                throw new InvalidDataException("String field too long.");
            }
            if (length == 0)
            {
                return "";
            }
            byte[] bytes = r.ReadBytes(length);
            // A short read means the stream ended inside the string.
            if (bytes.Length != length)
            {
                throw new EndOfStreamException();
            }
            return Utf8.GetString(bytes);
        }
    }
}
