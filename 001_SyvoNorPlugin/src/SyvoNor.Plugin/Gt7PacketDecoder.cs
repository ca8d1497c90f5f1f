/*
 * Turns one encrypted GT7 telemetry datagram into a TelemetryFrame. TryDecode builds an 8-byte
 * Salsa20 nonce from the still-encrypted 32-bit value at offset 0x40, decrypts the first 0x128
 * bytes into a reusable buffer and checks the magic word. It then reads fields at fixed offsets
 * through F, I32 and I16 and marks the channels it filled. The engine, nonce and packet buffer are
 * instance fields overwritten on every call, so one decoder must not decode on two threads at
 * once, and the frame is written only when a whole packet decodes.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Decrypts a GT7 telemetry datagram (packet "A", Salsa20) and reads it into a TelemetryFrame
    /// with the same fields RawDataAdapter fills from SimHub's packet.
    /// </summary>
    public sealed class Gt7PacketDecoder
    {
        /// <summary>
        /// Datagrams shorter than this are rejected; bytes past it are ignored.
        /// </summary>
        private const int PacketSize = 0x128;
        private const int Magic = 0x47375330;
        private const uint IvMask = 0xDEADBEAF;

        /// <summary>
        /// The key is the first 32 bytes of this ASCII string.
        /// </summary>
        private static readonly KeyParameter Key =
            new KeyParameter(Encoding.ASCII.GetBytes("Simulator Interface Packet GT7 ver 0.0"), 0, 32);

        /// <summary>
        /// These three buffers are reused for every packet, so decoding allocates almost nothing
        /// per datagram.
        /// </summary>
        private readonly Salsa20Engine _salsa = new Salsa20Engine();
        private readonly byte[] _nonce = new byte[8];
        private readonly byte[] _packet = new byte[PacketSize];

        public bool TryDecode(byte[] data, int count, double nowMs, ref TelemetryFrame frame)
        {
            // The count check guards the fixed-offset reads below, which all fall inside the first
            // 0x128 bytes.
            if (data == null || count < PacketSize) return false;

            // The nonce source is read from the raw data before decryption, because the nonce must
            // be known before anything can be decrypted.
            uint iv1 = BitConverter.ToUInt32(data, 0x40);
            // The nonce's first four bytes are the value XOR the mask and the last four are the
            // value itself, both written little-endian by PutUInt32.
            PutUInt32(_nonce, 0, iv1 ^ IvMask);
            PutUInt32(_nonce, 4, iv1);
            // Init runs for each packet so the keystream restarts with this packet's nonce instead
            // of going on from the previous one.
            _salsa.Init(false, new ParametersWithIV(Key, _nonce));
            _salsa.ProcessBytes(data, 0, PacketSize, _packet, 0);
            // With the wrong key or nonce, or with non-GT7 data, decryption yields noise, this
            // check fails and the caller's frame stays as it was.
            if (I32(0x00) != Magic) return false;

            // The frame starts from default, so any field this packet type does not carry stays
            // zero.
            var f = default(TelemetryFrame);
            f.TimestampMs = nowMs;
            f.PosX = F(0x04); f.PosY = F(0x08); f.PosZ = F(0x0C);
            f.SpeedMs = F(0x4C);
            // Pedal scales the raw byte: 255 gives 100, 128 gives about 50.2.
            f.BrakePct = Pedal(_packet[0x92]);
            f.LapCount = I16(0x74);
            // GT7 sends -1 for a lap time it does not have yet; SimHub shows that as zero.
            f.BestLapMs = Math.Max(0, I32(0x78));
            // The same clamp as the best lap: -1 becomes 0.
            f.LastLapMs = Math.Max(0, I32(0x7C));

            // Bit 0 means on track, bit 1 paused and bit 2 loading; loading also counts as paused.
            int flags = BitConverter.ToUInt16(_packet, 0x8E);
            f.RawFlags = flags;
            f.OnTrack = (flags & 1) != 0;
            f.Loading = (flags & 4) != 0;
            f.Paused = (flags & 2) != 0 || f.Loading;

            f.PacketId = I32(0x70);
            f.VelX = F(0x10); f.VelY = F(0x14); f.VelZ = F(0x18);
            f.QuatX = F(0x1C); f.QuatY = F(0x20); f.QuatZ = F(0x24); f.QuatW = F(0x28);
            f.AngVelX = F(0x2C); f.AngVelY = F(0x30); f.AngVelZ = F(0x34);
            f.ThrottlePct = Pedal(_packet[0x91]);
            f.Rpm = F(0x3C);
            f.GearboxRpm = F(0xFC);

            // Low nibble: current gear (0 reverse, 15 neutral); high nibble: suggested (15 none).
            int gear = _packet[0x90] & 0xF, suggested = (_packet[0x90] >> 4) & 0xF;
            // Raw 15 becomes 0 (neutral) and raw 0 becomes -1 (reverse): byte 0x43 gives gear 3
            // with 4 suggested, byte 0xF0 gives reverse with none suggested.
            f.Gear = gear == 15 ? 0 : (gear == 0 ? -1 : gear);
            f.SuggestedGear = suggested == 15 ? 0 : suggested;

            f.ClutchPedal = F(0xF4); f.ClutchEngagement = F(0xF8);
            f.WheelOmegaFL = F(0xA4); f.WheelOmegaFR = F(0xA8); f.WheelOmegaRL = F(0xAC); f.WheelOmegaRR = F(0xB0);
            f.TyreRadiusFL = F(0xB4); f.TyreRadiusFR = F(0xB8); f.TyreRadiusRL = F(0xBC); f.TyreRadiusRR = F(0xC0);
            f.SuspHeightFL = F(0xC4); f.SuspHeightFR = F(0xC8); f.SuspHeightRL = F(0xCC); f.SuspHeightRR = F(0xD0);
            f.TyreTempFL = F(0x60); f.TyreTempFR = F(0x64); f.TyreTempRL = F(0x68); f.TyreTempRR = F(0x6C);
            f.BodyHeight = F(0x38);
            f.RoadNormalX = F(0x94); f.RoadNormalY = F(0x98); f.RoadNormalZ = F(0x9C);
            f.MinAlertRpm = I16(0x88); f.MaxAlertRpm = I16(0x8A);
            f.CalculatedMaxSpeedKmh = I16(0x8C);
            f.TransmissionTopSpeedRaw = F(0x100);
            f.GearRatio1 = F(0x104); f.GearRatio2 = F(0x108); f.GearRatio3 = F(0x10C); f.GearRatio4 = F(0x110);
            f.GearRatio5 = F(0x114); f.GearRatio6 = F(0x118); f.GearRatio7 = F(0x11C); f.GearRatio8 = F(0x120);
            f.CarCode = I32(0x124);
            f.LapsInRace = I16(0x76);

            // These flags mark the optional channels filled above, so consumers can tell a real
            // zero from a channel this source does not send.
            f.Channels = TelemetryChannels.PosY | TelemetryChannels.RawFlags | TelemetryChannels.PacketId
                | TelemetryChannels.Velocity | TelemetryChannels.Rotation | TelemetryChannels.AngularVelocity
                | TelemetryChannels.Throttle | TelemetryChannels.Rpm | TelemetryChannels.GearboxRpm
                | TelemetryChannels.Gear | TelemetryChannels.SuggestedGear | TelemetryChannels.Clutch
                | TelemetryChannels.WheelOmega | TelemetryChannels.TyreRadius | TelemetryChannels.SuspHeight
                | TelemetryChannels.TyreTemp | TelemetryChannels.BodyHeight | TelemetryChannels.RoadPlane
                | TelemetryChannels.AlertRpm | TelemetryChannels.CalculatedMaxSpeed | TelemetryChannels.TransmissionTopSpeed
                | TelemetryChannels.GearRatios | TelemetryChannels.CarCode | TelemetryChannels.LapsInRace;
            // Packet "A" carries none of the later packets' steering, acceleration or tier-C channels.
            f.Tier = TelemetryTier.MembersMissing;

            // The caller's frame is replaced only here, after every read succeeded.
            frame = f;
            return true;
        }

        /// <summary>
        /// Offsets are relative to the decrypted packet and read with BitConverter.
        /// </summary>
        private double F(int offset) { return BitConverter.ToSingle(_packet, offset); }
        private int I32(int offset) { return BitConverter.ToInt32(_packet, offset); }
        private int I16(int offset) { return BitConverter.ToInt16(_packet, offset); }

        /// <summary>Raw 0-255 to 0-100.</summary>
        private static double Pedal(byte raw) { return raw * 100.0 / 255.0; }

        /// <summary>
        /// Writes v in little-endian order whatever the machine's byte order: 0x11223344 becomes 44
        /// 33 22 11.
        /// </summary>
        private static void PutUInt32(byte[] b, int at, uint v)
        {
            b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24);
        }
    }
}
