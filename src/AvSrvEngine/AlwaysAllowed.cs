using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AvSrvEngine.Util;
using Setup;

namespace AvSrvEngine
{
    /// <summary>Files and masks the user always allows: one entry a line.</summary>
    public class AlwaysAllowed
    {
        private static readonly string KeptPath = Path.Combine(Installation.AppData, "alwaysallowed.list");

        public List<AlwaysAllowedItem> Items { get; private set; }

        /// <summary>Reads the list at path, or the kept list when path is null; a missing file gives an empty list.</summary>
        public static AlwaysAllowed Load(string path)
        {
            path = path ?? KeptPath;
            var lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            return new AlwaysAllowed
            {
                Items = lines.Where(l => l.Trim().Length > 0).Select(l => new AlwaysAllowedItem(l.Trim())).ToList()
            };
        }

        public void SaveContent()
        {
            File.WriteAllLines(KeptPath, Items.Select(i => i.Path));
        }

        /// <summary>Removes the list file at path (the kept one when null); true when it is gone.</summary>
        public bool EraseFromDisk(string path)
        {
            return FileOperation.SilentDelete(path ?? KeptPath);
        }
    }

    public class AlwaysAllowedItem
    {
        public AlwaysAllowedItem(string path)
        {
            Path = path;
        }

        /// <summary>A file path or a mask.</summary>
        public string Path { get; private set; }

        public bool Match(string fileName)
        {
            return string.Equals(Path, fileName, StringComparison.OrdinalIgnoreCase) || fileName.IsWildcardMatch(Path);
        }
    }
}
