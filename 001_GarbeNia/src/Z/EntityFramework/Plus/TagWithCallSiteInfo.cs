namespace Z.EntityFramework.Plus;

/// <summary>
/// Manage the callSiteInformation object by the TagWith method.
/// </summary>
public class TagWithCallSiteInfo
{
    /// <summary>
    /// File path
    /// </summary>
    public string FilePath { get; set; } = null!;

    /// <summary>
    /// Line number
    /// </summary>
    public int LineNumber { get; set; }
}
