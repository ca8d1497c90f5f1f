using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// One completed lap as the review sees it: the round's observation trace, the car and
    /// track identity, the lap's own geometry, and the lap time with its provenance.
    /// <see cref="RecordedUtc"/> is provenance only.
    /// </summary>
    public sealed class LapRecord
    {
        public string AttemptId { get; internal set; } = "";
        public string AttemptEnd { get; internal set; } = "";
        public string GameContext { get; internal set; } = "gt7";
        public string SegmentContextId { get; internal set; } = "";

        public LapRecord(int lapNumber, CompletedLap geometry, LapTrace trace,
            LapObservations observations, DateTime recordedUtc, string physicsEra)
        {
            LapNumber = lapNumber;
            Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
            Trace = trace ?? throw new ArgumentNullException(nameof(trace));
            Observations = observations ?? throw new ArgumentNullException(nameof(observations));
            RecordedUtc = recordedUtc;
            PhysicsEra = physicsEra ?? "";
            LapTimeMs = -1;
            TimeSource = LapTimeSource.Unknown;
            Flags = LapFlags.None;
            Track = TrackKey.Unknown;
            Car = CarIdentity.Unknown;
        }

        /// <summary>The game's lap counter for this lap.</summary>
        public int LapNumber { get; }
        public CompletedLap Geometry { get; }
        public LapTrace Trace { get; }
        public LapObservations Observations { get; }
        public DateTime RecordedUtc { get; }

        /// <summary>The era identifier in force when this lap was recorded.</summary>
        public string PhysicsEra { get; }

        public int SessionGeneration { get; internal set; }

        public int LapTimeMs { get; set; }
        public LapTimeSource TimeSource { get; set; }
        public LapFlags Flags { get; set; }
        public TrackKey Track { get; set; }
        public CarIdentity Car { get; set; }

        /// <summary>True when every clean flag is set and the lap is neither a replay nor an outlier.</summary>
        public bool IsClean
        {
            get
            {
                return (Flags & LapFlags.CleanMask) == LapFlags.CleanMask &&
                       (Flags & (LapFlags.Replay | LapFlags.Outlier)) == 0;
            }
        }
    }
}
