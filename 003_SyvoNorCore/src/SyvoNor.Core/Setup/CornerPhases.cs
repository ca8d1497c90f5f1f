using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>A half-open run of trace samples [Start, End).</summary>
    internal struct PhaseWindow
    {
        public int Start;
        public int End;

        public PhaseWindow(int start, int end)
        {
            Start = start;
            End = Math.Max(start, end);
        }
    }

    /// <summary>
    /// One corner of a lap split into its entry, mid and exit sample windows, with its lap and
    /// reference metrics and whether it is excluded from balance guidance.  Where the windows of
    /// neighbouring corners overlap, a shared sample belongs to the corner the car is turning for.
    /// </summary>
    internal sealed class CornerPhases
    {
        public Corner Corner;
        public SpeedBand Band;
        public bool Excluded;
        public string ExcludedReason = "";
        public PhaseWindow Entry;
        public PhaseWindow Mid;
        public PhaseWindow Exit;
        public CornerMetrics Lap;
        public CornerMetrics Reference;

        internal int ApexIndex;
        internal readonly List<int[]> Shared = new List<int[]>(); // start, end, other turn sign, other apex

        /// <summary>Turn sign of the corner: left turns yaw positive.</summary>
        internal int Sign => Corner.Direction == CornerDirection.Left ? 1 : -1;

        public PhaseWindow Window(SetupPhase phase)
        {
            switch (phase)
            {
                case SetupPhase.Entry: return Entry;
                case SetupPhase.Mid: return Mid;
                case SetupPhase.Exit: return Exit;
                case SetupPhase.Any: return new PhaseWindow(Entry.Start, Exit.End);
                default: return new PhaseWindow(0, 0);
            }
        }

        /// <summary>Whether sample i is in the phase window and, inside a window shared with a
        /// neighbour, the car is on this corner's circle (yaw sign; nearer apex when undecided).</summary>
        public bool Owns(SetupPhase phase, LapTrace trace, int i)
        {
            PhaseWindow w = Window(phase);
            if (i < w.Start || i >= w.End) return false;
            foreach (int[] s in Shared)
            {
                if (i < s[0] || i >= s[1]) continue;
                double yaw = trace != null && trace.YawRateRadS != null ? trace.YawRateRadS[i] : double.NaN;
                bool mine = !double.IsNaN(yaw) && Math.Sign(yaw) == Sign;
                bool theirs = !double.IsNaN(yaw) && Math.Sign(yaw) == s[2];
                if (mine != theirs) return mine;
                if (Math.Abs(i - ApexIndex) > Math.Abs(i - s[3])) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Builds the per-corner phase windows of an aligned lap from the corner map: entry from the
    /// corner's entry to two thirds of the way to the apex, mid from there to a third of the way
    /// from apex to exit, exit from there to the corner's exit.
    /// </summary>
    internal static class CornerPhaseWindows
    {
        public static List<CornerPhases> Build(CornerMetricsSet metrics, AlignedLap aligned, LapEvent[] events)
        {
            var list = new List<CornerPhases>();
            if (metrics == null || metrics.Map == null || aligned == null) return list;
            CornerMap map = metrics.Map;
            double length = map.LapLength;
            for (int ci = 0; ci < map.Corners.Length; ci++)
            {
                Corner corner = map.Corners[ci];
                CornerMetrics lap = metrics.Lap != null && ci < metrics.Lap.Length ? metrics.Lap[ci] : null;
                var p = new CornerPhases
                {
                    Corner = corner,
                    Band = SymptomKinds.BandOf(corner.SpeedClass),
                    Lap = lap ?? new CornerMetrics { CornerId = corner.Id },
                    Reference = metrics.Reference != null && ci < metrics.Reference.Length
                        ? metrics.Reference[ci] : null
                };
                if (length > 0 && CornerGeometry.IsFinite(corner.EntryS) && CornerGeometry.IsFinite(corner.ApexS)
                    && CornerGeometry.IsFinite(corner.ExitS))
                {
                    double toApex = CornerGeometry.Forward(corner.EntryS, corner.ApexS, length);
                    double toExit = CornerGeometry.Forward(corner.ApexS, corner.ExitS, length);
                    int a = IndexAt(aligned, corner.EntryS, length);
                    int b = IndexAt(aligned, corner.EntryS + toApex * 2.0 / 3.0, length);
                    int c = IndexAt(aligned, corner.EntryS + toApex + toExit / 3.0, length);
                    int d = IndexAt(aligned, corner.EntryS + toApex + toExit, length);
                    p.Entry = new PhaseWindow(a, b);
                    p.Mid = new PhaseWindow(p.Entry.End, c);
                    p.Exit = new PhaseWindow(p.Mid.End, d);
                    p.ApexIndex = IndexAt(aligned, corner.EntryS + toApex, length);
                }
                if (lap == null || !lap.Valid)
                {
                    p.Excluded = true;
                    p.ExcludedReason = "corner not measured on this lap (off track or not located)";
                }
                else if (p.Exit.End <= p.Entry.Start)
                {
                    p.Excluded = true;
                    p.ExcludedReason = "corner not covered by the lap";
                }
                else if (Overlaps(events, LapEventKind.OffTrack, p.Entry.Start, p.Exit.End - 1))
                {
                    p.Excluded = true;
                    p.ExcludedReason = "off track in the corner";
                }
                list.Add(p);
            }
            // Overlapping spans of neighbouring corners are shared.
            int pairs = list.Count > 2 ? list.Count : list.Count - 1;
            for (int k = 0; k < pairs; k++)
            {
                CornerPhases x = list[k], y = list[(k + 1) % list.Count];
                int start = Math.Max(x.Entry.Start, y.Entry.Start), end = Math.Min(x.Exit.End, y.Exit.End);
                if (end <= start) continue;
                x.Shared.Add(new[] { start, end, y.Sign, y.ApexIndex });
                y.Shared.Add(new[] { start, end, x.Sign, x.ApexIndex });
            }
            return list;
        }

        /// <summary>Whether an event of the kind overlaps samples [start, end].</summary>
        public static bool Overlaps(LapEvent[] events, LapEventKind kind, int start, int end)
        {
            if (events == null) return false;
            foreach (LapEvent e in events)
            {
                if (e != null && e.Kind == kind && e.StartIndex <= end && e.EndIndex >= start) return true;
            }
            return false;
        }

        // First sample at or beyond a lap position; positions past the lap end fall off the trace.
        private static int IndexAt(AlignedLap aligned, double s, double length)
        {
            return s >= length ? aligned.RefS.Length : aligned.IndexAtRefS(s);
        }
    }
}
