/*
 * Holds the setup and checks that a bulk operation runs against its own settings and its shared
 * Context (Mappings, Table, UniqueIndex, OutputMappings). It picks a provider-specific operation
 * object from Provider and gives it a back-reference to this operation. It rejects conflicting
 * option combinations: bulk copy options with outputs, parallel with synchronize or external
 * transactions, external with internal transactions, negative temporary table sizes, and reused
 * temporary table names. SetUniqueIndex stores in Context.UniqueIndex the index that
 * MapIndexOrdinals later reads, so it must run first. Every failed check throws a plain Exception
 * with a descriptive message.
 */
namespace GarbeNia
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Represents a bulk operation.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public partial class BulkOperation
    {
        /// <summary>
        /// Builds exactly one instance for the current Provider, stores it in
        /// ProviderOperationInstance and sets its Operation to this. The Oracle and OracleDevArt
        /// choices also depend on the static BulkOperationManager.UseOracleArray, read when this
        /// runs.
        /// </summary>
        private void InitializeProviderOperation()
        {
            switch (this.Provider)
            {
                case ProviderType.SqlServer:
                    this.ProviderOperationInstance = new SqlServerMetadataProvider { Operation = this };
                    break;
                case ProviderType.SqlServerCompact:
                    this.ProviderOperationInstance = new SqlServerDialect { Operation = this };
                    break;
                case ProviderType.GlimpseSqlServer:
                    this.ProviderOperationInstance = new CommandRunnerProvider { Operation = this };
                    break;
                case ProviderType.MiniProfilerSqlServer:
                    this.ProviderOperationInstance = new BulkServiceContainer { Operation = this };
                    break;
                case ProviderType.MySql:
                    this.ProviderOperationInstance = new MySqlDialect { Operation = this };
                    break;
                case ProviderType.MySqlDevArt:
                    this.ProviderOperationInstance = new DirectSchemaProvider { Operation = this };
                    break;
                case ProviderType.MySqlConnector:
                    this.ProviderOperationInstance = new MySqlBulkOperationProvider { Operation = this };
                    break;
                case ProviderType.PostgreSql:
                    this.ProviderOperationInstance = new PostgreSqlDialect { Operation = this };
                    break;
                case ProviderType.PostgreSqlDevArt:
                    this.ProviderOperationInstance = new SchemaTableLoader { Operation = this };
                    break;
                case ProviderType.Firebird:
                    this.ProviderOperationInstance = new AnsiDialect { Operation = this };
                    break;
                case ProviderType.SQLite:
                    this.ProviderOperationInstance = new ContextBase { Operation = this };
                    break;
                case ProviderType.SQLiteMicrosoft:
                    this.ProviderOperationInstance = new InformationSchemaBuilder { Operation = this };
                    break;
                case ProviderType.SQLiteDevArt:
                    this.ProviderOperationInstance = new BulkOperationContext2 { Operation = this };
                    break;
                case ProviderType.Oracle:
                    // UseOracleArray false selects OracleBulkProvider and true selects
                    // OracleSchemaProvider. Since the result is stored, changing the static flag
                    // later does not affect an operation that was already initialized.
                    if (!BulkOperationManager.UseOracleArray)
                    {
                        this.ProviderOperationInstance = new OracleBulkProvider { Operation = this };
                    }
                    else
                    {
                        this.ProviderOperationInstance = new OracleSchemaProvider { Operation = this };
                    }
                    break;
                case ProviderType.OracleDevArt:
                    if (!BulkOperationManager.UseOracleArray)
                    {
                        this.ProviderOperationInstance = new InformationSchemaReader { Operation = this };
                    }
                    else
                    {
                        this.ProviderOperationInstance = new OracleSchemaReader { Operation = this };
                    }
                    break;
                case ProviderType.OracleManaged:
                    this.ProviderOperationInstance = new OracleTableSchemaProvider { Operation = this };
                    break;
                case ProviderType.HibernatingRhinosAppenderSqlServer:
                    this.ProviderOperationInstance = new SqlCommandRunnerProvider { Operation = this };
                    break;
                case ProviderType.HibernatingRhinosAppenderOracle:
                    this.ProviderOperationInstance = new StoreContainer { Operation = this };
                    break;
                case ProviderType.HibernatingRhinosAppenderOracleManaged:
                    this.ProviderOperationInstance = new TableContainer { Operation = this };
                    break;
                // This case builds the same type as HibernatingRhinosAppenderOracle, though each
                // call creates a new instance.
                case ProviderType.HibernatingRhinosAppenderOracleDevArt:
                    this.ProviderOperationInstance = new StoreContainer { Operation = this };
                    break;
                case ProviderType.Effort:
                    this.ProviderOperationInstance = new EffortOperation { Operation = this };
                    break;
                // A ProviderType value with no case here fails every operation at initialization,
                // so a new provider needs its own case.
                default:
                    throw new Exception("A general error occured. Unsupported Provider.");
            }
        }

        /// <summary>
        /// Returns true whenever the nullable SqlBulkCopyOptions holds any value, including one
        /// that has no flags set. Only null gives false.
        /// </summary>
        private bool HasSqlBulkCopyOptions()
        {
            bool isSqlBulkCopyOptions = false;

            if (this.SqlBulkCopyOptions.HasValue)
            {
                isSqlBulkCopyOptions = true;
            }

            return isSqlBulkCopyOptions;
        }

        /// <summary>
        /// Passes outright when AllowNestedMapping is true. Otherwise there must be no
        /// OutputMappings and HasSqlBulkCopyOutput must be false. For example, with
        /// AllowNestedMapping false and one output mapping, it throws.
        /// </summary>
        private void ValidateSqlBulkCopyOptions()
        {
            if (!(this.AllowNestedMapping || ((this.Context.OutputMappings.Count == 0) && !this.HasSqlBulkCopyOutput)))
            {
                throw new Exception("SqlBulkCopyOptions feature is not compatibe with auditing or outputting value features.");
            }
        }

        /// <summary>
        /// Needs Context.UniqueIndex already set by SetUniqueIndex. Each index column position
        /// becomes the IndexOrdinal of the mapping whose DestinationName matches exactly. For index
        /// columns (B, A), the mapping for B gets 0 and the one for A gets 1.
        /// </summary>
        private void MapIndexOrdinals()
        {
            SchemaFilter uniqueIndex = this.Context.UniqueIndex;

            for (int i = 0; i < uniqueIndex.ColumnNames.Count; i++)
            {
                string key = uniqueIndex.ColumnNames[i];
                // An index column with no mapping fails with the same error as the check below.
                var mapping = this.Context.Mappings.Find(x => x.DestinationName == key);
                if (mapping == null)
                    throw new Exception("An error occured while setting index ordinal to column mapping. See the inner exception for details.");
                // Find returns the first match only. If two mappings share a DestinationName, the
                // second never gets an ordinal and the check below throws.
                mapping.IndexOrdinal = i;
            }

            // Catches any mapping the loop did not reach, such as a duplicate destination or a
            // column outside the index.
            if (!this.Context.Mappings.All(x => x.IndexOrdinal.HasValue))
            {
                throw new Exception("An error occured while setting index ordinal to column mapping. See the inner exception for details.");
            }
        }

        /// <summary>
        /// A unique index qualifies only if every mapped destination column is one of its columns.
        /// When several indexes qualify, the last one in Context.Table.Indexes wins,
        /// because the loop keeps overwriting UniqueIndex.
        /// </summary>
        private void SetUniqueIndex()
        {
            bool hasValue = false;

            foreach (var uniqueIndex in this.Context.Table.Indexes)
            {
                if (uniqueIndex.IsUnique)
                {
                    // Starting at true means that with no mappings every unique index qualifies,
                    // so the last unique index in the list is chosen. An index may hold columns
                    // that are not mapped: with mappings {Id}, an index (Id, Code) qualifies but
                    // an index (Code) does not.
                    bool hasValue2 = true;

                    foreach (var keyOrdinal in this.Context.Mappings)
                    {
                        hasValue2 = uniqueIndex.ColumnNames.Contains(keyOrdinal.DestinationName);

                        if (!hasValue2)
                        {
                            break;
                        }
                    }

                    if (hasValue2)
                    {
                        this.Context.UniqueIndex = uniqueIndex;
                        hasValue = true;
                    }
                }
            }

            // This also throws when the table has no indexes or none of them is unique.
            if (!hasValue)
            {
                throw new Exception("No unique index has been found with your primary keys. SQL Compact requires a primary key containing an index.");
            }
        }

        private void ValidateParallelSynchronize()
        {
            // Throws when UseParallel is true or the action is Synchronize.
            if (!((!this.UseParallel) && !(this.Action == BulkOperationActionType.Synchronize)))
            {
                throw new Exception("Parallel and BulkSynchronize is not supported for SQL Compact provider. UseParallel must be set to false.");
            }
        }

        /// <summary>
        /// Selects mappings flagged IsUpdateByColumn. The Where is deferred, so each enumeration
        /// reflects Context.Mappings as it is at that moment.
        /// </summary>
        internal IEnumerable<ColumnMapping2> GetNonIdentityColumns()
        {
            return this.Context.Mappings.Where(x => x.IsUpdateByColumn);
        }

        /// <summary>
        /// Selects the IsIdentity mappings. Like the method above, this is deferred and evaluated
        /// at enumeration time.
        /// </summary>
        internal IEnumerable<ColumnMapping2> GetOutputColumns()
        {
            return this.Context.Mappings.Where(x => x.IsIdentity);
        }

        /// <summary>
        /// TemporaryTableBatchByTable, TemporaryTableInsertBatchSize and TemporaryTableMinRecord all accept zero. Only
        /// negative values are rejected.
        /// </summary>
        private void ValidateBatchByTable()
        {
            if (!(this.TemporaryTableBatchByTable >= 0))
            {
                throw new Exception("Invalid TemporaryTableBatchByTable value. The value must be greater than or equal to Zero.");
            }
        }

        private void ValidateInsertBatchSize()
        {
            if (!(this.TemporaryTableInsertBatchSize >= 0))
            {
                throw new Exception("Invalid TemporaryTableInsertBatchSize value. The value must be greater than or equal to Zero.");
            }
        }

        private void ValidateMinRecord()
        {
            if (!(this.TemporaryTableMinRecord >= 0))
            {
                throw new Exception("Invalid TemporaryTableMinRecord value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// Returns true for every mode except None, ByOperation included.
        /// </summary>
        private bool UsesInternalTransaction()
        {
            return this.InternalTransaction != InternalTransactionType.None;
        }

        /// <summary>
        /// Throws only when both an external Transaction is present and InternalTransaction is not
        /// None. Either one alone, or neither, passes.
        /// </summary>
        private void ValidateTransactionExclusive()
        {
            if (!(this.Transaction == null || this.InternalTransaction == InternalTransactionType.None))
            {
                throw new Exception("The Transaction must be exclusive. You cannot use an external transaction and set an InternalTransaction value.");
            }
        }

        private void ValidateExternalTransactionParallel()
        {
            // When UseParallel is set, Transaction (the external transaction) must
            // be null.
            if (!(!this.UseParallel || this.Transaction == null))
            {
                throw new Exception("An external transaction cannot be used with parallel. Use an internal transaction instead.");
            }
        }

        private void ValidateByOperationParallel()
        {
            // When UseParallel is set, the ByOperation internal transaction mode is rejected.
            // Other internal modes are still allowed.
            if (!(!this.UseParallel || !(this.InternalTransaction == InternalTransactionType.ByOperation)))
            {
                throw new Exception("The InternalTransaction value 'ByOperation' cannot be used with parallel.");
            }
        }

        /// <summary>
        /// Only the first Insert context in temporaryTableResults supplies the name to check, and
        /// First throws InvalidOperationException if there is none. Names are compared with exact
        /// string equality against the contexts already used.
        /// </summary>
        internal static void ValidateTemporaryTableNames(List<BulkOperationContext> temporaryTableResults, List<BulkOperationContext> usedTemporaryTableResults)
        {
            string operationTempName = temporaryTableResults.Where(x => x.OperationType == BulkOperationActionType.Insert).First().TableName;
            // This deferred query is evaluated once by each Any call below. The persisted check
            // runs first, so a context that is both persisted and created reports the persist
            // message.
            IEnumerable<BulkOperationContext> sameNameResults = usedTemporaryTableResults.Where(x => x.TableName == operationTempName);

            if (sameNameResults.Any(x => x.IsPersisted))
            {
                throw new Exception("Oops! The same temporary table name is being used for different operations. You cannot use the `TemporaryTablePersist` option when this happens.");
            }

            if (sameNameResults.Any(x => x.IsCreated))
            {
                throw new Exception("Oops! The same temporary table name is being used for different operations. When you use the `TemporaryTableCreate` option, you also need to use the `TemporaryTableDrop` option in this situation.");
            }
        }

        /// <summary>
        /// Check the validity of the overall process. If it's not valid, an exception is caused.
        /// </summary>
        internal void ValidateSourceMapped()
        {
            // Does nothing unless ValidateSourceMapping is set. All failing source names are
            // collected before throwing, so the message lists every one. For example, with source
            // fields {Id, Name, Extra}, destination columns Id and Name, and only Id mapped, the
            // message lists "Name,Extra". An empty source field list passes.
            if (this.ValidateSourceMapping)
            {
                bool hasValue = true;
                List<string> errorDestinationColumnList = new List<string>();
                List<string> sourceNames = this.GetRowFieldNames();
                var destinationColumns = this.Context.Table.GetColumns(this);

                if (sourceNames.Count > 0)
                {
                    foreach (var columnSource in sourceNames)
                    {
                        // A source name with no matching destination column key is an error
                        // straight away, without looking at the mappings.
                        if (destinationColumns.ContainsKey(columnSource))
                        {
                            var column = this.FindColumn(columnSource, this.Context.IsDestinationCaseSensitive, this.IgnoreCaseFallback, false);

                            // A name that matches a destination column must still appear as a
                            // DestinationColumn in Context.Mappings, as the column FindColumn
                            // resolves under IsDestinationCaseSensitive and IgnoreCaseFallback.
                            if (!this.Context.Mappings.Any(x => x.DestinationColumn == column))
                            {
                                hasValue = false;
                                errorDestinationColumnList.Add(columnSource);
                            }
                        }
                        else
                        {
                            hasValue = false;
                            errorDestinationColumnList.Add(columnSource);
                        }
                    }
                }
                if (!hasValue)
                {
                    throw new Exception(string.Format("One or more member(s) from the source has not been mapped to the destination: '{0}'. When ValidateAllSourceMapped option is enabled, all members from the source must be mapped.", string.Join(",", errorDestinationColumnList)));
                }
            }
        }

        /// <summary>
        /// Does nothing unless ValidateDestinationMapping is set. Each table column's Name must
        /// equal some mapping's DestinationName exactly, with no case-insensitive fallback as in
        /// the source check. A table with no columns passes.
        /// </summary>
        private void ValidateDestinationMapped()
        {
            if (this.ValidateDestinationMapping)
            {
                bool hasValue = true;
                List<string> errorDestinationColumnList = new List<string>();

                foreach (var columnDest in this.Context.Table.Columns)
                {
                    if (!this.Context.Mappings.Any(x => x.DestinationName == columnDest.Name))
                    {
                        hasValue = false;
                        errorDestinationColumnList.Add(columnDest.Name);
                    }
                }
                // As with the source check, every unmapped column is gathered first and reported
                // together, joined by commas.
                if (!hasValue)
                {
                    throw new Exception(string.Format("One or more column(s) from the destination has not been mapped to the source: '{0}'. When ValidateAllDestinationMapped option is enabled, all columns from the destination must be mapped.", string.Join(",", errorDestinationColumnList)));
                }
            }
        }
    }
}
