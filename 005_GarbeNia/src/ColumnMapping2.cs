using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// A column mapping resolved for one operation: where the value comes from (Accessor), the
/// destination column, the names used in SQL, and the per-action flags.
/// </summary>
internal class ColumnMapping2
{
    internal IAccessor Accessor;
    internal Column DestinationColumn;
    internal ColumnMappingDirectionType Direction;
    internal ColumnMapping Mapping;

    /// <summary>The destination column name as the table reports it.</summary>
    internal string DestinationName;

    /// <summary>The destination column name escaped for the provider.</summary>
    internal string DestinationEscapedName;

    /// <summary>
    /// The name the column takes in the staging table and in the output: the mapping's destination
    /// alias when one is set, else the escaped destination name.
    /// </summary>
    internal string StagingName;

    internal string Collation;

    internal bool IsPrimaryKey;
    internal bool IsIdentity;
    internal bool IsAutoMapped;
    internal bool IsSourceCaseSensitive;
    internal bool IsDestinationCaseSensitive;

    /// <summary>The technical row-index column added for the staging table.</summary>
    internal bool IsTechnicalIdentity;

    internal bool IgnoreOnInsert;
    internal bool IgnoreOnUpdate;
    internal bool IgnoreOnMergeInsert;
    internal bool IgnoreOnMergeUpdate;
    internal bool IgnoreOnSynchronizeInsert;
    internal bool IgnoreOnSynchronizeUpdate;

    internal bool CoalesceOnUpdate;
    internal bool CoalesceOnMergeUpdate;
    internal bool CoalesceOnSynchronizeUpdate;
    internal bool CoalesceDestinationOnUpdate;
    internal bool CoalesceDestinationOnMergeUpdate;
    internal bool CoalesceDestinationOnSynchronizeUpdate;

    /// <summary>
    /// The name of the value in the source: the technical index column sets it; otherwise it is
    /// the accessor's member path (or the destination name when there is no accessor).
    /// </summary>
    internal string SourceName
    {
        get { return sourceName ?? (Accessor != null ? Accessor.ToString() : DestinationName); }
        set { sourceName = value; }
    }
    private string sourceName;

    /// <summary>Marked by ColumnStagingTableFormulaExpression: the staging value comes from the mapping's formula.</summary>
    internal bool UseStagingTableFormula;

    /// <summary>SQL Server Compact: the column's position in the unique index used to seek rows.</summary>
    internal int? IndexOrdinal;

    /// <summary>The name of the command parameter bound to this column (array-bound providers).</summary>
    internal string ParameterName;

    /// <summary>True when the source supplies a value for this column (every direction but the output ones).</summary>
    internal bool UseBulkColumn
    {
        get { return Direction != ColumnMappingDirectionType.Output && Direction != ColumnMappingDirectionType.FormulaOutput; }
    }

    /// <summary>True when the database makes the value: identity, or a column that cannot be updated (computed, row version).</summary>
    internal bool IsValueGenerated
    {
        get { return DestinationColumn != null && (DestinationColumn.IsIdentity || !DestinationColumn.IsUpdatable); }
    }

    /// <summary>True for a column an update sets: one the source supplies that is neither a key nor generated.</summary>
    internal bool IsUpdateByColumn
    {
        get { return UseBulkColumn && !IsPrimaryKey && !IsIdentity && !IsTechnicalIdentity && !IsValueGenerated; }
    }

    /// <summary>The caller marked the mapping optional: a missing destination column drops it instead of failing.</summary>
    internal bool IsOptional
    {
        get { return Mapping != null && Mapping.IsOptional; }
    }

    /// <summary>A copy whose staging name is the destination name plus the suffix the output readers look for.</summary>
    internal ColumnMapping2 WithOutputSuffix(string suffix)
    {
        var copy = (ColumnMapping2)MemberwiseClone();
        copy.StagingName = DestinationName + suffix;
        return copy;
    }
}
