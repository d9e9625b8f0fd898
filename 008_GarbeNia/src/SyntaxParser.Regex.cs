/*
 * Resolves a RegexOptions value once, at type initialization: Compiled when Enum.TryParse finds
 * that name, otherwise None, then exposes it read-only.
 */
using System;
using System.Text.RegularExpressions;

internal static class RegexSettings
{
    public static RegexOptions CompiledRegexOptions
    {
        get { return compiledRegexOptions; }
    }

    private static readonly RegexOptions compiledRegexOptions;

    #region Constructor

    static RegexSettings()
    {
        RegexOptions options;
        compiledRegexOptions = Enum.TryParse("Compiled", out options) ? options : RegexOptions.None;
    }

    #endregion
}
