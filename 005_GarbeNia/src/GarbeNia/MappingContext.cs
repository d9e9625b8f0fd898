using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    /// <summary>
    /// The state of one run of a BulkOperation: the destination table and its schema, the source
    /// iterator, the resolved column mappings and the column lists the dialects build their SQL
    /// from. InitializeMappingContext creates a new one for every run.
    /// </summary>
    internal class MappingContext
    {
        internal string ConnectionString;
        internal string DestinationTableName;
        internal string EscapedDestinationTableName;
        internal bool IsDestinationTableNameRequiresEscape;
        internal string SchemaCacheKey;

        /// <summary>The schema cache key the provider gives for the table (GetTableName), tried on a cache miss.</summary>
        internal string TableNameKey;
        internal bool IsUsingTableName;

        /// <summary>Naming settings a framework layer sets; they survive re-initialization.</summary>
        internal bool NakedSchemaNaming;
        internal bool DatabaseSchemaNaming;
        internal bool ActionNaming;

        internal bool IsSourceCaseSensitive;
        internal bool IsDestinationCaseSensitive;

        /// <summary>Set when the SQL Server provider is Microsoft.Data.SqlClient rather than System.Data.SqlClient.</summary>
        internal bool IsMicrosoftSqlClient;
        internal bool TriedSqlServerProvider;

        internal Table Table;
        internal AccessorIteratorBase Iterator;

        internal int BatchSize;
        internal int BatchTimeout;

        internal bool HasConcurrencyColumn;

        /// <summary>SQL Server: the key columns used to read output rows back, once resolved.</summary>
        internal bool IsOutputKeyResolved;
        internal List<Column> OutputKeyColumns = new List<Column>();

        /// <summary>Oracle array binding: the number of rows bound in one command.</summary>
        internal int ArrayBindCount;

        /// <summary>On a schema cache miss, retry the cache with the provider's own table name.</summary>
        internal bool AllowTableNameLookup = true;

        /// <summary>The caller registered the provider assembly through ProviderAssemblyLocator.</summary>
        internal bool IsProviderAssemblyRegistered;

        /// <summary>Microsoft.Data.SqlClient bulk-copies straight into Always Encrypted columns.</summary>
        internal bool SupportsColumnEncryption
        {
            get { return IsMicrosoftSqlClient; }
        }

        /// <summary>
        /// True when the SQL Server client is Microsoft.Data.SqlClient: set by provider detection or
        /// assembly registration, else read from the connection's type.
        /// </summary>
        internal bool UsesMicrosoftSqlClient(BulkOperation operation)
        {
            if (IsMicrosoftSqlClient)
                return true;

            var connection = operation.Connection2;
            return connection != null && connection.GetType().FullName.StartsWith("Microsoft.Data.SqlClient.", System.StringComparison.Ordinal);
        }
        internal bool ForceRowsAffectedValidation;
        internal SchemaFilter UniqueIndex;
        internal List<DataColumn> ColumnToReset;

        /// <summary>Temporary tables created by this run, dropped at the end.</summary>
        internal ConcurrentDictionary<string, string> TemporaryTables = new ConcurrentDictionary<string, string>();

        /// <summary>The caller's column mappings, copied for this run.</summary>
        internal List<ColumnMapping> ColumnMappings = new List<ColumnMapping>();

        internal List<ColumnMapping2> Mappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> InputMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> OutputMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> PrimaryKeyMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> SynchronizeDeleteKeySubsetMappings = new List<ColumnMapping2>();

        /// <summary>The non-identity input columns, and all input columns, split by SplitColumns.</summary>
        internal List<ColumnMapping2> InsertColumns = new List<ColumnMapping2>();
        internal List<ColumnMapping2> InsertColumnsWithIdentity = new List<ColumnMapping2>();

        /// <summary>The technical row-index column added for the staging table.</summary>
        internal List<ColumnMapping2> TemporaryColumnMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> OrdinalColumnMappings = new List<ColumnMapping2>();

        internal List<ColumnMapping2> SourceNameMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> SourceOrdinalMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> SourceExpressionMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> SourceValueMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> ComputedValueMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> DestinationNameMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> DestinationOrdinalMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> DestinationExpressionMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> ComparisonMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> ConcurrencyMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> AuditIncludedMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> AuditExcludedMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> SourceCaseSensitiveMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> SourceCaseInsensitiveMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> DestinationCaseSensitiveMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> DestinationCaseInsensitiveMappings = new List<ColumnMapping2>();

        /// <summary>The columns of the extra conditions added after the matched join of each action.</summary>
        internal List<ColumnMapping2> MergeMatchedAndConditionMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> MergeMatchedAndOneNotConditionMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> UpdateMatchedAndConditionMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> UpdateMatchedAndOneNotConditionMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> DeleteMatchedAndConditionMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> DeleteMatchedAndOneNotConditionMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> SynchronizeMatchedAndConditionMappings = new List<ColumnMapping2>();
        internal List<ColumnMapping2> SynchronizeMatchedAndOneNotConditionMappings = new List<ColumnMapping2>();

        /// <summary>The input columns that are neither a key nor an identity, set by an update.</summary>
        internal List<ColumnMapping2> UpdateColumns
        {
            get { return InputMappings.Where(x => !PrimaryKeyMappings.Contains(x) && !x.IsIdentity && (x.DestinationColumn == null || !x.DestinationColumn.IsIdentity)).ToList(); }
        }

        /// <summary>Every mapped column, as written in an audit entry.</summary>
        internal List<ColumnMapping2> AuditColumns
        {
            get { return Mappings.Where(x => x.DestinationColumn != null && !x.IsTechnicalIdentity && !AuditExcludedMappings.Contains(x)).ToList(); }
        }

        /// <summary>
        /// The columns of the staging table: the keys first, then the other input and output
        /// columns, then the technical row-index column (IsTechnicalIdentity), which carries each
        /// row's position so results can be matched back to the source rows.
        /// </summary>
        internal List<ColumnMapping2> StagingColumns
        {
            get { return PrimaryKeyMappings.Concat(InputMappings).Concat(OutputMappings).Concat(TemporaryColumnMappings).Distinct().ToList(); }
        }

        /// <summary>
        /// The action of the run, and whether the rows it touches are read back (audit or
        /// rows-affected counting: the operation's IsValidationRequired).
        /// </summary>
        internal BulkOperationActionType Action;
        internal bool UseAudit;

        /// <summary>The columns read back after the action, aliased with "_zzzinserted": the audit columns and the output columns.</summary>
        internal List<ColumnMapping2> OutputInsertedMappings
        {
            get { return (UseAudit ? AuditColumns.Union(OutputMappings) : OutputMappings).Select(x => x.WithOutputSuffix("_zzzinserted")).ToList(); }
        }

        /// <summary>The columns read before the action (old values), aliased with "_zzzdeleted".</summary>
        internal List<ColumnMapping2> OutputDeletedMappings
        {
            get { return (UseAudit ? AuditColumns.Union(OutputMappings) : OutputMappings).Select(x => x.WithOutputSuffix("_zzzdeleted")).ToList(); }
        }

        /// <summary>True when a delete reads the output columns of the rows it deletes (their values before the action).</summary>
        internal bool HasOutputDeleted
        {
            get { return Action == BulkOperationActionType.Delete && OutputMappings.Count > 0; }
        }

        /// <summary>The columns that must all be equal for a matched row to be acted on, for the run's action.</summary>
        internal List<ColumnMapping2> MatchedAndConditionMappings
        {
            get
            {
                switch (Action)
                {
                    case BulkOperationActionType.Update: return UpdateMatchedAndConditionMappings;
                    case BulkOperationActionType.Merge: return MergeMatchedAndConditionMappings;
                    case BulkOperationActionType.Delete: return DeleteMatchedAndConditionMappings;
                    case BulkOperationActionType.Synchronize: return SynchronizeMatchedAndConditionMappings;
                    default: return new List<ColumnMapping2>();
                }
            }
        }

        /// <summary>The columns of which one must differ for a matched row to be acted on, for the run's action.</summary>
        internal List<ColumnMapping2> MatchedAndOneNotConditionMappings
        {
            get
            {
                switch (Action)
                {
                    case BulkOperationActionType.Update: return UpdateMatchedAndOneNotConditionMappings;
                    case BulkOperationActionType.Merge: return MergeMatchedAndOneNotConditionMappings;
                    case BulkOperationActionType.Delete: return DeleteMatchedAndOneNotConditionMappings;
                    case BulkOperationActionType.Synchronize: return SynchronizeMatchedAndOneNotConditionMappings;
                    default: return new List<ColumnMapping2>();
                }
            }
        }

        /// <summary>
        /// The columns a delete needs in its staging data: the keys, the concurrency columns, the
        /// columns of its matched conditions and the technical row-index column.
        /// </summary>
        internal List<ColumnMapping2> DeleteKeyMappings
        {
            get { return PrimaryKeyMappings.Concat(ConcurrencyMappings).Concat(DeleteMatchedAndConditionMappings).Concat(DeleteMatchedAndOneNotConditionMappings).Concat(TemporaryColumnMappings).Distinct().ToList(); }
        }

        internal bool HasIdentityColumn
        {
            get { return Table != null && Table.IdentityColumn != null; }
        }
    }
}
