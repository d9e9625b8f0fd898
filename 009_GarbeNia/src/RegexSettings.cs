/*
 * Resolves RegexOptions.Compiled by name once at type initialization, exposing None instead if
 * that name fails to parse.
 */
using System.Text.RegularExpressions;

#region

using Z.Internal.CodeAnalysis;

#endregion

#region

internal static class RegexSettings
{
    private static readonly RegexOptions CompiledOptions;

    static RegexSettings()
    {
        RegexOptions result;
        CompiledOptions = System.Enum.TryParse("Compiled", out result) ? result : RegexOptions.None;
    }

    public static RegexOptions Options => CompiledOptions;
}

#endregion
