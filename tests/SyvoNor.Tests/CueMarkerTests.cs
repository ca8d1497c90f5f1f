/*
 * Drives a CueMarkerAnalyzer and its CueMarkerStore with hand-built 60 Hz frames over a temporary
 * folder, then checks what the store keeps after a mark request. Rig gives the analyzer a clock it
 * reads from the shared Now field, so frames and direct Now jumps set time exactly. A press is
 * answered at once, but the marker appears in the store only after later frames cover the
 * post-press window. The tests cover a cue-attributed buffered marker with export and pruning, the
 * naming of a Long-only brake point, and the refusals, timeouts and damaged-file handling.
 */
using System.IO;
using System.Linq;
using SyvoNor.Core;
using Xunit;

namespace SyvoNor.Tests
{
    /// <summary>Cue markers through the core as CueMarkerModule wires it: analyzer + store on the data root.</summary>
    public class CueMarkerTests
    {
        sealed class Rig
        {
            /// <summary>
            /// Milliseconds on the test's clock, read by the analyzer through its time delegate and
            /// advanced only by Frame or by a test.
            /// </summary>
            public double Now;
            /// <summary>
            /// Stays null unless a test sets it, and is passed unchanged to every frame as the cue
            /// reference.
            /// </summary>
            public ReferenceLap Cues;
            /// <summary>
            /// With 2 s before and 1 s after at 60 Hz, a buffered marker spans about 180 frames,
            /// which is where the 150 to 200 range in the first test comes from.
            /// </summary>
            public readonly CoachSettings Settings = new CoachSettings { CueMarkerBufferEnabled = true, CueMarkerPreSeconds = 2, CueMarkerPostSeconds = 1 };
            public readonly CueMarkerStore Store;
            public readonly CueMarkerAnalyzer Analyzer;

            public Rig(string root)
            {
                Store = new CueMarkerStore(new DirectoryFileStore(root), Settings, null, "1.0");
                // The analyzer takes its time from Now, not the wall clock, so debounce and expiry
                // depend only on the frames and jumps the test makes.
                Analyzer = new CueMarkerAnalyzer(Settings, Store, null, () => Now);
                // Attached before the first frame, with a fresh StatusBoard as its only service.
                Analyzer.OnAttached(new CoachServices { Board = new StatusBoard() });
            }

            /// <summary>
            /// Each frame adds 1000/60 ms to Now, and the lap distance is Now / 25, which is 40 m
            /// per second and matches SpeedMs = 40.
            /// </summary>
            public void Frame(int cueIndex = -1)
            {
                Now += 1000.0 / 60;
                var ctx = new FrameContext
                {
                    Frame = new TelemetryFrame { TimestampMs = Now, SpeedMs = 40, BrakePct = 0, OnTrack = true },
                    WallTimeMs = Now, SimTimeMs = Now, LapNumber = 2, CornerId = 1, CueOnsetIndex = cueIndex, CueTargetS = 220, CueReference = Cues,
                    Location = new LocateResult { Found = true, S = Now / 25 },
                };
                Analyzer.OnFrame(ctx);
            }

            /// <summary>
            /// Runs seconds * 60 frames, for example Run(1.5) is 90 frames, all with the same cue
            /// onset index.
            /// </summary>
            public void Run(double seconds, int cueIndex = -1) { for (int i = 0; i < seconds * 60; i++) Frame(cueIndex); }

            /// <summary>A played Short-Short-Long countdown for brake point 1, then a press a second later, then the recording window.</summary>
            public string MarkAfterCue()
            {
                // As BrakeCueScheduler does: the Long sounds in the frame its target moves on to the next brake point.
                foreach (var (cue, target) in new[] { (Cue.Short, 0), (Cue.Short, 0), (Cue.Long, 1) }) { Analyzer.OnBrakeCue(cue, false); Run(0.3, target); }
                // One second of frames between the Long and the press, so the press falls after
                // the played cue.
                Run(1);
                // The IDs present before the press, so the new marker can be found with Except
                // even when earlier markers exist.
                var before = Store.List().Select(m => m.MarkerId).ToArray();
                // The press is answered with None, and nothing is stored until the post-press
                // frames have run.
                Assert.Equal(CueMarkerResult.None, Analyzer.RequestMark("action"));
                // 1.5 s of frames covers the 1 s post-press window, so the marker is written by
                // the end.
                Run(1.5);
                // Single fails the test if the press stored no marker, or more than one.
                return Store.List().Select(m => m.MarkerId).Except(before).Single();
            }
        }

        [Fact]
        public void APressAfterAPlayedCueIsStoredWithItsSegmentExportedAndPruned()
        {
            using var tmp = new TempFolder();
            var rig = new Rig(tmp.Path);
            // Three seconds of frames fill the 2 s pre-press buffer before any cue plays.
            rig.Run(3);
            string id = rig.MarkAfterCue();

            var ev = rig.Store.Load(id);
            Assert.True(ev.Readable, ev.Problem);
            Assert.Equal(CueAssociationKind.Attributed, ev.Association);
            Assert.Equal("Brake point 1 countdown", ev.CueLabel);
            Assert.Equal(2, ev.LapNumber);
            Assert.Equal(CueMarkerCapture.Buffered, ev.Capture);
            Assert.InRange(ev.Frames, 150, 200);                      // 2 s before + 1 s after at 60 Hz
            Assert.Equal(ev.Frames, rig.Store.Frames(id).Length);
            Assert.Contains(ev.Values, kv => kv.Key == "press.source" && kv.Value == "action");
            // The capture is written beside the marker as cue-markers/<id>.gtbcap, and Validate
            // must accept it.
            using (var cap = File.OpenRead(Path.Combine(tmp.Path, "cue-markers", id + ".gtbcap")))
                Assert.True(CueMarkerStore.Validate(cap).Ok);

            // A non-null result is expected, with the files written under
            // cue-markers/exports/<id>.
            Assert.NotNull(rig.Store.Export(id));
            string export = Path.Combine(tmp.Path, "cue-markers", "exports", id);
            Assert.Contains("cueLabel=Brake point 1 countdown", File.ReadAllText(Path.Combine(export, id + ".txt")));
            Assert.True(File.Exists(Path.Combine(export, id + ".gtbcap")));

            // Limit of two markers: the pinned first one survives, the oldest unpinned goes.
            rig.Settings.CueMarkerMaxEvents = 2;
            // The pin is set before two more markers push the count past the limit of two.
            Assert.True(rig.Store.SetPinned(id, true));
            string second = rig.MarkAfterCue();
            string third = rig.MarkAfterCue();
            var kept = rig.Store.List().Select(m => m.MarkerId).ToArray();
            // Sorted on both sides, so the check does not depend on the order List returns.
            Assert.Equal(new[] { third, id }.OrderBy(x => x), kept.OrderBy(x => x));
            // Pruning the second marker also removes its capture file.
            Assert.False(File.Exists(Path.Combine(tmp.Path, "cue-markers", second + ".gtbcap")));
        }

        [Fact]
        public void ALongOnlyBrakePointIsNamedInTheMarkerAndOnTheDashboard()
        {
            using var tmp = new TempFolder();
            // Two brake points in the cue reference, so onset index 1 names a real next brake
            // point.
            var rig = new Rig(tmp.Path) { Cues = new ReferenceLap(new TracePoint[0], new[] { 220.0, 690.0 }, 940) };
            rig.Run(3);
            // As BrakeCueScheduler does for a Long-only brake point: no Shorts, and the Long sounds in the frame its target moves on.
            rig.Analyzer.OnBrakeCue(Cue.Long, false);
            // Every frame after the Long already carries onset index 1, since the target moved on
            // in the frame the Long sounded.
            rig.Run(1, 1);
            Assert.Equal(CueMarkerResult.None, rig.Analyzer.RequestMark("action"));
            rig.Run(1.5, 1);
            // Although the frames point at index 1, the marker names brake point 1, the point the
            // countdown belonged to.
            Assert.Equal("Brake point 1 countdown", rig.Store.List().Single().CueLabel);

            var dash = new DashboardTelemetryAnalyzer(rig.Settings);
            dash.OnBrakeCue(Cue.Long, false);
            // A single frame with onset index 1 after a Long is enough for the dashboard to report
            // the cue.
            dash.OnFrame(new FrameContext { Frame = new TelemetryFrame { OnTrack = true }, WallTimeMs = 1, LapNumber = 2, CueOnsetIndex = 1, CueReference = rig.Cues });
            // The dashboard gives the Long target 0, the same point the marker named.
            Assert.Equal(0, dash.Snapshot.Cues.Single().Target);
        }

        [Fact]
        public void PressRulesDebounceNoRecentCueNoBufferAndDamagedFiles()
        {
            using var tmp = new TempFolder();
            var rig = new Rig(tmp.Path);
            // With the buffer off, the marker is expected without any captured frames.
            rig.Settings.CueMarkerBufferEnabled = false;
            rig.Run(1);
            Assert.Equal(CueMarkerResult.None, rig.Analyzer.RequestMark("action"));
            Assert.Equal(CueMarkerResult.Bounce, rig.Analyzer.RequestMark("action"));   // key repeat inside 750 ms
            // A few frames after the press let the analyzer finish the request.
            rig.Run(0.2);
            var ev = rig.Store.List().Single();
            // No cue was played, so the press cannot be tied to one and its association is
            // Unknown.
            Assert.Equal(CueAssociationKind.Unknown, ev.Association);
            Assert.Equal(CueMarkerCapture.None, ev.Capture);
            Assert.False(rig.Store.HasCapture(ev.MarkerId));
            Assert.Equal(CueMarkerResult.MarkedUncertain, rig.Analyzer.AckResult);

            // A press with no frame after it is answered as "no telemetry" once it is a second old.
            rig.Now += 2000;
            // Two seconds after the earlier presses, so this one is outside the debounce and is
            // accepted.
            rig.Analyzer.RequestMark("action");
            rig.Now += 1500;
            // Called with Now 1.5 s after the press and no frame in between, so the request is
            // past its one-second limit.
            rig.Analyzer.ExpireStaleRequest();
            Assert.Equal(CueMarkerResult.NoTelemetry, rig.Analyzer.AckResult);

            // Switched off: nothing is marked.
            rig.Settings.CueMarkerEnabled = false;
            Assert.Equal(CueMarkerResult.Disabled, rig.Analyzer.RequestMark("action"));

            // A damaged marker file is listed as unreadable and never pruned away.
            File.WriteAllText(Path.Combine(tmp.Path, "cue-markers", "Mbroken.marker"), "schema=1\n");
            rig.Settings.CueMarkerMaxEvents = 1;
            rig.Store.Prune();
            var list = rig.Store.List();
            Assert.Contains(list, m => m.MarkerId == "Mbroken" && !m.Readable);
            // With a limit of one, the readable marker is pruned while the damaged one stays.
            Assert.DoesNotContain(list, m => m.MarkerId == ev.MarkerId);
            Assert.Null(rig.Store.Export("Mbroken"));
        }
    }
}
