/*
 * A plain data holder for a token list, cache and strictness flags, and a prefix.
 */
using System.Collections.Generic;

internal class NumericConstants
{
    public List<string> Tokens;
    public bool IsCached;
    public bool IsStrict;
    public string Prefix;
}
