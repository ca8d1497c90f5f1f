/*
 * Holds one lap as parallel per-channel arrays and answers two lookups on them: finding the first
 * sample at a given path distance, and unpacking a wheel's surface from a packed value. The
 * constructor copies scalar facts from a LapTraceColumns, checks every non-null column against
 * Count through C, and derives DurationS from TimeS. The arrays are kept as passed, so the trace
 * shares them with whoever built the columns. After construction nothing is reassigned.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace SyvoNor.Core
{
    /// <summary>
    /// One completed lap in analysis form: one column per channel, all of length Count. A float
    /// column holds NaN where a sample lacked the channel, and is null when no sample had it.
    /// <para>Indexing: OwnS is the distance along the car's own path, with vertex i at sample i.
    /// Use IndexAtOwnS to find the sample at a given distance.</para>
    /// </summary>
    public sealed class LapTrace
    {
        /// <summary>
        /// Takes ownership of the column arrays in the given LapTraceColumns. It throws on a null
        /// argument, a negative Count, any non-null column whose length differs from Count, or
        /// GearRatios of a length other than 8.
        /// </summary>
        public LapTrace(LapTraceColumns columns)
        {
            if (columns == null) throw new ArgumentNullException(nameof(columns));
            // Zero is allowed, which gives an empty trace whose IndexAtOwnS returns 0 and whose
            // DurationS is 0.
            if (columns.Count < 0) throw new ArgumentException("Count must not be negative.", nameof(columns));

            // Count must be set before any call to C, because C measures each column against this
            // property.
            Count = columns.Count;
            Channels = columns.Channels;
            Tier = columns.Tier;
            SampleHz = columns.SampleHz;

            // A null column passes C unchanged, so an absent channel stays null here rather than
            // becoming an array of NaN.
            TimeS = C(columns.TimeS, nameof(columns.TimeS));
            OwnS = C(columns.OwnS, nameof(columns.OwnS));
            X = C(columns.X, nameof(columns.X));
            Y = C(columns.Y, nameof(columns.Y));
            Z = C(columns.Z, nameof(columns.Z));
            SpeedMs = C(columns.SpeedMs, nameof(columns.SpeedMs));
            VelLongMs = C(columns.VelLongMs, nameof(columns.VelLongMs));
            ThrottlePct = C(columns.ThrottlePct, nameof(columns.ThrottlePct));
            ThrottleInputPct = C(columns.ThrottleInputPct, nameof(columns.ThrottleInputPct));
            BrakePct = C(columns.BrakePct, nameof(columns.BrakePct));
            BrakeOutputPct = C(columns.BrakeOutputPct, nameof(columns.BrakeOutputPct));
            Gear = C(columns.Gear, nameof(columns.Gear));
            Rpm = C(columns.Rpm, nameof(columns.Rpm));
            YawRateRadS = C(columns.YawRateRadS, nameof(columns.YawRateRadS));
            BodySlipRad = C(columns.BodySlipRad, nameof(columns.BodySlipRad));
            LongAccMs2 = C(columns.LongAccMs2, nameof(columns.LongAccMs2));
            LatAccMs2 = C(columns.LatAccMs2, nameof(columns.LatAccMs2));
            SteeringWheelRad = C(columns.SteeringWheelRad, nameof(columns.SteeringWheelRad));
            RoadWheelSteerRad = C(columns.RoadWheelSteerRad, nameof(columns.RoadWheelSteerRad));
            SlipFL = C(columns.SlipFL, nameof(columns.SlipFL));
            SlipFR = C(columns.SlipFR, nameof(columns.SlipFR));
            SlipRL = C(columns.SlipRL, nameof(columns.SlipRL));
            SlipRR = C(columns.SlipRR, nameof(columns.SlipRR));
            DrivenSlip = C(columns.DrivenSlip, nameof(columns.DrivenSlip));
            ClutchEngagement = C(columns.ClutchEngagement, nameof(columns.ClutchEngagement));
            Flags = C(columns.Flags, nameof(columns.Flags));
            Surfaces = C(columns.Surfaces, nameof(columns.Surfaces));
            PacketId = C(columns.PacketId, nameof(columns.PacketId));
            WheelOmegaFL = C(columns.WheelOmegaFL, nameof(columns.WheelOmegaFL));
            WheelOmegaFR = C(columns.WheelOmegaFR, nameof(columns.WheelOmegaFR));
            WheelOmegaRL = C(columns.WheelOmegaRL, nameof(columns.WheelOmegaRL));
            WheelOmegaRR = C(columns.WheelOmegaRR, nameof(columns.WheelOmegaRR));
            TyreRadiusFL = C(columns.TyreRadiusFL, nameof(columns.TyreRadiusFL));
            TyreRadiusFR = C(columns.TyreRadiusFR, nameof(columns.TyreRadiusFR));
            TyreRadiusRL = C(columns.TyreRadiusRL, nameof(columns.TyreRadiusRL));
            TyreRadiusRR = C(columns.TyreRadiusRR, nameof(columns.TyreRadiusRR));
            SuspHeightFL = C(columns.SuspHeightFL, nameof(columns.SuspHeightFL));
            SuspHeightFR = C(columns.SuspHeightFR, nameof(columns.SuspHeightFR));
            SuspHeightRL = C(columns.SuspHeightRL, nameof(columns.SuspHeightRL));
            SuspHeightRR = C(columns.SuspHeightRR, nameof(columns.SuspHeightRR));
            HeaveMs2 = C(columns.HeaveMs2, nameof(columns.HeaveMs2));
            GearboxRpm = C(columns.GearboxRpm, nameof(columns.GearboxRpm));
            AbsActive = C(columns.AbsActive, nameof(columns.AbsActive));

            CarCode = columns.CarCode;
            LapsInRace = columns.LapsInRace;
            MinAlertRpm = columns.MinAlertRpm;
            MaxAlertRpm = columns.MaxAlertRpm;
            CalculatedMaxSpeedKmh = columns.CalculatedMaxSpeedKmh;
            // A missing ratio table becomes eight zeros, so GearRatios is never null on a built
            // trace.
            if (columns.GearRatios == null)
                GearRatios = new float[8];
            else
            {
                // A supplied table must have exactly eight entries; a shorter or longer one
                // rejects the whole trace.
                if (columns.GearRatios.Length != 8) throw new ArgumentException("GearRatios must have 8 entries.", nameof(columns));
                GearRatios = columns.GearRatios;
            }

            // Uses the first and last stored times, not the sample count. For example, TimeS = [0,
            // 0.5, 1.0] gives 1.0 s. A null TimeS or fewer than two samples gives 0.
            DurationS = Count >= 2 && TimeS != null ? TimeS[Count - 1] - TimeS[0] : 0.0;
        }

        // ---- channel presence ----

        public int Count { get; }
        /// <summary>
        /// Channels, Tier and SampleHz are copied from the columns as given; this class does not
        /// check them against which columns are actually present.
        /// </summary>
        public TelemetryChannels Channels { get; }
        public TelemetryTier Tier { get; }
        public double SampleHz { get; }

        // ---- columns (all length Count) ----

        /// <summary>Laptime since lap start, seconds.</summary>
        public float[] TimeS { get; }
        /// <summary>Distance along the car's own path, metres — zero at lap start.</summary>
        public float[] OwnS { get; }
        public float[] X { get; }
        public float[] Y { get; }
        public float[] Z { get; }
        /// <summary>m/s, horizontal.</summary>
        public float[] SpeedMs { get; }
        /// <summary>Body-frame forward velocity, m/s.</summary>
        public float[] VelLongMs { get; }
        /// <summary>0..100.</summary>
        public float[] ThrottlePct { get; }
        /// <summary>0..100.</summary>
        public float[] ThrottleInputPct { get; }
        /// <summary>0..100.</summary>
        public float[] BrakePct { get; }
        /// <summary>0..100.</summary>
        public float[] BrakeOutputPct { get; }
        /// <summary>-1 reverse, 0 neutral, >=1 forward.</summary>
        public sbyte[] Gear { get; }
        public float[] Rpm { get; }
        /// <summary>rad/s.</summary>
        public float[] YawRateRadS { get; }
        /// <summary>rad.</summary>
        public float[] BodySlipRad { get; }
        /// <summary>m/s².</summary>
        public float[] LongAccMs2 { get; }
        /// <summary>m/s².</summary>
        public float[] LatAccMs2 { get; }
        public float[] SteeringWheelRad { get; }
        /// <summary>rad.</summary>
        public float[] RoadWheelSteerRad { get; }
        public float[] SlipFL { get; }
        public float[] SlipFR { get; }
        public float[] SlipRL { get; }
        public float[] SlipRR { get; }
        public float[] DrivenSlip { get; }
        public float[] ClutchEngagement { get; }
        /// <summary>Low 16 bits of the raw flags.</summary>
        public ushort[] Flags { get; }
        /// <summary>Per-wheel surface types packed as 4-bit nibbles, low to high in FL, FR, RL, RR order.</summary>
        public ushort[] Surfaces { get; }
        public int[] PacketId { get; }
        public float[] WheelOmegaFL { get; }
        public float[] WheelOmegaFR { get; }
        public float[] WheelOmegaRL { get; }
        public float[] WheelOmegaRR { get; }
        public float[] TyreRadiusFL { get; }
        public float[] TyreRadiusFR { get; }
        public float[] TyreRadiusRL { get; }
        public float[] TyreRadiusRR { get; }
        public float[] SuspHeightFL { get; }
        public float[] SuspHeightFR { get; }
        public float[] SuspHeightRL { get; }
        public float[] SuspHeightRR { get; }
        public float[] HeaveMs2 { get; }
        public float[] GearboxRpm { get; }
        /// <summary>0/1.</summary>
        public byte[] AbsActive { get; }

        // ---- session facts ----

        public int CarCode { get; }
        public int LapsInRace { get; }
        /// <summary>Gauge zone; 0 when not reported.</summary>
        public int MinAlertRpm { get; }
        public int MaxAlertRpm { get; }
        public int CalculatedMaxSpeedKmh { get; }
        /// <summary>Eight entries; all zero when not supplied.</summary>
        public float[] GearRatios { get; }

        /// <summary>Last sample minus the first; 0 for fewer than two samples.</summary>
        public double DurationS { get; }

        /// <summary>First index whose OwnS is at or beyond <paramref name="s"/>; Count when none, 0 when OwnS is null.</summary>
        public int IndexAtOwnS(double s)
        {
            // Without a distance column there is nothing to search, so the first sample is
            // returned.
            if (OwnS == null) return 0;
            // Halving search over [lo, hi). It yields the first index at or beyond s only while
            // OwnS does not decrease with index. For OwnS = [0, 4, 9, 15] and s = 9: mid 2 (9 >=
            // 9) sets hi = 2; mid 1 (4 < 9) sets lo = 2; the result is 2. For s = 20 it returns 4,
            // which is Count.
            int lo = 0, hi = Count;
            while (lo < hi)
            {
                // Shifting the sum right by one halves it. Both bounds lie within 0..Count, so the
                // sum stays small for any lap-sized array.
                int mid = (lo + hi) >> 1;
                // A NaN at mid fails this comparison, so the search moves right past it.
                if (OwnS[mid] >= s)
                    hi = mid;
                else
                    lo = mid + 1;
            }
            // lo equals hi here. A caller must check for Count before indexing a column with the
            // result.
            return lo;
        }

        /// <summary>
        /// Surface of wheel (0=FL,1=FR,2=RL,3=RR) packed in <see cref="Surfaces"/>.
        /// </summary>
        public static SurfaceType SurfaceOf(ushort packed, int wheel)
        {
            // Only the four wheel positions 0 to 3 are valid; any other value throws rather than
            // reading past the top nibble.
            if (wheel < 0 || wheel > 3) throw new ArgumentOutOfRangeException(nameof(wheel));
            // Each wheel takes 4 bits, starting at bit 4 × wheel. For example, packed 0x4321 with
            // wheel 2 shifts right by 8 to give 0x43, and masking keeps 3.
            return (SurfaceType)((packed >> (4 * wheel)) & 0xF);
        }

        internal static ushort PackSurfaces(SurfaceType fl, SurfaceType fr, SurfaceType rl, SurfaceType rr)
        {
            // Inverse of SurfaceOf. Each surface is masked to 4 bits before shifting, so a value
            // above 15 keeps only its low nibble instead of spilling into the next wheel.
            return (ushort)(((int)fl & 0xF) | (((int)fr & 0xF) << 4) | (((int)rl & 0xF) << 8) | (((int)rr & 0xF) << 12));
        }

        /// <summary>
        /// Checks a column's length against Count and returns the same array reference. A null
        /// column is accepted, and the exception names the offending column.
        /// </summary>
        private T[] C<T>(T[] column, string name)
        {
            if (column != null && column.Length != Count)
                throw new ArgumentException("Column " + name + " has " + column.Length.ToString(CultureInfo.InvariantCulture) + " samples, expected " + Count.ToString(CultureInfo.InvariantCulture) + ".");
            return column;
        }
    }
}
