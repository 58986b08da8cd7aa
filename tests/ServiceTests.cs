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
            var hostsOpened = ServiceFixture.LogCount("Host opened");
            var reloads = ServiceFixture.LogCount("Engine reloaded successfully.");

            File.WriteAllText(Path.Combine(Installation.AppData, "command.svc"), "reload_engine");
            Assert.True(ServiceFixture.WaitFor(() => ServiceFixture.LogCount("Engine reloaded successfully.") > reloads));

            ServiceFixture.WaitFor(() => !File.Exists(Path.Combine(Installation.AppData, "command.svc")));
            System.Threading.Thread.Sleep(1500);
            File.WriteAllText(Path.Combine(Installation.AppData, "command.svc"), "restart_host");
            Assert.True(ServiceFixture.WaitFor(() => ServiceFixture.LogCount("Host opened") > hostsOpened));
            Assert.Equal(AvState.Started, new AvServiceEng().GetState());
        }
    }
}
