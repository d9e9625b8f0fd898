namespace GarbeNia
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlTypes;
#if NET40
    using System.Data.Objects;
#endif
#if NET45
    using System.Data.Common;
    using System.Data.Entity;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Runtime.Caching;
    using System.Text;
    using System.Xml.Linq;
#else
    using System.Data.Common;
    using System.Data.Entity;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Runtime.Caching;
    using System.Text;
    using System.Xml.Linq;
#endif
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using GarbeNia.Internal;
    using GarbeNia.Internal.InformationSchema;

    public partial class BulkOperation : IDisposable
    {
        #region Fields

        private CancellationToken operationToken;
        private bool isDisposed;
        private bool isExecuting;
        internal List<AuditEntry> AuditEntryList;
        internal AuditModeType AuditModeSetting;
        internal bool AuditEnabled;
        internal bool AuditAppendMode;
        internal bool TestExecuteAsyncSetting;
        internal bool ForceRowsAffectedValidationSetting;
        private bool isConfigured;
        internal bool EnableStreaming;
        internal bool DisablePostgreSqlSpecializedCastForIdentitySetting;
        internal bool UsePostgreSqlTimeZoneSetting;
        internal bool UsePostgreSqlGetInformationSchema2Setting;
        internal bool UsePostgreSqlUnprepareSetting;
        internal TimeSpan Timeout;
        internal bool UsePostgreSqlInsertOverridingSystemValueSetting;
        internal bool UsePostgreOnMergeSqlInsertOnConflictDoUpdateSetting;
        internal bool UsePostgreSqlInsertOverridingUserValueSetting;
        private bool isCommitted;
        internal AutoMapType AutoMap2;
        internal string AutoMapKeyNameSetting;
        internal string AutoMapIdentityNameSetting;
        internal LambdaExpression AutoMapKeyLambda;
        internal LambdaExpression AutoMapIdentityLambda;
        internal Func<string, object, object> AutoMapValueFactorySetting;
        internal Action<string, ColumnMapping> AutoMapColumnBuilderSetting;
        internal int BatchDelayIntervalValue;
        internal int BatchSize2;
        internal int BatchTimeoutValue;
        internal bool AllowDuplicates;
        internal bool ExcludeReadOnly;
        internal List<BulkBatch> ColumnRules;
        internal CaseSensitiveType CaseSensitivity;
        internal bool CaseSensitiveLookup;
        internal List<string> ColumnInputNameList;
        internal List<string> ColumnInputOutputNameList;
        internal List<string> ColumnOutputNameList;
        internal List<string> ColumnPrimaryKeyNameList;
        internal List<string> ColumnSynchronizeDeleteKeySubsetNameList;
        internal List<string> IgnoreOnMergeInsertNameList;
        internal List<string> IgnoreOnMergeUpdateNameList;
        internal List<string> IgnoreOnSynchronizeInsertNameList;
        internal List<string> IgnoreOnSynchronizeUpdateNameList;
        internal List<string> IgnoreOnInsertNameList;
        internal List<string> IgnoreOnUpdateNameList;
        internal List<string> MergeMatchedAndConditionNameList;
        internal List<string> MergeMatchedAndOneNotConditionNameList;
        internal List<string> UpdateMatchedAndConditionNameList;
        internal List<string> UpdateMatchedAndOneNotConditionNameList;
        internal List<string> DeleteMatchedAndConditionNameList;
        internal List<string> DeleteMatchedAndOneNotConditionNameList;
        internal List<string> SynchronizeMatchedAndConditionNameList;
        internal List<string> SynchronizeMatchedAndOneNotConditionNameList;
        internal List<string> IgnoreOnMergeMatchedAndConditionNameList;
        internal List<string> IgnoreOnMergeMatchedAndOneNotConditionNameList;
        internal List<string> IgnoreOnDeleteMatchedAndConditionNameList;
        internal List<string> IgnoreOnDeleteMatchedAndOneNotConditionNameList;
        internal List<string> IgnoreOnUpdateMatchedAndConditionNameList;
        internal List<string> IgnoreOnUpdateMatchedAndOneNotConditionNameList;
        internal List<string> IgnoreOnSynchronizeMatchedAndConditionNameList;
        internal List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNameList;
        internal List<string> CoalesceOnMergeUpdateNameList;
        internal List<string> CoalesceDestinationOnMergeUpdateNameList;
        internal List<string> CoalesceOnSynchronizeUpdateNameList;
        internal List<string> CoalesceDestinationOnSynchronizeUpdateNameList;
        internal List<string> CoalesceOnUpdateNameList;
        internal List<string> CoalesceDestinationOnUpdateNameList;
        internal List<string> OnMergeUpdateInputNameList;
        internal List<string> OnMergeInsertInputNameList;
        internal List<string> OnSynchronizeUpdateInputNameList;
        internal List<string> OnSynchronizeInsertInputNameList;
        internal List<string> ColumnStagingTableFormulaNameList;
        internal List<string> IgnoreColumnOutputNameList;
        internal List<string> WarningMessages;
        internal bool HasOutputs;
        internal bool HasNoActionOutput;
        internal LambdaExpression ColumnInputLambda;
        internal LambdaExpression ColumnInputOutputLambda;
        internal LambdaExpression ColumnOutputLambda;
        internal LambdaExpression ColumnPrimaryKeyLambda;
        internal LambdaExpression ColumnSynchronizeDeleteKeySubsetLambda;
        internal LambdaExpression IgnoreColumnOutputLambda;
        internal LambdaExpression IgnoreOnMergeInsertLambda;
        internal LambdaExpression IgnoreOnMergeUpdateLambda;
        internal LambdaExpression IgnoreOnInsertLambda;
        internal LambdaExpression MergeMatchedAndConditionLambda;
        internal LambdaExpression CoalesceOnSynchronizeUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnSynchronizeUpdateLambda;
        internal LambdaExpression CoalesceOnUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnUpdateLambda;
        internal LambdaExpression OnMergeUpdateInputLambda;
        internal LambdaExpression OnMergeInsertInputLambda;
        internal LambdaExpression OnSynchronizeUpdateInputLambda;
        internal LambdaExpression OnSynchronizeInsertInputLambda;
        internal LambdaExpression ColumnStagingTableFormulaLambda;
        internal List<BasicColumnMapping> BasicMappings;
        internal IEnumerable<ColumnMappingBase> ExpressionMappings;
        internal IEnumerable<object> ObjectMappings;
        internal bool OnMergeUpdateUseCoalesceSetting;
        internal bool OnMergeUpdateUseCoalesceDestinationSetting;
        internal bool OnUpdateUseCoalesceSetting;
        internal bool OnUpdateUseCoalesceDestinationSetting;
        internal bool OnSynchronizeUpdateUseCoalesceSetting;
        internal bool OnSynchronizeUpdateUseCoalesceDestinationSetting;
        internal bool MatchNamesWithUnderscoresSetting;
        internal Func<string, string> MatchNameFactorySetting;
        internal Dictionary<string, Column> SourceTableColumns;
        internal Dictionary<string, Column> TargetTableColumns;
        internal HashSet<string> ExcludedNames;
        internal bool UseSmartMatchNamesSetting;
        internal bool CommandParameterAddRowIndexSetting;
        internal string CommandParameterPrefixSetting;
        internal string CommandParameterSuffixSetting;
        internal bool IsCompiled;
        internal bool UseCompileSetting;
        internal DbConnection Connection2;
        internal Func<DbConnection> ConnectionFactory2;
        internal string ConnectionNameSetting;
        internal string ConnectionStringSetting;
        internal CustomProvider CustomProviderInstance;
        internal object RawDataSource;
        internal bool Debug1Setting;
        internal bool AutoResolveNames;
        internal bool DisableDotCheckForEscapeTableNameSetting;
        internal string DestinationTableNameSetting;
        internal string DestinationSchemaNameSetting;
        internal bool UseSqlBulk;
        internal bool HasChanges;
        internal bool UseTable;
        internal bool IsPartial;
        internal bool InternalFlag1;
        internal bool SuppressErrors;
        internal bool InternalFlag2;
        public bool _isDapperPlus;
        public bool _isLinqToSql;
        internal bool IsBulkOperation;
        internal bool UseDapperMode;
        internal bool IsBatchMode;
        internal bool IsStreaming;
        internal bool UseSchemaCache;
        internal bool UseTypeCache;
        internal bool IncludeJunctionTableSetting;
        private bool InternalIsEntityFrameworkPlusSetting;
        internal bool IncludeGraphSetting;
        internal Action<BulkOperation> IncludeGraphOperationBuilderSetting;
        private Dictionary<string, string> nameMap;
        internal bool IsFinalized;
        internal bool ContinueOnError;
        internal Action<Z.EntityFramework.Extensions.BatchDelete> BatchDeleteConfigurator;
        internal Action<Z.EntityFramework.Extensions.BatchUpdate> BatchUpdateConfigurator;
        internal Func<DbContext, DbContext> _ContextFactory;
        public object _postConfiguration;
        internal bool DisableStoredProcedureSetting;
        internal bool? ForceUpdateUnmodifiedValuesSetting;
        public int _StreamSize;
        private Type targetType;
        internal bool SkipPropagationAndAcceptChangesSetting;
        internal ErrorModeType _ErrorMode;
        internal List<BulkOperationError> _Errors;
        internal Action<BulkOperation> BulkOperationExecutedSetting;
        internal Action<BulkOperation> BulkOperationExecutingSetting;
        internal Action<BulkOperation> DeleteFromQueryExecutedSetting;
        internal Action<BulkOperation> Completed;
        internal string InsertNotMatchedAndFormulaSetting;
        internal string MergeNotMatchedAndFormulaSetting;
        internal string SynchronizeNotMatchedAndFormulaSetting;
        internal string MergeMatchedAndFormulaSetting;
        internal string SynchronizeMatchedAndFormulaSetting;
        internal string UpdateMatchedAndFormulaSetting;
        internal string DeleteMatchedAndFormulaSetting;
        internal string UpdatePrimaryKeyAndFormulaSetting;
        internal string MergePrimaryKeyAndFormulaSetting;
        internal string InsertPrimaryKeyAndFormulaSetting;
        internal string DeletePrimaryKeyAndFormulaSetting;
        internal string SynchronizePrimaryKeyAndFormulaDeleteSetting;
        internal string SynchronizePrimaryKeyAndFormulaMergeSetting;
        internal string ColumnSynchronizeDeleteKeySubsetFormulaSetting;
        internal string MergeStagingTableFilterFormulaSetting;
        internal string InsertStagingTableFilterFormulaSetting;
        internal string UpdateStagingTableFilterFormulaSetting;
        internal string DeleteStagingTableFilterFormulaSetting;
        internal string SynchronizeDeleteDestinationTableFilterFormulaSetting;
        internal string SynchronizeSoftDeleteFormulaSetting;
        internal object ExtraState;
        internal object CachedValue;
        internal bool IsCached;
        internal object ResultValue;
        internal Expression ResultExpression;
        internal Action<string> LogCallback;
        internal Action<string> DebugWriter;
        internal StringBuilder _LogDump;
        internal bool CaptureSql;
        internal Stopwatch ExecutionTimer;
        internal Action<object, StringBuilder> LogFormatter;
        internal bool IsTimed;
        internal bool IgnoreOnMergeUpdateSetting;
        internal bool IgnoreOnMergeInsertSetting;
        internal bool UseOracleGlobalSequenceIndexTableSetting;
        internal string OracleInsertTableHintSqlSetting;
        internal string OracleUpdateTableHintSqlSetting;
        internal string OracleDeleteTableHintSqlSetting;
        internal string OracleSelectInsertIfNotExistsTableHintSqlSetting;
        internal string OracleMergeInsertTableHintSqlSetting;
        internal string OracleMergeUpdateTableHintSqlSetting;
        internal bool ForceSelectRequested;
        internal int ParallelMinBatchValue;
        internal int ParallelMinRecordValue;
        internal bool UseParallelSetting;
        internal bool AllowDuplicateKeysSetting;
        internal bool AllowUpdatePrimaryKeysSetting;
        internal bool InsertIfNotExistsSetting;
        internal bool DisablePrimaryKeyNullCheckSetting;
        internal ProviderType Provider2;
        internal Assembly _ProviderAssembly;
        internal ResolutionType _Resolution;
        internal bool? ForceSync;
        internal bool DisableInformationSchemaCacheSetting;
        internal bool UseRowsAffectedSetting;
        internal bool? AutoTruncateSetting;
        internal bool HasColumnEncryptedSetting;
        internal bool UseTempDbForColumnEncryptedSetting;
        internal bool InsertKeepIdentitySetting;
        internal bool MergeKeepIdentitySetting;
        internal bool SynchronizeKeepidentitySetting;
        internal bool IsReadOnlySetting;
        internal bool IsOrdered;
        internal bool SynchronizeOnlyDeleteSetting;
        internal bool SynchronizeIgnoreUpdateSetting;
        internal bool SynchronizeIgnoreInsertSetting;
        internal bool IsCheckConstraintOnInsertDisabledSetting;
        internal bool ForceOutputFromUnmodifiedRowSetting;
        internal bool DisableSqlBulkCopyDirectSetting;
        internal bool ValidateNoDuplicateKeySetting;
        internal bool DisableTemporaryTableClusteredIndexSetting;
        internal string TemporaryTableAppendSqlSetting;
        internal string QueryHintSetting;
        internal int? SqlBulkCopyOptionsSetting;
        internal bool? EnlistTransaction;
        internal int TemporaryTableBatchByTableSetting;
        internal int TemporaryTableInsertBatchSizeSetting;
        internal string TemporaryTableSchemaNameSetting;
        internal string TableHintSqlSetting;
        internal bool UseTableLockSetting;
        internal bool UsePermanentTableSetting;
        internal bool TemporaryTableUseSameNameSetting;
        internal string TemporaryTableNameSetting;
        internal bool TemporaryTablePersistSetting;
        internal bool TemporaryTableIsMemorySetting;
        internal bool TemporaryTableCreateSetting;
        internal string EncodingName;
        internal bool UseCompression;
        internal InternalTransactionType TransactionMode;
        internal DbTransaction _Transaction;
        internal System.Data.IsolationLevel? IsolationLevel;
        internal int RetryCountSetting;
        internal TimeSpan _RetryInterval;
        internal bool UnsafeModeSetting;
        internal bool IsReadCommitted;
        internal bool ValidateAllSourceMappedSetting;
        internal bool ValidateAllDestinationMappedSetting;
        internal BulkOperationActionType ActionType;
        internal BulkSubsetOperationBase Compiler;
        internal bool IsSqlServer;

        #endregion

        #region Bulk Operations

        /// <summary>
        /// Deleted entities from the database.
        /// </summary>
        public virtual void BulkDelete()
        {
            this.ActionType = BulkOperationActionType.Delete;
            Execute();
        }

        /// <summary>
        /// Delete entities from the database following the specified collection.
        /// </summary>
        /// <param name="datasource">The collection of all entities to delete.</param>
        public virtual void BulkDelete(object datasource)
        {
            this.RawDataSource = datasource;
            BulkDelete();
        }

        /// <summary>
        /// Delete entities from the DataTable that had the specified DataRowState.
        /// </summary>
        /// <param name="datasource">The DataTable to change.</param>
        /// <param name="dataRowState">The state of DataRow to consider.</param>
        public virtual void BulkDelete(DataTable datasource, DataRowState dataRowState)
        {
            this.RawDataSource = SqlTypeExtensions.SelectRowsByState(datasource, dataRowState).ToList();
            BulkDelete();
        }

        /// <summary>
        /// Deleted entities from the database.
        /// </summary>
        public virtual Task BulkDeleteAsync(CancellationToken cancellationToken = default)
        {
            this.OperationCancellation = cancellationToken;
            return Task.Run(BulkDelete, cancellationToken);
        }

        /// <summary>
        /// Delete entities from the database asynchronously following the specified collection.
        /// </summary>
        /// <param name="datasource">The collection of all entities to delete.</param>
        public virtual Task BulkDeleteAsync(object datasource, CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        /// <summary>
        /// Delete entities from the DataTable that had the specified DataRowState.
        /// </summary>
        /// <param name="datasource">The DataTable to change.</param>
        /// <param name="dataRowState">The state of DataRow to consider.</param>
        public virtual Task BulkDeleteAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(() => BulkDelete(datasource, dataRowState), cancellationToken);
        }

        /// <summary>
        /// Insert entities in the database.
        /// </summary>
        public virtual void BulkInsert()
        {
            this.ActionType = BulkOperationActionType.Insert;
            Execute();
        }

        /// <summary>
        /// Insert all entities from the specified collection in the database.
        /// </summary>
        /// <param name="datasource">The collection of all entities to insert.</param>
        public virtual void BulkInsert(object datasource)
        {
            this.RawDataSource = datasource;
            BulkInsert();
        }

        /// <summary>
        /// Insert entities from the DataTable that had the specified DataRowState.
        /// </summary>
        /// <param name="datasource">The DataTable to change.</param>
        /// <param name="dataRowState">The state of DataRow to consider.</param>
        public virtual void BulkInsert(DataTable datasource, DataRowState dataRowState)
        {
            this.RawDataSource = SqlTypeExtensions.SelectRowsByState(datasource, dataRowState).ToList();
            BulkInsert();
        }

        /// <summary>
        /// Insert entities in the database asynchronously.
        /// </summary>
        public virtual Task BulkInsertAsync(CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(BulkInsert, cancellationToken);
        }

        /// <summary>
        /// Insert all entities from the specified collection in the database asynchronously.
        /// </summary>
        /// <param name="datasource">The collection of all entities to insert.</param>
        public virtual Task BulkInsertAsync(object datasource, CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        /// <summary>
        /// Insert entities from the DataTable that had the specified DataRowState.
        /// </summary>
        /// <param name="datasource">The DataTable to change.</param>
        /// <param name="dataRowState">The state of DataRow to consider.</param>
        public virtual Task BulkInsertAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(() => BulkInsert(datasource, dataRowState), cancellationToken);
        }

        /// <summary>
        /// Merge entities in the database.
        /// </summary>
        public virtual void BulkMerge()
        {
            this.ActionType = BulkOperationActionType.Merge;
            Execute();
        }

        /// <summary>
        /// Merge all entities from the specified collection in the database.
        /// </summary>
        /// <param name="datasource">The collection of all entities to save.</param>
        public virtual void BulkMerge(object datasource)
        {
            this.RawDataSource = datasource;
            BulkMerge();
        }

        /// <summary>
        /// Merge entities from the DataTable that had the specified DataRowState.
        /// </summary>
        /// <param name="datasource">The DataTable to change.</param>
        /// <param name="dataRowState">The state of DataRow to consider.</param>
        public virtual void BulkMerge(DataTable datasource, DataRowState dataRowState)
        {
            this.RawDataSource = SqlTypeExtensions.SelectRowsByState(datasource, dataRowState).ToList();
            BulkMerge();
        }

        /// <summary>
        /// Merge entities in the database asynchronously.
        /// </summary>
        public virtual Task BulkMergeAsync(CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(BulkMerge, cancellationToken);
        }

        /// <summary>
        /// Merge all entities from the specified collection in the database asynchronously.
        /// </summary>
        /// <param name="datasource">The collection of all entities to save.</param>
        public virtual Task BulkMergeAsync(object datasource, CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        /// <summary>
        /// Merge entities from the DataTable that had the specified DataRowState.
        /// </summary>
        /// <param name="datasource">The DataTable to change.</param>
        /// <param name="dataRowState">The state of DataRow to consider.</param>
        public virtual Task BulkMergeAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(() => BulkMerge(datasource, dataRowState), cancellationToken);
        }

        /// <summary>
        /// Save all modified rows from specified DataTable. Rows can be Added, Modified, Deleted.
        /// </summary>
        /// <param name="dt">The DataTable to save.</param>
        public virtual void BulkSaveChanges(DataTable dt)
        {
            List<System.Data.DataRow> listAdded = SqlTypeExtensions.SelectRowsByState(dt, DataRowState.Added).ToList();
            List<System.Data.DataRow> listModified = SqlTypeExtensions.SelectRowsByState(dt, DataRowState.Modified).ToList();
            List<System.Data.DataRow> listDeleted = SqlTypeExtensions.SelectRowsByState(dt, DataRowState.Deleted).ToList();

            if (listAdded.Count > 0)
            {
                BulkInsert(listAdded);
            }

            if (listModified.Count > 0)
            {
                BulkUpdate(listModified);
            }

            if (listDeleted.Count > 0)
            {
                BulkDelete(listDeleted);
            }
        }

        /// <summary>
        /// Save all modified rows from specified DataTable. Rows can be Added, Modified, Deleted.
        /// </summary>
        /// <param name="dt">The DataTable to save.</param>
        public virtual Task BulkSaveChangesAsync(DataTable dt, CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(() => BulkSaveChanges(dt), cancellationToken);
        }

        /// <summary>
        /// Synchronize entities in the database.
        /// </summary>
        public virtual void BulkSynchronize()
        {
            this.ActionType = BulkOperationActionType.Synchronize;
            Execute();
        }

        /// <summary>
        /// Synchronize all entities from the specified collection in the database.
        /// </summary>
        /// <param name="datasource">The collection of all entities to synchronize.</param>
        public virtual void BulkSynchronize(object datasource)
        {
            this.RawDataSource = datasource;
            BulkSynchronize();
        }

        /// <summary>
        /// Synchronize entities in the database asynchronously.
        /// </summary>
        public virtual Task BulkSynchronizeAsync(CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(BulkSynchronize, cancellationToken);
        }

        /// <summary>
        /// Synchronize all entities from the specified collection in the database asynchronously.
        /// </summary>
        /// <param name="datasource">The collection of all entities to synchronize.</param>
        public virtual Task BulkSynchronizeAsync(object datasource, CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        /// <summary>
        /// Update entities in the database.
        /// </summary>
        public virtual void BulkUpdate()
        {
            this.ActionType = BulkOperationActionType.Update;
            Execute();
        }

        /// <summary>
        /// Update all entities from the specified collection in the database.
        /// </summary>
        /// <param name="datasource">The collection of all entities to update.</param>
        public virtual void BulkUpdate(object datasource)
        {
            this.RawDataSource = datasource;
            BulkUpdate();
        }

        /// <summary>
        /// Update entities from the DataTable that had the specified DataRowState.
        /// </summary>
        /// <param name="datasource">The DataTable to change.</param>
        /// <param name="dataRowState">The state of DataRow to consider.</param>
        public virtual void BulkUpdate(DataTable datasource, DataRowState dataRowState)
        {
            this.RawDataSource = SqlTypeExtensions.SelectRowsByState(datasource, dataRowState).ToList();
            BulkUpdate();
        }

        /// <summary>
        /// Update entities in the database asynchronously.
        /// </summary>
        public virtual Task BulkUpdateAsync(CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(BulkUpdate, cancellationToken);
        }

        /// <summary>
        /// Update all entities from the specified collection in the database asynchronously.
        /// </summary>
        /// <param name="datasource">The collection of all entities to update.</param>
        public virtual Task BulkUpdateAsync(object datasource, CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }

        /// <summary>
        /// Update entities from the DataTable that had the specified DataRowState.
        /// </summary>
        /// <param name="datasource">The DataTable to change.</param>
        /// <param name="dataRowState">The state of DataRow to consider.</param>
        public virtual Task BulkUpdateAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default)
        {
            OperationCancellation = cancellationToken;
            return Task.Run(() => BulkUpdate(datasource, dataRowState), cancellationToken);
        }

        #endregion

        #region Cache

        /// <summary>
        /// Cache a specified operation with the provided key.
        /// </summary>
        public static void Cache(string key, BulkOperation operation)
        {
            BulkOperationManager.Cache.Add(new CacheItem(key, operation), null);
        }

        public static void RemoveFromCache(string key)
        {
            BulkOperationManager.Cache.Remove(key, null);
        }

        /// <summary>
        /// Return a BulkOperation from the cache based on the provided key.
        /// </summary>
        public static BulkOperation GetFromCache(string key)
        {
            return GetFromCache<BulkOperation>(key);
        }

        /// <summary>
        /// Return a BulkOperation of type T from the cache based on the provided key.
        /// </summary>
        public static T GetFromCache<T>(string key) where T : BulkOperation
        {
            return (T)BulkOperationManager.Cache.Get(key, null);
        }

        /// <summary>
        /// Force a recompilation of the internal code. Usefull if you have modified a BulkOperation during the post configuration or configuration for an already cached operation.
        /// </summary>
        public void Recompile()
        {
            this.IsCompiled = false;
        }

        #endregion
    }
}
