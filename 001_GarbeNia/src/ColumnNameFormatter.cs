using GarbeNia;

/// <summary>
/// Builds the per-column conditions that join the destination table to the staging table in the
/// generated SQL (aliases DestinationTable and StagingTable). Both forms treat two NULLs as equal.
/// </summary>
internal static class ColumnNameFormatter
{
    /// <summary>The column holds the same value on both sides.</summary>
    public static string FormatAndCondition(ColumnMapping2 column)
    {
        return "(DestinationTable." + column.EscapedName + " = StagingTable." + column.StagingName
            + " OR (DestinationTable." + column.EscapedName + " IS NULL AND StagingTable." + column.StagingName + " IS NULL))";
    }

    /// <summary>The column holds different values on the two sides.</summary>
    public static string FormatOrCondition(ColumnMapping2 column)
    {
        return "(DestinationTable." + column.EscapedName + " <> StagingTable." + column.StagingName
            + " OR (DestinationTable." + column.EscapedName + " IS NULL AND StagingTable." + column.StagingName + " IS NOT NULL)"
            + " OR (DestinationTable." + column.EscapedName + " IS NOT NULL AND StagingTable." + column.StagingName + " IS NULL))";
    }
}
