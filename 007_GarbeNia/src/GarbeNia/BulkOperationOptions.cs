/*
 * Holds the settings for one bulk operation and records each public assignment so it can be
 * replayed later. Each public property setter below writes an internal backing field and also
 * appends a closure to PostOperationActions. That closure assigns the same value to the matching
 * property of a BulkOperation, and CreateOperationAction hands out ApplyOptions as the delegate a
 * caller later invokes on an operation. CopyFromOperation works in the other direction: it pulls
 * results such as audit entries, errors, log output and the transaction from a BulkOperation
 * straight into the backing fields, so it queues no actions. ShouldValidateRowsAffected combines
 * three flags into one check.
 */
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

        /// <summary>
        /// Backing store for AuditEntries. The public setter writes it, and CopyFromOperation also
        /// writes it from the operation's AuditEntries after a run.
        /// </summary>
        internal List<AuditEntry> AuditEntriesValue;
        internal AuditModeType AuditModeValue;
        /// <summary>
        /// Backing store for UseAudit. When true, this flag alone makes ShouldValidateRowsAffected
        /// true, whatever the other two flags hold.
        /// </summary>
        internal bool IsAuditEnabled;
        /// <summary>
        /// Set to true by the AuditEntries setter. CopyFromOperation fills AuditEntriesValue
        /// without touching this flag, so the flag tells a list the caller assigned apart from one
        /// copied back from an operation.
        /// </summary>
        internal bool AuditEntriesAssigned;

        internal AutoMapType AutoMapValue;
        internal string AutoMapKeyNameValue;
        internal string AutoMapIdentityNameValue;
        /// <summary>
        /// Declared as LambdaExpression, but the AutoMapKeyExpression getter casts it to
        /// Expression&lt;Func&lt;object, object&gt;&gt;, so the field must hold that exact lambda
        /// type or null.
        /// </summary>
        internal LambdaExpression AutoMapKeyLambda;
        /// <summary>
        /// Same typing rule as AutoMapKeyLambda: the AutoMapIdentityExpression getter casts it to
        /// Expression&lt;Func&lt;object, object&gt;&gt;.
        /// </summary>
        internal LambdaExpression AutoMapIdentityLambda;
        internal Func<string, object, object> AutoMapValueFactoryValue;
        internal Action<string, ColumnMapping> AutoMapColumnBuilderValue;

        /// <summary>
        /// Backing store for BatchDelayInterval. The setter does no range check, so zero or
        /// negative values are stored exactly as given.
        /// </summary>
        internal int BatchDelayIntervalValue;
        internal int BatchSize3;
        internal int BatchTimeoutValue;

        internal bool IsKeyValidationEnabled;
        internal bool IsIdentityInsertEnabled;

        internal List<BulkContext> ColumnFilters;

        internal CaseSensitiveType CaseSensitiveValue;
        internal bool IsCaseSensitiveMatching;

        /// <summary>
        /// Each column lambda from here down has a List&lt;string&gt; counterpart further below
        /// that holds column names, for example ColumnInputLambda and ColumnInputNamesValue, or
        /// IgnoreColumnOutputLambda and IgnoredColumnOutputNamesStore.
        /// </summary>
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

        /// <summary>
        /// Boolean switches for the coalesce settings. They sit beside the lambda and name-list
        /// forms of the same settings declared above.
        /// </summary>
        internal bool OnMergeUpdateUseCoalesceValue;
        internal bool OnMergeUpdateUseCoalesceDestinationValue;
        internal bool OnUpdateUseCoalesceValue;
        internal bool OnUpdateUseCoalesceDestinationValue;
        internal bool OnSynchronizeUpdateUseCoalesceValue;
        internal bool OnSynchronizeUpdateUseCoalesceDestinationValue;
        internal bool MatchNamesWithUnderscoresValue;

        internal Func<string, string> MatchNameFactoryValue;
        internal bool UseSmartMatchNamesValue;

        /// <summary>
        /// Name-list counterparts of the column lambdas above. BatchColumnNames is the one list
        /// with no lambda partner.
        /// </summary>
        internal List<string> ColumnInputNamesValue;
        internal List<string> ColumnInputOutputNamesValue;
        internal List<string> ColumnOutputNamesValue;
        internal List<string> ColumnPrimaryKeyNamesValue;
        internal List<string> ColumnSynchronizeDeleteKeySubsetNamesValue;
        internal List<string> IgnoreOnMergeInsertNamesValue;
        internal List<string> IgnoreOnMergeUpdateNamesValue;
        internal List<string> IgnoreOnSynchronizeInsertNamesValue;
        internal List<string> IgnoreOnSynchronizeUpdateNamesValue;
        internal List<string> IgnoreOnInsertNamesValue;
        internal List<string> IgnoreOnUpdateNamesValue;
        internal List<string> MergeMatchedAndConditionNamesValue;
        internal List<string> MergeMatchedAndOneNotConditionNamesValue;
        internal List<string> UpdateMatchedAndConditionNamesValue;
        internal List<string> UpdateMatchedAndOneNotConditionNamesValue;
        internal List<string> DeleteMatchedAndConditionNamesValue;
        internal List<string> DeleteMatchedAndOneNotConditionNamesValue;
        internal List<string> SynchronizeMatchedAndConditionNamesValue;
        internal List<string> SynchronizeMatchedAndOneNotConditionNamesValue;
        internal List<string> IgnoreOnMergeMatchedAndConditionNamesValue;
        internal List<string> IgnoreOnMergeMatchedAndOneNotConditionNamesValue;
        internal List<string> IgnoreOnDeleteMatchedAndConditionNamesValue;
        internal List<string> IgnoreOnDeleteMatchedAndOneNotConditionNamesValue;
        internal List<string> IgnoreOnUpdateMatchedAndConditionNamesValue;
        internal List<string> IgnoreOnUpdateMatchedAndOneNotConditionNamesValue;
        internal List<string> IgnoreOnSynchronizeMatchedAndConditionNamesValue;
        internal List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue;
        internal List<string> CoalesceOnMergeUpdateNamesStore;
        internal List<string> CoalesceDestinationOnMergeUpdateNamesStore;
        internal List<string> CoalesceOnSynchronizeUpdateNamesStore;
        internal List<string> CoalesceDestinationOnSynchronizeUpdateNamesStore;
        internal List<string> CoalesceOnUpdateNamesStore;
        internal List<string> CoalesceDestinationOnUpdateNamesStore;
        internal List<string> OnMergeUpdateInputNamesValue;
        internal List<string> OnMergeInsertInputNamesStore;
        internal List<string> OnSynchronizeUpdateInputNamesStore;
        internal List<string> OnSynchronizeInsertInputNamesStore;
        internal List<string> ColumnStagingTableFormulaNamesValue;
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
        internal object DataSourceValue;

        internal bool Debug1Value;
        internal bool IsBatchingEnabled;
        internal bool DisableDotCheckForEscapeTableNameValue;
        internal string DestinationTableNameValue;
        internal string DestinationSchemaNameValue;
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
        internal bool IncludeJunctionTableValue;
        internal bool IncludeGraphValue;

        internal Action<BulkOperation> IncludeGraphOperationBuilderValue;
        internal bool UseLegacyBatchOperationValue;
        private Dictionary<string, string> ColumnNameMapValue;
        internal bool IsParameterBindingEnabled;

        internal Action<Z.EntityFramework.Extensions.BatchDelete> BatchDeleteBuilderValue;
        internal Action<Z.EntityFramework.Extensions.BatchUpdate> BatchUpdateBuilderValue;
        internal Func<System.Data.Entity.DbContext, System.Data.Entity.DbContext> ContextFactory2;
        internal object PostConfigurationValue;
        internal bool DisableStoredProcedureValue;
        /// <summary>
        /// Nullable, so null is a third state that stays distinct from an explicit false.
        /// </summary>
        internal bool? ForceUpdateUnmodifiedValuesValue;
        internal int StreamSizeValue;
        internal Type EntityType2;

        internal bool SkipPropagationAndAcceptChangesValue;
        internal ErrorModeType ErrorMode2;
        /// <summary>
        /// CopyFromOperation replaces this reference with the operation's Errors list after a run.
        /// </summary>
        internal List<BulkOperationError> ErrorsValue;

        internal Action<BulkOperation> BulkOperationExecutedValue;
        internal Action<BulkOperation> BulkOperationExecutingValue;
        internal Action<BulkOperation> DeleteFromQueryExecutedValue;

        internal bool ForceRowsAffectedValidationValue;
        private bool rowsAffectedCheckDisabled;

        internal string InsertNotMatchedAndFormulaValue;
        internal string MergeNotMatchedAndFormulaValue;
        internal string SynchronizeNotMatchedAndFormulaValue;
        internal string MergeMatchedAndFormulaValue;
        internal string SynchronizeMatchedAndFormulaValue;
        internal string UpdateMatchedAndFormulaValue;
        internal string DeleteMatchedAndFormulaValue;
        internal string UpdatePrimaryKeyAndFormulaValue;
        internal string MergePrimaryKeyAndFormulaValue;
        internal string InsertPrimaryKeyAndFormulaValue;
        internal string DeletePrimaryKeyAndFormulaValue;
        internal string SynchronizePrimaryKeyAndFormulaDeleteValue;
        internal string SynchronizePrimaryKeyAndFormulaMergeValue;
        internal string ColumnSynchronizeDeleteKeySubsetFormulaValue;
        internal string MergeStagingTableFilterFormulaValue;
        internal string InsertStagingTableFilterFormulaValue;
        internal string UpdateStagingTableFilterFormulaValue;
        internal string DeleteStagingTableFilterFormulaValue;
        internal string SynchronizeDeleteDestinationTableFilterFormulaValue;
        internal string SynchronizeSoftDeleteFormulaValue;

        internal Type ElementType;

        /// <summary>
        /// CopyFromOperation fills LogMessageAction from the operation's Log and leaves LogAction
        /// unchanged; the two delegates are set separately.
        /// </summary>
        internal Action<string> LogAction;
        internal Action<string> LogMessageAction;
        internal StringBuilder LogDumpBuilder;
        internal bool UseLogDumpValue;
        /// <summary>
        /// CopyFromOperation copies this stopwatch reference from the operation, together with the
        /// log dump builder.
        /// </summary>
        internal Stopwatch StopwatchForSqlExecutingTimeValue;
        internal Action<object, StringBuilder> AddLogExecutingValue;
        internal bool UseStopwatchForSqlExecutingTimeValue;
        internal bool IgnoreOnMergeUpdateValue;
        internal bool IgnoreOnMergeInsertValue;
        internal bool TestExecuteAsyncValue;
        internal bool UseOracleGlobalSequenceIndexTableValue;
        internal string OracleInsertTableHintSqlValue;
        internal string OracleUpdateTableHintSqlValue;
        internal string OracleDeleteTableHintSqlValue;
        internal string OracleSelectInsertIfNotExistsTableHintSqlValue;
        internal string OracleMergeInsertTableHintSqlValue;
        internal string OracleMergeUpdateTableHintSqlValue;

        private bool forceSelectOutputFlag;

        internal int ParallelMinBatchValue;
        internal int ParallelMinRecordValue;
        internal bool UseParallelValue;
        internal bool DisablePostgreSqlSpecializedCastValue;
        internal bool UsePostgreSqlInsertOnConflictDoNothingValue;
        internal bool UsePostgreSqlTimeZoneValue;
        internal bool UsePostgreSqlGetInformationSchema2Value;
        internal bool UsePostgreSqlUnprepareValue;
        internal TimeSpan PostgreSqlBinaryImportTimeoutValue;
        internal bool UsePostgreSqlInsertOverridingSystemValueValue;
        internal bool UsePostgreOnMergeSqlInsertOnConflictDoUpdateValue;
        internal bool UsePostgreSqlInsertOverridingUserValueValue;
        private bool processingFlag;

        internal bool AllowDuplicateKeysValue;
        internal bool AllowUpdatePrimaryKeysValue;
        internal bool InsertIfNotExistsValue;
        internal bool DisablePrimaryKeyNullCheckValue;

        /// <summary>
        /// CopyFromOperation overwrites this with the provider the operation actually used.
        /// </summary>
        internal ProviderType Provider2;
        internal System.Reflection.Assembly ProviderAssembly2;
        internal ResolutionType ResolutionMode;
        internal bool? ForceTriggerResolutionValue;
        internal bool DisableInformationSchemaCacheValue;
        /// <summary>
        /// One of the three inputs to ShouldValidateRowsAffected.
        /// </summary>
        internal bool UseRowsAffectedValue;
        /// <summary>
        /// Nullable like ForceUpdateUnmodifiedValuesValue, so an unset value (null) can be told
        /// apart from false.
        /// </summary>
        internal bool? AutoTruncateValue;

        internal bool HasColumnEncryptedValue;
        internal bool UseTempDbForColumnEncryptedValue;
        internal bool InsertKeepIdentityValue;
        internal bool MergeKeepIdentityValue;
        internal bool SynchronizeKeepidentityValue;
        internal bool IsReadOnlyValue;
        internal bool SynchronizeOnlyDeleteValue;
        internal bool SynchronizeIgnoreUpdateValue;
        internal bool SynchronizeIgnoreInsertValue;
        internal bool IsCheckConstraintOnInsertDisabledValue;
        internal bool ForceOutputFromUnmodifiedRowValue;
        internal bool DisableSqlBulkCopyDirectValue;
        internal bool ValidateNoDuplicateKeyValue;
        internal bool DisableTemporaryTableClusteredIndexValue;

        internal string TemporaryTableAppendSqlValue;
        internal string QueryHintValue;
        internal int? SqlBulkCopyOptionsValue;
        internal bool? IsNotifyEnabled;
        internal int TemporaryTableBatchByTableValue;
        internal int TemporaryTableInsertBatchSizeValue;
        internal string TemporaryTableSchemaNameValue;
        internal string TableHintSqlValue;
        internal bool UseTableLockValue;
        internal bool UsePermanentTableValue;

        internal bool TemporaryTableUseSameNameValue;
        internal string TemporaryTableNameValue;
        internal bool TemporaryTablePersistValue;
        internal bool TemporaryTableIsMemoryValue;
        internal bool TemporaryTableCreateValue;
        internal bool TemporaryTableCreateAndDropValue;
        internal InternalTransactionType InternalTransactionMode;
        /// <summary>
        /// CopyFromOperation copies the operation's Transaction into this field, so after a run it
        /// holds whatever transaction the operation used.
        /// </summary>
        internal DbTransaction Transaction2;
        internal System.Data.IsolationLevel? IsolationLevel;
        internal int RetryCountValue;
        internal TimeSpan RetryIntervalValue;
        internal bool UnsafeModeValue;
        internal bool IsAmbientTransactionUsed;
        internal bool ValidateAllSourceMappedValue;
        internal bool ValidateAllDestinationMappedValue;

        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether to create a transaction if no one exist.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [use transaction]; otherwise, <c>false</c>.
        /// </value>
        public bool UseInternalTransaction
        {
            // Reads the backing field directly; the queued actions play no part in what the getter
            // returns.
            get { return UseInternalTransactionValue; }
            set
            {
                // The field is written before the action is queued, so the getter already returns
                // the new value before any BulkOperation has received it.
                UseInternalTransactionValue = value;

                // Every assignment appends a further action. Setting the property twice queues two
                // closures, each holding the value from its own assignment.
                PostOperationActions.Add(options =>
                {
                    options.UseInternalTransaction = value;
                });
            }
        }

        /// <summary>
        /// Throws when the runtime type is anything other than BulkOperationOptions itself.
        /// </summary>
        internal void ValidateNonGenericOptions()
        {
            // Compares the exact runtime type rather than using an "is" test. Any derived type
            // therefore fails the check, whether it is generic or not, and only a plain
            // BulkOperationOptions instance passes.
            var isGeneric = GetType() != typeof(BulkOperationOptions);
            if (isGeneric) throw new Exception("Oops! A 'BulkOperationOptions<T>' or 'EntityBulkOperationOptions<T>' has been provided when a non generic type was expected such as 'BulkOperationOptions'. " + ExceptionMessage.PleaseReportTheIssue30());
        }

        #region Support

        /// <summary>
        /// Forwards both get and set to PendingActions. Assigning this property replaces the whole
        /// list, and each setter appends to whatever list PendingActions holds at the time of the
        /// assignment.
        /// </summary>
        internal List<Action<BulkOperation>> PostOperationActions
        {
            get => PendingActions;
            set => PendingActions = value;
        }

        /// <summary>
        /// Returns ApplyOptions as an Action&lt;BulkOperation&gt; without calling it; nothing is
        /// applied until the caller invokes the delegate on an operation.
        /// </summary>
        internal Action<BulkOperation> CreateOperationAction()
        {
            return ApplyOptions;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Only DataSourceValue is released here. Connections, transactions, lists and delegates stay
            // referenced, and the instance can still be read after Dispose.
            DataSourceValue = null;
        }

        /// <summary>
        /// Pulls state back from an operation after it has run. It writes the backing fields rather
        /// than the public properties, so no actions are queued and AuditEntriesAssigned is left as
        /// it was.
        /// </summary>
        internal void CopyFromOperation(BulkOperation context)
        {
            AuditEntriesValue = context.AuditEntries;
            AuditModeValue = context.AuditMode;
            Provider2 = context.Provider;
            // The operation's ResultInfo becomes this instance's Result, so results are read from
            // the options object after the call.
            Result = context.ResultInfo;
            LogDumpBuilder = context.LogDump;
            ErrorsValue = context.Errors;
            // The operation's Log goes into LogMessageAction, not LogAction.
            LogMessageAction = context.Log;
            Transaction2 = context.Transaction;
            StopwatchForSqlExecutingTimeValue = context.StopwatchForSqlExecutingTime;
        }

        /// <summary>
        /// True if any one of the three flags is set. For example, UseAudit = true with
        /// UseRowsAffectedValue false and ForceRowsAffectedValidation false still gives true, and
        /// only all three false gives false.
        /// </summary>
        internal bool ShouldValidateRowsAffected => IsAuditEnabled || UseRowsAffectedValue || ForceRowsAffectedValidation;

        #endregion



        #region AuditEntries

        /// <summary>
        /// AuditEntries info from Save or Insert method interactions (this information become available after the method comsumation)
        /// </summary>
        public List<AuditEntry> AuditEntries
        {
            // Before any operation has run, this returns whatever the caller assigned, or the
            // field's initial value.
            get { return AuditEntriesValue; }
            set
            {
                // Unlike UseInternalTransaction, this setter queues the action before writing the
                // field. If the Add call throws, the field and AuditEntriesAssigned stay
                // unchanged.
                PostOperationActions.Add(options =>
                {
                    // The closure captures the list reference, not a snapshot of its contents.
                    // Items added to the same list after assignment are therefore visible when the
                    // action runs.
                    options.AuditEntries = value;
                });

                AuditEntriesValue = value;
                // Marks the list as supplied by the caller. This is the only assignment to this
                // flag in this class.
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
                // Also queues the action before writing AuditModeValue, in the same order as the
                // AuditEntries setter.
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
                // Updating the flag first makes ShouldValidateRowsAffected reflect the new value
                // immediately, before any operation receives it.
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
                // Stores the enum value as given; values outside the defined members are not
                // rejected here.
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
                // Null or empty names are stored and queued unchanged; the setter does no
                // validation.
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
                // Like AutoMapKeyName, any string including null is accepted and forwarded
                // unchanged.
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
            // The cast succeeds for null or a lambda of exactly this delegate type. A different
            // lambda type placed in AutoMapKeyLambda through internal access makes this getter
            // throw InvalidCastException.
            get { return (Expression<Func<object, object>>)AutoMapKeyLambda; }
            set
            {
                // Stored as the base LambdaExpression type, so internal code can read it without
                // the generic cast.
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
            // Same cast rule as AutoMapKeyExpression, applied to AutoMapIdentityLambda.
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
                // The delegate reference is stored and queued as given. Null is allowed and
                // replaces any earlier factory when the queued action runs.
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
                // Stored and queued unchanged; this setter never invokes the builder itself.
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
                // No bounds check is made. A value such as -5 is stored here and forwarded as -5
                // by the queued action.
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
