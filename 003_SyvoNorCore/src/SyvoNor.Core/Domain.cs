/*
 * Declares the core library's shared vocabulary: enums for coaching, feedback, evidence, journal,
 * practice, reference and setup states, a few small mutable structs, and static classes of
 * constants for schema versions, rule versions and size limits. Nothing here holds behaviour or
 * state. Each enum member without an explicit value takes its position in declaration order,
 * counting from zero. Inserting or reordering members therefore changes the number that any stored
 * or compared integer form refers to.
 */
namespace SyvoNor.Core
{
    public enum AbsSetting{Unknown,Off,Weak,Default}
    public enum AdaptiveBrakingMode{Off,Observe,Adapt}
    /// <summary>
    /// Declared const, so the value is copied into every assembly that reads it at compile time,
    /// and a change reaches those assemblies only after they are rebuilt.
    /// </summary>
    public static class AdaptiveContract{public const int SchemaVersion=1;}
    public enum AdaptiveDecisionKind{CandidateObserved,TestStarted,Retained,Reverted,Suspended,ContextChanged,ManualRevert,Reset}
    public enum AdaptiveUnitState{Observing,Testing,Retained,Reverted,Suspended}
    public enum AdviceConfidence{Low,Medium,High,NotApplicable}
    public enum AdviceStatus{Proposed,Applied,Skipped,Verifying,Improved,NoChange,Worse,Reverted,Pending}
    public enum AssistLevel{Unknown,Off,Weak,Strong}
    public enum AssistToggle{Unknown,Off,On}
    public enum AttemptExclusion{None,Replay,NotDriven,ResetOrJump,TimingUnusable,SparseTelemetry,PassNotValid,OffLine,Incident,OnsetUnknown,NonFinite,CueTargetChanged,CueTargetUnknown,EntrySpeedDiffers,CueMuted}
    internal enum BalanceSource{None,RoadWheel,SteeringWheel}
    public enum BrakeGrade{None,Good,Early,Late,VeryEarly,VeryLate,Missed}
    public enum CoachStatus{Idle,NoReference,Paused,Armed,Lost}
    /// <summary>
    /// Mutable struct: assigning or passing it copies all four fields, so changing a copy leaves
    /// the original untouched.
    /// </summary>
    internal struct CornerBalancePoint{public int CornerId;public SpeedClass Class;public double ApexSpeedMs;public double BalanceDeg;}
    public enum CornerDirection{Left,Right}
    public enum CornerPhase{Unknown,Straight,Braking,Entry,Mid,Exit}
    public enum CornerType{Brake,Lift,Flat,Kink,Unknown}
    public enum Cue{Short,Long}
    public enum CueAssociationKind{Unknown,Attributed,Ambiguous}
    public enum CueAudioState{Unknown,Scheduled,Requested,Delivered,NotPlayed,Failed}
    public enum CueKind{BrakeCountdown,Message}
    public enum CueMarkerCapture{None,Buffered,SaveFailed}
    public enum CueMarkerCategory{Unsorted,Early,Late,Missing,Distracting,Other}
    public enum CueMarkerResult{None,Marked,MarkedUncertain,Bounce,Overflow,Disabled,NoTelemetry,Unavailable}
    public enum DashboardLayout{RaceDisplay,CockpitPanel,PitWall}
    public enum Earcon{None,OnTarget,TargetMoved,Attention}
    public enum EvidenceConfidence{None,Low,Medium,High}
    public enum EvidenceKind{Recommendation,Decision}
    /// <summary>
    /// None sits last with value 7, so a default or uninitialised EvidenceProducer is
    /// AdaptiveBraking (0), not None.
    /// </summary>
    public enum EvidenceProducer{AdaptiveBraking,Corner,Throttle,BrakeTechnique,Other,BrakeGrade,Practice,None}
    public enum EvidenceSupport{Supported,Insufficient,Unsupported,Withheld,Uncontrolled,NotProduced,NotApplicable}
    public enum FeedbackDeliveryMode{None,DisplayOnly,Speech,Earcon}
    public enum FeedbackDeliveryState{Produced,Queued,Suppressed,Expired,Displayed,PlaybackStarted,PlaybackCompleted,PlaybackFailed,PlaybackInterrupted,PlaybackUnobserved}
    /// <summary>
    /// In default(FeedbackGate) every bool is false, MsUntilBlackout is 0 and Reason is null, not
    /// an empty string.
    /// </summary>
    public struct FeedbackGate{public bool InBlackout;public double MsUntilBlackout;public bool Stationary;public bool Driving;public string Reason;}
    public enum FeedbackPriority{Correction,Advice,Info,Praise}
    public enum FeedbackTopic{BrakePoint,BrakeTechnique,Throttle,CornerEntry,CornerExit,Setup,Reference,System,Guidance}
    /// <summary>
    /// Values follow declaration order (Off 0, KeyCorrections 1, All 2, Medium 3), so ordering by
    /// number places Medium above All.
    /// </summary>
    public enum FeedbackVerbosity{Off,KeyCorrections,All,Medium}
    public enum FeedbackWindow{DrivingGap,Stationary,Any}

    /// <summary>
    /// Each phrase is const, so its text is inlined wherever it is read, and any ordinal comparison
    /// against it depends on exact spelling and case.
    /// </summary>
    internal static class HandlingEvidence
    {
        internal const string RearCloserToLocking="rear wheels closer to locking";
        internal const string FrontCloserToLocking="front wheels closer to locking";
        internal const string InsideWheelSpin="inside wheel spinning";
        internal const string FrontBottoming="front bottoming";
        internal const string RearBottoming="rear bottoming";
    }

    public interface IBeepPlayer{void Play(Cue cue);}
    public interface IClipSynthesizer{byte[] Synthesize(string text,VoiceSynthesisSettings settings);}

    public static class JournalContract
    {
        public const int SchemaVersion=1;
        public const int RuleVersion=3;
        /// <summary>
        /// Per-session caps on counts of laps, evidence items, deliveries and annotations; these
        /// constants only state the numbers, and nothing in this file enforces them.
        /// </summary>
        public const int MaxLapsPerSession=400;
        public const int MaxEvidencePerSession=1500;
        public const int MaxDeliveriesPerSession=1500;
        public const int MaxAnnotationsPerSession=500;
    }
    public enum JournalEndReason{None,SessionReset,GameStopped,TrackOrCarChanged,EndedByDriver,PluginStopped,Interrupted,SizeLimit}
    public enum JournalFileProblem{None,Missing,Damaged,NewerVersion}
    public enum JournalIdentitySource{Telemetry,Driver}
    public enum JournalSessionState{Open,Closed,Incomplete}
    public enum OnsetCueMode{Full,LongOnly}
    /// <summary>
    /// Off is last with value 3, so default(PersonalityLevel) is Low rather than Off.
    /// </summary>
    public enum PersonalityLevel{Low,Balanced,High,Off}
    /// <summary>
    /// default(PhaseBalance) has Samples 0 and every measure 0, so Samples is what tells an empty
    /// instance apart from one with measured zeros.
    /// </summary>
    internal struct PhaseBalance{public int Samples;public double MedianExcessRad;public double RobustT;public double LongestUndersteerS;public double LongestOversteerS;}
    public enum PhraseTarget{None,Corner,BrakePoint,CornerCount}
    /// <summary>
    /// None is last with value 4, so default(PracticeFamily) is BrakeTargetConsistency.
    /// </summary>
    public enum PracticeFamily{BrakeTargetConsistency,BrakeReleaseSmoothness,ThrottlePickupConsistency,CornerEntrySpeedVariability,None}
    public enum PracticeState{Idle,CollectingBaseline,Ready,Active,Paused,Reviewing,Completed,Cancelled}
    public enum ReferenceKind{OwnBest,Composite,Captured}
    public enum ReferencePick{Auto,OwnBest,Composite,Captured,Imported}
    public enum RegulationNeed{Free,BrakeBalance,InRace,Gearing}
    public enum SetupDirection{Increase,Decrease,Forward,Rearward,MoreToeIn,MoreToeOut,Longer,Shorter,Experiment}
    public enum SetupPhase{Any,Entry,Mid,Exit,Braking,Straight}
    public enum SetupRegulation{Auto,Free,BrakeBalanceOnly,Fixed,SuspensionDiffBrakeBalance}
    public enum SetupSetting
    {
        TyreCompoundFront,TyreCompoundRear,RideHeightFront,RideHeightRear,AntiRollBarFront,AntiRollBarRear,
        CompressionFront,CompressionRear,ExpansionFront,ExpansionRear,NaturalFrequencyFront,NaturalFrequencyRear,
        CamberFront,CamberRear,ToeFront,ToeRear,LsdInitialFront,LsdInitialRear,LsdAccelFront,LsdAccelRear,
        LsdBrakeFront,LsdBrakeRear,TorqueDistribution,DownforceFront,DownforceRear,EcuOutput,PowerRestrictor,
        Ballast,BallastPosition,TopSpeedAuto,FinalGear,IndividualGear,BrakeBalance,HandbrakeTorque,NitrousOutput,
        Turbocharger,AntiLag,TcsLevel,AbsMode,AsmMode,CountersteerAssist,FuelMap,SteeringAngleAdapter,RearSteering,Driving
    }
    public enum SetupSymptom
    {
        EntryUndersteer,MidUndersteer,ExitUndersteerInsideSpin,ExitUndersteerPush,EntryOversteer,MidOversteer,
        PowerOversteer,BrakingInstability,LiftOffOversteer,SnapOversteer,Bottoming,Wheelspin,LockupFront,LockupRear,
        RevLimiterOnStraight,TopGearTooLong,GearTooLongOnExit,UpshiftBeforeBraking,HighSpeedUndersteer,HighSpeedOversteer,
        DownforceTrimCandidate,DownforceAddCandidate,RevDropTooLarge,CornerBetweenGears,Understeer
    }
    public enum ShareImportOutcome{Added,AlreadyImported}

    public static class SharePackageLimits
    {
        public const string Extension=".gtbshare";
        public const string Format="gtbshare";
        public const int SchemaVersion=1;
        public const string Game="GT7";
        public const string PayloadCodec="gtbref";
        public const string ManifestEntry="manifest.json";
        /// <summary>
        /// Byte limits in binary units: the package limit 67108864 is 64 MiB, the manifest limit
        /// 65536 is 64 KiB, the payload limit 25165824 is 24 MiB, one decoded entry 50331648 is 48
        /// MiB, and the decoded total 134217728 is 128 MiB.
        /// </summary>
        public const int MaxPackageBytes=67108864;
        public const int MaxManifestBytes=65536;
        public const int MaxReferences=8;
        public const int MaxPayloadBytes=25165824;
        public const int MaxDecodedBytes=50331648;
        /// <summary>
        /// Eight references at the per-entry decoded maximum would reach 8 × 48 MiB = 384 MiB, so
        /// this 128 MiB total is the tighter bound as soon as three entries near their own cap (3 ×
        /// 48 = 144). It is typed long while the single-entry limits are int.
        /// </summary>
        public const long MaxTotalDecodedBytes=134217728L;
        public const int MaxPoints=100000;
        public const int MaxBrakePoints=500;
        public const int MaxTraceSamples=200000;
        public const double MaxLapLengthM=100000.0;
        public const double MinLapLengthM=100.0;
        /// <summary>
        /// 3600000 ms is one hour; MaxCoordinateM of 1e6 m is 1000 km, and MaxSpeedMs of 200 m/s is
        /// 720 km/h.
        /// </summary>
        public const int MaxLapTimeMs=3600000;
        public const double MaxCoordinateM=1e6;
        public const double MaxSpeedMs=200.0;
        public const int MaxKeyChars=64;
        public const int MaxNameChars=128;
        public const int MaxSourceChars=200;
        public const int MaxEraChars=32;
        public const int MaxLabelChars=60;
        public const int MaxSharedByChars=40;
        public const int MaxNoteChars=280;
        public const int MaxConditionChars=80;
        public const int MaxCatalogEntries=200;
    }

    public enum SpeedBand{Any,Low,Medium,High}
    /// <summary>
    /// SpeedBand repeats these names after an extra Any at 0, so Low is 0 here but 1 in SpeedBand;
    /// converting between the two by number shifts every value by one class.
    /// </summary>
    public enum SpeedClass{Low,Medium,High}
    public enum SynthesisFailure{Other,Auth,Credits,RateLimited,BadRequest,Network,DailyLimit,PolicyDisabled}
    public enum VoiceMatch{UserChoice,Persona,EnglishFallback,SystemDefault}
}
