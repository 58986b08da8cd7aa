/*
 * Runs an antivirus engine as a named-pipe WCF service. It loads definitions, runs on-demand file
 * and folder scans, cleans detections, and manages quarantine, scan history and an allow list. It
 * also runs active protection, where file system watchers feed a set of timer-driven queues. Every
 * request gets a fresh instance, so all shared state (queues, flags, settings, history and the
 * client callback) lives in static fields. A folder scan enumerates paths into a concurrent queue
 * read by worker threads; their detections go to a second queue that one dispatcher thread
 * forwards to the client. The expected order is InitializeEngine, then Connect to wire the timers,
 * then Subscribe and SetApEnabled; updates and engine reloads are serialized by a lock file and
 * deferred while a scan runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using System.Threading;
using AvRunner;
using AvSrvEngine.Util;
using AvUpdate;
using Setup;
using Timer = System.Timers.Timer;

// ReSharper disable InconsistentNaming
namespace AvSrvEngine
// ReSharper restore InconsistentNaming
{
    /// <summary>
    /// PerCall builds a new AvServiceEng for every request and Multiple lets requests run at the
    /// same time, so the static queues and flags below can be reached at once by several calls,
    /// timer threads, watcher threads and scan workers.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = true, InstanceContextMode = InstanceContextMode.PerCall)]
    public class AvServiceEng : IAvServiceEng
    {
        #region Definitions
        /// <summary>
        /// Lock opens this file with DeleteOnClose; it exists only while LockHandle is held, and it
        /// marks that an update or engine reload owns the definitions.
        /// </summary>
        public static readonly string LockFilePath = Installation.AppData + @"\s_lock";
        /// <summary>
        /// Clean deletes this file when it gives up on unreadable input and after it has written
        /// its results back; nothing in this class creates it.
        /// </summary>
        public static readonly string CleanLockFilePath = Installation.AppData + @"\c_lock";
        /// <summary>
        /// ConnectHost or Connect opens this file with DeleteOnClose, so it exists only while
        /// StatusFile stays open; Close releases it.
        /// </summary>
        public static readonly string StatusFilePath = Installation.AppData + @"\avstate.bin";
        public static readonly string ApStatusFilePath = Installation.AppData + @"\apstate.bin";
        /// <summary>
        /// HistoryFile.Save writes the record of the last folder scan or clean pass here, apart
        /// from the History collection.
        /// </summary>
        public static readonly string LastScanHistoryFilePath = Installation.AppData + @"\scanstats.bin";
        public static readonly string DownloadFolderListPath = Installation.AppData + @"\dwndirs.list";

        /// <summary>
        /// The numeric flag combination is swapped into Engine.ScanOptions only while a FullScan
        /// runs; ScanFolder puts the previous options back afterwards.
        /// </summary>
        private const AvRunner.ScanOptions FullScanOptions = (AvRunner.ScanOptions)16951;

        /// <summary>
        /// Holds the callback channel to the subscribed client; every notification below checks
        /// IsOpen first and logs rather than rethrows callback failures.
        /// </summary>
        private static readonly CommunicationManager CommMgr = new CommunicationManager();
        /// <summary>
        /// Holds ReloadEngine and UpdateDatabase requests deferred during a scan or after an
        /// out-of-memory engine error; every enqueue checks Contains first, so each kind is queued
        /// at most once, and OnPendingOperationsTimer takes one per tick.
        /// </summary>
        private static readonly Queue<PendingOperations> PendingOperationsQueue = new Queue<PendingOperations>();

        /// <summary>
        /// Paths waiting for an active-protection scan; OnActiveProtectionEvent and
        /// CheckWaitingFiles add to it, and OnApTimerEvent takes one path per tick.
        /// </summary>
        private static readonly Queue<string> ApQueue = new Queue<string>();
        /// <summary>
        /// Zero-length files whose size is polled by CheckWaitingFiles until they settle or get
        /// content.
        /// </summary>
        private static readonly List<WaitingFileData> WaitingFiles = new List<WaitingFileData>();
        /// <summary>
        /// Paths whose active-protection scan threw; OnApRepeatedEvent gives each one more scan
        /// pass.
        /// </summary>
        private static readonly Queue<string> ApRepeatQueue = new Queue<string>();
        /// <summary>
        /// Files that appeared directly in a configured download folder; OnDownloadTimedEvent scans
        /// them after a short delay for content.
        /// </summary>
        private static readonly Queue<string> ApDownloadQueue = new Queue<string>();
        /// <summary>
        /// Detections from folder-scan workers, drained in order by DispatchScanResults.
        /// </summary>
        private static readonly ConcurrentQueue<FileStatusData> ScanDataQueue = new ConcurrentQueue<FileStatusData>();
        /// <summary>
        /// Paths produced by the folder enumeration and consumed by the ScanFilesFromQueue workers.
        /// </summary>
        private static readonly ConcurrentQueue<string> FilesToScanQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// System.Timers timers raise Elapsed on thread-pool threads. Connect sets their intervals
        /// and handlers; Close disposes them and sets the fields to null, which is why callers
        /// check for null.
        /// </summary>
        private static Timer apTimer = new Timer();
        private static Timer apRepeatTimer = new Timer();
        private static Timer apWaitingTimer = new Timer();
        private static Timer apDownloadTimer = new Timer();
        private static Timer pendingOperationsTimer = new Timer();

        public static Log Log = new Log(Engine.LogPath, Environment.UserInteractive);        
        #endregion

        #region Variables
        public ServiceHost Host;

        /// <summary>
        /// True for OS version 5.x with a minor number below 3; for example 5.1 gives true and 6.1
        /// gives false. It only controls skipping of restore-point paths in
        /// OnActiveProtectionEvent.
        /// </summary>
        private static readonly bool IsXP = Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor < 3;

        /// <summary>
        /// One recursive watcher per fixed drive while active protection is on; SetApEnabled sets
        /// this to null when protection is turned off.
        /// </summary>
        private static List<FileSystemWatcher> FileWatchers;

        /// <summary>
        /// Overwritten by each Subscribe call, so it holds the guid of the latest subscriber only.
        /// </summary>
        private static Guid InstanceId;
        /// <summary>
        /// Created once by NewAvOptions; most members dereference it, so InitializeEngine must run
        /// before them.
        /// </summary>
        private static AvOptions Settings;
        /// <summary>
        /// The record of the current folder scan, replaced by each ScanFolder call;
        /// OnScannerPreScan, ReportFileStatusData, Clean and AbortScan all work on whichever record
        /// is current.
        /// </summary>
        private static HistoryFile HistoryFile;
        private static History History;
        private static Quarantine Quarantine;
        /// <summary>
        /// Allow list loaded in Connect; a path matching any item is never reported, and
        /// UpdateAlwaysAllowed replaces or clears it.
        /// </summary>
        private static AlwaysAllowed WhiteList;

        /// <summary>
        /// Paths restored from quarantine. Remove both tests and consumes an entry, so only the
        /// first watcher event for each restored path is dropped.
        /// </summary>
        private static readonly HashSet<String> IgnoreOnce = new HashSet<string>();
        /// <summary>
        /// Volatile because timer, watcher and request threads read it. Initializing and
        /// ReloadingEngine make the active-protection timers skip ticks, and ScanStarted makes
        /// update and reload requests wait in PendingOperationsQueue.
        /// </summary>
        private static volatile AvState State;

        /// <summary>
        /// True while a watcher event is adding a path to the queues; every active-protection timer
        /// skips its tick while this is set.
        /// </summary>
        private static volatile bool IsApBusy;

        /// <summary>
        /// Tracks whether watchers are live, so SetApEnabled only builds or disposes them when the
        /// requested state differs.
        /// </summary>
        public static volatile bool IsApEnabled;
        /// <summary>
        /// Set by apTimer, apWaitingTimer and apDownloadTimer while they work, so only one of the
        /// three processes at a time; OnApRepeatedEvent checks it but does not set it.
        /// </summary>
        private static volatile bool IsTimerBusy;
        /// <summary>
        /// True while ScanFolder is still enumerating; workers keep polling an empty queue until
        /// this turns false.
        /// </summary>
        private static volatile bool IsScanInProgress;
        /// <summary>
        /// Set only after all workers have ended, so the dispatcher keeps draining ScanDataQueue
        /// until both this is true and the queue is empty.
        /// </summary>
        private static volatile bool IsThreadQueueFinished;

        /// <summary>
        /// Files passed to OnScannerPreScan during the current folder scan; ScanFolder resets it to
        /// zero.
        /// </summary>
        private static volatile uint Counter;

        /// <summary>
        /// The open handle that makes Lock hold the lock file; it is null when no lock is held.
        /// </summary>
        private static FileStream LockHandle;
        private static FileStream StatusFile;

        /// <summary>
        /// Passes text commands to ProcessCommand; ReloadEngine also uses it to leave an update_gui
        /// command when no client is connected.
        /// </summary>
        private static CommandWatcher CommandWatcher;

        /// <summary>
        /// Exact directory paths; a file whose immediate parent matches one of them goes to the
        /// download queue instead of being scanned at once.
        /// </summary>
        private static string[] DownloadFolders;

        // For cancellation
        private static volatile Updater _updater;
        #endregion

        #region IAvServiceEng interface

        /// <summary>
        /// Brings the engine to Started. It initializes the native engine, applies options, starts
        /// the pending-operations timer, may update definitions under the lock file, then loads
        /// definitions or records that they are still needed. If the engine fails to initialize it
        /// stops at Error and loads nothing. An exception from the definitions load is rethrown
        /// after cleanup, leaving State at the value set on entry; ReloadEngine catches that and
        /// calls again with skipDbLoad true.
        /// </summary>
        public void InitializeEngine(bool skipCheckForUpdates, bool skipDbLoad)
        {
            Log.Write("Initializing engine...");
            // Initializing makes the active-protection timers skip their ticks until State reaches
            // Started at the end.
            State = AvState.Initializing;
            OnAvStateChanged();

            Engine.Initialize();

            if (!Engine.IsInitialized)
            {
                Log.Write(Engine.Instance.LastError);
                State = AvState.Error;
                OnAvStateChanged();
                return;
            }

            // Settings must exist before the update check and the version assignment below read
            // it.
            NewAvOptions();

            // The timer is null only after Close; starting it here lets deferred reloads and
            // updates run once the engine is up.
            if (pendingOperationsTimer != null)
                pendingOperationsTimer.Start();

            // This update runs synchronously on the calling thread. It is skipped when the lock
            // file is already held. Unlock sits after the catch, so the lock is released whether
            // or not the update threw.
            if (Settings !=null && Settings.CheckForUpdatesOnServiceStart && !skipCheckForUpdates)
            {
                if (Lock())
                {
                    try
                    {
                        Log.Write("Updating database (CheckForUpdatesOnServiceStart = true)...");
                        var updater = new Updater();
                        updater.UpdateDatabase();
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Error updating database on start: " + ex);
                    }
                    Unlock();
                }
            }

            // When skipDbLoad is true, the branch below writes the engineload.err marker instead;
            // a successful load deletes that marker.
            if (!skipDbLoad)
            {
                Log.Write("Loading database from: " + Installation.DatabasePath);
                if (!Directory.Exists(Installation.DatabasePath))
                {
                    Directory.CreateDirectory(Installation.DatabasePath);
                }

                // Runs before the try, so a failure while preparing definitions is not followed by
                // CleanupDefinitionFiles.
                Engine.PrepareDefinitionsForLoad(Installation.DatabasePath);

                try
                {
                    Log.Write("Loading definitions...");

                    // If list.bwl exists, SpecialFiles loads it; the black-list and white-list
                    // checks used by active protection and the folder-scan workers come from that
                    // file.
                    var listbwl = Path.Combine(Installation.DatabasePath, "list.bwl");
                    if (File.Exists(listbwl))
                        SpecialFiles.Load(listbwl);

                    if (Engine.Instance != null)
                        Engine.Instance.LoadDatabase(Installation.DatabasePath, Engine.LoadOptions);
                }
                catch (Exception ex)
                {
                    Log.Write("Error during load of definitions: " + ex);
                    throw;
                }
                finally
                {
                    // Runs after both a successful and a failed load, before a rethrown exception
                    // leaves the method.
                    Engine.CleanupDefinitionFiles(Installation.DatabasePath);
                }

                // These two calls run only after a successful load, because a failed load rethrows
                // before reaching them.
                Engine.DeletePreviousBackups(Installation.DatabasePath);
                Engine.ConditionalDefsBackup(Installation.DatabasePath);

                // Convert.ToUInt32 parses the version string read from the database folder; a
                // non-numeric or out-of-range value throws out of InitializeEngine.
                if (Settings != null) 
                    Settings.DatabaseVersion = Convert.ToUInt32(GetDefinitionsVersion());

                Log.Write("Definitions loaded successfully");

                FileOperation.SilentDelete(Installation.AppData + "\\engineload.err");
            }
            else
            {
                Log.Write("Initializing engine without database");

                // Create file that will notify us 
                // that we need to load database as soon as there is internet connection
                File.WriteAllText(Installation.AppData + "\\engineload.err",
                    "This file notifies application that definitions must be downloaded and engine reloaded as soon as possible");
            }

            // Reached on both the loaded and the database-less path, so Started alone does not
            // mean definitions are loaded.
            State = AvState.Started;
            OnAvStateChanged();
        }

        /// <summary>
        /// Creates the options object only once; later calls hand the same instance to the engine
        /// again.
        /// </summary>
        public void NewAvOptions()
        {
            if (Settings == null)
                Settings = new AvOptions();

            Engine.SetOptions(Settings);
        }

        /// <summary>
        /// Rebuilds the watcher list: old watchers are disposed, then one recursive watcher is
        /// created per fixed drive. No handlers are attached and events are not enabled here;
        /// SetApEnabled does both right after calling this. A drive that fails is logged and
        /// skipped, so the list may be shorter than the drive list or empty.
        /// </summary>
        public void InitializeWatchers()
        {
            if (FileWatchers != null)
            {
                foreach (var fsw in FileWatchers)
                {
                    fsw.Dispose();
                }
            }

            FileWatchers = new List<FileSystemWatcher>();

            Log.Write("Initializing watchers...");

            {
                // added because of managing multiple watchers
                var allDrives = Environment.GetLogicalDrives();

                foreach (string drive in allDrives)
                {
                    try
                    {
                        var di = new DriveInfo(drive);
                        // Only fixed drives are watched; removable, network and optical drives
                        // produce no watcher.
                        if (di.DriveType != DriveType.Fixed)
                            continue;

                        // The buffer is 64 KB (65536 bytes) for bursts of events. Of the events
                        // these filters allow, only Created and Renamed get a handler in
                        // SetEventHandlersEnabled.
                        var curFsw = new FileSystemWatcher
                                         {
                                             NotifyFilter = NotifyFilters.FileName
                                                            |NotifyFilters.Size
                                                            |NotifyFilters.LastWrite
                                                            |NotifyFilters.LastAccess
                                                            |NotifyFilters.CreationTime,
                                             IncludeSubdirectories = true,
                                             InternalBufferSize = 65536,
                                             Filter = "*.*",
                                             Path = drive
                                         };

                        FileWatchers.Add(curFsw);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Failed to create watcher on drive " + drive, ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// ConnectHost sets this to false; nothing else in this class reads it.
        /// </summary>
        public bool AutomaticInputSessionShutdown { get; set; }

        public bool ConnectHost()
        {
            try
            {
                Log.Write("Creating host");
                Host = new ServiceHost(typeof(AvServiceEng));
                var reliableSessionBindingElement = new ReliableSessionBindingElement();
                var rs = new ReliableSession(reliableSessionBindingElement)
                {
                    InactivityTimeout = TimeSpan.MaxValue
                };

                AutomaticInputSessionShutdown = false;

                // Messages of any size up to Int32.MaxValue are accepted, which lets large lists
                // such as scan results pass in one message.
                Host.AddServiceEndpoint(
                    typeof(IAvServiceEng),
                    new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
                    {
                        MaxReceivedMessageSize = Int32.MaxValue,
                        MaxBufferPoolSize = Int32.MaxValue,
                        MaxBufferSize = Int32.MaxValue
                    },
                    new Uri("net.pipe://localhost/" + Engine.LabelNameNoSpace));

                Host.Faulted += OnHostFaulted;
                Host.UnknownMessageReceived += OnHostUnknownMessageReceived;
                Host.Open();

                Log.Write("Host opened");

                try
                {
                    // StatusFile is created only once per process; Connect tries the same step,
                    // and whichever runs first holds the file.
                    if (StatusFile == null)
                    {
                        StatusFile = File.Create(StatusFilePath,
                            4, FileOptions.DeleteOnClose);
                    }
                }
                catch {}
                // A failure to create the status file is ignored, so true means only that the host
                // opened.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Needs an initialized engine and returns false otherwise. It removes .txt files in
        /// AppData older than 30 days, loads quarantine (metadata first, a full folder scan as
        /// fallback), history and the allow list, wires the timer handlers and intervals, and
        /// starts the command watcher. The active-protection timers are not started here;
        /// SetApEnabled enables them.
        /// </summary>
        public bool Connect()
        {
            if (!Engine.IsInitialized)
                return false;

            Log.Write("Removing old log files...");
            foreach (var fi in Directory.GetFiles(Installation.AppData, "*.txt"))
            {
                // The comparison is strict: a file last written 31 days ago is deleted, one
                // written exactly 30 days ago stays.
                if ((DateTime.Now - File.GetLastWriteTime(fi)).TotalDays > 30.0)
                {
                    FileOperation.SilentDelete(fi);
                }
            }

            Log.Write("Loading quarantine...");
            Quarantine = new Quarantine();
            // A full Load of the quarantine folder runs only when the metadata could not be used.
            if (!Quarantine.TryLoadFromMetadata(Engine.QuarantineFolder))
            {
                Quarantine.Load(Engine.QuarantineFolder);
            }

            Log.Write("Loading history...");
            History = new History(Engine.HistoryFolder);

            Log.Write("Loading whitelist...");
            WhiteList = AlwaysAllowed.Load(null);

            apTimer.Elapsed += OnApTimerEvent;
            apTimer.AutoReset = true;
            // Intervals are in milliseconds: apTimer fires every 30 ms and handles one queued path
            // per tick.
            apTimer.Interval = 30;
            
            apRepeatTimer.Elapsed += OnApRepeatedEvent;
            // AutoReset keeps its default of true, but OnApRepeatedEvent stops and restarts this
            // timer around each retry, so retries do not overlap.
            apRepeatTimer.Interval = 100;
            
            apWaitingTimer.Elapsed += CheckWaitingFiles;
            apWaitingTimer.AutoReset = true;
            // Every 530 ms the waiting list is checked for zero-length files that have changed or
            // settled.
            apWaitingTimer.Interval = 530;

            apDownloadTimer.Elapsed += OnDownloadTimedEvent;
            // It is not enabled here or by SetApEnabled; OnApTimerEvent stops and starts it each
            // time a download-folder file arrives.
            apDownloadTimer.Interval = 350;
            
            pendingOperationsTimer.Elapsed += OnPendingOperationsTimer;
            // Deferred reloads and updates are checked every 5 seconds; InitializeEngine starts
            // this timer.
            pendingOperationsTimer.Interval = 5000;

            // ProcessCommand is bound to the instance that ran Connect, so commands act on that
            // instance's Host.
            CommandWatcher = new CommandWatcher(ProcessCommand, true);
            CommandWatcher.Start();

            Log.Write("Initialization done");

            try
            {
                if (StatusFile == null)
                {
                    StatusFile = File.Create(StatusFilePath,
                        4, FileOptions.DeleteOnClose);
                }
            }
            catch {}
            return true;
        }

        /// <summary>
        /// Polls each zero-length file recorded by QueueIncomingFiles. If the size changed, the new
        /// size is stored and the path is queued, but the entry stays. If the size is unchanged,
        /// MinCheckCount drops by one, and the path is queued and removed once it is non-empty or
        /// the count reaches zero. Example: 0 bytes at first, then 4096 on one tick (stored and
        /// queued), then 4096 again (queued and removed). Missing files are removed. Exceptions are
        /// swallowed and the busy flag is always cleared.
        /// </summary>
        private void CheckWaitingFiles(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Skipped while the engine is unusable or another active-protection handler is
            // running, so the waiting list and ApQueue are not touched by two handlers at once.
            if ((WaitingFiles.Count == 0) || (State == AvState.ReloadingEngine) || (State == AvState.Initializing) ||
                IsTimerBusy || IsApBusy)
            {
                return;
            }
            IsTimerBusy = true;
            try
            {
                // Indexes are collected because removing from WaitingFiles inside the foreach
                // would invalidate the enumerator.
                var waitingFilesToRemove = new List<int>();
                var i = 0;
                foreach (var wfd in WaitingFiles)
                {
                    if (File.Exists(wfd.Path))
                    {
                        var size = new FileInfo(wfd.Path).Length;
                        if (size == wfd.FileSize)
                        {
                            wfd.MinCheckCount--;
                            if ((size != 0) || (wfd.MinCheckCount == 0))
                            {
                                ApQueue.Enqueue(wfd.Path);
                                waitingFilesToRemove.Add(i);
                            }
                        }
                        else
                        {
                            wfd.FileSize = size;
                            ApQueue.Enqueue(wfd.Path);
                        }
                    }
                    else
                    {
                        waitingFilesToRemove.Add(i);
                    }
                    i++;
                }

                if (waitingFilesToRemove.Count > 0)
                {
                    // Removal runs from the highest index down, so earlier removals do not shift
                    // later ones; for indexes [1, 3], item 3 goes first, then item 1.
                    for (var j = waitingFilesToRemove.Count - 1; j >= 0; j--)
                    {
                        WaitingFiles.RemoveAt(waitingFilesToRemove[j]);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IsTimerBusy = false;
            }
        }

        /// <summary>
        /// Runs at most one deferred operation per tick, oldest first. The timer is stopped while
        /// it runs so a long reload cannot be entered again by the next tick. UpdateDatabase only
        /// starts an asynchronous update, so its work may still be running after the timer
        /// restarts; its own state checks then make later requests wait.
        /// </summary>
        private void OnPendingOperationsTimer(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (PendingOperationsQueue.Count == 0)
                return;

            pendingOperationsTimer.Stop();

            var operation = PendingOperationsQueue.Dequeue();
            switch (operation)
            {
                case PendingOperations.ReloadEngine:
                    ReloadEngine();
                    break;
                case PendingOperations.UpdateDatabase:
                    UpdateDatabase();
                    break;
            }
            pendingOperationsTimer.Start();
        }

        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets the catch blocks receive corrupted-state
        /// exceptions, such as access violations raised inside the native engine, which .NET
        /// otherwise does not deliver to managed handlers.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void OnApTimerEvent(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Takes one path per 30 ms tick and applies, in order: file exists, extension list
            // unless ScanAllFiles, black list, download-folder diversion, then an engine scan. Any
            // return inside the try still runs the finally block, which clears IsTimerBusy.
            if (State == AvState.ReloadingEngine || State == AvState.Initializing || IsTimerBusy || IsApBusy || ApQueue.Count == 0)
                return;

            IsTimerBusy = true;
            string fileName = null;

            try
            {
                fileName = ApQueue.Dequeue();

                if (!File.Exists(fileName))
                    return;

                if (!Settings.ScanAllFiles && !IsOnExtensionsList(fileName))
                    return;

                // A black-listed file is reported as malware without an engine scan, under a name
                // built by GetFakeVirusName.
                if (SpecialFiles.IsOnBlackList(fileName))
                {
                    ReportApFileStatusData(AvRunner.ScanResult.MALWARE, fileName, GetFakeVirusName(Path.GetFileName(fileName)));
                    return;
                }

                if (DownloadFolders != null)
                {
                    foreach (var dwnFolder in DownloadFolders)
                    {
                        // Only the immediate parent directory is compared, case-insensitively;
                        // C:\Downloads\a.exe is diverted when C:\Downloads is listed, but
                        // C:\Downloads\sub\a.exe is scanned here.
                        if (Path.GetDirectoryName(fileName).Equals(dwnFolder, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Stopping and restarting the timer resets its 350 ms interval, so
                            // while files keep arriving faster than that the download queue waits.
                            // The Contains check keeps a path from being queued twice.
                            apDownloadTimer.Stop();
                            if (!ApDownloadQueue.Contains(fileName))
                            {
                                ApDownloadQueue.Enqueue(fileName);                                
                            }
                            apDownloadTimer.Start();
                            return;
                        }
                    }
                }

                if (!Directory.Exists(Settings.TempDir))
                {
                    Directory.CreateDirectory(Settings.TempDir);
                }

                string virusname = String.Empty;
                var status = Engine.Instance.ScanFile(fileName, Engine.ScanOptions, out virusname);
                // Only malware is acted on; clean results leave no trace.
                if (status == AvRunner.ScanResult.MALWARE)
                {
                    lock (this)
                    {
                        // Dropping the waiting entry stops CheckWaitingFiles from queuing the same
                        // infected file again.
                        foreach (var item in WaitingFiles)
                        {
                            if (item.Path == fileName)
                            {
                                WaitingFiles.Remove(item);
                                break;
                            }
                        }
                    }
                    ReportApFileStatusData(status, fileName, virusname);
                }
            }
            catch (EngineException eex)
            {
                // FallOff returns true only for an out-of-memory engine error, after scheduling a
                // reload or update; other engine errors send the path to the retry queue.
                if (!FallOff(eex, fileName))
                {
                    ApRepeatQueue.Enqueue(fileName);
                }
            }
            catch (Exception ex)
            {
                Log.Write("FAILED TO SCAN A FILE " + fileName + " ON TIMED EVENT. ERROR: " + ex.Message);
                // Non-engine failures such as a locked or vanished file also get one retry through
                // ApRepeatQueue.
                ApRepeatQueue.Enqueue(fileName);
            }
            finally
            {
                IsTimerBusy = false;
            }
        }

        /// <summary>
        /// Gives a path that failed once a second scan pass. It checks IsTimerBusy but does not set
        /// it. A path leaves ApRepeatQueue here whatever the outcome, so each failure gets one
        /// retry pass and is not queued again. The finally block restarts the timer on every path
        /// out, including the early return for a missing file.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void OnApRepeatedEvent(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (IsTimerBusy || IsApBusy || ApRepeatQueue.Count == 0 || State == AvState.ReloadingEngine)
                return;

            // This is here in case of failure
            apRepeatTimer.Stop();

            string fileName = null;

            try
            {
                fileName = ApRepeatQueue.Dequeue();

                if (!File.Exists(fileName))
                    return;

                // With attempt at 5 and the pre-decrement test, the engine is tried at most 4
                // times (attempt 4, 3, 2, 1), with 200 ms sleeps after failures.
                var attempt = 5;
                String virusname = null;
                var status = AvRunner.ScanResult.OK;

                while (--attempt > 0)
                {
                    try
                    {
                        status = Engine.Instance.ScanFile(fileName, Engine.ScanOptions, out virusname);
                        break;
                    }
                    catch
                    {
                        Thread.Sleep(200);
                    }
                }

                // If all four tries fail, status is still OK from its initial value, so nothing is
                // reported.
                if (status == AvRunner.ScanResult.MALWARE)
                {
                    ReportApFileStatusData(status, fileName, virusname);
                }
            }
            catch (EngineException eex)
            {
                FallOff(eex, fileName);
            }
            catch (Exception ex)
            {
                Log.Write("FAILED TO SCAN A FILE " + fileName + " ON REPEAT TIMED EVENT. ERROR: " + ex.Message);
            }
            finally
            {
                apRepeatTimer.Start();                
            }
        }

        /// <summary>
        /// Scans files routed from download folders. A zero-length file is polled up to 4 times at
        /// 100 ms (at most about 400 ms) for content, then scanned whatever its size. Refresh is
        /// needed because FileInfo.Length is cached when first read. Error handling matches
        /// OnApTimerEvent: engine errors go through FallOff, anything else goes to the retry queue.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void OnDownloadTimedEvent(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (IsTimerBusy || IsApBusy || ApDownloadQueue.Count == 0)
                return;

            IsTimerBusy = true;
            string fileName = null;

            try
            {
                fileName = ApDownloadQueue.Dequeue();

                if (!File.Exists(fileName))
                    return;

                var f = new FileInfo(fileName);
                var attempts = 5;
                try
                {
                    while (f.Length == 0 && --attempts > 0)
                    {
                        Thread.Sleep(100);
                        f.Refresh();
                    }
                }
                catch {}
                var virusname = String.Empty;
                var status = Engine.Instance.ScanFile(fileName, Engine.ScanOptions, out virusname);
                if (status == AvRunner.ScanResult.MALWARE)
                {
                    ReportApFileStatusData(status, fileName, virusname);
                }
            }
            catch (EngineException eex)
            {
                if (!FallOff(eex, fileName))
                {
                    ApRepeatQueue.Enqueue(fileName);
                }
            }
            catch (Exception ex)
            {
                Log.Write("FAILED TO SCAN A FILE " + fileName + " ON TIMED EVENT. ERROR: " + ex.Message);
                ApRepeatQueue.Enqueue(fileName);
            }
            finally
            {
                IsTimerBusy = false;
            }
        }

        /// <summary>
        /// Unknown messages and host faults are only logged; the host is reopened only through the
        /// restart_host command.
        /// </summary>
        private void OnHostUnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
         {
             Log.Write("UNKNOWN MESSAGE");
         }

         private void OnHostFaulted(object sender, EventArgs e)
         {
             Log.Write("SERVER HOST FAULTED");
         }

         /// <summary>
         /// Attaches or detaches OnActiveProtectionEvent on the Created and Renamed events of the
         /// current watchers. Changed and Deleted are not handled, so writes to an existing file
         /// trigger no scan. Because watchers are rebuilt by InitializeWatchers, this must be
         /// called again after each rebuild, as SetApEnabled does.
         /// </summary>
         public void SetEventHandlersEnabled(bool add)
         {
             if (FileWatchers == null)
                 return;

             if (add)
             {
                foreach (var fsw in FileWatchers)
                {
                    fsw.Created += OnActiveProtectionEvent;
                    fsw.Renamed += OnActiveProtectionEvent;
                }
             }
             else
             {
                 foreach (var fsw in FileWatchers)
                {
                    fsw.Created -= OnActiveProtectionEvent;
                    fsw.Renamed -= OnActiveProtectionEvent;
                }
             }
        }

        /// <summary>
        /// Each folder-scan worker calls this before each file. TotalScanned is increased under a
        /// lock because several workers run at once. Progress is sent only when Counter is a
        /// multiple of 13 before increasing: the 1st, 14th, 27th file and so on. A callback failure
        /// other than an aborted channel aborts the whole scan.
        /// </summary>
        private void OnScannerPreScan(string fileName)
        {
            lock(this) HistoryFile.TotalScanned++;

            var mod13 = Counter % 13 == 0;
            Counter++;

            if (!mod13)
                return;

            var data = Engine.CreatePreScanFileData(fileName);
            data.ScannedSoFar = HistoryFile.TotalScanned;

            try
            {
                if (CommMgr.IsOpen)
                    CommMgr.Subscriber.OnAvPreScan(data);
            }
            catch (CommunicationObjectAbortedException)
            {
                Log.Write("KLIJENT NESTAO");
            }
            catch (Exception ex)
            {
                try
                {
                    Log.Write("SCANNER PRE SCAN EXCEPTION: " + ex.Message);
                    AbortScan();
                    Log.Write("SCAN ABORTED");
                }
                catch (Exception e2)
                {
                    Log.Write("SCAN COULD NOT BE ABORTED: " + e2.Message);
                }
            }
        }

        /// <summary>
        /// Adds a file to WaitingFiles only when it exists, has zero length and does not end in
        /// .part, .crdownload or .partial; those comparisons are case-sensitive, so .PART is not
        /// excluded. The waiting timer is stopped during the update and restarted in the finally
        /// block, so CheckWaitingFiles does not run while an entry is added.
        /// </summary>
        public void QueueIncomingFiles(String path)
        {
            apWaitingTimer.Stop();
            try
            {
                if (!File.Exists(path)) return;
                var length = new FileInfo(path).Length;
                var extension = Path.GetExtension(path);
                if (length != 0 || extension.Equals(".part") || extension.Equals(".crdownload") || extension.Equals(".partial")) return;
                var wfd = new WaitingFileData {Path = path, FileSize = length};
                lock(this) WaitingFiles.Add(wfd);
            }
            catch (Exception) { } // throws when the user is copying the file from a DVD to the hard drive
            finally {
                apWaitingTimer.Start();
            }
        }

        /// <summary>
        /// Runs on a watcher thread for each created or renamed file. It skips Windows Defender
        /// paths, restore-point folders on the older OS versions, and the app's own data, temp and
        /// database folders. Several temporary and Office work-file name patterns only go to the
        /// waiting list. A path in IgnoreOnce is dropped once. Anything else is queued for an
        /// immediate scan unless it has a partial-download extension.
        /// </summary>
        private void OnActiveProtectionEvent(object sender, FileSystemEventArgs e)
        {
            var fileName = e.FullPath;
            if (string.IsNullOrEmpty(fileName))
                return;

            if (fileName.Contains("Windows Defender") ||
                (fileName.Substring(3).StartsWith(@"System Volume Information\_restore{") && IsXP))
                return;

            if (Installation.AppData != null &&
                fileName.StartsWith(Installation.AppData, StringComparison.InvariantCultureIgnoreCase))
                return;

            if (Engine.Instance.TempDir != null &&
                fileName.StartsWith(Engine.Instance.TempDir, StringComparison.InvariantCultureIgnoreCase))
                return;

            if (Installation.DatabasePath != null &&
                fileName.StartsWith(Installation.DatabasePath, StringComparison.InvariantCultureIgnoreCase))
                return;

            var fileNameOnly = Path.GetFileName(fileName);
            // Since && binds tighter than ||, each pair is one test: an 8-character name without
            // extension, ~*.tmp, ppt*.tmp, !$*.pptx, a 12-character *.tmp, or any name ending in
            // xlsx. For example, A1B2C3D4 or ~WRL0001.tmp only go to the waiting list.
            if (!Path.HasExtension(fileNameOnly) && fileNameOnly.Length == 8 ||
                fileNameOnly.StartsWith("~") && fileNameOnly.EndsWith(".tmp",StringComparison.OrdinalIgnoreCase) ||
                fileNameOnly.StartsWith("ppt",StringComparison.OrdinalIgnoreCase) && fileNameOnly.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                fileNameOnly.StartsWith("!$") && fileNameOnly.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase) ||
                fileNameOnly.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) && fileNameOnly.Length == 12 ||
                fileNameOnly.EndsWith("xlsx", StringComparison.OrdinalIgnoreCase))
            {
                lock(this) QueueIncomingFiles(fileName);
                return;
            }

            // Remove returns true only when the path was present, so a restored file is skipped
            // once and later events for it are scanned normally.
            if (IgnoreOnce.Remove(fileName))
                return;

            // The timers skip their ticks while this is set, so they do not take from ApQueue
            // while it is being added to.
            IsApBusy = true;

            lock (this)
            {
                // Records the file only if it is still empty, so CheckWaitingFiles can scan it
                // again once content arrives.
                QueueIncomingFiles(fileName);

                // skip .part, .crdownload and .parial file extensions
                // in this case those files will be handled by timer event
                var extension = Path.GetExtension(fileName);
                // ReSharper disable once StringLiteralTypo
                if (!extension.Equals(".part") && !extension.Equals(".crdownload") && !extension.Equals(".partial"))
                {
                    ApQueue.Enqueue(fileName);
                }
            }
            IsApBusy = false;
        }

        /// <summary>
        /// Reports a folder-scan detection unless the path matches the allow list or the
        /// SpecialFiles white list. The count and issue list of the current HistoryFile are updated
        /// under a lock because several workers report at once. The record then goes to
        /// ScanDataQueue for the dispatcher thread. ScannedSoFar is a snapshot of the total at
        /// report time.
        /// </summary>
        private void ReportFileStatusData(AvRunner.ScanResult result, string fileName, string virusName)
        {
            foreach (var item in WhiteList.Items)
            {
                if (item.Match(fileName))
                    return;
            }

            if (SpecialFiles.IsOnWhiteList(fileName))
                return;

            var data = Engine.CreateFileStatusDataSer(result, fileName, virusName);
            lock (this)
            {
                HistoryFile.FoundCount++;
                HistoryFile.IssueFiles.Add(data);
            }

            data.ScannedSoFar = HistoryFile.TotalScanned;
            ScanDataQueue.Enqueue(data);
        }

        /// <summary>
        /// Reports an active-protection detection by writing it to its own file, not through the
        /// pipe. The file is TempDir\LabelNameNoSpace\{guid}, where the B format gives a braced
        /// guid, so names never collide. Allow-listed paths and detections typed SSN or
        /// CreditCardNumber are dropped. ScannedSoFar is 1 because each report covers a single
        /// file.
        /// </summary>
        private void ReportApFileStatusData(AvRunner.ScanResult result, string fileName, string virusName)
        {
            foreach (var item in WhiteList.Items)
            {
                if (item.Match(fileName))
                    return;
            }

            if (SpecialFiles.IsOnWhiteList(fileName)) 
                return;

            var data = Engine.CreateFileStatusDataSer(result, fileName, virusName);
            if (data.MalwareInfo.Type == "SSN" || data.MalwareInfo.Type == "CreditCardNumber")
                return;

            data.ScannedSoFar = 1;

            var path = Path.Combine(Settings.TempDir, LabelSetup.LabelNameNoSpace);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            var newPath = Path.Combine(path, Guid.NewGuid().ToString("B"));

            if (!data.Serialize(newPath))
            {
                Log.Write("Failed to create report for a file: " + fileName);
            }
        }

        /// <summary>
        /// Logs the new state and pushes it to the client when one is connected. Every failure is
        /// logged, so changing state never throws to the caller.
        /// </summary>
        private void OnAvStateChanged()
        {
            try
            {
                Log.Write(string.Format("Current state: {0}", State));

                if (CommMgr != null && CommMgr.IsOpen)
                    CommMgr.Subscriber.OnAvStateChanged(State);
            }
            catch (CommunicationObjectAbortedException ex)
            {
                Log.Write("KLIJENT NESTAO: " + ex);
            }
            catch (Exception ex)
            {
                Log.Write("STATE CHANGED EXCEPTION:", ex.Message);
            }
        }

        /// <summary>
        /// This and the notification helpers below follow one pattern: send only if the channel is
        /// open, and log an aborted channel or any other error without rethrowing, so a vanished
        /// client never breaks the operation that reports.
        /// </summary>
        private void OnReportProgress(string file, int percentCompleted)
        {
            if (CommMgr.IsOpen)
            {
                try
                {
                    CommMgr.Subscriber.OnAvReportProgress(file, percentCompleted);
                }
                catch (CommunicationObjectAbortedException ex)
                {
                    Log.Write("OnReportProgress(): KLIJENT NESTAO: " + ex.Message);
                }
                catch (Exception ex)
                {
                    Log.Write("OnReportProgress(): STATE CHANGED EXCEPTION: " + ex.Message);
                }
            }
        }

        private void OnQuarantineRestoreProgress(string file, int percentCompleted)
        {
            if (CommMgr.IsOpen)
            {
                try
                {
                    CommMgr.Subscriber.OnQuarantineRestoreProgress(file, percentCompleted);
                }
                catch (CommunicationObjectAbortedException ex)
                {
                    Log.Write("OnReportProgress(): KLIJENT NESTAO: " + ex.Message);
                }
                catch (Exception ex)
                {
                    Log.Write("OnReportProgress(): STATE CHANGED EXCEPTION: " + ex.Message);
                }
            }
        }

        private void OnCleanCompleted(String path)
        {
            if (CommMgr.IsOpen)
            {
                try
                {
                    CommMgr.Subscriber.OnAvCleanCompleted(path);
                }
                catch (CommunicationObjectAbortedException)
                {
                    Log.Write("OnReportProgress(): KLIJENT NESTAO");
                }
                catch (Exception ex)
                {
                    Log.Write("OnReportProgress(): STATE CHANGED EXCEPTION: " + ex.Message);
                }
            }
        }

        private void OnCleanFileCompleted(FileStatusData data)
        {
            if(CommMgr.IsOpen)
            {
                try
                {
                    CommMgr.Subscriber.OnAvCleanFileCompleted(data);
                }
                catch (CommunicationObjectAbortedException)
                {
                    Log.Write("OnCleanCompleted(): KLIJENT NESTAO");
                }
                catch (Exception ex)
                {
                    Log.Write("OnCleanCompleted(): STATE CHANGED EXCEPTION: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes quarantine metadata first and passes whether that write succeeded to the client
        /// along with the notification.
        /// </summary>
        private void OnQuarantineUpdated()
        {
            var result = Quarantine.SerializeItems();
            if (!result)
                Log.Write("Failed to serialize Quarantine metadata.");

            if (CommMgr.IsOpen)
            {
                try
                {
                    CommMgr.Subscriber.OnQuarantineUpdated(result);
                }
                catch (CommunicationObjectAbortedException)
                {
                    Log.Write("KLIJENT NESTAO");
                }
                catch (Exception ex)
                {
                    Log.Write("STATE CHANGED EXCEPTION: " + ex.Message);
                }
            }
        }

        private void OnHistoryOperationCompleted()
        {
            if (CommMgr.IsOpen)
            {
                try
                {
                    CommMgr.Subscriber.OnHistoryCompleted();
                }
                catch (CommunicationObjectAbortedException)
                {
                    Log.Write("KLIJENT NESTAO");
                }
                catch (Exception ex)
                {
                    Log.Write("STATE CHANGED EXCEPTION: " + ex.Message);
                }
            }
        }
        
        /// <summary>
        /// Stores the subscriber guid and takes the callback channel through CommMgr; it returns
        /// false and logs the stack trace if that fails.
        /// </summary>
        public bool Subscribe(Guid guid)
        {
            try
            {
                InstanceId = guid;
                CommMgr.GetSubscriber();
                Log.Write(string.Format("NEW SUBSCRIBER: {0}", guid));
                Log.Write("Current state: " + State);
                return true;
            }

            catch (Exception ex)
            {
                Log.Write(string.Format("CREATE SUBSCRIBER EXC: {0}", ex.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// A null list leaves the previous folders in place; ToArray copies the list, so later
        /// changes by the caller have no effect.
        /// </summary>
        public void SetDownloadFolderPath(List<String> downloadsFolders)
        {
            try
            {
                if (downloadsFolders != null) DownloadFolders = downloadsFolders.ToArray();
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("SetDownloadFolderPath(), Faild to read file:  {0}", ex.StackTrace));
            }
        }

        /// <summary>
        /// Stopping the pending-operations timer means deferred reloads and updates stay queued
        /// until InitializeEngine starts it again.
        /// </summary>
        public void UnSubscribe()
        {
            Log.Write("UNSUBSCRIBED");
            pendingOperationsTimer.Stop();
            CommMgr.Unsubscribe();
        }

        /// <summary>
        /// Scans one file on request and moves State from ScanStarted to ScanFinished, so reload
        /// and update requests arriving meanwhile are deferred. On malware the requested action is
        /// applied. The result goes into a separate HistoryFile, not the static one, which is saved
        /// and added to History. It returns null if the engine scan or anything else throws.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public FileStatusData ScanFile(string filePath, RunTypes runType, CleanAction action)
        {
            Log.Write(string.Format("Scanning file: {1}", InstanceId, filePath));

            try
            {
                Engine.IsScanAborted = false;
                State = AvState.ScanStarted;
                OnAvStateChanged();
                var history = new HistoryFile
                                  {
                                      ScanType = ScanTypes.SingleFile,
                                      RunType = runType,
                                      DefinitionsVersion = Engine.Instance.DatabaseVersion.ToString(),
                                      TotalScanned = 1
                                  };

                String virusname;
                AvRunner.ScanResult status;
                try
                {
                    // A scan failure returns null after resetting State, so the client is not left
                    // in ScanStarted; no history is written for it.
                    status = Engine.Instance.ScanFile(filePath, Engine.ScanOptions, out virusname);
                }
                catch
                {
                    State = AvState.ScanFinished;
                    OnAvStateChanged();
                    return null;
                }
                var data = Engine.CreateFileStatusDataSer(status, filePath, virusname);

                if (status == AvRunner.ScanResult.MALWARE)
                {
                    // An action of Undefined matches no case, so CleanResult keeps whatever
                    // CreateFileStatusDataSer set.
                    switch (action)
                    {
                        case CleanAction.Quarantine:
                            data.CleanResult = QuarantineFile(data) ? CleanAction.Quarantine : CleanAction.Error;
                            break;
                        case CleanAction.Delete:
                            data.CleanResult = DeleteFile(data) ? CleanAction.Delete : CleanAction.Error;
                            break;
                        case CleanAction.None:
                            data.CleanResult = CleanAction.None;
                            break;
                    }

                    history.IssueFiles.Add(data);
                    history.FoundCount = 1;

                    // Only a successful Quarantine or Delete counts as cleaned; None and Error do
                    // not.
                    if (data.CleanResult != CleanAction.Error && data.CleanResult != CleanAction.None)
                        history.CleanedCount = 1;
                }

                history.Save();

                History.Add(history);
                try
                {
                    History.Save();
                    OnHistoryOperationCompleted();
                }
                catch (Exception ex)
                {
                    Log.Write("CLEAN FILE(): FAILED TO SAVE HISTORY FILE: " + ex.Message);
                }

                State = AvState.ScanFinished;
                OnAvStateChanged();

                return data;
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Failed to complete scan: {0}", ex.Message));
                return null;
            }            
        }

        /// <summary>
        /// Tries Quarantine.Add up to 19 times, 100 ms apart. With attempt at 20 and the
        /// pre-decrement test, a success on the third try leaves attempt at 17, while 19 failures
        /// bring it to 0. Only after a successful add is the original deleted. A failed delete
        /// returns false even though the quarantine copy exists.
        /// </summary>
        public bool QuarantineFile(FileStatusData data)
        {
            Log.Write(string.Format("QuarantineFile: {1}", InstanceId, data.FileDetails.Name));

            var attempt = 20;
            while (--attempt > 0)
            {
                try
                {
                    Quarantine.Add(data);
                }
                catch {
                    Thread.Sleep(100);
                    continue;
                }
                break;
            }
            if (attempt == 0)
                return false;

            var fileName = data.FileDetails.Name;
            var result = FileOperation.SilentDelete(fileName);
            if (!result)
            {
                Log.Write(string.Format("File \"{0}\" is locked and cannot be deleted. Removal scheduled on next system reboot.", fileName));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes with up to 20 SilentDelete calls and 100 ms sleeps between them: the first call
        /// happens before any decrement, and the loop ends when attempt reaches 0 after the 20th
        /// failure. Success is judged by File.Exists, not by SilentDelete's result, so a file gone
        /// by any means counts as deleted.
        /// </summary>
        public bool DeleteFile(FileStatusData data)
        {
            var fileName = data.FileDetails.Name;
            var attempt = 20;
            while (!FileOperation.SilentDelete(fileName) && --attempt > 0)
            {
                Thread.Sleep(100);
            }

            if (File.Exists(fileName))
            {
                Log.Write(string.Format("File \"{1}\" is locked and cannot be deleted. Removal scheduled on next system reboot.", InstanceId, fileName));
                return false;
            }

            Log.Write(string.Format("Deleted file: {1}", InstanceId, fileName));
            return true;
        }

        /// <summary>
        /// Reads a binary list of detections from path, cleans every checked entry whose file still
        /// exists, and writes the list back to path with CleanResult filled in. Cleaned counts and
        /// the final list go into the HistoryFile of the last ScanFolder. Then the clean lock file
        /// is removed, quarantine listeners are told if anything was quarantined, and
        /// OnCleanCompleted passes path back so the client can read the results.
        /// </summary>
        public void Clean(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Log.Write("CLEAN: File path does not exist: " + path);
                return;
            }

            List<FileStatusData> arrayList = null;

            try
            {
                arrayList = DeserializeValues(path);
            }
            catch (Exception ex)
            {
                Log.Write("FAILED TO DESERIALIZE OBJECT: " + ex.Message);
            }
            if (arrayList == null)
            {
                FileOperation.SilentDelete(CleanLockFilePath);
                return;
            }

            for (int i = 0; i < arrayList.Count; i++)
            {
                var data = arrayList[i];

                // Unchecked entries are marked None and get no progress report.
                if (!data.Checked)
                {
                    data.CleanResult = CleanAction.None;
                    continue;
                }

                var fileName = data.FileDetails.Name;

                if (!File.Exists(fileName))
                {
                    data.CleanResult = CleanAction.None;
                    // Percent uses the index before the item is handled: for 4 items the reports
                    // are 0, 25, 50 and 75, and 100 is never sent.
                    OnReportProgress(fileName, (int)(i * 100.0 / arrayList.Count));
                    continue;
                }

                // Undefined falls back to Quarantine, the same default CleanFile uses.
                var action = (data.Action == CleanAction.Undefined) ? CleanAction.Quarantine : data.Action;
                
                switch (action)
                {
                    case CleanAction.Quarantine:
                        data.CleanResult = QuarantineFile(data) ? CleanAction.Quarantine : CleanAction.Error;
                        break;
                    case CleanAction.Delete:
                        data.CleanResult = DeleteFile(data) ? CleanAction.Delete : CleanAction.Error;
                        break;
                    case CleanAction.None:
                        data.CleanResult = CleanAction.None;
                        // This continue belongs to the for loop, so a None action skips both the
                        // cleaned count and the progress report.
                        continue;
                }

                // Only Quarantine and Delete reach here, so this counts every successful clean.
                if (data.CleanResult != CleanAction.Error)
                    HistoryFile.CleanedCount++;

                OnReportProgress(fileName, (int)(i * 100.0 / arrayList.Count));
            }

            HistoryFile.IssueFiles = arrayList;
            History.Add(HistoryFile);
            HistoryFile.Save(LastScanHistoryFilePath);
            try
            {
                History.Save();
                OnHistoryOperationCompleted();
            }
            catch(Exception ex)
            {
                Log.Write("CLEAN(): FAILED TO SAVE HISTORY FILE: " + ex.Message);
            }

            try
            {
                SerializeValues(path, arrayList);
            }
            catch (Exception ex)
            {
                Log.Write("FAILED TO SERIALIZE FILE: " + ex.Message);
                return;
            }
            // Retries every 100 ms until SilentDelete reports success, so the method does not
            // return until the clean lock file is handled.
            while (!FileOperation.SilentDelete(CleanLockFilePath))
            {
                Thread.Sleep(100);
            }
            // The quarantine notification goes only when at least one entry was actually
            // quarantined.
            if (arrayList.Any(i => i.CleanResult == CleanAction.Quarantine))
            {
                OnQuarantineUpdated();
            }
            OnCleanCompleted(path);
        }

        /// <summary>
        /// Cleans a single active-protection detection with the same Undefined-to-Quarantine
        /// default as Clean. It records a new ActiveProtection history entry with scanned, found
        /// and cleaned counts of one. Quarantine listeners are notified only on a successful
        /// quarantine, and the client then gets the updated record.
        /// </summary>
        public void CleanFile(FileStatusData data)
        {
            var fileName = data.FileDetails.Name;

            Log.Write("CLEANING FILE: " + data.FileDetails.Name);

            var action = (data.Action == CleanAction.Undefined) ? CleanAction.Quarantine : data.Action;

            switch (action)
            {
                case CleanAction.Quarantine:
                    data.CleanResult = QuarantineFile(data) ? CleanAction.Quarantine : CleanAction.Error;
                    break;
                case CleanAction.Delete:
                    data.CleanResult = DeleteFile(data) ? CleanAction.Delete : CleanAction.Error;
                    break;
                case CleanAction.None:
                    data.CleanResult = CleanAction.None;
                    break;
            }

            var newHistory = new HistoryFile
                          {
                              ScanType = ScanTypes.SingleFile,
                              RunType = RunTypes.ActiveProtection,
                              DefinitionsVersion = Engine.Instance.DatabaseVersion.ToString()
                          };
            
            newHistory.IssueFiles.Add(data);            
            newHistory.TotalScanned = 1;
            newHistory.FoundCount = 1;

            if (data.CleanResult != CleanAction.Error && data.CleanResult != CleanAction.None)
                newHistory.CleanedCount = 1;
            
            History.Add(newHistory);
            try
            {
                History.Save();
                OnHistoryOperationCompleted();
            }
            catch(Exception ex)
            {
                Log.Write("CLEAN FILE(): FAILED TO SAVE HISTORY FILE: " + ex.Message);
            }

            if (data.CleanResult == CleanAction.Quarantine)
                OnQuarantineUpdated();
            OnCleanFileCompleted(data);
        }

        /// <summary>
        /// Runs a producer–consumer scan. This thread enumerates folders into FilesToScanQueue,
        /// ScanningThreadsCount workers scan from it, and one dispatcher forwards detections. It
        /// returns silently when ScanAllFiles is off and no extensions are listed. Shutdown order
        /// matters: clearing IsScanInProgress lets workers drain and exit, then
        /// IsThreadQueueFinished lets the dispatcher drain the last detections before Join. Setting
        /// the flag earlier would let the dispatcher stop with results unsent.
        /// </summary>
        public void ScanFolder(List<string> folders, ScanTypes typeOfScan, RunTypes runType)
        {
            if (!Settings.ScanAllFiles && Settings.Extensions.Items.Count == 0)
                return;

            try
            {
                if (Settings.TempDir != null && !Directory.Exists(Settings.TempDir))
                {
                    Directory.CreateDirectory(Settings.TempDir);
                }

                // Restarting at zero makes the first file of every scan send a progress
                // notification.
                Counter = 0;

                HistoryFile = new HistoryFile
                              {
                                  ScanType = typeOfScan,
                                  RunType = runType,
                                  DefinitionsVersion = Engine.Instance.DatabaseVersion.ToString()
                              };

                Engine.IsScanAborted = false;
                State = AvState.ScanStarted;
                OnAvStateChanged();

                // Saved so the full-scan options apply only to this run; they are put back after
                // history is saved.
                var prevScanOptions = Engine.ScanOptions;

                if (typeOfScan == ScanTypes.FullScan)
                {
                    Engine.ScanOptions = FullScanOptions;
                }

                // SmartScan limits files to 5 MiB (5 × 1024 × 1024 = 5242880 bytes), otherwise to
                // 25 MiB (25 × 1024 × 1024 = 26214400 bytes).
                Engine.Instance.MaxFileSize = Settings.SmartScan ? 5242880UL : 26214400UL;

                // Clearing both queues keeps leftovers from an aborted earlier scan out of this
                // run.
                FilesToScanQueue.Clear();
                ScanDataQueue.Clear();

                IsScanInProgress = true;
                IsThreadQueueFinished = false;
                var threadQueue = new ThreadQueue(Settings.ScanningThreadsCount);
                threadQueue.StartAll(ScanFilesFromQueue);

                var dataDispatcher = new Thread(DispatchScanResults);
                dataDispatcher.Start();

                var enumerator = new FileSystemEnumerator();
                // The engine temp, app data and database folders are never enumerated, matching
                // the paths active protection ignores.
                enumerator.FoldersToSkip.Add(Engine.Instance.TempDir);
                enumerator.FoldersToSkip.Add(Installation.AppData);
                enumerator.FoldersToSkip.Add(Installation.DatabasePath);

                // The abort flag is checked between folders; within a folder OnFileFound stops the
                // enumerator.
                foreach (var folder in folders)
                {
                    if (Engine.IsScanAborted)
                        break;

                    Log.Write(string.Format("FolderToScan: {1}", InstanceId, folder));

                    // An entry is split at its first | into folder and filter; for example,
                    // C:\Data|*.exe enumerates C:\Data with the filter *.exe.
                    if (folder.Contains("|"))
                    {
                        var filter = folder.Substring(folder.IndexOf('|') + 1);
                        enumerator.Enumerate(folder.Remove(folder.IndexOf('|')), OnFileFound, OnError, filter);
                    }
                    else
                    {
                        enumerator.Enumerate(folder, OnFileFound, OnError, null);
                        // For a full scan each finished unfiltered root is added to the skip list,
                        // so a later nested root such as C:\Users after C:\ is not scanned again.
                        if (typeOfScan == ScanTypes.FullScan)
                        {
                            enumerator.FoldersToSkip.Add(folder);
                        }
                    }
                }

                IsScanInProgress = false;

                threadQueue.WaitForAllThreads();
                IsThreadQueueFinished = true;
                dataDispatcher.Join();

                HistoryFile.Duration = DateTime.Now - HistoryFile.TimeStarted;

                History.Add(HistoryFile);

                HistoryFile.Save(LastScanHistoryFilePath);
                try
                {
                    History.Save();
                }
                catch(Exception ex)
                {
                    Log.Write("SCAN FOLDER(): FAILED TO SAVE HISTORY FILE: " + ex.Message);
                }

                Engine.ScanOptions = prevScanOptions;

                // After an abort, AbortScan has already set ScanFinished and recorded history, so
                // the state is not announced twice.
                if (!Engine.IsScanAborted)
                {
                    State = AvState.ScanFinished;
                    OnAvStateChanged();
                }
            }
            catch (Exception ex)
            {
                // Any exception here is only logged, leaving State at the value it had when the
                // failure happened.
                Log.Write(string.Format("ScanFolder: {0}", ex.StackTrace));
            }
        }

        /// <summary>
        /// The abort flag makes repeat calls return at once. Setting it makes the workers and the
        /// enumerator stop. The current HistoryFile is recorded with its duration so far, and State
        /// goes to ScanFinished. OnScannerPreScan and Close also call this.
        /// </summary>
        public void AbortScan()
        {
            if (Engine.IsScanAborted)
                return;

            Log.Write("ABORTING SCAN");

            Engine.IsScanAborted = true;

            if (HistoryFile != null)
            {
                HistoryFile.Duration = DateTime.Now - HistoryFile.TimeStarted;
                History.Add(HistoryFile);
                try
                {
                    History.Save();
                }
                catch (Exception ex)
                {
                    Log.Write("ABORT SCAN(): FAILED TO SAVE HISTORY FILE: " + ex.Message);
                }
            }

            State = AvState.ScanFinished;
            OnAvStateChanged();
        }

        /// <summary>
        /// Stores the requested value in Settings.ApEnabled. Turning on builds fresh watchers,
        /// attaches handlers and enables events; turning off disposes the watchers and sets the
        /// list to null. The three active-protection timers are then set to match the request even
        /// when nothing else changed. apDownloadTimer is not touched here, because OnApTimerEvent
        /// starts it on demand.
        /// </summary>
        public void SetApEnabled(bool enable)
        {
            Settings.ApEnabled = enable;

            if (enable && !IsApEnabled)
            {
                InitializeWatchers();
                SetEventHandlersEnabled(true);
                if (FileWatchers != null)
                {
                    foreach (var fsw in FileWatchers)
                    {
                        fsw.EnableRaisingEvents = true;
                    }
                }

                IsApEnabled = true;
                Log.Write("ACTIVE PROTECTION ENABLED");
            }
            else if (!enable && IsApEnabled)
            {
                if (FileWatchers != null)
                {
                    foreach (var fsw in FileWatchers)
                    {
                        fsw.Dispose();
                    }
                }
                FileWatchers = null;
                IsApEnabled = false;
                Log.Write("ACTIVE PROTECTION DISABLED");
            }

            if (apTimer != null)
                apTimer.Enabled = enable;

            if (apRepeatTimer != null)
                apRepeatTimer.Enabled = enable;

            if (apWaitingTimer != null) 
                apWaitingTimer.Enabled = enable;
        }

        public void NotifyExpired()
        {
            SetApEnabled(false);
        }

        /// <summary>
        /// Loads settings from the file at path into the existing options object, refreshes the
        /// definitions version and reapplies options to the engine. The SetApEnabled call writes
        /// the current IsApEnabled into Settings.ApEnabled, replacing the value just loaded, and
        /// keeps the watchers as they are.
        /// </summary>
        public void SetOptions(string path)
        {
            Settings.Settings.Path = path;
            Settings.Settings.Load();
            Settings.DatabaseVersion = Convert.ToUInt32(GetDefinitionsVersion());

            Engine.SetOptions(Settings);            
            SetApEnabled(IsApEnabled);
        }

        /// <summary>
        /// Returns nothing; the current options are handed over by saving them to
        /// Settings.Settings.Path.
        /// </summary>
        public void GetOptions()
        {
            Settings.Settings.Save();
        }

        /// <summary>
        /// Restores the quarantine items whose ids are listed one per line in the file at path.
        /// Active protection is off during the restore, and the previous Settings.ApEnabled value
        /// is reapplied in the finally block. Each original path goes into IgnoreOnce first, so the
        /// first watcher event for a restored file is dropped. A failing item is logged and
        /// skipped. Progress is integer percent: with 3 ids it reports 0, 33 and 66.
        /// </summary>
        public void RestoreFromQuarantine(string path)
        {
            var apEnabled = Settings.ApEnabled;
            try
            {
                SetApEnabled(false);

                var itemIds = File.ReadAllLines(path);

                for (int i = 0; i < itemIds.Length; i++)
                {
                    var id = itemIds[i];

                    try
                    {
                        var item = Quarantine.GetItem(id);
                        IgnoreOnce.Add(item.OriginalPath);
                        Quarantine.Restore(id);
                        OnQuarantineRestoreProgress(item.OriginalPath, (i*100)/itemIds.Length);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(String.Format("ERROR RESTORING FILE: {0} , Message: {1}, StackTrace: {2}",id, ex.Message, ex.StackTrace));
                    }
                }

                WhiteList.SaveContent();
                OnQuarantineUpdated();
            }
            catch (Exception ex)
            {
                Log.Write("ERROR RESTORING FROM QUARANTINE: " + ex.Message);
            }
            finally
            {
                SetApEnabled(apEnabled);
                try
                {
                    // The id list file is deleted even when the restore failed part way.
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    Log.Write("RESTORE FROM QUARANTINE: FAILED TO DELETE QUARANTINE LIST: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Environment.Exit ends the process at once with exit code 1, without running Close.
        /// </summary>
        public void ShutDown()
        {
            CancelUpdate();
            SetApEnabled(Settings != null && Settings.ApEnabled);
            Environment.Exit(1);
        }

        public void ResetEngineCache()
        {
            // The cache is left alone while the engine is being initialized or reloaded.
            if (State == AvState.Initializing || State == AvState.ReloadingEngine)
                return;

            Engine.Instance.clearCache();
        }

        /// <summary>
        /// Only asynchronous updates started by UpdateDatabase are stored in _updater, so a
        /// synchronous UpdateDatabaseNonAsync cannot be cancelled here.
        /// </summary>
        public void CancelUpdate()
        {
            if (_updater != null && _updater.IsRunning)
            {
                _updater.CancelUpdate();
            }
        }

        public bool IsUpdateProgressActive()
        {
            return Updater.IsRunningUpdate;
        }

        /// <summary>
        /// Lets the client set the state directly; no notification is sent when the value is
        /// unchanged.
        /// </summary>
        public void SetStateToService(AvState state)
        {
            if (state == State)
                return;

            State = state;
            OnAvStateChanged();
        }

        /// <summary>
        /// Deletes each quarantine id listed one per line in the file at path, then deletes the
        /// list file and notifies listeners. An exception from Quarantine.Delete leaves the method
        /// before the list is removed.
        /// </summary>
        public void DeleteFromQuarantine(string path)
        {
            var fileIds = File.ReadAllLines(path);
            foreach (var fileId in fileIds)
            {
                Quarantine.Delete(fileId);
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Write("FAILED TO DELETE QUARANTINE LIST: " + ex.Message);
            }

            OnQuarantineUpdated();
        }

        /// <summary>
        /// Passes each line of the file at path to HistoryFile.Delete; unlike the quarantine
        /// methods, the list file is left on disk.
        /// </summary>
        public void DeleteFromHistory(string path)
        {
            using (var reader = new StreamReader(path))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    HistoryFile.Delete(line);
            }

            OnHistoryOperationCompleted();
        }

        public void UpdateAlwaysAllowed(string path)
        {
            // This fixed identifier means clear everything. Because of short-circuit ||,
            // EraseFromDisk(null) is not attempted when the first erase fails.
            if (path == "{8532B84C-7DB2-400D-9ED4-726FDC5E6631}")
            {
                WhiteList.Items.Clear();
                if (!WhiteList.EraseFromDisk(path) || !WhiteList.EraseFromDisk(null))
                {
                    Log.Write("FAILED TO REMOVE ALWAYS ALLOWED LIST FROM DISK");
                }
                return;
            }

            // Any other value is taken as the path of a new allow list, which replaces the current
            // one.
            WhiteList = AlwaysAllowed.Load(path);
        }

        #endregion

        #region Static helper methods
        /// <summary>
        /// Reads a list written by SerializeValues, with the binder limiting which types can be
        /// created. Any read or binding failure, or a null graph, returns null. A graph that binds
        /// but is not a List&lt;FileStatusData&gt; throws InvalidCastException from the cast; Clean
        /// catches that and treats it like null.
        /// </summary>
        public static List<FileStatusData> DeserializeValues(string path)
        {
            object obj = null;

            var formatter = new BinaryFormatter { Binder = new FileStatusDataBinder() };

            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    obj = formatter.Deserialize(stream);
                }
            }
            catch
            {
                Log.Write("Failed to deserialize values from: " + path);
                return null;
            }

            if (obj == null)
                return null;

            return (List<FileStatusData>)obj;
        }

        /// <summary>Lets DeserializeValues make only the types of a FileStatusData list.</summary>
        private sealed class FileStatusDataBinder : SerializationBinder
        {
            /// <summary>
            /// Types are matched by FullName alone, so the assembly name passed to BindToType plays
            /// no part.
            /// </summary>
            private static readonly Type[] Types =
            {
                typeof(List<FileStatusData>), typeof(FileStatusData), typeof(FileDetails), typeof(MalwareInfo),
                typeof(AvRunner.ScanResult), typeof(CleanAction)
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Types.FirstOrDefault(t => t.FullName == typeName);
                // Throwing here stops the whole deserialization, which DeserializeValues reports
                // as null.
                if (type == null)
                    throw new SerializationException("Not a FileStatusData list: " + typeName);
                return type;
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so Clean's results replace the input list.
        /// Failures are logged here and not rethrown.
        /// </summary>
        public static void SerializeValues(string path, List<FileStatusData> values)
        {
            var formatter = new BinaryFormatter();

            try
            {
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    formatter.Serialize(stream, values);
                }
            }
            catch
            {
                Log.Write("Failed to serialize data to: " + path);
            }
        }
        #endregion

        #region State changing methods
        public AvState GetState()
        {
            return State;
        }

        /// <summary>
        /// Starts an asynchronous definitions update. It is ignored while already updating or
        /// reloading, and deferred once through PendingOperationsQueue while a scan runs. It
        /// returns quietly when the lock file is held. The lock taken here is released in
        /// OnUpdateDatabaseFinished, and the updater is kept in _updater so CancelUpdate can reach
        /// it.
        /// </summary>
        public void UpdateDatabase()
        {
            if (State == AvState.Updating || State == AvState.ReloadingEngine)
                return;

            if (State == AvState.ScanStarted)
            {
                if (!PendingOperationsQueue.Contains(PendingOperations.UpdateDatabase))
                    PendingOperationsQueue.Enqueue(PendingOperations.UpdateDatabase);
                return;
            }

            if (!Lock())
                return;

            Log.Write("Update of defitnitions started...");
            State = AvState.Updating;
            OnAvStateChanged();

            var updater = new Updater();
            updater.UpdateFinished += OnUpdateDatabaseFinished;
            updater.UpdateProgress += OnUpdateDatabaseProgress;
            updater.UpdateDatabaseAsync(false);
            _updater = updater;
        }

        /// <summary>
        /// Same gates and lock as UpdateDatabase, but the update runs on the calling thread;
        /// OnUpdateDatabaseFinished still releases the lock and sets the final state.
        /// </summary>
        public void UpdateDatabaseNonAsync()
        {
            if (State == AvState.Updating || State == AvState.ReloadingEngine)
                return;

            if (State == AvState.ScanStarted)
            {
                if (!PendingOperationsQueue.Contains(PendingOperations.UpdateDatabase))
                    PendingOperationsQueue.Enqueue(PendingOperations.UpdateDatabase);
                return;
            }

            if (!Lock())
                return;

            Log.Write("Update of defitnitions started...");
            State = AvState.Updating;
            OnAvStateChanged();

            var updater = new Updater();
            updater.UpdateFinished += OnUpdateDatabaseFinished;
            updater.UpdateProgress += OnUpdateDatabaseProgress;
            updater.UpdateDatabase();
        }

        /// <summary>
        /// Progress is logged every time but forwarded only while the update has not been
        /// cancelled.
        /// </summary>
        private void OnUpdateDatabaseProgress(object sender, UpdateProgressEventArgs e)
        {
            Log.Write(string.Format("Updating file: {0} ({1})", e.FileName, e.PercentDone));

            if (CommMgr.IsOpen)
            {
                try
                {
                    if(!_updater.IsCancelled)
                        CommMgr.Subscriber.OnUpdateDatabaseProgress(e);
                }
                catch (CommunicationObjectAbortedException ex)
                {
                    Log.Write("OnUpdateDatabaseProgress(): KLIJENT NESTAO: " + ex.Message);
                }
                catch (Exception ex)
                {
                    Log.Write("OnUpdateDatabaseProgress(): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Releases the lock first so the ReloadEngine call below can take it again. An error sets
        /// UpdateError; already up to date returns to Started; a successful update reloads the
        /// engine. Any other outcome deletes each database file whose result is not NOT_UPDATED,
        /// waiting until it can be opened exclusively. In every case the client then receives the
        /// completion event.
        /// </summary>
        public void OnUpdateDatabaseFinished(object sender, UpdateFinishedEventArgs e)
        {
            Unlock();

            if (e.IsError)
            {
                Log.Write("Update completed with error.");
                State = AvState.UpdateError;
                OnAvStateChanged();
            }
            else
            {
                // Setting Started before ReloadEngine matters: ReloadEngine ignores calls while
                // State is Updating.
                State = AvState.Started;

                if (e.IsAlreadyUpToDate)
                {
                    Log.Write("Database is already up to date.");
                    OnAvStateChanged();
                }
                else if (e.IsUpdated)
                {
                    Log.Write("Database is updated successfully.");
                    ReloadEngine();
                }
                else
                {
                    try
                    {
                        foreach (var item in e.Result)
                        {
                            if (item.Value != UpdateResult.NOT_UPDATED)
                            {
                                var filePath = Path.Combine(Installation.DatabasePath, item.Key);
                                var file = new FileInfo(filePath);
                                // Polls every 100 ms until IsFileLocked can open the file
                                // exclusively.
                                while (IsFileLocked(file))
                                {
                                    Thread.Sleep(100);
                                }
                                File.Delete(filePath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("OnUpdateDatabaseFinished(): Failed while deleting file: " + ex.StackTrace);
                    }

                    OnAvStateChanged();
                }
            }

            if (CommMgr.IsOpen)
            {
                try
                {
                    CommMgr.Subscriber.OnUpdateDatabaseCompleted(e);
                }
                catch (CommunicationObjectAbortedException ex)
                {
                    Log.Write("OnUpdateDatabaseCompleted(): KLIJENT NESTAO: " + ex.Message);
                }
                catch (Exception ex)
                {
                    Log.Write("OnUpdateDatabaseCompleted(): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Opens the file with FileShare.None and closes it again at once. Any IOException during
        /// the open counts as locked, including FileNotFoundException, which derives from
        /// IOException.
        /// </summary>
        protected virtual bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is: still being written to or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Reloads definitions under the lock file. Calls while updating or reloading are ignored,
        /// and during a scan the reload is deferred once. ReloadingEngine makes the
        /// active-protection timers pause. If the load throws, the engine is initialized again
        /// without a database, which writes the engineload.err marker. Afterwards the client is
        /// notified, or, with no client connected, an update_gui command is left through
        /// CommandWatcher.
        /// </summary>
        public void ReloadEngine()
        {
            if (State == AvState.Updating || State == AvState.ReloadingEngine)
                return;

            if (State == AvState.ScanStarted)
            {
                if(!PendingOperationsQueue.Contains(PendingOperations.ReloadEngine))
                    PendingOperationsQueue.Enqueue(PendingOperations.ReloadEngine);
                return;
            }

            if (!Lock())
                return;
            
            Log.Write("Reloading engine...");
            State = AvState.ReloadingEngine;
            OnAvStateChanged();

            try
            {
                // Passing true skips the startup update check, since the definitions were just
                // updated or are being reloaded as they stand.
                InitializeEngine(true, false);
                Log.Write(State == AvState.Error ? "Engine failed to reload." : "Engine reloaded successfully.");
            }
            catch (Exception ex)
            {
                Log.Write("Engine failed to reload", ex.ToString());
                InitializeEngine(true, true);
            }

            Settings.UpdateDate = DateTime.Now;
            // Started is set here whatever InitializeEngine left, replacing an Error state it may
            // have set.
            State = AvState.Started;
            OnAvStateChanged();
            Unlock();

            if (CommMgr != null && CommMgr.IsOpen)
            {
                try
                {
                    CommMgr.Subscriber.OnEngineReloaded();
                }
                catch (CommunicationObjectAbortedException ex)
                {
                    Log.Write("OnEngineReloaded(): KLIJENT NESTAO: " + ex.Message);
                }
                catch (Exception ex)
                {
                    Log.Write("OnEngineReloaded(): " + ex.Message);
                }
            }
            else
            {
                try
                {
                    CommandWatcher.CreateCommand("update_gui");
                }
                catch (Exception ex)
                {
                    Log.Write("ReloadEngine(): Failed to create notify file", ex.Message);
                }
            }
        }

        /// <summary>
        /// Called by the enumerator for each file found. When the scan is aborted it stops the
        /// enumerator but still queues the current path; the workers return on the abort flag
        /// without scanning it. HTML, PDF and SWF files are skipped by case-insensitive suffix when
        /// their setting is off.
        /// </summary>
        private void OnFileFound(FileSystemEnumerator sender, string fileName)
        {
            if (Engine.IsScanAborted)
                sender.AbortEnumerating();

            if (!Settings.ScanHtml && (fileName.EndsWith(".htm", StringComparison.InvariantCultureIgnoreCase)
                || fileName.EndsWith(".html", StringComparison.InvariantCultureIgnoreCase))
                || !Settings.ScanPdf && fileName.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase)
                || !Settings.ScanSwf && fileName.EndsWith(".swf", StringComparison.InvariantCultureIgnoreCase))
                return;

            FilesToScanQueue.Enqueue(fileName);
        }

        /// <summary>
        /// Enumeration errors such as unreadable folders are ignored, so they never stop a scan.
        /// </summary>
        private void OnError(Exception ex)
        {
        }

        /// <summary>
        /// Worker loop. It runs until the queue is empty and enumeration has ended, or until the
        /// scan is aborted. Thread.Sleep(0) yields the time slice while the queue is momentarily
        /// empty. Black-listed files are reported without an engine scan. An out-of-memory engine
        /// error ends this worker after FallOff schedules recovery; the other workers go on until
        /// they meet the same error or the queue drains.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void ScanFilesFromQueue(object sender)
        {
            while (!FilesToScanQueue.IsEmpty || IsScanInProgress)
            {
                if (Engine.IsScanAborted)
                    return;

                string fileName;
                if (!FilesToScanQueue.TryDequeue(out fileName))
                {
                    Thread.Sleep(0);
                    continue;
                }

                try
                {
                    var virusname = "";

                    if (string.IsNullOrEmpty(fileName))
                    {
                        Thread.Sleep(0);
                        continue;
                    }

                    OnScannerPreScan(fileName);

                    if (SpecialFiles.IsOnBlackList(fileName))
                    {
                        ReportFileStatusData(AvRunner.ScanResult.MALWARE, fileName, GetFakeVirusName(Path.GetFileName(fileName)));
                        continue;
                    }

                    var result = Engine.Instance.ScanFile(fileName, Engine.ScanOptions, out virusname);
                    if (result == AvRunner.ScanResult.MALWARE)
                    {
                        ReportFileStatusData(result, fileName, virusname);
                    }
                }
                catch (EngineException eex)
                {
                    if (FallOff(eex, fileName)) 
                        break;
                }
                catch (Exception ex)
                {
                    // Other failures are logged and the worker moves on to the next path.
                    Log.Write(string.Format("Failed to scan file: {1}. Reason: {0}", ex.Message, fileName));
                }
                
                Thread.Sleep(0);
            }
        }

        /// <summary>
        /// One thread forwards detections, so the client receives them one at a time in queue
        /// order. When the channel is closed it calls ReportAndWait(-1) and, if the channel
        /// reopens, sends through OnAvApReportFileStatusData. A detection whose send fails is
        /// logged and not queued again.
        /// </summary>
        private void DispatchScanResults()
        {
            while (!ScanDataQueue.IsEmpty || !IsThreadQueueFinished)
            {
                FileStatusData data;
                if (!ScanDataQueue.TryDequeue(out data))
                {
                    Thread.Sleep(0);
                    continue;
                }

                try
                {
                    if (CommMgr.IsOpen)
                        CommMgr.Subscriber.OnAvReportFileStatusData(data);
                    else
                    {
                        Log.Write(string.Format("ReportApFileStatusData() FAILED TO SEND REPORT: CommMgr.Subscriber = {0}", CommMgr.CommunicationObject.State));
                        Log.Write("Opening subscriber...");
                        // Attempt to re-establish CommManager subscriber if gui restarted
                        CommMgr.ReportAndWait(-1);
                        if (CommMgr.IsOpen)
                        {
                            CommMgr.Subscriber.OnAvApReportFileStatusData(data);
                        }
                    }
                }
                catch (CommunicationObjectAbortedException)
                {
                    Log.Write("KLIJENT NESTAO");
                }
                catch (PipeException ex)
                {
                    Log.Write("ReportApFileStatusData(): Error occured within named pipe: " + ex.Message);
                    // ReportFailure is also called for pipe and general errors, so CommMgr can
                    // handle the failed channel.
                    CommMgr.ReportFailure();
                }
                catch(Exception ex)
                {
                    Log.Write(string.Format("ERROR SCANNING FILE \"{0}\": {1}", data.FileDetails.Name, ex.Message));
                    CommMgr.ReportFailure();
                }
                Thread.Sleep(0);
            }
        }

        private string GetFakeVirusName(string fileName)
        {
            // For example, setup.exe gives PUA.Win.setup.exe.B.
            return String.Format("PUA.Win.{0}.B", fileName);
        }

        /// <summary>
        /// File.Create opens the file with no sharing, so this fails while any handle to it is
        /// open, in this process or another. DeleteOnClose removes the file when Unlock closes the
        /// handle or the process ends. Failure is reported as false, never thrown.
        /// </summary>
        public static bool Lock()
        {
            try
            {
                LockHandle = File.Create(LockFilePath,
                    4, FileOptions.DeleteOnClose);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Calling this without holding the lock does nothing.
        /// </summary>
        public static void Unlock()
        {
            if (LockHandle != null)
            {
                LockHandle.Close();
                LockHandle = null;
            }
        }

        /// <summary>
        /// restart_host closes and reopens the WCF host; reload_engine goes through the normal
        /// reload gates. Other commands are ignored.
        /// </summary>
        private void ProcessCommand(string commandText)
        {
            switch (commandText)
            {
                case "restart_host":
                    Host.Close();
                    ConnectHost();
                    break;
                case "reload_engine":
                    ReloadEngine();
                    break;
            }
        }

        /// <summary>
        /// Tears down in order. Timers are disposed first and set to null, so no tick touches the
        /// engine while it is freed and later null checks skip them. Then it aborts any scan, stops
        /// the command watcher, closes the host, disposes the watchers, frees the engine and closes
        /// the status file. The first exception stops the remaining steps and is only logged.
        /// </summary>
        public void Close()
        {
            try
            {
                foreach (var timer in new[] { apTimer, apRepeatTimer, apWaitingTimer, apDownloadTimer, pendingOperationsTimer })
                    if (timer != null) timer.Dispose();
                apTimer = null;
                apRepeatTimer = null;
                apWaitingTimer = null;
                apDownloadTimer = null;
                pendingOperationsTimer = null;
                AbortScan();

                if (CommandWatcher != null)
                    CommandWatcher.Dispose();

                if (Host != null)
                {
                    Host.Close();
                    Host = null;
                }
                
                if (FileWatchers != null)
                {
                    foreach (var fsw in FileWatchers)
                    {
                        fsw.EnableRaisingEvents = false;
                        fsw.Dispose();
                    }
                }

                if (Engine.IsInitialized)
                {
                    Engine.Free();
                    // An instance that is not disposed after Free has its last error logged.
                    if (!Engine.Instance.IsDisposed)
                        Log.Write(Engine.Instance.LastError);
                }

                if (StatusFile != null)
                    StatusFile.Close();
            }
            catch (Exception ex)
            {
                Log.Write("Close: "+ex.Message);
            }
        }

        /// <summary>
        /// Takes the extension with its dot, so report.doc gives .doc; a name with no extension is
        /// checked as ".". The extension list therefore needs a "." entry to include extensionless
        /// files.
        /// </summary>
        public bool IsOnExtensionsList(string fileName)
        {
            var extension = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(extension))
                extension = ".";

            return Settings.Extensions.Contains(extension);
        }

        /// <summary>
        /// Reads the version stored in the database folder, not the version loaded in the engine.
        /// </summary>
        public string GetDefinitionsVersion()
        {
            return Engine.ReadDatabaseVersion(Installation.DatabasePath).ToString();
        }

        /// <summary>
        /// Returns true only for OUT_OF_MEMORY, telling callers to stop instead of retrying. It
        /// then schedules a reload when none is queued and RestoreBackup succeeds, and otherwise an
        /// update if none is queued. Because &amp;&amp; stops early, a reload already in the queue
        /// skips RestoreBackup and moves straight to the update branch. SCAN_ABORTED errors are not
        /// logged.
        /// </summary>
        public bool FallOff(EngineException eex, string fileName)
        {
            if (eex.ClamError != EngineError.SCAN_ABORTED)
            {
                Log.Write(String.Format("Failed to scan {0}: {1} - {2}", fileName, eex.ClamError, eex.Message));
            }

            lock (this)
            {
                if (eex.ClamError == EngineError.OUT_OF_MEMORY)
                {
                    if (!PendingOperationsQueue.Contains(PendingOperations.ReloadEngine) && Engine.RestoreBackup())
                    {
                        PendingOperationsQueue.Enqueue(PendingOperations.ReloadEngine);
                    }
                    else if (!PendingOperationsQueue.Contains(PendingOperations.UpdateDatabase))
                    {
                        PendingOperationsQueue.Enqueue(PendingOperations.UpdateDatabase);
                    }
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
