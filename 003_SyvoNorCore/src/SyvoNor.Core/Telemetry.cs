/*
 * Declares the telemetry data model: a raw TelemetryFrame carrying a TelemetryChannels bit mask,
 * tier masks that group those bits, and a DerivedChannels struct with its own validity mask. It
 * also declares lap and wheel flag sets and small result structs for line fits and track location.
 */
using System;

namespace SyvoNor.Core
{
    public enum SurfaceType : byte{Unknown,Tarmac,Kerb,Dirt,Grass,Sand,Snow}
    public enum CarCategory{Unknown,Gr1,Gr2,Gr3,Gr4,GrB,GrN,GrX}
    public enum TelemetryTier{Unknown,A,B,Tilde,C,MembersMissing,Reduced}
    public enum FrameVerdict{First,Fresh,Duplicate,Gap,Reset}
    public enum SessionState{Unknown,Driving,Paused,Loading,ReplayOrDemo,Menu,InvalidNoSector}
    public enum DrivenAxle{Unknown,Front,Rear,All}
    public enum LapTimeSource{Unknown,Game,GameLapClock,PacketClock,Stopwatch}
    public enum LapTimingClass{Unresolved,GameTime,PluginClock}
    public enum LapEventKind{Lockup,Wheelspin,TcsActive,AsmActive,Countersteer,OffTrack,KerbStrike,RevLimiter,Upshift,Downshift,AbsActive}

    /// <summary>
    /// Backed by ulong because the bits reach 1&lt;&lt;36, past the 32 bits of an int-backed enum.
    /// </summary>
    [Flags]
    public enum TelemetryChannels : ulong
    {
        None=0,
        PacketId=1ul<<0, PosY=1ul<<1, Velocity=1ul<<2, Rotation=1ul<<3, AngularVelocity=1ul<<4,
        Throttle=1ul<<5, ThrottleInput=1ul<<6, BrakeOutput=1ul<<7, Rpm=1ul<<8, GearboxRpm=1ul<<9,
        Gear=1ul<<10, SuggestedGear=1ul<<11, Clutch=1ul<<12, RawFlags=1ul<<13, WheelOmega=1ul<<14,
        TyreRadius=1ul<<15, SuspHeight=1ul<<16, TyreTemp=1ul<<17, BodyHeight=1ul<<18, RoadPlane=1ul<<19,
        AlertRpm=1ul<<20, CalculatedMaxSpeed=1ul<<21, GearRatios=1ul<<22, CarCode=1ul<<23, LapsInRace=1ul<<24,
        TransmissionTopSpeed=1ul<<25, Steering=1ul<<26, Accel=1ul<<27, Surface=1ul<<28, CurrentLapTime=1ul<<29,
        WheelSteer=1ul<<30, Wheelbase=1ul<<31, Category=1ul<<32, AbsActive=1ul<<33, HostReplayFlags=1ul<<34, Brake=1ul<<35, Position=1ul<<36,
        /// <summary>
        /// Worked value: TransmissionTopSpeed is 1&lt;&lt;25; shifting gives 1&lt;&lt;26, and
        /// subtracting 1 sets bits 0 to 25. ThrottleInput (bit 6) and BrakeOutput (bit 7) are then
        /// cleared, so tier A covers PacketId through TransmissionTopSpeed except those two.
        /// AbsActive, HostReplayFlags, Brake and Position (bits 33 to 36) belong to no tier mask.
        /// </summary>
        TierAChannels=(TransmissionTopSpeed<<1)-1&~TierTildeChannels,
        TierBChannels=Steering|Accel,
        TierTildeChannels=ThrottleInput|BrakeOutput,
        TierCChannels=Surface|CurrentLapTime|WheelSteer|Wheelbase|Category
    }

    /// <summary>
    /// Large mutable struct: each assignment or by-value pass copies every field.
    /// default(TelemetryFrame) has Channels None, Tier, Category and every surface Unknown, and all
    /// numbers zero.
    /// </summary>
    public struct TelemetryFrame
    {
        public double TimestampMs; public double PosX; public double PosZ; public double SpeedMs; public double BrakePct;
        public int LapCount; public int BestLapMs; public int LastLapMs; public bool Paused; public bool OnTrack;
        public TelemetryChannels Channels; public TelemetryTier Tier; public int PacketId; public double SimTimeMs; public double DtS;
        public bool Loading; public bool GameReplay; public bool GameInMenu; public int RawFlags; public int LapsInRace;
        public double PosY; public double VelX; public double VelY; public double VelZ;
        public double QuatX; public double QuatY; public double QuatZ; public double QuatW;
        public double AngVelX; public double AngVelY; public double AngVelZ;
        public double ThrottlePct; public double ThrottleInputPct; public double BrakeOutputPct; public double Rpm; public double GearboxRpm;
        public int Gear; public int SuggestedGear; public double ClutchPedal; public double ClutchEngagement; public bool AbsActive;
        public double WheelOmegaFL; public double WheelOmegaFR; public double WheelOmegaRL; public double WheelOmegaRR;
        public double TyreRadiusFL; public double TyreRadiusFR; public double TyreRadiusRL; public double TyreRadiusRR;
        public double SuspHeightFL; public double SuspHeightFR; public double SuspHeightRL; public double SuspHeightRR;
        public double TyreTempFL; public double TyreTempFR; public double TyreTempRL; public double TyreTempRR;
        public double BodyHeight; public double RoadNormalX; public double RoadNormalY; public double RoadNormalZ;
        public int CarCode; public int MinAlertRpm; public int MaxAlertRpm; public int CalculatedMaxSpeedKmh; public double TransmissionTopSpeedRaw;
        public double GearRatio1; public double GearRatio2; public double GearRatio3; public double GearRatio4;
        public double GearRatio5; public double GearRatio6; public double GearRatio7; public double GearRatio8;
        public double SteeringWheelRad; public double SteeringRateRadS; public double SwayMs2; public double HeaveMs2; public double SurgeMs2;
        public SurfaceType SurfaceFL; public SurfaceType SurfaceFR; public SurfaceType SurfaceRL; public SurfaceType SurfaceRR;
        public int CurrentLapMs; public double WheelSteerFLRad; public double WheelSteerFRRad; public double DynamicWheelbaseM;
        public CarCategory Category;
    }

    [Flags]
    public enum DerivedFlags
    {
        None=0, BodyVelocity=1, BodySlip=2, YawRate=4, LongAcc=8, LatAcc=16,
        RoadWheelSteer=32, WheelSlip=64, DrivenSlip=128, Heading=256
    }

    public struct DerivedChannels
    {
        /// <summary>
        /// Holds DerivedFlags bits; the default is None, so a fresh instance marks no derived value
        /// as valid.
        /// </summary>
        public DerivedFlags Valid;
        public double HorizontalSpeedMs; public double VelLongMs; public double VelLatMs; public double HeadingRad;
        public double BodySlipRad; public double YawRateRadS; public double LongAccMs2; public double LatAccMs2;
        public double RoadWheelSteerRad; public double SlipFL; public double SlipFR; public double SlipRL; public double SlipRR;
        public double DrivenSlip;
    }

    [Flags]
    public enum WheelMask{None=0,FL=1,FR=2,RL=4,RR=8,Front=FL|FR,Rear=RL|RR,All=Front|Rear}

    [Flags]
    public enum LapFlags
    {
        None=0, StartedAtLine=1, Complete=2, DrivenOnTrack=4, NoPause=8, NoReset=16, WithinLine=32, NoOffTrack=64,
        GameTimeConfirmed=128, GameBest=256, TimeFromPackets=512, Salvaged=1024, Replay=2048, Outlier=4096, PartialAttempt=8192,
        Valid=1<<14, Clean=1<<15, FullyWitnessed=1<<16, CompleteTrace=1<<17, SignificantTrace=1<<18, DemonstrationOnly=1<<19, Timed=1<<20, Driven=1<<21,
        /// <summary>
        /// CleanMask is 127, the seven flags from StartedAtLine to NoOffTrack. Clean (1&lt;&lt;15)
        /// is a separate bit outside it. Testing for all seven needs (flags &amp; CleanMask) ==
        /// CleanMask rather than a nonzero check.
        /// </summary>
        CleanMask=StartedAtLine|Complete|DrivenOnTrack|NoPause|NoReset|WithinLine|NoOffTrack
    }

    /// <summary>
    /// default(LineFit) has Valid false and N 0.
    /// </summary>
    public struct LineFit{public double Intercept;public double Slope;public double R2;public double SlopeStdErr;public int N;public bool Valid;}
    /// <summary>
    /// default(LocateResult) has Found false, with S and LateralError 0.
    /// </summary>
    public struct LocateResult{public bool Found;public double S;public double LateralError;public int SegmentIndex;}
}
