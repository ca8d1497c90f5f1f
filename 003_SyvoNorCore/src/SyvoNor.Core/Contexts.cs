/*
 * Defines the argument objects for the CoachAnalyzer hooks: FrameContext goes to OnFrame, and
 * LapContext goes to OnLapCompleted and OnAttemptCompleted. Both are mutable classes with public
 * fields and no constructors, so every field is null, zero or false until the caller sets it. The
 * AnalysisBag fields let analyzers exchange results keyed by type.
 */
namespace SyvoNor.Core
{
    /// <summary>
    /// Everything an analyzer sees for one telemetry frame.
    /// </summary>
    public sealed class FrameContext
    {
        public TelemetryFrame Frame;
        /// <summary>
        /// VehicleKinematics skips its acceleration-filter update, nose sampling and wheelbase
        /// sampling when the verdict is Duplicate.
        /// </summary>
        public FrameVerdict Verdict;
        public bool IsDuplicate;
        public DerivedChannels Derived;
        public SessionState Session;
        public LocateResult Location;
        public CoachStatus Status;
        public ReferenceRecord Reference;
        public ReferenceLap CueReference;
        public int CueOnsetIndex;
        public int CueStage;
        public double NextBrakeInS;
        public double CueTargetS;
        public double AudioLeadS;
        public double WallTimeMs;
        public double SimTimeMs;
        public int LapNumber;
        public double LapTimeS;
        public bool LapStartedThisFrame;
        public bool PreviousLapValidationPending;
        public bool DerivativesAllowed;
        public double EffectiveHz;
        public TelemetryTier Tier;
        public TelemetryChannels LiveChannels;
        public TelemetryChannels ChannelsMissing;
        public CarIdentity Car;
        public TrackKey Track;
        public CornerPhase Phase;
        public int CornerId;
        public bool ApexPassed;
        public CoachSettings Settings;
        public FeedbackChannel Feedback;
        public StatusBoard Board;
        /// <summary>
        /// AnalysisBag.Get&lt;T&gt; returns null for a type never stored, and Set with null removes
        /// that type's entry.
        /// </summary>
        public AnalysisBag Shared;
    }

    /// <summary>
    /// Everything an analyzer sees for a completed lap or attempt.
    /// </summary>
    public sealed class LapContext
    {
        public LapRecord Lap;
        public AlignedLap Aligned;
        public ReferenceRecord Reference;
        public AlignedLap ReferenceAligned;
        public LapEvent[] Events;
        public CarKinematicsProfile Kinematics;
        public CoachSettings Settings;
        public FeedbackChannel Feedback;
        public StatusBoard Board;
        /// <summary>
        /// Results and Persistent are distinct bags, so a type stored in one cannot be read through
        /// the other.
        /// </summary>
        public AnalysisBag Results;
        public AnalysisBag Persistent;
        public ProfileStore Profiles;
        public FileStore Store;
        public CoachLog Log;
        public TelemetryChannels LiveChannels;
        public bool DerivativesAllowed;
        public double EffectiveHz;
    }
}
