/*
 * Runs a bulk insert, update, delete, merge or synchronize of a row source against a destination
 * table. Each public action sets ActionType and calls Execute, which runs PrepareExecution, then a
 * licence check, then ExecuteBulk. PrepareExecution goes through a fixed sequence: option checks,
 * connection and provider resolution, a provider dialect stored in Mapper, the destination schema
 * taken from a cache or read and cached, column mapping, an in-memory copy of the source when
 * needed, and then the key, update, delete and output column lists with batch size and timeout.
 * All these steps share their state through Context, so they rely on running in this order.
 * ExecuteBulk then has Mapper plan and run the batches, gathers audit entries and fires the
 * completion events.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.IO;
using System.Collections;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Text.Json;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Connection is left null here; PrepareTransaction can take it from Transaction, and
        /// otherwise HasConnectionSource sends the run through ValidateConnectionSource.
        /// </summary>
        public BulkOperation()
        {
        }

        /// <summary>An operation on the given connection.</summary>
        public BulkOperation(System.Data.Common.DbConnection connection)
        {
            // Only the connection is stored; the provider is still resolved from it during
            // PrepareExecution, unless Provider is already set by then.
            Connection = connection;
        }

        /// <summary>Releases the source, so a disposed operation keeps no reference to the rows.</summary>
        public void Dispose()
        {
            // Only DataSource is cleared; Connection, Transaction and Context keep their values,
            // and the connection is neither closed nor disposed here.
            DataSource = null;
        }

        /// <summary>
        /// When PrepareExecution returns false (an empty in-memory source outside Synchronize), the
        /// method returns before the licence check, so no command runs and neither
        /// BulkOperationExecuting nor the completion callbacks fire.
        /// </summary>
        internal void Execute()
        {
            if (!PrepareExecution())
                return;

            // License
            if (!LicenseValidator.Validate(Provider, IgnoreErrors, _isDapperPlus, _isLinqToSql, false))
            {
                // The licence check receives the resolved Provider, so it has to come after
                // PrepareExecution; a failed check throws a plain Exception carrying the
                // validator's message, and no batch has run at that point.
                throw new Exception(LicenseValidator.GetErrorMessage(Provider, IgnoreErrors, _isDapperPlus, _isLinqToSql));
            }

            ExecuteBulk();
        }

        /// <summary>
        /// Everything the operation settles before the licence check: options, connection,
        /// provider, schema, column mappings, source and command. False when the source holds no
        /// row, so there is nothing to run.
        /// </summary>
        internal bool PrepareExecution()
        {
            // -1 marks the count as not yet known until the batches report one; every new run on
            // the same object starts from -1 again.
            RowsAffected = -1;

            if (UseLogDump)
            {
                // ??= keeps an existing builder, so repeated runs on the same operation append to
                // one log instead of starting a new one.
                LogDump ??= new StringBuilder();
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                // Reused across runs in the same way as the log builder, so the same Stopwatch
                // instance serves every run of this object.
                StopwatchForSqlExecutingTime ??= new Stopwatch();
            }

            InitializeSchemaState();

            // All option checks come before any connection or provider step, so a bad value throws
            // before anything is resolved or opened.
            ValidateOptions();
            ValidateBatchDelayInterval();
            ValidateBatchSize();
            ValidateBatchTimeout();

            // Parallel settings are checked only when UseParallel is true; with parallel off,
            // negative values pass unchecked.
            if (!IsBatchValidationSkipped())
                ValidateBatchOptions();

            ValidateDataSource();
            // The PostConfiguration callback runs after the option checks but before connection,
            // provider and mapping, so settings it changes still shape the rest of preparation;
            // values it sets are not passed through the checks above.
            InitializeEvents();

            // With an external Transaction the connection comes from it and parallel runs are
            // refused; without one, only the clash between parallel runs and a ByOperation
            // internal transaction is checked.
            if (IsTransactionEnabled())
                PrepareTransaction();
            else
                PrepareConnection();

            ValidateConnectionPresent();
            ValidateExclusiveConnection();

            if (HasConnectionSource())
                ValidateConnectionSource();

            // A named connection loads its connection string, and a provider name given with it
            // fixes Provider before the automatic detection below gets a chance.
            if (HasConnectionName())
            {
                ValidateConnectionName();
                LoadConnectionString();

                if (HasConnectionProviderName())
                    ResolveProviderByName();
            }

            if (HasDbConnection())
                ValidateConnectionOpen();

            // Provider is detected only when neither the caller nor the connection name set it;
            // this is the same branch as PrepareSession, which InitializeColumnsConfiguration and
            // DetectProvider use.
            if (!HasProvider())
            {
                if (HasConnectionStringValue())
                    ProbeSqlServerProvider();
                else
                    ResolveProvider();
            }

            // The dialect chosen here depends on Provider, so this must follow provider
            // resolution; CreateMapper throws for any provider without a case.
            InitializeMapping();

            // The table name is qualified and quoted before LoadInformationSchemaKey runs, and the
            // schema is then either taken from the cache or read.
            PrepareInformationSchema();
            LoadInformationSchemaKey();

            // A cache hit skips reading the schema; a miss reads it and stores it under the same
            // key, so a later operation with that key reuses it.
            if (HasInformationSchemaInMemory())
            {
                LoadInformationSchemaFromMemory();
            }
            else
            {
                LoadInformationSchema();
                CacheInformationSchema();
            }

            // Mappings are resolved and sorted by kind (expression, name, ordinal, constant, value
            // factory) before each kind present is resolved against the provider below.
            ResolveColumnMappings();
            ClassifyColumnMappings();

            if (HasColumnMappings())
            {
                if (HasColumnExpressions())
                    ResolveProviderExpressions();

                if (HasColumnNames())
                    ResolveProviderNames();

                if (HasColumnOrdinals())
                {
                    CheckSourceOrdinal();
                    ResolveProviderOrdinals();
                }

                if (HasColumnConstantValues())
                    ResolveProviderConstantValue();

                if (HasColumnValueFactory())
                    ResolveProviderValueFactory();

                // Source-side resolution above finishes before destination-side mapping here:
                // expression mappings first, then name and ordinal mappings.
                if (NeedsExpressionMappingResolution())
                    MapColumnExpressions();

                if (NeedsNameMappingResolution())
                    ResolveMappingByName();
            }

            // Filters and per-action column options run after every mapping is resolved, since
            // they choose among the mapped columns.
            if (HasColumnFilters())
                ApplyColumnFilters();

            if (HasColumnOptions())
                ApplyColumnOptions();

            CheckProviderMapping();
            CheckDestinationMapping();
            IsValidDestinationMapping();

            // Name-based auto-mapping only runs when no column is mapped explicitly, so explicit
            // mappings are never overridden.
            if (!HasPendingColumns())
            {
                if (IsByName())
                    ApplyNameAutoMap();
            }

            // Only a source Context reads through a memory reader is copied and tested for
            // emptiness here; any other source skips this block, so the empty-source early return
            // does not apply to it.
            if (IsMemorySource())
            {
                // Short-circuit: a ready source is used as is; otherwise TryConvertSource copies a
                // data reader or a non-list DataRow sequence, and ConvertDataSourceToMemory runs
                // only when that returns false.
                if (!IsMemorySourceReady() && !TryConvertSource())
                    ConvertDataSourceToMemory();

                PrepareTemporaryTable();

                // Returning false makes Execute stop without a licence check, command or event,
                // and RowsAffected stays -1.
                if (IsEmptyNonSyncOperation())
                    return false;
            }

            // Commands are prepared after any memory copy, since PrepareCommand reads
            // Context.DataSource and the final column lists.
            PrepareCommand();
            PrepareOutput();

            // A zero BatchSize means the default of 10000 rows per batch; any other value is used
            // as given.
            Context.BatchSize = BatchSize == 0 ? 10000 : BatchSize;
            // A zero BatchTimeout falls back to the connection's ConnectionTimeout, or 15 with no
            // connection; e.g. 0 with a ConnectionTimeout of 30 gives 30, and 45 stays 45 whatever
            // the connection says.
            Context.BatchTimeout = BatchTimeout == 0 ? (Connection != null ? Connection.ConnectionTimeout : 15) : BatchTimeout;

            // UnlimitedTimeout overrides both cases, setting 0 after the fallback has been
            // computed.
            if (UnlimitedTimeout)
                Context.BatchTimeout = 0;

            return true;
        }

        /// <summary>Runs the prepared operation: its commands, then the audit and the callbacks.</summary>
        internal void ExecuteBulk()
        {
            // BulkOperationExecuting fires after preparation and the licence check, before any
            // batch is planned.
            BulkOperationExecuting?.Invoke(this);

            // Mapper, the dialect chosen in InitializeMapping, first plans the batches and then
            // runs that plan; the plan goes straight into RunBatches, so the two calls must stay
            // in this order on the same Mapper.
            var columns = Mapper.PlanBatches();
            Mapper.RunBatches(columns);

            // Without AuditRetainList, or with no list yet, AuditEntries becomes a fresh list
            // copied from AuditBag; with AuditRetainList and an existing list, the bag's entries
            // are appended, e.g. a list of 5 and a bag of 3 gives 8.
            if (UseAudit && (!AuditRetainList || AuditEntries == null))
            {
                AuditEntries = AuditBag.ToList();
            }
            else if (UseAudit && AuditEntries != null && AuditRetainList)
            {
                AuditEntries.AddRange(AuditBag.ToList());
            }

            // Event
            if (BulkOperationExecuted != null)
                BulkOperationExecuted.Invoke(this);

            // CompletedCallback runs after BulkOperationExecuted; an exception from the batches
            // reaches the caller before either of them runs.
            CompletedCallback?.Invoke(this);
        }

        #region Actions

        /// <summary>Inserts the rows of the DataSource into the destination table.</summary>
        public void BulkInsert()
        {
            // Every action sets ActionType before Execute, since key choice, delete columns and
            // the empty-source rule read it; the value stays set after the call.
            ActionType = BulkOperationActionType.Insert;
            Execute();
        }

        /// <summary>Updates the destination rows that match the rows of the DataSource by key.</summary>
        public void BulkUpdate()
        {
            ActionType = BulkOperationActionType.Update;
            Execute();
        }

        /// <summary>Deletes the destination rows that match the rows of the DataSource by key.</summary>
        public void BulkDelete()
        {
            // Delete always needs a key, and PrepareCommand also fills DeleteColumns for it when
            // none are given.
            ActionType = BulkOperationActionType.Delete;
            Execute();
        }

        /// <summary>Updates the matching rows and inserts the others.</summary>
        public void BulkMerge()
        {
            ActionType = BulkOperationActionType.Merge;
            Execute();
        }

        /// <summary>Merges the rows and deletes the destination rows the DataSource does not hold.</summary>
        public void BulkSynchronize()
        {
            // Synchronize is the one action that still runs when an in-memory source holds no row.
            ActionType = BulkOperationActionType.Synchronize;
            Execute();
        }

        /// <summary>Reads the settings a schema needs: provider, dialect and destination table name.</summary>
        internal void InitializeColumnsConfiguration()
        {
            // Same schema setup as PrepareExecution, but PrepareSession stands in for the option
            // and connection checks, and no column mapping, source copy or command is prepared.
            InitializeSchemaState();
            PrepareSession();
            InitializeMapping();
            PrepareInformationSchema();
        }

        /// <summary>Reads the destination table's schema into the cache, as an operation would.</summary>
        internal void BulkOperationPrepareMappingConvertion()
        {
            // Unlike ReadTable, a cache hit leaves the cached schema in place, and a miss reads
            // and caches it; no mapping or source conversion follows.
            InitializeColumnsConfiguration();
            LoadInformationSchemaKey();

            if (!HasInformationSchemaInMemory())
            {
                LoadInformationSchema();
                CacheInformationSchema();
            }
        }

        #endregion

        #region Execute steps

        /// <summary>
        /// The temporary table settings must not be negative, and an external transaction leaves no
        /// room for an internal one.
        /// </summary>
        private void ValidateOptions()
        {
            // Negative temporary table settings are refused; zero passes each check.
            if (TemporaryTableBatchByTable < 0)
                throw new Exception(ExceptionMessage.TemporaryTable_ValidateIsBatchByTableInRange_IsFalse);

            if (TemporaryTableInsertBatchSize < 0)
                throw new Exception(ExceptionMessage.TemporaryTable_ValidateIsBatchInsertBatchSizeInRange_IsFalse);

            if (TemporaryTableMinRecord < 0)
                throw new Exception(ExceptionMessage.TemporaryTable_ValidateIsMinRecordInRange_IsFalse);

            // Transaction and a non-None InternalTransaction cannot be combined; either one alone
            // is accepted.
            if (Transaction != null && InternalTransaction != InternalTransactionType.None)
                throw new Exception(ExceptionMessage.Transaction_ValidateIsExclusive_IsFalse);
        }

        /// <summary>The parallel settings only matter when the operation runs in parallel.</summary>
        private bool IsBatchValidationSkipped()
        {
            return !UseParallel;
        }

        /// <summary>
        /// Runs only when UseParallel is on; each parallel setting may be zero but not negative.
        /// </summary>
        private void ValidateBatchOptions()
        {
            if (ParallelBatchByTask < 0)
                throw new Exception(ExceptionMessage.Parallel_ValidateIsBatchByTaskInRange_IsFalse);

            if (ParallelMinBatch < 0)
                throw new Exception(ExceptionMessage.Parallel_ValidateIsMinBatchInRange_IsFalse);

            if (ParallelMinRecord < 0)
                throw new Exception(ExceptionMessage.Parallel_ValidateIsMinRecordInRange_IsFalse);
        }

        /// <summary>Runs the PostConfiguration callback of BulkOperation&lt;T&gt; before the run.</summary>
        private void InitializeEvents()
        {
            // DynamicInvoke passes this operation as the single argument; an exception thrown
            // inside the callback reaches the caller wrapped in a TargetInvocationException.
            _postConfiguration?.DynamicInvoke(this);
        }

        /// <summary>An external transaction brings its connection; parallel batches cannot share it.</summary>
        private void PrepareTransaction()
        {
            // Parallel batches with an external transaction always throw, whatever
            // InternalTransaction is set to.
            if (UseParallel)
                throw new Exception(ExceptionMessage.Transaction_ValidateIsValid_IsFalse);

            // A Connection already set is kept even when Transaction carries another one.
            if (Connection == null)
                Connection = Transaction.Connection;
        }

        /// <summary>Without an external transaction, parallel batches cannot hold one for the whole operation.</summary>
        private void PrepareConnection()
        {
            // Only the ByOperation kind is refused with parallel batches; other internal
            // transaction kinds pass.
            if (UseParallel && InternalTransaction == InternalTransactionType.ByOperation)
                throw new Exception(ExceptionMessage.Transaction_ValidateTypeIsValid_IsFalse);
        }

        /// <summary>No connection object is given, so one is made from the connection source.</summary>
        private bool HasConnectionSource()
        {
            return Connection == null;
        }

        /// <summary>
        /// Chooses the provider's dialect (its schema reader, SQL and executor), reads the source
        /// and settles the destination table name.
        /// </summary>
        private void InitializeMapping()
        {
            // Mapper.Operation is set straight away so the dialect can reach this operation's
            // settings in every step that follows.
            Mapper = CreateMapper();
            Mapper.Operation = this;

            CreateAccessorIterator();

            // Context.TableName starts as DestinationTableName; ResolveDestinationTableName runs
            // only when no name was given, and the name is validated either way.
            Context.TableName = DestinationTableName;

            if (!HasDestinationTableName())
                ResolveDestinationTableName();

            ValidateDestinationTableName();
        }

        /// <summary>The dialect of each provider.</summary>
        private BulkOperationBase CreateMapper()
        {
            // Each supported provider maps to one dialect object; providers listed together share
            // one class. Any unlisted ProviderType, including Unknown, throws, so a new provider
            // needs its own case here.
            switch (Provider)
            {
                case ProviderType.SqlServer:
                case ProviderType.MiniProfilerSqlServer:
                    return new RetryPolicy();
                case ProviderType.GlimpseSqlServer:
                    return new BulkRunnerFactory();
                case ProviderType.HibernatingRhinosAppenderSqlServer:
                    return new EntityFactory();
                case ProviderType.SqlServerCompact:
                    return new SqlServerSchemaProvider();
                case ProviderType.MySql:
                    return new MySqlDialect();
                case ProviderType.MySqlDevArt:
                    return new ConnectionDialect();
                case ProviderType.MySqlConnector:
                    return new BulkCopySchemaProvider();
                case ProviderType.PostgreSql:
                    return new PostgreSqlSchemaProvider();
                case ProviderType.PostgreSqlDevArt:
                    return new TableSchemaLoader();
                case ProviderType.SQLite:
                case ProviderType.SQLiteMicrosoft:
                    return new BulkSchemaProvider();
                case ProviderType.SQLiteDevArt:
                    return new SchemaTableProvider();
                case ProviderType.Oracle:
                    return new SchemaLoader2();
                case ProviderType.OracleManaged:
                    return new SchemaLoader();
                case ProviderType.OracleDevArt:
                    return new SchemaTableReader();
                case ProviderType.HibernatingRhinosAppenderOracle:
                    return new SeedProviderFactory();
                case ProviderType.HibernatingRhinosAppenderOracleManaged:
                    return new TableFactory();
                case ProviderType.HibernatingRhinosAppenderOracleDevArt:
                    return new ProviderFactory();
                case ProviderType.Firebird:
                    return new QuotingDialect();
                case ProviderType.Effort:
                    return new TableInfoReader();
                case ProviderType.EFCoreInMemory:
                    return new InMemoryDialect();
                default:
                    throw new Exception(ExceptionMessage.Provider_ResolveSetProvider_IsFalse);
            }
        }

        /// <summary>Qualifies the table name with the schema and quotes it the provider's way.</summary>
        private void PrepareInformationSchema()
        {
            // A null or empty DestinationSchemaName leaves the table name unqualified;
            // NormalizeTableName runs in every case.
            if (!string.IsNullOrEmpty(DestinationSchemaName))
                ApplySchemaName();

            NormalizeTableName();
        }

        /// <summary>The table was read before under the same key and is still cached.</summary>
        private bool HasInformationSchemaInMemory()
        {
            // The cache lookup reads its key from SettingFullIndex, so the table key is copied in,
            // and whatever key the lookup leaves there is copied back to InformationSchemaTableKey
            // for CacheInformationSchema to use.
            Context.SettingFullIndex = Context.InformationSchemaTableKey;
            var found = TryLoadSchemaFromCache();
            Context.InformationSchemaTableKey = Context.SettingFullIndex;
            return found;
        }

        private void CacheInformationSchema()
        {
            // Stores under the same key the lookup used, so a later HasInformationSchemaInMemory
            // with that key finds this entry.
            Context.SettingFullIndex = Context.InformationSchemaTableKey;
            AddSchemaToCache();
        }

        /// <summary>
        /// The schema of the destination table alone, as the operation reads it before mapping any
        /// column.
        /// </summary>
        internal Table ReadTable()
        {
            // No cache lookup or cache store is made here and no column is mapped; the result is
            // whatever LoadInformationSchema left in Context.InformationSchemaTable.
            InitializeColumnsConfiguration();
            LoadInformationSchema();
            return Context.InformationSchemaTable;
        }

        private bool NeedsExpressionMappingResolution()
        {
            return Context.DestinationExpressionMappings.Count > 0;
        }

        private bool NeedsNameMappingResolution()
        {
            return Context.DestinationNameMappings.Count > 0 || Context.DestinationOrdinalMappings.Count > 0;
        }

        private void ResolveMappingByName()
        {
            // Name mappings are mapped before ordinal mappings, and ordinals are checked against
            // the destination before they are mapped.
            if (Context.DestinationNameMappings.Count > 0)
                MapColumnNames();

            if (Context.DestinationOrdinalMappings.Count > 0)
            {
                CheckDestinationOrdinal();
                MapColumnOrdinals();
            }
        }

        /// <summary>A mapping whose destination column is missing and may be missing leaves every list.</summary>
        private void RemoveIgnoredMapping(ColumnMapping2 mapping)
        {
            // Removed from these six lists, so no later step builds columns for it; the
            // destination mapping lists and PrimaryKeyColumns are not touched here.
            Context.AllColumns.Remove(mapping);
            Context.InputColumns.Remove(mapping);
            Context.OutputColumns.Remove(mapping);
            Context.SourceNameMappings.Remove(mapping);
            Context.SourceOrdinalMappings.Remove(mapping);
            Context.SourceExpressionMappings.Remove(mapping);
        }

        /// <summary>The input, output and key columns are also chosen by expression or by name.</summary>
        private bool HasColumnFilters()
        {
            // Must name every predicate that ApplyColumnFilters tests: ApplyColumnFilters runs
            // only when this returns true, so a filter added there but not here would be skipped
            // whenever it is the only one set.
            return HasColumnInputExpression() || HasColumnInputOutputExpression() || HasColumnOutputExpression()
                || HasColumnInputNames() || HasColumnInputOutputNames() || HasColumnOutputNames()
                || HasColumnPrimaryKeyExpression() || HasPrimaryKeyNames()
                || HasColumnSynchronizeDeleteKeySubsetExpression() || HasColumnSynchronizeDeleteKeySubsetNames()
                || HasColumnStagingTableFormulaExpression() || HasColumnStagingTableFormulaNames();
        }

        private void ApplyColumnFilters()
        {
            // Input and output selections come first, then keys, the synchronize delete key subset
            // and staging table formulas; within input and output, all expression forms run before
            // all name forms.
            if (HasColumnInputExpression())
                ResolveColumnInput();

            if (HasColumnInputOutputExpression())
                ResolveColumnInputOutput();

            if (HasColumnOutputExpression())
                ResolveColumnOutput();

            if (HasColumnInputNames())
                ValidateColumnInput();

            if (HasColumnInputOutputNames())
                ValidateInputOutput();

            if (HasColumnOutputNames())
                ValidateOutput();

            if (HasColumnPrimaryKeyExpression())
                ResolvePrimaryKey();

            if (HasPrimaryKeyNames())
                ResolvePrimaryKeyColumns();

            if (HasColumnSynchronizeDeleteKeySubsetExpression())
                ResolveSynchronizeDeleteKey();

            if (HasColumnSynchronizeDeleteKeySubsetNames())
                ResolveSynchronizeDeleteKeySubsetColumns();

            if (HasColumnStagingTableFormulaExpression())
                ResolveStagingTableFormulaColumns();

            if (HasColumnStagingTableFormulaNames())
                ResolveStagingTableFormulaColumnNames();
        }

        /// <summary>Some column is ignored, coalesced or compared by an action's own option.</summary>
        private bool HasColumnOptions()
        {
            // Must stay in step with ApplyColumnOptions: an option checked there but missing here
            // runs only when some other option also happens to be set.
            return HasIgnoreOnUpdateExpression() || HasIgnoreOnSynchronizeInsertExpression() || HasIgnoreOnSynchronizeUpdateExpression() || HasCoalesceDestinationOnMergeUpdateExpression() || HasCoalesceOnMergeUpdateExpression()
                || HasIgnoreOnMergeInsertExpression() || HasIgnoreOnMergeUpdateExpression() || HasIgnoreOnInsertExpression() || HasIgnoreColumnOutputExpression()
                || HasCoalesceDestinationOnSynchronizeUpdateExpression() || HasCoalesceDestinationOnUpdateExpression() || HasCoalesceOnSynchronizeUpdateExpression() || HasCoalesceOnUpdateExpression()
                || HasOnMergeInsertInputExpression() || HasOnMergeUpdateInputExpression() || HasOnSynchronizeInsertInputExpression() || HasOnSynchronizeUpdateInputExpression()
                || HasMergeMatchedAndOneNotConditionExpression() || HasMergeMatchedAndConditionExpression()
                || HasIgnoreOnDeleteMatchedAndConditionExpression() || HasIgnoreOnDeleteMatchedAndOneNotConditionExpression() || HasIgnoreOnUpdateMatchedAndConditionExpression() || HasIgnoreOnUpdateMatchedAndOneNotConditionExpression() || HasIgnoreOnMergeMatchedAndConditionExpression() || HasIgnoreOnMergeMatchedAndOneNotConditionExpression() || HasIgnoreOnSynchronizeMatchedAndConditionExpression() || HasIgnoreOnSynchronizeMatchedAndOneNotConditionExpression()
                || HasDeleteMatchedAndConditionExpression() || HasUpdateMatchedAndConditionExpression() || HasDeleteMatchedAndOneNotConditionExpression() || HasUpdateMatchedAndOneNotConditionExpression() || HasSynchronizeMatchedAndConditionExpression() || HasSynchronizeMatchedAndOneNotConditionExpression()
                || HasIgnoreOnInsertNames() || HasIgnoreOnUpdateNames() || HasIgnoreOnMergeInsertNames() || HasIgnoreOnMergeUpdateNames() || HasIgnoreOnSynchronizeInsertNames() || HasIgnoreOnSynchronizeUpdateNames() || HasIgnoreColumnOutputNames()
                || HasCoalesceOnUpdateNames() || HasCoalesceOnMergeUpdateNames() || HasCoalesceOnSynchronizeUpdateNames() || HasCoalesceDestinationOnUpdateNames() || HasCoalesceDestinationOnMergeUpdateNames() || HasCoalesceDestinationOnSynchronizeUpdateNames()
                || HasOnMergeInsertInputNames() || HasOnMergeUpdateInputNames() || HasOnSynchronizeInsertInputNames() || HasOnSynchronizeUpdateInputNames()
                || HasMergeMatchedAndConditionNames() || HasMergeMatchedAndOneNotConditionNames() || HasUpdateMatchedAndConditionNames() || HasUpdateMatchedAndOneNotConditionNames() || HasSynchronizeMatchedAndConditionNames() || HasSynchronizeMatchedAndOneNotConditionNames()
                || HasDeleteMatchedAndConditionNames() || HasDeleteMatchedAndOneNotConditionNames()
                || HasIgnoreOnMergeMatchedAndConditionNames() || HasIgnoreOnMergeMatchedAndOneNotConditionNames() || HasIgnoreOnUpdateMatchedAndConditionNames() || HasIgnoreOnUpdateMatchedAndOneNotConditionNames() || HasIgnoreOnSynchronizeMatchedAndConditionNames() || HasIgnoreOnSynchronizeMatchedAndOneNotConditionNames() || HasIgnoreOnDeleteMatchedAndConditionNames() || HasIgnoreOnDeleteMatchedAndOneNotConditionNames();
        }

        private void ApplyColumnOptions()
        {
            // Options given by expression: the flags first, since the condition lists read them.
            if (HasIgnoreOnUpdateExpression()) FlagIgnoreOnUpdateColumns();
            if (HasIgnoreOnSynchronizeInsertExpression()) FlagIgnoreOnSynchronizeInsertColumns();
            if (HasIgnoreOnSynchronizeUpdateExpression()) FlagIgnoreOnSynchronizeUpdateColumns();
            if (HasCoalesceDestinationOnMergeUpdateExpression()) FlagCoalesceDestinationOnMergeUpdateColumns();
            if (HasCoalesceOnMergeUpdateExpression()) FlagCoalesceOnMergeUpdateColumns();
            if (HasIgnoreOnMergeInsertExpression()) FlagIgnoreOnMergeInsertColumns();
            if (HasIgnoreOnMergeUpdateExpression()) FlagIgnoreOnMergeUpdateColumns();
            if (HasIgnoreOnInsertExpression()) FlagIgnoreOnInsertColumns();
            if (HasIgnoreColumnOutputExpression()) RemoveExcludedColumns();
            if (HasCoalesceDestinationOnSynchronizeUpdateExpression()) FlagCoalesceDestinationOnSynchronizeUpdateColumns();
            if (HasCoalesceDestinationOnUpdateExpression()) FlagCoalesceDestinationOnUpdateColumns();
            if (HasCoalesceOnSynchronizeUpdateExpression()) FlagCoalesceOnSynchronizeUpdateColumns();
            if (HasCoalesceOnUpdateExpression()) FlagCoalesceOnUpdateColumns();
            if (HasOnMergeInsertInputExpression()) ResolveMergeInsertColumns();
            if (HasOnMergeUpdateInputExpression()) ResolveMergeUpdateColumns();
            if (HasOnSynchronizeInsertInputExpression()) ResolveSynchronizeInsertColumns();
            if (HasOnSynchronizeUpdateInputExpression()) ResolveSynchronizeUpdateColumns();
            if (HasMergeMatchedAndOneNotConditionExpression()) CollectMergeMatchedAndColumns();
            if (HasMergeMatchedAndConditionExpression()) CollectMergeMatchedOrColumns();
            if (HasIgnoreOnMergeMatchedAndConditionExpression()) RebuildMergeMatchedAndColumnsByExpression();
            if (HasIgnoreOnMergeMatchedAndOneNotConditionExpression()) RebuildMergeMatchedOrColumnsByExpression();
            if (HasIgnoreOnUpdateMatchedAndConditionExpression()) RebuildUpdateMatchedAndColumnsByExpression();
            if (HasIgnoreOnUpdateMatchedAndOneNotConditionExpression()) RebuildUpdateMatchedOrColumnsByExpression();
            if (HasIgnoreOnDeleteMatchedAndConditionExpression()) RebuildDeleteMatchedAndColumnsByExpression();
            if (HasIgnoreOnDeleteMatchedAndOneNotConditionExpression()) RebuildDeleteMatchedOrColumnsByExpression();
            if (HasIgnoreOnSynchronizeMatchedAndConditionExpression()) RebuildSynchronizeMatchedAndColumnsByExpression();
            if (HasIgnoreOnSynchronizeMatchedAndOneNotConditionExpression()) RebuildSynchronizeMatchedOrColumnsByExpression();
            if (HasUpdateMatchedAndConditionExpression()) AppendUpdateMatchedAndColumnsByExpression();
            if (HasUpdateMatchedAndOneNotConditionExpression()) AppendUpdateMatchedOrColumnsByExpression();
            if (HasDeleteMatchedAndConditionExpression()) AppendDeleteMatchedAndColumnsByExpression();
            if (HasDeleteMatchedAndOneNotConditionExpression()) AppendDeleteMatchedOrColumnsByExpression();
            if (HasSynchronizeMatchedAndConditionExpression()) AppendSynchronizeMatchedAndColumnsByExpression();
            if (HasSynchronizeMatchedAndOneNotConditionExpression()) AppendSynchronizeMatchedOrColumnsByExpression();

            // The same options given by name.
            if (HasIgnoreOnInsertNames()) FlagIgnoreOnInsert();
            // Name-based options run after every expression-based one, so a column named in both
            // forms goes through both sets of steps.
            if (HasIgnoreOnUpdateNames()) MarkIgnoredOnUpdate();
            if (HasIgnoreOnMergeInsertNames()) MarkIgnoredOnMergeInsert();
            if (HasIgnoreOnMergeUpdateNames()) MarkIgnoredOnMergeUpdate();
            if (HasIgnoreOnSynchronizeInsertNames()) MarkIgnoredOnSynchronizeInsert();
            if (HasIgnoreOnSynchronizeUpdateNames()) MarkIgnoredOnSynchronizeUpdate();
            if (HasIgnoreColumnOutputNames()) RemoveIgnoredColumnOutputs();
            if (HasCoalesceOnUpdateNames()) FlagUpdateCoalesces();
            if (HasCoalesceOnMergeUpdateNames()) FlagMergeCoalesces();
            if (HasCoalesceOnSynchronizeUpdateNames()) FlagSynchronizeCoalesces();
            if (HasCoalesceDestinationOnUpdateNames()) FlagUpdateCoalesceDestinations();
            if (HasCoalesceDestinationOnMergeUpdateNames()) FlagMergeCoalesceDestinations();
            if (HasCoalesceDestinationOnSynchronizeUpdateNames()) FlagSynchronizeCoalesceDestinations();
            if (HasOnMergeInsertInputNames()) ResolveOnMergeInsertInputs();
            if (HasOnMergeUpdateInputNames()) ResolveOnMergeUpdateInputs();
            if (HasOnSynchronizeInsertInputNames()) ResolveOnSynchronizeInsertInputs();
            if (HasOnSynchronizeUpdateInputNames()) ResolveOnSynchronizeUpdateInputs();
            if (HasMergeMatchedAndConditionNames()) CollectMergeMatchedConditionColumns();
            if (HasMergeMatchedAndOneNotConditionNames()) AddMergeMatchedOrColumns();
            if (HasUpdateMatchedAndConditionNames()) AddUpdateMatchedAndColumns();
            if (HasUpdateMatchedAndOneNotConditionNames()) AddUpdateMatchedOrColumns();
            if (HasSynchronizeMatchedAndConditionNames()) AddSynchronizeMatchedAndColumns();
            if (HasSynchronizeMatchedAndOneNotConditionNames()) AddSynchronizeMatchedOrColumns();
            if (HasDeleteMatchedAndConditionNames()) CollectDeleteMatchedAndConditions();
            if (HasDeleteMatchedAndOneNotConditionNames()) CollectDeleteMatchedAndOneNotConditions();
            if (HasIgnoreOnMergeMatchedAndConditionNames()) BuildMergeMatchedConditionColumns();
            if (HasIgnoreOnMergeMatchedAndOneNotConditionNames()) BuildMergeMatchedOneNotColumns();
            if (HasIgnoreOnUpdateMatchedAndConditionNames()) BuildUpdateMatchedConditionColumns();
            if (HasIgnoreOnUpdateMatchedAndOneNotConditionNames()) BuildUpdateMatchedOneNotColumns();
            if (HasIgnoreOnSynchronizeMatchedAndConditionNames()) BuildSynchronizeMatchedConditionColumns();
            if (HasIgnoreOnSynchronizeMatchedAndOneNotConditionNames()) BuildSynchronizeMatchedOneNotColumns();
            if (HasIgnoreOnDeleteMatchedAndConditionNames()) BuildDeleteMatchedConditionColumns();
            if (HasIgnoreOnDeleteMatchedAndOneNotConditionNames()) BuildDeleteMatchedOneNotColumns();
        }

        /// <summary>An in-memory source that is already a list of rows needs no copy.</summary>
        private bool IsMemorySourceReady()
        {
            // True for anything but a data reader or a DataRow sequence that is not a list; e.g. a
            // List<DataRow> is ready, while an IDataReader and a lazily built IEnumerable<DataRow>
            // are not.
            return !(DataSource is IDataReader) && !(DataSource is IEnumerable<DataRow> && !(DataSource is IList<DataRow>));
        }

        /// <summary>Copies the source into memory; a source that cannot be read so is refused.</summary>
        private bool TryConvertSource()
        {
            // DataRow sequences are tested first and copied to a list; a data reader is loaded
            // into a DataTable; any other type returns false.
            if (DataSource is IEnumerable<DataRow>)
            {
                ConvertDataRowsToMemory();
                return true;
            }

            if (DataSource is IDataReader)
            {
                ConvertDataSourceToMemory();
                return true;
            }

            return false;
        }

        /// <summary>A DataTable source gets its read-only output columns opened and its text bits converted.</summary>
        private void PrepareTemporaryTable()
        {
            PrepareDataTableColumns();
            UnlockReadOnlyColumns();
        }

        /// <summary>
        /// The key, insert, update, staging and delete columns of the commands: the mapped keys
        /// first, else the table's primary key, else its identity column.
        /// </summary>
        private void PrepareCommand()
        {
            // A DataReaderSource whose original DataSource implements IRowSource gets the final
            // AllColumns list before any key or update list is built.
            if (Context.DataSource is DataReaderSource && DataSource is IRowSource rowSource)
                rowSource.MapColumns(Context.AllColumns);

            foreach (var column in Context.AllColumns)
            {
                // Columns flagged as keys by mapping or key options join PrimaryKeyColumns;
                // Contains keeps each column in the list once.
                if (column.IsPrimaryKey && !Context.PrimaryKeyColumns.Contains(column))
                    Context.PrimaryKeyColumns.Add(column);
            }

            // With no key given and an action that needs one, the table's primary key columns are
            // used, else only the first identity column; e.g. key (A, B) gives both, a keyless
            // table with identity Id gives Id, and a table with neither throws.
            if (Context.PrimaryKeyColumns.Count == 0 && IsKeyRequired())
            {
                var tableKeys = Context.AllColumns.Where(x => x.Column != null && x.Column.IsPrimaryKey).ToList();
                if (tableKeys.Count == 0)
                    tableKeys = Context.AllColumns.Where(x => x.Column != null && x.Column.IsIdentity).Take(1).ToList();

                foreach (var column in tableKeys)
                {
                    // The chosen columns are flagged as keys too, so the update loop below leaves
                    // them out of UpdateColumns.
                    column.IsPrimaryKey = true;
                    Context.PrimaryKeyColumns.Add(column);
                }

                if (Context.PrimaryKeyColumns.Count == 0)
                    throw new Exception(ExceptionMessage.PrimaryKey_ValidateIsSetted_IsFalse);
            }

            CollectIdentityColumns();

            foreach (var column in Context.InputColumns)
            {
                // Update columns are the input columns minus keys (unless AllowUpdatePrimaryKeys),
                // identity columns and columns already listed; e.g. inputs Id (key), Name and Seq
                // (identity) give just Name.
                if ((column.IsPrimaryKey && !AllowUpdatePrimaryKeys) || (column.Column != null && column.Column.IsIdentity) || Context.UpdateColumns.Contains(column))
                    continue;

                Context.UpdateColumns.Add(column);
            }

            // Every mapped column goes into the temporary table once, in AllColumns order, before
            // AddIndexColumns runs.
            foreach (var column in Context.AllColumns)
            {
                if (!Context.TemporaryTableColumns.Contains(column))
                    Context.TemporaryTableColumns.Add(column);
            }

            AddIndexColumns();

            // For Delete with no delete columns set, the list becomes the keys, then the delete
            // condition columns not yet present, then the last temporary table column as it stands
            // after AddIndexColumns.
            if (ActionType == BulkOperationActionType.Delete && Context.DeleteColumns.Count == 0)
            {
                Context.DeleteColumns.AddRange(Context.PrimaryKeyColumns);
                Context.DeleteColumns.AddRange(Context.DeleteMatchedAndColumns.Concat(Context.DeleteMatchedOrColumns).Where(x => !Context.DeleteColumns.Contains(x)));
                Context.DeleteColumns.Add(Context.TemporaryTableColumns.Last());
            }
        }

        /// <summary>Only these actions find their rows by key.</summary>
        private bool IsKeyRequired()
        {
            // Insert finds rows by key only with InsertIfNotExists; the four actions below always
            // do, and any other action needs no key.
            if (ActionType == BulkOperationActionType.Insert)
                return InsertIfNotExists;

            return ActionType == BulkOperationActionType.Update
                || ActionType == BulkOperationActionType.Delete
                || ActionType == BulkOperationActionType.Merge
                || ActionType == BulkOperationActionType.Synchronize;
        }

        /// <summary>The audit columns, the row count check and the per-column value rules.</summary>
        private void PrepareOutput()
        {
            if (UseAudit)
            {
                BuildDeleteColumns();
            }

            // Without audit, the values read back after the change are the output columns alone.
            BuildInsertColumns();

            // Row count validation, auto-truncation and null defaults follow the column lists in
            // that order; the default value check runs only when DefaultValueResolution is not
            // None.
            ResolveRowsAffectedValidation();
            ApplyAutoTruncate();
            ResolveNullDefaults();

            if (DefaultValueResolution != DefaultValueResolutionType.None)
                CheckDefaultValueResolution();
        }

        #endregion

        internal ProviderType DetectProvider()
        {
            // Provider detection needs a Connection object here; a connection name or connection
            // string alone is not enough for this path.
            if (Connection == null)
                throw new Exception("Yo oublie pas de set la connection seul truc utile pour check une connection xD");

            InitializeSchemaState();

            // PrepareSession resolves Provider only when it is not already set, so a preset
            // Provider is returned as is.
            PrepareSession();

            // Unknown after detection throws rather than being returned to the caller.
            if (Provider == ProviderType.Unknown)
                throw new Exception("Oops! We’re unable to correctly detect your provider. Please contact us with a minimal reproducible example.");

            return Provider;
        }

        internal void PrepareSession()
        {
            // Same branch as in PrepareExecution: a connection string value leads to
            // ProbeSqlServerProvider, anything else to ResolveProvider.
            if (!HasProvider())
            {
                if (HasConnectionStringValue())
                    ProbeSqlServerProvider();
                else
                    ResolveProvider();
            }
        }

        private bool IsEmptyNonSyncOperation()
        {
            // Zero rows stop every action except Synchronize, which still runs so its delete of
            // destination rows the source lacks can take place.
            return Context.DataSource.Count == 0 && ActionType != BulkOperationActionType.Synchronize;
        }


        private bool IsEnumerableSourceInMemory()
        {
            // True only for a memory reader whose original DataSource is a sequence of
            // reference-typed items; a DataTable is not an IEnumerable<object>, and neither is a
            // sequence of value types.
            return Context.DataSource.IsMemoryDataReader
                   && DataSource is IEnumerable<object>;
        }

        private bool IsMemorySource()
        {
            return Context.DataSource.IsMemoryDataReader;
        }

        private bool IsNotLocked()
        {
            return !SkipValidation;
        }

        private void ConvertDataRowsToMemory()
        {
            // The flag and saved exception turn any failure, including the unsupported-type throw,
            // into one wrapped exception with the original as its inner exception.
            bool hasConverted = false;

            Exception innerException = null;
            try
            {
                // ToList enumerates the whole sequence at once, so a deferred query runs here and
                // every row is held in memory.
                if (DataSource is IEnumerable<DataRow>)
                    Context.DataSource = MemoryDataSourceFactory.Create(((IEnumerable<DataRow>)DataSource).ToList());
                else if (DataSource is IEnumerable<object>)
                    Context.DataSource = MemoryDataSourceFactory.Create<object>(((IEnumerable<object>)DataSource).ToList());
                else
                    throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");

                hasConverted = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (!hasConverted)
                throw new Exception("An error occured while converting the IEnumerable DataSource to a List. Enumerable are not supported yet unless it can be converted to a list. See the inner exception for details.", innerException);
        }

        private void ConvertDataSourceToMemory()
        {
            bool hasConverted = false;

            Exception innerException = null;
            try
            {
                // DataTable.Load reads the reader through to its end, so afterwards the rows live
                // only in the DataTable that Context now reads.
                if (DataSource is IDataReader)
                {
                    DataTable dataTable = new DataTable();
                    dataTable.Load((IDataReader)DataSource);

                    Context.DataSource = new DataTableSource(dataTable);
                }
                else if (DataSource is IEnumerable<DataRow>)
                    Context.DataSource = MemoryDataSourceFactory.Create(((IEnumerable<DataRow>)DataSource).ToList());
                else if (DataSource is IEnumerable)
                    Context.DataSource = MemoryDataSourceFactory.Create<object>(((IEnumerable<object>)DataSource).ToList());
                else
                    throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");

                hasConverted = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (!hasConverted)
                throw new Exception("An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.", innerException);
        }

        /// <summary>The user mapped columns, so no column is mapped automatically.</summary>
        private bool HasPendingColumns()
        {
            return Context.ColumnMappingUserDefined.Count > 0;
        }

        /// <summary>
        /// AutoMap picks how columns are matched when the user maps none; only ByName is acted on
        /// in PrepareExecution.
        /// </summary>
        private bool IsByIndexerName()
        {
            return AutoMap == AutoMapType.ByIndexerName;
        }

        private bool IsByName()
        {
            return AutoMap == AutoMapType.ByName;
        }

        private bool IsByOrdinal()
        {
            return AutoMap == AutoMapType.ByOrdinal;
        }
    }
}
