namespace SyvoNor.Core
{
    /// <summary>
    /// A lap's observations as channel columns: one slot per channel, null where the channel is
    /// absent, every present array exactly <see cref="Count"/> long.
    /// </summary>
    public sealed class LapTraceColumns
    {
        public int Count;
        public TelemetryChannels Channels;
        public TelemetryTier Tier;
        public double SampleHz;

        public float[] TimeS, OwnS;
        public float[] X, Y, Z;
        public float[] SpeedMs, VelLongMs;
        public float[] ThrottlePct, ThrottleInputPct;
        public float[] BrakePct, BrakeOutputPct;
        public sbyte[] Gear;
        public float[] Rpm;
        public float[] YawRateRadS, BodySlipRad;
        public float[] LongAccMs2, LatAccMs2;
        public float[] SteeringWheelRad, RoadWheelSteerRad;
        public float[] SlipFL, SlipFR, SlipRL, SlipRR, DrivenSlip;
        public float[] ClutchEngagement;
        public ushort[] Flags;
        public ushort[] Surfaces;
        public int[] PacketId;
        public float[] WheelOmegaFL, WheelOmegaFR, WheelOmegaRL, WheelOmegaRR;
        public float[] TyreRadiusFL, TyreRadiusFR, TyreRadiusRL, TyreRadiusRR;
        public float[] SuspHeightFL, SuspHeightFR, SuspHeightRL, SuspHeightRR;
        public float[] HeaveMs2, GearboxRpm;
        public byte[] AbsActive;

        /// <summary>Engine alert revs.</summary>
        public int MinAlertRpm, MaxAlertRpm;

        public int CalculatedMaxSpeedKmh;
        public float[] GearRatios;

        /// <summary>Car code bundled with the lap; defaults to -1.</summary>
        public int CarCode = -1;

        /// <summary>Lap count of the race bundled with the lap; defaults to -2.</summary>
        public int LapsInRace = -2;
    }
}
