/*
 * Uses an explicit stack rather than recursion, so a deep tree can't overflow the call stack. Each
 * folder's files are reported before its subfolders are pushed, and the last subfolder found is
 * visited first. The callback receives the enumerator so it can call AbortEnumerating, which
 * another thread may also call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AvSrvEngine.Util
{
    /// <summary>Walks a folder tree and reports each file that matches the filter.</summary>
    public class FileSystemEnumerator
    {
        private volatile bool _isAborted;

        public List<string> FoldersToSkip = new List<string>();

        public void Enumerate(string folder, Action<FileSystemEnumerator, string> onFileFound, Action<Exception> onError, string filter)
        {
            // The abort flag is reset here, so an abort requested before the call is lost.
            _isAborted = false;
            var folders = new Stack<string>();
            folders.Push(folder);

            while (folders.Count > 0 && !_isAborted)
            {
                var current = folders.Pop();
                if (IsSkipped(current))
                    continue;

                // An error in one folder goes to onError and skips that folder's remaining files
                // and subfolders, and the walk carries on with the others. An exception thrown by
                // onFileFound is caught the same way.
                try
                {
                    foreach (var file in Directory.GetFiles(current, string.IsNullOrEmpty(filter) ? "*" : filter))
                    {
                        if (_isAborted)
                            return;
                        onFileFound(this, file);
                    }

                    foreach (var subFolder in Directory.GetDirectories(current))
                        folders.Push(subFolder);
                }
                catch (Exception ex)
                {
                    onError(ex);
                }
            }
        }

        public void AbortEnumerating()
        {
            _isAborted = true;
        }

        private bool IsSkipped(string folder)
        {
            // Full paths are compared with the trailing separator removed and case ignored, so a
            // skip entry of "C:\Data\" matches "c:\data". Subfolders are pushed only from a folder
            // that was listed, so skipping a folder skips its whole subtree.
            var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            return FoldersToSkip.Any(skip => !string.IsNullOrEmpty(skip) &&
                string.Equals(Path.GetFullPath(skip).TrimEnd(Path.DirectorySeparatorChar), full, StringComparison.OrdinalIgnoreCase));
        }
    }
}
