/*
 * Wraps one recorded lap and its metadata, checked when it is built. The internal fields hold
 * alignment, metrics, events and passes, and the constructor leaves them null.
 */
using System;

namespace SyvoNor.Core
{
    // One recorded lap that may supply a corner unit's stretch, with the evidence worked out for it.
    public sealed class CornerSourceLap
    {
        internal AlignedLap Aligned;
        internal CornerMetrics[] Metrics;
        internal LapEvent[] Events;
        internal CornerPass[] Passes;

        public CornerSourceLap(LapTrace trace, int lapTimeMs, DateTime recordedUtc,
                               string physicsEra, bool clean, int[] offTrackRanges)
        {
            // A missing trace throws, while a null era becomes an empty string.
            Trace = trace ?? throw new ArgumentNullException("trace");
            LapTimeMs = lapTimeMs;
            RecordedUtc = recordedUtc;
            PhysicsEra = physicsEra ?? "";
            Clean = clean;
            // A null ranges array becomes empty. An odd length throws because the values are read
            // as start/end pairs: [10, 40, 90, 120] gives two ranges.
            OffTrackRanges = offTrackRanges ?? new int[0];
            if (OffTrackRanges.Length % 2 != 0)
                throw new ArgumentException("Off-track ranges come in start/end pairs.", "offTrackRanges");
        }

        public LapTrace Trace { get; private set; }
        public int LapTimeMs { get; private set; }
        public DateTime RecordedUtc { get; private set; }
        public string PhysicsEra { get; private set; }
        public bool Clean { get; private set; }
        public int[] OffTrackRanges { get; private set; }
    }
}
