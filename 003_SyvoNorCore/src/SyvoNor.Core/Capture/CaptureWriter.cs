/*
 * Records frames, markers and info pairs to a gzip capture through a producer/consumer queue.
 * Append, Mark and Info enqueue a record and set an AutoResetEvent. A background thread opens the
 * gzip stream, writes the header and drains the queue each time it wakes. Dispose sets the
 * stopping flag, wakes the thread and waits for a final drain, after which the gzip, counting and
 * output streams are closed. The shared counters change through Interlocked, so the statistics can
 * be read from any thread while recording.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>Serialises a record stream to a gzip-compressed capture file off the
    /// thread that produces the frames: the producer only enqueues, it never writes.</summary>
    public sealed class CaptureWriter : IDisposable
    {
        /// <summary>If the disk cannot keep up the queue is bounded, not unbounded —
        /// frames past this cap are dropped and counted.</summary>
        private const int MaxQueuedFrames = 3600; // ~26 s of a 140 Hz feed

        private readonly CaptureHeader _header;
        private readonly CoachLog _log;
        /// <summary>
        /// Only frame records count toward _queuedFrames and the cap; markers and info records are
        /// queued without limit.
        /// </summary>
        private readonly ConcurrentQueue<CaptureRecord> _queue = new ConcurrentQueue<CaptureRecord>();
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private readonly CountingStream _counter;
        private readonly Thread _thread;
        private BinaryWriter _writer;
        private int _queuedFrames;
        private long _framesWritten;
        private long _framesDropped;
        private volatile bool _stopping;
        private bool _disposed;
        /// <summary>
        /// Set by the writer thread when a write throws; after that, Append counts each frame as
        /// dropped instead of queueing it.
        /// </summary>
        private volatile bool _failed;

        public CaptureWriter(Stream output, CaptureHeader header, CoachLog log)
        {
            if (output == null) throw new ArgumentNullException(nameof(output));
            _header = header ?? throw new ArgumentNullException(nameof(header));
            _log = log ?? CoachLog.Null;
            // The counter sits between gzip and output, so this writer owns output and closes it
            // when the thread finishes.
            _counter = new CountingStream(output);
            _thread = new Thread(Loop)
            {
                IsBackground = true, Name = "SyvoNor.Capture", Priority = ThreadPriority.BelowNormal,
            };
            // A failure on the writer thread, including while writing the header, appears only in
            // the log and in FramesDropped, never as an exception from this class.
            _thread.Start();
        }

        /// <summary>Enqueue one frame. Cheap and never blocks — the only call a producer
        /// makes while a recording is running.</summary>
        public void Append(in TelemetryFrame frame)
        {
            if (_stopping) return;
            if (_failed) { Interlocked.Increment(ref _framesDropped); return; }
            // Incrementing first and backing out on overflow reserves a slot without a lock. With
            // 3600 frames queued, the next increment returns 3601, which is over the cap, so the
            // count returns to 3600 and the frame is dropped.
            if (Interlocked.Increment(ref _queuedFrames) > MaxQueuedFrames)
            {
                Interlocked.Decrement(ref _queuedFrames);
                Interlocked.Increment(ref _framesDropped);
                return;
            }
            _queue.Enqueue(new CaptureRecord { Type = CaptureRecordType.Frame, Frame = frame });
            _signal.Set();
        }

        public void Mark(string text)
        {
            if (_stopping) return;
            _queue.Enqueue(new CaptureRecord { Type = CaptureRecordType.Marker, Utc = DateTime.UtcNow, Text = text ?? "" });
            _signal.Set();
        }

        public void Info(string key, string value)
        {
            if (_stopping) return;
            _queue.Enqueue(new CaptureRecord { Type = CaptureRecordType.Info, Utc = DateTime.UtcNow, Text = key ?? "", Value = value ?? "" });
            _signal.Set();
        }

        public long FramesWritten => Interlocked.Read(ref _framesWritten);
        public long FramesDropped => Interlocked.Read(ref _framesDropped);
        /// <summary>
        /// Gzip buffers its output, so this lags behind the queued data and reaches its final value
        /// only once the stream is closed.
        /// </summary>
        public long BytesWritten => _counter.Written;

        /// <summary>Stop the writer and flush what is queued. Safe to call more than once.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _stopping = true;
            _signal.Set();
            // If the join times out, the thread keeps running; IsBackground stops it from holding
            // the process open.
            if (!_thread.Join(5000)) _log.Warn("capture writer did not finish within 5 s");
        }

        private void Loop()
        {
            try
            {
                var compressed = new GZipStream(_counter, CompressionLevel.Fastest, leaveOpen: false);
                _writer = new BinaryWriter(compressed);
                CaptureFormat.WriteHeader(_writer, _header);
                do
                {
                    // The 200 ms timeout limits how long a missed or merged signal can delay a
                    // drain or the check of _stopping.
                    _signal.WaitOne(200);
                    WritePending();
                } while (!_stopping);
                // This extra drain picks up records queued between the last pass and the moment
                // the stop flag was seen.
                WritePending();
                // The GZip dispose writes the terminating member and flushes the counter.
            }
            catch (Exception ex)
            {
                _failed = true;
                _log.Error("capture writer failed: " + ex.Message);
            }
            finally
            {
                // Disposing the writer closes gzip, which writes its trailer through the counter
                // into output. The counter is disposed as well, to cover the case where the writer
                // was never created.
                try { _writer?.Dispose(); } catch (Exception) { /* the underlying stream is gone */ }
                try { _counter.Dispose(); } catch (Exception) { /* the underlying stream is gone */ }
                if (_failed)
                {
                    // Count out what will never reach the disk so the numbers stay honest.
                    while (_queue.TryDequeue(out CaptureRecord rec))
                        if (rec.Type == CaptureRecordType.Frame)
                        {
                            Interlocked.Decrement(ref _queuedFrames);
                            Interlocked.Increment(ref _framesDropped);
                        }
                }
            }
        }

        private void WritePending()
        {
            while (_queue.TryDequeue(out CaptureRecord record))
            {
                CaptureFormat.WriteRecord(_writer, record);
                if (record.Type == CaptureRecordType.Frame)
                {
                    Interlocked.Decrement(ref _queuedFrames);
                    Interlocked.Increment(ref _framesWritten);
                }
            }
        }

        /// <summary>Counts bytes after gzip so the recording's size can be shown.</summary>
        private sealed class CountingStream : Stream
        {
            private readonly Stream _inner;
            private long _written;
            public CountingStream(Stream inner) => _inner = inner;
            public long Written => Interlocked.Read(ref _written);

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }
            public override void Flush() => _inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count)
            {
                _inner.Write(buffer, offset, count);
                // The count is added only after the inner write succeeds, and it uses Interlocked
                // because Written is read from other threads.
                Interlocked.Add(ref _written, count);
            }
            protected override void Dispose(bool disposing)
            {
                if (disposing) _inner.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
