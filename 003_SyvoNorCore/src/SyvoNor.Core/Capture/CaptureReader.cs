/*
 * Decompresses a gzip capture and turns it back into records. The constructor reads and validates
 * the header at once, so a bad file fails before any record is read. Next then reads one tag byte
 * and its payload per call until the data runs out. ReadFrames wraps this loop and yields only the
 * frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace SyvoNor.Core
{
    /// <summary>Reads a capture file back as a record stream. Deliberately tolerant of
    /// a file that is cut off — a reader accepts EOF anywhere as the end.</summary>
    public sealed class CaptureReader : IDisposable
    {
        private readonly BinaryReader _reader;
        /// <summary>
        /// Once set, Next returns false without touching the stream again.
        /// </summary>
        private bool _ended;

        public CaptureReader(Stream input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            // The GZipStream is opened with leaveOpen false, so disposing this reader also closes
            // the caller's stream.
            _reader = new BinaryReader(new GZipStream(input, CompressionMode.Decompress, leaveOpen: false));
            bool ok = false;
            // The reader is disposed here only when the header fails, since a throwing constructor
            // hands back no object to dispose. End of stream and other IO errors are reported as
            // InvalidDataException.
            try { Header = CaptureFormat.ReadHeader(_reader); ok = true; }
            catch (EndOfStreamException) { throw new InvalidDataException("Not a SyvoNor capture (too short)."); }
            catch (InvalidDataException) { throw; }
            catch (IOException ex) { throw new InvalidDataException("Not a SyvoNor capture: " + ex.Message, ex); }
            finally { if (!ok) _reader.Dispose(); }
        }

        public CaptureHeader Header { get; }

        /// <summary>Next record, or false at the end of the recording — either the
        /// end of the stream or a file cut off mid-record.</summary>
        public bool Next(out CaptureRecord record)
        {
            record = default;
            if (_ended) return false;
            try
            {
                int first = _reader.BaseStream.ReadByte();
                // ReadByte returns -1 only at a clean end between records.
                if (first < 0) return End();
                record.Type = (CaptureRecordType)first;
                switch (record.Type)
                {
                    case CaptureRecordType.Frame:
                        record.Frame = CaptureFormat.ReadFrame(_reader);
                        return true;
                    case CaptureRecordType.Marker:
                        record.Utc = new DateTime(_reader.ReadInt64(), DateTimeKind.Utc);
                        record.Text = _reader.ReadString();
                        return true;
                    case CaptureRecordType.Info:
                        record.Utc = new DateTime(_reader.ReadInt64(), DateTimeKind.Utc);
                        record.Text = _reader.ReadString();
                        record.Value = _reader.ReadString();
                        return true;
                    default:
                        // InvalidDataException is not an IOException, so an unknown tag escapes
                        // the catch blocks below and reaches the caller instead of ending the
                        // stream quietly.
                        throw new InvalidDataException($"Unknown capture record type {first}.");
                }
            }
            catch (EndOfStreamException) { return End(); }
            catch (IOException) { return End(); }
        }

        /// <summary>Every telemetry frame in the recording, in order.</summary>
        public static IEnumerable<TelemetryFrame> ReadFrames(Stream input)
        {
            // The iterator runs nothing until the first MoveNext, so header errors surface during
            // enumeration, and the using block closes the input when enumeration ends or is
            // abandoned.
            using (var reader = new CaptureReader(input))
            {
                while (reader.Next(out CaptureRecord record))
                    if (record.Type == CaptureRecordType.Frame) yield return record.Frame;
            }
        }

        public void Dispose() => _reader.Dispose();

        private bool End()
        {
            _ended = true;
            return false;
        }
    }
}
