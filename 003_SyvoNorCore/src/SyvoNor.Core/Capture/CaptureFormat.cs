/*
 * Defines the binary layout of a capture: a fixed header, then records that each start with one
 * type byte. A writer calls WriteHeader once and then WriteRecord for each record. A reader calls
 * ReadHeader once, then reads each tag byte itself and uses ReadFrame for frame payloads. The
 * methods keep no state and work on a BinaryWriter or BinaryReader the caller supplies, so
 * compression and stream ownership stay with the caller. WriteFrame and ReadFrame are a mirrored
 * pair and must stay in step, field for field.
 */
using System;
using System.IO;

namespace SyvoNor.Core
{
    /// <summary>The framing of a capture file: a magic/version header followed by a
    /// stream of one-byte-tagged records (<see cref="CaptureRecordType"/>).</summary>
    internal static class CaptureFormat
    {
        /// <summary>
        /// ReadHeader rejects any file whose stored version differs from this value, so a layout
        /// change that existing readers cannot follow needs a new value here.
        /// </summary>
        public const int Version = 1;
        /// <summary><see cref="CaptureFormat.WriteFrame"/>/<see cref="CaptureFormat.ReadFrame"/>
        /// move exactly this many fields — checked against the header so a reader from
        /// another build fails loudly rather than mis-reading.</summary>
        public const int FrameFieldCount = 88;

        /// <summary>
        /// These bytes are compared one by one at the start of every file before anything else is
        /// read, and their length sets how many bytes ReadHeader takes for the check.
        /// </summary>
        public static readonly byte[] MagicBytes = { (byte)'G', (byte)'T', (byte)'B', (byte)'C', (byte)'A', (byte)'P', 13, 10 };

        /// <summary>
        /// The header is written in this order: the magic bytes, a 4-byte version, the creation
        /// time as 8-byte ticks, three length-prefixed strings and a 4-byte field count. ReadHeader
        /// reads the same sequence. The version and field count come from the header object, while
        /// ReadHeader checks them against the constants, so a header built with other values
        /// produces a file this class refuses.
        /// </summary>
        public static void WriteHeader(BinaryWriter w, CaptureHeader h)
        {
            w.Write(MagicBytes);
            w.Write(h.FormatVersion);
            // ToUniversalTime converts a Local or Unspecified time before the ticks are taken, so
            // the stored ticks are UTC, and ReadHeader rebuilds the value as DateTimeKind.Utc.
            w.Write(h.CreatedUtc.ToUniversalTime().Ticks);
            // BinaryWriter.Write(string) throws on null, so all three header strings must be
            // non-null.
            w.Write(h.PluginVersion);
            w.Write(h.SimHubVersion);
            w.Write(h.Note);
            w.Write(h.FrameFieldCount);
        }

        public static CaptureHeader ReadHeader(BinaryReader r)
        {
            // ReadBytes returns a shorter array instead of throwing when the stream ends early,
            // which is why the length is checked first; an empty stream yields zero bytes and the
            // too-short error.
            byte[] magic = r.ReadBytes(MagicBytes.Length);
            if (magic.Length != MagicBytes.Length)
                throw new InvalidDataException("Not a SyvoNor capture (too short).");
            for (int i = 0; i < magic.Length; i++)
                if (magic[i] != MagicBytes[i])
                    throw new InvalidDataException("Not a SyvoNor capture (bad magic).");
            int version = r.ReadInt32();
            if (version != Version)
                throw new InvalidDataException($"Unsupported capture format version {version}.");
            // A ticks value outside DateTime's range makes this constructor throw
            // ArgumentOutOfRangeException rather than InvalidDataException.
            var created = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
            string pluginVersion = r.ReadString();
            string simHubVersion = r.ReadString();
            string note = r.ReadString();
            int fields = r.ReadInt32();
            if (fields != FrameFieldCount)
                throw new InvalidDataException($"Capture has {fields} frame fields, expected {FrameFieldCount}.");
            return new CaptureHeader(version, created, pluginVersion, simHubVersion, note, fields);
        }

        /// <summary>
        /// Null text and value are written as empty strings, because BinaryWriter rejects null
        /// strings and the reader expects every string slot to be present.
        /// </summary>
        public static void WriteRecord(BinaryWriter w, in CaptureRecord r)
        {
            w.Write((byte)r.Type);
            switch (r.Type)
            {
                case CaptureRecordType.Frame: WriteFrame(w, r.Frame); break;
                case CaptureRecordType.Marker:
                    // Marker and Info ticks are written as given, without ToUniversalTime, and are
                    // read back labelled UTC, so the record's Utc must already be a UTC time.
                    w.Write(r.Utc.Ticks); w.Write(r.Text ?? ""); break;
                case CaptureRecordType.Info:
                    w.Write(r.Utc.Ticks); w.Write(r.Text ?? ""); w.Write(r.Value ?? ""); break;
            }
        }

        /// <summary>
        /// Each value's width comes from the overload its type selects: a (float) cast gives 4
        /// bytes, an int 4, a double 8, and a mapped bool 1. ReadFrame must call the matching Read
        /// method in the same position; for example, LapCount goes out through Write(int) and comes
        /// back through ReadInt32. One mismatch shifts every later field and every following
        /// record.
        /// </summary>
        public static void WriteFrame(BinaryWriter w, in TelemetryFrame f)
        {
            w.Write(f.TimestampMs);
            // Each (float) cast stores a 4-byte single, so a wider value loses precision on the
            // round trip.
            w.Write((float)f.PosX); w.Write((float)f.PosZ);
            w.Write((float)f.SpeedMs);
            w.Write((float)f.BrakePct);
            w.Write(f.LapCount); w.Write(f.BestLapMs); w.Write(f.LastLapMs);
            // Booleans are written as exactly 1 or 0, and ReadFrame treats any nonzero byte as
            // true.
            w.Write((byte)(f.Paused ? 1 : 0));
            w.Write((byte)(f.OnTrack ? 1 : 0));
            // Channels keeps all 64 bits, while Tier, the four surfaces and Category are narrowed
            // to one byte, so only values that fit in a byte survive.
            w.Write((ulong)f.Channels);
            w.Write((byte)f.Tier);
            w.Write(f.PacketId);
            w.Write(f.SimTimeMs);
            w.Write(f.DtS);
            w.Write((byte)(f.Loading ? 1 : 0));
            w.Write((byte)(f.GameReplay ? 1 : 0));
            w.Write((byte)(f.GameInMenu ? 1 : 0));
            w.Write(f.RawFlags);
            w.Write(f.LapsInRace);
            w.Write((float)f.PosY);
            w.Write((float)f.VelX); w.Write((float)f.VelY); w.Write((float)f.VelZ);
            w.Write((float)f.QuatX); w.Write((float)f.QuatY); w.Write((float)f.QuatZ); w.Write((float)f.QuatW);
            w.Write((float)f.AngVelX); w.Write((float)f.AngVelY); w.Write((float)f.AngVelZ);
            w.Write((float)f.ThrottlePct); w.Write((float)f.ThrottleInputPct); w.Write((float)f.BrakeOutputPct);
            w.Write((float)f.Rpm); w.Write((float)f.GearboxRpm);
            w.Write(f.Gear); w.Write(f.SuggestedGear);
            w.Write((float)f.ClutchPedal); w.Write((float)f.ClutchEngagement);
            w.Write((byte)(f.AbsActive ? 1 : 0));
            w.Write((float)f.WheelOmegaFL); w.Write((float)f.WheelOmegaFR); w.Write((float)f.WheelOmegaRL); w.Write((float)f.WheelOmegaRR);
            w.Write((float)f.TyreRadiusFL); w.Write((float)f.TyreRadiusFR); w.Write((float)f.TyreRadiusRL); w.Write((float)f.TyreRadiusRR);
            w.Write((float)f.SuspHeightFL); w.Write((float)f.SuspHeightFR); w.Write((float)f.SuspHeightRL); w.Write((float)f.SuspHeightRR);
            w.Write((float)f.TyreTempFL); w.Write((float)f.TyreTempFR); w.Write((float)f.TyreTempRL); w.Write((float)f.TyreTempRR);
            w.Write((float)f.BodyHeight);
            w.Write((float)f.RoadNormalX); w.Write((float)f.RoadNormalY); w.Write((float)f.RoadNormalZ);
            w.Write(f.CarCode);
            w.Write(f.MinAlertRpm); w.Write(f.MaxAlertRpm); w.Write(f.CalculatedMaxSpeedKmh);
            w.Write((float)f.TransmissionTopSpeedRaw);
            w.Write((float)f.GearRatio1); w.Write((float)f.GearRatio2); w.Write((float)f.GearRatio3); w.Write((float)f.GearRatio4);
            w.Write((float)f.GearRatio5); w.Write((float)f.GearRatio6); w.Write((float)f.GearRatio7); w.Write((float)f.GearRatio8);
            w.Write((float)f.SteeringWheelRad); w.Write((float)f.SteeringRateRadS);
            w.Write((float)f.SwayMs2); w.Write((float)f.HeaveMs2); w.Write((float)f.SurgeMs2);
            w.Write((byte)f.SurfaceFL); w.Write((byte)f.SurfaceFR); w.Write((byte)f.SurfaceRL); w.Write((byte)f.SurfaceRR);
            w.Write(f.CurrentLapMs);
            w.Write((float)f.WheelSteerFLRad); w.Write((float)f.WheelSteerFRRad);
            w.Write((float)f.DynamicWheelbaseM);
            w.Write((byte)f.Category);
        }

        /// <summary>
        /// The frame is rebuilt in the order WriteFrame wrote it; the initializer runs its
        /// assignments top to bottom, so the order of the members as written is the read order. A
        /// stream that ends partway through throws EndOfStreamException, which CaptureReader treats
        /// as the end of the recording. Enum bytes are cast without a range check, so an unknown
        /// byte becomes an undefined enum value.
        /// </summary>
        public static TelemetryFrame ReadFrame(BinaryReader r) => new TelemetryFrame
        {
            TimestampMs = r.ReadDouble(),
            PosX = r.ReadSingle(), PosZ = r.ReadSingle(),
            SpeedMs = r.ReadSingle(),
            BrakePct = r.ReadSingle(),
            LapCount = r.ReadInt32(), BestLapMs = r.ReadInt32(), LastLapMs = r.ReadInt32(),
            Paused = r.ReadByte() != 0,
            OnTrack = r.ReadByte() != 0,
            Channels = (TelemetryChannels)r.ReadUInt64(),
            Tier = (TelemetryTier)r.ReadByte(),
            PacketId = r.ReadInt32(),
            SimTimeMs = r.ReadDouble(),
            DtS = r.ReadDouble(),
            Loading = r.ReadByte() != 0,
            GameReplay = r.ReadByte() != 0,
            GameInMenu = r.ReadByte() != 0,
            RawFlags = r.ReadInt32(),
            LapsInRace = r.ReadInt32(),
            PosY = r.ReadSingle(),
            VelX = r.ReadSingle(), VelY = r.ReadSingle(), VelZ = r.ReadSingle(),
            QuatX = r.ReadSingle(), QuatY = r.ReadSingle(), QuatZ = r.ReadSingle(), QuatW = r.ReadSingle(),
            AngVelX = r.ReadSingle(), AngVelY = r.ReadSingle(), AngVelZ = r.ReadSingle(),
            ThrottlePct = r.ReadSingle(), ThrottleInputPct = r.ReadSingle(), BrakeOutputPct = r.ReadSingle(),
            Rpm = r.ReadSingle(), GearboxRpm = r.ReadSingle(),
            Gear = r.ReadInt32(), SuggestedGear = r.ReadInt32(),
            ClutchPedal = r.ReadSingle(), ClutchEngagement = r.ReadSingle(),
            AbsActive = r.ReadByte() != 0,
            WheelOmegaFL = r.ReadSingle(), WheelOmegaFR = r.ReadSingle(),
            WheelOmegaRL = r.ReadSingle(), WheelOmegaRR = r.ReadSingle(),
            TyreRadiusFL = r.ReadSingle(), TyreRadiusFR = r.ReadSingle(),
            TyreRadiusRL = r.ReadSingle(), TyreRadiusRR = r.ReadSingle(),
            SuspHeightFL = r.ReadSingle(), SuspHeightFR = r.ReadSingle(),
            SuspHeightRL = r.ReadSingle(), SuspHeightRR = r.ReadSingle(),
            TyreTempFL = r.ReadSingle(), TyreTempFR = r.ReadSingle(),
            TyreTempRL = r.ReadSingle(), TyreTempRR = r.ReadSingle(),
            BodyHeight = r.ReadSingle(),
            RoadNormalX = r.ReadSingle(), RoadNormalY = r.ReadSingle(), RoadNormalZ = r.ReadSingle(),
            CarCode = r.ReadInt32(),
            MinAlertRpm = r.ReadInt32(), MaxAlertRpm = r.ReadInt32(), CalculatedMaxSpeedKmh = r.ReadInt32(),
            TransmissionTopSpeedRaw = r.ReadSingle(),
            GearRatio1 = r.ReadSingle(), GearRatio2 = r.ReadSingle(), GearRatio3 = r.ReadSingle(), GearRatio4 = r.ReadSingle(),
            GearRatio5 = r.ReadSingle(), GearRatio6 = r.ReadSingle(), GearRatio7 = r.ReadSingle(), GearRatio8 = r.ReadSingle(),
            SteeringWheelRad = r.ReadSingle(), SteeringRateRadS = r.ReadSingle(),
            SwayMs2 = r.ReadSingle(), HeaveMs2 = r.ReadSingle(), SurgeMs2 = r.ReadSingle(),
            SurfaceFL = (SurfaceType)r.ReadByte(), SurfaceFR = (SurfaceType)r.ReadByte(),
            SurfaceRL = (SurfaceType)r.ReadByte(), SurfaceRR = (SurfaceType)r.ReadByte(),
            CurrentLapMs = r.ReadInt32(),
            WheelSteerFLRad = r.ReadSingle(), WheelSteerFRRad = r.ReadSingle(),
            DynamicWheelbaseM = r.ReadSingle(),
            Category = (CarCategory)r.ReadByte(),
        };
    }
}
