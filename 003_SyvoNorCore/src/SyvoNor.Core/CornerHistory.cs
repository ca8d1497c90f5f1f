/*
 * Keeps per-corner lap samples keyed by corner id. Each Add trims the list to the keep value
 * passed in that call. Last and After return the newest entries, oldest first, as new lists, so
 * callers can't change what is stored.
 */
using System.Collections.Generic;

namespace SyvoNor.Core {
    // Потеря угла и дельты скорости на круг по каждому углу; хранит
    // не более keep последних записей на угол.
    internal sealed class CornerHistory {
        internal sealed class Sample {
            public EvidenceSample Evidence;
            public int LapNumber;
            // потеря угла на круг, с
            public double LossS;
            public double EntryDeltaKmh;
            public double MinDeltaKmh;
            public double ExitDeltaKmh;
            // смещение апекса, м
            public double ApexShiftM;
        }

        /// <summary>
        /// Each list is in insertion order, with the oldest entry first.
        /// </summary>
        private readonly Dictionary<int, List<Sample>> _byCorner = new Dictionary<int, List<Sample>>();

        public void Add(int cornerId, Sample sample, int keep) {
            List<Sample> list;
            if (!_byCorner.TryGetValue(cornerId, out list)) {
                list = new List<Sample>();
                _byCorner.Add(cornerId, list);
            }
            list.Add(sample);
            // The oldest entries are dropped. keep may differ between calls, and keep 0 empties
            // the list.
            if (list.Count > keep) {
                list.RemoveRange(0, list.Count - keep);
            }
        }

        // Последние count записей угла.
        public List<Sample> Last(int cornerId, int count) {
            var result = new List<Sample>();
            List<Sample> list;
            if (!_byCorner.TryGetValue(cornerId, out list)) {
                return result;
            }
            // A count of zero or less returns an empty list.
            for (int i = System.Math.Max(0, list.Count - count); i < list.Count; i++) {
                result.Add(list[i]);
            }
            return result;
        }

        // Последние count записей угла с кругов после afterLap.
        public List<Sample> After(int cornerId, int afterLap, int count) {
            var result = new List<Sample>();
            List<Sample> list;
            if (!_byCorner.TryGetValue(cornerId, out list)) {
                return result;
            }
            // Filtering is by LapNumber, then the result is trimmed to its last count entries in
            // insertion order.
            foreach (Sample s in list) {
                if (s.LapNumber > afterLap) {
                    result.Add(s);
                }
            }
            if (result.Count > count) {
                result.RemoveRange(0, result.Count - count);
            }
            return result;
        }

        public void Clear() {
            _byCorner.Clear();
        }
    }
}
