/*
 * Updates the local definition database from the configured source. Run executes on the caller's
 * thread or on a background one: it counts itself in a static counter, calls Download, and raises
 * UpdateFinished after the counter drops again. Download reads the source's index and keeps the
 * files listed with a higher version than the local copy. It downloads each one under a partial
 * name and moves them into place only once all have arrived, so a failure or a cancellation during
 * download leaves the existing files as they were.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using AvSrvEngine.Util;
using Setup;

namespace AvUpdate
{
    public enum UpdateResult
    {
        NOT_UPDATED,
        UPDATED,
        DOWNLOADED
    }

    [Serializable]
    public class UpdateProgressEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public int PercentDone { get; set; }
    }

    [Serializable]
    public class UpdateFinishedEventArgs : EventArgs
    {
        public bool IsError { get; set; }
        public bool IsAlreadyUpToDate { get; set; }
        public bool IsUpdated { get; set; }

        /// <summary>
        /// Each file of the source that is newer than the local one: UPDATED once it is in place,
        /// DOWNLOADED for a partial download ("_" + name) left by a cancelled update.
        /// </summary>
        public Dictionary<string, UpdateResult> Result { get; set; } = new Dictionary<string, UpdateResult>();
    }

    /// <summary>
    /// Downloads the definition and patch files that are newer at the update source than in
    /// Installation.DatabasePath. The source is the appSettings value "UpdateSource" of the program's
    /// .config: a folder (relative to the .config's folder) or a file: or http: URL, holding
    /// index.txt ("name version" a line) and the files it names.
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Partial downloads sit in the database folder under "_" + name, so "4.adb" first arrives
        /// as "_4.adb".
        /// </summary>
        private const string PartialPrefix = "_";
        /// <summary>
        /// This counter is static and changed only through Interlocked, so IsRunningUpdate covers
        /// every Updater instance.
        /// </summary>
        private static int _runningCount;

        /// <summary>
        /// CancelUpdate sets this from another thread, and Download reads it only between files.
        /// </summary>
        private volatile bool _isCancelled;

        public event EventHandler<UpdateFinishedEventArgs> UpdateFinished;
        public event EventHandler<UpdateProgressEventArgs> UpdateProgress;

        public static bool IsRunningUpdate
        {
            get { return _runningCount > 0; }
        }

        public bool IsRunning { get; private set; }

        public bool IsCancelled
        {
            get { return _isCancelled; }
        }

        public void CancelUpdate()
        {
            _isCancelled = true;
        }

        /// <summary>
        /// Returns at once. IsRunning and the counter are set before the thread starts, and
        /// UpdateFinished is raised on that background thread.
        /// </summary>
        public void UpdateDatabaseAsync(bool forceDownload)
        {
            IsRunning = true;
            Interlocked.Increment(ref _runningCount);
            new Thread(() => Run(forceDownload)) { IsBackground = true }.Start();
        }

        public void UpdateDatabase()
        {
            IsRunning = true;
            Interlocked.Increment(ref _runningCount);
            Run(false);
        }

        private void Run(bool forceDownload)
        {
            var result = new UpdateFinishedEventArgs();
            try
            {
                Download(forceDownload, result);
            }
            finally
            {
                IsRunning = false;
                Interlocked.Decrement(ref _runningCount);
            }

            // Raised after the finally block, so handlers already see IsRunning as false.
            if (UpdateFinished != null)
                UpdateFinished(this, result);
        }

        private void Download(bool forceDownload, UpdateFinishedEventArgs result)
        {
            var folder = Installation.DatabasePath;
            var partials = new List<string>();
            try
            {
                Directory.CreateDirectory(folder);
                var source = SourceUri();
                var newer = new List<string>();
                using (var client = new WebClient())
                {
                    foreach (var line in client.DownloadString(new Uri(source, "index.txt")).Split('\n'))
                    {
                        var parts = line.Trim().Split(' ');
                        // A line counts only if it has exactly two fields and a bare file name, so
                        // "sub/4.adb 5" is skipped. After that, "4.adb 7" is taken when the local
                        // version is 6 but not when it is 7. A version that is not a number makes
                        // int.Parse throw, which ends the update as an error.
                        if (parts.Length == 2 && parts[0] == Path.GetFileName(parts[0]) &&
                            (forceDownload || int.Parse(parts[1]) > LocalVersion(folder, parts[0])))
                            newer.Add(parts[0]);
                    }

                    if (newer.Count == 0)
                    {
                        result.IsAlreadyUpToDate = true;
                        return;
                    }

                    foreach (var name in newer)
                    {
                        // A file already downloading always finishes first. The partials
                        // downloaded so far stay on disk and are reported as DOWNLOADED under
                        // their "_" names.
                        if (_isCancelled)
                        {
                            foreach (var downloaded in partials)
                                result.Result[downloaded] = UpdateResult.DOWNLOADED;
                            return;
                        }

                        var partial = PartialPrefix + name;
                        partials.Add(partial);
                        client.DownloadFile(new Uri(source, name), Path.Combine(folder, partial));
                        // The percentage counts finished files, not bytes: with 3 files it reads
                        // 33, 66, 100.
                        OnProgress(name, partials.Count * 100 / newer.Count);
                    }
                }

                // Each old file is deleted before its partial is renamed over it, because
                // File.Move does not overwrite.
                foreach (var name in newer)
                {
                    var target = Path.Combine(folder, name);
                    FileOperation.SilentDelete(target);
                    File.Move(Path.Combine(folder, PartialPrefix + name), target);
                    result.Result[name] = UpdateResult.UPDATED;
                }
                result.IsUpdated = true;
            }
            catch (Exception ex)
            {
                // Any failure is logged, the partials started are deleted, and IsError is set;
                // files already moved into place stay replaced.
                Log.Write("Update failed: " + ex.Message);
                foreach (var partial in partials)
                    FileOperation.SilentDelete(Path.Combine(folder, partial));
                result.IsError = true;
            }
        }

        private void OnProgress(string fileName, int percentDone)
        {
            if (UpdateProgress != null)
                UpdateProgress(this, new UpdateProgressEventArgs { FileName = fileName, PercentDone = percentDone });
        }

        /// <summary>The version on disk: a patch counts as its definition file ("4_1.patch": "4.adb").</summary>
        private static int LocalVersion(string folder, string name)
        {
            // The name is cut at the first '_' or '.', and every ".patch" name has at least one of
            // them.
            if (name.EndsWith(".patch"))
                name = name.Substring(0, name.IndexOfAny(new[] { '_', '.' })) + ".adb";
            var file = new DefinitionFile(folder, name);
            // Without an OriginalFileName the local version counts as 0, so any positive listed
            // version is newer.
            return file.OriginalFileName == null ? 0 : file.LocalVersion;
        }

        private static Uri SourceUri()
        {
            var setting = ConfigurationManager.AppSettings["UpdateSource"];
            Uri uri;
            // A missing setting fails TryCreate and then makes Path.Combine throw, which Download
            // reports as an error.
            if (!Uri.TryCreate(setting, UriKind.Absolute, out uri))
                uri = new Uri(Path.GetFullPath(Path.Combine(
                    Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile), setting)));
            // Without the trailing "/", new Uri(source, "index.txt") would replace the source's
            // last segment instead of appending inside it.
            return uri.AbsoluteUri.EndsWith("/") ? uri : new Uri(uri.AbsoluteUri + "/");
        }
    }
}
