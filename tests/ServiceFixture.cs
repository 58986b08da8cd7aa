using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using AvServiceEngine;
using AvSrvEngine;
using Xunit;

namespace Security.Tests
{
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Starts the service once for all tests, through its own start sequence, with ProgramData in a
    /// fresh folder; tests then call AvServiceEng on new instances, as WCF's per-call dispatcher does.
    /// </summary>
    public class ServiceFixture : AvService
    {
        /// <summary>The tests' files: the fixed drive that active protection watches (see README).</summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "SecurityTests");

        /// <summary>The service's data, off the watched drive.</summary>
        public static readonly string ProgramData = Path.Combine(Path.GetTempPath(), "SecurityData");

        public const string EicarText = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        public ServiceFixture()
        {
            Directory.CreateDirectory(Root);
            foreach (var folder in Directory.GetDirectories(Root))
                Directory.Delete(folder, true);
            if (Directory.Exists(ProgramData))
                Directory.Delete(ProgramData, true);
            Environment.SetEnvironmentVariable("ProgramData", ProgramData);
            OnStart(null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                OnStop();
                ReleasePipeListeners();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Mono's named-pipe listener leaves a closed host's WaitForConnection blocked, and a thread blocked
        /// there can crash Mono when xunit unloads the test domain: connect once so that it returns.
        /// </summary>
        private static void ReleasePipeListeners()
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", Engine.LabelNameNoSpace))
                    client.Connect(500);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
            }
        }

        /// <summary>A new folder for one test.</summary>
        public static string NewFolder(string name)
        {
            var folder = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string WriteFile(string folder, string name, string content)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        public static string ReadLog()
        {
            using (var stream = new FileStream(Engine.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        public static int LogCount(string line)
        {
            return ReadLog().Split('\n').Count(l => l.Contains(line));
        }

        /// <summary>Runs the action with the options the GUI would give in a settings file, then the defaults again.</summary>
        public static void WithOptions(string settings, Action<string> action)
        {
            var path = WriteFile(NewFolder("options"), "options.ini", settings);
            var service = new AvServiceEng();
            try
            {
                service.SetOptions(path);
                action(path);
            }
            finally
            {
                var defaults = new AvOptions();
                defaults.Settings.Path = path;
                defaults.Settings.Save();
                service.SetOptions(path);
            }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
