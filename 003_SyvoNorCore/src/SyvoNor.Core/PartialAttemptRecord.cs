/*
 * Reads one stored incomplete attempt from a FileStore into a PartialAttemptRecord and turns
 * malformed or unreadable input into null instead of an exception. Load checks the file size, a
 * text tag and version 1, then reads the metadata strings through Text, the fixed-width fields,
 * the onset list and finally the trace through LapTraceCodec. Fields are read in a fixed order, so
 * that order is the file layout. PartialAttemptStatus is a separate plain view the observer fills
 * in.
 */
using System;
using System.IO;
using System.Text;

namespace SyvoNor.Core
{
    // The stored record of an incomplete attempt: its metadata, brake onsets and trace.
    public sealed class PartialAttemptRecord
    {
        public string SourceId { get; internal set; }
        public string EndReason { get; internal set; }
        public string Track { get; internal set; }
        public string Car { get; internal set; }
        public string PhysicsEra { get; internal set; }
        public string GameContext { get; internal set; }
        public DateTime RecordedUtc { get; internal set; }
        public int ElapsedMs { get; internal set; }
        public LapTimeSource TimeSource { get; internal set; }
        public LapFlags Flags { get; internal set; }
        public double[] Onsets { get; internal set; }
        public LapTrace Trace { get; internal set; }
    }

    public static class PartialAttemptFile
    {
        public static PartialAttemptRecord Load(FileStore store, string path)
        {
            // IO, format, argument and access errors all become null; any other exception type
            // still propagates to the caller.
            try
            {
                long size = store.SizeOf(path);
                // The cap is 256L << 20 = 268,435,456 bytes; the L keeps the shift in long
                // arithmetic.
                if (size <= 0 || size > (256L << 20)) return null;
                using (var stream = store.OpenRead(path))
                using (var r = new BinaryReader(stream, Encoding.UTF8))
                {
                    if (Text(r) != "GTBATTEMPT" || r.ReadInt32() != 1) return null;
                    var record = new PartialAttemptRecord
                    {
                        SourceId = Text(r),
                        EndReason = Text(r),
                        Track = Text(r),
                        Car = Text(r),
                        PhysicsEra = Text(r),
                        GameContext = Text(r),
                        RecordedUtc = new DateTime(r.ReadInt64(), DateTimeKind.Utc),
                        ElapsedMs = r.ReadInt32(),
                        TimeSource = (LapTimeSource)r.ReadInt32(),
                        Flags = (LapFlags)r.ReadInt32()
                    };
                    int onsets = r.ReadInt32();
                    // The count must lie in 0..10000, the flags must say partial and not complete,
                    // and SourceId must be exactly 32 characters.
                    if (onsets < 0 || onsets > 10000
                        || (record.Flags & LapFlags.PartialAttempt) == 0
                        || (record.Flags & LapFlags.Complete) != 0
                        || record.SourceId.Length != 32) return null;
                    record.Onsets = new double[onsets];
                    for (int i = 0; i < onsets; i++)
                    {
                        double v = r.ReadDouble();
                        // A NaN, infinite or negative onset rejects the whole record, not just
                        // that entry.
                        if (double.IsNaN(v) || double.IsInfinity(v) || v < 0) return null;
                        record.Onsets[i] = v;
                    }
                    // The trace uses whatever bytes follow the last onset.
                    record.Trace = LapTraceCodec.Read(r);
                    return record;
                }
            }
            catch (IOException) { return null; }
            catch (InvalidDataException) { return null; }
            catch (ArgumentException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// The length is a prefix of 7 bits per byte, low group first, where a set high bit means
        /// another byte follows. For example, 0x85 0x01 gives 5 | (1 &lt;&lt; 7) = 133.
        /// </summary>
        private static string Text(BinaryReader r)
        {
            int length = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = r.ReadByte();
                length |= (b & 0x7F) << shift;
                if ((b & 0x80) != 0) continue;
                // A fifth byte can overflow the int into a negative value, which this check
                // rejects along with lengths over 2048.
                if (length < 0 || length > 2048) throw new InvalidDataException("Attempt metadata too long");
                byte[] data = r.ReadBytes(length);
                // A short read throws EndOfStreamException, an IOException, so Load returns null.
                if (data.Length != length) throw new EndOfStreamException();
                // The strict decoder throws on invalid UTF-8, and Load catches that as an
                // ArgumentException.
                return new UTF8Encoding(false, true).GetString(data);
            }
            // This is reached only when all five bytes have the continuation bit set.
            throw new InvalidDataException("Attempt metadata length invalid");
        }
    }

    // What the partial-attempt observer reports: source, confidence, coverage,
    // whether it is armed and what it is waiting for.
    public sealed class PartialAttemptStatus
    {
        public string SourceId { get; set; } = "";
        public string Confidence { get; set; } = "None";
        public double CoverageM { get; set; }
        public bool Armed { get; set; }
        public string WaitingReason { get; set; } = "Drive a clean segment with a brake point";
        public bool SessionLocal { get; set; } = true;
    }
}
