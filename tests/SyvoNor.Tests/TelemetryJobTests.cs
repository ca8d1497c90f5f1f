/*
 * Runs the whole plug-in through PluginHarness and checks the properties it publishes on telemetry
 * health and capture recording, plus the probe log it writes under logs/. Both tests use the
 * harness's shared data folders, belong to the "Plugin" collection, and delete PluginsData in
 * finally so the next run starts without old files. The engine's snapshot and the capture file are
 * not updated directly by each step, so the tests sleep or poll before reading them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using SyvoNor.Core;
using Xunit;

namespace SyvoNor.Tests
{
    /// <summary>
    /// xUnit runs classes in the same collection one after another rather than in parallel, which
    /// keeps these tests apart on the shared data root.
    /// </summary>
    [Collection("Plugin")]
    public class TelemetryJobTests
    {
        /// <summary>The engine publishes its snapshot at most every 100 ms of wall time: wait, then one more frame.</summary>
        private static void Settle(PluginHarness h) { Thread.Sleep(150); h.Step(); }

        /// <summary>The probe log the plug-in keeps under logs/ for this session.</summary>
        private static string ProbeLog()
        {
            // Single() throws unless exactly one probe log exists, which is why RemoveData clears
            // the folder after each test.
            string file = Directory.GetFiles(Path.Combine(PluginHarness.DataRoot, "logs"), "probe-*.log").Single();
            // FileShare.ReadWrite lets the log be read while the plug-in still holds it open for
            // writing.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        private static void RemoveData()
        {
            string data = Path.Combine(PluginHarness.Folder, "PluginsData");
            // Deletes everything the harness wrote under its folder, logs and captures included.
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }

        [Fact]
        public void TelemetryHealthPropertiesFollowTheStream()
        {
            try
            {
                using (var h = new PluginHarness())
                {
                    // Before any frame the tier and session read Unknown and EffectiveHz reads -1.
                    Assert.Equal(("Unknown", "Unknown", -1.0), (h.Prop<string>("TelemetryTier"), h.Prop<string>("SessionState"), h.Prop<double>("EffectiveHz")));

                    // 120 plain steps followed by a settle give tier C, 60 Hz and no duplicates.
                    for (int i = 0; i < 120; i++) h.Step();
                    Settle(h);
                    Assert.Equal("C", h.Prop<string>("TelemetryTier"));
                    Assert.Contains("PacketId", h.Prop<string>("LiveChannels"));
                    Assert.Contains("Surface", h.Prop<string>("LiveChannels"));
                    Assert.Equal((60.0, 0.0, true), (h.Prop<double>("EffectiveHz"), h.Prop<double>("DuplicateFramesPct"), h.Prop<bool>("DerivativesAllowed")));
                    Assert.Equal(("Driving", "NoReference"), (h.Prop<string>("SessionState"), h.Prop<string>("Status")));

                    // Repeated packets count as duplicates; a paused game is seen as paused.
                    for (int i = 0; i < 30; i++) { h.PacketId--; h.Step(); }
                    // Decrementing before each step repeats the previous id, so those 30 frames
                    // count as duplicates. The sleep lets the next frame, sent with flags 1|2,
                    // publish a snapshot that shows the paused state.
                    Thread.Sleep(150);
                    h.Frame(0, 0, flags: 1 | 2);
                    Assert.InRange(h.Prop<double>("DuplicateFramesPct"), 30, 60);
                    Assert.Equal("Paused", h.Prop<string>("SessionState"));

                    // Every third packet only: 20 Hz is too sparse for derivatives.
                    for (int i = 0; i < 80; i++) { h.PacketId += 2; h.Step(); }
                    // Skipping ids this way should give about 20 Hz from 60 Hz frames; the range
                    // 15–29 allows for timing, and at that rate derivatives are turned off.
                    Settle(h);
                    Assert.InRange(h.Prop<double>("EffectiveHz"), 15, 29);
                    Assert.False(h.Prop<bool>("DerivativesAllowed"));

                    // Another game: the plug-in stays idle and says why.
                    var other = new GameData { GameName = "AssettoCorsa", GameRunning = true, NewData = new StatusDataBase { RawData = new object(), SpeedKmh = 100 } };
                    // Two updates with another game switch Status to NotGt7; the probe log keeps
                    // both adapter statuses, the GT7 one and NotGt7.
                    for (int i = 0; i < 2; i++) h.Plugin.DataUpdate(h.Manager, ref other);
                    Assert.Equal("NotGt7", h.Prop<string>("Status"));
                    string log = ProbeLog();
                    Assert.Contains("adapter status=ok(raw Position, flags)", log);
                    Assert.Contains("adapter status=NotGt7", log);
                }
            }
            finally { RemoveData(); }
        }

        [Fact]
        public void ToggleCaptureRecordingWritesAMarkedCaptureFile()
        {
            try
            {
                // An old capture over the size limit of 1 MB is pruned once recording starts.
                string old = Path.Combine(PluginHarness.DataRoot, "captures", "20000101-000000.gtbcap");
                // beforeInit runs before the plug-in starts: it writes a 2 MiB old capture (2 <<
                // 20) and a general settings file capping captures at 1 MB.
                using (var h = new PluginHarness(beforeInit: common =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(old));
                    File.WriteAllBytes(old, new byte[2 << 20]);
                    File.WriteAllText(Path.Combine(common, "SyvoNorPlugin.GeneralSettings.json"), "{\"CaptureMaxTotalMb\": 1}");
                }))
                {
                    h.DriveTo(50);
                    Assert.False(h.Prop<bool>("CaptureRecording"));
                    h.Action("ToggleCaptureRecording");
                    // 60 frames, a mark, 10 more frames, then a stop: the test expects 70 frames
                    // in all, with the marker after the 61st, and no frame from the stopping step.
                    for (int i = 0; i < 60; i++) h.Step();
                    Assert.True(h.Prop<bool>("CaptureRecording"));
                    string file = h.Prop<string>("CaptureFile");
                    Assert.EndsWith(".gtbcap", file);
                    h.Action("MarkCapture");
                    for (int i = 0; i < 10; i++) h.Step();
                    h.Action("ToggleCaptureRecording");
                    h.Step();
                    // After stopping, CaptureFile reads as empty.
                    Assert.Equal((false, ""), (h.Prop<bool>("CaptureRecording"), h.Prop<string>("CaptureFile")));

                    // The file is closed off the host's thread: read it once it holds every frame.
                    string path = Path.Combine(PluginHarness.DataRoot, "captures", file);
                    var records = new List<CaptureRecord>();
                    var clock = Stopwatch.StartNew();
                    // Polls every 50 ms, for up to 10 s, until the old capture is gone and the
                    // file holds 70 frames. A file still being written can throw
                    // InvalidDataException, which is ignored and retried.
                    do
                    {
                        Thread.Sleep(50);
                        records.Clear();
                        try
                        {
                            using var reader = new CaptureReader(File.OpenRead(path));
                            while (reader.Next(out var r)) records.Add(r);
                        }
                        catch (InvalidDataException) { }
                    } while ((File.Exists(old) || records.FindAll(r => r.Type == CaptureRecordType.Frame).Count < 70) && clock.Elapsed.TotalSeconds < 10);
                    Assert.False(File.Exists(old), "the old capture was not pruned");

                    var frames = records.FindAll(r => r.Type == CaptureRecordType.Frame);
                    Assert.Equal(70, frames.Count);
                    // The last two frames have consecutive packet ids, so no frame was lost at the
                    // end.
                    Assert.Equal(1, frames[69].Frame.PacketId - frames[68].Frame.PacketId);
                    int mark = records.FindIndex(r => r.Type == CaptureRecordType.Marker);
                    Assert.StartsWith("mark ", records[mark].Text);
                    Assert.Equal(61, records.GetRange(0, mark).FindAll(r => r.Type == CaptureRecordType.Frame).Count);
                    // Besides frames and the marker, the capture holds an Info record with the
                    // adapter status.
                    Assert.Contains(records, r => r.Type == CaptureRecordType.Info && r.Text == "adapter.status" && r.Value.StartsWith("ok(raw Position"));
                    Assert.Contains("capture mark ", ProbeLog());
                }
            }
            finally { RemoveData(); }
        }
    }
}
