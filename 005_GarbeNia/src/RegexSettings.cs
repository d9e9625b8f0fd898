/*
 * Resolves the Compiled RegexOptions flag by name once, in the static constructor, falling back to
 * None when parsing fails.
 */
using System;
using System.Text.RegularExpressions;

internal static class RegexSettings
{
    private static readonly RegexOptions DefaultOptionsValue;
    static RegexSettings() { DefaultOptionsValue = Enum.TryParse("Compiled", out RegexOptions options) ? options : RegexOptions.None; }
    public static RegexOptions DefaultOptions => DefaultOptionsValue;
}
