using System.IO;
using System.Linq;
using System.Threading;
using SyvoNor.Core;
using Xunit;

namespace SyvoNor.Tests
{
    [Collection("Plugin")]
    public class CueMarkerJobTests
    {
        [Fact]
        public void ReportCueProblemAfterAPlayedCueStoresAMarkerUnderTheDataRoot()
        {
            var h = new PluginHarness();
            // The data folder is removed even when the run fails. A folder that is still locked is
            // left in place.
            try { Run(h); }
            finally { h.Dispose(); try { Directory.Delete(Path.Combine(PluginHarness.Folder, "PluginsData"), true); } catch (IOException) { } }
        }

        static void Run(PluginHarness h)
        {
            string folder = Path.Combine(PluginHarness.DataRoot, "cue-markers");
            h.DriveLaps(2);
            // The countdown cue the press is attributed to needs a reference.
            Assert.True(h.DriveUntil(() => h.Prop<bool>("HasReference")), "no reference after a clean lap: " + h.Prop("Status"));
            h.DriveLaps(1);
            // To just past the first brake point, at SimHub's real 60 Hz: attribution looks at how long ago each cue
            // ended on the plug-in's clock, and the laps before were driven faster than real time.
            while (h.S < h.Track.Straight - h.Track.BrakeZoneM + 20) { h.Step(); Thread.Sleep(16); }

            h.Action("ReportCueProblem");
            // The press is handled on following frames.
            for (int i = 0; i < 5; i++) h.Step();
            Assert.Equal("Marked: Brake point 1 countdown (no telemetry)", h.Prop<string>("CueMarkerAckText"));
            // The marker is written by the lap worker, which trails a harness that drives faster than real time.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!(Directory.Exists(folder) && Directory.GetFiles(folder, "*.marker").Length == 1) && clock.Elapsed.TotalSeconds < 30) Thread.Sleep(50);
            Assert.True(Directory.Exists(folder) && Directory.GetFiles(folder, "*.marker").Length == 1, "no marker: " + h.Prop("CueMarkerState"));

            string id = Path.GetFileNameWithoutExtension(Directory.GetFiles(folder, "*.marker").Single());
            var marker = KeyValueFile.Load(new DirectoryFileStore(PluginHarness.DataRoot), CueMarkerStore.MarkerPath(id));
            Assert.Equal("Attributed", marker.GetString("association", ""));
            Assert.Equal("Brake point 1 countdown", marker.GetString("cueLabel", ""));
            Assert.Equal("action", marker.GetString("v.press.source", ""));
            // The count is updated asynchronously, so this polls for up to 5 s.
            for (int i = 0; i < 100 && h.Prop<int>("CueMarkerCount") != 1; i++) Thread.Sleep(50);
            Assert.Equal(1, h.Prop<int>("CueMarkerCount"));
        }
    }
}
