using System;

/// <summary>
/// The column formats the SQL Server statements are built from, made once and shared. In them
/// DestinationTable (or B) is the table written to, StagingTable (or A) the staged rows;
/// DbTypeName is the escaped destination column and ColumnName the staged column.
/// </summary>
internal sealed class ColumnSqlFormatters
{
    internal static readonly ColumnSqlFormatters Instance = new ColumnSqlFormatters();

    /// <summary>Kept by the duplicate-key count query once it has made the delegate.</summary>
    internal static Func<ColumnMappingState, string> StagingColumnNameFormatter;

    private static string NullSafeEqual(string left, string right)
    {
        return "(" + left + " = " + right + " OR (" + left + " IS NULL AND " + right + " IS NULL))";
    }

    private static string NullSafeDifferent(string left, string right)
    {
        return "(" + left + " <> " + right + " OR (" + left + " IS NULL AND " + right + " IS NOT NULL) OR (" + left + " IS NOT NULL AND " + right + " IS NULL))";
    }

    private static string KeyJoin(ColumnMappingState i, string formula)
    {
        return "DestinationTable." + i.DbTypeName + " = " + (string.IsNullOrEmpty(formula) ? "StagingTable." + i.ColumnName : formula);
    }

    private static string TemporaryName(ColumnMappingState i)
    {
        return string.IsNullOrEmpty(i.DataTypeName) ? i.SchemaColumn.EscapedName : i.DataTypeName;
    }

    private static string IdentityAware(ColumnMappingState i)
    {
        // SELECT ... INTO copies an identity property; an expression over the column does not.
        var column = "B." + i.SchemaColumn.EscapedName;
        return (i.SchemaColumn.IsIdentity ? column + " * 1" : column) + " AS " + TemporaryName(i);
    }

    // Concurrency and comparison conditions between the destination and the staged row.
    internal string NullSafeEqualityClause(ColumnMappingState i) => NullSafeEqual("DestinationTable." + i.DbTypeName, "StagingTable." + i.ColumnName);
    internal string EqualOrBothNullClause(ColumnMappingState i) => NullSafeEqual("DestinationTable." + i.DbTypeName, "StagingTable." + i.ColumnName);
    internal string EqualOrBothNullCondition(ColumnMappingState i) => NullSafeEqual("DestinationTable." + i.DbTypeName, "StagingTable." + i.ColumnName);
    internal string EqualOrBothNullPredicate(ColumnMappingState i) => NullSafeEqual("DestinationTable." + i.DbTypeName, "StagingTable." + i.ColumnName);
    internal string EqualOrBothNullTest(ColumnMappingState i) => NullSafeEqual("DestinationTable." + i.DbTypeName, "StagingTable." + i.ColumnName);
    internal string NotEqualOrNullMismatchClause(ColumnMappingState i) => NullSafeDifferent("DestinationTable." + i.DbTypeName, "StagingTable." + i.ColumnName);
    internal string NotEqualOrNullMismatchCondition(ColumnMappingState i) => NullSafeDifferent("DestinationTable." + i.DbTypeName, "StagingTable." + i.ColumnName);
    internal string NotEqualOrNullMismatchPredicate(ColumnMappingState i) => NullSafeDifferent("DestinationTable." + i.DbTypeName, "StagingTable." + i.ColumnName);
    internal string NotEqualOrNullMismatchTest(ColumnMappingState i) => NullSafeDifferent("DestinationTable." + i.DbTypeName, "StagingTable." + i.ColumnName);

    // Insert column lists.
    internal string SourceColumnName(ColumnMappingState i) => i.DbTypeName;
    internal string SourceColumnLabel(ColumnMappingState i) => i.DbTypeName;
    internal string StagingColumnName(ColumnMappingState i) => i.ColumnName;

    // Output lists.
    internal string DestinationAliasedColumn(ColumnMappingState i) => "DestinationTable." + i.DbTypeName + " AS " + i.ColumnName;
    internal string DeletedAliasedColumn(ColumnMappingState i) => "DELETED." + i.DbTypeName + " AS " + i.ColumnName;
    internal string InsertedColumnName(ColumnMappingState i) => "INSERTED." + i.DbTypeName + " AS " + i.ColumnName;
    internal string InsertedAliasedColumn(ColumnMappingState i) => "INSERTED." + i.DbTypeName + " AS " + i.ColumnName;

    // The queries that join the staged rows (A) with the destination (B).
    internal string SourceAliasedColumn(ColumnMappingState i) => "B." + i.DbTypeName + " AS " + i.ColumnName;
    internal string SourceAliasSelection(ColumnMappingState i) => "B." + i.DbTypeName + " AS " + i.ColumnName;
    internal string SourceNullSafeMatchClause(ColumnMappingState i) => NullSafeEqual("B." + i.DbTypeName, "A." + i.ColumnName);
    internal string SourceEqualityAssignment(ColumnMappingState i) => "B." + i.DbTypeName + " = A." + i.ColumnName;
    internal string ColumnEqualityPair(ColumnMappingState i) => "B." + i.DbTypeName + " = A." + i.ColumnName;
    internal string ColumnNullSafeEquality(ColumnMappingState i) => NullSafeEqual("B." + i.DbTypeName, "A." + i.ColumnName);

    // Temporary table columns.
    internal string ColumnDefinition(ColumnMappingState i) => i.ColumnName + " " + i.SchemaColumn.TypeDefinition;
    internal string EscapedColumnDefinition(ColumnMappingState i) => i.ColumnName + " " + i.SchemaColumn.TypeDefinition;
    internal string TypedColumnDefinition(ColumnMappingState i) => i.ColumnName + " " + i.SchemaColumn.TypeDefinition;
    internal string IdentityAwareSelection(ColumnMappingState i) => IdentityAware(i);
    internal string IdentityAwareSourceSelection(ColumnMappingState i) => IdentityAware(i);

    // Key joins of each action; a key formula of the action replaces the staged column.
    internal string DestinationStagingAssignment(ColumnMappingState i) => KeyJoin(i, null);
    internal string DestinationAssignmentOverride(ColumnMappingState i) => KeyJoin(i, i.Mapping?.FormulaPrimaryKeyUpdate);
    internal string DestinationCustomAssignment(ColumnMappingState i) => KeyJoin(i, i.Mapping?.FormulaPrimaryKeyDelete);
    internal string DestinationDefaultAssignment(ColumnMappingState i) => KeyJoin(i, i.Mapping?.FormulaPrimaryKeyMerge);
    internal string DestinationFixedAssignment(ColumnMappingState i) => KeyJoin(i, i.Mapping?.FormulaPrimaryKeySynchronize);
    internal string DestinationFixedValueAssignment(ColumnMappingState i) => KeyJoin(i, null);
}
