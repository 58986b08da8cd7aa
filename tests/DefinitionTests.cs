/*
 * Drives the definition database through its life cycle: updates pulled from a local update
 * source, cancelled updates, patch files applied on load, damaged or escaping definition archives,
 * and recovery after a failed load. The helpers at the bottom build the test data. WithSource
 * snapshots the update source folder and puts it back afterwards. WriteDefinition writes the
 * header-plus-XOR container, Zip wraps one text line in a zip archive, and Signature builds a hash
 * signature line that makes a freshly written sample detectable. The tests check engine state,
 * scan answers, log lines and the files left in Installation.DatabasePath.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AvRunner;
using AvSrvEngine;
using AvUpdate;
using ICSharpCode.SharpZipLib.Zip;
using Setup;
using Xunit;

namespace Security.Tests
{
    [Collection("Service")]
    public class DefinitionTests
    {
        [Fact]
        public void UpdateDownloadsNewerDefinitionsAndReloadsTheEngine()
        {
            // The GUID makes the content unique, so no existing definition can match it before the
            // update.
            var sample = ServiceFixture.WriteFile(ServiceFixture.NewFolder("update"), "sample.bin", "only the new signature matches " + Guid.NewGuid());
            Assert.Equal(ScanResult.OK, new AvServiceEng().ScanFile(sample, RunTypes.Manual, CleanAction.None).ScanAnswer);

            WithSource(source =>
            {
                // The new definition is a zip holding one signature line for the sample, written
                // with version 5870, the same version the index line gives for 20.adb.
                WriteDefinition(Path.Combine(source, "20.adb"), "daily.zip", 5870, Zip("daily.hdb", Signature(sample, "Win.Trojan.Update-1")));
                File.AppendAllText(Path.Combine(source, "index.txt"), "20.adb 5870\n");
                // UpdateDatabase returns before the reload finishes, so the reload message is
                // counted first and the wait below looks for one more.
                var reloads = ServiceFixture.LogCount("Engine reloaded successfully.");
                new AvServiceEng().UpdateDatabase();
                Assert.True(ServiceFixture.WaitFor(() =>
                    ServiceFixture.LogCount("Engine reloaded successfully.") > reloads));
                // Once the engine has reloaded, no update may still be reported as in progress.
                Assert.False(new AvServiceEng().IsUpdateProgressActive());
                var found = new AvServiceEng().ScanFile(sample, RunTypes.Manual, CleanAction.None);
                Assert.Equal(ScanResult.MALWARE, found.ScanAnswer);
                // The type comes from the signature name: Win.Trojan.Update-1 maps to Trojan.
                Assert.Equal("Trojan", found.MalwareInfo.Type);

                // The updater raises UpdateFinished before UpdateDatabase returns, so the result
                // can be checked straight after the call; nothing newer is left to fetch.
                UpdateFinishedEventArgs second = null;
                var updater = new Updater();
                updater.UpdateFinished += (s, e) => second = e;
                updater.UpdateDatabase();
                Assert.True(second.IsAlreadyUpToDate);
            });

            WithSource(source =>
            {
                // With the source gone the update fails and the service reports UpdateError; it is
                // set back to Started for the tests that follow.
                Directory.Delete(source, true);
                new AvServiceEng().UpdateDatabase();
                Assert.True(ServiceFixture.WaitFor(() => new AvServiceEng().GetState() == AvState.UpdateError));
                new AvServiceEng().SetStateToService(AvState.Started);
            });
        }

        [Fact]
        public void UpdateDatabaseNonAsyncFinishesTheUpdateAndReloadsTheEngine()
        {
            var sample = ServiceFixture.WriteFile(ServiceFixture.NewFolder("nonasync"), "sample.bin", "updated without a thread " + Guid.NewGuid());
            WithSource(source =>
            {
                WriteDefinition(Path.Combine(source, "21.adb"), "nonasync.zip", 5871, Zip("nonasync.hdb", Signature(sample, "Win.Trojan.NonAsync-1")));
                File.AppendAllText(Path.Combine(source, "index.txt"), "21.adb 5871\n");
                var service = new AvServiceEng();
                // Counting this log line shows how many updates actually started; the text is
                // matched exactly as the service writes it.
                var updates = ServiceFixture.LogCount("Update of defitnitions started...");
                // UpdateDatabaseNonAsync finishes the update and reload before it returns, so the
                // state is Started and the new signature is found at once.
                service.UpdateDatabaseNonAsync();

                Assert.Equal(AvState.Started, service.GetState());
                Assert.Equal(ScanResult.MALWARE, service.ScanFile(sample, RunTypes.Manual, CleanAction.None).ScanAnswer);
                service.SetStateToService(AvState.ScanStarted);
                // While a scan is running, the call does not start the update and the state stays
                // ScanStarted.
                service.UpdateDatabaseNonAsync();
                Assert.Equal(AvState.ScanStarted, service.GetState()); // queued until the scan ends
                // Only the first call logged a start, so the count is updates + 1.
                Assert.Equal(updates + 1, ServiceFixture.LogCount("Update of defitnitions started..."));
                service.SetStateToService(AvState.Started);
                // When the state goes back to Started, the held update runs and the start count
                // reaches updates + 2.
                Assert.True(ServiceFixture.WaitFor(() => ServiceFixture.LogCount("Update of defitnitions started...") == updates + 2
                    && service.GetState() == AvState.Started));
            });
        }

        [Fact]
        public void CancelledUpdateStopsBetweenFilesAndLeavesNoPartialFile()
        {
            WithSource(source =>
            {
                // The index lists two files so the updater has a second one to fetch; 5.adb is
                // copied from 4.adb so it exists in the source.
                File.WriteAllText(Path.Combine(source, "index.txt"), "4.adb 9000\n5.adb 9000\n");
                File.Copy(Path.Combine(source, "4.adb"), Path.Combine(source, "5.adb"));
                var version = new DefinitionFile(Installation.DatabasePath, "4.adb").LocalVersion;
                var active = false;
                UpdateFinishedEventArgs finished = null;
                var updater = new Updater();
                // The first progress event records whether the service sees an update in progress
                // and then cancels, so the update stops after the first file.
                updater.UpdateProgress += (s, e) => { active = new AvServiceEng().IsUpdateProgressActive(); updater.CancelUpdate(); };
                updater.UpdateFinished += (s, e) => finished = e;
                updater.UpdateDatabase();

                Assert.True(active);
                Assert.True(updater.IsCancelled);
                Assert.False(finished.IsUpdated || finished.IsError || finished.IsAlreadyUpToDate);
                // The fetched file sits under its underscore-prefixed name _4.adb; the second file
                // was never started, so no _5.adb exists.
                Assert.Equal(UpdateResult.DOWNLOADED, finished.Result["_4.adb"]);
                Assert.False(File.Exists(Path.Combine(Installation.DatabasePath, "_5.adb")));

                // Passing the cancelled result to the service discards _4.adb and leaves the
                // installed 4.adb at its old version.
                new AvServiceEng().OnUpdateDatabaseFinished(updater, finished);
                Assert.False(File.Exists(Path.Combine(Installation.DatabasePath, "_4.adb")));
                Assert.Equal(version, new DefinitionFile(Installation.DatabasePath, "4.adb").LocalVersion);
            });
        }

        [Fact]
        public void PatchAddsASignatureOnTheNextLoad()
        {
            var sample = ServiceFixture.WriteFile(ServiceFixture.NewFolder("patch"), "patched.bin", "patched sample " + Guid.NewGuid());
            // The patch file is named after the base definition plus the next version, as in
            // 4_<version>.patch.
            var version = new DefinitionFile(Installation.DatabasePath, "4.adb").LocalVersion + 1;
            // The entry is named main.hdb@1 and its line starts with '+', a form that makes the
            // sample detected after the reload.
            WriteDefinition(Path.Combine(Installation.DatabasePath, "4_" + version + ".patch"), "4_" + version + ".zip", version,
                Zip("main.hdb@1", "+" + Signature(sample, "Win.Worm.Patched-1")));

            var service = new AvServiceEng();
            // Reloading applies the patch: the sample is found, the reported version becomes the
            // patch version, the .patch file is removed and 4.adb takes that version.
            service.ReloadEngine();

            Assert.Equal(ScanResult.MALWARE, service.ScanFile(sample, RunTypes.Manual, CleanAction.None).ScanAnswer);
            Assert.Equal(version.ToString(), service.GetDefinitionsVersion());
            Assert.Empty(Directory.GetFiles(Installation.DatabasePath, "*.patch"));
            Assert.Equal(version, new DefinitionFile(Installation.DatabasePath, "4.adb").LocalVersion);
        }

        [Fact]
        public void BrokenPartialAndEscapingDefinitionsAreSkipped()
        {
            var db = Installation.DatabasePath;
            // Four bad inputs: a file that is not a definition, an underscore-prefixed partial
            // file, a zip whose entry path climbs out of the database folder, and a file that
            // starts with a zip signature but holds no valid archive.
            File.WriteAllText(Path.Combine(db, "7.adb"), "broken");
            WriteDefinition(Path.Combine(db, "_8.adb"), "main2.hdb", 5900, Encoding.ASCII.GetBytes("partial"));
            WriteDefinition(Path.Combine(db, "22.adb"), "escape.zip", 5900, Zip("../escaped.hdb", "x"));
            WriteDefinition(Path.Combine(db, "23.adb"), "broken.zip", 5900, Encoding.ASCII.GetBytes("PK\u0003\u0004 not a zip"));

            var service = new AvServiceEng();
            service.ReloadEngine();

            // The reload still reaches Started, and the partial file and the unreadable archive
            // are deleted.
            Assert.Equal(AvState.Started, service.GetState());
            Assert.False(File.Exists(Path.Combine(db, "_8.adb")));
            Assert.False(File.Exists(Path.Combine(db, "23.adb")));
            // The escaping entry is skipped and logged, so nothing is written next to the database
            // folder.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(db), "escaped.hdb")));
            Assert.Contains("Skipping archive entry outside of database folder: ../escaped.hdb", ServiceFixture.ReadLog());
            Assert.Contains("Failed to read: 7.adb", ServiceFixture.ReadLog());
            // 7.adb and 22.adb are left in place by the reload, so the test removes them itself.
            File.Delete(Path.Combine(db, "7.adb"));
            File.Delete(Path.Combine(db, "22.adb"));
        }

        [Fact]
        public void BackupIsRestoredAfterAFailedLoad()
        {
            var db = Installation.DatabasePath;
            var eicar = ServiceFixture.WriteFile(ServiceFixture.NewFolder("backup"), "eicar.com", ServiceFixture.EicarText);
            // At least one subfolder must exist in the database folder before the definitions are
            // removed.
            Assert.NotEmpty(Directory.GetDirectories(db));
            // Every .adb file's contents are kept in memory so the finally block can write them
            // back.
            var saved = Directory.GetFiles(db, "*.adb").ToDictionary(f => f, File.ReadAllBytes);
            foreach (var file in saved.Keys)
                File.Delete(file);

            var service = new AvServiceEng();
            try
            {
                // With no .adb files left the reload fails, and the log shows it.
                service.ReloadEngine();
                Assert.Contains("Engine failed to reload", ServiceFixture.ReadLog());

                var reloads = ServiceFixture.LogCount("Engine reloaded successfully.");
                // FallOff, given an out-of-memory engine error, returns true and a reload follows
                // in the background; the wait allows up to 15000 ms, after which detection works
                // again.
                Assert.True(service.FallOff(new EngineException(EngineError.OUT_OF_MEMORY, "test"), eicar));
                Assert.True(ServiceFixture.WaitFor(() =>
                    ServiceFixture.LogCount("Engine reloaded successfully.") > reloads, 15000));
                Assert.Equal(ScanResult.MALWARE, service.ScanFile(eicar, RunTypes.Manual, CleanAction.None).ScanAnswer);
            }
            finally
            {
                foreach (var file in saved)
                    File.WriteAllBytes(file.Key, file.Value);
                // Reloading after the files are written back returns the engine to the state the
                // other tests expect.
                service.ReloadEngine();
            }
        }

        /// <summary>
        /// Runs the action with the update source (the "updates" folder that the test's .config names)
        /// as the test leaves it, then puts the source back as it was.
        /// </summary>
        internal static void WithSource(Action<string> action)
        {
            // The source is copied to a sibling .saved folder first, because the action may change
            // or delete the source.
            var source = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile), "updates");
            var saved = source + ".saved";
            CopyFolder(source, saved);
            try
            {
                action(source);
            }
            finally
            {
                // The action may have deleted the source, so it is removed only if present, then
                // the saved copy is moved back in its place.
                if (Directory.Exists(source))
                    Directory.Delete(source, true);
                Directory.Move(saved, source);
            }
        }

        /// <summary>
        /// Copies only the top-level files, overwriting any that exist; subfolders are not copied.
        /// </summary>
        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }

        /// <summary>A definition file in the format DefinitionFile reads.</summary>
        internal static void WriteDefinition(string path, string originalName, int version, byte[] content)
        {
            // The header holds the length-prefixed UTF-8 original name, then the version as 4
            // bytes, as BinaryWriter writes them.
            var header = new MemoryStream();
            var writer = new BinaryWriter(header, Encoding.UTF8);
            writer.Write(originalName);
            writer.Write(version);
            // File layout: a 4-byte header length, the header, then the content with each byte
            // XORed with 0x5A; for example 'A' (0x41) is stored as 0x1B.
            var bytes = BitConverter.GetBytes((int)header.Length).Concat(header.ToArray()).Concat(content.Select(b => (byte)(b ^ 0x5A)));
            File.WriteAllBytes(path, bytes.ToArray());
        }

        /// <summary>
        /// Builds a one-entry zip in memory; the text gets a trailing newline.
        /// </summary>
        internal static byte[] Zip(string entryName, string text)
        {
            var output = new MemoryStream();
            using (var zip = new ZipOutputStream(output))
            {
                zip.PutNextEntry(new ZipEntry(entryName));
                var bytes = Encoding.ASCII.GetBytes(text + "\n");
                zip.Write(bytes, 0, bytes.Length);
            }
            // The archive is read only after the ZipOutputStream is disposed, which finishes it;
            // MemoryStream.ToArray still works once the stream is closed.
            return output.ToArray();
        }

        /// <summary>
        /// Builds a line of the form md5hex:size:name from the file's current bytes, with lowercase
        /// hex and no dashes; a 10-byte file gives 32 hex digits, then ':10:', then the name.
        /// </summary>
        internal static string Signature(string file, string name)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(File.ReadAllBytes(file));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() + ":" + new FileInfo(file).Length + ":" + name;
            }
        }
    }
}
