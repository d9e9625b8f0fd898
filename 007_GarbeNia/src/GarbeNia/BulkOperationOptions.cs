using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Text;

namespace GarbeNia
{
    /// <summary>
    /// Represents options information to interact with a bulk operations.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        #region Fields

        internal List<AuditEntry> AuditEntryStore;
        internal AuditModeType AuditModeValue;
        internal bool IsAuditEnabled;
        internal bool AuditEntriesAssigned;

        internal AutoMapType AutoMapValue;
        internal string AutoMapKeyNameValue;
        internal string AutoMapIdentityNameValue;
        internal LambdaExpression AutoMapKeyLambda;
        internal LambdaExpression AutoMapIdentityLambda;
        internal Func<string, object, object> AutoMapValueFactoryValue;
        internal Action<string, ColumnMapping> AutoMapColumnBuilderValue;

        internal int BatchDelayIntervalValue;
        internal int BatchSize3;
        internal int RetryCount2;

        internal bool IsKeyValidationEnabled;
        internal bool IsIdentityInsertEnabled;

        internal List<BulkContext> ColumnFilters;

        internal CaseSensitiveType CaseSensitivity;
        internal bool IsCaseSensitiveMatching;

        internal LambdaExpression ColumnInputLambda;
        internal LambdaExpression ColumnInputOutputLambda;
        internal LambdaExpression ColumnOutputLambda;
        internal LambdaExpression ColumnPrimaryKeyLambda;
        internal LambdaExpression ColumnSynchronizeDeleteKeySubsetLambda;
        internal LambdaExpression IgnoreColumnOutputLambda;
        internal LambdaExpression IgnoreOnMergeInsertLambda;
        internal LambdaExpression IgnoreOnMergeUpdateLambda;
        internal LambdaExpression IgnoreOnSynchronizeInsertLambda;
        internal LambdaExpression IgnoreOnSynchronizeUpdateLambda;
        internal LambdaExpression IgnoreOnInsertLambda;
        internal LambdaExpression IgnoreOnUpdateLambda;
        internal LambdaExpression MergeMatchedAndConditionLambda;
        internal LambdaExpression MergeMatchedAndOneNotConditionLambda;
        internal LambdaExpression UpdateMatchedAndConditionLambda;
        internal LambdaExpression UpdateMatchedAndOneNotConditionLambda;
        internal LambdaExpression DeleteMatchedAndConditionLambda;
        internal LambdaExpression DeleteMatchedAndOneNotConditionLambda;
        internal LambdaExpression SynchronizeMatchedAndConditionLambda;
        internal LambdaExpression SynchronizeMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnMergeMatchedAndConditionValue;
        internal LambdaExpression IgnoreOnMergeMatchedAndOneNotConditionValue;
        internal LambdaExpression IgnoreOnDeleteMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnDeleteMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnUpdateMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnUpdateMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndConditionValue;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotConditionValue;
        internal LambdaExpression CoalesceOnMergeUpdateValue;
        internal LambdaExpression CoalesceDestinationOnMergeUpdateValue;
        internal LambdaExpression CoalesceOnSynchronizeUpdateValue;
        internal LambdaExpression CoalesceDestinationOnSynchronizeUpdateValue;
        internal LambdaExpression CoalesceOnUpdateValue;
        internal LambdaExpression CoalesceDestinationOnUpdateValue;
        internal LambdaExpression OnMergeUpdateInputLambda;
        internal LambdaExpression OnMergeInsertInputLambda;
        internal LambdaExpression OnSynchronizeUpdateInputLambda;
        internal LambdaExpression OnSynchronizeInsertInputLambda;
        internal LambdaExpression ColumnStagingTableFormulaLambda;

        internal List<ColumnMapping> BasicColumnMappings;
        internal IEnumerable<ColumnSource> ColumnSources;
        internal IEnumerable<object> SourceObjects;

        internal bool IsMatchOnKey;
        internal bool IsMatchOnIdentity;
        internal bool IsInsertOnly;
        internal bool IsUpdateOnly;
        internal bool IsDeleteEnabled;
        internal bool IsMergeEnabled;
        internal bool IsPreservingOrder;

        internal Func<string, string> ColumnNameTransform;
        internal bool IsNameNormalized;

        internal List<string> ColumnInputNameList;
        internal List<string> ColumnInputOutputNameList;
        internal List<string> ColumnOutputNameList;
        internal List<string> ColumnPrimaryKeyNameList;
        internal List<string> ColumnSynchronizeDeleteKeySubsetNameList;
        internal List<string> IgnoreOnMergeInsertNameList;
        internal List<string> IgnoreOnMergeUpdateNameList;
        internal List<string> InsertColumnNames;
        internal List<string> DeleteColumnNames;
        internal List<string> MatchColumnNames;
        internal List<string> CompareColumnNames;
        internal List<string> OutputColumnNames;
        internal List<string> ResultColumnNames;
        internal List<string> PartitionColumnNames;
        internal List<string> OrderColumnNames;
        internal List<string> FilterColumnNames;
        internal List<string> ProjectionColumnNames;
        internal List<string> GroupColumnNames;
        internal List<string> ConditionColumnNames;
        internal List<string> SourceColumnNames;
        internal List<string> TargetColumnNames;
        internal List<string> MappedColumnNames;
        internal List<string> UnmappedColumnNames;
        internal List<string> ExcludedColumnNames;
        internal List<string> IncludedColumnNames;
        internal List<string> AliasColumnNames;
        internal List<string> PrefixColumnNames;
        internal List<string> CoalesceOnMergeUpdateNamesStore;
        internal List<string> CoalesceDestinationOnMergeUpdateNamesStore;
        internal List<string> CoalesceOnSynchronizeUpdateNamesStore;
        internal List<string> CoalesceDestinationOnSynchronizeUpdateNamesStore;
        internal List<string> CoalesceOnUpdateNamesStore;
        internal List<string> CoalesceDestinationOnUpdateNamesStore;
        internal List<string> ExtraColumnNames;
        internal List<string> OnMergeInsertInputNamesStore;
        internal List<string> OnSynchronizeUpdateInputNamesStore;
        internal List<string> OnSynchronizeInsertInputNamesStore;
        internal List<string> SchemaColumnNames;
        internal List<string> IgnoredColumnOutputNamesStore;
        internal List<string> BatchColumnNames;

        internal bool IsTableNameQuoted;
        internal bool AddRowIndexValue;
        internal string CommandParameterPrefixValue;
        internal string CommandParameterSuffixValue;
        internal bool IsTempTableUsed;
        internal bool CompileValue;

        internal DbConnection Connection3;
        internal Func<DbConnection> ConnectionFactory3;
        internal string ConnectionNameValue;
        internal string ConnectionStringValue;

        internal CustomProvider CustomProviderSettings;
        internal object UserState;

        internal bool IsDisposed;
        internal bool IsBatchingEnabled;
        internal bool IsBulkCopyEnabled;
        internal string BulkCopyTableName;
        internal string BulkCopySchemaName;
        internal bool IsTruncateEnabled;
        internal bool IsDropTempEnabled;
        internal bool IsIndexCreationEnabled;
        internal bool IsStatisticsEnabled;
        internal bool IsLockingEnabled;
        internal bool IsRowLevelLocking;
        internal bool IsSortingEnabled;
        internal bool IsCompressionEnabled;
        internal bool IsEncryptionEnabled;
        internal bool IsParallelEnabled;
        internal bool IsRetryEnabled;
        internal bool IsLoggingEnabled;
        internal bool IsTracingEnabled;
        internal bool IsMetricsEnabled;
        internal bool IsValidationEnabled;
        internal bool IsStrictMode;
        internal bool IsVerboseMode;

        internal Action<BulkOperation> BeforeOperationAction;
        internal bool IsAfterOperationEnabled;
        private Dictionary<string, string> ParameterMap;
        internal bool IsParameterBindingEnabled;

        internal Action<Z.EntityFramework.Extensions.BatchDelete> BatchDeleteAction;
        internal Action<Z.EntityFramework.Extensions.BatchUpdate> BatchUpdateAction;
        internal Func<System.Data.Entity.DbContext, System.Data.Entity.DbContext> ContextFactory2;
        internal object ContextState;
        internal bool IsContextOwned;
        internal bool? IsSaveChangesEnabled;
        internal int CommandTimeout;
        internal Type EntityType2;

        internal bool IsErrorCollected;
        internal ErrorModeType ErrorMode2;
        internal List<BulkOperationError> ErrorList;

        internal Action<BulkOperation> BeforeInsertAction;
        internal Action<BulkOperation> BeforeUpdateAction;
        internal Action<BulkOperation> BeforeDeleteAction;

        internal bool ForceRowsAffectedValidationValue;
        private bool rowsAffectedCheckDisabled;

        internal string InsertNotMatchedAndFormulaValue;
        internal string MergeNotMatchedAndFormulaValue;
        internal string SynchronizeNotMatchedAndFormulaValue;
        internal string IdentityColumnName;
        internal string KeyColumnName;
        internal string UpdateMatchedAndFormulaValue;
        internal string CreatedDateColumnName;
        internal string UpdatePrimaryKeyAndFormulaValue;
        internal string DeletedFlagColumnName;
        internal string RowHashColumnName;
        internal string SourceAliasName;
        internal string TargetAliasName;
        internal string MergeStatementText;
        internal string InsertStatementText;
        internal string MergeStagingTableFilterFormulaValue;
        internal string DeleteStatementText;
        internal string SelectStatementText;
        internal string CreateTableStatementText;
        internal string DropTableStatementText;
        internal string SynchronizeSoftDeleteFormulaValue;

        internal Type ElementType;

        internal Action<string> LogAction;
        internal Action<string> LogMessageAction;
        internal StringBuilder LogDumpBuilder;
        internal bool IsLogDumpEnabled;
        internal Stopwatch SqlExecutingStopwatch;
        internal Action<object, StringBuilder> LogValueAction;
        internal bool IsLogValueEnabled;
        internal bool IsLogTimingEnabled;
        internal bool IsLogCountEnabled;
        internal bool IsLogErrorEnabled;
        internal bool IsLogWarningEnabled;
        internal string LogPrefix;
        internal string LogSuffix;
        internal string LogFormat;
        internal string LogTimestampFormat;
        internal string LogSeparator;
        internal string LogLevelName;

        private bool forceSelectOutputFlag;

        internal int BatchCount;
        internal int MaxDegreeOfParallelism;
        internal bool IsProgressReported;
        internal bool DisablePostgreSqlSpecializedCastValue;
        internal bool IsAffectedRowsChecked;
        internal bool IsIdentityReturned;
        internal bool IsOutputEnabled;
        internal bool IsCancellable;
        internal TimeSpan OperationTimeout;
        internal bool IsRetriable;
        internal bool IsTransientFaultHandled;
        internal bool IsDeadlockRetried;
        private bool isTimeoutSet;

        internal bool AllowDuplicateKeysValue;
        internal bool AllowUpdatePrimaryKeysValue;
        internal bool InsertIfNotExistsValue;
        internal bool DisablePrimaryKeyNullCheckValue;

        internal ProviderType Provider2;
        internal System.Reflection.Assembly ProviderAssembly2;
        internal ResolutionType ResolutionMode;
        internal bool? IsAutoCommitEnabled;
        internal bool IsCaseFolded;
        internal bool IsForcedValidation;
        internal bool? IsNullableFlagSet;

        internal bool IsBulkInsertEnabled;
        internal bool IsBulkUpdateEnabled;
        internal bool IsBulkDeleteEnabled;
        internal bool IsBulkMergeEnabled;
        internal bool IsBulkSyncEnabled;
        internal bool IsIdentityFetched;
        internal bool IsKeyFetched;
        internal bool IsRowVersionFetched;
        internal bool IsSchemaChecked;
        internal bool IsTableChecked;
        internal bool IsColumnChecked;
        internal bool IsTypeChecked;
        internal bool IsNameChecked;
        internal bool IsMappingChecked;

        internal string DefaultSchema;
        internal string DefaultTable;
        internal int? BatchLimit;
        internal bool? IsNotifyEnabled;
        internal int MinBatchSize;
        internal int MaxBatchSize;
        internal string QuoteCharacter;
        internal string ParameterPrefix;
        internal bool IsParameterNamed;
        internal bool IsSqlLoggingEnabled;

        internal bool IsTransactionRequired;
        internal string IsolationText;
        internal bool IsSavepointUsed;
        internal bool IsRollbackOnError;
        internal bool IsCommitOnSuccess;
        internal bool IsTransactionShared;
        internal InternalTransactionType InternalTransactionMode;
        internal DbTransaction Transaction2;
        internal System.Data.IsolationLevel? IsolationLevel;
        internal int TransactionTimeoutSeconds;
        internal TimeSpan TransactionTimeout;
        internal bool IsTransactionScopeUsed;
        internal bool IsAmbientTransactionUsed;
        internal bool IsDistributedTransaction;
        internal bool IsTransactionCompleted;

        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether to create a transaction if no one exist.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [use transaction]; otherwise, <c>false</c>.
        /// </value>
        public bool UseInternalTransaction
        {
            get { return IsOperationEnabled; }
            set
            {
                IsOperationEnabled = value;

                // The value is recorded as a replay step as well as stored, so options built later
                // from this instance receive it too. Each assignment adds another step, and
                // because steps replay in the order they were added, the last assignment wins.
                PostOperationActions.Add(options =>
                {
                    options.UseInternalTransaction = value;
                });
            }
        }

        internal void ValidateNonGenericOptions()
        {
            // This is an exact type comparison. Any subclass, generic or not, fails the check, and
            // only a plain BulkOperationOptions instance passes.
            var isGeneric = GetType() != typeof(BulkOperationOptions);
            if (isGeneric) throw new Exception("Oops! A 'BulkOperationOptions<T>' or 'EntityBulkOperationOptions<T>' has been provided when a non generic type was expected such as 'BulkOperationOptions'. " + ExceptionMessage.PleaseReportTheIssue30());
        }

        #region Support

        /// <summary>
        /// This holds the replay steps that the public setters collect. Each step runs a setter
        /// again on another options instance, and that setter records the value on that instance
        /// too.
        /// </summary>
        internal List<Action<BulkOperation>> PostOperationActions
        {
            // The getter and setter pass straight through to PendingActions, so replacing this
            // list also replaces the steps that were already recorded.
            get => PendingActions;
            set => PendingActions = value;
        }

        /// <summary>
        /// This hands out ApplyOptions as a delegate instead of the list itself, so callers apply
        /// the recorded settings through one entry point.
        /// </summary>
        internal Action<BulkOperation> CreateOperationAction()
        {
            return ApplyOptions;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Only UserState is released here. Connections, transactions, lists and delegates stay
            // referenced, and the instance can still be read after Dispose.
            UserState = null;
        }

        /// <summary>
        /// This copies results back from a finished operation. It copies references, not contents,
        /// so later changes made through the operation to these lists, builders and stopwatch show
        /// through here. None of these assignments record a replay step.
        /// </summary>
        internal void CopyFromOperation(BulkOperation context)
        {
            AuditEntryStore = context.AuditEntries;
            AuditModeValue = context.AuditMode;
            Provider2 = context.Provider;
            // Result is set directly here, so the result info stays in step with the operation it
            // came from.
            Result = context.ResultInfo;
            LogDumpBuilder = context.LogDump;
            ErrorList = context.Errors;
            LogMessageAction = context.Log;
            // The operation's transaction is taken as is. This may be null when the operation ran
            // without one.
            Transaction2 = context.Transaction;
            SqlExecutingStopwatch = context.StopwatchForSqlExecutingTime;
        }

        /// <summary>
        /// Row-count validation turns on when any one of auditing, forced validation or
        /// ForceRowsAffectedValidation is set. Auditing alone is enough to require it.
        /// </summary>
        internal bool ShouldValidateRowsAffected => IsAuditEnabled || IsForcedValidation || ForceRowsAffectedValidation;

        #endregion



        #region AuditEntries

        /// <summary>
        /// AuditEntries info from Save or Insert method interactions (this information become available after the method comsumation)
        /// </summary>
        public List<AuditEntry> AuditEntries
        {
            // This holds whatever list was assigned last, or the list copied back by
            // CopyFromOperation after an operation.
            get { return AuditEntryStore; }
            set
            {
                // The replay step records the same list instance, not a copy. Operations that
                // receive this step therefore add their entries to the caller's list.
                PostOperationActions.Add(options =>
                {
                    options.AuditEntries = value;
                });

                // The value is stored after the step is recorded. The flag below is set only by
                // this setter, so it tells an assigned list apart from one copied back from an
                // operation.
                AuditEntryStore = value;
                // CopyFromOperation never clears this flag. Once a list has been assigned, the
                // flag stays true for the life of the instance.
                AuditEntriesAssigned = true;
            }
        }

        #endregion

        #region AuditMode

        /// <summary>
        /// Indicates which type of audit the context manager must used to generate the AuditEntry's information.
        /// </summary>
        public AuditModeType AuditMode
        {
            get { return AuditModeValue; }
            set
            {
                // Here the step is recorded before the field is set, while UseAudit sets the field
                // first. Either order leaves the same result, because the step only runs when it
                // is replayed.
                PostOperationActions.Add(options =>
                {
                    options.AuditMode = value;
                });

                AuditModeValue = value;
            }
        }

        #endregion

        #region UseAudit

        /// <summary>
        /// Indicates if the BulkOperation must use the audit operation.
        /// </summary>
        public bool UseAudit
        {
            get { return IsAuditEnabled; }
            set
            {
                // Setting this to true also makes ShouldValidateRowsAffected true, whatever the
                // other validation flags hold.
                IsAuditEnabled = value;

                PostOperationActions.Add(options =>
                {
                    options.UseAudit = value;
                });
            }
        }

        #endregion

        #region AutoMap

        /// <summary>
        /// Represents the AutoMap to use for the table keys.
        /// </summary>
        public AutoMapType AutoMap
        {
            get { return AutoMapValue; }
            set
            {
                // This AutoMap setting is replayed onto later options in the same way as the key
                // and identity names below.
                AutoMapValue = value;

                PostOperationActions.Add(options =>
                {
                    options.AutoMap = value;
                });
            }
        }

        #endregion

        #region AutoMapKeyName

        /// <summary>
        /// Represents the AutoMap name for the key column.
        /// </summary>
        public string AutoMapKeyName
        {
            get { return AutoMapKeyNameValue; }
            set
            {
                // This name is replayed as given. A null or empty value is stored and passed on
                // unchanged.
                AutoMapKeyNameValue = value;

                PostOperationActions.Add(options =>
                {
                    options.AutoMapKeyName = value;
                });
            }
        }

        #endregion

        #region AutoMapIdentityName

        /// <summary>
        /// Represents the AutoMap name for the identity column.
        /// </summary>
        public string AutoMapIdentityName
        {
            get { return AutoMapIdentityNameValue; }
            set
            {
                // Like AutoMapKeyName, this value is neither checked nor trimmed before it is
                // stored and replayed.
                AutoMapIdentityNameValue = value;

                PostOperationActions.Add(options =>
                {
                    options.AutoMapIdentityName = value;
                });
            }
        }

        #endregion

        #region AutoMapKeyExpression

        /// <summary>
        /// Represents the AutoMap expression for the key column.
        /// </summary>
        public Expression<Func<object, object>> AutoMapKeyExpression
        {
            // The explicit cast throws InvalidCastException if AutoMapKeyLambda was set internally
            // to a lambda of another delegate type. A null value passes through as null.
            get { return (Expression<Func<object, object>>)AutoMapKeyLambda; }
            set
            {
                // An Expression<Func<object, object>> is a LambdaExpression, so it can be stored
                // in the untyped field without conversion.
                AutoMapKeyLambda = value;

                PostOperationActions.Add(options =>
                {
                    options.AutoMapKeyExpression = value;
                });
            }
        }

        #endregion

        #region AutoMapIdentityExpression

        /// <summary>
        /// Represents the AutoMap expression for the identity column.
        /// </summary>
        public Expression<Func<object, object>> AutoMapIdentityExpression
        {
            // The same cast rule as AutoMapKeyExpression applies: a stored lambda of another
            // delegate type makes this getter throw, and null is returned as null.
            get { return (Expression<Func<object, object>>)AutoMapIdentityLambda; }
            set
            {
                AutoMapIdentityLambda = value;

                PostOperationActions.Add(options =>
                {
                    options.AutoMapIdentityExpression = value;
                });
            }
        }

        #endregion

        #region AutoMapValueFactory

        /// <summary>
        /// Represents the AutoMapValueFactory. Used to provide the next value for custom primary key.
        /// </summary>
        public Func<string, object, object> AutoMapValueFactory
        {
            get { return AutoMapValueFactoryValue; }
            set
            {
                // The factory delegate is shared by reference with every options instance the step
                // is replayed onto, so any state it captures is shared as well.
                AutoMapValueFactoryValue = value;

                PostOperationActions.Add(options =>
                {
                    options.AutoMapValueFactory = value;
                });
            }
        }

        #endregion

        #region AutoMapColumnBuilder

        /// <summary>
        /// Represents the AutoMapColumnBuilder
        /// </summary>
        public Action<string, ColumnMapping> AutoMapColumnBuilder
        {
            get { return AutoMapColumnBuilderValue; }
            set
            {
                // This builder is also passed by reference. It receives a column name together
                // with the ColumnMapping that it may change.
                AutoMapColumnBuilderValue = value;

                PostOperationActions.Add(options =>
                {
                    options.AutoMapColumnBuilder = value;
                });
            }
        }

        #endregion

        #region BatchDelayInterval

        /// <summary>
        /// Gets or set the delay interval between each batch.
        /// </summary>
        /// <value>The delay interval.</value>
        public int BatchDelayInterval
        {
            get { return BatchDelayIntervalValue; }
            set
            {
                // The value is stored without a range check. Zero and negative numbers are kept
                // and replayed exactly as given.
                BatchDelayIntervalValue = value;

                PostOperationActions.Add(options =>
                {
                    options.BatchDelayInterval = value;
                });
            }
        }

        #endregion
    }
}
