/*
 * Tests the SyvoNor.Recovery program by loading it by assembly name and calling its static Main
 * through reflection against a fake SimHub folder in a temp folder. SimHubFolder writes one track
 * file and a settings JSON and builds a PersonalDataRecovery over the same paths, whose
 * BeforeUpgrade makes the backup the program restores. Exit code 0 goes with a full restore; 1
 * with a truncated or unrecognised zip; 2 with a missing backup argument. In the failing cases the
 * data are left as they were.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using SyvoNor.Core;
using Xunit;

namespace SyvoNor.Tests
{
    public class RecoveryTests
    {
        private static int RunRecovery(params string[] args)
        {
            // Main is looked up whether public or not; the cast to int in the next line assumes it
            // returns an int.
            var main = Assembly.Load("SyvoNor.Recovery").GetType("Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            // args is wrapped as the single element of the argument array, so Main receives the
            // whole string[] as its one parameter.
            return (int)main.Invoke(null, new object[] { args });
        }

        private static (string data, string settings, PersonalDataRecovery recovery) SimHubFolder(TempFolder t)
        {
            string common = t.Combine("SimHub", "PluginsData", "Common");
            string data = Path.Combine(common, "SyvoNor"), settings = Path.Combine(common, "SyvoNorPlugin.GeneralSettings.json");
            Directory.CreateDirectory(Path.Combine(data, "tracks", "t1"));
            File.WriteAllText(Path.Combine(data, "tracks", "t1", "track.csv"), "name=Test ring\n");
            File.WriteAllText(settings, "{\"Volume\":0.5}");
            // The backups folder is a sibling of the data folder, as the plug-in lays it out.
            return (data, settings, new PersonalDataRecovery(data, settings, Path.Combine(common, "SyvoNor-backups")));
        }

        [Fact]
        public void RecoveryProgramRestoresABackupMadeBeforeAnUpgrade()
        {
            using var t = new TempFolder();
            var (data, settings, recovery) = SimHubFolder(t);
            // The backup holds the state before the three changes that follow.
            string backup = recovery.BeforeUpgrade("build-1");
            File.WriteAllText(Path.Combine(data, "tracks", "t1", "track.csv"), "name=changed\n");
            File.WriteAllText(Path.Combine(data, "new.txt"), "later");
            File.WriteAllText(settings, "{\"Volume\":1.0}");

            // Arguments are the SimHub root, then the backup path.
            Assert.Equal(0, RunRecovery(t.Combine("SimHub"), backup));

            Assert.Equal("name=Test ring\n", File.ReadAllText(Path.Combine(data, "tracks", "t1", "track.csv")));
            // A file added after the backup is gone, so the restore replaces the data folder
            // rather than merging into it.
            Assert.False(File.Exists(Path.Combine(data, "new.txt")));
            Assert.Equal("{\"Volume\":0.5}", File.ReadAllText(settings));
        }

        [Fact]
        public void DamagedOrForeignBackupsAndWrongArgumentsChangeNothing()
        {
            using var t = new TempFolder();
            var (data, settings, recovery) = SimHubFolder(t);
            string backup = recovery.BeforeUpgrade("build-1");
            string damaged = t.Combine("damaged.zip");
            // The first 100 bytes of a real backup give a truncated zip.
            File.WriteAllBytes(damaged, File.ReadAllBytes(backup)[..100]);
            string foreign = t.Combine("foreign.zip");
            // A zip whose entry uses the backup's data/ layout, but which BeforeUpgrade did not
            // make.
            using (var zip = ZipFile.Open(foreign, ZipArchiveMode.Create))
                using (var w = new StreamWriter(zip.CreateEntry("data/tracks/t1/track.csv").Open())) w.Write("name=evil\n");

            Assert.Equal(1, RunRecovery(t.Combine("SimHub"), damaged));
            Assert.Equal(1, RunRecovery(t.Combine("SimHub"), foreign));
            // Called without a backup path.
            Assert.Equal(2, RunRecovery(t.Combine("SimHub")));
            Assert.Equal("name=Test ring\n", File.ReadAllText(Path.Combine(data, "tracks", "t1", "track.csv")));
            Assert.Equal("{\"Volume\":0.5}", File.ReadAllText(settings));
        }
    }
}
