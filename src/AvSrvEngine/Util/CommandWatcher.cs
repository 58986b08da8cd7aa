/*
 * A file-based command channel in Installation.AppData. CreateCommand writes text to a file named
 * "command". A watcher listens for a file named "command.svc" being created, reads its text, hands
 * it to ProcessCommand, and deletes it. Start, or startOnCreate, must run before any events are
 * raised. Deletion runs on a background thread that retries for up to 180 seconds.
 */
using System;
using System.IO;
using System.Threading;
using Setup;

namespace AvSrvEngine.Util
{ 
    // relies on service running with admin privs and
    // being able to write to ProgramData directory so that it is watchable
    internal class CommandWatcher : IDisposable
    { 
        public Action<string> ProcessCommand;


        private static readonly string CommandFileToSend = Path.Combine(Installation.AppData, "command");
        private static readonly string CommandFileToWatch = Path.Combine(Installation.AppData, "command.svc");
        private FileSystemWatcher _watcher;
        public bool disposed = false;

        public CommandWatcher()
        {
            // Removes any leftover command file. With only FileName changes watched, overwriting a
            // file that already exists would raise no Created event.
            DeleteCommand();
            _watcher = new FileSystemWatcher
            {
                Filter = "command.svc",
                Path = Installation.AppData,
                NotifyFilter = NotifyFilters.FileName
            };
            // The handler is attached here, but no events arrive until Start sets
            // EnableRaisingEvents.
            _watcher.Created += OnCommand;
        }

        public CommandWatcher(Action<string> ProcessCommand, bool startOnCreate = false)
            : this()
        {
            this.ProcessCommand = ProcessCommand;
            if (startOnCreate) Start(); 
        }

        private void OnCommand(object sender, FileSystemEventArgs e)
        {
            // The text is read before the handler runs, and the file is deleted afterwards so that
            // the next command creates it again.
            var contents = GetCommand();
            if (ProcessCommand != null) 
                ProcessCommand(contents);
            DeleteCommand();
        }

        public static string GetCommand()
        { 
            while (true)
            {
                // A missing file yields an empty string. Any other IO error, such as the writer
                // still holding the file, is retried every 100 ms without limit.
                try { return File.ReadAllText(CommandFileToWatch); }
                catch (FileNotFoundException) { return string.Empty; }
                catch (IOException) { Thread.Sleep(100); }
            }
        }  

        public static void DeleteCommand()
        {
            // Runs on a background thread so the caller or event thread is not blocked and the
            // process is not kept alive.
            var th = new Thread(ThreadDeleteCommand) { IsBackground = true };
            th.Start();
        }

        private static void ThreadDeleteCommand()
        {
            var start = DateTime.Now;
            // Retries every 200 ms until the file is gone or 180 seconds have passed.
            while (File.Exists(CommandFileToWatch) && TimeoutNotExpired(start, 180))
            {
                try { File.Delete(CommandFileToWatch); }
                catch { Thread.Sleep(200); }
            }
        }

        public static void CreateCommand(string commandText = null)
        { 
            // Writes the "command" file, not the watched "command.svc", so a watcher in this
            // process is not triggered. A null text writes an empty file.
            File.WriteAllText(CommandFileToSend, commandText ?? string.Empty);
        }

        public void Start()
        {
            _watcher.EnableRaisingEvents = true;
        }

        #region IDisposible Stuff
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {                     
                    // Events are stopped and the handler detached before the file is deleted, so
                    // the deletion cannot retrigger processing.
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Created -= OnCommand;
                    DeleteCommand();
                    _watcher.Dispose();
                    _watcher = null;
                }
                disposed = true;
            }
        }
        #endregion

        public static bool TimeoutNotExpired(DateTime start, int seconds)
        {
            // True while fewer than the given number of seconds have passed since start.
            if (DateTime.Now.Subtract(start).TotalSeconds < seconds)
                return true;
            return false;
        }
    }
}
