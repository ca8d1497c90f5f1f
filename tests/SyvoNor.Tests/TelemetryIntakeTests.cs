/*
 * Feeds telemetry into the plug-in's two intake paths and checks the TelemetryFrame each produces.
 * RawDataAdapter maps a host GameData carrying a raw packet object into a frame. Gt7PacketDecoder
 * decrypts and parses packet bytes. Data builds the GameData with status defaults (180 km/h, brake
 * 40, lap 3, last lap 83456 ms) that the adapter test expects to see in the frame. Encrypt uses
 * BouncyCastle's Salsa20 so the decoder test can start from known plain fields at fixed offsets.
 */
using System;
using System.Text;
using GameReaderCommon;
using GTReader;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using SyvoNor.Core;
using SyvoNor.Plugin;
using Xunit;

namespace SyvoNor.Tests
{
    public class TelemetryIntakeTests
    {
        private static GameData Data(string game, object raw, StatusDataBase nd = null)
        {
            // Defaults apply only when no status is passed; the raw object is set on whichever
            // status is used.
            nd = nd ?? new StatusDataBase { SpeedKmh = 180, Brake = 40, CurrentLap = 3, LastLapTime = TimeSpan.FromMilliseconds(83456) };
            nd.RawData = raw;
            return new GameData { GameName = game, GameRunning = true, NewData = nd };
        }

        [Fact]
        public void RawDataAdapterTurnsAGt7PacketIntoAFrame()
        {
            // Flags 1|2 give RawFlags 3, which the frame reads as on track and paused but not
            // loading.
            var packet = new GTPacket
            {
                PacketId = 77, Flags = 1 | 2, CarCode = 3351, Position = new GTVector(12.5f, 3f, -40f),
                Velocity = new GTVector(50, 0, 1), BrakeFiltered = 255, Throttle = 51, CurrentGear = 3, SuggestedGear = 15, EngineRPM = 7100,
            };
            var adapter = new RawDataAdapter();
            Assert.True(adapter.TryToFrame(Data("GranTurismo7", packet), out var f), adapter.StatusText);
            Assert.Equal((12.5, 3.0, -40.0), (f.PosX, f.PosY, f.PosZ));
            // 50 m/s is the 180 km/h default divided by 3.6; the Velocity vector's length would be
            // about 50.01, which fails at six places.
            Assert.Equal(50, f.SpeedMs, 6);
            // BrakePct 40 comes from the status Brake, BrakeOutputPct 100 from BrakeFiltered 255
            // (255/255), and ThrottlePct 20 from Throttle 51 (51/255 = 0.2).
            Assert.Equal((40.0, 100.0, 20.0), (f.BrakePct, f.BrakeOutputPct, f.ThrottlePct));
            Assert.Equal((3, 83456, 77, 3351), (f.LapCount, f.LastLapMs, f.PacketId, f.CarCode));
            // A suggested gear of 15 comes out as 0, in this path and in the decoder test alike.
            Assert.Equal((3, 0, 7100.0), (f.Gear, f.SuggestedGear, f.Rpm));
            Assert.True(f.OnTrack && f.Paused && !f.Loading && f.RawFlags == 3);
            Assert.Equal(TelemetryChannels.PacketId | TelemetryChannels.RawFlags | TelemetryChannels.CarCode,
                f.Channels & (TelemetryChannels.PacketId | TelemetryChannels.RawFlags | TelemetryChannels.CarCode));
            Assert.StartsWith("ok(raw Position, flags", adapter.StatusText);

            // Another game stays idle; coming back to GT7 resolves again.
            Assert.False(adapter.TryToFrame(Data("AssettoCorsa", new object()), out _));
            Assert.Equal("NotGt7", adapter.StatusText);
            Assert.True(adapter.TryToFrame(Data("GranTurismo7", packet), out _));
        }

        /// <summary>A raw packet without a position member.</summary>
        public class PositionlessPacket { public int PacketId; }

        [Fact]
        public void WithoutARawPositionTheAdapterUsesCarCoordinatesOrStaysIdle()
        {
            var adapter = new RawDataAdapter();
            // With no Position member the adapter falls back to CarCoordinates; 36 km/h is 10 m/s.
            var nd = new StatusDataBase { CarCoordinates = new[] { 1.0, 2.0, 3.0 }, SpeedKmh = 36 };
            Assert.True(adapter.TryToFrame(Data("GranTurismo7", new PositionlessPacket(), nd), out var f));
            Assert.Equal((1.0, 2.0, 3.0), (f.PosX, f.PosY, f.PosZ));
            Assert.True(f.OnTrack, "without flags the frame counts as on track");
            Assert.Equal("ok(CarCoordinates, no flags)", adapter.StatusText);

            var other = new RawDataAdapter();
            // A fresh adapter given neither a position member nor coordinates returns false and
            // reports NoFields.
            Assert.False(other.TryToFrame(Data("GranTurismo7", new PositionlessPacket(), new StatusDataBase()), out _));
            Assert.Equal("NoFields", other.StatusText);
        }

        /// <summary>
        /// Packet length, 296 bytes; the decoder refuses any shorter count.
        /// </summary>
        private const int Size = 0x128;

        /// <summary>Encrypts packet "A" as GT7 does: Salsa20 keyed by the packet text, nonce from the IV at 0x40.</summary>
        internal static byte[] Encrypt(byte[] plain, uint iv1)
        {
            var nonce = new byte[8];
            // Nonce bytes 0–3 are iv1 XOR a fixed constant and bytes 4–7 are iv1 itself, both in
            // BitConverter's byte order.
            BitConverter.GetBytes(iv1 ^ 0xDEADBEAF).CopyTo(nonce, 0);
            BitConverter.GetBytes(iv1).CopyTo(nonce, 4);
            var salsa = new Salsa20Engine();
            // The key is the first 32 bytes of the ASCII text.
            salsa.Init(true, new ParametersWithIV(new KeyParameter(Encoding.ASCII.GetBytes("Simulator Interface Packet GT7 ver 0.0"), 0, 32), nonce));
            var c = new byte[Size];
            // All Size bytes are encrypted, then iv1 is written in clear at 0x40 over the
            // ciphertext so the decoder can rebuild the nonce.
            salsa.ProcessBytes(plain, 0, Size, c, 0);
            BitConverter.GetBytes(iv1).CopyTo(c, 0x40);
            return c;
        }

        [Fact]
        public void Gt7PacketDecoderReadsAnEncryptedPacketAndRefusesACorruptOne()
        {
            var p = new byte[Size];
            void F(int at, float v) => BitConverter.GetBytes(v).CopyTo(p, at);
            void I(int at, int v) => BitConverter.GetBytes(v).CopyTo(p, at);
            void S(int at, short v) => BitConverter.GetBytes(v).CopyTo(p, at);
            // Plain fields go at fixed offsets through the local helpers, in BitConverter's byte
            // order; the value at 0x00 is the header the decoder checks.
            I(0x00, 0x47375330);
            F(0x04, 101.5f); F(0x08, 2.25f); F(0x0C, -33f); F(0x3C, 6500f); F(0x4C, 44.5f);
            // Packet id 9001 at 0x70, lap 4 at 0x74, best lap -1 at 0x78 (read back as 0), last
            // lap 91234 at 0x7C, and flags 5 at 0x8E, read back as on track, loading and paused.
            I(0x70, 9001); S(0x74, 4); I(0x78, -1); I(0x7C, 91234); S(0x8E, 1 | 4);
            // 0x90 gives gear 2 from its low four bits and a suggested gear read back as 0; 0x91
            // 255 becomes throttle 100 and 0x92 102 becomes brake 40 (102/255 = 0.4); 0x124 holds
            // car code 2149.
            p[0x90] = 0xF2; p[0x91] = 255; p[0x92] = 102; I(0x124, 2149);
            byte[] packet = Encrypt(p, 0x12345678);

            var decoder = new Gt7PacketDecoder();
            var f = default(TelemetryFrame);
            Assert.True(decoder.TryDecode(packet, packet.Length, 1234, ref f));
            Assert.Equal((101.5, 2.25, -33.0, 44.5, 6500.0), (f.PosX, f.PosY, f.PosZ, f.SpeedMs, f.Rpm));
            Assert.Equal((4, 0, 91234, 9001, 2149), (f.LapCount, f.BestLapMs, f.LastLapMs, f.PacketId, f.CarCode));
            Assert.Equal((2, 0, 40.0, 100.0), (f.Gear, f.SuggestedGear, f.BrakePct, f.ThrottlePct));
            Assert.True(f.OnTrack && f.Loading && f.Paused && f.RawFlags == 5 && f.TimestampMs == 1234);

            var refused = default(TelemetryFrame);
            byte[] corrupt = (byte[])packet.Clone();
            // Changes a byte of the encrypted header, so the decrypted header no longer matches
            // and the packet is refused.
            corrupt[2] ^= 0x40;
            Assert.False(decoder.TryDecode(corrupt, corrupt.Length, 0, ref refused));
            // A length one byte short and a null buffer are refused too, and the refused frame
            // keeps its default PacketId 0.
            Assert.False(decoder.TryDecode(packet, Size - 1, 0, ref refused));
            Assert.False(decoder.TryDecode(null, 0, 0, ref refused));
            Assert.Equal(0, refused.PacketId);
        }
    }
}
