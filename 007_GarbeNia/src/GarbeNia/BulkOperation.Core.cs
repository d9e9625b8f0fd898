using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>
    /// The core of a bulk operation: the state it runs on, the actions that start it, the licence
    /// check in its execution, its logging and its disposal.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        #region State

        /// <summary>The per-execution state: schema, names and column lists by role.</summary>
        internal BulkOperationState Context = new BulkOperationState();

        /// <summary>The provider-specific part chosen from Provider when the operation runs.</summary>
        internal SubsetOperationBase Executor;

        /// <summary>The provider of the connection, resolved when the operation runs unless set.</summary>
        internal ProviderType Provider;

        /// <summary>The action the next execution performs.</summary>
        internal BulkOperationActionType ActionType;

        /// <summary>The rows to write: a list of entities, a DataTable, DataRows or a data reader.</summary>
        internal object SourceData;

        internal Type EntityType;
        internal DbConnection Connection2;
        internal string ConnectionName2;
        internal Func<DbConnection> ConnectionFactory2;

        /// <summary>The storage of ConnectionString.</summary>
        internal string ConnectionStringValue;

        /// <summary>The storage of DestinationTableName.</summary>
        internal string TableName;

        internal List<ColumnMapping> ColumnMappings2 = new List<ColumnMapping>();
        internal System.Collections.IList ObjectMappings;
        internal List<ColumnMapping> ColumnSourceEntries;
        internal List<ColumnMapping> BasicColumnMappings;
        internal Func<string, object, object> ColumnValueGetter;
        internal object _postConfiguration;

        internal int BatchSize2;
        internal int BatchTimeoutValue;
        internal int DelayIntervalValue;
        internal bool ResetTimeout;
        internal int RowsAffected = -1;
        internal bool _forceRowsAffectedValid;
        internal bool _isDapperPlus;
        internal bool _isLinqToSql;

        internal AutoMapType AutoMapMode;
        internal CaseSensitiveType CaseSensitivity;
        internal bool CaseSensitive2;
        internal DefaultValueResolutionType defaultValueMode;
        internal AuditModeType auditMode;

        /// <summary>The storage of UseAudit.</summary>
        internal bool IsAuditEnabled;
        internal List<AuditEntry> AuditEntries2;
        internal ConcurrentBag<AuditEntry> AuditBag = new ConcurrentBag<AuditEntry>();
        internal bool KeepAuditEntries;

        internal Action<BulkOperation> BulkOperationExecuting;
        internal Action<BulkOperation> BulkOperationExecuted;
        internal Action<BulkOperation> DeleteFromQueryExecuted;
        internal Action<BulkOperation> PostExecuteHandler;

        /// <summary>Set when the entity framework layer runs the operation.</summary>
        internal bool IgnoreMappingErrors;
        internal bool IsQueryable;
        internal bool IsCustomInsert;
        internal bool isMergeEnabled;
        internal List<string> anonymousColumn;
        internal List<string> expandoColumnNames;
        internal List<string> columnMappingsExpando;
        internal string ResolvedTemporaryTableName;
        internal bool IsSingleAction;
        internal bool IsNativeSynchronize;
        internal bool AlwaysRebuildCommand;

        internal ResultInfo ResultInfo = new ResultInfo();

        #endregion

        #region Options

        public DbTransaction Transaction { get; set; }
        public InternalTransactionType InternalTransaction { get; set; }
        public IsolationLevel? TransactionIsolationLevel { get; set; }
        public bool UseInternalTransaction { get; set; }
        public int RetryCount { get; set; }
        public TimeSpan RetryInterval { get; set; }
        public ResolutionType Resolution { get; set; }
        public ErrorModeType ErrorMode { get; set; }
        public List<BulkOperationError> Errors { get; set; }
        public Assembly ProviderAssembly { get; set; }
        public bool AllowDuplicateKeys { get; set; }
        public bool AllowUpdatePrimaryKeys { get; set; }
        public bool? AutoTruncate { get; set; }
        public int BatchMultiplier { get; set; }
        public int? SqlBulkCopyOptions { get; set; }
        public bool CheckAllDestinationMapped { get; set; }
        public bool CheckAllSourceMapped { get; set; }
        public bool Debug { get; set; }
        public bool DisableInformationSchemaCache { get; set; }
        public bool DisablePrimaryKeyNullCheck { get; set; }
        public bool DisableSourceCopy { get; set; }
        public bool DisableSqlBulkCopyDirect { get; set; }
        public bool DisableTempDb { get; set; }
        public bool DisableTemporaryTableClusteredIndex { get; set; }
        public bool ForceOutputFromUnmodifiedRow { get; set; }
        public bool ForceSelectOutput { get; set; }
        public bool ForceStagingTable { get; set; }
        public bool ForceTriggerResolution { get; set; }
        public bool? ForceUpdateUnmodifiedValues { get; set; }
        public bool HasColumnEncrypted { get; set; }
        public bool IgnoreOnMergeInsert { get; set; }
        public bool IgnoreOnMergeUpdate { get; set; }
        public bool InsertIfNotExists { get; set; }
        public bool InsertKeepIdentity { get; set; }
        public bool IsCheckConstraintOnInsertDisabled { get; set; }
        public bool? IsGeography { get; set; }
        public bool IsJoin { get; set; }
        public bool IsReadOnly { get; set; }
        public bool MergeKeepIdentity { get; set; }
        public bool SynchronizeKeepIdentity { get; set; }
        public bool SynchronizeIgnoreInsert { get; set; }
        public bool SynchronizeIgnoreUpdate { get; set; }
        public bool SynchronizeOnlyDelete { get; set; }
        public bool SkipPropagationAndAcceptChanges { get; set; }
        public bool ThrowOnError { get; set; }
        public bool UnsafeMode { get; set; }
        public bool UseParallel { get; set; }
        public int ParallelBatchByTask { get; set; }
        public int ParallelBatchCount { get; set; }
        public int ParallelMinBatch { get; set; }
        public int ParallelMinRecord { get; set; }
        public int StreamSize { get; set; }
        public string QueryHint { get; set; }
        public string TableHintSql { get; set; }
        public bool UsePermanentTable { get; set; }
        public bool UseRowsAffected { get; set; }
        public bool UseTableLock { get; set; }
        public bool UseTempDbForColumnEncrypted { get; set; }
        public bool UseOracleGlobalSequenceIndexTable { get; set; }
        public bool ValidateNoDuplicateKey { get; set; }
        public string CommandParameterName { get; set; }
        public string ParameterPrefix { get; set; }
        public bool UseAbsoluteParameterIndex { get; set; }
        public bool UseBatchIndexInParameterNames { get; set; }
        public bool UseExpressionColumns { get; set; }
        public bool UseInsertExpressionColumns { get; set; }
        public bool UseMergeExpressionColumns { get; set; }
        public bool UseSynchronizeExpressionColumns { get; set; }
        public bool UseMergeForInsert { get; set; }
        public bool UseRowNumber { get; set; }
        public bool UseRowNumberCondition { get; set; }
        public bool UseSelectOnly { get; set; }
        public bool UseTempDB { get; set; }
        public bool UseTemporaryTableLock { get; set; }

        public string TemporaryTableName { get; set; }
        public string TemporaryTableSchemaName { get; set; }
        public string TemporaryTableAppendSql { get; set; }
        public bool TemporaryTableCreate { get; set; }
        public bool TemporaryTableCreateAndDrop { get; set; }
        public bool TemporaryTableIsMemory { get; set; }
        public bool TemporaryTablePersist { get; set; }
        public bool TemporaryTableUseSameName { get; set; }
        public bool TemporaryTableUseTableLock { get; set; }
        public int TemporaryTableBatchByTable { get; set; }
        public int TemporaryTableInsertBatchSize { get; set; }
        public int TemporaryTableMinRecord { get; set; }

        public string ColumnSynchronizeDeleteKeySubsetFormula { get; set; }
        public string DeleteMatchedAndFormula { get; set; }
        public string DeletePrimaryKeyAndFormula { get; set; }
        public string DeleteStagingTableFilterFormula { get; set; }
        public string InsertNotMatchedAndFormula { get; set; }
        public string InsertPrimaryKeyAndFormula { get; set; }
        public string InsertStagingTableFilterFormula { get; set; }
        public string MergeMatchedAndFormula { get; set; }
        public string MergeNotMatchedAndFormula { get; set; }
        public string MergePrimaryKeyAndFormula { get; set; }
        public string MergeStagingTableFilterFormula { get; set; }
        public string SynchronizeDeleteDestinationTableFilterFormula { get; set; }
        public string SynchronizeMatchedAndFormula { get; set; }
        public string SynchronizeNotMatchedAndFormula { get; set; }
        public string SynchronizePrimaryKeyAndFormulaDelete { get; set; }
        public string SynchronizePrimaryKeyAndFormulaMerge { get; set; }
        public string SynchronizeSoftDeleteFormula { get; set; }
        public string UpdateMatchedAndFormula { get; set; }
        public string UpdatePrimaryKeyAndFormula { get; set; }
        public string UpdateStagingTableFilterFormula { get; set; }
        public string OracleDeleteTableHintSql { get; set; }
        public string OracleInsertTableHintSql { get; set; }
        public string OracleMergeInsertTableHintSql { get; set; }
        public string OracleMergeUpdateTableHintSql { get; set; }
        public string OracleSelectInsertIfNotExistsTableHintSql { get; set; }
        public string OracleUpdateTableHintSql { get; set; }

        /// <summary>The storage of AutoMapIdentityName.</summary>
        internal string AutoMapIdentityNameValue;
        internal string AutoMapKeyNameValue;

        #endregion

        #region Lambda storage

        // The storage behind the Lambda*, Column*Expression and *Expression properties; the
        // typed properties cast what is stored here.
        internal LambdaExpression IgnoreOnUpdateExpressionValue;
        internal LambdaExpression SynchronizeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression ColumnStagingTableFormulaExpressionValue;
        internal LambdaExpression IgnoreOnSynchronizeInsertExpressionValue;
        internal LambdaExpression MergeMatchedAndConditionExpressionValue;
        internal LambdaExpression MergeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression ColumnOutputExpressionValue;
        internal LambdaExpression DeleteMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression ColumnPrimaryKeyExpressionValue;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression CoalesceOnMergeUpdateExpressionValue;
        internal LambdaExpression IgnoreOnInsertExpressionValue;
        internal LambdaExpression IgnoreOnMergeInsertExpressionValue;
        internal LambdaExpression InputOutputExpressionValue;
        internal LambdaExpression DeleteMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreColumnOutputExpressionValue;
        internal LambdaExpression UpdateMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression CoalesceDestinationOnMergeUpdateExpressionValue;
        internal LambdaExpression ColumnSynchronizeDeleteKeySubsetExpressionValue;
        internal LambdaExpression IgnoreOnMergeUpdateExpressionValue;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndConditionExpressionValue;
        internal LambdaExpression SynchronizeMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreOnDeleteMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression IgnoreOnMergeMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreOnMergeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression IgnoreOnSynchronizeUpdateExpressionValue;
        internal LambdaExpression UpdateMatchedAndConditionExpressionValue;
        internal LambdaExpression AutoMapKeyExpressionValue;
        internal LambdaExpression IgnoreOnUpdateMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression AutoMapIdentityExpressionValue;
        internal LambdaExpression InputExpressionValue;

        /// <summary>Set by BulkSaveChanges: the actions are built into ResultContexts and not run.</summary>
        internal bool IsInternalOperation;
        internal List<BulkContext> ResultContexts;
        /// <summary>Put before the generated temporary table name, so each batch gets its own table.</summary>
        internal string TemporaryTablePrefix;
        internal bool UseTemporaryTablePrefix;

        #endregion

        #region Logging

        public Action<string> Log { get; set; }
        public StringBuilder LogDump { get; set; }
        public bool UseLogDump { get; set; }
        public Stopwatch StopwatchForSqlExecutingTime { get; set; }
        public bool UseStopwatchForSqlExecutingTime { get; set; }
        public Action<object, StringBuilder> AddLogExecuting { get; set; }

        /// <summary>Writes a message to the log dump and to the Log sink when either is on.</summary>
        private void WriteLog(string message)
        {
            if (UseLogDump)
            {
                if (LogDump == null)
                {
                    LogDump = new StringBuilder();
                }

                LogDump.Append(message);
            }

            if (Log != null)
            {
                Log(message);
            }
        }

        private static string DescribeCommand(DbCommand command)
        {
            var sb = new StringBuilder();
            sb.AppendLine(command.CommandText);

            foreach (DbParameter parameter in command.Parameters)
            {
                sb.AppendLine("-- " + parameter.ParameterName + ": " + (parameter.Value == null || parameter.Value == DBNull.Value ? "NULL" : parameter.Value.ToString()));
            }

            return sb.ToString();
        }

        /// <summary>Logs a command before it runs, and starts the execution stopwatch.</summary>
        internal void LogCommandExecuting(DbCommand command)
        {
            if (UseStopwatchForSqlExecutingTime)
            {
                if (StopwatchForSqlExecutingTime == null)
                {
                    StopwatchForSqlExecutingTime = new Stopwatch();
                }

                StopwatchForSqlExecutingTime.Start();
            }

            WriteLog("Executing at " + DateTime.Now + Environment.NewLine + DescribeCommand(command));
        }

        /// <summary>Logs what a command returned, and stops the execution stopwatch.</summary>
        internal void LogCommandExecuted(DbCommand command, string result)
        {
            if (UseStopwatchForSqlExecutingTime && StopwatchForSqlExecutingTime != null)
            {
                StopwatchForSqlExecutingTime.Stop();
            }

            WriteLog("Executed at " + DateTime.Now + ": " + result + Environment.NewLine);
        }

        internal void LogConnectionOpening(DbConnection connection)
        {
            WriteLog("Opening connection at " + DateTime.Now + Environment.NewLine);
        }

        internal void LogConnectionOpened(DbConnection connection)
        {
            WriteLog("Connection opened at " + DateTime.Now + Environment.NewLine);
        }

        internal void LogRetry(DbException exception, TimeSpan retryInterval)
        {
            WriteLog("Retry in " + retryInterval + " after: " + exception.Message + Environment.NewLine);
        }

        internal void LogError(Exception exception)
        {
            WriteLog("Error at " + DateTime.Now + ": " + exception.Message + Environment.NewLine);
        }

        internal void Log_AddLogExecutingBulkCopy(object bulkCopy)
        {
            var sb = new StringBuilder();

            if (AddLogExecuting != null)
            {
                AddLogExecuting(bulkCopy, sb);
            }

            sb.AppendLine("Bulk copy into " + Context.TargetName + " executing at " + DateTime.Now);
            WriteLog(sb.ToString());
        }

        internal void Log_AddLogExecutedBulkCopy(object bulkCopy)
        {
            WriteLog("Bulk copy into " + Context.TargetName + " executed at " + DateTime.Now + Environment.NewLine);
        }

        #endregion

        public BulkOperation()
        {
        }

        /// <summary>An operation on the given connection.</summary>
        public BulkOperation(DbConnection connection)
        {
            Connection2 = connection;
        }

        #region Actions

        /// <summary>Deletes the rows of DataSource from the destination table.</summary>
        public virtual void BulkDelete()
        {
            ActionType = BulkOperationActionType.Delete;
            Execute();
        }

        public virtual void BulkDelete(object datasource)
        {
            DataSource = datasource;
            BulkDelete();
        }

        public virtual void BulkDelete(DataTable datasource, DataRowState dataRowState)
        {
            DataSource = datasource.Rows.Cast<DataRow>().Where(x => x.RowState == dataRowState).ToList();
            BulkDelete();
        }

        /// <summary>Inserts the rows of DataSource into the destination table.</summary>
        public virtual void BulkInsert()
        {
            ActionType = BulkOperationActionType.Insert;
            Execute();
        }

        public virtual void BulkInsert(object datasource)
        {
            DataSource = datasource;
            BulkInsert();
        }

        public virtual void BulkInsert(DataTable datasource, DataRowState dataRowState)
        {
            DataSource = datasource.Rows.Cast<DataRow>().Where(x => x.RowState == dataRowState).ToList();
            BulkInsert();
        }

        /// <summary>Inserts the new rows of DataSource and updates the existing ones.</summary>
        public virtual void BulkMerge()
        {
            ActionType = BulkOperationActionType.Merge;
            Execute();
        }

        public virtual void BulkMerge(object datasource)
        {
            DataSource = datasource;
            BulkMerge();
        }

        public virtual void BulkMerge(DataTable datasource, DataRowState dataRowState)
        {
            DataSource = datasource.Rows.Cast<DataRow>().Where(x => x.RowState == dataRowState).ToList();
            BulkMerge();
        }

        /// <summary>
        /// Makes the destination table hold the rows of DataSource: merges them and deletes the
        /// rows that are not in it.
        /// </summary>
        public virtual void BulkSynchronize()
        {
            ActionType = BulkOperationActionType.Synchronize;
            Execute();
        }

        public virtual void BulkSynchronize(object datasource)
        {
            DataSource = datasource;
            BulkSynchronize();
        }

        /// <summary>Updates the rows of DataSource in the destination table.</summary>
        public virtual void BulkUpdate()
        {
            ActionType = BulkOperationActionType.Update;
            Execute();
        }

        public virtual void BulkUpdate(object datasource)
        {
            DataSource = datasource;
            BulkUpdate();
        }

        public virtual void BulkUpdate(DataTable datasource, DataRowState dataRowState)
        {
            DataSource = datasource.Rows.Cast<DataRow>().Where(x => x.RowState == dataRowState).ToList();
            BulkUpdate();
        }

        /// <summary>Writes the changes of a table: deleted rows are deleted, modified rows updated, added rows inserted.</summary>
        public virtual void BulkSaveChanges(DataTable datasource)
        {
            BulkDelete(datasource, DataRowState.Deleted);
            BulkUpdate(datasource, DataRowState.Modified);
            BulkInsert(datasource, DataRowState.Added);
        }

        /// <summary>
        /// Runs the current action. Without a valid licence for the provider the operation refuses
        /// here, before any row is written.
        /// </summary>
        internal void Execute()
        {
            // License
            if (!BulkFeatureFlags.IsProviderEnabled(Provider, IgnoreMappingErrors, _isDapperPlus, _isLinqToSql, false))
            {
                throw new Exception(BulkFeatureFlags.GetProviderErrorMessage(Provider, IgnoreMappingErrors, _isDapperPlus, _isLinqToSql));
            }

            ExecuteBulk();
        }

        #endregion

        /// <summary>
        /// Reads the schema of the destination table through the provider of the connection, from
        /// the cache when it holds it.
        /// </summary>
        internal GarbeNia.Internal.InformationSchema.Table GetTable()
        {
            InitializeOperationState();

            if (!HasDestinationTableName())
                ResolveDestinationTableName();
            ValidateDestinationTableName();

            EnsureConnectionSpecified();
            if (HasConnection())
                EnsureConnectionOpen();

            PrepareSource();
            InitializeProviderOperation();

            ApplyNameFormatting();
            LoadSchemaKey();
            if (TryLoadSchemaFromCache())
                GetCachedSchemaTable();
            else
            {
                LoadSchemaTable();
                CacheSchemaTable();
            }

            return Context.SchemaTable;
        }

        #region Dispose

        /// <summary>Releases the rows held by the last execution.</summary>
        public void Dispose()
        {
            if (Context.Metadata != null)
            {
                Context.Metadata.Dispose();
            }

            Context = new BulkOperationState();
        }

        #endregion
    }
}
