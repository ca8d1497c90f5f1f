/*
 * Runs the plug-in end to end for replay capture, the session journal, focused practice, the
 * experimental F1 adapter and the error paths, and also drives the capture, journal and practice
 * classes directly. The end-to-end tests build frames with Send or Gt7Datagram and walk one
 * replayed lap with ReplayLap. They then poll with Park, which keeps feeding stationary frames
 * until the worker has caught up or 3000 frames have passed. Settings are written by the
 * beforeInit callback before the plug-in starts. LearnTrack has to give a reference on a known
 * track before capture is armed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GameReaderCommon;
using GTReader;
using SyvoNor.Core;
using Xunit;

namespace SyvoNor.Tests
{
    /// <summary>
    /// Being in the "Plugin" collection makes xUnit run these tests one at a time with the other
    /// classes in that collection, so no two of them use the static PluginHarness.DataRoot at once.
    /// </summary>
    [Collection("Plugin")]
    public class AnalysisJobTests
    {
        // ---- helpers: frames the harness does not send ----

        /// <summary>One 60 Hz frame of the oval at h.S with the given flags and host replay flag (GT7 unless the harness names another game).</summary>
        static void Send(PluginHarness h, ushort flags, bool replay, Action<StatusDataBase> more = null)
        {
            // Drive gives the speed v in m/s and the brake b in percent at distance S along the
            // oval. Position gives x, z and the heading in radians, which is used to split v into
            // velocity components.
            var (v, b) = h.Track.Drive(h.S);
            var (x, z, heading) = h.Track.Position(h.S);
            // The raw packet and the status carry the same values in their own units: brake 100 %
            // becomes BrakeFiltered 255 (100 × 2.55), and 50 m/s becomes SpeedKmh 180. The
            // throttle is full whenever the brake is off.
            var status = new StatusDataBase
            {
                RawData = new GTPacket
                {
                    PacketId = h.PacketId++, Flags = flags, CarCode = h.CarCode, EngineRPM = 6000, CurrentGear = 4, SuggestedGear = 15,
                    Position = new GTVector((float)x, 0, (float)z),
                    Velocity = new GTVector((float)(Math.Cos(heading) * v), 0, (float)(Math.Sin(heading) * v)),
                    Throttle = (byte)(b > 0 ? 0 : 255), BrakeFiltered = (byte)(b * 2.55),
                },
                SpeedKmh = v * 3.6, Brake = b, Throttle = b > 0 ? 0 : 100, CurrentLap = h.Lap,
                LastLapTime = TimeSpan.FromMilliseconds(h.LastLapMs), Rpms = 6000, Gear = "4",
            };
            // The callback runs after the defaults are set, so a test can overwrite any field, for
            // example zeroing both brake channels.
            more?.Invoke(status);
            var data = new GameData { GameName = h.GameName, GameRunning = true, GameReplay = replay, NewData = status };
            h.Plugin.DataUpdate(h.Manager, ref data);
            // Advances by one 60 Hz frame's distance, so 50 m/s moves S by about 0.83 m. Wrapping
            // at the line is left to the caller.
            h.S += v / 60;
        }

        /// <summary>Plays a replay of one lap (from 100 m before the line to 50 m past the next crossing) as <paramref name="frame"/> sends it.</summary>
        static void ReplayLap(PluginHarness h, Action frame)
        {
            // Starting 100 m short of the line gives a run-up before the first crossing.
            h.S = h.Track.Length - 100;
            int frames = 0, crossings = 0, firstCross = 0;
            // Runs while fewer than two crossings have happened or S is under 50 m. S restarts
            // near zero after each wrap, so the loop only ends 50 m after the second crossing.
            while (crossings < 2 || h.S < 50)
            {
                frame(); frames++;
                // S only wraps once it reaches the track length; every other frame goes straight
                // back to the loop test.
                if (h.S < h.Track.Length) continue;
                h.S -= h.Track.Length; h.Lap++; crossings++;
                // The lap time is the frame count between the two crossings at 60 Hz, so 3600
                // frames give 3600 × 1000 / 60 = 60000 ms. LastLapMs changes only at the second
                // crossing, so frames sent during the replayed lap still carry the earlier value.
                if (crossings == 2) h.LastLapMs = (int)((frames - firstCross) * 1000.0 / 60);
                else firstCross = frames;
            }
        }

        /// <summary>
        /// Writes the JSON under the file name the plug-in reads its general settings from. Tests
        /// call this from beforeInit so the values exist before the plug-in loads them.
        /// </summary>
        static void WriteSettings(string common, string json)
        {
            Directory.CreateDirectory(common);
            File.WriteAllText(Path.Combine(common, "SyvoNorPlugin.GeneralSettings.json"), json);
        }

        /// <summary>Stands still on the track, frame by frame, until the condition holds; the action (if any) is sent again every second.
        /// Standing still lets the plug-in's worker catch up with laps driven faster than real time.</summary>
        static bool Park(PluginHarness h, Func<bool> condition, string action = null)
        {
            // Gives up after 3000 frames, which is at least 15 s with the 5 ms sleeps. The
            // condition is read once more on return, so one that became true on the last frame
            // still counts.
            for (int i = 0; i < 3000 && !condition(); i++)
            {
                // At 60 frames per simulated second, i % 60 == 0 resends the action at frames 0,
                // 60, 120 and so on, so an action that did not take effect is tried again.
                if (action != null && i % 60 == 0) h.Action(action);
                h.Frame(0, 0); Thread.Sleep(5);
            }
            return condition();
        }

        /// <summary>Drives clean laps until the plug-in holds a reference on an identified track.</summary>
        static void LearnTrack(PluginHarness h)
        {
            // The reference and the track key come from the worker, so they are polled with Park
            // rather than read once after driving.
            h.DriveLaps(3);
            Assert.True(Park(h, () => h.Prop<bool>("HasReference") && h.Prop<string>("TrackKey") != "unknown"),
                "no reference on a known track: " + h.Prop("Status") + " " + h.Prop("TrackKey"));
        }

        // ---- replay capture ----

        [Fact]
        public void ReplayFramesFromSimHubGiveACapturedReference()
        {
            using var h = new PluginHarness();
            LearnTrack(h);
            // The Step after arming lets the plug-in handle the action before ReplayCaptureState
            // is read.
            h.Action("ArmReplayCapture");
            h.Step();
            Assert.Equal("WaitingForReplay", h.Prop<string>("ReplayCaptureState"));
            // Flags 8 leave clear the on-track value 1 that the unit test below rejects as live
            // driving, and GameReplay is set on every frame.
            ReplayLap(h, () => Send(h, 8, true));
            Assert.True(Park(h, () => h.Prop<string>("ReplayCaptureState") == "Completed"),
                h.Prop("ReplayCaptureState") + ": " + h.Prop("ReplayCaptureMessage"));
            Assert.True(h.Prop<bool>("ReplayFramesSeen"));
            // CapturedLapMs is polled on its own, apart from the Completed state.
            Assert.True(Park(h, () => h.Prop<int>("CapturedLapMs") > 0), "CapturedLapMs " + h.Prop("CapturedLapMs"));
            // The captured time must match the time ReplayLap derived from its frame count within
            // 100 ms, about six frames.
            Assert.InRange(h.Prop<int>("CapturedLapMs"), h.LastLapMs - 100, h.LastLapMs + 100);
        }

        [Fact]
        public void ReplayWithoutBrakePedalGivesBrakeZonesFromItsDeceleration()
        {
            using var h = new PluginHarness();
            LearnTrack(h);
            h.Action("ArmReplayCapture");
            h.Step();
            // Zeroing both the status brake and the raw BrakeFiltered leaves no pedal signal, so
            // any brake zones must come from the speed falling.
            ReplayLap(h, () => Send(h, 8, true, st => { st.Brake = 0; ((GTPacket)st.RawData).BrakeFiltered = 0; }));
            Assert.True(Park(h, () => h.Prop<string>("ReplayCaptureState") == "Completed"),
                h.Prop("ReplayCaptureState") + ": " + h.Prop("ReplayCaptureMessage"));
            // Single() fails the test if the capture wrote no file, or more than one, under the
            // data root.
            string file = Directory.GetFiles(PluginHarness.DataRoot, "captured.gtbref", SearchOption.AllDirectories).Single();
            using var stream = File.OpenRead(file);
            var zones = ReferenceFile.Read(stream).BrakePoints.Where(p => p.Significant).Select(p => p.S).ToArray();
            // The comparer needs the same number and order of points, each within 5 m of a bend
            // start minus BrakeZoneM. For example, a bend at 1000 m with a 120 m zone expects a
            // point between 875 and 885 m.
            Assert.Equal(h.Track.BendStarts.Select(b => b - h.Track.BrakeZoneM), zones, (a, b) => Math.Abs(a - b) < 5);
        }

        /// <summary>A GT7 packet A as the game sends it: plain fields, Salsa20-encrypted, iv1 in clear at 0x40.</summary>
        static byte[] Gt7Datagram(int packetId, double x, double z, double vx, double vz, double speed, double brake, int lap, int lastLapMs, ushort flags, int carCode)
        {
            // 0x128 bytes hold every field written below; the last one is the 4-byte car code at
            // 0x124.
            var p = new byte[0x128];
            // The local writers copy a value in the machine's byte order to a fixed offset of the
            // zero-filled buffer, narrowing doubles to float.
            void I32(int at, int v) => BitConverter.GetBytes(v).CopyTo(p, at);
            void F(int at, double v) => BitConverter.GetBytes((float)v).CopyTo(p, at);
            I32(0x00, 0x47375330);
            F(0x04, x); F(0x0C, z); F(0x10, vx); F(0x18, vz); F(0x3C, 6000); F(0x4C, speed);
            I32(0x70, packetId); BitConverter.GetBytes((short)lap).CopyTo(p, 0x74);
            // 0x7C carries the last lap time, or -1 while no lap time is known; 0x78 is -1 in
            // every datagram built here.
            I32(0x78, -1); I32(0x7C, lastLapMs > 0 ? lastLapMs : -1);
            BitConverter.GetBytes(flags).CopyTo(p, 0x8E);
            // The brake byte uses the same 0–100 to 0–255 scale as Send, and the throttle byte
            // next to it is full only when the brake is off.
            p[0x90] = 0xF4; p[0x91] = (byte)(brake > 0 ? 0 : 255); p[0x92] = (byte)(brake * 2.55);
            I32(0x124, carCode);
            // The value passed beside the packet changes with each packet id, multiplied in
            // wrapping uint arithmetic.
            return TelemetryIntakeTests.Encrypt(p, (uint)packetId * 2654435761u);
        }

        static int FreeUdpPort()
        {
            // Binding to port 0 lets the operating system pick an unused loopback port. The socket
            // is disposed on return, which frees the port for the plug-in to bind.
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)s.LocalEndPoint).Port;
        }

        [Fact]
        public void ForwardedGt7DatagramsGiveACapturedReference()
        {
            int port = FreeUdpPort();
            // These settings switch capture to the UDP forward source on the chosen port, and they
            // are on disk before the plug-in starts.
            using var h = new PluginHarness(beforeInit: common =>
                WriteSettings(common, "{\"ReplayCaptureSource\":\"UdpForward\",\"UdpForwardPort\":" + port + "}"));
            LearnTrack(h);
            h.Action("ArmReplayCapture");
            h.Step();
            Assert.Equal("UdpForward", h.Prop<string>("ReplayCaptureSource"));
            using var udp = new UdpClient();
            // Connect fixes the loopback destination, so Send needs no endpoint for each datagram.
            udp.Connect(IPAddress.Loopback, port);
            int sent = 0;
            ReplayLap(h, () =>
            {
                var (v, b) = h.Track.Drive(h.S);
                var (x, z, heading) = h.Track.Position(h.S);
                // Each frame becomes a full datagram with the same position, velocity, speed and
                // brake as Send, and with flags 8 as in the SimHub replay test.
                var d = Gt7Datagram(h.PacketId++, x, z, Math.Cos(heading) * v, Math.Sin(heading) * v, v, b, h.Lap, h.LastLapMs, 8, h.CarCode);
                udp.Send(d, d.Length);
                // A 2 ms pause every 20 datagrams spaces out a loop that otherwise sends as fast
                // as it can.
                if (++sent % 20 == 0) Thread.Sleep(2);
                h.S += v / 60;
            });
            Assert.True(Park(h, () => h.Prop<string>("ReplayCaptureState") == "Completed"),
                h.Prop("ReplayCaptureState") + ": " + h.Prop("ReplayCaptureMessage"));
            Assert.True(Park(h, () => h.Prop<int>("CapturedLapMs") > 0), "CapturedLapMs " + h.Prop("CapturedLapMs"));
            h.Step();
            // Binding a new client to the same port throws if the plug-in's listener still holds
            // it, and that throw fails the test.
            using var rebind = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));   // the listener let the port go
        }

        // ---- session journal ----

        [Fact]
        public void LapsAreJournaledAndEndSessionClosesTheSessionFile()
        {
            using var h = new PluginHarness();
            h.DriveLaps(2);
            // At least one of the two laps must reach the journal. This is polled because the
            // worker records laps.
            Assert.True(Park(h, () => h.Prop<int>("JournalSessionLaps") >= 1), "journal " + h.Prop("JournalState"));
            Assert.Equal("Recording", h.Prop<string>("JournalState"));
            string id = h.Prop<string>("JournalSessionId");
            // PathFor gives the session file's path relative to a store, here one rooted at the
            // harness data folder.
            string path = JournalFile.PathFor(id);
            var store = new DirectoryFileStore(PluginHarness.DataRoot);
            Assert.True(store.Exists(path), path);
            h.Action("JournalEndSession");
            // Ending the session also runs through the plug-in, so the test waits for Waiting
            // before reading the file back.
            Assert.True(Park(h, () => h.Prop<string>("JournalState") == "Waiting"), "journal " + h.Prop("JournalState"));
            var session = JournalFile.Load(store, path, out _);
            Assert.Equal(JournalSessionState.Closed, session.State);
            Assert.Equal(JournalEndReason.EndedByDriver, session.EndReason);
            Assert.NotEmpty(session.Laps);
        }

        // ---- focused practice ----

        [Fact]
        public void AcceptedRecommendationStartsAndStopsPractice()
        {
            using var h = new PluginHarness();
            h.DriveLaps(4);
            // Four laps must give a composite reference before practice can pick a focus.
            Assert.True(Park(h, () => h.Prop<string>("ReferenceKind") == "Composite"), "reference " + h.Prop("ReferenceKind"));
            h.DriveLaps(1);
            h.DriveLaps(6, brakeShiftM: -15);   // five comparable passes, each braking 15 m early
            // Park re-sends the accept every simulated second until Ready; on failure the message
            // shows why practice is still waiting.
            Assert.True(Park(h, () => h.Prop<string>("PracticeState") == "Ready", "AcceptPracticeRecommendation"),
                h.Prop("PracticeState") + ": " + h.Prop("PracticeWaitingReason"));
            Assert.Equal(5, h.Prop<int>("PracticeBaselinePasses"));
            // The focus text starts with the family name followed by a label beginning with T.
            Assert.StartsWith("BrakeTargetConsistency T", h.Prop<string>("PracticeFocus"));
            h.Action("StartPractice");
            Assert.True(Park(h, () => h.Prop<string>("PracticeState") == "Active"),
                h.Prop("PracticeState") + ": " + h.Prop("PracticeWaitingReason"));
            h.Action("StopPractice");
            // Stopping an active practice ends in Cancelled.
            Assert.True(Park(h, () => h.Prop<string>("PracticeState") == "Cancelled"), h.Prop<string>("PracticeState"));
            // The practice state file stays on disk after the cancel.
            Assert.True(File.Exists(Path.Combine(PluginHarness.DataRoot, "practice", "current.bin")));
        }

        // ---- experimental F1 ----

        [Fact]
        public void EnabledF1TakesTheSharedPropertiesForItsGame()
        {
            // With F1 enabled for the game name F12025, GT7 frames still go to the GT7 adapter, as
            // the first assertion checks.
            using var h = new PluginHarness(beforeInit: common =>
                WriteSettings(common, "{\"F1\":{\"Enabled\":true,\"ExpectedGameName\":\"F12025\"}}"));
            h.DriveLaps(1);
            Assert.Equal("gt7", h.Prop<string>("ActiveGameAdapter"));
            h.GameName = "F12025";
            // Thirty frames sent under the F1 game name, with flags 9, no replay and changed rpm,
            // gear and coordinates, switch the active adapter.
            for (int i = 0; i < 30; i++) Send(h, 9, false, s => { s.Rpms = 11000; s.Gear = "6"; s.CarCoordinates = new[] { 1.0, 0, 2.0 }; });
            Assert.Equal("experimental-f1-normalized", h.Prop<string>("ActiveGameAdapter"));
            Assert.Equal("F12025", h.Prop<string>("F1ObservedGame"));
            // Compared to three decimals: the published km/h must equal FastMs × 3.6 for the speed
            // Drive gives at these positions.
            Assert.Equal(h.Track.FastMs * 3.6, h.Prop<double>("F1SpeedKmh"), 3);
            Assert.Equal(11000, h.Prop<double>("F1Rpm"));
            Assert.Equal("6", h.Prop<string>("F1Gear"));
            // While F1 is active, the shared Status property mirrors the F1 status text, and F1
            // frames build no reference.
            Assert.Equal(h.Prop<string>("F1Status"), h.Prop<string>("Status"));
            Assert.False(h.Prop<bool>("HasReference"));
            h.GameName = "GranTurismo7";
            h.Step();
            Assert.Equal("gt7", h.Prop<string>("ActiveGameAdapter"));
            // Back on GT7, the F1 speed reads NaN instead of keeping the last F1 value.
            Assert.True(double.IsNaN(h.Prop<double>("F1SpeedKmh")));
        }

        // ---- rules and error paths ----

        [Fact]
        public void ForwardingRefusesTheReservedOrABusyPort()
        {
            using (var h = new PluginHarness(beforeInit: common =>
                WriteSettings(common, "{\"ReplayCaptureSource\":\"UdpForward\",\"UdpForwardPort\":33740}")))
            {
                h.Action("ArmReplayCapture");
                h.Step();
                // Arming with this configured port leaves capture Unavailable, with a message
                // naming SimHub's GT7 reader.
                Assert.Equal("Unavailable", h.Prop<string>("ReplayCaptureState"));
                Assert.Contains("SimHub's GT7 reader", h.Prop<string>("ReplayCaptureMessage"));
            }
            // The port check is static, so no plug-in is needed; 1023 is refused.
            Assert.False(ReplayCaptureAnalyzer.IsAllowedForwardPort(1023, out _));
            // Binding port 0 makes the OS choose a port that this client then holds, so the port
            // is in use when the analyzer tries it.
            using (var busy = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)busy.Client.LocalEndPoint).Port;
                // OpenForwardSocket returns null rather than throwing on a taken port, and puts
                // the cause in reason.
                Assert.Null(ReplayCaptureAnalyzer.OpenForwardSocket(port, 100, out string reason));
                Assert.Contains("in use", reason);
            }
        }

        /// <summary>
        /// Builds a replay frame from the packet id alone at 60 Hz: id 60 gives TimestampMs 1000
        /// and PosX 50 m at a steady 50 m/s. The value 2 in flags sets Paused and 1 sets OnTrack,
        /// so the default 8 gives a frame that is neither.
        /// </summary>
        static TelemetryFrame Replay(int id, int lap, int flags = 8, int car = 1234) => new TelemetryFrame
        {
            PacketId = id, TimestampMs = id * 1000.0 / 60, PosX = id * 50.0 / 60, SpeedMs = 50, LapCount = lap, RawFlags = flags, CarCode = car,
            Paused = (flags & 2) != 0, OnTrack = (flags & 1) != 0,
            Channels = TelemetryChannels.RawFlags | TelemetryChannels.PacketId | TelemetryChannels.CarCode,
        };

        [Fact]
        public void ReplayCaptureRejectsBrokenReplaysAndGivesUpWithoutFrames()
        {
            // Each call builds a fresh session armed at time 0 from SimHub. It reaches Recording
            // at the start line, takes one bad frame and returns the rejection message.
            string Reject(TelemetryFrame bad)
            {
                var session = new ReplayCaptureSession(new CoachSettings(), f => null);
                session.Arm(0, ReplayCaptureSource.SimHub, false, null);
                // The time argument grows by about 1000/60 per call, matching the frames' 60 Hz
                // timestamps.
                session.OnFrame(Replay(1, 1), 16);
                session.OnFrame(Replay(2, 2), 33);   // the lap count rose: the start line
                Assert.Equal(ReplayCaptureState.Recording, session.State);
                session.OnFrame(bad, 50);
                Assert.Equal(ReplayCaptureState.Rejected, session.State);
                return session.Message;
            }
            // Flags 9 add the on-track value 1 to the replay flags, so the frame reads as live
            // driving.
            Assert.Contains("Live driving", Reject(Replay(3, 2, flags: 9)));
            Assert.Contains("paused", Reject(Replay(3, 2, flags: 8 | 2)));
            // A lap count of 1 after 2 is a lap going backwards.
            Assert.Contains("rewound", Reject(Replay(3, 1)));
            Assert.Contains("car changed", Reject(Replay(3, 2, car: 99)));
            // Packet id 40 straight after 2 leaves out 37 ids.
            Assert.Contains("gap", Reject(Replay(40, 2)));

            var idle = new ReplayCaptureSession(new CoachSettings(), f => null);
            idle.Arm(0, ReplayCaptureSource.UdpForward, false, null);
            // With no frames at all, a check exactly NoFramesMs after arming at 0 gives up as
            // Unavailable.
            idle.CheckTimeouts(ReplayCaptureSession.NoFramesMs, true);
            Assert.Equal(ReplayCaptureState.Unavailable, idle.State);
            Assert.Contains("No forwarded GT7 packets", idle.Message);
        }

        [Fact]
        public void JournalDropsEmptySessionsAndSealsOnesLeftOpenByACrash()
        {
            using var temp = new TempFolder();
            var store = new DirectoryFileStore(temp.Path);
            // The journal writes through a store in a temporary folder, away from the plug-in data
            // root.
            var journal = new SessionJournal(store, new CoachSettings(), null, "test");
            // Begin creates the session file at once, before any lap.
            journal.Begin(1, DateTime.UtcNow, "trk", "", "car", "", "1.71");
            string empty = JournalFile.PathFor(journal.CurrentSessionId);
            Assert.True(store.Exists(empty));
            journal.Close(JournalEndReason.EndedByDriver);
            Assert.False(store.Exists(empty));   // nothing driven, nothing kept

            journal.Begin(2, DateTime.UtcNow, "trk", "", "car", "", "1.71");
            journal.RecordLap(new JournalLapInput { SessionOrdinal = 2, LapNumber = 1, RecordedUtc = DateTime.UtcNow, LapTimeMs = 60000, Track = "trk", Car = "car" });
            // Checkpoint writes the open session to the store and reports success. The session is
            // then left unclosed, as after a crash.
            Assert.True(journal.Checkpoint());
            string open = JournalFile.PathFor(journal.CurrentSessionId);   // the process dies here
            // A fresh journal over the same store finds exactly one open session and seals it.
            Assert.Equal(1, new SessionJournal(store, new CoachSettings(), null, "test").Recover());
            var sealedSession = JournalFile.Load(store, open, out _);
            Assert.Equal((JournalSessionState.Incomplete, JournalEndReason.Interrupted), (sealedSession.State, sealedSession.EndReason));
        }

        [Fact]
        public void JournalTrendsFollowTheSessionsLapsWhenItEndsInAPartialAttempt()
        {
            var session = new JournalSession();
            // Every lap carries one valid pass of unit 1, and lap n takes 5 + n × 0.01 s, so lap 3
            // takes 5.03 s.
            JournalLap Lap(int n, LapFlags flags) => new JournalLap { LapNumber = n, Flags = (int)flags, Units = { new JournalUnitPass { UnitId = 1, Valid = true, TimeS = 5 + n * 0.01 } } };
            for (int n = 1; n <= 6; n++) session.Laps.Add(Lap(n, LapFlags.CleanMask));
            session.Laps.Add(Lap(7, LapFlags.PartialAttempt));   // the plug-in stopped mid-lap
            var trend = Assert.Single(JournalSummary.Compute(session).Units);
            // The six clean laps count as valid passes. The partial attempt is counted apart as
            // other context, not dropped.
            Assert.Equal((6, 1), (trend.ValidPasses, trend.OtherContextPasses));
        }

        [Fact]
        public void PracticeKeepsItsBaselineComparableAndPausesOrRefusesStoredExercises()
        {
            using var temp = new TempFolder();
            var store = new DirectoryFileStore(temp.Path);
            // This exercise has its own subfolder, so its stored state stays apart from the main
            // exercise below.
            var unmeasured = new PracticeExercise(new DirectoryFileStore(Path.Combine(temp.Path, "first")));
            unmeasured.Choose(PracticeFamily.BrakeTargetConsistency, 2);
            unmeasured.Observe(new PracticePass { SourceId = "lap", Context = "ctx", Metric = double.NaN, RecordedUtc = DateTime.UtcNow });
            Assert.Equal(PracticeState.CollectingBaseline, unmeasured.Snapshot.State);   // a first pass without measures changes no context
            var exercise = new PracticeExercise(store);
            exercise.Choose(PracticeFamily.BrakeTargetConsistency, 2);
            // Every pass has metric 10, time 5 s and exit speed 20 m/s; only the entry speed
            // varies.
            PracticePass Pass(int i, double entry) => new PracticePass { SourceId = "lap" + i, Context = "ctx", Metric = 10, TimeS = 5, ExitSpeedMs = 20, EntrySpeedMs = entry, RecordedUtc = DateTime.UtcNow };
            exercise.Observe(Pass(0, 40));
            exercise.Observe(Pass(1, 50));   // entry 25 % faster: not comparable
            // Four more comparable passes bring the eligible baseline to five.
            for (int i = 2; i < 6; i++) exercise.Observe(Pass(i, 40));
            var status = exercise.Snapshot;
            // Five eligible passes at metric 10 give target 9.0, and the fast-entry pass is
            // counted as excluded.
            Assert.Equal((PracticeState.Ready, 5, 1, 9.0), (status.State, status.BaselineEligible, status.Excluded, status.Target));
            // Starting under a context other than the baseline's is refused and pauses the
            // exercise.
            Assert.False(exercise.Start("another car"));
            Assert.Equal(PracticeState.Paused, exercise.Snapshot.State);
            Assert.True(exercise.Start("ctx"));
            Assert.Equal(PracticeState.Active, exercise.Snapshot.State);

            var restarted = new PracticeExercise(store).Snapshot;   // a plug-in restart never resumes by itself
            Assert.Equal(PracticeState.Paused, restarted.State);
            Assert.StartsWith("Restarted", restarted.Reason);

            // Overwriting the state file with text makes the next load fail.
            File.WriteAllText(Path.Combine(temp.Path, "practice", "current.bin"), "not a practice file");
            var unreadable = new PracticeExercise(store);
            Assert.StartsWith("Stored practice could not be read", unreadable.Snapshot.Reason);
            // While the stored exercise is unreadable, choosing a new one throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => unreadable.Choose(PracticeFamily.BrakeTargetConsistency, 1));
        }
    }
}
