/*
 * Extension helpers for strings: null-or-empty checks, membership tests with optional
 * case-insensitive current-culture comparison, taking the tail of a string, simple path splitting
 * and joining, word counting and a digits-only check. Each fixed-arity In overload packs its
 * arguments into an array and calls the enumerable overload.
 */
namespace BellaRa
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class StringExtension
    {
        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        public static bool In(this string str, IEnumerable<string> values, bool caseSensitive = true)
        {
            return values.Contains(str, caseSensitive ? StringComparer.CurrentCulture : StringComparer.CurrentCultureIgnoreCase);
        }

        public static bool In(this string str, string val1, string val2, bool caseSensitive = true)
        {
            return str.In(new[] { val1, val2 }, caseSensitive);
        }

        public static bool In(this string str, string val1, string val2, string val3, bool caseSensitive = true)
        {
            return str.In(new[] { val1, val2, val3 }, caseSensitive);
        }

        public static bool In(this string str, string val1, string val2, string val3, string val4, bool caseSensitive = true)
        {
            return str.In(new[] { val1, val2, val3, val4 }, caseSensitive);
        }

        public static bool In(this string str, string val1, string val2, string val3, string val4, string val5, bool caseSensitive = true)
        {
            return str.In(new[] { val1, val2, val3, val4, val5 }, caseSensitive);
        }

        /// <summary>
        /// Returns the last count characters. Null or empty input comes back as given, a count of
        /// at least the length returns the whole string, and a negative count throws.
        /// </summary>
        public static string Right(this string str, int count)
        {
            if (count < 0)
            {
                throw new ArgumentException("Negative count");
            }

            if (IsNullOrEmpty(str))
            {
                return str;
            }

            if (str.Length <= count)
            {
                return str;
            }

            return str.Substring(str.Length - count);
        }

        /// <summary>
        /// Trailing separators are trimmed first. An extension is taken only when the last dot
        /// comes after the last separator: "C:\dir\file.tar.gz" gives "C:\dir", "file.tar" and
        /// "gz", and "readme" gives "", "readme" and "".
        /// </summary>
        public static (string Folder, string FileName, string Extension) SplitPath(this string str)
        {
            str = str.TrimEnd('\\', '/');
            var val = str.LastIndexOfAny(new[] { '\\', '/' });
            var extension = str.LastIndexOf(".");
            var folder = val >= 0 ? str.Substring(0, val) : "";

            var ext = extension > val ? str.Substring(extension + 1) : "";

            var filename = str.Substring(val >= 0 ? folder.Length + 1 : 0, str.Length - folder.Length - ext.Length - (val >= 0 ? 1 : 0) - (ext.Length > 0 ? 1 : 0));

            return (folder, filename, ext);
        }

        /// <summary>
        /// Always joins with a backslash, whatever separator the input uses.
        /// </summary>
        public static string AppendPath(this string str, string secondPart)
        {
            str = str.TrimEnd('\\', '/');
            return str + "\\" + secondPart;
        }

        public static bool HasValue(this string str)
        {
            return !IsNullOrEmpty(str);
        }

        public static int WordCount(this string str)
        {
            // Spaces and the listed punctuation all split words, and empty pieces are dropped, so
            // "Hi!  there." counts 2.
            return str.Split(new[] { ' ', '.', '?', '!', ';', ':', '(', ')' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        public static bool IsInteger(this string str)
        {
            // Accepts only ASCII digits, with no sign or separators. An empty string gives false.
            return str.Any() && !str.Where(i => i < '0' || i > '9').Any();
        }
    }
}
