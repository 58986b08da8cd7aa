using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AvSrvEngine.Util;

namespace AvSrvEngine
{
    /// <summary>
    /// The black and white lists of list.bwl in the definitions folder: one entry a line, "B " or
    /// "W " followed by a file name, path or mask.
    /// </summary>
    public static class SpecialFiles
    {
        private static List<string> _black = new List<string>();
        private static List<string> _white = new List<string>();

        public static void Load(string path)
        {
            var lines = File.ReadAllLines(path).Where(l => l.Length > 2 && l[1] == ' ').ToList();
            _black = lines.Where(l => char.ToUpperInvariant(l[0]) == 'B').Select(l => l.Substring(2).Trim()).ToList();
            _white = lines.Where(l => char.ToUpperInvariant(l[0]) == 'W').Select(l => l.Substring(2).Trim()).ToList();
        }

        public static bool IsOnBlackList(string fileName)
        {
            return IsOnList(_black, fileName);
        }

        public static bool IsOnWhiteList(string fileName)
        {
            return IsOnList(_white, fileName);
        }

        private static bool IsOnList(List<string> list, string fileName)
        {
            return list.Any(entry => fileName.IsWildcardMatch(entry) || Path.GetFileName(fileName).IsWildcardMatch(entry));
        }
    }
}
