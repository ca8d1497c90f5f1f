using System;
using System.Collections.Generic;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// The bounded hand-off between the fixed-rate telemetry poll (producer) and lap-compute work
    /// (consumer). The poll thread must never block on lap persistence (disk) and lap scoring must
    /// never delay a frame. The producer posts work (non-blocking; the queue is bounded and never
    /// grows without limit) and the consumer runs it in order, off the caller's thread.
    /// </summary>
    public abstract class WorkQueue : IDisposable
    {
        /// <summary>Enqueue work without blocking. A full queue drops its oldest item (reference
        /// freshness beats completeness for this consumer). Posting after Dispose is a no-op.</summary>
        public abstract void Post(Action work);

        /// <summary>Work items queued or currently executing (diagnostics; may be momentarily stale).</summary>
        public abstract int Pending { get; }

        /// <summary>Wait until everything currently queued has finished, up to the timeout. Tests and
        /// graceful shutdown only — never call this from the poll thread.</summary>
        public abstract bool Drain(int timeoutMs);

        public abstract void Dispose();
    }

    /// <summary>
    /// Runs posted work immediately on the caller's thread, in order. For tests and deterministic
    /// offline replays; the production host uses <see cref="BackgroundWorkQueue"/>.
    /// </summary>
    public sealed class InlineWorkQueue : WorkQueue
    {
        private readonly CoachLog _log;

        public InlineWorkQueue(CoachLog log) { _log = log ?? CoachLog.Null; }

        public override void Post(Action work)
        {
            if (work == null) return;
            try { work(); } catch (Exception ex) { _log.Error("work item failed: " + ex); }
        }

        public override int Pending { get { return 0; } }
        public override bool Drain(int timeoutMs) { return true; }
        public override void Dispose() { }
    }

    /// <summary>
    /// A single background thread fed by a bounded queue. Work posted after Dispose is discarded;
    /// everything posted before Dispose is still executed before the worker exits.
    /// </summary>
    public sealed class BackgroundWorkQueue : WorkQueue
    {
        private readonly CoachLog _log;
        private readonly int _maxPending;
        private readonly Queue<Action> _queue = new Queue<Action>();
        private readonly object _gate = new object();
        private readonly Thread _thread;
        private bool _running;
        private bool _stopping;
        private int _dropped;

        public BackgroundWorkQueue(CoachLog log, int maxPending = 16)
        {
            _log = log ?? CoachLog.Null;
            _maxPending = Math.Max(1, maxPending);
            _thread = new Thread(Loop)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,   // queued lap work must never starve the poll
                Name = "SyvoNor.LapWorker",
            };
            _thread.Start();
        }

        public override void Post(Action work)
        {
            if (work == null) return;
            var dropped = false;
            lock (_gate)
            {
                if (_stopping) return;
                if (_queue.Count >= _maxPending) { _queue.Dequeue(); dropped = true; _dropped++; }
                _queue.Enqueue(work);
                Monitor.PulseAll(_gate);
            }
            // Log outside the gate.
            if (dropped) _log.Warn("lap worker queue full: dropped the oldest work item (" + _dropped + " so far)");
        }

        public override int Pending { get { lock (_gate) return _queue.Count + (_running ? 1 : 0); } }

        public override bool Drain(int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMs));
            lock (_gate)
            {
                while (_queue.Count > 0 || _running)
                {
                    var remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero) return false;
                    Monitor.Wait(_gate, remaining);
                }
                return true;
            }
        }

        public override void Dispose()
        {
            lock (_gate)
            {
                if (_stopping) return;
                _stopping = true;
                Monitor.PulseAll(_gate);
            }
            _thread.Join(2000); // bounded so a wedged item cannot hang plugin shutdown
        }

        private void Loop()
        {
            while (true)
            {
                Action next;
                lock (_gate)
                {
                    while (_queue.Count == 0 && !_stopping) Monitor.Wait(_gate);
                    if (_queue.Count == 0) { Monitor.PulseAll(_gate); break; }   // stopping, drained
                    next = _queue.Dequeue();
                    _running = true;
                }
                try { next(); }
                catch (Exception ex) { _log.Error("lap worker item failed: " + ex); }
                lock (_gate) { _running = false; Monitor.PulseAll(_gate); }      // wake Drain waiters
            }
        }
    }
}
