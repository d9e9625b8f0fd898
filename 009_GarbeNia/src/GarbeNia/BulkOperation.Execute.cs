/*
 * Runs one bulk operation from setup to completion: Execute calls Prepare, then, unless
 * preparation ends early, applies a licence gate and hands off to Run. Prepare fills the shared
 * Context and column state in a fixed order: source conversion, option validation, connection and
 * provider resolution, a cached schema lookup, column mappings, per-action column options and key
 * matching. It ends by choosing batch size and timeout defaults per provider. When
 * IsProviderSpecified returns true, that whole pass is skipped and only the logging, stopwatch and
 * row-count setup runs. Run raises the executing callback, checks options and cancellation,
 * applies the compiler's column set, gathers audit entries and raises the closing callbacks.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Returns without running when Prepare returns false and throws when the licence check
        /// fails; every other path ends by calling Run.
        /// </summary>
        internal void Execute()
        {
            // The licence check runs between the preparation and the run, and only after a full
            // preparation pass; a preparation that ends the operation early stops it here.
            bool isCompiled = IsProviderSpecified();
            // A false result comes from one of Prepare's two early exits: an empty source that
            // ShouldSkipEmpty accepts, or a required key lookup where CanUseBulkUpdate returns
            // false.
            if (!Prepare())
            {
                return;
            }

            if (!isCompiled)
            {
                // License
                if (!IsSqlServer)
                {
                    // The validator is called only when neither IsSqlServer nor IsOrdered is true;
                    // the trailing false argument is passed to IsValid only, not to
                    // GetErrorMessage.
                    if (!IsOrdered)
                    {
                        if (!LicenseValidator.IsValid(Provider2, SuppressErrors, _isDapperPlus, _isLinqToSql, false))
                        {
                            // The message is built from the same provider and flag values that
                            // failed the check, so it describes the rejected setup.
                            throw new Exception(LicenseValidator.GetErrorMessage(Provider2, SuppressErrors, _isDapperPlus, _isLinqToSql));
                        }
                    }
                }

                // IsCompiled is set only at the end of a full preparation pass, and only when
                // UseCompileSetting is already true.
                if (UseCompileSetting)
                {
                    // Reached only when isCompiled was false, so an operation that skipped
                    // preparation never sets IsCompiled here.
                    IsCompiled = true;
                }
            }

            // Run is reached both after a full preparation and after a skipped one, so its checks
            // and callbacks apply in either case.
            Run();
        }

        /// <summary>
        /// Prepares the operation for a run (a compiled operation skips the preparation). Returns
        /// false when the preparation ends the operation early.
        /// </summary>
        internal bool Prepare()
        {
            // Both query-based actions start with RowsAffected at -1; other action types keep
            // whatever value they already hold.
            if (ActionType == BulkOperationActionType.UpdateFromQuery || ActionType == BulkOperationActionType.DeleteFromQuery)
            {
                RowsAffected = -1;
            }

            // Logger
            if (CaptureSql)
            {
                // The buffer is created only when missing and is not cleared here, so SQL captured
                // earlier on this instance stays in it.
                if (_LogDump == null)
                {
                    _LogDump = new StringBuilder();
                }
            }

            // Sql Stopwatch
            if (UseStopwatchForSqlExecutingTime)
            {
                // An existing timer is kept rather than replaced; this method neither starts nor
                // resets it.
                if (ExecutionTimer == null)
                {
                    ExecutionTimer = new Stopwatch();
                }
            }

            // Everything in this block is skipped when IsProviderSpecified returns true, and
            // Prepare then returns true after only the setup above.
            if (!IsProviderSpecified())
            {
                // Option
                InitializeSettings();
                ValidateDataSourceNotNull();
                // The source checks below run in sequence, so each one sees the source as the step
                // before it left it.
                ConvertDataSourceToIterator();

                if (IsEnumerableSource())
                {
                    ConvertEnumerableToMemory();
                }

                if (IsMemorySource())
                {
                    // A data reader is copied into memory only for a memory source for which
                    // IsIncomplete returns false.
                    if (!IsIncomplete())
                    {
                        ConvertDataReaderToMemory();
                    }
                }

                if (ShouldSkipEmpty())
                {
                    // An empty source can end the operation here, before any validation,
                    // connection work or callback. In that case BulkOperationExecutingSetting and Completed are
                    // not raised.
                    return false;
                }

                // Validate
                ValidateBatchDelayInterval();
                // These option checks run only after the empty-source exit, so a source that ends
                // the operation there is never validated.
                ValidateBatchSize();
                ValidateBatchTimeout();

                if (!HasDestinationTableName())
                {
                    // The name is resolved only when none was given; the check after it runs on
                    // either a given or a resolved name.
                    ResolveDestinationTableName();
                }
                ValidateDestinationTableName();

                if (IsParallelProcessing())
                {
                    // The parallel limits are validated only when parallel processing is on;
                    // otherwise those settings are not checked here.
                    ValidateParallelBatchByTask();
                    ValidateParallelMinBatch();
                    ValidateParallelMinRecord();
                }

                ValidateTemporaryTableBatchByTable();
                ValidateTemporaryTableInsertBatchSize();
                ValidateTemporaryTableMinRecord();
                ValidateInternalTransactionExclusive();

                // Exactly one of the two transaction checks runs, chosen by whether an internal
                // transaction is configured.
                if (HasInternalTransaction())
                {
                    ValidateByOperationParallel();
                }
                else
                {
                    ValidateExternalTransactionParallel();
                }

                // Connection
                ValidateConnectionPresent();
                ValidateExclusiveConnection();

                // The connection source is checked only when IsSchemaLoaded returns true.
                if (IsSchemaLoaded())
                {
                    ValidateConnectionSource();
                }

                // A named connection string is validated and loaded first; the provider is read
                // from configuration only when that entry carries one.
                if (HasConnectionStringName())
                {
                    ValidateConnectionName();
                    LoadConnectionString();
                    if (HasConnectionStringProvider())
                    {
                        ResolveProviderFromConfig();
                    }
                }

                if (HasSourceConnection())
                {
                    // The open-connection check applies only when a source connection is present.
                    ValidateConnectionOpen();
                }

                // A provider that is already set takes precedence over both resolution steps;
                // without one, a sync connection string selects ResolveProvider2 and anything else
                // falls back to ResolveProvider.
                if (!HasProviderSet())
                {
                    if (HasSyncConnectionString())
                    {
                        ResolveProvider2();
                    }
                    else
                    {
                        ResolveProvider();
                    }
                }

                // Set on every full preparation, after the provider steps above and before the
                // provider-specific operation is resolved.
                Context.ResolveProviderFromSchema = true;

                ResolveProviderOperation();
                // The table name is normalised once the provider is known; the schema name is
                // applied afterwards, and only when DestinationSchemaName is neither null nor
                // empty.
                NormalizeDestinationTableName();

                // Schema path
                if (!string.IsNullOrEmpty(DestinationSchemaName))
                {
                    ApplyDestinationSchemaName();
                }

                // The key is fetched before the cache lookup. On a hit the cached table is
                // restored; on a miss the schema is read and then stored, so a later run with the
                // same key takes the cached path.
                FetchSchemaKey();
                if (LoadSchemaFromCache())
                {
                    RestoreCachedTable();
                }
                else
                {
                    FetchSchemaTable();
                    CacheSchemaTable();
                }

                // Column mappings
                MergeColumnMappings();
                // Merged mappings are resolved before the per-kind steps below, which run only
                // when HasColumnMappings2 is true.
                ResolveColumnMappings();

                if (HasColumnMappings2())
                {
                    if (HasExpressionMappings())
                    {
                        ResolveExpressionColumns();
                    }

                    if (HasSourceOrdinalMappings())
                    {
                        // Source ordinals are validated only when HasUnsupportedSource returns
                        // true, but they are resolved for every source that has ordinal mappings.
                        if (HasUnsupportedSource())
                        {
                            ValidateSourceOrdinals();
                        }
                        ResolveSourceOrdinals();
                    }

                    if (HasNameMappings())
                    {
                        ResolveColumnNames();
                    }

                    if (HasConstantMappings())
                    {
                        ResolveConstantValues();
                    }

                    if (HasValueFactoryMappings())
                    {
                        ResolveValueFactories();
                    }

                    if (HasInputColumns())
                    {
                        ResolveMappingByAttributes();
                    }

                    if (HasKeyColumns())
                    {
                        // Destination ordinals are validated before they are mapped, so
                        // ResolveOrdinalMappings works on checked values.
                        ValidateDestinationOrdinals();
                        ResolveOrdinalMappings();
                    }

                    if (HasOutputColumns())
                    {
                        ResolveMappingByName();
                    }

                    // Runs at the end of the mapping block whenever HasColumnMappings2 is true,
                    // whichever of the per-kind steps ran.
                    SetRowsAffectedValidation();
                }

                if (HasColumnInputLambda())
                {
                    // From here on, each column role is set by a lambda step followed by a names
                    // step; when both forms are present both run, with the names step last.
                    ResolveColumnInput();
                }
                if (HasColumnInputNames())
                {
                    ResolveColumnInputNames();
                }

                if (HasColumnInputOutputLambda())
                {
                    ResolveColumnInputOutput();
                }
                if (HasColumnInputOutputNames())
                {
                    ResolveColumnInputOutputNames();
                }

                if (HasColumnOutputLambda())
                {
                    ResolveColumnOutput();
                }
                if (HasColumnOutputNames())
                {
                    ResolveColumnOutputNames();
                }

                if (HasColumnPrimaryKeyLambda())
                {
                    ResolvePrimaryKeys();
                }
                if (HasColumnPrimaryKeyNames())
                {
                    ResolveColumnPrimaryKeyNames();
                }

                if (HasColumnSynchronizeDeleteKeySubsetLambda())
                {
                    ResolveSynchronizeDeleteKeys();
                }
                if (HasColumnSynchronizeDeleteKeySubsetNames())
                {
                    ResolveDeleteKeyColumns();
                }

                // These checks run before auto mapping, so they cover the mappings built above and
                // not the ones auto mapping adds.
                ValidateSourceNameMappings();
                ValidateDestinationColumns();
                ValidateUniqueDestinations();

                if (!HasColumnMappings())
                {
                    // Auto mapping applies only when HasColumnMappings returns false, and at most
                    // one mode runs, tried in the order name, ordinal, indexer name; if none is
                    // on, no mapping is added.
                    if (IsAutoMapByName())
                    {
                        ResolveByName();
                    }
                    else if (IsAutoMapByOrdinal())
                    {
                        ResolveByOrdinal();
                    }
                    else if (IsAutoMapByIndexerName())
                    {
                        ResolveByIndexerName();
                    }
                }

                // Column options
                if (HasMergeMatchedAndConditionLambda())
                {
                    // Every column option from here to the staging formulas follows the same
                    // pairing: the lambda step runs first and the names step runs after it.
                    ApplyMergeMatchedAndConditionLambda();
                }
                if (HasMergeMatchedAndConditionNames())
                {
                    CollectMergeMatchedMappings();
                }

                if (HasMergeMatchedAndOneNotConditionLambda())
                {
                    ApplyMergeMatchedAndOneNotConditionLambda();
                }
                if (HasMergeMatchedAndOneNotConditionNames())
                {
                    CollectMergeMatchedOneNotMappings();
                }

                if (HasUpdateMatchedAndConditionLambda())
                {
                    ApplyUpdateMatchedAndConditionLambda();
                }
                if (HasUpdateMatchedAndConditionNames())
                {
                    CollectUpdateMatchedMappings();
                }

                if (HasUpdateMatchedAndOneNotConditionLambda())
                {
                    ApplyUpdateMatchedAndOneNotConditionLambda();
                }
                if (HasUpdateMatchedAndOneNotConditionNames())
                {
                    CollectUpdateMatchedOneNotMappings();
                }

                if (HasDeleteMatchedAndConditionLambda())
                {
                    ApplyDeleteMatchedAndConditionLambda();
                }
                if (HasDeleteMatchedAndConditionNames())
                {
                    CollectDeleteMatchedAndCondition();
                }

                if (HasDeleteMatchedAndOneNotConditionLambda())
                {
                    ApplyDeleteMatchedAndOneNotConditionLambda();
                }
                if (HasDeleteMatchedAndOneNotConditionNames())
                {
                    CollectDeleteMatchedAndOneNotCondition();
                }

                if (HasSynchronizeMatchedAndConditionLambda())
                {
                    ApplySynchronizeMatchedAndConditionLambda();
                }
                if (HasSynchronizeMatchedAndConditionNames())
                {
                    CollectSynchronizeMatchedMappings();
                }

                if (HasSynchronizeMatchedAndOneNotConditionLambda())
                {
                    ApplySynchronizeMatchedAndOneNotConditionLambda();
                }
                if (HasSynchronizeMatchedAndOneNotConditionNames())
                {
                    CollectSynchronizeMatchedOneNotMappings();
                }

                if (HasIgnoreOnInsertLambda())
                {
                    ApplyIgnoreOnInsertLambda();
                }
                if (HasIgnoreOnInsertNames())
                {
                    MarkIgnoreOnInsert();
                }

                if (HasIgnoreOnUpdateLambda())
                {
                    ApplyIgnoreOnUpdateLambda();
                }
                if (HasIgnoreOnUpdateNames())
                {
                    MarkUpdateIgnored();
                }

                if (HasIgnoreOnMergeInsertLambda())
                {
                    ApplyIgnoreOnMergeInsertLambda();
                }
                if (HasIgnoreOnMergeInsertNames())
                {
                    MarkIgnoreOnMergeInsert();
                }

                if (HasIgnoreOnMergeUpdateLambda())
                {
                    ApplyIgnoreOnMergeUpdateLambda();
                }
                if (HasIgnoreOnMergeUpdateNames())
                {
                    MarkIgnoreOnMergeUpdate();
                }

                if (HasIgnoreOnSynchronizeInsertLambda())
                {
                    ApplyIgnoreOnSynchronizeInsertLambda();
                }
                if (HasIgnoreOnSynchronizeInsertNames())
                {
                    MarkSynchronizeInsertIgnored();
                }

                if (HasIgnoreOnSynchronizeUpdateLambda())
                {
                    ApplyIgnoreOnSynchronizeUpdateLambda();
                }
                if (HasIgnoreOnSynchronizeUpdateNames())
                {
                    MarkSynchronizeUpdateIgnored();
                }

                if (HasCoalesceOnMergeUpdateLambda())
                {
                    ApplyCoalesceOnMergeUpdateLambda();
                }
                if (HasCoalesceOnMergeUpdateNames())
                {
                    MarkCoalesceOnMergeUpdate();
                }

                if (HasCoalesceDestinationOnMergeUpdateLambda())
                {
                    ApplyCoalesceDestinationOnMergeUpdateLambda();
                }
                if (HasCoalesceDestinationOnMergeUpdateNames())
                {
                    MarkCoalesceDestinationOnMergeUpdate();
                }

                if (HasCoalesceOnSynchronizeUpdateLambda())
                {
                    ApplyCoalesceOnSynchronizeUpdateLambda();
                }
                if (HasCoalesceOnSynchronizeUpdateNames())
                {
                    MarkCoalesceOnSynchronizeUpdate();
                }

                if (HasCoalesceDestinationOnSynchronizeUpdateLambda())
                {
                    ApplyCoalesceDestinationOnSynchronizeUpdateLambda();
                }
                if (HasCoalesceDestinationNames())
                {
                    MarkCoalesceDestinationOnSynchronizeUpdate();
                }

                if (HasCoalesceOnUpdateLambda())
                {
                    ApplyCoalesceOnUpdateLambda();
                }
                if (HasCoalesceOnUpdateNames())
                {
                    MarkCoalesceOnUpdate();
                }

                if (HasCoalesceDestinationOnUpdateLambda())
                {
                    ApplyCoalesceDestinationOnUpdateLambda();
                }
                if (HasCoalesceDestinationOnUpdateNames())
                {
                    MarkCoalesceDestinationOnUpdate();
                }

                if (HasIgnoreOnDeleteMatchedAndConditionLambda())
                {
                    ApplyIgnoreOnDeleteMatchedAndConditionLambda();
                }
                if (HasIgnoreOnDeleteMatchedAndConditionNames())
                {
                    ResetIgnoreOnDeleteMatchedAndCondition();
                }

                if (HasIgnoreOnDeleteMatchedAndOneNotConditionLambda())
                {
                    ApplyIgnoreOnDeleteMatchedAndOneNotConditionLambda();
                }
                if (HasIgnoreOnDeleteMatchedAndOneNotConditionNames())
                {
                    ResetIgnoreOnDeleteMatchedAndOneNotCondition();
                }

                if (HasIgnoreOnMergeMatchedAndConditionLambda())
                {
                    ApplyIgnoreOnMergeMatchedAndConditionLambda();
                }
                if (HasIgnoreOnMergeMatchedAndConditionNames())
                {
                    ResetIgnoreOnMergeMatchedAndCondition();
                }

                if (HasIgnoreOnMergeMatchedAndOneNotConditionLambda())
                {
                    ApplyIgnoreOnMergeMatchedAndOneNotConditionLambda();
                }
                if (HasIgnoreOnMergeMatchedAndOneNotConditionNames())
                {
                    ResetIgnoreOnMergeMatchedAndOneNotCondition();
                }

                if (HasIgnoreOnUpdateMatchedAndConditionLambda())
                {
                    ApplyIgnoreOnUpdateMatchedAndConditionLambda();
                }
                if (HasIgnoreOnUpdateMatchedAndConditionNames())
                {
                    RebuildUpdateMatchedIgnoreList();
                }

                if (HasIgnoreOnUpdateMatchedAndOneNotConditionLambda())
                {
                    ApplyIgnoreOnUpdateMatchedAndOneNotConditionLambda();
                }
                if (HasIgnoreOnUpdateMatchedAndOneNotConditionNames())
                {
                    RebuildUpdateMatchedOneNotIgnoreList();
                }

                if (HasIgnoreOnSynchronizeMatchedAndConditionLambda())
                {
                    ApplyIgnoreOnSynchronizeMatchedAndConditionLambda();
                }
                if (HasIgnoreOnSynchronizeMatchedAndConditionNames())
                {
                    RebuildSynchronizeMatchedIgnoreList();
                }

                if (HasIgnoreOnSynchronizeMatchedAndOneNotConditionLambda())
                {
                    ApplyIgnoreOnSynchronizeMatchedAndOneNotConditionLambda();
                }
                if (HasIgnoreOnSynchronizeMatchedAndOneNotConditionNames())
                {
                    RebuildSynchronizeMatchedOneNotIgnoreList();
                }

                if (HasColumnStagingTableFormulaLambda())
                {
                    ApplyColumnStagingTableFormulaLambda();
                }
                if (HasColumnStagingTableFormulaNames())
                {
                    ResolveStagingFormulas();
                }

                if (HasFilterExpression())
                {
                    // Excluded columns are removed after all column options are set and before the
                    // merge and synchronize input lists below are applied.
                    RemoveExcludedColumns();
                }
                if (HasIgnoreColumnOutputNames())
                {
                    // Ignored output columns are removed after the filter step, also before the
                    // input lists are applied.
                    RemoveIgnoreColumnOutput();
                }

                if (HasOnMergeUpdateInputLambda())
                {
                    ApplyMergeUpdateColumns();
                }
                if (HasOnMergeUpdateInputNames())
                {
                    ApplyOnMergeUpdateInputs();
                }

                if (HasOnMergeInsertInputLambda())
                {
                    ApplyMergeInsertColumns();
                }
                if (HasOnMergeInsertInputNames())
                {
                    ApplyOnMergeInsertInputs();
                }

                if (HasOnSynchronizeInsertInputLambda())
                {
                    ApplySynchronizeInsertColumns();
                }
                if (HasOnSynchronizeInsertInputNames())
                {
                    ApplyOnSynchronizeInsertInputs();
                }

                if (HasOnSynchronizeUpdateInputLambda())
                {
                    ApplySynchronizeUpdateColumns();
                }
                if (HasOnSynchronizeUpdateInputNames())
                {
                    ApplyOnSynchronizeUpdateInputs();
                }

                // Key lookup
                var requiresKeyLookup = RequiresKeyLookup();
                // Matching runs when a key lookup is required or UseCompile is set; with
                // UseCompile alone, records are matched but the primary key checks below are
                // skipped.
                if (requiresKeyLookup || UseCompile)
                {
                    if (!HasMatchedRecords())
                    {
                        // Primary key matching is tried first, and identity matching is the
                        // fallback when MatchPrimaryKeys returns false; both are skipped when
                        // HasMatchedRecords is already true.
                        if (!MatchPrimaryKeys())
                        {
                            MatchIdentityRecords();
                        }
                    }

                    if (requiresKeyLookup)
                    {
                        ValidatePrimaryKeys();
                        if (!CanUseBulkUpdate())
                        {
                            // Returning false here makes Execute return before the licence step
                            // and before Run, so no callbacks are raised.
                            return false;
                        }
                    }
                }

                if (InternalOptions.AutoMapOutputIdentity)
                {
                    // Runs only when InternalOptions.AutoMapOutputIdentity is on, after key
                    // matching has finished.
                    AddFirstUnmappedKey();
                }

                // These finishing steps run in a fixed order after all mapping and option steps:
                // the source, destination, merge, update, input, identity, inserted and deleted
                // lists are built before the index, matching, truncation, default and output
                // steps.
                EnsureAllSourceMapped();
                EnsureAllDestinationMapped();
                FillMergeColumns();
                FillUpdateColumns();
                CollectInputColumns();
                CollectNonIdentityColumns();
                BuildInsertedColumns();
                BuildDeletedColumns();
                AddIndexColumns();
                ResolveMatchingColumns();
                ApplyAutoTruncate();
                ResolveNullDefaults();
                ValidateDefaultValueAccess();
                PrepareOutputColumns();

                if (SuppressErrors)
                {
                    // Column values are converted only when SuppressErrors is set.
                    ConvertColumnValues();
                }

                // Timeout
                Context.Timeout = BatchTimeoutValue != 0
                    ? BatchTimeoutValue
                    : (Connection2 != null && Connection2.ConnectionTimeout > 120 ? Connection2.ConnectionTimeout : 120);
                // The timeout just above keeps a nonzero BatchTimeoutValue as it is; otherwise it
                // uses the connection timeout when Connection2 exists and that timeout exceeds
                // 120, else 120. For example, 0 with a 30 second connection gives 120, and 0 with
                // 300 gives 300. Some provider branches below reset it to 0. RetryCount is fixed
                // at 100000 on every full preparation.
                Context.RetryCount = 100000;

                // Provider settings
                if (Provider2 == ProviderType.MySql || Provider2 == ProviderType.MySqlDevArt || Provider2 == ProviderType.MySqlConnector)
                {
                    // A BatchSize2 of 0 stands for no user value, and each branch then substitutes
                    // its own default, here 200 rows; providers not listed below keep
                    // Context.BatchSize unchanged.
                    Context.BatchSize = BatchSize2 == 0 ? 200 : BatchSize2;
                }
                else if (Provider2 == ProviderType.SQLite || Provider2 == ProviderType.SQLiteMicrosoft || Provider2 == ProviderType.SQLiteDevArt)
                {
                    // SQLite defaults to one row per batch; for example, a BatchSize2 of 0 gives 1
                    // and a BatchSize2 of 50 gives 50.
                    Context.BatchSize = BatchSize2 == 0 ? 1 : BatchSize2;
                    if (Transaction == null)
                    {
                        // Without an external transaction, a mode of None is raised to
                        // ByOperation; any other mode, or a set Transaction, is left unchanged.
                        if (TransactionMode == InternalTransactionType.None)
                        {
                            TransactionMode = InternalTransactionType.ByOperation;
                        }
                    }
                }
                else if (Provider2 == ProviderType.SqlServer || Provider2 == ProviderType.GlimpseSqlServer || Provider2 == ProviderType.HibernatingRhinosAppenderSqlServer || Provider2 == ProviderType.MiniProfilerSqlServer)
                {
                    if (AllowDuplicates)
                    {
                        // Overrides the timeout computed above whenever AllowDuplicates is set.
                        Context.Timeout = 0;
                    }
                    // The SQL Server default is 10000 rows per batch. This branch also runs the
                    // SqlBulkCopy option check, but only when SqlBulkCopyOptions has a value.
                    Context.BatchSize = BatchSize2 == 0 ? 10000 : BatchSize2;
                    if (HasSqlBulkCopyOptions())
                    {
                        ValidateSqlBulkCopyOptions();
                    }
                    // Compiler.Initialize is called only in this SQL Server branch, after the
                    // batch size and option checks.
                    Compiler.Initialize();
                }
                else if (Provider2 == ProviderType.SqlServerCompact)
                {
                    Context.BatchSize = BatchSize2 == 0 ? 10000 : BatchSize2;
                    // Unlike the other branches, this one sets the timeout to 0 without any
                    // condition.
                    Context.Timeout = 0;
                    ValidateParallelSynchronize();
                    // The unique index and ordinal mapping checks are skipped for plain inserts
                    // only.
                    if (ActionType != BulkOperationActionType.Insert)
                    {
                        ValidateUniqueIndex();
                        ValidateColumnOrdinalMapping();
                    }
                }
                else if (Provider2 == ProviderType.PostgreSql || Provider2 == ProviderType.PostgreSqlDevArt)
                {
                    Context.BatchSize = BatchSize2 == 0 ? 10000 : BatchSize2;
                    if (AllowDuplicates)
                    {
                        // As in the SQL Server branch, the timeout is set to 0 only when
                        // AllowDuplicates is set.
                        Context.Timeout = 0;
                    }
                }
                else if (Provider2 == ProviderType.Oracle || Provider2 == ProviderType.OracleManaged || Provider2 == ProviderType.OracleDevArt || Provider2 == ProviderType.HibernatingRhinosAppenderOracle || Provider2 == ProviderType.HibernatingRhinosAppenderOracleDevArt || Provider2 == ProviderType.HibernatingRhinosAppenderOracleManaged)
                {
                    // Insert and Delete default to 2000 rows per batch and every other action to
                    // 200; a nonzero BatchSize2 overrides both.
                    if (ActionType == BulkOperationActionType.Insert || ActionType == BulkOperationActionType.Delete)
                    {
                        Context.BatchSize = BatchSize2 == 0 ? 2000 : BatchSize2;
                    }
                    else
                    {
                        Context.BatchSize = BatchSize2 == 0 ? 200 : BatchSize2;
                    }

                    if (ActionType == BulkOperationActionType.Insert)
                    {
                        if (InsertIfNotExists)
                        {
                            // For an insert with InsertIfNotExists, the filters already gathered
                            // on the context are cleared, and this happens in this branch only.
                            Context.Filters.Clear();
                        }
                    }
                }
                else if (Provider2 == ProviderType.Firebird)
                {
                    // This branch ignores BatchSize2: a batch is one row when audit is on or any
                    // filter is present, otherwise 125.
                    Context.BatchSize = UseAudit || Context.Filters.Count > 0 ? 1 : 125;
                }
                else if (Provider2 == ProviderType.Effort)
                {
                    // Sets the batch size to int.MaxValue, the largest value an int can hold; the
                    // next branch does the same.
                    Context.BatchSize = int.MaxValue;
                }
                else if (Provider2 == ProviderType.EFCoreInMemory)
                {
                    Context.BatchSize = int.MaxValue;
                }

            }

            // Reached both after a full preparation and after a skipped one.
            return true;
        }

        /// <summary>Runs the prepared operation: the callbacks, the checks and the execution.</summary>
        internal void Run()
        {
            // The executing callback runs before the option, cancellation and licence checks, so
            // it is raised even when one of those then throws.
            BulkOperationExecutingSetting?.Invoke(this);

            if (Debug1)
            {
                // Runs only when Debug1 is set, before option validation.
                ThrowIteratorDiagnostics();
            }

            ValidateOptions();

            var cancellationToken = OperationCancellation;
            // Cancellation is checked once here, before any column work; this method does not
            // check the token again.
            cancellationToken.ThrowIfCancellationRequested();

            // When IsBulkCopySupported returns true for Provider2, Run always ends by throwing.
            // The flags pick the message in the order SuppressErrors, _isDapperPlus, _isLinqToSql,
            // and a last message covers the case where none of them is set.
            if (ProviderSupport.IsBulkCopySupported(Provider2))
            {
                if (SuppressErrors)
                {
                    throw new Exception(LicenseValidator.FormatMessage("ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://vendor-one.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month."));
                }

                if (_isDapperPlus)
                {
                    throw new Exception(LicenseValidator.FormatMessage("ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://vendor-two.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month."));
                }

                if (_isLinqToSql)
                {
                    throw new Exception(LicenseValidator.FormatMessage("ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://vendor-three.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month."));
                }

                throw new Exception(LicenseValidator.FormatMessage("ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://vendor-four.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month."));
            }

            // -------------
            // EXECUTION BULK
            var columns = Compiler.GetColumns();

            // With ExcludeReadOnly, the columns are only stored in ColumnRules and Run returns, so
            // the column swap, audit collection and both closing callbacks are skipped.
            if (ExcludeReadOnly)
            {
                ColumnRules = columns;
                return;
            }

            // Mapped columns are unlocked before the compiler's column set is applied, and
            // read-only columns are restored after it.
            UnlockMappedColumns();
            Compiler.SetColumns(columns);
            RestoreReadOnlyColumns();

            // Audit
            if (AuditEnabled && (!AuditAppendMode || AuditEntryList == null))
            {
                // Without append mode, or with no list yet, the entry list is replaced by a new
                // copy of AuditBag; with append mode and an existing list, the bag's entries are
                // added to it. For example, an existing list of 3 and a bag of 2 gives 5 in append
                // mode and 2 otherwise.
                AuditEntryList = AuditBag.ToList();
            }
            else if (AuditEnabled && AuditEntryList != null && AuditAppendMode)
            {
                AuditEntryList.AddRange(AuditBag.ToList());
            }

            // BulkOperationExecutedSetting is raised before Completed. Both run only when execution reaches this
            // point without returning early or throwing.
            BulkOperationExecutedSetting?.Invoke(this);

            // Raised last, after the executed callback; an exception thrown from the executed
            // callback stops it from being raised.
            Completed?.Invoke(this);
        }
    }
}
