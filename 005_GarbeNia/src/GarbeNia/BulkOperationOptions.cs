/*
 * Holds the settings for a bulk operation and records each change so it can be handed to a
 * BulkOperation. Each public property setter writes its backing field and then appends a lambda to
 * ActionCallbacks that assigns the same value to the operation's matching property. CreateCallback
 * returns RunOptionActions on this instance as an Action<BulkOperation>. LoadFromOperation goes
 * the other way, copying audit entries, errors, log targets, provider, transaction, result info
 * and the SQL timer from an operation back into the fields without queuing callbacks. No getter
 * touches ActionCallbacks, so reading a setting never adds a callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

// ReSharper disable once CheckNamespace
namespace GarbeNia
{
    /// <summary>A bulk operation options.</summary>
    public partial class BulkOperationOptions: IDisposable
    {
        /// <summary>
        /// Audit state: the AuditEntries, AuditMode and UseAudit properties read and write these
        /// three fields, and LoadFromOperation overwrites the list and the mode with the
        /// operation's values.
        /// </summary>
        internal List<AuditEntry> AuditEntryList;
        internal AuditModeType AuditModeSetting;
        internal bool AuditEnabled;
        /// <summary>
        /// Set to true by the AuditEntries setter on every assignment, including null or the same
        /// list. LoadFromOperation replaces the list without touching this flag, so it marks only
        /// assignments made through the public property.
        /// </summary>
        internal bool AuditEntriesChanged;
        internal AutoMapType AutoMapMode;
        internal string AutoMapKeyNameText;
        internal string AutoMapIdentityNameText;
        /// <summary>
        /// Stored as an untyped LambdaExpression; the AutoMapKeyExpression getter casts it back to
        /// Expression&lt;Func&lt;object, object&gt;&gt; when read.
        /// </summary>
        internal LambdaExpression autoMapKeyExpression;
        internal LambdaExpression AutoMapIdentityExpressionValue;
        internal Func<string, object, object> AutoMapValueFactoryValue;
        internal Action<string, ColumnMapping> AutoMapColumnBuilderValue;
        /// <summary>
        /// Backing field for BatchDelayInterval. The setter stores the value as given with no range
        /// check, so zero or negative values reach the queued callback unchanged.
        /// </summary>
        internal int BatchDelayIntervalValue;
        internal int BatchSizeValue;
        internal int BatchTimeoutSeconds;
        internal bool IsBatchTimeoutZero;
        internal bool SkipValidation;
        internal List<BulkOperationContext> OperationContexts;
        internal CaseSensitiveType CaseSensitivity;
        internal bool IgnoreCaseFallback;
        internal List<BasicColumnMapping> BasicColumnMappings;
        internal IEnumerable<ColumnMappingBase> SourceItems;
        internal IEnumerable<object> SourceObjects;
        internal bool OnSynchronizeUpdateUseCoalesceValue;
        internal bool OnSynchronizeUpdateUseCoalesceDestinationValue;
        internal bool MatchUnderscoresEnabled;
        internal Func<string, string> ColumnNameConverter;
        internal bool UseSmartMatchNamesValue;
        internal List<string> ColumnInputs;
        internal List<string> ColumnInputOutputs;
        internal List<string> ColumnOutputs;
        internal List<string> ColumnPrimaryKeys;
        internal List<string> ColumnDeleteKeySubset;
        internal List<string> IgnoreMergeInsert;
        internal List<string> IgnoreOnMergeUpdateNamesStore;
        internal List<string> IgnoreOnSynchronizeInsertNamesStore;
        internal List<string> IgnoreSynchronizeUpdate;
        internal List<string> IgnoreInsert;
        internal List<string> IgnoreOnUpdateNamesStore;
        internal List<string> MergeMatchedAndConditionNamesStore;
        internal List<string> MergeMatchedAndOneNotConditionNamesStore;
        internal List<string> UpdateMatchedAndConditionNamesStore;
        internal List<string> UpdateMatchedAndOneNotConditionNamesStore;
        internal List<string> DeleteMatchedAndCondition;
        internal List<string> IgnoreColumnOutputNamesStore;
        internal List<string> ConvertedColumnNames;
        internal bool IsBulkInsert;
        internal bool AddRowIndexEnabled;
        internal string ParameterPrefixValue;
        internal string ParameterSuffixValue;
        internal bool IsTemporaryTable;
        internal bool CompileEnabled;
        internal DbConnection Connection3;
        internal Func<DbConnection> ConnectionFactory3;
        internal string ConnectionNameValue;
        internal string ConnectionStringValue;
        internal CustomProvider CustomProviderInstance;
        /// <summary>
        /// Cleared by Dispose, which resets nothing else, so every other setting and every queued
        /// callback remain after disposal.
        /// </summary>
        internal object DataSourceValue;
        internal bool DebugEnabled;
        internal bool KeepNulls;
        internal bool DisableDotCheckForEscapeTableNameValue;
        internal string DestinationTable;
        internal string DestinationSchema;
        internal bool LogSqlStatements;
        internal bool LogParameters;
        internal bool LogTimings;
        internal bool UseLockHints;
        internal bool UseNoLock;
        internal bool UseRowLock;
        internal bool SerializeAccess;
        internal bool EnableRetry;
        internal bool RetryOnDeadlock;
        internal bool IsolatedRetry;
        internal bool ThrowOnError;
        internal bool ContinueOnError;
        internal bool StopOnFirstError;
        internal bool ReportProgress;
        internal bool TrackErrors;
        internal bool CollectStatistics;
        internal bool IncludeGraphValue;
        internal Action<BulkOperation> IncludeGraphOperationBuilderValue;
        internal bool UseLegacyBatchOperationValue;
        private Dictionary<string, string> ColumnMapStore;
        internal bool UseDefaultValues;
        internal bool DisableColumnPrimaryKeyAutoInputValue;
        internal ErrorModeType ErrorMode2;
        /// <summary>
        /// Replaced by LoadFromOperation with the operation's Errors list; the reference is shared,
        /// so this holds the same list the operation owns.
        /// </summary>
        internal List<BulkOperationError> ErrorList;
        internal string ColumnSynchronizeDeleteKeySubsetFormulaValue;
        internal object DefaultValue;
        internal object NullSubstitute;
        internal bool UseNullSubstitute;
        internal object FallbackValue;
        internal Expression RawExpression;
        internal Type EntityType;
        internal Action<string> LogWriter;
        internal Action<string> LogCallback;
        internal StringBuilder LogBuffer;
        internal bool UseLogDumpValue;
        internal Stopwatch SqlExecutionTimer;
        internal Action<object, StringBuilder> AddLogExecutingValue;
        internal bool UseStopwatchForSqlExecutingTimeValue;
        internal bool IgnoreOnMergeUpdateValue;
        internal bool IgnoreOnMergeInsertValue;
        internal bool TestExecuteAsyncValue;
        internal bool MySqlDisableLockingValue;
        internal bool UseOracleGlobalSequenceIndexTableValue;
        internal string OracleInsertTableHintSqlValue;
        internal string OracleUpdateTableHintSqlValue;
        internal string OracleDeleteTableHintSqlValue;
        internal string OracleSelectInsertIfNotExistsTableHintSqlValue;
        internal string OracleMergeInsertTableHintSqlValue;
        internal string OracleMergeUpdateTableHintSqlValue;
        private bool ForceSelectOutputValue;
        internal int ParallelMinBatchValue;
        internal int ParallelMinRecordValue;
        internal bool UseParallelValue;
        internal bool DisablePostgreSqlSpecializedCastValue;
        internal bool UsePostgreSqlInsertOnConflictDoNothingValue;
        internal bool UsePostgreSqlTimeZoneValue;
        internal bool UsePostgreSqlGetInformationSchema2Value;
        internal bool UsePostgreSqlUnprepareValue;
        internal TimeSpan PostgreSqlBinaryImportTimeoutValue;
        internal bool UsePostgreSqlInsertOverridingSystemValueFlag;
        internal bool UsePostgreOnMergeSqlInsertOnConflictDoUpdateValue;
        internal bool UsePostgreSqlInsertOverridingUserValueFlag;
        private bool RetainStateValue;
        internal bool AllowDuplicateKeysValue;
        internal bool AllowUpdatePrimaryKeysValue;
        internal bool InsertIfNotExistsValue;
        internal bool DisablePrimaryKeyNullCheckValue;
        internal ProviderType ProviderKind;
        internal Assembly ProviderAssembly2;
        internal ResolutionType ResolutionMode;
        internal bool? ForceTriggerResolutionValue;
        internal bool DisableInformationSchemaCacheValue;
        /// <summary>
        /// One of the three flags that IsValidationRequired checks.
        /// </summary>
        internal bool UseRowsAffectedValue;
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
        internal bool? ReturnRowCount;
        internal int TemporaryTableBatchByTableValue;
        internal int TemporaryTableInsertBatchSizeValue;
        internal int TemporaryTableMinRecordValue;
        internal string TemporaryTableSchemaNameValue;
        internal string TableHintSqlValue;
        internal bool UseTableLockValue;
        internal bool PermanentTableFlag;
        internal bool SameTableNameFlag;
        internal string TemporaryTableNameValue;
        internal bool PersistTempTable;
        internal bool TemporaryTableIsMemoryValue;
        internal bool CreateTempTableFlag;
        internal bool CreateAndDropFlag;
        internal InternalTransactionType InternalTransactionKind;
        /// <summary>
        /// Filled by LoadFromOperation from operation.Transaction; no public setter in this class
        /// writes it.
        /// </summary>
        internal DbTransaction ActiveTransaction;
        internal IsolationLevel? IsolationLevelValue;
        internal int RetryAttempts;
        internal TimeSpan RetryDelay;
        internal bool UnsafeModeValue;
        internal bool IsTransactionRequired;
        internal bool ValidateAllSourceMappedValue;
        internal bool ValidateAllDestinationMappedValue;

        /// <summary>Gets or sets a value indicating whether to disable the automatic transaction.</summary>
        /// <value>true if disable automatic transaction, false if not.</value>
        public bool UseInternalTransaction
        {
            // The getter reads UseInternalTransactionValue, the field that stores this flag.
            get { return UseInternalTransactionValue; }
            // Stores the flag locally and queues a callback that sets
            // operation.UseInternalTransaction to the same value. Assigning the property twice
            // queues two callbacks, one for each value.
            set
            {
                UseInternalTransactionValue = value;
                ActionCallbacks.Add(operation => operation.UseInternalTransaction = value);
            }
        }

        /// <summary>
        /// Rejects any instance whose runtime type is not exactly BulkOperationOptions. The test
        /// compares GetType() with typeof instead of using is, so any derived class fails,
        /// including the generic option types named in the message, and a plain Exception is
        /// raised.
        /// </summary>
        internal void ValidateNonGenericType()
        {
            if (GetType() != typeof(BulkOperationOptions)) { throw new Exception("Oops! A 'BulkOperationOptions<T>' or 'EntityBulkOperationOptions<T>' has been provided when a non generic type was expected such as 'BulkOperationOptions'. " + ExceptionMessage.PleaseReportTheIssue30()); }
        }

        /// <summary>
        /// The list that every public setter appends to. It wraps ActionList, which must be
        /// non-null before any public setter runs.
        /// </summary>
        internal List<Action<BulkOperation>> ActionCallbacks
        {
            get { return ActionList; }
            // Unlike the public properties, replacing the list here queues nothing; callbacks
            // already in the old list are not carried over.
            set { ActionList = value; }
        }

        /// <summary>
        /// Each call creates a new delegate bound to RunOptionActions on this instance.
        /// </summary>
        internal Action<BulkOperation> CreateCallback()
        {
            return new Action<BulkOperation>(RunOptionActions);
        }

        /// <summary>Releases the data source held by the options.</summary>
        public void Dispose()
        {
            // Calling Dispose more than once only assigns null again, so repeated calls change
            // nothing further.
            DataSourceValue = null;
        }

        /// <summary>
        /// Copies state back from an operation by writing the fields directly instead of going
        /// through the public setters. As a result, no callbacks are queued and AuditEntriesChanged
        /// keeps its current value. Reference values such as the audit entry list, the error list,
        /// LogDump, the transaction and the stopwatch are shared with the operation, not copied.
        /// </summary>
        internal void LoadFromOperation(BulkOperation operation)
        {
            AuditEntryList = operation.AuditEntries;
            AuditModeSetting = operation.AuditMode;
            ErrorList = operation.Errors;
            LogCallback = operation.Log;
            LogBuffer = operation.LogDump;
            ProviderKind = operation.Provider;
            ActiveTransaction = operation.Transaction;
            LastResult = operation.ResultInfo;
            SqlExecutionTimer = operation.StopwatchForSqlExecutingTime;
        }

        /// <summary>
        /// True when any of AuditEnabled, UseRowsAffectedValue or ForceRowsAffectedValidation is
        /// set. For example, UseAudit = true with the other two false still gives true; only all
        /// three false gives false.
        /// </summary>
        internal bool IsValidationRequired
        {
            get { return AuditEnabled || UseRowsAffectedValue || ForceRowsAffectedValidation; }
        }

        /// <summary>Gets or sets the Entity Framework audit entries.</summary>
        /// <value>The audit entries.</value>
        public List<AuditEntry> AuditEntries
        {
            get { return AuditEntryList; }
            set
            {
                AuditEntriesChanged = true;
                AuditEntryList = value;
                // The lambda captures this value, so the operation later receives the same list
                // reference that was assigned here.
                ActionCallbacks.Add(operation => operation.AuditEntries = value);
            }
        }

        /// <summary>Gets or sets the mode for audits.</summary>
        /// <value>The audit mode.</value>
        public AuditModeType AuditMode
        {
            get { return AuditModeSetting; }
            set
            {
                AuditModeSetting = value;
                ActionCallbacks.Add(operation => operation.AuditMode = value);
            }
        }
        
        /// <summary>Gets or sets a value indicating whether to use <strong>GarbeNia</strong> audit process.</summary>
        /// <value>true if an audit will be used, false if not.</value>
        public bool UseAudit
        {
            get { return AuditEnabled; }
            set
            {
                AuditEnabled = value;
                // UseAudit also feeds IsValidationRequired, so turning it on makes that property
                // true whatever the other two flags are.
                ActionCallbacks.Add(operation => operation.UseAudit = value);
            }
        }

        /// <summary>Gets or sets the automatic mapping mode.</summary>
        /// <value>The automatic mapping mode.</value>
        public AutoMapType AutoMap
        {
            get { return AutoMapMode; }
            set
            {
                AutoMapMode = value;
                ActionCallbacks.Add(operation => operation.AutoMap = value);
            }
        }
        
        /// <summary>Gets or sets the name of the auto map key.</summary>
        /// <value>The name of the auto map key.</value>
        public string AutoMapKeyName
        {
            get { return AutoMapKeyNameText; }
            set
            {
                AutoMapKeyNameText = value;
                // Each assignment queues its own callback. Setting AutoMapKeyName to "Id" and then
                // to "Code" leaves two callbacks, the first assigning "Id" and the second
                // assigning "Code".
                ActionCallbacks.Add(operation => operation.AutoMapKeyName = value);
            }
        }
        
        /// <summary>Gets or sets the name of the auto map identity.</summary>
        /// <value>The name of the auto map identity.</value>
        public string AutoMapIdentityName
        {
            get { return AutoMapIdentityNameText; }
            set
            {
                AutoMapIdentityNameText = value;
                ActionCallbacks.Add(operation => operation.AutoMapIdentityName = value);
            }
        }

        internal InternalOptions InternalOptions
        {
            get { return InternalSettings; }
            // Like ActionCallbacks, this internal setter queues no callback for the operation.
            set { InternalSettings = value; }
        }
        
        /// <summary>Gets or sets a value indicating whether the output identity.</summary>
        /// <value>true if output identity, false if not.</value>
        public bool AutoMapOutputIdentity
        {
            // The value lives in InternalOptions.AutoMapOutputIdentityFlag, so InternalOptions must be
            // non-null before this property is read or written.
            get { return InternalOptions.AutoMapOutputIdentityFlag; }
            set
            {
                InternalOptions.AutoMapOutputIdentityFlag = value;
                // The callback targets the operation's AutoMapOutputIdentity property, not the
                // InternalOptions field written on the line above.
                ActionCallbacks.Add(operation => operation.AutoMapOutputIdentity = value);
            }
        }

        /// <summary>Gets or sets the automatic map key expression.</summary>
        /// <value>The automatic map key expression.</value>
        public Expression<Func<object, object>> AutoMapKeyExpression
        {
            // An explicit cast: a null field yields null, but a lambda of any other delegate type
            // stored in the field would throw InvalidCastException here.
            get { return (Expression<Func<object, object>>) autoMapKeyExpression; }
            set
            {
                autoMapKeyExpression = value;
                ActionCallbacks.Add(operation => operation.AutoMapKeyExpression = value);
            }
        }

        /// <summary>Gets or sets the automatic map identity expression.</summary>
        /// <value>The automatic map identity expression.</value>
        public Expression<Func<object, object>> AutoMapIdentityExpression
        {
            // Same cast as AutoMapKeyExpression, applied to AutoMapIdentityExpressionValue.
            get { return (Expression<Func<object, object>>) AutoMapIdentityExpressionValue; }
            set
            {
                AutoMapIdentityExpressionValue = value;
                ActionCallbacks.Add(operation => operation.AutoMapIdentityExpression = value);
            }
        }
        
        /// <summary>Gets or sets a function used to generate map key/identity name values.</summary>
        /// <value>The automatic map value factory.</value>
        public Func<string, object, object> AutoMapValueFactory
        {
            get { return AutoMapValueFactoryValue; }
            set
            {
                // The factory is only stored and passed on by reference; nothing in this class
                // invokes it.
                AutoMapValueFactoryValue = value;
                ActionCallbacks.Add(operation => operation.AutoMapValueFactory = value);
            }
        }
        
        /// <summary>
        /// Gets or sets the action used to interact with the automatically mapped column build.
        /// If you need to change a mapping please ensures your mapping stay valid as in automated process or during the constructor. <br/>
        /// For example, you could change the <see cref="ColumnMapping.ColumnType"/> to match your database.
        /// </summary>
        /// <value>The automatic map column builder.</value>
        public Action<string, ColumnMapping> AutoMapColumnBuilder
        {
            get { return AutoMapColumnBuilderValue; }
            set
            {
                // Only stores the builder and queues it for the operation; no check of the builder
                // or of the mappings it changes runs here.
                AutoMapColumnBuilderValue = value;
                ActionCallbacks.Add(operation => operation.AutoMapColumnBuilder = value);
            }
        }

        /// <summary>
        /// Gets or sets the number of second to delayed after each batch being inserted.
        /// By setting this property to 1, the client won't send too much data to the database.
        /// </summary>
        /// <value>The batch delay seconds.</value>
        public int BatchDelayInterval
        {
            get { return BatchDelayIntervalValue; }
            set
            {
                BatchDelayIntervalValue = value;
                // The last step of the setter pattern shared by every public property above: store
                // the value first, then append a callback carrying the same value.
                ActionCallbacks.Add(operation => operation.BatchDelayInterval = value);
            }
        }
    }
}
