/*
 * Looks up RegexOptions.Compiled by name once, when the type initializes, and hands it out,
 * falling back to RegexOptions.None if parsing fails.
 */
using System;
using System.Text.RegularExpressions;

internal static class RegexOptionsHolder
{
    private static readonly RegexOptions? TryCompiled;
    static RegexOptionsHolder()
    {
        TryCompiled = Enum.TryParse<RegexOptions>("Compiled", out var compiled) ? compiled : null;
    }

    public static RegexOptions CompiledOptions
    {
        // A failed parse left TryCompiled null, so callers receive None instead.
        get { return TryCompiled != null ? TryCompiled.Value : RegexOptions.None; }
    }
}
