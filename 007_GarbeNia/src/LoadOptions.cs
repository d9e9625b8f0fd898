using System.Collections.Generic;

/// <summary>
/// Class LoadOptions.
/// </summary>
internal class LoadOptions
{
    /// <summary>
    /// The names
    /// </summary>
    public List<string> Names;

    /// <summary>
    /// Whether null values are included
    /// </summary>
    public bool IncludeNulls;

    /// <summary>
    /// Whether names are case sensitive
    /// </summary>
    public bool CaseSensitive;

    /// <summary>
    /// The prefix
    /// </summary>
    public string Prefix;
}
