namespace Z.EntityFramework.Plus;

/// <summary>
/// Exposes the settings for the WhereContains and WhereNotContains methods
/// </summary>
public static class WhereContainsManager
{
    /// <summary>
    /// Threshold on the product of key count and value count, compared with a strict greater-than.
    /// </summary>
    private static int minValuesForWhereBulk = 4000;
    /// <summary>
    /// This threshold applies only to SQL Server and only to single-key list Contains. It is
    /// compared inclusively, so a count equal to it is still passed as a parameter.
    /// </summary>
    private static int containsMaxItemsForParameters = 200;
    /// <summary>
    /// Gets or sets a value indicating whether to switch to a where bulk contains when needed.
    /// </summary>
    /// <value>
    /// <c>true</c> if [use where bulk smart]; otherwise, <c>false</c>.
    /// </value>
    public static bool UseWhereBulkSmart { get; set; }

    /// <summary>
    /// Disables the resolution into a list contains and uses a chain of equality comparisons instead.
    /// </summary>
    public static bool DisableWhereContainsResolution { get; set; }

    /// <summary>With SQL Server, the values are passed as a parameter when their count does not exceed this value; above it, they are embedded as a constant list.</summary>
    public static int ContainsMaxItemsForParameters
    {
        get => containsMaxItemsForParameters;

        set => containsMaxItemsForParameters = value;
    }

    /// <summary>When UseWhereBulkSmart is true, uses WhereBulk if the total number of values to retrieve is bigger than this value.</summary>
    public static int MinValuesForWhereBulk
    {
        get => minValuesForWhereBulk;

        set => minValuesForWhereBulk = value;
    }
}
