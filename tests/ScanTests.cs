/*
 * Tests scanning through AvServiceEng: single-file scans with and without quarantine, folder scans
 * with masks, full-scan options, aborting, cache reset, the malware type mapping and black-listed
 * files. Results come from the last-scan record that LastScan deserializes, from the history and
 * quarantine folders, and from the service state, which ends at ScanFinished after a scan.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using AvRunner;
using AvSrvEngine;
using Setup;
using Xunit;

namespace Security.Tests
{
    [Collection("Service")]
    public class ScanTests
    {
        [Fact]
        public void ScanFileReportsMalwareCleanMissingAndQuarantines()
        {
            var folder = ServiceFixture.NewFolder("scanfile");
            var eicar = ServiceFixture.WriteFile(folder, "eicar.com", ServiceFixture.EicarText);
            var clean = ServiceFixture.WriteFile(folder, "clean.txt", "nothing to see");
            var records = Directory.GetFiles(Engine.HistoryFolder).Length;

            // With CleanAction.None the file is reported but left in place, and one history record
            // is added.
            var found = new AvServiceEng().ScanFile(eicar, RunTypes.Manual, CleanAction.None);
            Assert.Equal(ScanResult.MALWARE, found.ScanAnswer);
            Assert.Equal("Eicar-Test-Signature.UNOFFICIAL", found.MalwareInfo.Name);
            Assert.Equal("Test", found.MalwareInfo.Type);
            Assert.True(File.Exists(eicar));
            Assert.Equal(records + 1, Directory.GetFiles(Engine.HistoryFolder).Length);

            Assert.Equal(ScanResult.OK, new AvServiceEng().ScanFile(clean, RunTypes.Manual, CleanAction.None).ScanAnswer);
            // A path that does not exist gives null instead of a result.
            Assert.Null(new AvServiceEng().ScanFile(Path.Combine(folder, "missing.exe"), RunTypes.Manual, CleanAction.None));
            Assert.Equal(AvState.ScanFinished, new AvServiceEng().GetState());

            var kept = ServiceFixture.WriteFile(folder, "kept.com", ServiceFixture.EicarText);
            var quarantine = Engine.QuarantineFolder;
            // Replacing the quarantine folder with a plain file makes quarantining fail; the scan
            // then reports CleanAction.Error and keeps the file.
            Directory.Move(quarantine, quarantine + ".moved");
            File.WriteAllText(quarantine, ""); // a quarantine that can't be written to
            try
            {
                Assert.Equal(CleanAction.Error, new AvServiceEng().ScanFile(kept, RunTypes.Manual, CleanAction.Quarantine).CleanResult);
                Assert.True(File.Exists(kept));
            }
            finally
            {
                File.Delete(quarantine);
                Directory.Move(quarantine + ".moved", quarantine);
            }

            var quarantined = new AvServiceEng().ScanFile(eicar, RunTypes.Manual, CleanAction.Quarantine);
            Assert.Equal(CleanAction.Quarantine, quarantined.CleanResult);
            Assert.False(File.Exists(eicar));
            // The quarantined copy is longer than the signature text, since a header comes before
            // the content.
            Assert.Contains(Directory.GetFiles(Engine.QuarantineFolder),
                f => File.ReadAllBytes(f).Length > ServiceFixture.EicarText.Length);
        }

        [Fact]
        public void ScanFolderFindsInfectedFilesAndHonoursTheFilter()
        {
            var folder = ServiceFixture.NewFolder("scanfolder");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            ServiceFixture.WriteFile(folder, "a.txt", "clean a");
            ServiceFixture.WriteFile(folder, "b.exe", ServiceFixture.EicarText);
            ServiceFixture.WriteFile(folder, "sub/c.txt", "clean c");
            ServiceFixture.WriteFile(folder, "sub/d.com", ServiceFixture.EicarText);

            new AvServiceEng().ScanFolder(new List<string> { folder }, ScanTypes.CustomScan, RunTypes.Manual);
            var record = LastScan();
            Assert.Equal(2, record.FoundCount);
            // Subfolders are scanned too, so all four files are counted.
            Assert.Equal(4, record.TotalScanned);
            // The order of IssueFiles is not fixed, so the names are sorted before comparing.
            Assert.Equal(new[] { "b.exe", "d.com" }, record.IssueFiles.Select(f => Path.GetFileName(f.FileDetails.Name)).OrderBy(n => n));
            // The last-scan file is also saved, byte for byte, as a record in the history folder.
            Assert.Contains(Directory.GetFiles(Engine.HistoryFolder), f => File.ReadAllBytes(f).SequenceEqual(File.ReadAllBytes(AvServiceEng.LastScanHistoryFilePath)));
            Assert.Equal(AvState.ScanFinished, new AvServiceEng().GetState());

            // folder|*.com limits the scan to matching files, so only d.com is scanned.
            new AvServiceEng().ScanFolder(new List<string> { folder + "|*.com" }, ScanTypes.CustomScan, RunTypes.Manual);
            record = LastScan();
            Assert.Equal(1, record.TotalScanned);
            Assert.Equal("d.com", Path.GetFileName(record.IssueFiles.Single().FileDetails.Name));
        }

        [Fact]
        public void FullScanUsesFullScanOptionsThenRestoresThem()
        {
            var folder = ServiceFixture.NewFolder("fullscan");
            var before = Engine.ScanOptions;
            var seen = before;
            // 300 files keep the scan running long enough for the watcher thread to read
            // Engine.ScanOptions while it is in progress.
            for (var i = 0; i < 300; i++)
                ServiceFixture.WriteFile(folder, i + ".txt", "clean " + i);

            // The watcher waits for ScanStarted, then polls until the options change or the scan
            // ends.
            var watcher = new System.Threading.Thread(() =>
            {
                while (new AvServiceEng().GetState() != AvState.ScanStarted) System.Threading.Thread.Sleep(1);
                while (seen == before && new AvServiceEng().GetState() == AvState.ScanStarted) seen = Engine.ScanOptions;
            });
            watcher.Start();
            new AvServiceEng().ScanFolder(new List<string> { folder }, ScanTypes.FullScan, RunTypes.Manual);
            watcher.Join(5000);

            // During a full scan the options equal this fixed value; once the scan ends the
            // earlier options are back.
            Assert.Equal((ScanOptions)16951, seen);
            Assert.Equal(before, Engine.ScanOptions);
        }

        [Fact]
        public void AbortScanEndsAScanWithScanFinished()
        {
            var folder = ServiceFixture.NewFolder("abort");
            // 1000 files give the abort time to arrive in the middle of the scan.
            for (var i = 0; i < 1000; i++)
                ServiceFixture.WriteFile(folder, i + ".txt", "clean " + i);

            var scan = new System.Threading.Thread(() =>
                new AvServiceEng().ScanFolder(new List<string> { folder }, ScanTypes.CustomScan, RunTypes.Manual));
            scan.Start();
            // Spins until the scan reports ScanStarted, or stops if the thread has already ended.
            while (new AvServiceEng().GetState() != AvState.ScanStarted && scan.IsAlive)
            {
            }
            new AvServiceEng().AbortScan();
            Assert.True(scan.Join(10000));
            Assert.Equal(AvState.ScanFinished, new AvServiceEng().GetState());
            // Fewer than all 1000 files were scanned, so the abort cut the scan short.
            Assert.True(LastScan().TotalScanned < 1000);
        }

        [Fact]
        public void ResetEngineCacheKeepsScanning()
        {
            var folder = ServiceFixture.NewFolder("cache");
            var eicar = ServiceFixture.WriteFile(folder, "eicar.com", ServiceFixture.EicarText);
            Assert.Equal(ScanResult.MALWARE, new AvServiceEng().ScanFile(eicar, RunTypes.Manual, CleanAction.None).ScanAnswer);
            // After the cache is reset, the same file must still be detected.
            new AvServiceEng().ResetEngineCache();
            Assert.Equal(ScanResult.MALWARE, new AvServiceEng().ScanFile(eicar, RunTypes.Manual, CleanAction.None).ScanAnswer);
        }

        /// <summary>
        /// Each case fixes the order of checks: Dropper is found before Trojan, PUA before Virus
        /// and Virus before Worm, and a name with no known part falls back to Virus.
        /// </summary>
        [Theory]
        [InlineData("Win.Trojan.Dropper-1", "Dropper")]
        [InlineData("PUA.Win.Virus.X", "PUA")]
        [InlineData("Win.Virus.Worm-2", "Virus")]
        [InlineData("Doc.Macro.Agent-3", "Macro")]
        [InlineData("Unknown-4", "Virus")]
        [InlineData("SSN.Structured", "SSN")]
        public void GetMalwareTypeTakesTheFirstMatchInItsOrder(string virusName, string type)
        {
            // GetMalwareType is private and static, so it is reached by reflection and called with
            // the name as its only argument.
            var method = typeof(Engine).GetMethod("GetMalwareType", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(type, method.Invoke(null, new object[] { virusName }));
        }

        [Fact]
        public void BlackListedFileIsReportedUnderAFakeName()
        {
            var folder = ServiceFixture.NewFolder("blacklist");
            ServiceFixture.WriteFile(folder, "bad.bin", "clean content");
            ServiceFixture.WriteFile(folder, "good.bin", ServiceFixture.EicarText);
            // Each line is a letter and a file name: B has the clean bad.bin reported, W lets
            // good.bin pass even though it holds the signature.
            var list = ServiceFixture.WriteFile(folder, "list.bwl", "B bad.bin\nW good.bin\n");
            SpecialFiles.Load(list);
            try
            {
                new AvServiceEng().ScanFolder(new List<string> { folder + "|*.bin" }, ScanTypes.CustomScan, RunTypes.Manual);
                var issue = LastScan().IssueFiles.Single();
                Assert.Equal("bad.bin", Path.GetFileName(issue.FileDetails.Name));
                // The reported name is built from the file name and the list letter.
                Assert.Equal("PUA.Win.bad.bin.B", issue.MalwareInfo.Name);
            }
            finally
            {
                // Loading an empty list clears the special files for the tests that follow.
                SpecialFiles.Load(ServiceFixture.WriteFile(folder, "empty.bwl", ""));
            }
        }

        /// <summary>
        /// Reads the record of the most recent scan, which is stored as a HistoryFile serialized
        /// with BinaryFormatter.
        /// </summary>
        internal static HistoryFile LastScan()
        {
            using (var stream = File.OpenRead(AvServiceEng.LastScanHistoryFilePath))
                return (HistoryFile)new BinaryFormatter().Deserialize(stream);
        }
    }
}
