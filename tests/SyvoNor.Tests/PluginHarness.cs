using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GameReaderCommon;
using GTReader;
using SimHub.Plugins;
using SyvoNor.Plugin;
using Xunit;

namespace SyvoNor.Tests
{
    /// <summary>The plug-in's folder is shared by every plug-in test, so they run one at a time.</summary>
    [CollectionDefinition("Plugin", DisableParallelization = true)]
    public sealed class PluginCollection { }

    /// <summary>An oval of two straights and two half-circle bends, with a braking zone before each bend.</summary>
    public sealed class Oval
    {
        /// <summary>
        /// With the defaults a lap takes about 28.3 s. The 440 m at full speed take 8.8 s, each 80
        /// m braking zone takes 80/25·ln 2 ≈ 2.22 s, and the two bends (377 m at 25 m/s) take 15.08
        /// s.
        /// </summary>
        public double Straight = 300, Radius = 60, FastMs = 50, SlowMs = 25, BrakeZoneM = 80;
        /// <summary>
        /// With the defaults this is 600 + 120π ≈ 977 m. The lap starts at the origin heading along
        /// +x.
        /// </summary>
        public double Length => 2 * Straight + 2 * Math.PI * Radius;
        /// <summary>
        /// With the defaults these are 300 m and 600 + 60π ≈ 788.5 m.
        /// </summary>
        public double[] BendStarts => new[] { Straight, 2 * Straight + Math.PI * Radius };

        public (double x, double z, double heading) Position(double s)
        {
            // C# % keeps the sign of the dividend, so this step is needed to wrap any s, negative
            // ones included, into [0, Length).
            s = ((s % Length) + Length) % Length;
            if (s < Straight) return (s, 0, 0);
            s -= Straight;
            // The first bend turns about the centre (Straight, Radius) and ends at z = 2·Radius,
            // heading π.
            if (s < Math.PI * Radius) { double a = s / Radius; return (Straight + Radius * Math.Sin(a), Radius - Radius * Math.Cos(a), a); }
            s -= Math.PI * Radius;
            if (s < Straight) return (Straight - s, 2 * Radius, Math.PI);
            // The second bend ends back at the origin, so the path has no jump at the line.
            s -= Straight; double b = s / Radius; return (-Radius * Math.Sin(b), Radius + Radius * Math.Cos(b), Math.PI + b);
        }

        /// <summary>Speed (m/s) and brake (0-100) at lap distance s; <paramref name="brakeShiftM"/> moves each brake point.</summary>
        public (double speed, double brake) Drive(double s, double brakeShiftM = 0)
        {
            s = ((s % Length) + Length) % Length;
            foreach (double bend in BendStarts)
            {
                // A negative shift brakes earlier: -40 makes each zone 120 m long.
                double from = bend - BrakeZoneM + brakeShiftM;
                // Speed falls linearly with distance, from FastMs to SlowMs.
                if (s >= from && s < bend) return (FastMs - (FastMs - SlowMs) * (s - from) / (bend - from), 100);
                if (s >= bend && s < bend + Math.PI * Radius) return (SlowMs, 0);
            }
            return (FastMs, 0);
        }
    }

    /// <summary>Does SimHub's part for a test: Init, DataUpdate with GT7 frames, properties, actions, End.</summary>
    public sealed class PluginHarness : IDisposable
    {
        /// <summary>
        /// PluginsData lives beside the plug-in assembly, so every test shares it.
        /// </summary>
        public static string Folder => Path.GetDirectoryName(typeof(SyvoNorPlugin).Assembly.Location);
        public static string DataRoot => Path.Combine(Folder, "PluginsData", "Common", "SyvoNor");

        public PluginManager Manager;
        public SyvoNorPlugin Plugin;
        public readonly Oval Track = new Oval();
        public int PacketId = 1, Lap = 1, CarCode = 1234, LastLapMs, BestLapMs;
        public double TimeMs, S;
        public string GameName = "GranTurismo7";

        /// <summary>Clears the plug-in's data unless <paramref name="keepData"/>, then starts the plug-in.</summary>
        public PluginHarness(bool keepData = false, Action<string> beforeInit = null)
        {
            // The folder is cleared before Init so that no test sees another test's references or
            // settings.
            if (!keepData && Directory.Exists(Path.Combine(Folder, "PluginsData"))) Directory.Delete(Path.Combine(Folder, "PluginsData"), true);
            // Runs after the clear and before Init, so the files it writes are what the plug-in
            // finds at start. The Common folder may not exist yet.
            beforeInit?.Invoke(Path.Combine(Folder, "PluginsData", "Common"));
            Start();
        }

        public void Start()
        {
            // Each start gets a fresh manager and plug-in, while the files on disk stay.
            Manager = new PluginManager();
            Plugin = new SyvoNorPlugin { PluginManager = Manager };
            Plugin.Init(Manager);
        }

        public object Prop(string name) => Manager.GetPropertyValue(name);
        /// <summary>
        /// Invariant culture keeps the conversion the same under any system locale.
        /// </summary>
        public T Prop<T>(string name) => (T)Convert.ChangeType(Prop(name), typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        public void Action(string name) => Assert.True(Manager.TriggerAction(name), "no action " + name);

        /// <summary>One 60 Hz GT7 frame at lap distance S, then S advances by the speed.</summary>
        public void Frame(double speedMs, double brakePct, ushort flags = 9, double lateral = 0, double steer = 0)
        {
            var (x, z, heading) = Track.Position(S);
            // Moves the car sideways by lateral metres along the heading's normal (-sin, cos).
            x += -Math.Sin(heading) * lateral; z += Math.Cos(heading) * lateral;
            // Pedals use a 0-255 scale, so 100 % brake gives 255. Throttle is full whenever the
            // brake is not pressed.
            var packet = new GTPacket
            {
                PacketId = PacketId++, Flags = flags, CarCode = CarCode, EngineRPM = 6000, CurrentGear = 4, SuggestedGear = 15,
                Position = new GTVector((float)x, 0, (float)z),
                Velocity = new GTVector((float)(Math.Cos(heading) * speedMs), 0, (float)(Math.Sin(heading) * speedMs)),
                Throttle = (byte)(brakePct > 0 ? 0 : 255), BrakeFiltered = (byte)(brakePct * 2.55), WheelRotation = (float)steer,
            };
            // 50 m/s shows as 180 km/h.
            var status = new StatusDataBase
            {
                RawData = packet, SpeedKmh = speedMs * 3.6, Brake = brakePct, Throttle = brakePct > 0 ? 0 : 100, CurrentLap = Lap,
                LastLapTime = TimeSpan.FromMilliseconds(LastLapMs), BestLapTime = TimeSpan.FromMilliseconds(BestLapMs), Rpms = 6000, Gear = "4",
            };
            var data = new GameData { GameName = GameName, GameRunning = true, NewData = status };
            Plugin.DataUpdate(Manager, ref data);
            // Time is simulated at 60 Hz, about 16.7 ms per frame, no matter how fast frames are
            // sent.
            TimeMs += 1000.0 / 60;
            S += speedMs / 60;
        }

        private double _lapStartMs;

        /// <summary>One frame of the oval's driving line; at the line the lap count goes up and the lap time is reported.</summary>
        public void Step(double brakeShiftM = 0)
        {
            var (v, b) = Track.Drive(S, brakeShiftM);
            Frame(v, b);
            // S can overshoot Length within one frame. The overshoot carries into the next lap.
            if (S < Track.Length) return;
            // Lap times come from simulated time. The first lap counts from TimeMs 0.
            S -= Track.Length; LastLapMs = (int)(TimeMs - _lapStartMs); _lapStartMs = TimeMs; Lap++;
            // Zero means there is no best lap yet.
            if (BestLapMs == 0 || LastLapMs < BestLapMs) BestLapMs = LastLapMs;
        }

        /// <summary>Drives on to lap distance <paramref name="s"/> of the current lap.</summary>
        public void DriveTo(double s, double brakeShiftM = 0) { int lap = Lap; while (Lap == lap && S < s) Step(brakeShiftM); }

        /// <summary>Drives until the line has been crossed <paramref name="laps"/> times.</summary>
        public void DriveLaps(int laps, double brakeShiftM = 0) { int target = Lap + laps; while (Lap < target) Step(brakeShiftM); }

        /// <summary>Drives on, frame by frame, until the condition holds (the plug-in's worker finishes laps in the background).</summary>
        public bool DriveUntil(Func<bool> condition, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // The timeout is measured in wall time. False means the condition never held.
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Step();
                // Yields every 30 frames so that background work keeps up with the frames.
                if (PacketId % 30 == 0) Thread.Sleep(1);
            }
            return true;
        }

        public void End() { Plugin.End(Manager); }
        public void Dispose()
        {
            // An ObjectDisposedException from End is ignored so that the folder is still removed.
            try { End(); } catch (ObjectDisposedException) { }
            if (Directory.Exists(Path.Combine(Folder, "PluginsData"))) Directory.Delete(Path.Combine(Folder, "PluginsData"), true);
        }
    }
}
