using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// Everything the handling detectors read for one clean lap: the trace and its alignment,
    /// the lap events, the per-corner phase windows, the grip envelope, the balance and slip
    /// signals and the pooled thresholds.
    /// </summary>
    internal sealed class DetectionInput
    {
        public LapTrace Trace;
        public AlignedLap Aligned;
        public AlignedLap ReferenceAligned;
        public LapEvent[] Events;
        public List<CornerPhases> Corners;
        public GripEnvelope Envelope;
        public BalanceLap Balance;
        public SlipSignals Slip;
        public HandlingPools Pools;
        public CoachSettings Settings;
        public DrivenAxle Axle;
        public bool DerivativesAllowed;

        /// <summary>Sample period of the trace, seconds.</summary>
        public double Dt => Trace != null && Trace.SampleHz > 0 ? 1.0 / Trace.SampleHz : 1.0 / 60.0;

        /// <summary>Samples spanning the given seconds, at least one.</summary>
        public int Samples(double seconds)
        {
            return Math.Max(1, (int)Math.Round(seconds / Dt));
        }

        public double Speed(int i)
        {
            return Trace.SpeedMs != null && i >= 0 && i < Trace.Count ? Trace.SpeedMs[i] : double.NaN;
        }

        /// <summary>Id of the corner whose segment holds sample i, or -1 when it is not located.</summary>
        public int CornerIdAt(int i)
        {
            CornerPhases c = CornerAt(i);
            return c == null ? -1 : c.Corner.Id;
        }

        /// <summary>Whether sample i lies in a corner excluded from balance guidance.</summary>
        public bool ExcludedAt(int i)
        {
            CornerPhases c = CornerAt(i);
            return c != null && c.Excluded;
        }

        /// <summary>A column that exists and holds values in at least half of its samples.</summary>
        public static bool HasValues(float[] column) { return SteeringBalance.HasValues(column); }

        // Same rule as CornerMap.IndexAt: the last corner whose segment starts at or before the
        // position; before the first boundary the lap's last corner.
        private CornerPhases CornerAt(int i)
        {
            if (Corners == null || Corners.Count == 0 || Aligned == null || i < 0 || i >= Aligned.RefS.Length
                || Aligned.Located[i] == 0 || float.IsNaN(Aligned.RefS[i]))
            {
                return null;
            }
            double s = Aligned.RefS[i];
            CornerPhases found = null;
            CornerPhases last = null;
            foreach (CornerPhases c in Corners)
            {
                if (double.IsNaN(c.Corner.SegmentStartS)) continue;
                if (last == null || c.Corner.SegmentStartS > last.Corner.SegmentStartS) last = c;
                if (c.Corner.SegmentStartS <= s
                    && (found == null || c.Corner.SegmentStartS > found.Corner.SegmentStartS))
                {
                    found = c;
                }
            }
            return found ?? last;
        }
    }
}
