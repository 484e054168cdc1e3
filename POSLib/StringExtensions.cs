/*
 * Extension methods for strings: date parsing with the invariant culture, removal of one whole
 * prefix or suffix, splitting on a string separator, whitespace removal and title casing.
 */
using System;
using System.Globalization;
using System.Linq;

namespace POSLib
{
    public static class StringExtensions
    {
        /// <summary>
        /// Reads the ISO dates the web client sends, e.g. "2024-05-17T10:00:00".
        /// </summary>
        public static DateTime ToDateTime(this string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        public static string TrimEnd(this string text, string suffix)
        {
            // Removes one occurrence only, so "a.txt.txt" with ".txt" gives "a.txt"; an empty
            // suffix returns the text unchanged.
            return suffix != "" && text.EndsWith(suffix) ? text.Substring(0, text.Length - suffix.Length) : text;
        }

        public static string TrimStart(this string text, string prefix)
        {
            return prefix != "" && text.StartsWith(prefix) ? text.Substring(prefix.Length) : text;
        }

        public static string[] Split(this string text, string separator)
        {
            return text.Split(new[] { separator }, StringSplitOptions.None);
        }

        public static string RemoveWhitespaces(this string text)
        {
            return new string(text.Where(c => !Char.IsWhiteSpace(c)).ToArray());
        }

        public static string ToTitleCase(this string text)
        {
            // Lowercasing first matters because ToTitleCase leaves all-capital words as they are;
            // "JOHN SMITH" becomes "John Smith".
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLower());
        }
    }
}
