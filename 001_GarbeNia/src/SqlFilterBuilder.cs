/// <summary>
/// Builds key comparison clauses with named parameters, taking nullable columns into account.
/// </summary>
internal static class SqlFilterBuilder
{
    /// <summary>
    /// Builds a clause that matches the column against its parameter, treating two nulls as equal.
    /// </summary>
    public static string BuildEqualityClause(ColumnMapping2 mapping)
    {
        // A null Column counts as non-nullable, so the plain comparison is used.
        if (mapping.Column != null && mapping.Column.IsNullable)
        {
            // SQL "=" yields unknown when either side is null, so the IS NULL pair is needed to
            // make two nulls match.
            return $"(({mapping.EscapedName} = :{mapping.StagingName}) OR ({mapping.EscapedName} IS NULL AND :{mapping.StagingName} IS NULL))";
        }

        return string.Concat("", mapping.EscapedName, " = :", mapping.StagingName);
    }

    /// <summary>
    /// Builds a clause that matches when the column differs from its parameter, treating a single null as a difference.
    /// </summary>
    public static string BuildInequalityClause(ColumnMapping2 mapping)
    {
        if (mapping.Column != null && mapping.Column.IsNullable)
        {
            // With "<>" alone a null on one side yields unknown and the row is missed, so both
            // one-sided null cases are added; two nulls never count as different.
            return $"(({mapping.EscapedName} <> :{mapping.StagingName}) OR ({mapping.EscapedName} IS NULL AND :{mapping.StagingName} IS NOT NULL) OR ({mapping.EscapedName} IS NOT NULL AND :{mapping.StagingName} IS NULL))";
        }

        return string.Concat("", mapping.EscapedName, " <> :", mapping.StagingName);
    }
}
