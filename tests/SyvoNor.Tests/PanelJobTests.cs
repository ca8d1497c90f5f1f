/*
 * Makes, outside any WPF panel, the same calls a panel's handlers make: journal history
 * comparison, challenge selection and demonstration capture, diagnostic export, data pack updates
 * and installed packs, shared reference import and use, and setup readiness. Plug-in tests run
 * through PluginHarness, which feeds frames and reads SimHub properties and actions. Work the
 * panels post to the engine is posted here with OnWorker and awaited, and private fields of
 * modules are reached with Member. The Plugin collection keeps these tests from running in
 * parallel, and Dispose removes the PluginsData folder after each test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using SyvoNor.Core;
using SyvoNor.Plugin;
using Xunit;

namespace SyvoNor.Tests
{
    /// <summary>Jobs only a WPF panel starts: the panel's handlers' non-WPF calls, made as the handlers make them.</summary>
    [Collection("Plugin")]
    public class PanelJobTests : IDisposable
    {
        /// <summary>
        /// xUnit disposes the class after each test, so every test starts without PluginsData left
        /// by an earlier one.
        /// </summary>
        public void Dispose()
        {
            string data = Path.Combine(PluginHarness.Folder, "PluginsData");
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }

        /// <summary>
        /// Looks for a field of that name first, then a property. A name that matches neither makes
        /// GetProperty return null, and the call then throws.
        /// </summary>
        static object Member(object o, string name)
        {
            var t = o.GetType();
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            var f = t.GetField(name, all);
            return f != null ? f.GetValue(o) : t.GetProperty(name, all).GetValue(o);
        }

        /// <summary>Runs work on the engine's worker, as the panels do with Engine.Post, and waits for it.</summary>
        static T OnWorker<T>(PluginHarness h, Func<T> work)
        {
            // result is written on the worker and read only after done has been set, so the caller
            // sees the value work produced.
            T result = default; var done = new ManualResetEventSlim();
            // done is set in finally, so a throwing work item releases the wait at once rather
            // than running into the 10 s timeout.
            h.Plugin.Context.Engine.Post(() => { try { result = work(); } finally { done.Set(); } });
            Assert.True(done.Wait(10000), "the worker did not run the request");
            return result;
        }

        /// <summary>
        /// Builds a session whose laps are numbered from 1, timed by the game, all clean, with
        /// LapIds "l0", "l1" and so on.
        /// </summary>
        static JournalSession Session(DateTime started, string car, params int[] lapMs) => new JournalSession
        {
            SessionId = Guid.NewGuid().ToString("N"), StartedUtc = started, Track = "oval", Car = car,
            Laps = lapMs.Select((ms, i) => new JournalLap { LapNumber = i + 1, LapTimeMs = ms, TimeSource = LapTimeSource.Game, Clean = true, LapId = "l" + i }).ToList(),
        };

        // The history panel loads the journal's sessions and compares oldest with newest.
        [Fact]
        public void HistoryReviewComparesTwoJournalSessionsOfTheOval()
        {
            using var h = new PluginHarness();
            var journal = h.Plugin.Context.Slots.Get<SessionJournal>();
            // Each session is ended once its laps are recorded (the worker records laps behind the frames).
            for (int closed = 1; closed <= 2; closed++)
            {
                // Up to 60 s of driving for each session to reach five recorded laps.
                Assert.True(h.DriveUntil(() => h.Prop<int>("JournalSessionLaps") >= 5, 60), "laps " + h.Prop("JournalSessionLaps"));
                h.Action("JournalEndSession");
                // Waits until as many sessions with five or more laps exist as have been ended,
                // because the end action is handled on the worker.
                Assert.True(h.DriveUntil(() => journal.Sessions().Count(e => e.Laps >= 5) == closed), "not ended");
            }
            // The driver selects the two sessions of the identified oval (the first lap's session has no track yet).
            var raw = journal.Sessions().Where(e => e.Readable && e.Laps >= 5).Select(e => journal.Load(e.SessionId)).ToArray();
            var cmp = HistoryReview.Compare(raw, false, "", "");
            // An empty exclusion means the selection was accepted, and the message is shown only
            // when it fails.
            Assert.True(cmp.Exclusion.Length == 0, cmp.Exclusion);
            // The oval is driven the same way in both sessions, so at least six laps count and the
            // change stays under one second.
            Assert.True(cmp.Counted >= 6 && Math.Abs(cmp.ChangeMs) < 1000, cmp.Counted + " counted, change " + cmp.ChangeMs);
        }

        [Fact]
        public void HistoryReviewRefusesIncomparableSelections()
        {
            var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var a = Session(t, "car-1", 60000, 61000, 62000);
            // One session alone is refused with this exact message.
            Assert.Equal("select at least two sessions", HistoryReview.Compare(new[] { a }, false).Exclusion);
            Assert.Contains("different cars", HistoryReview.Compare(new[] { a, Session(t.AddDays(1), "car-2", 60000, 60000, 60000) }, false).Exclusion);
            // The older session here has only two laps, and the refusal is expected to mention
            // "oldest".
            Assert.Contains("oldest", HistoryReview.Compare(new[] { Session(t.AddDays(1), "car-1", 59000, 59000, 59000), Session(t, "car-1", 60000, 60000) }, false).Exclusion);
            // The newer session is passed first, so the comparison has to order the sessions by
            // start time itself.
            var newer = Session(t.AddDays(1), "car-1", 58000, 59000, 60000, 0);
            newer.Laps.Add(new JournalLap { LapTimeMs = 50000, TimeSource = LapTimeSource.Game, Clean = false, LapId = "dirty" });
            var cmp = HistoryReview.Compare(new[] { newer, a }, false);
            // The three valid newer laps (58000, 59000, 60000) centre on 59000, and the older laps
            // centre on 61000, giving -2000 ms.
            Assert.Equal(-2000, cmp.ChangeMs);
            // Six counted laps are the three older and three valid newer ones. The two excluded
            // are the 0 ms lap and the unclean 50000 ms lap.
            Assert.Equal((6, 2), (cmp.Counted, cmp.Excluded));
        }

        // A short challenge: through the first braking zone, then the game pauses for its results.
        // Onset detection wants the brake released for 500 ms of wall time, which the fast harness does not take.
        static void ChallengeAttempt(PluginHarness h, Func<bool> done)
        {
            // Thirty standing frames at lap distance 0 start the attempt.
            h.S = 0; for (int i = 0; i < 30; i++) h.Frame(0, 0, flags: 11);
            // The 600 ms sleep with the brake off passes the 500 ms release onset detection needs.
            // The drive then ends 100 m past the first bend start.
            h.DriveTo(100); Thread.Sleep(600); h.DriveTo(h.Track.Straight + 100);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Standing frames continue until the condition holds or 10 s of wall time pass.
            while (!done() && clock.Elapsed.TotalSeconds < 10) { h.Frame(0, 0, flags: 11); Thread.Sleep(5); }
        }

        // The practice panel selects a retained attempt as the fixed challenge comparison.
        [Fact]
        public void ChallengeSelectionFixesARetainedAttemptAndRefusesBadGoals()
        {
            using var h = new PluginHarness();
            var practice = h.Plugin.Modules.OfType<PracticeModule>().Single();
            // The private _challenge field is the analyzer the practice panel talks to.
            var challenge = (ChallengeAnalyzer)Member(practice, "_challenge");
            void Attempt(Func<bool> done) => ChallengeAttempt(h, done);
            // The attempt runs until the analyzer offers at least one retained attempt to choose.
            Attempt(() => challenge.Choices.Length > 0);
            Assert.True(challenge.Choices.Length > 0, "no retained attempt: " + h.Prop("ChallengeDebrief"));
            string id = challenge.Choices[0].SourceId;
            // A goal of 4000 s is refused for this attempt, while 30 s below is accepted.
            Assert.False(OnWorker(h, () => challenge.SelectReference(id, new ChallengeGoal { Name = "Oval", TargetSeconds = 4000 })));
            // An ID of 32 zeros matches no retained attempt, so the selection is refused.
            Assert.False(OnWorker(h, () => challenge.SelectReference(new string('0', 32), new ChallengeGoal { Name = "Oval" })));
            // Neither refusal may write the selection file.
            Assert.False(File.Exists(Path.Combine(PluginHarness.DataRoot, "challenge", "selection.bin")));
            // Debrief text is shown only if the selection fails.
            Assert.True(OnWorker(h, () => challenge.SelectReference(id, new ChallengeGoal { Name = "Oval", TargetSeconds = 30 })), (string)h.Prop("ChallengeDebrief"));
            Assert.Contains("personal segment " + id, (string)h.Prop("ChallengeDebrief"));
            Assert.True(File.Exists(Path.Combine(PluginHarness.DataRoot, "challenge", "selection.bin")));
            // A retry of the same challenge is debriefed against the fixed selection.
            Attempt(() => Directory.Exists(Path.Combine(PluginHarness.DataRoot, "challenge", "reviews")));
            Assert.True(challenge.Review.Exclusion.Length == 0, challenge.Review.Exclusion + " / " + challenge.Review.Summary);
            // Only one review is written, for the retry against the fixed selection.
            Assert.Single(Directory.GetFiles(Path.Combine(PluginHarness.DataRoot, "challenge", "reviews")));
            var demo = (ChallengeDemonstrationCapture)Member(practice, "_demonstration");
            // Arming is refused when the third argument is false and accepted when it is true,
            // with the analyzer's capture bounds in both calls.
            Assert.False(OnWorker(h, () => demo.Arm("Oval", "GT7 1.50", false, challenge.CaptureBounds)));
            Assert.True(OnWorker(h, () => demo.Arm("Oval", "GT7 1.50", true, challenge.CaptureBounds)), demo.Status);
            demo.Cancel();
            Assert.StartsWith("Demonstration capture cancelled", demo.Status);
            // Restarting without clearing data must bring the saved selection back.
            h.End();
            h.Start();
            var again = (ChallengeAnalyzer)Member(h.Plugin.Modules.OfType<PracticeModule>().Single(), "_challenge");
            // Frames are needed before the reloaded analyzer reports its capture bounds.
            Assert.True(h.DriveUntil(() => again.CaptureBounds != null, 5), (string)h.Prop("ChallengeDebrief"));
            // The 30 s goal from the accepted selection is the one restored.
            Assert.Equal(30, again.SelectedGoal.TargetSeconds);
        }

        // A GT7 replay of the selected segment, captured once armed, is kept and becomes the fixed comparison.
        [Fact]
        public void ChallengeDemonstrationCaptureIsKeptAndSelected()
        {
            using var h = new PluginHarness();
            var practice = h.Plugin.Modules.OfType<PracticeModule>().Single();
            var challenge = (ChallengeAnalyzer)Member(practice, "_challenge");
            var demo = (ChallengeDemonstrationCapture)Member(practice, "_demonstration");
            ChallengeAttempt(h, () => challenge.Choices.Length > 0);
            string id = challenge.Choices[0].SourceId;
            // A goal with no target is accepted.
            Assert.True(OnWorker(h, () => challenge.SelectReference(id, new ChallengeGoal { Name = "Oval" })), (string)h.Prop("ChallengeDebrief"));
            Assert.StartsWith("Selected personal segment " + id, (string)h.Prop("ChallengeDebrief"));
            // The demonstration is armed for the selected segment's capture bounds before the
            // replay starts.
            Assert.True(OnWorker(h, () => demo.Arm("Oval", "GT7 1.50", true, challenge.CaptureBounds)), demo.Status);
            // The game's replay: the car moves while not on track (flags without CarOnTrack).
            h.S = -20;
            while (h.S < h.Track.Straight + 120) h.Frame(h.Track.Drive(h.S).speed, 0, flags: 8);
            // Capture finishes off the test's thread, so the test polls for up to 10 s until a
            // source ID appears.
            Assert.True(SpinWait.SpinUntil(() => demo.LastSourceId.Length > 0, 10000), demo.Status);
            // A kept demonstration is stored as challenge/demonstrations/<id>.gtbdemo.
            Assert.True(File.Exists(Path.Combine(PluginHarness.DataRoot, "challenge", "demonstrations", demo.LastSourceId + ".gtbdemo")));
            // Refreshes the analyzer's list so the new demonstration can be selected by its ID.
            OnWorker(h, () => { challenge.RefreshDemonstrations(); return true; });
            Assert.True(OnWorker(h, () => challenge.SelectReference(demo.LastSourceId, new ChallengeGoal { Name = "Oval" })), (string)h.Prop("ChallengeDebrief"));
            Assert.StartsWith("Selected driver-confirmed demonstration; Oval; GT7 1.50", (string)h.Prop("ChallengeDebrief"));
            // A fresh attempt is then debriefed against the demonstration, not the personal
            // segment.
            ChallengeAttempt(h, () => Directory.Exists(Path.Combine(PluginHarness.DataRoot, "challenge", "reviews")));
            Assert.Contains("versus driver-confirmed demonstration " + demo.LastSourceId, (string)h.Prop("ChallengeDebrief"));
        }

        // The diagnostics panel writes a private zip of the selected files and an inventory.
        [Fact]
        public void DiagnosticExportZipsSelectedFilesWithInventory()
        {
            using var dir = new TempFolder();
            // The data folders exist in the temporary root, and DiagnosticExport reads them
            // through a DirectoryFileStore.
            Directory.CreateDirectory(dir.Combine("journal")); Directory.CreateDirectory(dir.Combine("logs")); Directory.CreateDirectory(dir.Combine("tracks"));
            File.WriteAllText(dir.Combine("journal", "s.gtbj"), "session");
            File.WriteAllText(dir.Combine("logs", "run.log"), "started\napi_key=abc\nstopped");
            File.WriteAllText(dir.Combine("tracks", "tool.exe"), "x");
            // A key file at the root, selected below, which must appear only in the inventory as
            // excluded.
            File.WriteAllText(dir.Combine("elevenlabs.key"), "secret");
            // The update URL must not appear in the inventory, as checked further down.
            var settings = new CoachSettings { DataPackUpdateUrl = "https://example.invalid/m.txt" };
            var zipPath = dir.Combine("out.zip");
            // CreateNew makes the test fail if an earlier zip were left at the path.
            using (var output = new FileStream(zipPath, FileMode.CreateNew))
                DiagnosticExport.Write(output, new DirectoryFileStore(dir.Path), settings, new BuildProvenance(),
                    new[] { "journal/s.gtbj", "logs/run.log", "tracks/tool.exe", "elevenlabs.key", "journal/none.gtbj", "../outside.txt" }, 7, new[] { "asset line" });
            using var zip = ZipFile.OpenRead(zipPath);
            // Only the journal file and the log go into data/, besides the inventory. The exe, the
            // key, the missing file and the path leaving the root are not zipped.
            Assert.Equal(new[] { "data/journal/s.gtbj", "data/logs/run.log", "inventory.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray());
            string Read(string n) { using var r = new StreamReader(zip.GetEntry(n).Open()); return r.ReadToEnd(); }
            // The line holding a credential is replaced, and the lines around it are kept.
            Assert.Equal("started\n[REDACTED credential-bearing line]\nstopped", Read("data/logs/run.log"));
            string inventory = Read("inventory.txt");
            // The dropped-frame count, each exclusion, the missing selection, the extra line
            // passed in and setting and folder status lines must all appear in the inventory.
            foreach (var line in new[] { "dropped frames: 7", "excluded: tracks/tool.exe", "excluded: elevenlabs.key", "missing selected: journal/none.gtbj", "asset line", "EnableV2Pipeline=True", "journal: present", "captures: missing" })
                Assert.Contains(line, inventory);
            Assert.DoesNotContain("example.invalid", inventory);
            // The path leaving the root is not zipped, but it is still named in the inventory.
            Assert.Contains("outside.txt", inventory);
        }

        // The references panel's "Update data pack" runs DataPackUpdater.CheckAndInstallAsync.
        // The zip must lie under a fixed https github prefix, so no test can serve a pack: only refusals are tested.
        [Fact]
        public void DataPackUpdaterRefusesPlainHttpAndZipsOutsideTheReleasePrefix()
        {
            using var dir = new TempFolder();
            // Port 0 lets the system choose a free loopback port, so the test can tell whether
            // anything connected.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            try
            {
                string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/datapack-manifest.txt";
                string result = new DataPackUpdater(dir.Path, CoachLog.Null).CheckAndInstallAsync(url, "1.0.0", CancellationToken.None).Result;
                Assert.StartsWith("Update check needs an https manifest", result);
                // No pending connection shows the plain-http manifest was refused before any
                // fetch.
                Assert.False(listener.Pending(), "the updater fetched a plain-http manifest");
            }
            finally { listener.Stop(); }
            // A refused check leaves the target folder empty.
            Assert.Empty(Directory.GetFileSystemEntries(dir.Path));

            // The private static manifest check, called by reflection so each rule can be tested
            // without serving a pack.
            var validate = typeof(DataPackUpdater).GetMethod("ValidateManifest", BindingFlags.Static | BindingFlags.NonPublic);
            string sha = new string('a', 64), prefix = "https://github.com/coach-releases/SyvoNor/releases/download/";
            // Builds a manifest in key=value form. The fourth argument slot receives the rejection
            // message written by the method's out parameter.
            string Check(string zipUrl, string hash = null, string version = "1.2.0", string loaded = "1.1.0")
            {
                var manifest = KeyValueFile.Parse(new StringReader("format=1\nzipUrl=" + zipUrl + "\nsha256=" + (hash ?? sha) + "\npackVersion=" + version + "\n"));
                var args = new object[] { manifest, loaded, new Version(9, 0, 0), null };
                return (bool)validate.Invoke(null, args) ? "ok" : (string)args[3];
            }
            Assert.Equal("ok", Check(prefix + "v1.2.0/datapack.zip"));
            // Refused URLs: plain http, a prefix extended by extra text, ".." steps,
            // percent-encoded dots, a bare IP host and the prefix with no file.
            foreach (var bad in new[] { "http://github.com/coach-releases/SyvoNor/releases/download/v1/p.zip", "https://github.com/coach-releases/SyvoNor/releases/download.evil/p.zip",
                prefix + "../../../other/p.zip", prefix + "v1/%2e%2e/p.zip", "https://127.0.0.1/p.zip", prefix })
                Assert.Equal("Rejected: the zip is not on the SyvoNor releases page.", Check(bad));
            // A hash that is not 64 characters is refused.
            Assert.Equal("Rejected: the manifest has no valid SHA-256.", Check(prefix + "p.zip", "abc"));
            // A pack version equal to the loaded one is reported as up to date, not installed.
            Assert.StartsWith("Your data pack 1.2.0 is up to date", Check(prefix + "p.zip", loaded: "1.2.0"));
            // A two-part version is refused.
            Assert.StartsWith("Rejected: bad packVersion", Check(prefix + "p.zip", version: "1.2"));
        }

        // A pack in the data root's datapack folder, where DataPackUpdater swaps it in, is loaded at Init.
        [Fact]
        public void InstalledDataPackNamesTheCarAndIdentifiesTheOvalBySurveyedPath()
        {
            // beforeInit runs after the data is cleared and before Init, so the pack is in place
            // when the plug-in loads.
            using var h = new PluginHarness(beforeInit: common =>
            {
                string pack = Path.Combine(common, "SyvoNor", "datapack");
                Directory.CreateDirectory(pack);
                void Write(string name, string text) => File.WriteAllText(Path.Combine(pack, name), text);
                Write("datapack.txt", "format=1\npackVersion=9.1.0\n");
                Write("cars.csv", "CarCode,Name,Maker,Group,Drivetrain\n1234,Test Coupe,Tester,Gr3,FR\n");
                Write("tracks.csv", "TrackId,CourseCode,Name,Base,Layout,IsReverse,ReverseOf,LengthM,Corners,LongestStraightM,ElevationM,BopClass,HasPath\nc900,900,Test Oval,Test Oval,0,0,,,2,300,0,,1\n");
                Write("corners.csv", "TrackId,Number,Name,Direction,ApexX,ApexZ\n");
                Write("physics_eras.csv", "Era,StartUtc\n1.71,2020-01-01T00:00:00Z\n");
                // Path points every 5 m around the oval: a length of about 977 m gives n = 195.
                var oval = new Oval(); int n = (int)(oval.Length / 5);
                using var w = new BinaryWriter(File.Create(Path.Combine(pack, "track_paths.bin")));
                // BinaryWriter writes the text as raw chars and the track ID with a length prefix.
                // The header layout is written as it stands.
                w.Write("GTBPATH\n".ToCharArray()); w.Write(1); w.Write(1); w.Write("c900");
                foreach (var v in new[] { 0, 0, 0, Math.PI / 2, oval.Length }) w.Write((float)v);
                w.Write(n);
                // Each point is written as x, a zero height, then z.
                for (int i = 0; i < n; i++) { var (x, z, _) = oval.Position(i * 5.0); w.Write((float)x); w.Write(0f); w.Write((float)z); }
            });
            // A pack read from the datapack folder is reported with "(downloaded)" after its
            // version.
            Assert.Equal("9.1.0 (downloaded)", h.Prop("DataPackVersion"));
            Assert.True(h.DriveUntil(() => (string)h.Prop("TrackMatch") == "Confirmed", 60), h.Prop("TrackMatch") + " " + h.Prop("TrackKey"));
            Assert.Equal(("Test Oval", "c900", "Test Coupe"), (h.Prop<string>("TrackName"), h.Prop<string>("TrackKey"), h.Prop<string>("CarName")));
            // On a longer oval the pack does not know, "Use this track" names the new fingerprint track after the pack's track.
            h.End(); h.Track.Straight = 400; h.Start();
            Assert.True(h.DriveUntil(() => h.Prop<string>("TrackKey").StartsWith("fp-"), 60), h.Prop("TrackMatch") + " " + h.Prop("TrackKey"));
            // The pack holds exactly one track, so Single picks it.
            var track = h.Plugin.Context.Slots.Get<DataPack>().Tracks.All.Single();
            var manager = h.Plugin.Context.Slots.Get<ReferenceManager>();
            OnWorker(h, () => { manager.UserPickTrack(TrackKey.FromTrackId(track.TrackId, track.Name)); return 0; });
            // One frame lets the plug-in publish the picked track's name and key.
            h.Step();
            Assert.Equal(("Test Oval", "c900"), (h.Prop<string>("TrackName"), h.Prop<string>("TrackKey")));
            // The fingerprint row records the pack track's name and ID.
            Assert.Contains(",Test Oval,c900,", File.ReadAllText(Path.Combine(PluginHarness.DataRoot, "tracks", "fingerprints.csv")));
        }

        // The sharing section exports the own best to .gtbshare, imports it, and Use makes the cues follow it.
        [Fact]
        public void SharedReferenceImportsAndIsUsedAsTheImportedReference()
        {
            using var dir = new TempFolder();
            using var h = new PluginHarness();
            h.DriveLaps(2);
            // Two laps produce an own-best reference before the export is attempted.
            Assert.True(h.DriveUntil(() => h.Prop<bool>("HasReference")), "no reference: " + h.Prop("Status"));
            var ctx = h.Plugin.Context;
            var manager = ctx.Slots.Get<ReferenceManager>();
            // Read from the store on the worker, as the sharing section does.
            var item = OnWorker(h, () => ShareExportItem.FromStore(ctx.Store, manager.Track, manager.Car, ReferenceKind.OwnBest));
            Assert.NotNull(item);
            item.Label = "Oval best"; item.SharedBy = "Tester"; item.IncludeTrace = false;
            string path = dir.Combine("oval.gtbshare");
            // The package must list exactly one reference.
            using (var file = File.Create(path)) Assert.Single(SharePackageWriter.Write(file, new[] { item }, "1.0.0", DateTime.UtcNow).References);

            SharePackageReadResult read;
            using (var file = File.OpenRead(path)) read = SharePackageReader.Read(file, CancellationToken.None);
            Assert.True(read.Ok, read.Error);
            var catalog = manager.ImportedCatalog;
            // The catalogue has no duplicate before the first import.
            Assert.Null(catalog.FindDuplicate(read.Package.Entries[0].Info));
            // Selection 0 imports the package's only entry.
            var result = OnWorker(h, () => catalog.Import(read.Package, new[] { new ShareImportSelection(0, "") }, DateTime.UtcNow, CancellationToken.None));
            Assert.True(result.Ok, result.Error);
            string id = result.Items.Single().Reference.Id;
            Assert.True(File.Exists(Path.Combine(PluginHarness.DataRoot, "imported", id + ".gtbref")));
            // Importing the same entry again reports AlreadyImported.
            Assert.Equal(ShareImportOutcome.AlreadyImported, OnWorker(h, () => catalog.Import(read.Package, new[] { new ShareImportSelection(0, "") }, DateTime.UtcNow, CancellationToken.None)).Items.Single().Outcome);

            // The callback's values are read once the posted work returns, so the callback must
            // have run inside UseImported.
            var (ok, message) = OnWorker(h, () => { (bool, string) r = default; manager.UseImported(id, (o, m) => r = (o, m)); return r; });
            Assert.True(ok, message);
            // A lap is driven so the cues follow the imported reference and the properties report
            // it.
            h.DriveLaps(1);
            Assert.Equal("Imported", h.Prop("ReferenceKind"));
            Assert.Contains("Oval best", (string)h.Prop("ReferenceSource"));
            OnWorker(h, () => { manager.StopUsingImported(null); return 0; });
            // One frame publishes the change after the imported reference is dropped.
            h.Step();
            Assert.NotEqual("Imported", h.Prop("ReferenceKind"));
            // r starts true, so the check fails both when the unknown ID is accepted and when the
            // callback is never called.
            Assert.False(OnWorker(h, () => { bool r = true; manager.UseImported("nope", (o, m) => r = o); return r; }));
        }

        // The readiness panel's hearing checks and Finish setup, on the module's own SetupReadiness.
        [Fact]
        public void ReadinessFinishesOnlyWithLiveReferenceAndAllHearingChecks()
        {
            using var h = new PluginHarness();
            var module = h.Plugin.Modules.OfType<ReadinessModule>().Single();
            var flow = (SetupReadiness)Member(module, "_flow");
            // With cleared data the module starts out needing setup.
            Assert.True(module.NeedsSetup);
            h.DriveLaps(2);
            // The waiting reason must say a compatible reference is aligned before the hearing
            // checks matter.
            Assert.True(h.DriveUntil(() => ((string)h.Prop("SetupWaitingReason")).StartsWith("Compatible full reference aligned")), (string)h.Prop("SetupWaitingReason"));
            // Each Finish is preceded by a frame, so the snapshot and partial-attempt status it
            // receives are current.
            bool Finish() { h.Step(); return flow.Finish(h.Plugin.Context.Engine.Snapshot, h.Plugin.Context.Engine.Board.Get<PartialAttemptStatus>(), (bool)Member(module, "Fresh")); }
            var now = DateTime.UtcNow;
            // A confirmation with no request before it is refused.
            Assert.False(flow.ConfirmHeard("beep", now));
            foreach (var kind in new[] { "beep", "speech", "cue" }) flow.Requested(kind, now);
            // A confirmation 31 s after the request is refused, while one after 1 s is accepted.
            Assert.False(flow.ConfirmHeard("beep", now.AddSeconds(31)));
            Assert.True(flow.ConfirmHeard("beep", now.AddSeconds(1)) && flow.ConfirmHeard("speech", now.AddSeconds(1)));
            // Two of the three checks are not enough to finish.
            Assert.False(Finish());
            Assert.True(flow.ConfirmHeard("cue", now.AddSeconds(2)));
            // A change to the audio setup voids the confirmations, so Finish fails again even with
            // all three confirmed.
            flow.AudioConfigurationChanged();
            Assert.False(Finish());
            foreach (var kind in new[] { "beep", "speech", "cue" }) { flow.Requested(kind, now); flow.ConfirmHeard(kind, now); }
            Assert.True(Finish());
            Assert.True(h.Prop<bool>("SetupCompleted"));
            h.End();
            h.Start();
            // Completion is stored and still reported after a restart.
            Assert.True(h.Prop<bool>("SetupCompleted"));
            flow = (SetupReadiness)Member(h.Plugin.Modules.OfType<ReadinessModule>().Single(), "_flow");
            flow.Rerun();
            Assert.False(flow.Completed || flow.Skipped);
            flow.Skip();
            // A new SetupReadiness on the same store reads the skip back, so Skip is persisted.
            Assert.True(new SetupReadiness(h.Plugin.Context.Store).Skipped);
        }
    }
}
