using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    /// <summary>
    /// The state one run of a bulk operation builds: the destination table and its schema, the
    /// source, and the column lists each action and provider reads.
    /// </summary>
    internal class MappingContext
    {
        /// <summary>The destination table name as the provider writes it in SQL.</summary>
        internal string TableName;

        internal string EscapedTableName;

        internal string FormattedTableName;

        internal bool IsTableNameFormatted;

        internal string SchemaName;

        internal string ConnectionString;

        internal int BatchSize;

        /// <summary>The command timeout in seconds; 0 waits without limit.</summary>
        internal int BatchTimeout;

        /// <summary>Rows bound per array command (Oracle).</summary>
        internal int ArrayBindCount;

        internal int MaxRowsPerSet;

        internal int NotifyAfter;

        internal int TemporaryTableBatchSize;

        /// <summary>Distinguishes this operation's temporary table names.</summary>
        internal string UniqueId = Guid.NewGuid().ToString("N");

        /// <summary>The rows of the operation and the bindings that read them.</summary>
        internal ColumnSource DataSource;

        /// <summary>The destination table as the database describes it.</summary>
        internal Table InformationSchemaTable;

        internal string InformationSchemaTableKey;

        internal string InformationSchemaTableGlobalTemporaryAlias;

        internal string SettingFullIndex;

        internal string PreSettingFullIndex;

        internal bool IsPreCacheRequest;

        internal bool CanPreCacheRequest;

        internal bool IsTempTableAlreadyRetrieved;

        internal bool HasLocalTemporary;

        internal bool IsProviderResolvedDynamically;

        internal bool UseMicrosoftDataSqlClient;

        internal bool IsDestinationCaseInsensitive;

        internal bool IsSourceCaseInsensitive;

        /// <summary>Attribute types that mark the members to map; null maps all.</summary>
        internal Type[] AttributeAllow;

        /// <summary>Attribute types that mark the members to leave out.</summary>
        internal Type[] AttributeIgnore;

        internal Type[] EntityAllow;

        internal bool ValidateRowsAffected;

        /// <summary>Keeps each batch's result table on the batch.</summary>
        internal bool KeepResultTable;

        internal bool CheckConcurrency;

        internal bool HasOutput;

        internal bool HasDeleteOutput;

        internal bool IsOutputDisabled;

        internal bool HasPrimaryKey;

        internal bool HasFormulaColumns;

        internal bool HasNullDefaultValue;

        internal bool HasDefaultValueResolution;

        internal bool UsesEncryptedKey;

        /// <summary>The identity is computed by the provider rather than read back (MySQL).</summary>
        internal bool IsVirtualIdentity;

        /// <summary>The temporary tables created so far, so a failure can drop them.</summary>
        internal ConcurrentDictionary<string, string> TemporaryTables = new ConcurrentDictionary<string, string>();

        internal List<DataColumn> UnlockedColumns = new List<DataColumn>();

        /// <summary>Whether the server accepts LOAD DATA LOCAL INFILE; null until checked (MySQL).</summary>
        internal bool? IsInfileEnable;

        /// <summary>The source query of a merge that reads rows back through the index table (Oracle).</summary>
        internal string MergeSourceSql;

        internal IndexInfo PrimaryKeyIndex;

        /// <summary>The user's column mappings.</summary>
        internal List<ColumnMapping> ColumnMappingUserDefined = new List<ColumnMapping>();

        internal List<ColumnMapping2> SelectedColumnList = new List<ColumnMapping2>();

        /// <summary>The identity column, or a mapping with no Column when there is none.</summary>
        internal ColumnMapping2 Identity = new ColumnMapping2();

        /// <summary>Every mapped column.</summary>
        internal List<ColumnMapping2> AllColumns = new List<ColumnMapping2>();

        /// <summary>Key columns the entity does not map, kept for comparison only.</summary>
        internal List<ColumnMapping2> ComparableColumns = new List<ColumnMapping2>();

        /// <summary>The columns whose value is sent to the database.</summary>
        internal List<ColumnMapping2> InputColumns = new List<ColumnMapping2>();

        internal List<ColumnMapping2> ColumnInputListSort = new List<ColumnMapping2>();

        internal List<ColumnMapping2> InputOutputColumns = new List<ColumnMapping2>();

        /// <summary>The columns whose value is read back.</summary>
        internal List<ColumnMapping2> OutputColumns = new List<ColumnMapping2>();

        /// <summary>The columns read back with their value before the change (audit).</summary>
        internal List<ColumnMapping2> OutputDeletedColumns = new List<ColumnMapping2>();

        /// <summary>The columns read back with their value after the change: the output columns, and the audited ones.</summary>
        internal List<ColumnMapping2> OutputInsertedColumns = new List<ColumnMapping2>();

        /// <summary>The columns that match a source row to a destination row.</summary>
        internal List<ColumnMapping2> PrimaryKeyColumns = new List<ColumnMapping2>();

        /// <summary>Key columns the database generates.</summary>
        internal List<ColumnMapping2> AllPropertiesKeysReadOnly = new List<ColumnMapping2>();

        /// <summary>Keys given for delete only; when empty, delete matches on DeleteColumns.</summary>
        internal List<ColumnMapping2> DeleteKeyColumns = new List<ColumnMapping2>();

        /// <summary>The columns a delete matches on.</summary>
        internal List<ColumnMapping2> DeleteColumns = new List<ColumnMapping2>();

        /// <summary>Synchronize deletes only destination rows whose subset columns match the source.</summary>
        internal List<ColumnMapping2> SubsetColumns = new List<ColumnMapping2>();

        /// <summary>The columns an update sets.</summary>
        internal List<ColumnMapping2> UpdateColumns = new List<ColumnMapping2>();

        /// <summary>The columns an insert writes.</summary>
        internal List<ColumnMapping2> InsertColumns = new List<ColumnMapping2>();

        /// <summary>The columns an insert writes when identity values are kept.</summary>
        internal List<ColumnMapping2> InsertColumnsWithIdentity = new List<ColumnMapping2>();

        /// <summary>The columns of the staging table.</summary>
        internal List<ColumnMapping2> TemporaryTableColumns = new List<ColumnMapping2>();

        /// <summary>The columns an audit entry records.</summary>
        internal List<ColumnMapping2> AuditColumns = new List<ColumnMapping2>();

        /// <summary>The concurrency tokens a row must still hold for the action to touch it.</summary>
        internal List<ColumnMapping2> ConcurrencyColumns = new List<ColumnMapping2>();

        /// <summary>The staging table keeps one ZZZ_Deleted marker instead of the deleted values (SQL Server).</summary>
        internal bool UseDeletedMarker;

        /// <summary>Extra columns the staging table declares for the inserted values (SQL Server).</summary>
        internal List<Column> StagingInsertedColumns = new List<Column>();

        /// <summary>Every column takes part in the action, not only the mapped ones (SQL Server).</summary>
        internal bool UseAllColumns;

        internal List<ColumnMapping2> AuditExcludeMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> AuditIncludeMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> MergeColumns = new List<ColumnMapping2>();

        internal List<ColumnMapping2> AutoMappedColumns = new List<ColumnMapping2>();

        internal List<ColumnMapping2> ComparableColumnsSynchronizeDelete = new List<ColumnMapping2>();

        internal List<ColumnMapping2> ComparableColumnsColumnInput = new List<ColumnMapping2>();

        internal List<ColumnMapping2> ComparableColumnsColumnInputOutput = new List<ColumnMapping2>();

        internal List<ColumnMapping2> ComparableColumnsColumnOutput = new List<ColumnMapping2>();

        internal List<ColumnMapping2> ValueFactoryMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> ValueNameMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> ValueOrdinalMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> ValueExpressionMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> ValueFormatterMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> ConstantValueMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SourceNameMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SourceOrdinalMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SourceExpressionMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SourceMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> DestinationNameMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> DestinationOrdinalMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> DestinationExpressionMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SourceCaseSensitiveMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SourceCaseInsensitiveMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> DestinationCaseSensitiveMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> DestinationCaseInsensitiveMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> FormulaColumns = new List<ColumnMapping2>();

        /// <summary>Merge updates only rows where these columns are equal.</summary>
        internal List<ColumnMapping2> MergeMatchedAndColumns = new List<ColumnMapping2>();

        /// <summary>Merge updates only rows where one of these columns differs.</summary>
        internal List<ColumnMapping2> MergeMatchedOrColumns = new List<ColumnMapping2>();

        internal List<ColumnMapping2> UpdateMatchedAndColumns = new List<ColumnMapping2>();

        internal List<ColumnMapping2> UpdateMatchedOrColumns = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SynchronizeMatchedAndColumns = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SynchronizeMatchedOrColumns = new List<ColumnMapping2>();

        internal List<ColumnMapping2> DeleteMatchedAndColumns = new List<ColumnMapping2>();

        internal List<ColumnMapping2> DeleteMatchedOrColumns = new List<ColumnMapping2>();

        internal List<ColumnMapping2> MergeMatchedAndConditionAllProperties = new List<ColumnMapping2>();

        internal List<ColumnMapping2> MergeMatchedAndOneNotConditionAllProperties = new List<ColumnMapping2>();

        internal List<ColumnMapping2> UpdateMatchedAndConditionAllProperties = new List<ColumnMapping2>();

        internal List<ColumnMapping2> UpdateMatchedAndOneNotConditionAllProperties = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SynchronizeMatchedAndConditionAllProperties = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SynchronizeMatchedAndOneNotConditionAllProperties = new List<ColumnMapping2>();

        internal List<ColumnMapping2> DeleteMatchedAndConditionAllProperties = new List<ColumnMapping2>();

        internal List<ColumnMapping2> DeleteMatchedAndOneNotConditionAllProperties = new List<ColumnMapping2>();

        internal List<ColumnMapping2> MergeMatchedAndColumnsByExpression = new List<ColumnMapping2>();

        internal List<ColumnMapping2> MergeMatchedOrColumnsByExpression = new List<ColumnMapping2>();

        internal List<ColumnMapping2> UpdateMatchedAndColumnsByExpression = new List<ColumnMapping2>();

        internal List<ColumnMapping2> UpdateMatchedOrColumnsByExpression = new List<ColumnMapping2>();

        internal List<ColumnMapping2> DeleteMatchedAndColumnsByExpression = new List<ColumnMapping2>();

        internal List<ColumnMapping2> DeleteMatchedOrColumnsByExpression = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SynchronizeMatchedAndColumnsByExpression = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SynchronizeMatchedOrColumnsByExpression = new List<ColumnMapping2>();

        internal bool IsDestinationCaseSensitive => !IsDestinationCaseInsensitive;

        internal bool IsSourceCaseSensitive => !IsSourceCaseInsensitive;
    }
}
