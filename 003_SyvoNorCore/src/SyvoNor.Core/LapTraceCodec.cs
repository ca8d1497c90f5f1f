/*
 * Serializes a LapTrace to a binary stream and reads it back into a new LapTrace. The layout is:
 * sample count, channel bits, tier byte, sample rate, a 43-bit mask of present columns, each
 * present column in index order, then car and rpm fields and eight gear ratios. Column maps an
 * index to its array for writing, and SetFloat stores float columns while reading, so both
 * switches and the type cases in Read must agree on one index table. Read rejects counts, tiers,
 * rates and mask bits it does not understand before allocating any column.
 */
using System;
using System.Globalization;
using System.IO;

namespace SyvoNor.Core
{
    public static class LapTraceCodec
    {
        /// <summary>
        /// Caps the count read from the stream so corrupt input cannot request huge arrays; at the
        /// cap, one float column is 2,000,000 × 4 = 8,000,000 bytes.
        /// </summary>
        const int MaxSamples = 2000000;
        /// <summary>
        /// Bits 0 through 42, one for each column index that Column knows.
        /// </summary>
        const ulong KnownColumns = (1UL << 43) - 1;

        /// <summary>
        /// Each present column is written element by element, so the format relies on every column
        /// holding exactly Count entries, which is how many Read takes back.
        /// </summary>
        public static void Write(BinaryWriter w, LapTrace t)
        {
            if (w == null) throw new ArgumentNullException("w");
            if (t == null) throw new ArgumentNullException("t");
            w.Write(t.Count);
            w.Write((ulong)t.Channels);
            w.Write((byte)t.Tier);
            w.Write(t.SampleHz);
            ulong mask = 0;
            // Example: with only TimeS (0) and Gear (11) present, the mask is 1 + 2048 = 0x801.
            for (int c = 0; c < 43; c++)
                if (Column(t, c) != null) mask |= 1UL << c;
            w.Write(mask);
            for (int c = 0; c < 43; c++) {
                Array o = Column(t, c);
                if (o == null) continue;
                // AbsActive is written as raw bytes with no length prefix; Read takes exactly
                // Count bytes back.
                if (c == 42) {
                    w.Write(t.AbsActive);
                    continue;
                }
                // The element type sets the width: float 4 bytes, sbyte 1, ushort 2, int 4;
                // columns 11, 25, 26 and 27 are the non-float ones Read expects.
                float[] f = o as float[];
                if (f != null) { foreach (float v in f) w.Write(v); continue; }
                sbyte[] b = o as sbyte[];
                if (b != null) { foreach (sbyte v in b) w.Write(v); continue; }
                ushort[] s = o as ushort[];
                if (s != null) { foreach (ushort v in s) w.Write(v); continue; }
                int[] i = o as int[];
                if (i != null) foreach (int v in i) w.Write(v);
            }
            w.Write(t.CarCode);
            w.Write(t.LapsInRace);
            w.Write(t.MinAlertRpm);
            w.Write(t.MaxAlertRpm);
            w.Write(t.CalculatedMaxSpeedKmh);
            // Needs at least eight gear ratios; exactly eight are stored.
            for (int g = 0; g < 8; g++) w.Write(t.GearRatios[g]);
        }

        /// <summary>
        /// Reads fields in the order Write produced them; truncated input surfaces as
        /// EndOfStreamException from the reader.
        /// </summary>
        public static LapTrace Read(BinaryReader r)
        {
            if (r == null) throw new ArgumentNullException("r");
            int n = r.ReadInt32();
            if (n < 0 || n > MaxSamples) throw new InvalidDataException(
                "Bad lap trace sample count " + n.ToString(CultureInfo.InvariantCulture) + ".");
            var c = new LapTraceColumns();
            c.Count = n;
            c.Channels = (TelemetryChannels)r.ReadUInt64();
            c.Tier = (TelemetryTier)r.ReadByte();
            c.SampleHz = r.ReadDouble();
            // The tier byte must be 0 to 5.
            if ((int)c.Tier < 0 || (int)c.Tier > 5)
                throw new InvalidDataException("Bad lap trace tier "
                    + ((int)c.Tier).ToString(CultureInfo.InvariantCulture) + ".");
            // A sample rate of 0 is allowed; NaN, infinities and negative rates are not.
            if (double.IsNaN(c.SampleHz) || double.IsInfinity(c.SampleHz) || c.SampleHz < 0)
                throw new InvalidDataException("Bad lap trace sample rate "
                    + c.SampleHz.ToString("R", CultureInfo.InvariantCulture) + ".");
            ulong mask = r.ReadUInt64();
            // Any bit above 42 names a column this reader cannot size, so the whole trace is
            // refused instead of misreading what follows.
            if ((mask & ~KnownColumns) != 0)
                throw new InvalidDataException("Unknown lap trace columns in mask 0x"
                    + mask.ToString("x", CultureInfo.InvariantCulture));
            for (int i = 0; i < 43; i++) {
                if (((long)mask & (1L << i)) == 0) continue;
                switch (i) {
                case 11: { var a = new sbyte[n]; for (int k = 0; k < n; k++) a[k] = r.ReadSByte(); c.Gear = a; break; }
                case 25:
                case 26: { var a = new ushort[n]; for (int k = 0; k < n; k++) a[k] = r.ReadUInt16(); if (i == 25) c.Flags = a; else c.Surfaces = a; break; }
                case 27: { var a = new int[n]; for (int k = 0; k < n; k++) a[k] = r.ReadInt32(); c.PacketId = a; break; }
                // ReadBytes returns fewer bytes at end of stream instead of throwing, so the
                // length is checked here.
                case 42: { var b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); c.AbsActive = b; break; }
                // Every other index is a float column; SetFloat throws for an index it has no
                // field for.
                default: {
                    var a = new float[n];
                    for (int k = 0; k < n; k++) a[k] = r.ReadSingle();
                    SetFloat(c, i, a);
                    break;
                }}
            }
            c.CarCode = r.ReadInt32();
            c.LapsInRace = r.ReadInt32();
            c.MinAlertRpm = r.ReadInt32();
            c.MaxAlertRpm = r.ReadInt32();
            c.CalculatedMaxSpeedKmh = r.ReadInt32();
            c.GearRatios = new float[8];
            for (int g = 0; g < 8; g++) c.GearRatios[g] = r.ReadSingle();
            return new LapTrace(c);
        }

        /// <summary>
        /// Index table shared by Write and the mask; changing an index changes the stored format.
        /// </summary>
        internal static Array Column(LapTrace t, int column)
        {
            switch (column) {
            case 0: return t.TimeS;
            case 1: return t.OwnS;
            case 2: return t.X;
            case 3: return t.Y;
            case 4: return t.Z;
            case 5: return t.SpeedMs;
            case 6: return t.VelLongMs;
            case 7: return t.ThrottlePct;
            case 8: return t.ThrottleInputPct;
            case 9: return t.BrakePct;
            case 10: return t.BrakeOutputPct;
            case 11: return t.Gear;
            case 12: return t.Rpm;
            case 13: return t.YawRateRadS;
            case 14: return t.BodySlipRad;
            case 15: return t.LongAccMs2;
            case 16: return t.LatAccMs2;
            case 17: return t.SteeringWheelRad;
            case 18: return t.RoadWheelSteerRad;
            case 19: return t.SlipFL;
            case 20: return t.SlipFR;
            case 21: return t.SlipRL;
            case 22: return t.SlipRR;
            case 23: return t.DrivenSlip;
            case 24: return t.ClutchEngagement;
            case 25: return t.Flags;
            case 26: return t.Surfaces;
            case 27: return t.PacketId;
            case 28: return t.WheelOmegaFL;
            case 29: return t.WheelOmegaFR;
            case 30: return t.WheelOmegaRL;
            case 31: return t.WheelOmegaRR;
            case 32: return t.TyreRadiusFL;
            case 33: return t.TyreRadiusFR;
            case 34: return t.TyreRadiusRL;
            case 35: return t.TyreRadiusRR;
            case 36: return t.SuspHeightFL;
            case 37: return t.SuspHeightFR;
            case 38: return t.SuspHeightRL;
            case 39: return t.SuspHeightRR;
            case 40: return t.HeaveMs2;
            case 41: return t.GearboxRpm;
            case 42: return t.AbsActive;
            default: throw new ArgumentOutOfRangeException("column");
            }
        }

        /// <summary>
        /// Covers every index except the non-float ones 11, 25, 26, 27 and 42, which Read assigns
        /// itself.
        /// </summary>
        static void SetFloat(LapTraceColumns c, int column, float[] v)
        {
            switch (column) {
            case 0: c.TimeS = v; break;
            case 1: c.OwnS = v; break;
            case 2: c.X = v; break;
            case 3: c.Y = v; break;
            case 4: c.Z = v; break;
            case 5: c.SpeedMs = v; break;
            case 6: c.VelLongMs = v; break;
            case 7: c.ThrottlePct = v; break;
            case 8: c.ThrottleInputPct = v; break;
            case 9: c.BrakePct = v; break;
            case 10: c.BrakeOutputPct = v; break;
            case 12: c.Rpm = v; break;
            case 13: c.YawRateRadS = v; break;
            case 14: c.BodySlipRad = v; break;
            case 15: c.LongAccMs2 = v; break;
            case 16: c.LatAccMs2 = v; break;
            case 17: c.SteeringWheelRad = v; break;
            case 18: c.RoadWheelSteerRad = v; break;
            case 19: c.SlipFL = v; break;
            case 20: c.SlipFR = v; break;
            case 21: c.SlipRL = v; break;
            case 22: c.SlipRR = v; break;
            case 23: c.DrivenSlip = v; break;
            case 24: c.ClutchEngagement = v; break;
            case 28: c.WheelOmegaFL = v; break;
            case 29: c.WheelOmegaFR = v; break;
            case 30: c.WheelOmegaRL = v; break;
            case 31: c.WheelOmegaRR = v; break;
            case 32: c.TyreRadiusFL = v; break;
            case 33: c.TyreRadiusFR = v; break;
            case 34: c.TyreRadiusRL = v; break;
            case 35: c.TyreRadiusRR = v; break;
            case 36: c.SuspHeightFL = v; break;
            case 37: c.SuspHeightFR = v; break;
            case 38: c.SuspHeightRL = v; break;
            case 39: c.SuspHeightRR = v; break;
            case 40: c.HeaveMs2 = v; break;
            case 41: c.GearboxRpm = v; break;
            default: throw new ArgumentOutOfRangeException("column");
            }
        }
    }
}
