/*
 * Drives the running service through its command file: each command is moved whole into AppData, a
 * new log line is awaited as proof it ran, and the engine must then report Started.
 */
using System.IO;
using AvSrvEngine;
using Setup;
using Xunit;

namespace Security.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        [Fact]
        public void CommandFileReloadsEngineAndRestartsHost()
        {
            // Counts are taken before sending, so later checks look only for entries added after
            // this point.
            var hostsOpened = ServiceFixture.LogCount("Host opened");
            var reloads = ServiceFixture.LogCount("Engine reloaded successfully.");

            SendCommand("reload_engine");
            Assert.True(ServiceFixture.WaitFor(() => ServiceFixture.LogCount("Engine reloaded successfully.") > reloads));

            // Waits for the previous command file to be gone, because File.Move throws if the
            // destination still exists; the wait's result is not asserted.
            ServiceFixture.WaitFor(() => !File.Exists(Path.Combine(Installation.AppData, "command.svc")));
            System.Threading.Thread.Sleep(1500);
            SendCommand("restart_host");
            Assert.True(ServiceFixture.WaitFor(() => ServiceFixture.LogCount("Host opened") > hostsOpened));
            Assert.Equal(AvState.Started, new AvServiceEng().GetState());
        }

        /// <summary>Writes the command file whole: written elsewhere, then moved into place.</summary>
        private static void SendCommand(string command)
        {
            var written = ServiceFixture.WriteFile(Path.Combine(Installation.AppData, "Temp"), "command.svc", command);
            File.Move(written, Path.Combine(Installation.AppData, "command.svc"));
        }
    }
}
