using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// A resolved column mapping of one operation: where the value is read (Accessor), which
/// destination column it goes to, its names in the generated SQL and in the staging table, and
/// how each action treats it.
/// </summary>
internal class ColumnMapping2
{
    /// <summary>The mapping the user configured, when the column comes from one.</summary>
    public ColumnMapping ColumnMapping;
    public Accessor Accessor;
    public Column DestinationColumn;
    public ColumnMappingDirectionType Direction;

    /// <summary>The destination column's plain name, as result tables and readers name it.</summary>
    public string Name;
    /// <summary>The destination column's name as written in SQL (quoted for the provider).</summary>
    public string DestinationName;
    /// <summary>The name of the value in the staging table or command parameters.</summary>
    public string StagingName;
    public string ColumnNameSource;
    public string OutputName;
    public string DefaultValueSql;
    public string FormulaInsert;
    public string DestinationDataType;
    public string ColumnAttributeName;
    public object DestinationNameEscapeType;
    public List<string> FormulaParameterNames = new List<string>();

    /// <summary>The destination column's SQL Server type and scale, as the SQL Server builders write them.</summary>
    public System.Data.SqlDbType SqlDbType => (System.Data.SqlDbType)DestinationColumn.DbType;
    public int Scale => DestinationColumn.Scale;

    public int Ordinal;
    public int SourceOrdinal;
    public int OrdinalIndex = -1;

    public bool IsPrimaryKey;
    public bool IsIdentity;
    public bool IsOptional;
    public bool IsReadOnly;
    public bool IsComputed;
    public bool IsIgnored;
    public bool IsAutoMapped;
    public bool IsDapperPlusGeneratedIndex;
    public bool HasMaxLength;
    public bool CaseSensitiveSource;
    public bool CaseSensitiveDestination;
    public bool IgnoreOnSynchronizeInsertFromExpression;
    public bool IgnoreOnSynchronizeUpdateFromExpression;

    public bool IgnoreOnInsert;
    public bool IgnoreOnUpdate;
    public bool IgnoreOnMergeInsert;
    public bool IgnoreOnMergeUpdate;
    public bool IgnoreOnSynchronizeInsert;
    public bool IgnoreOnSynchronizeUpdate;

    public bool IsDefaultValue;
    public bool IsMergeDefaultValue;
    public bool IsSynchronizeDefaultValue;

    public bool IsUpdateToDestination;
    public bool IsUpdateToStaging;
    public bool IsMergeUpdateToDestination;
    public bool IsMergeUpdateToStaging;
    public bool IsSynchronizeUpdateToDestination;
    public bool IsSynchronizeUpdateToStaging;

    public bool UseCoalesceOnUpdate;
    public bool UseCoalesceDestinationOnUpdate;
    public bool UseCoalesceOnMergeUpdate;
    public bool UseCoalesceDestinationOnMergeUpdate;
    public bool UseCoalesceOnSynchronizeUpdate;
    public bool UseCoalesceDestinationOnSynchronizeUpdate;

    public bool IsOnMergeInsertInputExpression;
    public bool IsOnMergeUpdateInputExpression;
    public bool IsOnSynchronizeInsertInputExpression;
    public bool IsOnSynchronizeUpdateInputExpression;
}
