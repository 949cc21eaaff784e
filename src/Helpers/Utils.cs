/*
 * Scans text for URI-like substrings and returns each distinct match once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obralio.PuTTY.Helpers
{
    internal static class Utils
    {
        /// <summary>
        /// IgnorePatternWhitespace makes the line breaks in the pattern insignificant; one branch
        /// takes scheme-and-// forms, the other tel and callto numbers with optional ;name=value
        /// parameters.
        /// </summary>
        private static readonly Regex UriScanner = new Regex(@"(
(http|ftp|ftps|https|mailto|bitcoin|callto|maps|mms):\/\/[\w\-_]+(\.[\w\-_]+)*([\w\-\.,@?^=%&:/~\+#]*[\w\-\@?^=%&/~\+#])?
|(tel|callto):(\+[\d\-\.\(\)]*\d[\d\-\.\(\)]*|[\da-z*#\-\.\(\)]*[\da-z\*#][\da-z*#\-\.\(\)]*)(;[a-z-]+=[a-z\.\[\]/:&\+\$%\d]+)*
)", RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase);

        public static IEnumerable<string> ExtractUris(this string text)
        {
            var result = new List<string>();
            var matches = UriScanner.Match(text);

            while (matches.Success)
            {
                result.Add(matches.Value);
                matches = matches.NextMatch();
            }

            // Distinct drops repeated matches, comparing case-sensitively, so links differing only
            // in case are both kept.
            return result.Distinct();
        }
    }
}
