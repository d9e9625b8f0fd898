/*
 * Prepares and finishes one bulk operation in a single long method whose steps must run in the
 * order written, because each guarded step reads state that earlier steps left on the instance.
 * Unless synchronizing, it validates options, turns the source into a list or in-memory form,
 * resolves the destination, connection and provider, loads schema information from cache or the
 * database, and refines column mappings through paired expression and name steps. It then sets
 * provider-specific values on Context and checks the license. The tail then runs BeforeExecute,
 * option, cancellation and license checks, and round-trips column mappings through Escaper. Unless
 * SkipExecution stops it first, it also gathers audit entries and fires AfterExecute and
 * FinishedCallback.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>Represents a bulk operation to perform.</summary>
    public partial class BulkOperation : IDisposable
    {
        #region Core

        /// <summary>
        /// Returns early without AfterExecute or FinishedCallback in three cases: the
        /// empty-operation skip, an update that is not allowed, and SkipExecution. Only the last of
        /// these runs BeforeExecute first.
        /// </summary>
        internal void Execute()
        {
            // Reset RowsAffected for DELETE/UPDATE FROM
            if (ActionType == BulkOperationActionType.UpdateFromQuery || ActionType == BulkOperationActionType.DeleteFromQuery) RowsAffected = -1;

            // An existing builder is kept, so text it already holds is not discarded by a second
            // call.
            if (IsBuffering && SqlBuilder == null) SqlBuilder = new StringBuilder();

            // Initialize stopwatch
            if (UseStopwatchForSqlExecutingTime && SqlStopwatch == null) SqlStopwatch = new Stopwatch();

            // When synchronizing, everything up to the license check is skipped. The tail from
            // BeforeExecute onward then works with whatever state the instance already holds.
            if (!IsSynchronizing())
            {
                InitializeOperationState();
                ValidateDataSource();
                CreateAccessorIterator();

                // Runs before the in-memory check and the empty-operation check, so both see the
                // converted list rather than the original enumerable.
                if (IsEnumerableSource()) ConvertEnumerableToList();
                if (IsDataSourceInMemory() && !IsMemorySourceAllowed()) ConvertDataSourceToMemory();

                // This return comes before any batch, connection or schema work and before
                // BeforeExecute, so no callback fires for a skipped operation.
                if (ShouldSkipEmptyOperation()) return;

                ValidateBatchDelayInterval();
                ValidateBatchSize();
                ValidateBatchTimeout();

                // A name the caller set is left as is; either way it is validated next.
                if (!HasDestinationName()) ResolveDestinationTableName();
                ValidateDestinationTableName();

                // The three parallel settings are only validated when GetKeepExisting returns
                // true.
                if (GetKeepExisting())
                {
                    ValidateParallelBatchByTask();
                    ValidateParallelMinBatch();
                    ValidateParallelMinRecord();
                }

                ValidateTemporaryTableBatchByTable();
                ValidateTemporaryTableInsertBatchSize();
                ValidateTemporaryTableMinRecord();

                ValidateInternalTransaction();
                // Which parallel check runs depends on whether the operation owns its transaction
                // or joins an external one.
                if (HasInternalTransaction()) ValidateByOperationTransactionParallel();
                else ValidateExternalTransactionParallel();

                ValidateConnectionNotNull();
                ValidateExclusiveConnection();
                if (UsesTransaction()) ValidateConnectionSource();

                // Loading by connection string name may also set the provider. When it does, the
                // provider resolution at the next provider check is skipped.
                if (HasConnectionStringName())
                {
                    ValidateConnectionNameExists();
                    LoadConnectionString();
                    if (HasProviderName()) ResolveProviderFromName();
                }

                if (HasConnection()) ValidateConnectionOpen();

                if (!HasProvider())
                {
                    // With a connection string but no provider, SQL Server is chosen. Otherwise
                    // ResolveProvider decides.
                    if (HasConnectionString()) ResolveSqlServerProvider();
                    else ResolveProvider();
                }

                // Enabled before the adapter is created and schema information is retrieved below.
                Context.AllowSchemaLookup = true;

                CreateProviderAdapter();
                EscapeDestinationName();
                if (!string.IsNullOrEmpty(DestinationSchemaName)) ApplySchemaName();

                // The key is computed first because the cache lookup and the later store both
                // depend on it. A miss retrieves the table and caches it, so a later operation
                // with the same key can skip retrieval.
                RetrieveInformationSchemaKey();
                if (TryUseCachedSchema())
                {
                    GetCachedInformationSchemaTable();
                }
                else
                {
                    RetrieveInformationSchemaTable();
                    CacheInformationSchemaTable();
                }

                BuildColumnMappings();
                ResolveColumnMappings();

                // All mapping refinements in this block are skipped when no mappings resolved.
                if (HasResolvedMappings())
                {
                    if (HasColumnExpressions()) ResolveColumnExpressions();

                    if (HasOrdinalMappings())
                    {
                        if (RequiresSourceMetadata()) ValidateSourceOrdinals();
                        ResolveSourceOrdinals();
                    }

                    if (HasNameMappings()) ResolveColumnNames();
                    if (HasConstantMappings()) ResolveConstantValues();
                    if (HasValueFactoryMappings()) ResolveValueFactories();
                    if (HasInputColumns()) ResolveMappingByExpression();

                    // Destination ordinals are validated before they are used to build ordinal
                    // mappings.
                    if (HasPrimaryKeyColumns())
                    {
                        ValidateDestinationOrdinals();
                        ResolveOrdinalMappings();
                    }

                    if (HasOutputColumns()) ResolveMappingByName();
                    ResolveRowsAffectedValidation();
                }

                // Each option here comes as a pair, the expression form first and then its name
                // form, so names can build on what the expression step produced.
                if (HasOptionalInputA()) ResolveColumnInput();
                if (HasColumnInputNames()) ResolveColumnInputNames();
                if (HasOptionalInputB()) ResolveColumnInputOutput();
                if (HasColumnInputOutputNames()) ResolveColumnInputOutputNames();
                if (HasOptionalInputC()) ResolveColumnOutput();
                if (HasColumnOutputNames()) ResolveColumnOutputNames();
                if (HasOptionalInputD()) ResolvePrimaryKeys();
                if (HasPrimaryKeyNames()) ResolvePrimaryKeyNames();
                if (HasOptionalInputE()) ResolveSynchronizeDeleteKeys();
                if (HasSynchronizeDeleteKeyNames()) ResolveSynchronizeDeleteKeyColumns();

                ValidateSourceNames();
                ValidateDestinationColumns();
                ValidateUniqueDestinations();

                // Default mapping runs only without additional mappings, and only the first
                // matching strategy applies: by name, else by ordinal, else by indexer.
                if (!HasAdditionalMappings())
                {
                    if (UsesNameMapping()) ResolveByName();
                    else if (UsesOrdinalMapping()) ResolveByOrdinal();
                    else if (UsesIndexerNameMapping()) ResolveByIndexer();
                }

                // Ignore, default, identity, read-only, coalesce, timestamp and computed marks are
                // applied before the merge and synchronize column lists are built further down, so
                // those lists see the marks.
                if (HasOptionalInputK()) ApplyIgnoredColumns();
                if (HasIgnoredColumnNames()) ApplyIgnoredColumnNames();
                if (HasOptionalInputL()) ApplyOptionalInputL();
                if (HasNamedInputL()) ApplyNamedInputL();
                if (HasOptionalInputM()) ApplyOptionalInputM();
                if (HasNamedInputM()) ApplyNamedInputM();
                if (HasOptionalInputN()) ApplyOptionalInputN();
                if (HasNamedInputN()) ApplyNamedInputN();
                if (HasOptionalInputO()) ApplyOptionalInputO();
                if (HasNamedInputO()) ApplyNamedInputO();
                if (HasOptionalInputP()) ApplyOptionalInputP();
                if (HasNamedInputP()) ApplyNamedInputP();
                if (HasOptionalInputQ()) ApplyOptionalInputQ();
                if (HasNamedInputQ()) ApplyNamedInputQ();
                if (HasOptionalInputR()) ApplyOptionalInputR();
                if (HasNamedInputR()) ApplyNamedInputR();
                if (HasDefaultColumnExpression()) ApplyDefaultColumns();
                if (HasDefaultColumnNames()) ApplyDefaultColumnNames();
                if (HasOptionalInputJ()) ApplyOptionalInputJ();
                if (HasNamedInputJ()) ApplyNamedInputJ();
                if (HasOptionalInputF()) MarkIdentityColumns();
                if (HasMarkedIdentityNames()) MarkIdentityColumnNames();
                if (HasOptionalInputG()) MarkReadOnlyColumns();
                if (HasMarkedReadOnlyNames()) MarkReadOnlyColumnNames();
                if (HasOptionalInputH()) ApplyOptionalInputH();
                if (HasNamedInputH()) ApplyNamedInputH();
                if (HasOptionalInputI()) ApplyOptionalInputI();
                if (HasNamedInputI()) ApplyNamedInputI();
                if (HasOptionalInputAA()) ApplyOptionalInputAA();
                if (HasNamedInputAA()) ApplyNamedInputAA();
                if (HasOptionalInputAB()) ApplyOptionalInputAB();
                if (HasNamedInputAB()) ApplyNamedInputAB();
                if (HasIdentityColumnExpression()) ApplyIdentityColumns();
                if (HasCoalesceNames()) ApplyCoalesceNames();
                if (HasReadOnlyColumnExpression()) ApplyReadOnlyColumns();
                if (HasCoalesceDestinationNames()) ApplyCoalesceDestinationNames();
                if (HasTimestampColumnExpression()) ApplyTimestampColumns();
                if (HasTimestampColumnNames()) ApplyTimestampColumnNames();
                if (HasComputedColumnExpression()) ApplyComputedColumns();
                if (HasComputedColumnNames()) ApplyComputedColumnNames();
                if (HasOptionalInputU()) ApplyOptionalInputU();
                if (HasNamedInputU()) ApplyNamedInputU();
                if (HasOptionalInputV()) ApplyOptionalInputV();
                if (HasNamedInputV()) ApplyNamedInputV();
                if (HasOptionalInputS()) ApplyOptionalInputS();
                if (HasNamedInputS()) ApplyNamedInputS();
                if (HasOptionalInputT()) ApplyOptionalInputT();
                if (HasNamedInputT()) ApplyNamedInputT();
                if (HasOptionalInputW()) ApplyOptionalInputW();
                if (HasNamedInputW()) ApplyNamedInputW();
                if (HasOptionalInputX()) ApplyOptionalInputX();
                if (HasNamedInputX()) ApplyNamedInputX();
                if (HasOptionalInputY()) ApplyOptionalInputY();
                if (HasNamedInputY()) ApplyNamedInputY();
                if (HasOptionalInputZ()) ApplyOptionalInputZ();
                if (HasNamedInputZ()) ApplyNamedInputZ();
                if (HasColumnInputExpression()) ResolveColumnInputs();
                if (HasColumnStagingTableFormulaNames()) ResolveColumnInputExpressions();
                // Columns are removed only when a predicate is set.
                if (HasPredicate()) RemoveExcludedColumns();
                if (HasIgnoreColumnOutputNames()) ApplyIgnoreColumnOutputNames();
                if (HasMergeUpdateInput()) BuildMergeUpdateColumns();
                if (HasMergeUpdateNames()) BuildMergeUpdateColumnNames();
                if (HasMergeInsertInput()) BuildMergeInsertColumns();
                if (HasMergeInsertNames()) BuildMergeInsertColumnNames();
                if (HasSyncInsertInput()) BuildSyncInsertColumns();
                if (HasSyncInsertNames()) BuildSyncInsertColumnNames();
                if (HasSyncUpdateInput()) BuildSyncUpdateColumns();
                if (HasSyncUpdateNames()) BuildSyncUpdateColumnNames();

                // Evaluated once and reused, so the row-exists decision cannot change between the
                // two checks below.
                var checkRowExists = ShouldCheckRowExists();
                if (checkRowExists || UseCompile)
                {
                    if (!HasUnresolvedKeys())
                    {
                        // When ResolvePrimaryKeys2 returns false, the concurrency column is
                        // resolved instead.
                        if (!ResolvePrimaryKeys2()) ResolveConcurrencyColumn();
                    }

                    if (checkRowExists)
                    {
                        EnsurePrimaryKeyExists();
                        // Returns after the key check but before any column lists or Context
                        // values are set.
                        if (!IsUpdateAllowed()) return;
                    }
                }

                if (InternalOptions.UseFirstWritableColumn) AddFirstWritableColumn();

                // This sequence builds the final column sets from the marks applied above, ending
                // with the output columns.
                ValidateSourceMappedMembers();
                ValidateDestinationMappedColumns();
                CollectMergedColumns();
                CollectStagingColumns();
                ClassifyInputColumns();
                CollectIdentityColumns();
                BuildInsertColumns();
                BuildDeleteOutputColumns();
                AddIndexColumnMapping();
                ResolveTargetColumns();
                ApplyAutoTruncate();
                DetermineDefaultValueUsage();
                ValidateDefaultValueResolution();
                PopulateOutputColumns();

                if (_isEntityFramework) ApplyColumnTransforms();

                // A non-zero CommandTimeout is used as is. Otherwise the value is the connection
                // timeout when it exceeds 120, else 120. For example, CommandTimeout 0 with
                // ConnectionTimeout 30 gives 120, 300 gives 300, and no Connection2 gives 120.
                Context.Retries = CommandTimeout != 0
                    ? CommandTimeout
                    : (Connection2 != null && Connection2.ConnectionTimeout > 120 ? Connection2.ConnectionTimeout : 120);
                Context.ErrorCount = 100000;

                // In each provider branch a non-zero BatchSize2 overrides the default. Here
                // BatchSize2 0 gives 200 and 500 gives 500. Providers not listed leave
                // Context.Timeout unchanged.
                if (DatabaseProvider == ProviderType.MySql || DatabaseProvider == ProviderType.MySqlDevArt || DatabaseProvider == ProviderType.MySqlConnector)
                {
                    Context.Timeout = BatchSize2 != 0 ? BatchSize2 : 200;
                }
                else if (DatabaseProvider == ProviderType.SQLite || DatabaseProvider == ProviderType.SQLiteMicrosoft || DatabaseProvider == ProviderType.SQLiteDevArt)
                {
                    Context.Timeout = BatchSize2 != 0 ? BatchSize2 : 1;

                    // The transaction kind is switched to ByOperation only when no transaction is
                    // active and the kind is still its default.
                    if (ActiveTransaction == null && TransactionKind == default(InternalTransactionType))
                    {
                        TransactionKind = InternalTransactionType.ByOperation;
                    }
                }
                else if (DatabaseProvider == ProviderType.SqlServer || DatabaseProvider == ProviderType.GlimpseSqlServer || DatabaseProvider == ProviderType.HibernatingRhinosAppenderSqlServer || DatabaseProvider == ProviderType.MiniProfilerSqlServer)
                {
                    // Streaming sets Retries to 0, overriding the value computed above.
                    // Escaper.Execute runs only in this provider branch.
                    if (EnableStreaming) Context.Retries = 0;
                    Context.Timeout = BatchSize2 != 0 ? BatchSize2 : 10000;
                    if (HasCustomBatchSize()) ValidateBulkCopyOptions();
                    Escaper.Execute();
                }
                else if (DatabaseProvider == ProviderType.SqlServerCompact)
                {
                    Context.Timeout = BatchSize2 != 0 ? BatchSize2 : 10000;
                    Context.Retries = 0;
                    ValidateParallelSynchronize();

                    // The unique index is selected and its ordinals mapped only for non-default
                    // action types.
                    if (ActionType != default(BulkOperationActionType))
                    {
                        SelectUniqueIndex();
                        MapIndexOrdinals();
                    }
                }
                else if (DatabaseProvider == ProviderType.PostgreSql || DatabaseProvider == ProviderType.PostgreSqlDevArt)
                {
                    Context.Timeout = BatchSize2 != 0 ? BatchSize2 : 10000;
                    if (EnableStreaming) Context.Retries = 0;
                }
                else if (DatabaseProvider == ProviderType.Oracle || DatabaseProvider == ProviderType.OracleManaged || DatabaseProvider == ProviderType.OracleDevArt || DatabaseProvider == ProviderType.HibernatingRhinosAppenderOracle || DatabaseProvider == ProviderType.HibernatingRhinosAppenderOracleDevArt || DatabaseProvider == ProviderType.HibernatingRhinosAppenderOracleManaged)
                {
                    // The default action type and Delete get 2000. Every other action type gets
                    // 200.
                    if (ActionType == default(BulkOperationActionType) || ActionType == BulkOperationActionType.Delete)
                    {
                        Context.Timeout = BatchSize2 != 0 ? BatchSize2 : 2000;
                    }
                    else
                    {
                        Context.Timeout = BatchSize2 != 0 ? BatchSize2 : 200;
                    }

                    if (ActionType == default(BulkOperationActionType) && InsertIfNotExists)
                    {
                        // Parameters are cleared only for the default action type with
                        // InsertIfNotExists.
                        Context.Parameters.Clear();
                    }
                }
                else if (DatabaseProvider == ProviderType.Firebird)
                {
                    // BatchSize2 is not used here. The value is 1 when auditing or when parameters
                    // exist, else 125.
                    Context.Timeout = UseAudit || Context.Parameters.Count > 0 ? 1 : 125;
                }
                else if (DatabaseProvider == ProviderType.Effort)
                {
                    Context.Timeout = int.MaxValue;
                }
                else if (DatabaseProvider == ProviderType.EFCoreInMemory)
                {
                    Context.Timeout = int.MaxValue;
                }

                // The license check is skipped when the operation is planned or distinct.
                if (!IsPlanned && !IsDistinct)
                {
                    if (!LicenseValidator.IsLicenseValid(DatabaseProvider, _isEntityFramework, _isDapperPlus, _isLinqToSql, false))
                    {
                        throw new Exception(LicenseValidator.GetLicenseErrorMessage(DatabaseProvider, _isEntityFramework, _isDapperPlus, _isLinqToSql));
                    }
                }

                // IsExecuted is only set when the operation is enabled.
                if (IsEnabled) IsExecuted = true;
            }

            // Runs for synchronizing operations too, since it sits outside the setup block.
            BeforeExecute?.Invoke(this);

            if (Debug1) ThrowDiagnosticException();

            ValidateOptionCombinations();

            var token = OperationCancellationToken;
            // Cancellation is checked once here, after BeforeExecute. A token cancelled after this
            // line is not observed by this method.
            token.ThrowIfCancellationRequested();

            // This check runs on every path, including synchronizing ones. The message is picked
            // by the first set flag in the order entity framework, dapper plus, linq to sql, with
            // a general message when none is set.
            if (ProviderCapabilities.IsIllegalEF(DatabaseProvider))
            {
                if (_isEntityFramework) throw new Exception(LicenseValidator.FormatMessage("ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-one.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month."));
                if (_isDapperPlus) throw new Exception(LicenseValidator.FormatMessage("ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-two.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month."));
                if (_isLinqToSql) throw new Exception(LicenseValidator.FormatMessage("ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-three.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month."));
                throw new Exception(LicenseValidator.FormatMessage("ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-four.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month."));
            }

            // Read before the SkipExecution check so a skipped operation still exposes the
            // mappings through ExtraMappings.
            var columnMappings = Escaper.GetColumnMappings();

            if (SkipExecution)
            {
                ExtraMappings = columnMappings;
                // Returns before audit collection, AfterExecute and FinishedCallback.
                return;
            }

            ResolveDestinationColumns();
            // Puts back the list read earlier, after ResolveDestinationColumns has run.
            Escaper.SetColumnMappings(columnMappings);
            LockReadOnlyColumns();

            // End audit
            if (AuditDisabled && (!AppendAudit || AuditEntries2 == null))
            {
                // Replaces AuditEntries2 with a copy of AuditBag when not appending or when no
                // list exists yet. When AuditDisabled is false neither branch runs and
                // AuditEntries2 is left unchanged.
                AuditEntries2 = AuditBag.ToList();
            }
            else if (AuditDisabled && AuditEntries2 != null && AppendAudit)
            {
                // When appending to an existing list, the bag's entries are added after the ones
                // already there.
                AuditEntries2.AddRange(AuditBag.ToList());
            }

            // AfterExecute always runs before FinishedCallback.
            AfterExecute?.Invoke(this);

            FinishedCallback?.Invoke(this);
        }

        #endregion
    }
}
