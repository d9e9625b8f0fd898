using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace GarbeNia
{
    /// <summary>
    /// Represents a configuration that allow to tweak BulkOperation behavior.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Represents a list of item to audit.
        /// </summary>
        internal List<AuditEntry> AuditEntryList;

        /// <summary>
        /// Represents the AuditMode used to specified which item must be taken into account for adding an entry in the AuditEntry table.
        /// </summary>
        internal AuditModeType AuditModeSetting;

        /// <summary>
        /// Represents if the Audit must be used via the AuditEntries to insert entry in the AuditEntry table.
        /// </summary>
        internal bool AuditEnabled;

        /// <summary>
        /// In the code here this is set only by the AuditEntries setter and is never cleared. It
        /// stays true even after AuditEntries is set back to null.
        /// </summary>
        internal bool AuditFlagged;

        /// <summary>
        /// Represents a the way to automatically map an entity to an identity value or a lookup identity.
        /// </summary>
        internal AutoMapType AutoMapSetting;

        /// <summary>
        /// Represents the propertipe name for the entity key used to do an automatic mapping.
        /// </summary>
        /// <example>
        /// Order
        /// </example>
        internal string AutoMapKeyNameValue;

        /// <summary>
        /// Represents the propertipe name for the entity column used to do an automatic mapping.
        /// </summary>
        /// <example>
        /// Id
        /// </example>
        internal string AutoMapIdentityNameValue;

        /// <summary>
        /// Represents the LambdaExpression used for the entity key used to do an automatic mapping.
        /// </summary>
        internal LambdaExpression AutoMapKeyLambda;

        /// <summary>
        /// Represents the LambdaExpression used for the entity column used to do an automatic mapping.
        /// </summary>
        internal LambdaExpression AutoMapIdentityLambda;

        /// <summary>
        /// The factory used to generate the primary key value for the auto mapping.
        /// </summary>
        internal Func<string, object, object> AutoMapValueFunc;

        /// <summary>
        /// Allow the full customization of the mapping for the automatic mapping only.
        /// </summary>
        internal Action<string, ColumnMapping> AutoMapColumnAction;

        /// <summary>
        /// Gets the delay interval in milliseconds to take between each batch size. During the delay, the execution is suspended.
        /// </summary>
        internal int BatchDelayMs;

        /// <summary>
        /// Gets a value indicate the number of items to take into account before commit the database and continue the execution.
        /// </summary>
        internal int BatchSizeValue;
        internal bool KeepIdentity;
        internal List<BulkBatch> ColumnFilters;
        internal bool TableLockEnabled;
        internal LambdaExpression SynchronizeMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnMergeMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnMergeMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnDeleteMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnDeleteMatchedAndOneNotConditionLambda;

        /// <summary>
        /// Represents the list of ColumnMapping used a the starting point.
        /// </summary>
        internal List<BasicColumnMapping> BasicColumnMappings;

        internal IEnumerable<ColumnMappingBase> SourceRecords;
        internal IEnumerable<object> ObjectSequence;
        internal List<string> SynchronizeMatchedAndConditionList;
        internal List<string> SynchronizeMatchedAndOneNotConditionList;
        internal List<string> IgnoreOnMergeMatchedAndConditionList;
        internal List<string> IgnoreOnMergeMatchedAndOneNotConditionList;
        internal List<string> IgnoreOnDeleteMatchedAndConditionList;
        internal List<string> IgnoreOnDeleteMatchedAndOneNotConditionList;
        internal List<string> IgnoreOnUpdateMatchedAndConditionList;
        internal List<string> IgnoreOnUpdateMatchedAndOneNotConditionList;
        internal List<string> IgnoreOnSynchronizeMatchedAndConditionList;
        internal List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionList;
        internal List<string> CoalesceOnMergeUpdateList;
        internal List<string> CoalesceDestinationOnMergeUpdateList;
        internal List<string> CoalesceOnSynchronizeUpdateList;
        internal List<string> CoalesceDestinationOnSynchronizeUpdateList;
        internal List<string> CoalesceOnUpdateList;
        internal List<string> CoalesceDestinationOnUpdateList;
        internal List<string> OnMergeUpdateInputList;
        internal List<string> OnMergeInsertInputList;
        internal List<string> OnSynchronizeUpdateInputList;
        internal List<string> OnSynchronizeInsertInputList;
        internal List<string> ColumnStagingTableFormulaList;
        internal List<string> IgnoreColumnOutputList;
        internal List<string> OptionNames;
        internal bool UseTransactionScope;
        internal bool CommandParameterAddRowIndexSetting;
        internal string CommandParameterPrefixSetting;
        internal string CommandParameterSuffixSetting;
        internal bool CloseConnection;
        internal bool UseCompileSetting;
        internal DbConnection ActiveConnection;
        internal Func<DbConnection> ConnectionFactorySetting;
        internal string ConnectionNameSetting;
        internal string ConnectionStringSetting;
        internal CustomProvider CustomProviderInstance;
        internal object DataSourceSetting;
        internal bool Debug1Setting;
        internal bool BulkInsertMode;
        internal bool DisableDotCheckForEscapeTableNameSetting;
        internal string DestinationTableNameSetting;
        internal string DestinationSchemaNameSetting;
        internal bool AllowDuplicates;
        internal bool LogSql;
        internal bool TraceEnabled;
        internal bool UseMerge;
        internal bool UseBatchApi;
        internal bool ShowProgress;
        internal bool EnableRetry;
        internal bool ValidateSchema;
        internal bool TrackChanges;
        internal bool StrictOrdering;
        internal bool UseCompression;
        internal bool UseParallel2;
        internal bool ParallelRequired;
        internal bool SkipDeletes;
        internal bool SkipUpdates;
        internal bool IncludeJunctionTableValue;
        internal bool IncludeGraphSetting;
        internal Action<BulkOperation> IncludeGraphOperationBuilderSetting;
        private Dictionary<string, string> columnAliases;
        internal bool IsBatchMode;
        internal Action<Z.EntityFramework.Extensions.BatchDelete> OnBatchDelete;
        internal Action<Z.EntityFramework.Extensions.BatchUpdate> OnBatchUpdate;

        /// <summary>
        /// Gets or sets the factory for the DbContext.
        /// </summary>
        internal Func<System.Data.Entity.DbContext, System.Data.Entity.DbContext> ContextFactorySetting;

        internal object PostConfigurationSetting;
        internal bool DisableStoredProcedureValue;
        internal bool? ForceUpdateUnmodifiedValuesSetting;
        internal int StreamSizeSetting;
        internal Type EntityTypeSetting;
        internal bool SkipPropagationValue;

        /// <summary>
        /// Represents an error mode configuration to allow complete transaction when there is error.
        /// </summary>
        internal ErrorModeType ErrorModeSetting;

        /// <summary>
        /// Represents the List of rows errors when the ErrorMode=Continue.
        /// </summary>
        internal List<BulkOperationError> ErrorList;

        internal Action<BulkOperation> BulkOperationExecutedSetting;
        internal Action<BulkOperation> BulkOperationExecutingValue;
        internal Action<BulkOperation> DeleteFromQueryExecutedValue;
        internal bool ForceRowsAffectedValue;
        private bool isLogging;
        internal string InsertNotMatchedAndFormulaSetting;
        internal string MergeNotMatchedAndValue;
        internal string SynchronizeNotMatchedAndFormulaSetting;
        internal string MergeMatchedAndValue;
        internal string SynchronizeMatchedAndFormulaSetting;
        internal string UpdateMatchedAndFormulaSetting;
        internal string DeleteMatchedAndFormulaText;
        internal string UpdatePrimaryKeyAndFormulaSetting;
        internal string MergePrimaryKeyAndFormulaSetting;
        internal string InsertPrimaryKeyAndFormulaSetting;
        internal string DeletePrimaryKeyAndFormulaSetting;
        internal string SynchronizePrimaryKeyAndFormulaDeleteSetting;
        internal string SynchronizePrimaryKeyAndFormulaMergeSetting;
        internal string ColumnSynchronizeDeleteKeySubsetFormulaText;
        internal string MergeStagingTableFilterFormulaSetting;
        internal string InsertStagingTableFilterFormulaSetting;
        internal string UpdateStagingTableFilterFormulaSetting;
        internal string DeleteStagingFilterValue;
        internal string SynchronizeDeleteDestinationTableFilterFormulaSetting;
        internal string SynchronizeSoftDeleteValue;
        internal object PayloadObject;
        internal object MetadataObject;
        internal bool HasPayload;
        internal object ContextTag;
        internal Expression CurrentExpression;
        internal Type ElementType;
        internal Action<string> WarningLogger;

        /// <summary>
        /// Represents an action to log the Bulk Operation.
        /// </summary>
        internal Action<string> LogAction;

        internal StringBuilder LogBuffer;
        internal bool UseLogDumpSetting;

        /// <summary>
        /// Represents the stopwatch used to log executing time.
        /// </summary>
        internal Stopwatch SqlTimer;

        internal Action<object, StringBuilder> AddLogExecutingAction;
        internal bool UseStopwatchForSqlExecutingTimeSetting;
        internal bool IgnoreOnMergeUpdateFlag;
        internal bool IgnoreOnMergeInsertSetting;
        internal bool TestExecuteAsyncSetting;
        internal bool UseOracleGlobalSequenceIndexTableFlag;
        internal string OracleInsertTableHintText;
        internal string OracleSelectInsertIfNotExistsTableHintText;

        /// <summary>
        /// Represents the provider type used by BulkOperation.
        /// </summary>
        internal ProviderType ProviderKind;

        internal Assembly ProviderAssemblySetting;
        internal ResolutionType ResolutionStrategy;
        internal bool? ForceSchemaRefresh;
        internal bool DisableInformationSchemaCacheSetting;
        internal bool RowsAffectedEnforced;
        internal bool? AutoTruncateSetting;
        internal bool HasColumnEncryptedSetting;
        internal bool UseTempDbForColumnEncryptedSetting;
        internal bool InsertKeepIdentitySetting;
        internal bool SkipTriggers;
        internal bool SynchronizeKeepidentitySetting;
        internal bool IsReadOnlySetting;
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
        internal bool? ParallelEnabled;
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
        internal bool TemporaryTableCreateAndDropSetting;

        /// <summary>
        /// Represents a TransactionType affecting the way a transaction is managed.
        /// </summary>
        internal InternalTransactionType TransactionMode;

        /// <summary>
        /// Represents a DbTransaction used by the operation to manage a transaction.
        /// </summary>
        internal DbTransaction ActiveTransaction;

        /// <summary>
        /// Represents a IsolationLevel used by the operation to manage a transaction when one of the internal transaction mode is used.
        /// </summary>
        internal IsolationLevel? IsolationLevelSetting;

        internal int RetryCountSetting;
        internal TimeSpan RetryIntervalSetting;
        internal bool UnsafeModeSetting;
        internal bool RollbackOnError;
        internal bool ValidateAllSourceMappedSetting;
        internal bool ValidateAllDestinationMappedSetting;

        /// <summary>
        /// Gets or sets if an internal transaction must be used by the operation.
        /// </summary>
        public bool UseInternalTransaction
        {
            get { return this.UseInternalTransactionSetting; }
            set
            {
                this.UseInternalTransactionSetting = value;
                // The local field is updated at once so the getter reflects the value. Copying it
                // onto a BulkOperation is deferred to the queued action, which runs only when the
                // actions list is applied.
                this.PostOperationActions.Add(x => x.UseInternalTransaction = value);
            }
        }

        internal void EnsureNonGenericType()
        {
            // This is an exact type check rather than an "is" test, so every subclass is rejected,
            // including the generic option types. Only a plain BulkOperationOptions instance
            // passes.
            if (GetType() != typeof(BulkOperationOptions))
            {
                // The message names both generic variants because either one would fail the exact
                // type check above.
                throw new Exception("Oops! A 'BulkOperationOptions<T>' or 'EntityBulkOperationOptions<T>' has been provided when a non generic type was expected such as 'BulkOperationOptions'. " + ExceptionMessage.PleaseReportTheIssue30());
            }
        }

        /// <summary>
        /// Represents the list of actions to apply on the BulkOperation.
        /// </summary>
        internal List<Action<BulkOperation>> PostOperationActions
        {
            // This is an alias for ConfigurationActions, so the setters and anything reading
            // ConfigurationActions work on the same list. If the list is replaced, actions queued
            // before the replacement are lost from this object.
            get { return this.ConfigurationActions; }
            set { this.ConfigurationActions = value; }
        }

        /// <summary>
        /// The returned delegate is bound to this instance. It reads the options' state when it is
        /// invoked, not when the delegate is created.
        /// </summary>
        internal Action<BulkOperation> GetOperationDelegate()
        {
            // The method group is wrapped in an explicit Action<BulkOperation>, so callers get a
            // single delegate to pass along or combine.
            return new Action<BulkOperation>(ApplyOptions);
        }

        /// <summary>
        /// Dispose only drops the context reference so it is not kept alive by these options.
        /// Connections, transactions and other fields are left untouched here.
        /// </summary>
        public void Dispose()
        {
            this.DataSourceSetting = null;
        }

        /// <summary>
        /// This copies in the opposite direction to the queued actions. After the operation has
        /// run, results, errors, logs and the timer are read back onto the options. Only these
        /// fields come back; every other setting keeps its value on the options.
        /// </summary>
        internal void CopyFromOperation(BulkOperation operation)
        {
            // The values are assigned directly to the backing fields, not through the public
            // setters. This keeps the copy-back from queuing new actions, which would otherwise
            // push the same values onto an operation again.
            this.AuditEntryList = operation.AuditEntries;
            this.AuditModeSetting = operation.AuditMode;
            // The reference is assigned, not the elements. Errors the operation adds to the same
            // list later are therefore visible through these options.
            this.ErrorList = operation.Errors;
            this.LogAction = operation.Log;
            // This is the same StringBuilder reference, so the operation's log text and this field
            // stay in step after the copy.
            this.LogBuffer = operation.LogDump;
            this.ProviderKind = operation.Provider;
            // If the operation holds no transaction, this overwrites any transaction previously
            // stored on the options with the operation's value, null included.
            this.ActiveTransaction = operation.Transaction;
            // The result object is taken as-is from the operation, so whatever the operation
            // reports becomes the value exposed here.
            this.Result = operation.ResultInfo;
            this.SqlTimer = operation.StopwatchForSqlExecutingTime;
        }

        /// <summary>
        /// Row-count validation is required when any one of the three switches is on. Turning on
        /// auditing alone is enough to enable it.
        /// </summary>
        internal bool ShouldValidateRowsAffected
        {
            // The checks are plain boolean OR, so the order of the terms changes nothing except
            // short-circuiting. None of the terms has a side effect.
            get { return this.AuditEnabled || this.RowsAffectedEnforced || this.ForceRowsAffectedValidation; }
        }

        /// <summary>
        /// Gets or sets the AuditEntries used to specified which item must be taken into account for adding an entry in the AuditEntry table.
        /// </summary>
        public List<AuditEntry> AuditEntries
        {
            get { return this.AuditEntryList; }
            set
            {
                // This flag is raised on every assignment, including an assignment of null. It
                // records that AuditEntries was set explicitly, which the list being non-null
                // alone cannot show.
                this.AuditFlagged = true;
                this.AuditEntryList = value;
                // The lambda captures this call's value, so each assignment queues its own action.
                // Assigning the property twice queues two actions, and when they are replayed in
                // list order the later value wins on the operation.
                this.PostOperationActions.Add(x => x.AuditEntries = value);
            }
        }

        /// <summary>
        /// Gets or set the AuditMode used to specified which item must be taken into account for adding an entry in the AuditEntry table.
        /// </summary>
        public AuditModeType AuditMode
        {
            get { return this.AuditModeSetting; }
            set
            {
                this.AuditModeSetting = value;
                // Because each queued action sets the operation's public property, whatever logic
                // that setter has runs on the operation at replay time, not here.
                this.PostOperationActions.Add(x => x.AuditMode = value);
            }
        }

        /// <summary>
        /// Gets or sets if the Audit must be used via the AuditEntries to insert entry in the AuditEntry table.
        /// </summary>
        public bool UseAudit
        {
            get { return this.AuditEnabled; }
            set
            {
                this.AuditEnabled = value;
                // Switching auditing on also makes ShouldValidateRowsAffected true for these
                // options, because AuditEnabled is one of its terms.
                this.PostOperationActions.Add(x => x.UseAudit = value);
            }
        }

        /// <summary>
        /// Gets or sets the way to automatically map an entity to an identity value or a lookup identity.
        /// </summary>
        public AutoMapType AutoMap
        {
            get { return this.AutoMapSetting; }
            set
            {
                this.AutoMapSetting = value;
                // The enum value is copied by value into the closure, so later changes to
                // AutoMapSetting do not alter the action queued here.
                this.PostOperationActions.Add(x => x.AutoMap = value);
            }
        }

        /// <summary>
        /// Gets or sets the propertipe name for the entity key used to do an automatic mapping.
        /// </summary>
        /// <example>
        /// Order
        /// </example>
        public string AutoMapKeyName
        {
            get { return this.AutoMapKeyNameValue; }
            set
            {
                this.AutoMapKeyNameValue = value;
                this.PostOperationActions.Add(x => x.AutoMapKeyName = value);
            }
        }

        /// <summary>
        /// Gets or sets the propertipe name for the entity column used to do an automatic mapping.
        /// </summary>
        /// <example>
        /// Id
        /// </example>
        public string AutoMapIdentityName
        {
            get { return this.AutoMapIdentityNameValue; }
            set
            {
                this.AutoMapIdentityNameValue = value;
                this.PostOperationActions.Add(x => x.AutoMapIdentityName = value);
            }
        }

        /// <summary>
        /// Gets or sets The LambdaExpression used for the entity key used to do an automatic mapping.
        /// </summary>
        public Expression<Func<object, object>> AutoMapKeyExpression
        {
            // This is a direct cast of the stored LambdaExpression. Null casts to null, but a
            // lambda with a different delegate signature stored in the field throws
            // InvalidCastException when it is read.
            get { return (Expression<Func<object, object>>)this.AutoMapKeyLambda; }
            set
            {
                // Storing the value in the untyped field lets other code hold lambdas for the
                // mapping without this getter's signature. The getter is then the only place where
                // the type is enforced.
                this.AutoMapKeyLambda = value;
                this.PostOperationActions.Add(x => x.AutoMapKeyExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets The LambdaExpression used for the entity column used to do an automatic mapping.
        /// </summary>
        public Expression<Func<object, object>> AutoMapIdentityExpression
        {
            // This uses the same cast as the key expression. Only lambdas typed Func<object,
            // object> can be read back through this property.
            get { return (Expression<Func<object, object>>)this.AutoMapIdentityLambda; }
            set
            {
                this.AutoMapIdentityLambda = value;
                this.PostOperationActions.Add(x => x.AutoMapIdentityExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the factory used to generate the primary key value for the auto mapping.
        /// </summary>
        public Func<string, object, object> AutoMapValueFactory
        {
            get { return this.AutoMapValueFunc; }
            set
            {
                this.AutoMapValueFunc = value;
                // The factory delegate is captured by reference. The operation ends up invoking
                // the same delegate instance that was assigned here.
                this.PostOperationActions.Add(x => x.AutoMapValueFactory = value);
            }
        }

        /// <summary>
        /// Gets or sets the action that is called when a new ColumnMapping column is automatically generated.
        /// </summary>
        public Action<string, ColumnMapping> AutoMapColumnBuilder
        {
            get { return this.AutoMapColumnAction; }
            set
            {
                this.AutoMapColumnAction = value;
                // The builder is queued like the other settings. If it is never assigned, no
                // action is added and the operation keeps its own value.
                this.PostOperationActions.Add(x => x.AutoMapColumnBuilder = value);
            }
        }

        /// <summary>
        /// Gets or sets the delay interval in milliseconds to take between each batch size. During the delay, the execution is suspended.
        /// </summary>
        public int BatchDelayInterval
        {
            get { return this.BatchDelayMs; }
            set
            {
                this.BatchDelayMs = value;
                // The value is passed through without a range check. Zero or negative values reach
                // the operation unchanged, and how they are treated is up to the operation.
                this.PostOperationActions.Add(x => x.BatchDelayInterval = value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicate the number of items to take into account before commit the database and continue the execution.
        /// </summary>
        public int BatchSize
        {
            get { return this.BatchSizeValue; }
            set
            {
                // No validation happens here either. A zero or negative batch size is stored and
                // queued as given.
                this.BatchSizeValue = value;
                // This runs when the actions are applied to an operation, so setting BatchSize
                // after that point changes only this object until the actions are applied again.
                this.PostOperationActions.Add(x => x.BatchSize = value);
            }
        }
    }
}
