/*
 * Counts delivery outcomes and named stages in one dictionary guarded by a lock. Snapshot returns
 * a copy sorted by key.
 */
using System.Collections.Generic;
using System.Linq;

namespace SyvoNor.Core
{
    /// <summary>Bounded sanitized outcome and general diagnostic family counters for one session.</summary>
    public sealed class FeedbackOutcomes
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>();
        internal void Record(FeedbackDeliveryState state, string reason)
        {
            // The key is the state name, followed by ": reason" when a reason is given.
            var key = state + (string.IsNullOrEmpty(reason) ? "" : ": " + reason);
            // Once there are more than 128 keys, an unseen key is counted under "state: other",
            // while keys already present keep counting.
            lock (_gate) { if (_counts.Count > 128 && !_counts.ContainsKey(key)) key = state + ": other"; int c; _counts.TryGetValue(key, out c); _counts[key] = c + 1; }
        }
        internal void Stage(string name) { lock (_gate) { int c; _counts.TryGetValue(name, out c); _counts[name] = c + 1; } }
        public KeyValuePair<string, int>[] Snapshot() { lock (_gate) return _counts.OrderBy(p => p.Key).ToArray(); }
    }
}
