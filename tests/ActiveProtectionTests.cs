/*
 * Tests active protection end to end. Each test enables it through a fresh AvServiceEng and copies
 * files into a watched folder. It then waits through ServiceFixture.WaitFor until a report for the
 * file appears among the report files under Installation.AppData/Temp/<label>.
 * WithActiveProtection always disables protection again and pauses, so that the next test's
 * watcher starts cleanly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AvRunner;
using AvSrvEngine;
using Setup;
using Xunit;

namespace Security.Tests
{
    /// <summary>Needs a fixed drive Mono can watch: run through tests/fixed-drive.sh (see README).</summary>
    [Collection("Service")]
    public class ActiveProtectionTests
    {
        private static readonly string Reports = Path.Combine(Installation.AppData, "Temp", LabelSetup.LabelNameNoSpace);

        [Fact]
        public void ActiveProtectionReportsInfectedFilesOnly()
        {
            var folder = ServiceFixture.NewFolder("ap");
            WithActiveProtection(() =>
            {
                var infected = Copy(folder, "infected.com", ServiceFixture.EicarText);
                Copy(folder, "clean.com", "clean content");
                var report = WaitForReport(infected);
                Assert.Equal(ScanResult.MALWARE, report.ScanAnswer);
                Assert.Equal("Eicar-Test-Signature.UNOFFICIAL", report.MalwareInfo.Name);
                // The pause gives the clean file time to be scanned, so the next assert shows that
                // it produced no report and was not merely still unscanned.
                Thread.Sleep(1500);
                Assert.Equal(new[] { infected }, ReportedFiles(folder));

                // late.com is created empty and filled later, which checks that a file written
                // after it first appeared is still scanned.
                var late = Path.Combine(folder, "late.com");
                File.WriteAllText(late, "");
                Thread.Sleep(300);
                File.WriteAllText(late, ServiceFixture.EicarText);
                Assert.NotNull(WaitForReport(late));
            });
        }

        [Fact]
        public void StoppedOrExpiredActiveProtectionReportsNothing()
        {
            var folder = ServiceFixture.NewFolder("apstop");
            // Each of these blocks enables protection and then stops it inside the block, either
            // directly or by expiry, so the copy made afterwards must go unreported.
            WithActiveProtection(() => new AvServiceEng().SetApEnabled(false));
            Copy(folder, "after-stop.com", ServiceFixture.EicarText);

            WithActiveProtection(() => new AvServiceEng().NotifyExpired());
            Copy(folder, "after-expiry.com", ServiceFixture.EicarText);

            // With ScanAllFiles off and only .EXE on the extension list, a .com file must not be
            // scanned even while protection is on.
            ServiceFixture.WithOptions("ScanAllFiles=False\nExtensions=.EXE|True\n", options =>
                WithActiveProtection(() =>
                {
                    Copy(folder, "not-on-list.com", ServiceFixture.EicarText);
                    Thread.Sleep(2000);
                }));

            // One last wait covers the copies made after protection stopped, before asserting that
            // the folder has no reports at all.
            Thread.Sleep(1000);
            Assert.Empty(ReportedFiles(folder));
        }

        [Fact]
        public void FilesInADownloadFolderAreScannedThroughTheDownloadQueue()
        {
            var downloads = ServiceFixture.NewFolder("downloads");
            WithActiveProtection(() =>
            {
                new AvServiceEng().SetDownloadFolderPath(new List<string> { downloads });
                try
                {
                    var file = Copy(downloads, "setup.exe", ServiceFixture.EicarText);
                    Assert.NotNull(WaitForReport(file));
                }
                finally
                {
                    // The download folder list is cleared in the finally block so it doesn't carry
                    // over into other tests of the Service collection.
                    new AvServiceEng().SetDownloadFolderPath(new List<string>());
                }
            });
        }

        internal static void WithActiveProtection(System.Action action)
        {
            new AvServiceEng().SetApEnabled(true);
            try
            {
                action();
            }
            finally
            {
                new AvServiceEng().SetApEnabled(false);
                Thread.Sleep(1000); // Mono's watcher drops the next watcher's events on a path it still tears down
            }
        }

        /// <summary>Copies a file written outside the watched drive into it.</summary>
        private static string Copy(string folder, string name, string content)
        {
            var source = ServiceFixture.WriteFile(Path.GetTempPath(), name, content);
            var target = Path.Combine(folder, name);
            File.Copy(source, target);
            File.Delete(source);
            return target;
        }

        private static FileStatusData WaitForReport(string file)
        {
            FileStatusData report = null;
            // The assignment inside the lambda keeps the matching report, so it can be returned
            // once WaitFor stops.
            ServiceFixture.WaitFor(() => (report = Read().FirstOrDefault(r => r.FileDetails.Name == file)) != null);
            return report;
        }

        private static string[] ReportedFiles(string folder)
        {
            return Read().Select(r => r.FileDetails.Name).Where(n => n.StartsWith(folder)).ToArray();
        }

        private static IEnumerable<FileStatusData> Read()
        {
            // No report folder yet means no reports, not an error.
            if (!Directory.Exists(Reports))
                return new FileStatusData[0];
            // Files for which DeserializeValues returns null are dropped. Single() throws if a
            // file holds anything other than exactly one report.
            return Directory.GetFiles(Reports).Select(f => AvServiceEng.DeserializeValues(f)?.Single()).Where(r => r != null).ToList();
        }
    }
}
