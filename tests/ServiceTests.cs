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
            var hostsOpened = Count(ServiceFixture.ReadLog(), "Host opened");
            var reloads = Count(ServiceFixture.ReadLog(), "Engine reloaded successfully.");

            File.WriteAllText(Path.Combine(Installation.AppData, "command.svc"), "reload_engine");
            Assert.True(ServiceFixture.WaitFor(() => Count(ServiceFixture.ReadLog(), "Engine reloaded successfully.") > reloads));

            ServiceFixture.WaitFor(() => !File.Exists(Path.Combine(Installation.AppData, "command.svc")));
            System.Threading.Thread.Sleep(1500);
            File.WriteAllText(Path.Combine(Installation.AppData, "command.svc"), "restart_host");
            Assert.True(ServiceFixture.WaitFor(() => Count(ServiceFixture.ReadLog(), "Host opened") > hostsOpened));
            Assert.Equal(AvState.Started, new AvServiceEng().GetState());
        }

        private static int Count(string text, string what)
        {
            var count = 0;
            for (var i = text.IndexOf(what); i >= 0; i = text.IndexOf(what, i + 1))
                count++;
            return count;
        }
    }
}
