/*
 * Holds a track's corners sorted by segment start, with a lookup by Id, and finds the corner whose
 * segment contains a lap distance. Rebase moves the corners onto a new reference lap. It projects
 * each apex, keeps the old entry, exit and segment offsets, re-sorts the corners by apex, and
 * clamps their starts through CornerClassifier. It then builds a new map, whose constructor sorts
 * again by segment start. The geometry reference and source record can be set internally after
 * construction, and Rebase sets only the geometry reference.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core {
    using static CornerGeometry;

    // Вершины углов петли, отсортированные по границе сегмента, с
    // индексом по Id; длина круга, версия и дата построения.
    public sealed class CornerMap {
        private const double RebaseMaxDistanceM = 60.0;
        private const double AnchorHalfLengthM = 30.0;

        /// <summary>
        /// If Ids repeat, the first corner in segment-start order is stored.
        /// </summary>
        private readonly Dictionary<int, Corner> _byId = new Dictionary<int, Corner>();

        public CornerMap(TrackKey track, Corner[] corners, double lapLength, int version, DateTime builtUtc) {
            Track = track ?? TrackKey.Unknown;
            // Cloning keeps the sort from reordering the caller's array.
            Corner[] sorted = corners == null ? new Corner[0] : (Corner[])corners.Clone();
            Array.Sort(sorted, CompareBySegmentStart);
            Corners = sorted;
            LapLength = lapLength;
            Version = version;
            BuiltUtc = builtUtc;
            foreach (Corner c in sorted) {
                if (!_byId.ContainsKey(c.Id)) {
                    _byId.Add(c.Id, c);
                }
            }
        }

        public TrackKey Track { get; }
        public Corner[] Corners { get; }
        public double LapLength { get; }
        public int Version { get; }
        public DateTime BuiltUtc { get; }

        internal ReferenceLap GeometryReference { get; set; }

        internal ReferenceRecord SourceRecord { get; set; }

        // Индекс угла, в сегмент которого попадает путь s (бинарный поиск
        // по SegmentStartS); до первой границы — последний угол; -1 — нет.
        public int IndexAt(double s) {
            int n = Corners.Length;
            if (n == 0 || !(LapLength > 0.0) || double.IsNaN(s)) {
                return -1;
            }
            // The sort puts NaN starts last, so a NaN on the last corner means at least one corner
            // has no start; lookup then returns -1.
            if (double.IsNaN(Corners[n - 1].SegmentStartS)) {
                return -1;
            }
            s = Wrap(s, LapLength);
            int lo = 0;
            int hi = n - 1;
            int ans = -1;
            while (lo <= hi) {
                int mid = (lo + hi) / 2;
                // Finds the last corner whose start is at or below s. Example with starts 100,
                // 900, 2500 on a 3000 m lap: s=1000 gives index 1, and s=50 gives -1, which
                // becomes the last corner, whose segment wraps past the lap start.
                if (Corners[mid].SegmentStartS <= s) {
                    ans = mid;
                    lo = mid + 1;
                } else {
                    hi = mid - 1;
                }
            }
            return ans < 0 ? n - 1 : ans;
        }

        // Угол по персистентному Id; null — нет такого.
        public Corner ById(int id) {
            Corner c;
            return _byId.TryGetValue(id, out c) ? c : null;
        }

        // v1.md §3.1: перенос углов на новую опору. Апекс проецируется на
        // новую петлю; углы дальше RebaseMaxDistanceM отбрасываются. Окна
        // и граница сегмента переносятся теми же отступами от апекса,
        // брейк-пункт сбрасывается.
        public CornerMap Rebase(ReferenceLap reference, CoachSettings settings) {
            if (reference == null) {
                throw new ArgumentNullException("reference");
            }
            double lapLen = reference.LapLength;
            var moved = new List<Corner>();
            foreach (Corner c in Corners) {
                double s;
                double d;
                // Projection fails when the reference has fewer than two points. Apexes more than
                // 60 m from the new line are dropped, so the map can shrink.
                if (!Project(reference, c.ApexX, c.ApexZ, out s, out d)) {
                    continue;
                }
                if (d > RebaseMaxDistanceM) {
                    continue;
                }
                // при несогласованных полях — отступы по умолчанию
                bool coherentApexes = IsFinite(c.ApexS) && IsFinite(c.EntryS)
                    && IsFinite(c.ExitS) && IsFinite(c.SegmentStartS) && LapLength > 0.0;
                double half = coherentApexes
                    ? Forward(c.EntryS, c.ApexS, LapLength)
                    : AnchorHalfLengthM;
                double exitHalf = coherentApexes
                    ? Forward(c.ApexS, c.ExitS, LapLength)
                    : AnchorHalfLengthM;
                // Without coherent values, the segment start falls back to 50 m before the apex.
                double fromBrake = coherentApexes
                    ? Forward(c.SegmentStartS, c.ApexS, LapLength)
                    : 50.0;
                moved.Add(c.With(
                    entryS: Wrap(s - half, lapLen),
                    apexS: s,
                    exitS: Wrap(s + exitHalf, lapLen),
                    segmentStartS: Wrap(s - fromBrake, lapLen),
                    brakePointIndex: -1));
            }
            // ClampSegmentStarts needs apex order because it reads the previous apex. Version and
            // BuiltUtc carry over unchanged.
            Corner[] built = CornerClassifier.ApexOrder(moved);
            CornerClassifier.ClampSegmentStarts(built, lapLen);
            return new CornerMap(Track, built, lapLen, Version, BuiltUtc) {
                GeometryReference = reference
            };
        }

        // По границе сегмента; углы без границы (NaN) — в конец; затем по Id.
        private static int CompareBySegmentStart(Corner a, Corner b) {
            // Corners with a NaN start go after all others. Equal starts, or two NaNs, are ordered
            // by Id.
            bool aStart = double.IsNaN(a.SegmentStartS);
            bool bStart = double.IsNaN(b.SegmentStartS);
            if (aStart != bStart) {
                return aStart ? 1 : -1;
            }
            if (!aStart) {
                int c = a.SegmentStartS.CompareTo(b.SegmentStartS);
                if (c != 0) {
                    return c;
                }
            }
            return a.Id.CompareTo(b.Id);
        }
    }
}
