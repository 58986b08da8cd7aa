using System.IO;
using System.Linq;

namespace AvUpdate
{
    public static class Diff
    {
        /// <summary>
        /// Patches a signature file (a signature a line): each "+" line of the patch is added to the
        /// target, and each "-" line is removed from it.
        /// </summary>
        public static void Patch(string targetFile, string patchFile)
        {
            var patch = File.ReadAllLines(patchFile);
            var removed = patch.Where(l => l.StartsWith("-")).Select(l => l.Substring(1)).ToList();
            var added = patch.Where(l => l.StartsWith("+")).Select(l => l.Substring(1));

            var lines = File.ReadAllLines(targetFile).Where(l => !removed.Contains(l)).Concat(added).ToList();
            File.WriteAllLines(targetFile, lines);
        }
    }
}
