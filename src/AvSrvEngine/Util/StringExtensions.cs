using System.Text.RegularExpressions;

namespace AvSrvEngine.Util
{
    public static class StringExtensions
    {
        /// <summary>Shortens a path to at most maxLength characters by putting "..." in its middle.</summary>
        public static string SquashPath(this string path, int maxLength)
        {
            if (path == null || path.Length <= maxLength)
                return path;

            const string ellipsis = "...";
            var tail = (maxLength - ellipsis.Length) / 2;
            var head = maxLength - ellipsis.Length - tail;
            return path.Substring(0, head) + ellipsis + path.Substring(path.Length - tail);
        }

        /// <summary>Matches the whole text against a mask in which * stands for any run and ? for one character.</summary>
        public static bool IsWildcardMatch(this string text, string pattern)
        {
            if (text == null || pattern == null)
                return false;
            var regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
