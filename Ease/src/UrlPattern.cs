using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ease
{
    /// <summary>
    /// UrlBase is the part the pattern consumed and UrlRemaining the rest; together they make up
    /// the whole URL.
    /// </summary>
    public class UrlMatch
    {
        public string UrlBase;
        public string UrlRemaining;
        public TypedData Parameters = new TypedData();
    }

    /// <summary>
    /// Matches url patterns
    /// </summary>
    public static class UrlPattern
    {
        /// <summary>
        /// Builds an anchored regex from a pattern: letters and digits are literal, "(...)" is a
        /// raw regex group, ":name" or ":name(...)" is a named capture, and everything else is
        /// escaped where needed. Example: "/user/:id" gives ^/user/(?&lt;id&gt;[^/]*).
        /// </summary>
        public static Regex RegexFromString(string str)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("^");
            for (int i=0; i<str.Length; i++)
            {
                // Literal?
                char ch = str[i];
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(ch);
                    continue;
                }

                // Raw regex?
                string regex = SkipRawRegex(str, ref i);
                if (regex != null)
                {
                    sb.AppendFormat("({0})", regex);
                    // Reinspect the current position
                    i--;
                    continue;
                }

                // Parameters?
                if (ch==':')
                {
                    // Skip the :
                    i++;

                    // Collect the name
                    int start = i;
                    while (i< str.Length && char.IsLetterOrDigit(str[i]))
                    {
                        i++;
                    }

                    // Did we get a name?
                    if (i > start)
                    {
                        string name = str.Substring(start, i - start);

                        // Check for raw pattern
                        string pattern = SkipRawRegex(str, ref i);

                        // Default pattern
                        if (pattern == null)
                            pattern = @"[^/]*";

                        sb.AppendFormat("(?<{0}>{1})", name, pattern);
                        // Same correction as for raw groups: i already points past the name or
                        // pattern.
                        i--;
                        continue;

                    }
                    else
                    {
                        // Back up and let normal processing handle it
                        i--;
                    }
                }

                // Unrecognised, escape it if needed
                sb.Append(Regex.Escape(ch.ToString()));

            }

            // A new compiled regex is built on every call to MatchUrlPattern, with no caching.
            return new Regex(sb.ToString(), RegexOptions.IgnoreCase|RegexOptions.Singleline|RegexOptions.Compiled);
        }

        static string SkipRawRegex(string str, ref int i)
        {
            // At EOF?
            if (i >= str.Length)
                return null;

            // Raw pattern?
            if (str[i] != '(')
                return null;

            // Skip it, remembering length
            int start = i;
            // Depth counter: the group closes only at the ')' that balances the first '('.
            int level = 0;
            while (start < str.Length)
            {
                // Escaped '(' or ')'
                if (str[start]=='\\')
                {
                    // Skips a backslash and the character it escapes, so "\(" and "\)" do not
                    // change the depth.
                    start += 2;
                    continue;
                }
                
                // Nested group?
                if (str[start] == '(')
                {
                    level++;
                }

                // End of group?
                if (str[start]==')')
                {
                    level--;
                    if (level==0)
                    {
                        break;
                    }
                }

                // Next
                start++;
            }

            // Return the raw regex
            if (start < str.Length)
            {
                // The text between the outer parentheses; i moves to the character after the ')'.
                string result = str.Substring(i + 1, start - i - 1);
                i = start + 1;
                return result;
            }
            else
                return null;
        }

        /// <summary>
        /// Attempts to match a pattern against a url
        /// </summary>
        /// <param name="pattern">The url patter</param>
        /// <param name="Url">The url to inspect</param>
        /// <returns>The match details if matched, null otherwise</returns>
        public static UrlMatch MatchUrlPattern(string pattern, string Url)
        {
            Regex regex = RegexFromString(pattern);

            Match m = regex.Match(Url);
            if (!m.Success)
            {
                return null;
            }

            // Save the remaining bit of the url
            int len = m.ToString().Length;

            // Work around to make sure the match ended at a '/'
            if (len < Url.Length && Url[len]!='/')
            {
                // The match must end on a segment boundary, so "/api" matches "/api/x" but not
                // "/apix".
                return null;
            }

            // Build new state for matching
            var match = new UrlMatch();

            // Save off any parameters
            GroupCollection matchGroups = m.Groups;
            // Numbered groups, including group 0 and raw "(...)" groups, are skipped; only named
            // parameters are kept.
            foreach (string s2 in regex.GetGroupNames().Where((x) => !char.IsDigit(x[0])))
            {
                match.Parameters.Set<string>(s2, matchGroups[s2].ToString());
            }

            // Store the base url and the remaining bit of url
            match.UrlBase = Url.Substring(0, len);
            match.UrlRemaining=Url.Substring(len);
            return match;
        }

    }
}
