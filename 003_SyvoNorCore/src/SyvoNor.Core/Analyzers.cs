using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// A type-keyed bag of shared analysis results: one instance per type.
    /// </summary>
    public sealed class AnalysisBag
    {
        /// <summary>
        /// Keyed by the exact static type argument, so a value stored through Set&lt;Derived&gt; is
        /// not found by Get&lt;Base&gt;. Each type holds at most one value.
        /// </summary>
        private readonly Dictionary<Type, object> _items = new Dictionary<Type, object>();

        /// <summary>The stored instance of <typeparamref name="T"/>, or null.</summary>
        public T Get<T>() where T : class
        {
            object value;
            if (!_items.TryGetValue(typeof(T), out value)) return default(T);
            return (T)value;
        }

        /// <summary>Stores <paramref name="value"/>; null removes the entry.</summary>
        public void Set<T>(T value) where T : class
        {
            if (value == null)
            {
                _items.Remove(typeof(T));
                return;
            }
            _items[typeof(T)] = value;
        }

        /// <summary>
        /// True only when an entry for T existed.
        /// </summary>
        public bool Remove<T>() where T : class => _items.Remove(typeof(T));

        public void Clear() => _items.Clear();
    }

    /// <summary>
    /// Base class of the coaching analyzers: every hook is optional.
    /// </summary>
    public abstract class CoachAnalyzer
    {
        public abstract string Name { get; }

        /// <summary>Telemetry channels the analyzer needs; none by default.</summary>
        public virtual TelemetryChannels RequiredChannels => TelemetryChannels.None;

        /// <summary>Run order; lower runs first.</summary>
        public virtual int Order => 500;

        /// <summary>
        /// Every hook defaults to a no-op, so a subclass overrides only the ones it uses.
        /// </summary>
        public virtual void OnAttached(CoachServices services) { }
        public virtual void OnSessionReset() { }
        public virtual void OnReferenceChanged(ReferenceRecord reference) { }
        public virtual void OnFrame(FrameContext ctx) { }
        public virtual void OnLapCompleted(LapContext ctx) { }
        public virtual void OnAttemptCompleted(LapContext ctx) { }
    }
}
