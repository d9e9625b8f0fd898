/*
 * Adds a string extension that replaces only the first occurrence of a substring, and returns the
 * text unchanged when the substring is absent.
 */
using System;

namespace Z.EntityFramework.Extensions.Internal
{
    public static class StringExtensionMethods
    {
        public static string ReplaceFirst(this string text, string search, string replace)
        {
            int i = text.IndexOf(search);
            if (i < 0)
            {
                return text;
            }

            // Example: "a-b-c" with search "-" and replace "+" gives i=1, which yields "a+b-c".
            return text.Substring(0, i) + replace + text.Substring(i + search.Length);
        }
    }
}
