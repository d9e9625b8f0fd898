using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// The state one run of a BulkOperation works on: the destination table and its schema, the
/// source iterator, and the column mappings sorted into the lists that each action and provider
/// reads.
/// </summary>
internal class MappingContext
{
    public Table DestinationTable;
    public object SharedMappings;
    public object SharedOptions;
    public object SharedState;
    public AccessorIteratorBase Source;
    public System.Collections.Concurrent.ConcurrentDictionary<string, string> TemporaryTables = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

    public string ConnectionString;
    public string DestinationTableName;
    public string EscapedDestinationTableName;
    public string LocalSchemaCacheKey;
    public string SchemaCacheKey;
    public string SchemaName;

    public int ArrayBindCount;
    public int BatchSize;
    public int CommandTimeout;

    public bool AllowConcurrency;
    public bool CheckConcurrency;
    public bool DestinationCaseSensitive => !IsDestinationCaseInsensitive;
    public bool DisableMergeTable;
    public bool HasCustomKey;
    public bool HasInsertFormula;
    public bool HasOutputDataTable;
    public bool HasOutputValues;
    public bool IsDestinationTableNameEscaped;
    public bool UseMicrosoftDataSqlClient;
    public bool SqlServerProviderProbed;
    public bool UseNullDefaultValueResolution;
    public bool IgnoreOutputDeleted;
    public bool IsColumnsPrimaryKeyResolved;
    public bool IsDestinationCaseInsensitive;
    public bool IsKeyEncrypted;
    public bool IsLocalFunctionCall;
    public bool IsSourceCaseInsensitive;
    public bool KeepResultTable;
    public bool RequiresOutput;
    public bool RequiresSelectOutput;
    public bool SourceCaseSensitive => !IsSourceCaseInsensitive;
    public bool UseIndexTracking;
    public bool UseLocalFunction;
    public bool UseOutput;
    public bool UseDestinationColumns;
    public bool UseTempDB;

    public List<ColumnMapping2> AuditColumnMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> AuditColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> AuditExcludedMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> AuditIncludedMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> AuditInsertColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> BulkCopyMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnLookupExpressionMerge = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnLookupExpressionMergeWithNull = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> InsertedOutputColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeletedOutputColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnsAudit = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnsAuditInsert = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnsCompare = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnsToAudit = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnsToOperate = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnsToOperateUpdate = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnSubset = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnSynchronizeMatchedAndNames = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnSynchronizeMatchedAndOneNotNames = new List<ColumnMapping2>();
    public List<ColumnMapping2> CompleteMergeMatchedAndConditionNames = new List<ColumnMapping2>();
    public List<ColumnMapping2> CompleteMergeMatchedAndOneNotConditionNames = new List<ColumnMapping2>();
    public List<ColumnMapping2> CompleteSynchronizeMatchedAndConditionNames = new List<ColumnMapping2>();
    public List<ColumnMapping2> CompleteSynchronizeMatchedAndOneNotConditionNames = new List<ColumnMapping2>();
    public List<ColumnMapping2> CompleteUpdateMatchedAndConditionNames = new List<ColumnMapping2>();
    public List<ColumnMapping2> CompleteUpdateMatchedAndOneNotConditionNames = new List<ColumnMapping2>();
    public List<ColumnMapping2> ConcurrencyColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> ConstantMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> DataReaderColumnMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeleteKeyColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeleteMatchColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeleteMatchedAndConditionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeleteMatchedAndOneNotConditionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeleteMatchTargetMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeleteMatchTargetMappingsOr = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeleteMismatchColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeleteTemporaryColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeleteValueChangedColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeleteValueUnchangedColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> DestinationColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> DestinationInsensitiveMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> DestinationMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> DestinationNameMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> DestinationOrdinalMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> DestinationSensitiveMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> ExpressionMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> FactoryMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> FilterColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> FilteredMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> FormulaMappings = new List<ColumnMapping2>();
    public List<ColumnMapping> Mappings = new List<ColumnMapping>();
    public List<ColumnMapping2> MergeMatchedAndConditionExpressionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> MergeMatchedAndOneNotConditionExpressionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> UpdateMatchedAndConditionExpressionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> UpdateMatchedAndOneNotConditionExpressionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeleteMatchedAndConditionExpressionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> DeleteMatchedAndOneNotConditionExpressionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> SynchronizeMatchedAndConditionExpressionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> SynchronizeMatchedAndOneNotConditionExpressionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> SynchronizeDeleteKeyExpressionColumns = new List<ColumnMapping2>();
    public List<DataColumn> UnlockedReadOnlyColumns = new List<DataColumn>();
    public List<ColumnMapping2> IdentityColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> InputMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> InsertAuditColumnMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> InsertColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> InsertColumnsWithIdentity = new List<ColumnMapping2>();
    public List<ColumnMapping2> NameMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> InsertIdentityColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> OrdinalMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> InsertTargetMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> KeyMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> MappingColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> MappingPrimaryKeys = new List<ColumnMapping2>();
    public List<ColumnMapping2> MappingTemplateColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> MatchedAndColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> MatchedAndConditionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> MatchedOrConditionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> MatchTargetMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> MergeInsertCustomColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> MergeInsertCustomColumnsValue = new List<ColumnMapping2>();
    public List<ColumnMapping2> MergeMatchColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> MergeMatchedAndConditionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> MergeMatchedAndOneNotConditionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> MergeMismatchColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> MergeUpdateMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> MergeValueChangedColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> MergeValueUnchangedColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> OracleBatchDeleteParameterMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> OracleBatchInsertParameterMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> OutputMappings = new List<ColumnMapping2>();
    public List<Column> ColumnsPrimaryKey = new List<Column>();
    public List<ColumnMapping2> PrimaryKeyColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> PrimaryKeyMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> ReturningColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> SourceColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> SourceInsensitiveMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> SourceMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> SourceSensitiveMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> StagingColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> SubsetColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> SubsetKeyMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> SynchronizeDeleteKeyColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> SynchronizeInsertCustomColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> SynchronizeInsertCustomColumnsValue = new List<ColumnMapping2>();
    public List<ColumnMapping2> SynchronizeKeys = new List<ColumnMapping2>();
    public List<ColumnMapping2> SynchronizeMatchColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> SynchronizeMatchedAndConditionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> SynchronizeMatchedAndOneNotConditionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> SynchronizeMismatchColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> TemporaryColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> UpdateColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> UpdateMatchColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> UpdateMatchedAndConditionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> UpdateMatchedAndOneNotConditionColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> UpdateMatchTargetMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> UpdateMatchTargetMappingsOr = new List<ColumnMapping2>();
    public List<ColumnMapping2> UpdateMismatchColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> UpdateValueChangedColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> UpdateValueUnchangedColumns = new List<ColumnMapping2>();
    public List<ColumnMapping2> UserDefinedColumns = new List<ColumnMapping2>();

    /// <summary>True when the connection comes from Microsoft.Data.SqlClient rather than System.Data.SqlClient.</summary>
    public bool IsMicrosoftDataSqlClient(BulkOperation bulkOperation)
    {
        return bulkOperation.Connection != null && bulkOperation.Connection.GetType().FullName.StartsWith("Microsoft.Data.SqlClient");
    }
}
