/*
 * String-array helpers for parsing INI values: trimming every entry, splitting and trimming a list
 * in one step, and an exact-match search.
 */
using System;

namespace Zendatia.Mdf4
{
    public static class Extensions
    {
        /// <summary>
        /// Returns a new array and leaves the input untouched; null stays null. With
        /// RemoveEmptyEntries, entries that are empty after trimming are dropped, so [" a ", " ",
        /// "b"] gives ["a", "b"]. Any other option keeps positions and gives ["a", "", "b"].
        /// </summary>
        public static string[] Trim(this string[] strings, StringSplitOptions options = StringSplitOptions.None)
        {
            if (strings == null)
                return null;
            var trimmed = new string[strings.Length];
            if (options == StringSplitOptions.RemoveEmptyEntries)
            {
                var length = 0;
                for (var i = 0; i < strings.Length; i++)
                {
                    var s = strings[i].Trim();
                    if (!string.IsNullOrEmpty(s))
                        trimmed[length++] = s;
                }
                if (trimmed.Length > length)
                    Array.Resize(ref trimmed, length);
            }
            else
            {
                for (var i = 0; i < strings.Length; i++)
                    trimmed[i] = strings[i].Trim();
            }
            return trimmed;
        }

        /// <summary>
        /// A null input gives null. An empty input gives one empty entry unless RemoveEmptyEntries
        /// is passed.
        /// </summary>
        public static string[] SplitNames(this string input, char sep, StringSplitOptions options = StringSplitOptions.None)
        {
            string[] names = null;
            if (input != null)
            {
                names = input.Split(sep);
                if (names != null)
                    names = names.Trim(options);
            }
            return names;
        }

        /// <summary>
        /// Uses ordinal equality, so case matters. A null list gives false.
        /// </summary>
        public static bool Contains(this string[] list, string search)
        {
            if (list != null)
                for (var i = 0; i < list.Length; i++)
                    if (list[i] == search)
                        return true;
            return false;
        }
    }
}
