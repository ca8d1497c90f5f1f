/*
 * Round-trips a stored own-best reference through a share package into a second data root's import
 * catalog. It checks what survives the trip, what is refused, and how imports are replaced,
 * restored and deleted. Export builds the sender's side in one temporary folder ("ann") and
 * returns the package bytes, and Read parses them. Each test then opens an
 * ImportedReferenceCatalog on a sibling folder ("bob"). The assertions rely on Import returning a
 * per-item Outcome and Reference, and on imported data being stored under that root's "imported"
 * folder next to a catalog.json.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using SyvoNor.Core;
using Xunit;

namespace SyvoNor.Tests
{
    /// <summary>Reference sharing as ReferenceSharingSection wires it: own reference from the data root → SharePackageWriter →
    /// .gtbshare file → SharePackageReader → ImportedReferenceCatalog on the other driver's data root.</summary>
    public class SharingTests
    {
        /// <summary>
        /// Every export uses this track and car, so exports with different lap times form the same
        /// track/car pair, which FindOthersForPair in the replace test depends on.
        /// </summary>
        static readonly TrackKey Track = TrackKey.FromCourse(123, "Test Oval");
        static readonly CarIdentity Car = new CarIdentity("car-1234", 1234, "Test Car", "Maker", CarCategory.Gr3, true);

        static ReferenceRecord Reference(int lapMs)
        {
            // 100 points on a circle of radius 150, stepping 0.0628 rad each (about 6.22 rad in
            // all, just short of a full turn). The third value grows 9.4 per point, so the last
            // point sits at 930.6, below the 940 passed to the record.
            var points = Enumerable.Range(0, 100).Select(i => new TracePoint(Math.Cos(i * 0.0628) * 150, Math.Sin(i * 0.0628) * 150, i * 9.4)).ToArray();
            // Two brake points at distances 220 and 690; the import test expects exactly these S
            // values back, in this order.
            var brakes = new[]
            {
                new BrakePoint(220, 80, 120, 50, 25, -9, 100, 300, true, 1),
                new BrakePoint(690, -80, -120, 50, 25, -9, 100, 770, true, 2),
            };
            // Only the lap time differs between calls, so imports can be told apart by LapTimeMs
            // (61000, 60500, 60000 in the tests).
            return new ReferenceRecord(ReferenceKind.OwnBest, Track, Car, lapMs, new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc), "1.50",
                points, null, 940, brakes, null, "own lap", 0);
        }

        /// <summary>The sender's export: the stored own best with label, sender and conditions, written to a file.</summary>
        static byte[] Export(string senderRoot, int lapMs)
        {
            // The reference is saved first, and FromStore then reads it back from the same root by
            // track, car and kind, so the Save must come before it.
            var root = new DirectoryFileStore(senderRoot);
            new ReferenceStore(root).Save(Reference(lapMs));
            var item = ShareExportItem.FromStore(root, Track, Car, ReferenceKind.OwnBest);
            item.Label = "Quick line";
            item.SharedBy = "Ann";
            // Each condition holds a value and a basis; the import test reads both back for
            // "tyres".
            item.Conditions["tyres"] = new ShareCondition("RH", "declared");
            item.Conditions["bop"] = new ShareCondition("on", "declared");
            using var ms = new MemoryStream();
            // Written to memory, so the returned array is the whole package, which the refusal
            // test alters byte by byte or extends.
            SharePackageWriter.Write(ms, new[] { item }, "1.0", DateTime.UtcNow);
            return ms.ToArray();
        }

        /// <summary>
        /// Each call wraps the bytes in a new stream, so the same array can be read several times,
        /// as huge and bare are in the refusal test.
        /// </summary>
        static SharePackageReadResult Read(byte[] bytes) => SharePackageReader.Read(new MemoryStream(bytes), CancellationToken.None);

        [Fact]
        public void AnExportedReferenceIsImportedWithItsConditions()
        {
            using var tmp = new TempFolder();
            var read = Read(Export(tmp.Combine("ann"), 61000));
            Assert.True(read.Ok, read.Error);

            var catalog = new ImportedReferenceCatalog(new DirectoryFileStore(tmp.Combine("bob")));
            // Selection index 0 picks the single entry the export wrote.
            var result = catalog.Import(read.Package, new[] { new ShareImportSelection(0) }, DateTime.UtcNow, CancellationToken.None);
            Assert.True(result.Ok, result.Error);
            Assert.Equal(ShareImportOutcome.Added, result.Items.Single().Outcome);

            var imported = catalog.List().Single();
            Assert.Equal("Quick line", imported.Info.Label);
            Assert.Equal("Ann", imported.Info.SharedBy);
            Assert.Equal("RH", imported.Info.Conditions["tyres"].Value);
            Assert.Equal("declared", imported.Info.Conditions["tyres"].Basis);
            Assert.Equal("on", imported.Info.Conditions["bop"].Value);
            // The receiver's catalog is persisted as imported/catalog.json under its own root; the
            // refusal test expects the imported folder to be absent when nothing was imported.
            Assert.True(File.Exists(tmp.Combine("bob", "imported", "catalog.json")));

            // LoadRecord signals failure with a null record plus the error out-argument, which the
            // assert shows as its message.
            var record = catalog.LoadRecord(imported.Id, out _, out string error);
            Assert.True(record != null, error);
            Assert.Equal(61000, record.LapTimeMs);
            Assert.Equal(new[] { 220.0, 690.0 }, record.BrakePoints.Select(b => b.S));
            Assert.Equal(Car, record.Car);

            // The same file again adds nothing.
            var again = catalog.Import(read.Package, new[] { new ShareImportSelection(0) }, DateTime.UtcNow, CancellationToken.None);
            // The identical package imported a second time is reported per item as
            // AlreadyImported, and the catalog still lists one entry.
            Assert.Equal(ShareImportOutcome.AlreadyImported, again.Items.Single().Outcome);
            Assert.Single(catalog.List());
        }

        [Fact]
        public void APreviewBeforeTheTrackOrCarIsKnownSaysSoAsTheSharingSectionShowsIt()
        {
            using var tmp = new TempFolder();
            // Only the entry's info is needed here; nothing is imported.
            var info = Read(Export(tmp.Combine("ann"), 61000)).Package.Entries[0].Info;
            // The keys the board holds until the track and the car are identified.
            var compat = SyvoNor.Plugin.ShareCompatibility.Check(info, new IdentityStatus().TrackKey, Car.Key, "1.50");
            // A track key from a fresh IdentityStatus, even with a known car, leaves the context
            // unknown, and the headline then opens with the "not known yet" text.
            Assert.False(compat.ContextKnown);
            Assert.StartsWith("The car and track you are on are not known yet", compat.Headline);
            // The reverse case, a known track with the car key of a fresh CarLiveStatus, is also
            // an unknown context.
            Assert.False(SyvoNor.Plugin.ShareCompatibility.Check(info, Track.Value, new CarLiveStatus().CarKey, "1.50").ContextKnown);
            // With the same track, car and "1.50" version the sender used, the headline is the
            // plain match sentence.
            Assert.Equal("For the car and track you are on now.", SyvoNor.Plugin.ShareCompatibility.Check(info, Track.Value, Car.Key, "1.50").Headline);
        }

        [Fact]
        public void DamagedOrOversizedPackagesAreRefusedAndNothingIsImported()
        {
            using var tmp = new TempFolder();
            byte[] good = Export(tmp.Combine("ann"), 61000);

            byte[] flipped = (byte[])good.Clone();                      // a byte of the stored reference changed in transit
            // XOR with 0x55 changes several bits of the byte halfway into the package, and the
            // reader must detect that.
            flipped[good.Length / 2] ^= 0x55;
            byte[] extra;
            using (var ms = new MemoryStream())
            {
                ms.Write(good, 0, good.Length);
                // Opening the same stream in Update mode with leaveOpen true appends a "run.bat"
                // entry to an otherwise valid package. Disposing the archive before ToArray is
                // what writes the new entry and the directory into ms.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
                using (var w = new StreamWriter(zip.CreateEntry("run.bat").Open())) w.Write("echo");
                extra = ms.ToArray();
            }
            // One byte over 64 MiB and starting with the ZIP letters 'P','K', so the refusal comes
            // from the size limit and its error names "larger than 64 MB".
            byte[] huge = new byte[64 * 1024 * 1024 + 1];
            huge[0] = (byte)'P'; huge[1] = (byte)'K';
            byte[] bare;
            // A reference written straight with ReferenceFile.Write, not wrapped in a package; the
            // reader names it a bare .gtbref in its error.
            using (var ms = new MemoryStream()) { ReferenceFile.Write(ms, Reference(61000)); bare = ms.ToArray(); }

            // Five inputs, the last being five arbitrary bytes; each must give Ok false, no
            // package and a non-empty error.
            foreach (var bytes in new[] { flipped, extra, huge, bare, new byte[] { 1, 2, 3, 4, 5 } })
            {
                var read = Read(bytes);
                Assert.False(read.Ok);
                Assert.Null(read.Package);
                Assert.NotEqual("", read.Error);
            }
            Assert.Contains("larger than 64 MB", Read(huge).Error);
            Assert.Contains("bare .gtbref", Read(bare).Error);

            // The writer refuses a damaged reference instead of handing it over.
            Assert.Throws<ShareFormatException>(() => SharePackageWriter.Write(new MemoryStream(), new[] { new ShareExportItem(new byte[] { 0x1f, 0x8b, 1, 2 }) }, "1.0", DateTime.UtcNow));
            // An export with no items is refused the same way.
            Assert.Throws<ShareFormatException>(() => SharePackageWriter.Write(new MemoryStream(), new ShareExportItem[0], "1.0", DateTime.UtcNow));

            var catalog = new ImportedReferenceCatalog(new DirectoryFileStore(tmp.Combine("bob")));
            Assert.Empty(catalog.List());
            // None of the refused reads, nor creating and listing an empty catalog, created the
            // receiver's imported folder.
            Assert.False(Directory.Exists(tmp.Combine("bob", "imported")));
        }

        [Fact]
        public void ReplacingAnImportCanBeRestoredAndDeleted()
        {
            using var tmp = new TempFolder();
            var catalog = new ImportedReferenceCatalog(new DirectoryFileStore(tmp.Combine("bob")));
            // First import at 61000; its Reference carries the catalog Id used as the replace
            // target below.
            var first = catalog.Import(Read(Export(tmp.Combine("ann"), 61000)).Package, new[] { new ShareImportSelection(0) }, DateTime.UtcNow, CancellationToken.None).Items[0].Reference;
            var newer = Read(Export(tmp.Combine("ann"), 60500)).Package;
            // The newer export shares the track and car, so FindOthersForPair returns exactly the
            // first import.
            Assert.Equal(first.Id, catalog.FindOthersForPair(newer.Entries[0].Info).Single().Id);

            // A selection with a second argument names the import to replace. The old entry stays
            // listed, marked IsReplaced, with ReplacedBy holding the new Id.
            var second = catalog.Import(newer, new[] { new ShareImportSelection(0, first.Id) }, DateTime.UtcNow, CancellationToken.None).Items[0].Reference;
            Assert.True(catalog.Find(first.Id).IsReplaced);
            Assert.Equal(second.Id, catalog.Find(first.Id).ReplacedBy);

            // Restore clears the replaced mark. Delete then removes the entry and its .gtbref file
            // under imported/, while the second import still loads with 60500.
            Assert.True(catalog.Restore(first.Id));
            Assert.False(catalog.Find(first.Id).IsReplaced);
            Assert.True(catalog.Delete(first.Id));
            Assert.Null(catalog.Find(first.Id));
            Assert.False(File.Exists(tmp.Combine("bob", "imported", first.Id + ".gtbref")));
            Assert.Equal(60500, catalog.LoadRecord(second.Id, out _, out _).LapTimeMs);

            // A wrong replace target changes nothing.
            var bad = catalog.Import(Read(Export(tmp.Combine("ann"), 60000)).Package, new[] { new ShareImportSelection(0, "imp-000000000000") }, DateTime.UtcNow, CancellationToken.None);
            // A replace target that is not in the catalog fails the whole import, and the catalog
            // still lists only the second import.
            Assert.False(bad.Ok);
            Assert.Single(catalog.List());
        }
    }
}
