/*
 * Runs the service's cleaning paths end to end. Files holding the test signature are cleaned from
 * a serialized list, from a single scan result, or through the quarantine restore and delete
 * calls. Each test builds its own folder with ServiceFixture.NewFolder and drives AvServiceEng.
 * Results are checked on disk, in the history folder, in the last-scan record that
 * ScanTests.LastScan reads, and in the quarantine metadata that QuarantinedItems loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AvRunner;
using AvSrvEngine;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Tests in the Service collection run one at a time, because they share one engine, its
    /// history and quarantine folders, and one log.
    /// </summary>
    [Collection("Service")]
    public class CleanTests
    {
        [Fact]
        public void CleanQuarantinesDeletesOrLeavesEachFileAsAsked()
        {
            var folder = ServiceFixture.NewFolder("clean");
            var toQuarantine = ServiceFixture.WriteFile(folder, "q.com", ServiceFixture.EicarText);
            var toDelete = ServiceFixture.WriteFile(folder, "d.com", ServiceFixture.EicarText);
            var toLeave = ServiceFixture.WriteFile(folder, "n.com", ServiceFixture.EicarText);
            var unchecked_ = ServiceFixture.WriteFile(folder, "u.com", ServiceFixture.EicarText);
            // Scanning first leaves a last-scan record, and Clean is later expected to raise its
            // CleanedCount to 2.
            new AvServiceEng().ScanFolder(new List<string> { folder }, ScanTypes.CustomScan, RunTypes.Manual);

            // unchecked_ asks for Delete but is marked unchecked below, which shows that Checked,
            // not Action, decides whether a file is touched.
            var actions = new Dictionary<string, CleanAction>
            {
                { toQuarantine, CleanAction.Quarantine }, { toDelete, CleanAction.Delete }, { toLeave, CleanAction.None }, { unchecked_, CleanAction.Delete }
            };
            // Each entry becomes a FileStatusData reported as MALWARE, with the requested action
            // and the checked flag that Clean reads from the list.
            var list = actions.Select(a => new FileStatusData
            {
                FileDetails = new FileDetails { Name = a.Key }, MalwareInfo = new MalwareInfo { Name = "Eicar", Type = "Test", Message = "" },
                ScanAnswer = ScanResult.MALWARE, Action = a.Value, Checked = a.Key != unchecked_
            }).ToList();
            var listPath = Path.Combine(folder, "clean.list");
            AvServiceEng.SerializeValues(listPath, list);
            // Clean is expected to remove this lock file when it ends; the broken-list run at the
            // end checks that it does so even when the list can't be read.
            File.WriteAllText(AvServiceEng.CleanLockFilePath, "");

            new AvServiceEng().Clean(listPath);

            Assert.False(File.Exists(toQuarantine));
            Assert.False(File.Exists(toDelete));
            Assert.True(File.Exists(toLeave));
            Assert.True(File.Exists(unchecked_));
            Assert.False(File.Exists(AvServiceEng.CleanLockFilePath));
            // Clean writes each item's outcome back into the same list file as CleanResult, so
            // reading it again gives one result per path.
            var results = AvServiceEng.DeserializeValues(listPath).ToDictionary(d => d.FileDetails.Name, d => d.CleanResult);
            Assert.Equal(CleanAction.Quarantine, results[toQuarantine]);
            Assert.Equal(CleanAction.Delete, results[toDelete]);
            Assert.Equal(CleanAction.None, results[toLeave]);
            Assert.Equal(CleanAction.None, results[unchecked_]);
            // Only the two files actually removed (one quarantined, one deleted) are counted; the
            // untouched and unchecked files are not.
            Assert.Equal(2, ScanTests.LastScan().CleanedCount);
            Assert.Contains(QuarantinedItems(), i => i.OriginalPath == toQuarantine);

            // A list that does not deserialize must still leave no lock file behind.
            File.WriteAllText(AvServiceEng.CleanLockFilePath, "");
            new AvServiceEng().Clean(ServiceFixture.WriteFile(folder, "broken.list", "not a list"));
            Assert.False(File.Exists(AvServiceEng.CleanLockFilePath));
        }

        [Fact]
        public void CleanFileQuarantinesByDefaultAndRestoreAndDeleteWorkOnTheQuarantine()
        {
            var folder = ServiceFixture.NewFolder("cleanfile");
            // Both files get identical content, so the two quarantine items can only be told apart
            // by OriginalPath.
            var content = ServiceFixture.EicarText + new string('x', 3000);
            var first = ServiceFixture.WriteFile(folder, "first.com", content);
            var second = ServiceFixture.WriteFile(folder, "second.com", content);
            var records = Directory.GetFiles(Engine.HistoryFolder).Length;

            foreach (var file in new[] { first, second })
            {
                // ScanFile with CleanAction.None leaves the file in place; CleanFile then acts on
                // the result and quarantines it by default.
                var data = new AvServiceEng().ScanFile(file, RunTypes.Manual, CleanAction.None);
                new AvServiceEng().CleanFile(data);
                Assert.Equal(CleanAction.Quarantine, data.CleanResult);
                Assert.False(File.Exists(file));
            }
            // Each file adds two history records, one for the scan and one for the clean, so two
            // files give records + 4.
            Assert.Equal(records + 4, Directory.GetFiles(Engine.HistoryFolder).Length);

            // The restore list is a text file holding the quarantine path of the item to bring
            // back.
            var restoreList = ServiceFixture.WriteFile(folder, "restore.list", QuarantinedItems().Single(i => i.OriginalPath == first).QuarantinePath);
            // Restoring runs with active protection on, and the check inside shows it is still
            // enabled when the restore returns.
            ActiveProtectionTests.WithActiveProtection(() =>
            {
                new AvServiceEng().RestoreFromQuarantine(restoreList);
                Assert.True(AvServiceEng.IsApEnabled);
            });
            Assert.Equal(content, File.ReadAllText(first));
            // RestoreFromQuarantine removes its list file once done.
            Assert.False(File.Exists(restoreList));

            var secondItem = QuarantinedItems().Single(i => i.OriginalPath == second);
            new AvServiceEng().DeleteFromQuarantine(ServiceFixture.WriteFile(folder, "delete.list", secondItem.QuarantinePath));
            Assert.False(File.Exists(secondItem.QuarantinePath));
            // Both items have left the metadata: the first through restore, the second through
            // delete.
            Assert.DoesNotContain(QuarantinedItems(), i => i.OriginalPath == first || i.OriginalPath == second);
        }

        [Fact]
        public void DeletedHistoryRecordDoesNotComeBack()
        {
            var folder = ServiceFixture.NewFolder("history");
            var file = ServiceFixture.WriteFile(folder, "clean.txt", "clean");
            var before = Directory.GetFiles(Engine.HistoryFolder);
            new AvServiceEng().ScanFile(file, RunTypes.Manual, CleanAction.None);
            // The set difference isolates the one record this scan added; its file name is what
            // DeleteFromHistory takes.
            var record = Path.GetFileName(Directory.GetFiles(Engine.HistoryFolder).Except(before).Single());

            new AvServiceEng().DeleteFromHistory(ServiceFixture.WriteFile(folder, "history.list", record));
            Assert.False(File.Exists(Path.Combine(Engine.HistoryFolder, record)));

            new AvServiceEng().ScanFile(file, RunTypes.Manual, CleanAction.None);
            // A second scan of the same file must not write a record with the deleted name again.
            Assert.False(File.Exists(Path.Combine(Engine.HistoryFolder, record)));
        }

        [Fact]
        public void OptionsFromTheGuiApplyToScansAndAreWrittenBack()
        {
            var folder = ServiceFixture.NewFolder("options");
            ServiceFixture.WriteFile(folder, "a.pdf", ServiceFixture.EicarText);
            ServiceFixture.WriteFile(folder, "b.exe", ServiceFixture.EicarText);
            var service = new AvServiceEng();
            // Options are Key=Value lines; Extensions items are NAME|Checked joined by ':'.
            ServiceFixture.WithOptions("ScanPdf=False\nExtensions=.EXE*|True:.TXT|False\n", options =>
            {
                service.ScanFolder(new List<string> { folder }, ScanTypes.CustomScan, RunTypes.Manual);
                // With ScanPdf=False the PDF is not reported even though both files hold the
                // signature.
                Assert.Equal("b.exe", Path.GetFileName(ScanTests.LastScan().IssueFiles.Single().FileDetails.Name));
                Assert.True(service.IsOnExtensionsList("x.exe"));
                Assert.False(service.IsOnExtensionsList("x.txt"));
                // .txt is on the list but unchecked, and .doc is absent from it, so neither counts
                // as on the extensions list.
                Assert.False(service.IsOnExtensionsList("x.doc"));

                // GetOptions writes the full option set back: given values are kept, and ScanHtml,
                // which was not given, appears as True.
                service.GetOptions();
                var written = File.ReadAllLines(options);
                Assert.Contains("ScanPdf=False", written);
                Assert.Contains("ScanHtml=True", written);
                Assert.Contains("Extensions=.EXE*|True:.TXT|False", written);
            });
        }

        [Fact]
        public void AlwaysAllowedFileIsNotReportedUntilTheListIsCleared()
        {
            var folder = ServiceFixture.NewFolder("allowed");
            var allowed = ServiceFixture.WriteFile(folder, "allowed.com", ServiceFixture.EicarText);
            ServiceFixture.WriteFile(folder, "masked.exe", ServiceFixture.EicarText);
            ServiceFixture.WriteFile(folder, "other.com", ServiceFixture.EicarText);
            // Each line of the allowed list is either a full file path or a folder path with a
            // wildcard mask.
            var list = ServiceFixture.WriteFile(folder, "allowed.list", allowed + "\n" + Path.Combine(folder, "*.exe") + "\n");

            new AvServiceEng().UpdateAlwaysAllowed(list);
            // The folder|*.* form scans every file in the folder that matches the mask.
            new AvServiceEng().ScanFolder(new List<string> { folder + "|*.*" }, ScanTypes.CustomScan, RunTypes.Manual);
            // allowed.com is skipped by its path and masked.exe by the *.exe mask, so other.com is
            // the only report.
            Assert.Equal("other.com", Path.GetFileName(ScanTests.LastScan().IssueFiles.Single().FileDetails.Name));

            // After UpdateAlwaysAllowed is called with this argument, all three files are reported
            // again, so the earlier entries no longer apply.
            new AvServiceEng().UpdateAlwaysAllowed("{8532B84C-7DB2-400D-9ED4-726FDC5E6631}");
            new AvServiceEng().ScanFolder(new List<string> { folder + "|*.*" }, ScanTypes.CustomScan, RunTypes.Manual);
            Assert.Equal(3, ScanTests.LastScan().FoundCount);
        }

        /// <summary>
        /// Loads the quarantine metadata from the engine's quarantine folder and fails the calling
        /// test if it can't be read.
        /// </summary>
        internal static List<QuarantineItem> QuarantinedItems()
        {
            var quarantine = new Quarantine();
            Assert.True(quarantine.TryLoadFromMetadata(Engine.QuarantineFolder));
            return quarantine.Items;
        }
    }
}
