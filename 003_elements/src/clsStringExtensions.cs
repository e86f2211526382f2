/*
 * Extension methods for ordinal, case-insensitive string matching: ReplaceNoCase rebuilds the
 * string around each match, and ContainsNoCase and EndsWithAnyNoCase are single yes/no tests.
 */
using System;

namespace elements
{
    /// <summary>
    /// Case-insensitive string helpers used on snapshot paths and registry names, which come in
    /// any casing.
    /// </summary>
    public static class clsStringExtensions
    {
        /// <summary>
        /// Replaces every occurrence of lsOld, compared without regard to case, with lsNew.
        /// </summary>
        public static string ReplaceNoCase(this string lsValue, string lsOld, string lsNew)
        {
            // An empty lsOld would match at every position without advancing, so null or empty
            // input is returned as is.
            if (string.IsNullOrEmpty(lsValue) || string.IsNullOrEmpty(lsOld))
            {
                return lsValue;
            }
            var loBuilder = new System.Text.StringBuilder();
            int liStart = 0;
            int liFound = lsValue.IndexOf(lsOld, StringComparison.OrdinalIgnoreCase);
            while (liFound >= 0)
            {
                loBuilder.Append(lsValue, liStart, liFound - liStart);
                loBuilder.Append(lsNew);
                // The search resumes after the match, so inserted text is never rescanned, e.g.
                // "aA" with "a" replaced by "aa" gives "aaaa".
                liStart = liFound + lsOld.Length;
                liFound = lsValue.IndexOf(lsOld, liStart, StringComparison.OrdinalIgnoreCase);
            }
            // Appends the text after the last match, or the whole string when nothing matched.
            loBuilder.Append(lsValue, liStart, lsValue.Length - liStart);
            return loBuilder.ToString();
        }

        public static bool ContainsNoCase(this string lsValue, string lsPart)
        {
            return lsValue.IndexOf(lsPart, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns true at the first matching ending; an empty array gives false.
        /// </summary>
        public static bool EndsWithAnyNoCase(this string lsValue, string[] lsEndings)
        {
            foreach (string lsEnding in lsEndings)
            {
                if (lsValue.EndsWith(lsEnding, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
