/*
 * Tests that drive the plug-in through a PluginHarness the way SimHub does: frames go in through
 * DataUpdate, actions are invoked by name, properties are read back, and h.End and h.Start stand
 * for SimHub's End and Init. The helpers swap the cue player for a Recorder so beeps can be
 * inspected, send a not-running frame to stop the car, and learn a reference by driving two laps
 * and then waiting for HasReference. The plug-in finishes laps and picks on a worker, so many
 * checks poll with DriveUntil or SpinUntil instead of asserting at once. Files are checked under
 * the harness's static Folder and DataRoot paths. The class shares the "Plugin" collection with
 * SetupJobTests, so xUnit does not run the two classes in parallel.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using SyvoNor.Core;
using SyvoNor.Plugin;
using Xunit;

namespace SyvoNor.Tests
{
    /// <summary>Plug-in jobs and the settings file, driven as SimHub drives them.</summary>
    [Collection("Plugin")]
    public class PluginJobTests
    {
        /// <summary>
        /// SimHub's PluginsData/Common folder under the harness root; the settings JSON and the
        /// SyvoNor-backups folder are expected here.
        /// </summary>
        static string Common => Path.Combine(PluginHarness.Folder, "PluginsData", "Common");

        /// <summary>Records every cue the plug-in plays, in front of its own player.</summary>
        sealed class Recorder : IBeepPlayer
        {
            /// <summary>
            /// A concurrent queue, so cues enqueued by the plug-in can be drained by the test
            /// thread while frames are still being pushed.
            /// </summary>
            public readonly ConcurrentQueue<Cue> Cues = new ConcurrentQueue<Cue>();
            public void Play(Cue cue) => Cues.Enqueue(cue);
        }

        /// <summary>
        /// The cast assumes Context.Beeps is a SwitchableBeepPlayer and throws InvalidCastException
        /// otherwise; only cues played after the swap reach the returned Recorder.
        /// </summary>
        static Recorder Record(PluginHarness h)
        {
            var r = new Recorder();
            ((SwitchableBeepPlayer)h.Plugin.Context.Beeps).Swap(r);
            return r;
        }

        /// <summary>
        /// One frame for the harness game with GameRunning false; the dashboard expects NoTelemetry
        /// after it, and the partial-attempt test uses it to end an attempt.
        /// </summary>
        static void Stopped(PluginHarness h)
        {
            var data = new GameData { GameName = h.GameName, GameRunning = false };
            h.Plugin.DataUpdate(h.Manager, ref data);
        }

        /// <summary>
        /// Returns false when DriveUntil gives up before HasReference turns true, so callers can
        /// report Status in the failure message.
        /// </summary>
        static bool Learn(PluginHarness h) { h.DriveLaps(2); return h.DriveUntil(() => h.Prop<bool>("HasReference")); }

        [Fact]
        public void OwnBestIsSavedUnderTracksAndFoundAgainAfterRestart_PickCyclesAndResetForgets()
        {
            using var h = new PluginHarness();
            Assert.True(Learn(h), "no reference: " + h.Prop("Status"));
            Assert.Equal("OwnBest", h.Prop("ReferenceKind"));
            // A learnt lap on the default harness oval lands between 28.0 and 28.7 s.
            Assert.InRange(h.Prop<int>("OwnBestLapMs"), 28000, 28700);
            // The own best is stored per track key and car folder, here car1234 for the harness
            // car.
            string track = h.Prop<string>("TrackKey"), file = Path.Combine(PluginHarness.DataRoot, "tracks", track, "car1234", "ownbest.gtbref");
            Assert.True(File.Exists(file), "ownbest.gtbref not under tracks/" + track);

            // After a new Init the track is known again from one lap, slower than the stored best.
            h.End();
            int best;
            // Read after End, so the test sees the file the plug-in leaves behind when it shuts
            // down.
            using (var stored = File.OpenRead(file)) best = ReferenceFile.Read(stored).LapTimeMs;
            Assert.InRange(best, 28000, 28700);
            h.Start();
            // Each step brakes 40 m earlier, which makes the lap slower than the stored best; a
            // reference that turns up within 20 s of wall time must therefore come from the file.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!h.Prop<bool>("HasReference") && clock.Elapsed.TotalSeconds < 20) h.Step(brakeShiftM: -40);
            Assert.True(h.Prop<bool>("HasReference"), "stored own best not found after a new Init");
            // Equal to the stored value, so the slower lap did not replace it.
            Assert.Equal(best, h.Prop<int>("OwnBestLapMs"));
            Assert.Equal(track, h.Prop("TrackKey"));

            // The pick changes on the next frame; the reference status follows from the worker.
            foreach (var pick in new[] { "OwnBest", "Composite", "Captured", "Auto" })
            {
                // The setting changes on the action plus one frame, as the next assert shows,
                // while the published ReferencePick property waits for the worker. The four passes
                // walk the whole cycle and end back on Auto.
                h.Action("CycleReferencePick"); h.Step();
                Assert.Equal(pick, h.Plugin.Settings.ReferencePick.ToString());
                Assert.True(h.DriveUntil(() => h.Prop<string>("ReferencePick") == pick, 10), "ReferencePick " + h.Prop("ReferencePick") + ", wanted " + pick);
            }

            h.Action("ResetReference");
            // Driving 50 m more gives the worker frames in which to apply the reset.
            h.DriveTo(h.S + 50);
            Assert.False(h.Prop<bool>("HasReference"), "ResetReference left the reference armed");
            Assert.True(File.Exists(Path.Combine(PluginHarness.DataRoot, "tracks", track, "car1234", "ownbest.gtbref")), "ResetReference deleted the stored file");
        }

        [Fact]
        public void ANewCircuitFromAKnownCircuitsStartLineBecomesATrackOfItsOwn()
        {
            using var h = new PluginHarness();
            Assert.True(Learn(h), "no reference: " + h.Prop("Status"));
            string oval = h.Prop<string>("TrackKey");
            // One more lap, then a restart, so the longer layout is met in a new session.
            h.DriveLaps(1); h.End(); h.Start();
            h.Track.Straight = 400; // same start line and heading, 200 m longer
            // The 400 m straight needs more than 31 s per lap; the wait is up to 60 in
            // DriveUntil's limit units.
            Assert.True(h.DriveUntil(() => h.Prop<string>("TrackKey") != oval && h.Prop<int>("OwnBestLapMs") > 31000, 60),
                "TrackKey " + h.Prop("TrackKey") + ", own best " + h.Prop("OwnBestLapMs"));
            // The new circuit gets an fp- key of its own instead of reusing the oval's key.
            Assert.StartsWith("fp-", h.Prop<string>("TrackKey"));
            // The oval's own best stays where it was.
            Assert.True(File.Exists(Path.Combine(PluginHarness.DataRoot, "tracks", oval, "car1234", "ownbest.gtbref")));
        }

        [Fact]
        public void ACleanSegmentWithoutAFullLapArmsPartialCuesOnTheNextAttemptFromTheSameStart()
        {
            using var h = new PluginHarness();
            // The brake onset counts after 500 ms of released pedal by the wall clock, as in the game.
            h.DriveTo(100); Thread.Sleep(600);
            // Ending 150 m past the first bend's start gives a segment with a brake onset but no
            // full lap.
            h.DriveTo(h.Track.BendStarts[0] + 150);
            Stopped(h);
            // Waits up to 10 s, since the segment file is written off the frame thread.
            Assert.True(SpinUntil(() => Directory.Exists(Path.Combine(PluginHarness.DataRoot, "segmentrefs"))
                && Directory.GetFiles(Path.Combine(PluginHarness.DataRoot, "segmentrefs")).Length == 1), "no segment reference saved");
            Assert.Single(Directory.GetFiles(Path.Combine(PluginHarness.DataRoot, "attempts"), "*.gtbat"));
            // While stopped, nothing is armed yet; arming waits for the next attempt.
            Assert.False(h.Prop<bool>("PartialAttemptArmed"));

            var beeps = Record(h);
            // Back at distance 0: the same start point and direction as the saved segment.
            h.S = 0;
            h.DriveTo(20);
            Assert.True(h.Prop<bool>("PartialAttemptArmed"), "not armed: " + h.Prop("PartialAttemptWaitingReason"));
            // A partial match is Provisional and leaves HasReference false, because no full-lap
            // reference exists.
            Assert.Equal("Provisional", h.Prop("PartialAttemptConfidence"));
            Assert.NotEqual("", h.Prop("PartialAttemptSource"));
            Assert.False(h.Prop<bool>("HasReference"));
            h.DriveTo(h.Track.BendStarts[0] - 50);
            // A Long cue before the bend can only come from the partial segment reference.
            Assert.Contains(Cue.Long, beeps.Cues);

            // Another start point has no segment to follow.
            Stopped(h);
            // At 500 m no saved segment starts, so the reason text names the missing match and
            // nothing arms.
            h.S = 500;
            const string NoMatch = "No validated segment matches this attempt start and direction";
            Assert.True(h.DriveUntil(() => h.Prop<string>("PartialAttemptWaitingReason") == NoMatch, 5), "reason: " + h.Prop("PartialAttemptWaitingReason"));
            Assert.False(h.Prop<bool>("PartialAttemptArmed"));
        }

        [Fact]
        public void StationaryCalibrationTakesTapsAndPedalPresses_AMovingCarFailsIt()
        {
            using var h = new PluginHarness();
            var braking = h.Plugin.Modules.OfType<BrakingModule>().Single();
            // Three trials keep the loop short; the test then expects exactly three Long cues.
            h.Plugin.Settings.CalibrationTrials = 3;
            var beeps = Record(h);
            Assert.Equal("Idle", h.Prop("CalibrationState"));

            braking.RequestCalibrationStart();
            // longs counts the Long cues answered so far; clock bounds the loop at 30 s of wall
            // time.
            int longs = 0, clock = Environment.TickCount;
            while (!h.Prop<string>("CalibrationState").StartsWith("Done") && Environment.TickCount - clock < 30000)
            {
                // Set before the dequeue, so the first two Long cues (longs 0 and 1) are answered
                // with CalibrationTap and the third (longs 2) with a press and release of the
                // pedal. The second Frame argument is the pedal and the first the speed, as the
                // moving-car frames below show.
                bool pedal = longs == 2;
                h.Frame(0, 0);
                if (beeps.Cues.TryDequeue(out var cue) && cue == Cue.Long)
                {
                    longs++;
                    if (pedal) { h.Frame(0, 100); h.Frame(0, 0); } else h.Action("CalibrationTap");
                }
                // Calibration timing runs on the wall clock, so frames are spaced by real sleeps.
                Thread.Sleep(5);
            }
            Assert.StartsWith("Done", h.Prop<string>("CalibrationState"));
            Assert.Equal(3, longs);
            Assert.True(braking.ApplySuggestedLead());
            // Applying the suggestion sets the active audio lead to the suggested lead rounded to
            // whole ms.
            Assert.Equal(Math.Round(braking.Calibration.SuggestedLeadMs), h.Prop<double>("AudioLeadMsActive"));

            braking.RequestCalibrationStart();
            h.Frame(0, 0);
            // A new run started at standstill is Running after one frame.
            Assert.StartsWith("Running", h.Prop<string>("CalibrationState"));
            h.Frame(20, 0); h.Frame(20, 0);
            // Two frames at speed 20 during a run fail it as moving.
            Assert.Equal("Failed: the car is moving", h.Prop("CalibrationState"));
            braking.RequestCalibrationStart();
            h.Frame(20, 0);
            // Starting while already moving fails at once, with a different message.
            Assert.Equal("Failed: stop the car first", h.Prop("CalibrationState"));
        }

        [Fact]
        public void EverydayControlsChangeTheirPropertiesAndTheMuteSilencesBrakeBeeps()
        {
            using var h = new PluginHarness();
            h.Action("ToggleBrakeCueMute");
            Assert.True(h.Prop<bool>("BrakeCuesMuted"));
            h.Action("UnmuteBrakeCues");
            Assert.False(h.Prop<bool>("BrakeCuesMuted"));
            h.Action("MuteCoaching");
            Assert.True(h.Prop<bool>("CoachingMuted"));
            h.Action("ToggleCoachingMute");
            Assert.False(h.Prop<bool>("CoachingMuted"));
            h.Action("CoachingAmountMore");
            // One step up from the default reads All; from there, two steps down land on
            // KeyCorrections.
            Assert.Equal("All", h.Prop("CoachingAmount"));
            h.Action("CoachingAmountLess"); h.Action("CoachingAmountLess");
            Assert.Equal("KeyCorrections", h.Prop("CoachingAmount"));
            int rate = h.Prop<int>("SpeakingRate");
            h.Action("SpeakingRateUp");
            Assert.Equal(rate + 1, h.Prop<int>("SpeakingRate"));
            h.Action("CueVolumeDown"); h.Action("CueVolumeDown"); h.Action("CueVolumeUp");
            // The net of two steps down and one up reads 95.
            Assert.Equal(95, h.Prop<int>("CueVolumePct"));
            h.Action("VoiceVolumeDown");
            Assert.Equal(95, h.Prop<int>("VoiceVolumePct"));

            // A learnt reference is needed for brake cues to exist at all.
            Assert.True(Learn(h));
            var beeps = Record(h);
            h.Action("MuteBrakeCues");
            h.DriveLaps(1);
            // A whole lap with brake cues muted records no cue of any kind.
            Assert.Empty(beeps.Cues);
            h.Action("UnmuteBrakeCues");
            h.DriveLaps(1);
            Assert.Contains(Cue.Long, beeps.Cues);
        }

        [Fact]
        public void SettingsChangedByActionsSurviveEndAndANewInit()
        {
            using var h = new PluginHarness();
            h.Action("CueVolumeDown");
            h.Action("SpeakingRateDown");
            h.Action("CycleReferencePick"); h.Step();
            h.Action("DashSelectPitbox");
            // End writes the settings JSON to Common, which the next line checks.
            h.End();
            Assert.True(File.Exists(Path.Combine(Common, "SyvoNorPlugin.GeneralSettings.json")));
            h.Start();
            // After the new Init each value matches one step of its action: cue volume 95,
            // speaking rate 0, pick OwnBest, view pitbox.
            Assert.Equal(95, h.Prop<int>("CueVolumePct"));
            Assert.Equal(0, h.Prop<int>("SpeakingRate"));
            Assert.Equal("OwnBest", h.Prop("ReferencePick"));
            Assert.Equal("pitbox", h.Prop("DashViewId"));
        }

        [Fact]
        public void DashboardShowsTheDriveAndItsActionsSwitchViews()
        {
            using var h = new PluginHarness();
            // Before any frame the dashboard shows NoTelemetry on the driver-v2 view.
            Assert.Equal("NoTelemetry", h.Prop("DashStatus"));
            Assert.Equal("driver-v2", h.Prop("DashViewId"));
            h.Action("DashNextView");
            // With two views, DashNextView and DashNextLayout both move between driver-v2 and
            // pitbox.
            Assert.Equal("pitbox", h.Prop("DashViewId"));
            h.Action("DashNextLayout");
            Assert.Equal("driver-v2", h.Prop("DashViewId"));
            h.Action("DashSelectPitbox");
            Assert.Equal("pitbox", h.Prop("DashViewId"));
            h.Action("DashSelectDriver");
            Assert.Equal("driver-v2", h.Prop("DashViewId"));
            h.Action("DashToggleMore");
            Assert.True(h.Prop<bool>("DashMoreOpen"));

            Assert.True(Learn(h));
            // The view is rebuilt at most every 50 ms of wall time.
            h.DriveLaps(1); h.DriveTo(100); Thread.Sleep(60); h.Step();
            Assert.Equal("Ready", h.Prop("DashStatus"));
            Assert.Equal(180, h.Prop<double>("DashSpeed"));
            Assert.Equal("4", h.Prop<string>("DashGear"));
            Assert.Equal("Brake", h.Prop("DashUpcomingAction"));
            // At 100 m the next brake point is 2 to 3 s away at 180 km/h.
            Assert.InRange(h.Prop<double>("DashUpcomingTimeS"), 2, 3);
            // Lap times are shown as m:ss.fff and fall in the twenties of seconds on this oval.
            Assert.Matches(@"^0:2\d\.\d{3}$", h.Prop<string>("DashLastLap"));
            Assert.Matches(@"^0:2\d\.\d{3}$", h.Prop<string>("DashBestLap"));
            Stopped(h);
            // A single not-running frame takes the dashboard back to NoTelemetry.
            Assert.Equal("NoTelemetry", h.Prop("DashStatus"));
        }

        [Fact]
        public void InitBacksUpPersonalDataOncePerBuild()
        {
            // Runs before the first Init: a track file that must be backed up, a log that must not
            // be, and a marker naming an older build.
            using var h = new PluginHarness(beforeInit: common =>
            {
                Directory.CreateDirectory(Path.Combine(common, "SyvoNor", "tracks"));
                File.WriteAllText(Path.Combine(common, "SyvoNor", "tracks", "fingerprints.csv"), "mine");
                Directory.CreateDirectory(Path.Combine(common, "SyvoNor", "logs"));
                File.WriteAllText(Path.Combine(common, "SyvoNor", "logs", "old.log"), "log");
                Directory.CreateDirectory(Path.Combine(common, "SyvoNor-backups"));
                File.WriteAllText(Path.Combine(common, "SyvoNor-backups", "active-build.complete"), "older-build\nsomewhere.zip");
            });
            string backups = Path.Combine(Common, "SyvoNor-backups");
            // The first Init makes exactly one zip.
            var zip = Assert.Single(Directory.GetFiles(backups, "*.zip"));
            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.Contains(archive.Entries, e => e.FullName == "data/tracks/fingerprints.csv");
                // Data is stored under data/ in the zip and logs are left out.
                Assert.DoesNotContain(archive.Entries, e => e.FullName.StartsWith("data/logs/"));
            }
            var marker = File.ReadAllLines(Path.Combine(backups, "active-build.complete"));
            Assert.NotEqual("older-build", marker[0]);
            Assert.Equal(zip, marker[1]);

            h.End(); h.Start();
            // A restart of the same build makes no second zip.
            Assert.Single(Directory.GetFiles(backups, "*.zip"));

            File.Delete(zip);   // removed by hand, as the backup budget message advises
            h.End(); h.Start();
            // With the zip gone, the next Init makes a new one and the marker points at it.
            Assert.Equal(File.ReadAllLines(Path.Combine(backups, "active-build.complete"))[1], Assert.Single(Directory.GetFiles(backups, "*.zip")));
        }

        /// <summary>
        /// Polls for up to 10 s and returns false on timeout instead of throwing.
        /// </summary>
        static bool SpinUntil(Func<bool> condition) => SpinWait.SpinUntil(condition, 10000);
    }
}
