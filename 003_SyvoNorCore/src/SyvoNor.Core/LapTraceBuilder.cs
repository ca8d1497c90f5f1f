/*
 * Collects telemetry frames for one lap into growable per-channel buffers and produces an
 * immutable LapTrace from them. Append writes row _count into every column, storing NaN or 0 where
 * a channel is absent, and records in _seen which columns were ever filled. It also integrates
 * path distance in OwnS and folds per-frame session facts, channel sets and tier into running
 * values. Finish copies the filled prefix of each seen column into a LapTraceColumns, computes the
 * sample rate, clears state and builds the trace. Begin is optional, because the first Append
 * after construction, Reset or Finish starts the lap at that frame's sim time.
 */
using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// Building half of <see cref="LapTrace"/>: begin a lap, append frames with their derived
    /// channels, then Finish. A channel missing from a frame is stored as NaN (0 for integer
    /// columns); a column no frame had comes out null.
    /// Not thread-safe.
    /// </summary>
    public sealed class LapTraceBuilder
    {
        /// <summary>Column slots.</summary>
        internal const int CTimeS = 0, COwnS = 1, CX = 2, CY = 3, CZ = 4, CSpeed = 5, CVelLong = 6;
        /// <summary>
        /// Each slot number indexes both _f and _seen. The five integer slots (gear, flags,
        /// surfaces, packet id, ABS) have no float buffer and use the typed arrays below instead.
        /// </summary>
        internal const int CThrottle = 7, CThrottleIn = 8, CBrake = 9, CBrakeOut = 10, CGear = 11, CRpm = 12;
        internal const int CYaw = 13, CSlipBody = 14, CLongAcc = 15, CLatAcc = 16, CSteer = 17, CRoadSteer = 18;
        internal const int CSlipFL = 19, CSlipFR = 20, CSlipRL = 21, CSlipRR = 22, CDrivenSlip = 23, CClutch = 24;
        internal const int CFlags = 25, CSurfaces = 26, CPacketId = 27;
        internal const int COmegaFL = 28, COmegaFR = 29, COmegaRL = 30, COmegaRR = 31;
        internal const int CRadiusFL = 32, CRadiusFR = 33, CRadiusRL = 34, CRadiusRR = 35;
        internal const int CSuspFL = 36, CSuspFR = 37, CSuspRL = 38, CSuspRR = 39, CHeave = 40, CGearboxRpm = 41, CAbs = 42;
        /// <summary>
        /// Must equal one more than the highest slot number, since it sizes _f and _seen.
        /// </summary>
        internal const int ColumnCount = 43;

        private readonly CoachSettings _s;
        /// <summary>
        /// One float buffer per float slot, each _capacity long. Entries for integer slots stay
        /// null.
        /// </summary>
        private readonly float[][] _f = new float[ColumnCount][];
        /// <summary>
        /// Set once any frame supplies that slot. Finish returns null for a slot that is still
        /// false.
        /// </summary>
        private readonly bool[] _seen = new bool[ColumnCount];
        private int _capacity;
        private int _count;
        private sbyte[] _gear;
        private ushort[] _flags;
        private ushort[] _surfaces;
        private int[] _packetId;
        private byte[] _abs;

        /// <summary>
        /// Holds the last reported ratios. Finish clones this array because Clear zeroes it in
        /// place.
        /// </summary>
        private readonly float[] _ratios = new float[8];

        // arc length

        private bool _begun;
        /// <summary>
        /// Sim time subtracted from each frame's time to give lap time.
        /// </summary>
        private double _startSimMs;
        /// <summary>
        /// Last point that extended the path, plus the path length so far, as used by OwnS.
        /// </summary>
        private bool _hasLast;
        private double _lastX, _lastZ;
        private double _dist;
        // session facts
        private TelemetryChannels _channelsAnd;
        /// <summary>
        /// Best-graded tier seen so far, as a TierRank value, or -1 if none.
        /// </summary>
        private int _tierRank;
        private int _carCode;
        private int _lapsInRace;
        private int _minAlert;
        private int _maxAlert;
        private int _calcMax;

        /// <summary>
        /// The buffers are sized to initialCapacity, with a minimum of 1, so Grow's doubling always
        /// makes progress. Reset then puts every running value at its sentinel.
        /// </summary>
        public LapTraceBuilder(CoachSettings settings, int initialCapacity = 9000)
        {
            _s = settings ?? throw new ArgumentNullException(nameof(settings));
            _capacity = Math.Max(1, initialCapacity);
            for (int ix = 0; ix < ColumnCount; ix++)
                if (IsFloat(ix)) _f[ix] = new float[_capacity];
            _gear = new sbyte[_capacity];
            _flags = new ushort[_capacity];
            _surfaces = new ushort[_capacity];
            _packetId = new int[_capacity];
            _abs = new byte[_capacity];
            Reset();
        }

        public int Count => _count;

        /// <summary>
        /// Starts a lap: distance resets and laptime is measured from <paramref name="lapStartSimTimeMs"/>.
        /// </summary>
        public void Begin(double lapStartSimTimeMs)
        {
            // Clear discards any rows already appended, so calling Begin mid-lap restarts the lap.
            Clear();
            _begun = true;
            _startSimMs = lapStartSimTimeMs;
        }

        /// <summary>Appends one frame; the inputs are not modified.</summary>
        public void Append(in TelemetryFrame f, in DerivedChannels d)
        {
            // With no Begin, the lap starts at this frame, so its TimeS is 0.
            if (!_begun) Begin(f.SimTimeMs);
            // Buffers double when full; for example, 9000 becomes 18000.
            if (_count == _capacity) Grow();
            int i = _count;
            TelemetryChannels ch = f.Channels;

            // Converts sim milliseconds to seconds from lap start. For example, 125500 ms with a
            // start of 125000 ms gives 0.5.
            Put(CTimeS, i, (f.SimTimeMs - _startSimMs) / 1000.0, true);
            // OwnS must run once per frame, in order, because it updates the stored point and the
            // running distance.
            Put(COwnS, i, OwnS(f.PosX, f.PosZ), true);
            Put(CX, i, f.PosX, true);
            Put(CY, i, f.PosY, Has(ch, TelemetryChannels.PosY));
            Put(CZ, i, f.PosZ, true);
            Put(CSpeed, i, d.HorizontalSpeedMs, true);
            Put(CVelLong, i, d.VelLongMs, Valid(in d, DerivedFlags.BodyVelocity));
            Put(CThrottle, i, f.ThrottlePct, Has(ch, TelemetryChannels.Throttle));
            Put(CThrottleIn, i, f.ThrottleInputPct, Has(ch, TelemetryChannels.ThrottleInput));
            Put(CBrake, i, f.BrakePct, true);
            Put(CBrakeOut, i, f.BrakeOutputPct, Has(ch, TelemetryChannels.BrakeOutput));
            // Gear is clamped into the sbyte range, so 200 is stored as 127.
            if (Has(ch, TelemetryChannels.Gear)) { _gear[i] = (sbyte)Math.Max(-128, Math.Min(127, f.Gear)); _seen[CGear] = true; } else _gear[i] = 0;
            Put(CRpm, i, f.Rpm, Has(ch, TelemetryChannels.Rpm));
            Put(CYaw, i, d.YawRateRadS, Valid(in d, DerivedFlags.YawRate));
            Put(CSlipBody, i, d.BodySlipRad, Valid(in d, DerivedFlags.BodySlip));
            Put(CLongAcc, i, d.LongAccMs2, Valid(in d, DerivedFlags.LongAcc));
            Put(CLatAcc, i, d.LatAccMs2, Valid(in d, DerivedFlags.LatAcc));
            Put(CSteer, i, f.SteeringWheelRad, Has(ch, TelemetryChannels.Steering));
            Put(CRoadSteer, i, d.RoadWheelSteerRad, Valid(in d, DerivedFlags.RoadWheelSteer));
            // A single flag covers all four wheel-slip slots, so they are present or absent
            // together.
            bool slip = Valid(in d, DerivedFlags.WheelSlip);
            Put(CSlipFL, i, d.SlipFL, slip);
            Put(CSlipFR, i, d.SlipFR, slip);
            Put(CSlipRL, i, d.SlipRL, slip);
            Put(CSlipRR, i, d.SlipRR, slip);
            Put(CDrivenSlip, i, d.DrivenSlip, Valid(in d, DerivedFlags.DrivenSlip));
            Put(CClutch, i, f.ClutchEngagement, Has(ch, TelemetryChannels.Clutch));
            // Only the low 16 bits of the raw flags are kept.
            if (Has(ch, TelemetryChannels.RawFlags)) { _flags[i] = (ushort)(f.RawFlags & 0xFFFF); _seen[CFlags] = true; } else _flags[i] = 0;
            if (Has(ch, TelemetryChannels.Surface)) { _surfaces[i] = LapTrace.PackSurfaces(f.SurfaceFL, f.SurfaceFR, f.SurfaceRL, f.SurfaceRR); _seen[CSurfaces] = true; } else _surfaces[i] = 0;
            if (Has(ch, TelemetryChannels.PacketId)) { _packetId[i] = f.PacketId; _seen[CPacketId] = true; } else _packetId[i] = 0;
            bool haveOmega = Has(ch, TelemetryChannels.WheelOmega);
            // Wheel speeds are stored as magnitudes, so direction of rotation is dropped.
            Put(COmegaFL, i, Math.Abs(f.WheelOmegaFL), haveOmega);
            Put(COmegaFR, i, Math.Abs(f.WheelOmegaFR), haveOmega);
            Put(COmegaRL, i, Math.Abs(f.WheelOmegaRL), haveOmega);
            Put(COmegaRR, i, Math.Abs(f.WheelOmegaRR), haveOmega);
            bool haveRadius = Has(ch, TelemetryChannels.TyreRadius);
            Put(CRadiusFL, i, f.TyreRadiusFL, haveRadius);
            Put(CRadiusFR, i, f.TyreRadiusFR, haveRadius);
            Put(CRadiusRL, i, f.TyreRadiusRL, haveRadius);
            Put(CRadiusRR, i, f.TyreRadiusRR, haveRadius);
            bool haveSusp = Has(ch, TelemetryChannels.SuspHeight);
            Put(CSuspFL, i, f.SuspHeightFL, haveSusp);
            Put(CSuspFR, i, f.SuspHeightFR, haveSusp);
            Put(CSuspRL, i, f.SuspHeightRL, haveSusp);
            Put(CSuspRR, i, f.SuspHeightRR, haveSusp);
            Put(CHeave, i, f.HeaveMs2, Has(ch, TelemetryChannels.Accel));
            Put(CGearboxRpm, i, f.GearboxRpm, Has(ch, TelemetryChannels.GearboxRpm));
            if (Has(ch, TelemetryChannels.AbsActive)) { _abs[i] = (byte)(f.AbsActive ? 1 : 0); _seen[CAbs] = true; } else _abs[i] = 0;
            // The first frame sets the set; each later frame can only remove channels. For
            // example, {Throttle, Rpm} followed by {Rpm} leaves {Rpm}.
            _channelsAnd = _count == 0 ? ch : (_channelsAnd & ch);
            // Lowest rank wins: a mixed lap is graded like its weakest sample.
            int rank = TierRank(f.Tier);
            // A tier with rank -1 never changes the result.
            if (rank >= 0 && (_tierRank < 0 || rank < _tierRank)) _tierRank = rank;
            // The last frame that reports each fact wins. Otherwise the sentinels from Clear
            // remain (-1 car code, -2 laps, 0 for the rpm and speed figures).
            if (Has(ch, TelemetryChannels.CarCode)) _carCode = f.CarCode;
            if (Has(ch, TelemetryChannels.LapsInRace)) _lapsInRace = f.LapsInRace;
            if (Has(ch, TelemetryChannels.AlertRpm)) { _minAlert = f.MinAlertRpm; _maxAlert = f.MaxAlertRpm; }
            if (Has(ch, TelemetryChannels.CalculatedMaxSpeed)) _calcMax = f.CalculatedMaxSpeedKmh;
            // All eight ratios are taken from the same frame, converted to float.
            if (Has(ch, TelemetryChannels.GearRatios))
            {
                _ratios[0] = (float)f.GearRatio1;
                _ratios[1] = (float)f.GearRatio2;
                _ratios[2] = (float)f.GearRatio3;
                _ratios[3] = (float)f.GearRatio4;
                _ratios[4] = (float)f.GearRatio5;
                _ratios[5] = (float)f.GearRatio6;
                _ratios[6] = (float)f.GearRatio7;
                _ratios[7] = (float)f.GearRatio8;
            }
            _count++;
        }

        public LapTrace Finish()
        {
            int c = _count;
            // An empty lap reports no channels, because _channelsAnd is only meaningful after a
            // first frame.
            LapTraceColumns out2 = new LapTraceColumns
            {
                Count = c,
                Channels = c == 0 ? TelemetryChannels.None : _channelsAnd,
                Tier = RankTier(_tierRank),
                CarCode = _carCode,
                LapsInRace = _lapsInRace,
                MinAlertRpm = _minAlert,
                MaxAlertRpm = _maxAlert,
                CalculatedMaxSpeedKmh = _calcMax,
                GearRatios = (float[])_ratios.Clone()
            };
            // Each column is copied to exactly _count entries, so later appends cannot alter the
            // returned trace.
            out2.TimeS = F(CTimeS);
            out2.OwnS = F(COwnS);
            out2.X = F(CX);
            out2.Y = F(CY);
            out2.Z = F(CZ);
            out2.SpeedMs = F(CSpeed);
            out2.VelLongMs = F(CVelLong);
            out2.ThrottlePct = F(CThrottle);
            out2.ThrottleInputPct = F(CThrottleIn);
            out2.BrakePct = F(CBrake);
            out2.BrakeOutputPct = F(CBrakeOut);
            out2.Gear = Copy(_gear, CGear);
            out2.Rpm = F(CRpm);
            out2.YawRateRadS = F(CYaw);
            out2.BodySlipRad = F(CSlipBody);
            out2.LongAccMs2 = F(CLongAcc);
            out2.LatAccMs2 = F(CLatAcc);
            out2.SteeringWheelRad = F(CSteer);
            out2.RoadWheelSteerRad = F(CRoadSteer);
            out2.SlipFL = F(CSlipFL);
            out2.SlipFR = F(CSlipFR);
            out2.SlipRL = F(CSlipRL);
            out2.SlipRR = F(CSlipRR);
            out2.DrivenSlip = F(CDrivenSlip);
            out2.ClutchEngagement = F(CClutch);
            out2.Flags = Copy(_flags, CFlags);
            out2.Surfaces = Copy(_surfaces, CSurfaces);
            out2.PacketId = Copy(_packetId, CPacketId);
            out2.WheelOmegaFL = F(COmegaFL);
            out2.WheelOmegaFR = F(COmegaFR);
            out2.WheelOmegaRL = F(COmegaRL);
            out2.WheelOmegaRR = F(COmegaRR);
            out2.TyreRadiusFL = F(CRadiusFL);
            out2.TyreRadiusFR = F(CRadiusFR);
            out2.TyreRadiusRL = F(CRadiusRL);
            out2.TyreRadiusRR = F(CRadiusRR);
            out2.SuspHeightFL = F(CSuspFL);
            out2.SuspHeightFR = F(CSuspFR);
            out2.SuspHeightRL = F(CSuspRL);
            out2.SuspHeightRR = F(CSuspRR);
            out2.HeaveMs2 = F(CHeave);
            out2.GearboxRpm = F(CGearboxRpm);
            out2.AbsActive = Copy(_abs, CAbs);

            // TimeS is always present when c is at least 1, because CTimeS is always stored. For
            // samples at 0, 0.5 and 1.0, the duration is 1.0 and SampleHz is (3 − 1) / 1.0 = 2.
            double duration = c >= 2 ? out2.TimeS[c - 1] - out2.TimeS[0] : 0.0;
            out2.SampleHz = duration > 0 ? (c - 1) / duration : 0.0;

            // Clearing after copying lets the builder start a new lap without reallocating.
            // Because _begun is false, the next Append begins automatically.
            Clear();
            _begun = false;
            return new LapTrace(out2);
        }

        public void Reset()
        {
            Clear();
            _begun = false;
        }

        /// <summary>
        /// Resets the running state to its sentinels but keeps the buffers and their grown
        /// capacity.
        /// </summary>
        private void Clear()
        {
            _count = 0;
            for (int ix = 0; ix < ColumnCount; ix++) _seen[ix] = false;
            _hasLast = false;
            _dist = 0;
            _channelsAnd = TelemetryChannels.None;
            _tierRank = -1;
            _carCode = -1;
            _lapsInRace = -2;
            _minAlert = _maxAlert = _calcMax = 0;
            Array.Clear(_ratios, 0, 8);
        }

        /// <summary>
        /// Distance along the path at this sample (0 for the first). A point closer than
        /// MinPointSpacingMetres to the last stored point reports the path length plus its offset
        /// but neither extends the path nor replaces the stored point.
        /// </summary>
        private double OwnS(double x, double z)
        {
            // The first sample of the lap anchors the path at distance 0.
            if (!_hasLast)
            {
                _hasLast = true;
                _lastX = x;
                _lastZ = z;
                return 0.0;
            }
            double dx = x - _lastX;
            double dz = z - _lastZ;
            double d = Math.Sqrt(dx * dx + dz * dz);
            // With a spacing of 1 m, stored point (0, 0) and a path length of 10, the point (0.3,
            // 0) returns 10.3 and leaves both the stored point and the length unchanged.
            if (d < _s.MinPointSpacingMetres) return _dist + d;
            _dist += d;
            _lastX = x;
            _lastZ = z;
            return _dist;
        }

        /// <summary>
        /// Only sets _seen to true, never back, so a column seen once survives later NaN rows.
        /// </summary>
        private void Put(int c, int i, double value, bool available)
        {
            if (available)
            {
                _f[c][i] = (float)value;
                _seen[c] = true;
            }
            else
                _f[c][i] = float.NaN;
        }

        private float[] F(int c)
        {
            // A slot no frame supplied becomes null rather than an all-NaN array.
            if (!_seen[c]) return null;
            float[] v = new float[_count];
            Array.Copy(_f[c], v, _count);
            return v;
        }

        /// <summary>
        /// Same rule as F, for the typed integer columns.
        /// </summary>
        private T[] Copy<T>(T[] source, int c)
        {
            if (!_seen[c]) return null;
            T[] v = new T[_count];
            Array.Copy(source, v, _count);
            return v;
        }

        private void Grow()
        {
            // Array.Resize keeps existing entries, and the null entries for integer slots are
            // skipped.
            int n = _capacity * 2;
            for (int ix = 0; ix < ColumnCount; ix++)
                if (_f[ix] != null) Array.Resize(ref _f[ix], n);
            Array.Resize(ref _gear, n);
            Array.Resize(ref _flags, n);
            Array.Resize(ref _surfaces, n);
            Array.Resize(ref _packetId, n);
            Array.Resize(ref _abs, n);
            _capacity = n;
        }

        /// <summary>
        /// Integer slots return false; every other slot gets a float buffer.
        /// </summary>
        private static bool IsFloat(int c)
        {
            switch (c)
            {
                case CGear:
                case CFlags:
                case CSurfaces:
                case CPacketId:
                case CAbs:
                    return false;
                default:
                    return true;
            }
        }

        private static bool Has(TelemetryChannels ch, TelemetryChannels bit) => (ch & bit) != 0;
        private static bool Valid(in DerivedChannels d, DerivedFlags bit) => (d.Valid & bit) != 0;
        // Grade order for the lap's overall tier (lowest wins); tiers outside the order give -1.
        private static int TierRank(TelemetryTier t)
        {
            switch (t)
            {
                case TelemetryTier.MembersMissing: return 0;
                case TelemetryTier.A: return 1;
                case TelemetryTier.B: return 2;
                case TelemetryTier.Tilde: return 3;
                case TelemetryTier.C: return 4;
                default: return -1;
            }
        }

        /// <summary>
        /// Inverse of TierRank. The -1 sentinel, meaning no ranked frame, maps to Unknown.
        /// </summary>
        private static TelemetryTier RankTier(int rank)
        {
            switch (rank)
            {
                case 0: return TelemetryTier.MembersMissing;
                case 1: return TelemetryTier.A;
                case 2: return TelemetryTier.B;
                case 3: return TelemetryTier.Tilde;
                case 4: return TelemetryTier.C;
                default: return TelemetryTier.Unknown;
            }
        }
    }
}
