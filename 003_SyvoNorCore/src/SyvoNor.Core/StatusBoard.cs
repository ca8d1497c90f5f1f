using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// The application's expert-status channel: detectors, cue selection and interpreters
    /// publish typed immutable states here; the plugin UI reads them. Sharing the *interpreted meaning*
    /// (never a reference to mutable engine state) is how the UI can explain exactly what the coach
    /// is basing its advice on.
    /// Values are per-type: one current BrakingState / CueState / classifier status each.
    /// Thread-safe: slots live in a ConcurrentDictionary.
    /// </summary>
    public sealed class StatusBoard
    {
        private long _version;
        private readonly ConcurrentDictionary<Type, object> _slots = new ConcurrentDictionary<Type, object>();

        /// <summary>Current status of type T, or null when none has been published.</summary>
        public T Get<T>() where T : class
        {
            object v;
            return _slots.TryGetValue(typeof(T), out v) ? (T)v : null;
        }

        /// <summary>Replace the current status of type T. Publishing null clears the slot.</summary>
        public void Publish<T>(T status) where T : class
        {
            if (status == null) { object ignored; _slots.TryRemove(typeof(T), out ignored); }
            else _slots[typeof(T)] = status;
            Interlocked.Increment(ref _version); // UI change detection
        }

        /// <summary>Monotonic publish count (lets the UI skip repainting identical content).</summary>
        public long Version { get { return Interlocked.Read(ref _version); } }
    }
}
