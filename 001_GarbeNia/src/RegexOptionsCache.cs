/*
 * Holds a RegexOptions value that is resolved once, when the type initializes, and returns it
 * unchanged on every read.
 */
using System.Text.RegularExpressions;

using System;

internal static class RegexOptionsCache
{
    private static readonly System.Text.RegularExpressions.RegexOptions compiledOptions;

    static RegexOptionsCache()
    {
	    RegexOptions regexOptions;
        // Parsing by name gives zero (RegexOptions.None) if no member named Compiled exists.
        compiledOptions = (System.Text.RegularExpressions.RegexOptions)(!Enum.TryParse("Compiled", out regexOptions) ? 0 : (int)regexOptions);
    }

    public static RegexOptions CompiledOptions
    {
        get
        {
            return compiledOptions;
        }
    }
}
