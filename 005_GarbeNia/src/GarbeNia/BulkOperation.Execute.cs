/*
 * Drives one bulk action from preparation to completion. Execute is for a source of rows and adds
 * a licence check. ExecuteOperation is for a query-driven action. Both call PrepareOperation and
 * go on to RunOperation only when it returns true. PrepareOperation fills the shared Context in a
 * fixed order: row iterator, validations, connection and provider, schema, column mappings,
 * auto-mapping, keys, per-column options, then batch size and timeout; each step reads what the
 * earlier ones left. RunOperation hands the batches to the provider operation, raises the
 * callbacks around it and gathers audit entries. InformationSchemaLocalizeTable reuses only the
 * provider and schema steps.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace GarbeNia
{
    public partial class BulkOperation : System.IDisposable
    {
        /// <summary>
        /// Runs the action on the data source; the entry point of BulkInsert, BulkUpdate,
        /// BulkDelete, BulkMerge and BulkSynchronize. The source is checked first, each provider
        /// gets its default batch size, and the licence is checked before anything is written.
        /// </summary>
        internal void Execute()
        {
            // A false result (for example an empty Insert source) ends the call quietly, with no
            // exception and no callbacks.
            if (!this.PrepareOperation(true))
            {
                return;
            }

            // No key is valid and the trial counts as over, so a run without a licence stops here
            // with the product's message, before anything is written.
            if (!LicenseChecker.IsLicensed(this.Provider, this.AllowNestedMapping, this._isDapperPlus, this._isLinqToSql, false))
            {
                // The message comes from LicenseChecker.InvalidLicense, so callers see an
                // exception and no partial write.
                throw new System.Exception(LicenseChecker.InvalidLicense);
            }

            this.RunOperation();
        }

        /// <summary>
        /// Runs the action without a data source, as DeleteFromQuery does: the rows come from the
        /// query set on the operation.
        /// </summary>
        internal void ExecuteOperation()
        {
            // Unlike Execute, this goes straight from a successful preparation to the run. Here
            // PrepareOperation gets false, so the source validation, the memory conversions and
            // the empty-source check are skipped.
            if (this.PrepareOperation(false))
            {
                this.RunOperation();
            }
        }

        /// <summary>
        /// Everything before the run: settings, connection and provider, schema, column mappings,
        /// keys and batch settings. False when there is nothing to do (an empty source, or an update
        /// with nothing to set).
        /// </summary>
        internal bool PrepareOperation(bool fromDataSource)
        {
            // Each run counts its own rows: the counts start from an empty ResultInfo.
            this.ResultInfo = new ResultInfo();
            // LogDump and the stopwatch are created only when missing. A reused operation keeps
            // the same builder and stopwatch across runs, and both are left as they were rather
            // than replaced.
            if (this.UseLogDump)
            {
                if (this.LogDump == null)
                {
                    this.LogDump = new System.Text.StringBuilder();
                }
            }

            if (this.UseStopwatchForSqlExecutingTime)
            {
                if (this.StopwatchForSqlExecutingTime == null)
                {
                    this.StopwatchForSqlExecutingTime = new System.Diagnostics.Stopwatch();
                }
            }

            // The mapping context must exist before the source is validated and the iterator is
            // created, because the later steps store their results in Context.
            this.InitializeMappingContext();
            if (fromDataSource)
            {
                this.ValidateDataSource();
            }

            // The iterator is created for both entry points; ShouldSkipEmptyRows and the
            // conversions below read Context.Iterator.
            this.CreateAccessorIterator();
            if (fromDataSource)
            {
                // A streamed IEnumerable is loaded into a list so it can be counted and read more
                // than once; a parallel run needs every streamed source in memory.
                if (this.IsEnumerableDataSource())
                {
                    this.ConvertToMemorySource();
                }

                // IsNotCancelled returns the negation of UseParallel, so this converts a streaming
                // source only when the run is parallel. For a streamed IDataReader with
                // UseParallel set, the reader is loaded into a DataTable here.
                if (!this.IsInMemoryList() && !this.IsNotCancelled())
                {
                    this.ConvertReaderToMemorySource();
                }

                // An empty source changes nothing, except for Synchronize, which still deletes the
                // rows the source does not hold.
                if (this.ShouldSkipEmptyRows())
                {
                    return false;
                }
            }

            // The batch settings and the destination name are checked before any connection work,
            // so a bad setting fails without opening anything.
            this.ValidateBatchDelayInterval();
            this.ValidateBatchSize();
            this.ValidateBatchTimeout();
            if (!this.HasDestinationTableName())
            {
                this.ResolveDestinationTableName();
            }

            this.ValidateDestinationTableName();
            this.ValidateTransactionExclusive();
            // Internal and external transactions get different parallel checks. The SQLite branch
            // of ApplyProviderDefaults can turn on ByOperation only later, after these checks have
            // already run.
            if (this.UsesInternalTransaction())
            {
                this.ValidateByOperationParallel();
            }
            else
            {
                this.ValidateExternalTransactionParallel();
            }

            this.ValidateConnectionPresent();
            this.ValidateExclusiveConnection();
            if (this.UseParallel)
            {
                this.ValidateDynamicConnection();
            }

            if (this.HasConnectionName())
            {
                this.ValidateConnectionName();
                this.LoadConnectionStringFromConfig();
                if (this.HasConfigProviderName())
                {
                    this.DetectProviderFromConfig();
                }
            }

            // The open-state check applies only to a caller-supplied Connection2; a connection
            // string or a factory is not checked here.
            if (this.Connection2 != null)
            {
                this.ValidateConnectionOpen();
            }

            // The provider is detected only when none was set: by opening the connection string
            // when that is all there is, otherwise through ResolveProvider2. PrepareTemporaryTable
            // repeats the same choice.
            if (this.Provider == ProviderType.None)
            {
                if (this.HasConnectionString())
                {
                    this.TryOpenSqlServer();
                }
                else
                {
                    this.ResolveProvider2();
                }
            }

            this.InitializeProviderOperation();
            this.ApplyNameResolution();
            // The schema key is loaded first so that a schema cached under the same key is reused;
            // otherwise the schema is read from the database and stored under that key.
            this.LoadSchemaTableKey();
            if (this.ResolveCachedSchema())
            {
                this.GetCachedSchemaTable();
            }
            else
            {
                this.LoadSchemaTable();
                this.CacheSchemaTable();
            }

            // The caller's column mappings: collected, filed by kind, then their sources and
            // destinations resolved.
            this.ResolveColumnMappings2();
            this.CategorizeColumnMappings();
            // Sources are resolved first (expressions, ordinals, names, constants, value
            // factories). Destinations are resolved after that, by attribute, by ordinal and by
            // name, so each destination step sees resolved sources.
            if (this.HasMappedColumns())
            {
                if (this.HasExpressionMappings2())
                {
                    this.ResolveExpressions();
                }

                if (this.HasOrdinalMappings2())
                {
                    // Source ordinals are checked only when IsRowSourceSupported holds, but they
                    // are resolved in either case.
                    if (this.IsRowSourceSupported())
                    {
                        this.ValidateSourceOrdinals();
                    }

                    this.ResolveOrdinals();
                }

                if (this.HasNameMappings2())
                {
                    this.ResolveColumnNames();
                }

                if (this.HasConstantMappings())
                {
                    this.ResolveConstants();
                }

                if (this.HasValueFactoryMappings())
                {
                    this.ResolveValueFactories();
                }

                if (this.HasExpressionMappings())
                {
                    this.ResolveMappingsByAttribute();
                }

                if (this.HasOrdinalMappings())
                {
                    // Destination ordinals are checked before they are used to look up schema
                    // columns.
                    this.ValidateDestinationOrdinals();
                    this.ResolveMappingsByOrdinal();
                }

                if (this.HasNameMappings())
                {
                    this.ResolveMappingsByName();
                }
            }

            // The columns named by expressions.
            if (this.HasInputExpression())
            {
                this.ValidateColumnInput();
            }

            if (this.HasInputOutputExpression())
            {
                this.ValidateColumnInputOutput();
            }

            if (this.HasColumnOutputExpression())
            {
                this.ValidateColumnOutput();
            }

            // Auto-mapping fills in only when no mapping or input expression produced a column; it
            // runs before the keys are resolved, so a key expression marks the mapped column.
            if (!this.HasMappings())
            {
                if (this.IsByNameMapping())
                {
                    this.MapColumnsByName();
                }
                else if (this.IsByOrdinalMapping())
                {
                    this.MapColumnsByOrdinal();
                }
                else if (this.IsByIndexerNameMapping())
                {
                    this.MapColumnsByIndexerName();
                }
            }

            // Keys given by the LambdaPrimaryKeyExpression are resolved after auto-mapping, so
            // they can refer to auto-mapped columns.
            if (this.LambdaPrimaryKeyExpression != null)
            {
                this.ResolvePrimaryKeys();
            }

            if (this.HasSynchronizeDeleteKeySubsetExpression())
            {
                this.ResolveSynchronizeDeleteKeys();
            }

            // These checks run after every kind of mapping and key resolution, so they cover
            // explicit, auto-mapped and key columns alike.
            this.ValidateSourceNames();
            this.ValidateDestinationResolved();
            this.ValidateUniqueDestinations();

            // Output direction is set before ApplyColumnOptions, so an ignore-output option can
            // still drop an auto-mapped identity column.
            if (this.AutoMapOutputDirection)
            {
                this.ResolveOutputDirection();
            }

            this.ApplyColumnOptions();

            // MarkMatchedColumns is reached only when there are no output columns and
            // MatchPrimaryKeys returns false. ValidatePrimaryKeys runs in every case under
            // ShouldSelectIdentity.
            if (this.ShouldSelectIdentity())
            {
                if (!this.HasOutputColumns())
                {
                    bool columnsMatched;
                    if (!this.MatchPrimaryKeys())
                    {
                        columnsMatched = this.MarkMatchedColumns();
                    }
                    else
                    {
                        columnsMatched = true;
                    }
                }

                this.ValidatePrimaryKeys();
                // When the bulk update cannot proceed the method returns here, so the batch
                // settings, the BulkOperationExecuting, BulkOperationExecuted and OnCompleted events and the audit
                // collection are all skipped.
                if (!this.CanBulkUpdate())
                {
                    return false;
                }
            }

            // Both mapping checks are opt-in through ValidateSourceMapping and
            // ValidateDestinationMapping. They run after the column options, on the final set of
            // mappings.
            if (this.ValidateSourceMapping)
            {
                this.ValidateSourceMapped();
            }

            if (this.ValidateDestinationMapping)
            {
                this.ValidateDestinationMapped();
            }

            // The columns are split, the index column added and the key columns resolved only
            // after all options are applied, so each of these steps sees the final flags.
            this.SplitColumns();
            this.AddIndexColumn();
            this.ResolveKeyColumns();
            // A zero batch size means the provider's default (ApplyProviderDefaults) or else 10000
            // rows per batch; any other value is used as given.
            this.Context.BatchSize = this.BatchSize == 0 ? 10000 : this.BatchSize;
            // A zero timeout falls back to the connection's own timeout, or 15 seconds when no
            // connection is set; for example, BatchTimeout 0 with ConnectionTimeout 30 gives
            // 30.
            this.Context.BatchTimeout = this.BatchTimeout == 0 ? this.Connection2 != null ? this.Connection2.ConnectionTimeout : 15 : this.BatchTimeout;
            // NoTimeout overrides both a given BatchTimeout and the fallback above.
            if (this.NoTimeout)
            {
                this.Context.BatchTimeout = 0;
            }

            // This runs last so a provider can replace the batch size and timeout set just above.
            // SQL Server keeps them; SQL Server Compact resets the timeout to 0.
            this.ApplyProviderDefaults();
            return true;
        }

        /// <summary>
        /// Runs the prepared operation: the provider's dialect plans the batches and runs them,
        /// then the audit entries are collected and the callbacks called.
        /// </summary>
        internal void RunOperation()
        {
            // BulkOperationExecuting is raised before any batch is planned or run; each callback
            // receives this operation.
            if (this.BulkOperationExecuting != null)
            {
                this.BulkOperationExecuting(this);
            }

            // The list returned by GetSubsetItems goes back unchanged to SetSubsetItems on the
            // same provider operation instance, so both calls work on the state PrepareOperation
            // prepared.
            System.Collections.Generic.List<BulkOperationContext> batchContexts = this.ProviderOperationInstance.GetSubsetItems();
            this.ProviderOperationInstance.SetSubsetItems(batchContexts);
            // AuditBag is copied after the batches. With AuditAppend off, or no earlier list, the
            // entries are replaced; otherwise they are appended. For example, 3 entries kept from
            // an earlier run plus 2 in the bag give 5.
            if (this.UseAudit)
            {
                if (!this.AuditAppend || this.AuditEntries == null)
                {
                    this.AuditEntries = System.Linq.Enumerable.ToList(this.AuditBag);
                }
                else
                {
                    this.AuditEntries.AddRange(System.Linq.Enumerable.ToList(this.AuditBag));
                }
            }

            // BulkOperationExecuted and then OnCompleted run only when no batch threw, because an
            // exception leaves this method before them.
            if (this.BulkOperationExecuted != null)
            {
                this.BulkOperationExecuted(this);
            }

            if (this.OnCompleted != null)
            {
                this.OnCompleted(this);
            }
        }

        /// <summary>
        /// Reads the destination table's schema through the provider's dialect, without running an
        /// action (InformationSchemaManager.GetTable).
        /// </summary>
        internal GarbeNia.Internal.InformationSchema.Table InformationSchemaLocalizeTable()
        {
            // ResolveProvider throws when Connection2 is not set, so this method needs a
            // connection object, not only a connection string. The schema is always read fresh
            // here; the cache key and the cache are not consulted.
            this.ResolveProvider();
            this.InitializeProviderOperation();
            this.ApplyNameResolution();
            this.LoadSchemaTable();
            return this.Context.Table;
        }

        private bool HasConnectionName()
        {
            // An empty name counts as none, just like null.
            return !string.IsNullOrEmpty(this.ConnectionName);
        }

        /// <summary>The connection string of ConnectionName in the application configuration.</summary>
        private void LoadConnectionStringFromConfig()
        {
            // ConnectionStrings returns null for a name that is not configured, and this line then
            // throws NullReferenceException.
            this.Context.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings[this.ConnectionName].ConnectionString;
        }

        private bool HasConfigProviderName()
        {
            // Looks up the same configuration entry again; a non-empty ProviderName lets
            // DetectProviderFromConfig choose the provider from configuration instead of from the
            // connection.
            return !string.IsNullOrEmpty(System.Configuration.ConfigurationManager.ConnectionStrings[this.ConnectionName].ProviderName);
        }

        /// <summary>True when only a connection string is known, so the provider is found by opening it.</summary>
        private bool HasConnectionString()
        {
            // Both Connection2 and ConnectionFactory2 must be null; either one present means the
            // provider is found another way.
            return this.Connection2 == null && this.ConnectionFactory2 == null && !string.IsNullOrEmpty(this.Context.ConnectionString);
        }

        /// <summary>
        /// Files the caller's column mappings (ColumnMappings, BasicColumnMappings…, collected by
        /// ResolveColumnMappings2) into the context lists; the sources and destinations are
        /// resolved after.
        /// </summary>
        private void CategorizeColumnMappings()
        {
            try
            {
                // Every caller mapping goes into Mappings whatever its direction. Input and
                // InputOutput ones are also put into InputMappings, and FileColumnMapping then
                // sorts each by kind. Because Mappings is no longer empty, auto-mapping is then
                // skipped.
                foreach (var columnMapping in this.Context.ColumnMappings)
                {
                    var information = new ColumnMapping2
                    {
                        Mapping = columnMapping,
                        Direction = columnMapping.Direction,
                        IsPrimaryKey = columnMapping.IsPrimaryKey
                    };

                    this.Context.Mappings.Add(information);
                    if (columnMapping.Direction == ColumnMappingDirectionType.Input || columnMapping.Direction == ColumnMappingDirectionType.InputOutput)
                    {
                        this.Context.InputMappings.Add(information);
                    }

                    this.FileColumnMapping(information);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure while filing, in FileColumnMapping or elsewhere, is rethrown with
                // the original as the inner exception.
                throw new System.Exception("An error occured while resolving column mapping. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// AutoMapOutputDirection: an auto-mapped column the database fills (the identity) is read
        /// back after the action, so the generated values land in the source objects.
        /// </summary>
        private void ResolveOutputDirection()
        {
            // Only auto-mapped columns whose schema column is an identity are picked up; explicit
            // mappings keep the direction the caller gave.
            foreach (var mapping in this.Context.Mappings.Where(x => x.IsAutoMapped && x.DestinationColumn != null && x.DestinationColumn.IsIdentity))
            {
                mapping.IsIdentity = true;
                // The Contains guard keeps a mapping already in OutputMappings from being added
                // twice. OutputMappings.Count later decides Firebird's batch size, so an
                // auto-mapped identity alone gives 1 row per batch.
                if (!this.Context.OutputMappings.Contains(mapping))
                {
                    this.Context.OutputMappings.Add(mapping);
                }
            }
        }

        /// <summary>
        /// The per-column options, once every mapping is known: what each action ignores, the
        /// coalesced columns, the input columns of merge and synchronize, the columns of the
        /// matched conditions, and the output columns left out. Each is given by an expression or
        /// by a list of names.
        /// </summary>
        private void ApplyColumnOptions()
        {
            // In each group the expression form runs before the list-of-names form, so the names
            // are applied on top of what the expression set.
            if (this.HasIgnoreOnInsertExpression()) this.MarkIgnoreOnInsertFlags();
            if (this.HasIgnoreOnUpdateExpression()) this.MarkIgnoreOnUpdateFlags();
            if (this.HasIgnoreOnMergeInsertExpression()) this.MarkMergeInsertFlags();
            if (this.HasIgnoreOnMergeUpdateExpression()) this.MarkMergeUpdateFlags();
            if (this.HasIgnoreOnSynchronizeInsertExpression()) this.MarkSynchronizeInsertFlags();
            if (this.HasIgnoreOnSynchronizeUpdateExpression()) this.MarkSynchronizeUpdateFlags();
            if (this.IgnoreOnInsertNames != null) this.MarkIgnoreOnInsert();
            if (this.IgnoreOnMergeInsertNames != null) this.MarkIgnoreOnMergeInsert();
            if (this.IgnoreOnMergeUpdateNames != null) this.MarkIgnoreOnMergeUpdate();
            if (this.IgnoreOnSynchronizeInsertNames != null) this.MarkIgnoreOnSynchronizeInsert();

            if (this.HasCoalesceOnUpdateExpression()) this.MarkCoalesceOnUpdateFromExpression();
            if (this.HasCoalesceOnMergeUpdateExpression()) this.MarkCoalesceOnMergeUpdateFromExpression();
            if (this.HasCoalesceOnSynchronizeUpdateExpression()) this.MarkCoalesceOnSynchronizeUpdateFromExpression();
            if (this.HasCoalesceDestinationOnUpdateExpression()) this.MarkCoalesceDestinationOnUpdateFromExpression();
            if (this.HasCoalesceDestinationOnMergeUpdateExpression()) this.MarkCoalesceDestinationOnMergeUpdateFromExpression();
            if (this.HasCoalesceDestinationOnSynchronizeUpdateExpression()) this.MarkCoalesceDestinationOnSynchronizeUpdateFromExpression();
            if (this.CoalesceOnUpdateNames != null) this.MarkCoalesceOnUpdate();
            if (this.CoalesceOnMergeUpdateNames != null) this.MarkCoalesceOnMergeUpdate();
            if (this.CoalesceOnSynchronizeUpdateNames != null) this.MarkCoalesceOnSynchronizeUpdate();
            if (this.CoalesceDestinationOnUpdateNames != null) this.MarkCoalesceDestinationOnUpdate();
            if (this.CoalesceDestinationOnMergeUpdateNames != null) this.MarkCoalesceDestinationOnMergeUpdate();

            if (this.HasOnMergeInsertInputExpression()) this.AddOnMergeInsertInputColumns();
            if (this.HasOnMergeUpdateInputExpression()) this.AddOnMergeUpdateInputColumns();
            if (this.HasOnSynchronizeInsertInputExpression()) this.AddOnSynchronizeInsertInputColumns();
            if (this.HasOnSynchronizeUpdateInputExpression()) this.AddOnSynchronizeUpdateInputColumns();
            if (this.OnMergeInsertInputNames != null) this.ApplyOnMergeInsertInput();
            if (this.OnMergeUpdateInputNames != null) this.ApplyOnMergeUpdateInput();
            if (this.OnSynchronizeInsertInputNames != null) this.ApplyOnSynchronizeInsertInput();
            if (this.OnSynchronizeUpdateInputNames != null) this.ApplyOnSynchronizeUpdateInput();

            // The staging-table formula flags matching columns before any matched condition is
            // built.
            if (this.HasColumnStagingTableFormulaExpression()) this.FlagMatchingColumns();

            // An ignore list rebuilds its condition columns (every column but the ignored ones);
            // the include lists are added after it.
            if (this.HasIgnoreOnUpdateMatchedAndConditionExpression()) this.ResetIgnoreOnUpdateMatchedAndConditionFromExpression();
            if (this.HasIgnoreOnMergeMatchedAndConditionExpression()) this.ResetIgnoreOnMergeMatchedAndConditionFromExpression();
            if (this.HasIgnoreOnMergeMatchedAndOneNotConditionExpression()) this.ResetIgnoreOnMergeMatchedAndOneNotConditionFromExpression();
            if (this.HasIgnoreOnDeleteMatchedAndConditionExpression()) this.ResetIgnoreOnDeleteMatchedAndConditionFromExpression();
            if (this.HasIgnoreOnDeleteMatchedAndOneNotConditionExpression()) this.ResetIgnoreOnDeleteMatchedAndOneNotConditionFromExpression();
            if (this.HasIgnoreOnSynchronizeMatchedAndConditionExpression()) this.ResetIgnoreOnSynchronizeMatchedAndConditionFromExpression();
            if (this.HasIgnoreOnSynchronizeMatchedAndOneNotConditionExpression()) this.ResetIgnoreOnSynchronizeMatchedAndOneNotConditionFromExpression();
            if (this.IgnoreOnMergeMatchedAndConditionNames != null) this.ResetIgnoreOnMergeMatchedAndCondition();
            if (this.IgnoreOnMergeMatchedAndOneNotConditionNames != null) this.ResetIgnoreOnMergeMatchedAndOneNotCondition();
            if (this.IgnoreOnDeleteMatchedAndConditionNames != null) this.ResetIgnoreOnDeleteMatchedAndCondition();
            if (this.IgnoreOnDeleteMatchedAndOneNotConditionNames != null) this.ResetIgnoreOnDeleteMatchedAndOneNotCondition();
            if (this.IgnoreOnSynchronizeMatchedAndConditionNames != null) this.ResetIgnoreOnSynchronizeMatchedAndCondition();

            // The include lists run after the ignore resets above, so they add to the rebuilt
            // condition columns instead of being cleared by them.
            if (this.HasUpdateMatchedAndConditionExpression()) this.CollectUpdateMatchedAndConditionFromExpression();
            if (this.HasUpdateMatchedAndOneNotConditionExpression()) this.CollectUpdateMatchedAndOneNotConditionFromExpression();
            if (this.HasMergeMatchedAndConditionExpression()) this.CollectMergeMatchedAndConditionFromExpression();
            if (this.HasMergeMatchedAndOneNotConditionExpression()) this.CollectMergeMatchedAndOneNotConditionFromExpression();
            if (this.HasDeleteMatchedAndConditionExpression()) this.CollectDeleteMatchedAndConditionFromExpression();
            if (this.HasDeleteMatchedAndOneNotConditionExpression()) this.CollectDeleteMatchedAndOneNotConditionFromExpression();
            if (this.HasSynchronizeMatchedAndConditionExpression()) this.CollectSynchronizeMatchedAndConditionFromExpression();
            if (this.HasSynchronizeMatchedAndOneNotConditionExpression()) this.CollectSynchronizeMatchedAndOneNotConditionFromExpression();
            if (this.DeleteMatchedAndConditionNames != null) this.CollectDeleteMatchedAndCondition();
            if (this.DeleteMatchedAndOneNotConditionNames != null) this.CollectDeleteMatchedAndOneNotCondition();

            // Output columns are removed last, after ResolveOutputDirection has added the
            // auto-mapped identity columns.
            if (this.HasIgnoreColumnOutputExpression()) this.RemoveIgnoredOutputColumns();
            if (this.IgnoreColumnOutputNames != null) this.RemoveIgnoreColumnOutput();
        }

        /// <summary>
        /// Each provider's default batch size when BatchSize is 0, and its own checks: MySQL 200
        /// rows, SQLite 25 (and an internal transaction when none is given), SQL Server and
        /// PostgreSQL 10000, Oracle 2000 for insert and delete and 200 otherwise, Firebird one row
        /// when values are read back and 125 otherwise.
        /// </summary>
        private void ApplyProviderDefaults()
        {
            // Providers without a case here keep the batch size and timeout set in
            // PrepareOperation.
            switch (this.Provider)
            {
                case ProviderType.MySql:
                case ProviderType.MySqlDevArt:
                case ProviderType.MySqlConnector:
                    this.Context.BatchSize = this.BatchSize == 0 ? 200 : this.BatchSize;
                    break;
                case ProviderType.SQLite:
                case ProviderType.SQLiteMicrosoft:
                case ProviderType.SQLiteDevArt:
                    this.Context.BatchSize = this.BatchSize == 0 ? 25 : this.BatchSize;
                    // The internal transaction defaults to ByOperation only when the caller gave
                    // neither a transaction nor an internal transaction type.
                    if (this.Transaction == null && this.InternalTransaction == InternalTransactionType.None)
                    {
                        this.InternalTransaction = InternalTransactionType.ByOperation;
                    }
                    break;
                case ProviderType.SqlServer:
                case ProviderType.GlimpseSqlServer:
                case ProviderType.HibernatingRhinosAppenderSqlServer:
                case ProviderType.MiniProfilerSqlServer:
                    // SQL Server keeps the common defaults and only checks SqlBulkCopyOptions when
                    // some are set.
                    if (this.HasSqlBulkCopyOptions())
                    {
                        this.ValidateSqlBulkCopyOptions();
                    }
                    break;
                case ProviderType.SqlServerCompact:
                    // The batch timeout is forced to 0 for SQL Server Compact whatever was set.
                    // Every action but Insert also gets a unique index and its ordinals.
                    this.Context.BatchTimeout = 0;
                    this.ValidateParallelSynchronize();
                    if (this.Action != BulkOperationActionType.Insert)
                    {
                        this.SetUniqueIndex();
                        this.MapIndexOrdinals();
                    }
                    break;
                case ProviderType.Oracle:
                case ProviderType.OracleManaged:
                case ProviderType.OracleDevArt:
                case ProviderType.HibernatingRhinosAppenderOracle:
                case ProviderType.HibernatingRhinosAppenderOracleDevArt:
                case ProviderType.HibernatingRhinosAppenderOracleManaged:
                    // Oracle keeps a caller's batch size. With BatchSize 0 an Insert gets 2000
                    // rows per batch and an Update gets 200.
                    if (this.BatchSize == 0)
                    {
                        this.Context.BatchSize = this.Action == BulkOperationActionType.Insert || this.Action == BulkOperationActionType.Delete ? 2000 : 200;
                    }
                    break;
                case ProviderType.Firebird:
                    // Firebird's batch size is set whatever BatchSize holds: 1 with audit or any
                    // output mapping, otherwise 125.
                    this.Context.BatchSize = this.UseAudit || this.Context.OutputMappings.Count > 0 ? 1 : 125;
                    break;
            }
        }

        internal ProviderType ResolveProvider()
        {
            // The connection object is required here; a connection string on its own does not
            // satisfy this check.
            if (this.Connection2 == null)
            {
                throw new System.Exception("Yo oublie pas de set la connection seul truc utile pour check une connection xD");
            }

            this.InitializeMappingContext();
            this.PrepareTemporaryTable();
            // After detection the provider is compared with the enum's default value, and still
            // holding that value counts as detection failing.
            if (this.Provider == default(ProviderType))
            {
                throw new System.Exception("Oops! We’re unable to correctly detect your provider. Please contact us with a minimal reproducible example.");
            }

            return this.Provider;
        }

        internal void PrepareTemporaryTable()
        {
            // A provider that is already known is left alone. Otherwise it is detected by opening
            // the connection string when that is all there is, or through ResolveProvider2.
            if (this.Provider == ProviderType.None)
            {
                if (this.HasConnectionString())
                {
                    this.TryOpenSqlServer();
                    return;
                }

                this.ResolveProvider2();
                return;
            }
        }

        private bool ShouldSkipEmptyRows()
        {
            // Zero rows skip every action except Synchronize. For example, an empty Insert makes
            // PrepareOperation return false.
            return this.Context.Iterator.Count == 0 && this.Action != BulkOperationActionType.Synchronize;
        }

        private bool IsEnumerableDataSource()
        {
            int streaming;
            // Only a streaming iterator qualifies; a source that is already in memory is not
            // converted again.
            if (!this.Context.Iterator.IsStreaming)
            {
                streaming = 0;
            }
            else
            {
                streaming = 1;
            }

            // Because IEnumerable<T> is covariant, a sequence of DataRow or of any other reference
            // type passes this test. A sequence of value types does not.
            return streaming == 1 && this.Source is IEnumerable<object>;
        }

        private bool IsInMemoryList()
        {
            return !this.Context.Iterator.IsStreaming;
        }

        private bool IsNotCancelled()
        {
            return !this.UseParallel;
        }

        private void ConvertToMemorySource()
        {
            bool converted = false;
            System.Exception conversionError = null;
            try
            {
                // DataRow sequences are tested first so they get the DataRow accessor rather than
                // the generic object one.
                if (this.Source is System.Collections.Generic.IEnumerable<System.Data.DataRow>)
                {
                    this.Context.Iterator = AccessorIterator.FromDataRows(System.Linq.Enumerable.ToList((System.Collections.Generic.IEnumerable<System.Data.DataRow>)this.Source));
                }
                else
                {
                    if (this.Source is System.Collections.Generic.IEnumerable<object>)
                    {
                        this.Context.Iterator = AccessorIterator.FromList<System.Object>(System.Linq.Enumerable.ToList((System.Collections.Generic.IEnumerable<System.Object>)this.Source));
                    }
                    else
                    {
                        throw new System.Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");
                    }
                }

                // The flag is set only when every branch completed, so an unsupported type or a
                // failing enumeration both reach the wrapped exception below.
                converted = true;
            }
            catch (System.Exception _Exception)
            {
                conversionError = _Exception;
            }

            if (!converted)
            {
                throw new System.Exception("An error occured while converting the IEnumerable DataSource to a List. Enumerable are not supported yet unless it can be converted to a list. See the inner exception for details.", conversionError);
            }
        }

        private void ConvertReaderToMemorySource()
        {
            bool converted = false;
            System.Exception conversionError = null;
            try
            {
                // DataTable.Load reads the reader to its end into memory, and the table is then
                // wrapped in a DataTableCursor so it can be read many times.
                if (this.Source is System.Data.IDataReader)
                {
                    System.Data.DataTable dataTable = new DataTable();
                    dataTable.Load((System.Data.IDataReader)this.Source);
                    this.Context.Iterator = new DataTableCursor(dataTable);
                }
                else
                {
                    if (this.Source is System.Collections.Generic.IEnumerable<System.Data.DataRow>)
                    {
                        this.Context.Iterator = AccessorIterator.FromDataRows(System.Linq.Enumerable.ToList((System.Collections.Generic.IEnumerable<System.Data.DataRow>)this.Source));
                    }
                    else
                    {
                        if (this.Source is System.Collections.IEnumerable)
                        {
                            this.Context.Iterator = AccessorIterator.FromList<System.Object>(System.Linq.Enumerable.ToList((System.Collections.Generic.IEnumerable<System.Object>)this.Source));
                        }
                        else
                        {
                            throw new System.Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");
                        }
                    }
                }

                // As in ConvertToMemorySource, any failure is rethrown with the original exception
                // as the inner one.
                converted = true;
            }
            catch (System.Exception _Exception)
            {
                conversionError = _Exception;
            }

            if (!converted)
            {
                throw new System.Exception("An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.", conversionError);
            }
        }

        private bool HasMappings()
        {
            // Counts every filed mapping, whatever its direction, so any caller mapping turns
            // auto-mapping off.
            return this.Context.Mappings.Count > 0;
        }

        private bool IsByIndexerNameMapping()
        {
            // Each of these three predicates matches one AutoMap value. Any other value, such as
            // none of them, leaves the columns unmapped by the automatic step.
            return this.AutoMap == AutoMapType.ByIndexerName;
        }

        private bool IsByNameMapping()
        {
            return this.AutoMap == AutoMapType.ByName;
        }

        private bool IsByOrdinalMapping()
        {
            return this.AutoMap == AutoMapType.ByOrdinal;
        }
    }
}
