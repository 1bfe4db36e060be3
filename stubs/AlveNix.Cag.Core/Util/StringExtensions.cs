// Stand-in for the core's string helpers: SQL LIKE matching and regular-expression matching.
using System.Text.RegularExpressions;

namespace AlveNix.Cag.Core.Util
{
    public static class StringExtensions
    {
        /// <summary>SQL LIKE, ignoring case: % matches any run of characters, _ any one character.</summary>
        public static bool Like(this string value, string pattern)
        {
            if (value == null || pattern == null)
                return false;
            var regex = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        /// <summary>Whether the regular expression matches somewhere in the string.</summary>
        public static bool Matches(this string value, string pattern, RegexOptions options)
        {
            return Regex.IsMatch(value, pattern, options);
        }
    }
}
