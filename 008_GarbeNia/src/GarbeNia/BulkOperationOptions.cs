using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// Represents all available options when executing a bulk operation.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        #region Properties (Public)

        /// <summary>
        /// Backing list for AuditEntries. LoadFromOperation replaces it with the operation's own
        /// list, so after a run it holds the entries the operation produced.
        /// </summary>
        internal List<AuditEntry> AuditEntryList;
        /// <summary>
        /// Gets or sets the internal audit entries used when the UseAudit is True. AuditMode will define how these audit entries
        /// are handled.
        /// </summary>
        /// <value>The internal audit entries used when the UseAudit is True.</value>
        public List<AuditEntry> AuditEntries
        {
            get { return AuditEntryList; }
            // Every assignment stores the value here and also queues state.Apply. The option
            // therefore takes effect on this object at once and can still be replayed onto a
            // BulkOperation later. Nothing removes earlier entries, so assigning the same property
            // twice queues two actions.
            set
            {
                // The value goes through the state object before it is stored. The field and the
                // queued action are therefore built from the same state.Value.
                var state = new AuditEntriesState();
                state.Value = value;
                AuditEntryList = state.Value;
                PendingCallbacks.Add(state.Apply);
                // This is set on every assignment, including an assignment of null. It records
                // that the caller supplied a list, which is separate from whether the list has
                // entries.
                AuditEntriesAssigned = true;
            }
        }

        /// <summary>
        /// Backing field for AuditMode. LoadFromOperation overwrites it from the operation, so a
        /// value read after a run reflects the operation rather than the last assignment.
        /// </summary>
        internal AuditModeType AuditModeValue;
        /// <summary>
        /// Gets or sets the audit mode that define how the audit entries are handled.
        /// </summary>
        /// <value>The audit mode that define how the audit entries are handled.</value>
        public AuditModeType AuditMode
        {
            get { return AuditModeValue; }
            set
            {
                var state = new AuditModeState();
                state.Value = value;
                AuditModeValue = state.Value;
                PendingCallbacks.Add(state.Apply);
            }
        }

        /// <summary>
        /// Backing flag for UseAudit. When it is true, RequiresRowsAffectedValidation always
        /// returns true.
        /// </summary>
        internal bool UseAuditFlag;
        /// <summary>
        /// Gets or sets the indication if an audit must be done during the bulk operation.
        /// </summary>
        /// <value>The indication if an audit must be done during the bulk operation.</value>
        public bool UseAudit
        {
            get { return UseAuditFlag; }
            set
            {
                var state = new UseAuditState();
                state.Value = value;
                UseAuditFlag = state.Value;
                PendingCallbacks.Add(state.Apply);
            }
        }

        /// <summary>
        /// Set only by the AuditEntries setter. It stays true after the first assignment, because
        /// no shown code resets it.
        /// </summary>
        internal bool AuditEntriesAssigned;

        // AutoMap

        internal AutoMapType AutoMapValue;
        /// <summary>
        /// Gets or sets the automapping properties used  when performing ADO.NET bulk operation such 
        /// as bulk insert.
        /// </summary>
        /// <value>The automap properties.</value>
        public AutoMapType AutoMap
        {
            get { return AutoMapValue; }
            set
            {
                var state = new AutoMapState();
                state.Value = value;
                AutoMapValue = state.Value;
                PendingCallbacks.Add(state.Apply);
            }
        }

        // AutoMap

        internal string AutoMapKeyNameValue;
        /// <summary>
        /// Gets or sets the name used for the new primary key column added in the temporary
        /// table to match the source key values with the destination key values.
        /// </summary>
        /// <value>The name used for the new primary key columns.</value>
        public string AutoMapKeyName
        {
            get { return AutoMapKeyNameValue; }
            set
            {
                var state = new AutoMapKeyNameState();
                state.Value = value;
                AutoMapKeyNameValue = state.Value;
                PendingCallbacks.Add(state.Apply);
            }
        }

        // AutoMap

        internal string AutoMapIdentityNameValue;
        /// <summary>
        /// Gets or sets the name used for the new identity column added in the temporary
        /// table to match the source keyless values with the destination inserted values.
        /// </summary>
        /// <value>The name used for the new identity columns.</value>
        public string AutoMapIdentityName
        {
            get { return AutoMapIdentityNameValue; }
            set
            {
                var state = new AutoMapIdentityNameState();
                state.Value = value;
                AutoMapIdentityNameValue = state.Value;
                PendingCallbacks.Add(state.Apply);
            }
        }

        // AutoMap

        internal LambdaExpression AutoMapKeyExpr;

        /// <summary>
        /// Gets or sets the expression used to read a property or field value to be used as
        /// an unique identifier with <see cref="AutoMapKeyName"/> to match entities.
        /// </summary>
        /// <value>The expression which read a property or field value to use as an unique identifier
        /// with <see cref="AutoMapKeyName"/> to match entities.</value>
        public Expression<Func<object, object>> AutoMapKeyExpression
        {
            // The backing field is typed as LambdaExpression, but the getter casts it to
            // Expression<Func<object, object>>. If the field is given a lambda of any other
            // delegate type, reading this property throws InvalidCastException. A null field reads
            // back as null.
            get { return (Expression<Func<object, object>>)AutoMapKeyExpr; }
            set
            {
                // The value is queued for replay as well as stored. Clearing the expression later
                // queues another action rather than undoing the first one.
                var state = new AutoMapKeyExprState();
                state.Value = value;
                AutoMapKeyExpr = state.Value;
                PendingCallbacks.Add(state.Apply);
            }
        }

        // AutoMap

        internal LambdaExpression AutoMapIdentityExpr;

        /// <summary>
        /// Gets or sets the expression used to read a property or field value to be used as
        /// an unique identifier with <see cref="AutoMapIdentityName"/> to match inserted entities.
        /// </summary>
        /// <value>The expression which read a property or field value to use as an unique identifier
        /// with <see cref="AutoMapIdentityName"/> to match inserted entities.</value>
        public Expression<Func<object, object>> AutoMapIdentityExpression
        {
            // This getter has the same cast rule as AutoMapKeyExpression. The field must hold an
            // Expression<Func<object, object>> or null, or the read throws.
            get { return (Expression<Func<object, object>>)AutoMapIdentityExpr; }
            set
            {
                var state = new AutoMapIdentityExprState();
                state.Value = value;
                AutoMapIdentityExpr = state.Value;
                PendingCallbacks.Add(state.Apply);
            }
        }

        // AutoMap

        internal Func<string, object, object> AutoMapValueFactoryValue;
        /// <summary>
        /// Gets or sets the value factory used to map the counter key with the counter
        /// value.
        /// </summary>
        /// <value>The value factory used to map the counter key with the counter value.</value>
        public Func<string, object, object> AutoMapValueFactory
        {
            get { return AutoMapValueFactoryValue; }
            set
            {
                var state = new AutoMapValueFactoryState();
                state.Value = value;
                AutoMapValueFactoryValue = state.Value;
                PendingCallbacks.Add(state.Apply);
            }
        }

        // AutoMap

        internal Action<string, ColumnMapping> AutoMapColumnBuilderValue;
        /// <summary>
        /// Gets or sets the column builder used to configure the internal key and identity column.
        /// </summary>
        /// <value>The column builder used to configure the internal key and identity column.</value>
        public Action<string, ColumnMapping> AutoMapColumnBuilder
        {
            get { return AutoMapColumnBuilderValue; }
            set
            {
                var state = new AutoMapColumnBuilderState();
                state.Value = value;
                AutoMapColumnBuilderValue = state.Value;
                PendingCallbacks.Add(state.Apply);
            }
        }
        
        /// <summary>
        /// The unit is milliseconds. The setter does no range check, so zero or negative values
        /// pass through unchanged.
        /// </summary>
        internal int BatchDelayIntervalValue;
        /// <summary>
        /// Gets or sets the amount of time in millisecond to wait 
        /// between each batch until the count of ended task match the count of batch number.
        /// </summary>
        /// <value>The amount of time in millisecond to wait 
        /// between each batch until the count of ended task match the count of batch number</value>
        public int BatchDelayInterval
        {
            get { return BatchDelayIntervalValue; }
            set
            {
                var state = new BatchDelayIntervalState();
                state.Value = value;
                BatchDelayIntervalValue = state.Value;
                PendingCallbacks.Add(state.Apply);
            }
        }

        /// <summary>
        /// The setter does no validation. Whatever value is assigned, including zero or a negative
        /// number, is stored and queued as given.
        /// </summary>
        internal int BatchSizeValue;
        /// <summary>
        /// Gets or sets the maximum size of the batch when executing batch operations.
        /// </summary>
        /// <value>The maximum size of the batch.</value>
        public int BatchSize
        {
            get { return BatchSizeValue; }
            set
            {
                var state = new BatchSizeState();
                state.Value = value;
                BatchSizeValue = state.Value;
                PendingCallbacks.Add(state.Apply);
            }
        }

        /// <summary>
        /// The timeout value and the flag that marks it as the default are kept in separate fields.
        /// Code that reads the timeout should also check BatchTimeoutIsDefault.
        /// </summary>
        internal int BatchTimeoutValue;
        internal bool BatchTimeoutIsDefault;
        internal bool KeepIdentity;
        internal List<BulkContext> ExtraMappings;
        internal CaseSensitiveType CaseSensitiveValue;
        internal bool CaseSensitiveFlag;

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
        internal LambdaExpression LambdaMergeMatchedAndConditionExpressionValue;
        internal LambdaExpression LambdaMergeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression LambdaUpdateMatchedAndConditionExpressionValue;
        internal LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression DeleteMatchedAndConditionLambda;
        internal LambdaExpression DeleteMatchedAndOneNotConditionLambda;
        internal LambdaExpression SynchronizeMatchedAndConditionLambda;
        internal LambdaExpression SynchronizeMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnMergeMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnMergeMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnDeleteMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnDeleteMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnUpdateMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnUpdateMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotConditionLambda;
        internal LambdaExpression CoalesceOnMergeUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnMergeUpdateLambda;
        internal LambdaExpression CoalesceOnSynchronizeUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnSynchronizeUpdateLambda;
        internal LambdaExpression CoalesceOnUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnUpdateLambda;
        internal LambdaExpression OnMergeUpdateInputLambda;
        internal LambdaExpression OnMergeInsertInputLambda;
        internal LambdaExpression OnSynchronizeUpdateInputLambda;
        internal LambdaExpression OnSynchronizeInsertInputLambda;
        internal LambdaExpression ColumnStagingTableFormulaLambda;

        /// <summary>
        /// Column mappings kept for this option set. It stays null until something assigns it.
        /// </summary>
        internal List<BasicColumnMapping> BasicColumnMappings;

        internal IEnumerable<PendingItem> PendingItems;

        internal IEnumerable<object> SourceObjects;

        internal bool OnMergeUpdateUseCoalesceFlag;
        internal bool OutputIdentity;
        internal bool InsertIdentity;
        internal bool RetainIdentity;
        internal bool DisableTriggers;
        internal bool ReadOnlyDatabase;
        internal bool SortByKey;
        internal Func<string, string> ColumnNameTransform;
        internal bool SafeNameEnabled;

        internal List<string> ColumnFilter01;
        internal List<string> ColumnFilter02;
        internal List<string> ColumnFilter03;
        internal List<string> ColumnFilter04;
        internal List<string> ColumnFilter05;
        internal List<string> ColumnFilter06;
        internal List<string> ColumnFilter07;
        internal List<string> ColumnFilter08;
        internal List<string> ColumnFilter09;
        internal List<string> ColumnFilter10;
        internal List<string> ColumnFilter11;
        internal List<string> ColumnFilter12;
        internal List<string> ColumnFilter13;
        internal List<string> ColumnFilter14;
        internal List<string> ColumnFilter15;
        internal List<string> ColumnFilter16;
        internal List<string> ColumnFilter17;
        internal List<string> ColumnFilter18;
        internal List<string> ColumnFilter19;
        internal List<string> ColumnFilter20;
        internal List<string> ColumnFilter21;
        internal List<string> ColumnFilter22;
        internal List<string> ColumnFilter23;
        internal List<string> ColumnFilter24;
        internal List<string> ColumnFilter25;
        internal List<string> ColumnFilter26;
        internal List<string> ColumnFilter27;
        internal List<string> ColumnFilter28;
        internal List<string> ColumnFilter29;
        internal List<string> ColumnFilter30;
        internal List<string> ColumnFilter31;
        internal List<string> ColumnFilter32;
        internal List<string> ColumnFilter33;
        internal List<string> ColumnFilter34;
        internal List<string> ColumnFilter35;
        internal List<string> ColumnFilter36;
        internal List<string> ColumnFilter37;
        internal List<string> ColumnFilter38;
        internal List<string> ColumnFilter39;
        internal List<string> ColumnFilter40;

        internal bool ReadOnlyMode;
        internal bool TrackChanges;
        internal string DestinationSchema;
        internal string DestinationTable;
        internal bool EnableBulkCopy;
        internal bool UseTempTable;

        internal DbConnection Connection3;
        internal Func<DbConnection> ConnectionFactory3;
        internal string ConnectionString2;
        internal string ProviderInvariantName;
        internal CustomProvider CustomProviderInstance;

        internal object ResourceHandle;
        internal bool DetectChangesEnabled;
        internal bool ValidateOnSave;
        internal bool PreserveOrder;
        internal string TargetName;
        internal string SourceName;

        internal bool EnableIndexes;
        internal bool KeepNulls;
        internal bool CheckConstraints;
        internal bool FireTriggers;
        internal bool LockTable;
        internal bool EnableStreaming;
        internal bool SuppressWarnings;
        internal bool LogSql;
        internal bool TrackTimings;
        internal bool VerboseLogging;
        internal bool IncludeDeleted;
        internal bool ForceUpdate;
        internal bool AllowInsert;
        internal bool AllowUpdate;
        internal bool AllowDelete;
        internal bool IncludeJunctionTableValue;
        internal bool StrictMode;

        /// <summary>
        /// These hooks receive the running BulkOperation. They are stored here and are not called
        /// by any shown member.
        /// </summary>
        internal Action<BulkOperation> BeforeOperation;
        private Dictionary<string, string> columnMappings;
        internal bool MergeMode;
        internal Action<BatchDelete> BatchDeleteAction;
        internal Action<BatchUpdate> BatchUpdateAction;
        internal Func<DbContext, DbContext> ContextFactory2;
        internal object CustomState;
        internal bool DisableStoredProcedureValue;
        /// <summary>
        /// This is a nullable bool, so null means "not specified". Null is a separate state from
        /// false.
        /// </summary>
        internal bool? ForceCommit;
        internal int CommandTimeout;
        internal Type EntityType2;
        internal bool SkipPropagationAndAcceptChangesValue;

        internal ErrorModeType ErrorMode2;
        internal List<BulkOperationError> ErrorItems;
        internal Action<BulkOperation> AfterOperation;
        internal Action<BulkOperation> BeforeExecute;
        internal Action<BulkOperation> DeleteFromQueryExecutedAction;
        internal bool ForceRowsAffectedValidationValue;
        /// <summary>
        /// Dispose never sets this field.
        /// </summary>
        private bool isDisposed;

        internal string SqlFragment01;
        internal string SqlFragment02;
        internal string SqlFragment03;
        internal string SqlFragment04;
        internal string SqlFragment05;
        internal string SqlFragment06;
        internal string SqlFragment07;
        internal string SqlFragment08;
        internal string SqlFragment09;
        internal string SqlFragment10;
        internal string SqlFragment11;
        internal string SqlFragment12;
        internal string SqlFragment13;
        internal string SqlFragment14;
        internal string MergeStagingTableFilterFormulaValue;
        internal string InsertStagingTableFilterFormulaValue;
        internal string SqlFragment17;
        internal string SqlFragment18;
        internal string SqlFragment19;
        internal string SqlFragment20;

        internal object DefaultValue;
        internal object FallbackValue;
        internal bool AllowDefaults;
        internal object ValueSource;
        internal Expression ComputedExpression;
        internal Type TargetType;
        internal Action<string> WarningLogger;
        internal Action<string> LogWriter;
        internal StringBuilder LogBuffer;
        internal bool LogEnabled;
        internal Stopwatch SqlTimer;
        internal Action<object, StringBuilder> AddLogExecutingHandler;

        internal bool IsFirstBatch;
        internal bool HasIdentityColumn;
        internal bool HasComputedColumn;
        internal bool IsTableEmpty;
        internal bool IsMerged;

        internal string OracleInsertTableHintSqlText;
        internal string OracleUpdateTableHintSqlText;
        internal string OracleDeleteTableHintSqlText;
        internal string IndexName;
        internal string OracleMergeInsertTableHintSqlText;
        internal string OracleMergeUpdateTableHintSqlText;
        private bool forceSelectOutputFlag;

        internal int ParallelMinBatchSize;
        internal int ParallelMinRecordCount;

        internal bool HasRowCount;
        internal bool DisablePostgreSqlSpecializedCastForIdentityFlag;
        internal bool IsCancelled;
        internal bool UsePostgreSqlTimeZoneFlag;
        internal bool NeedsRetry;
        internal bool CanRetry;
        internal TimeSpan LockTimeout;
        internal bool UsePostgreSqlInsertOverridingSystemValueFlag;
        internal bool NoLockWait;
        internal bool ReleaseLock;
        private bool compatibilityMode;

        internal bool AllowDuplicateKeysFlag;
        internal bool AllowUpdatePrimaryKeysFlag;
        internal bool InsertIfNotExistsFlag;
        internal bool DisablePrimaryKeyNullCheckFlag;

        internal ProviderType ProviderKind;
        internal Assembly ProviderAssembly2;
        internal ResolutionType ResolutionValue;
        /// <summary>
        /// This is a nullable bool, so null means no explicit ordering choice was made. Null is a
        /// separate state from false.
        /// </summary>
        internal bool? EnforceOrder;
        internal bool DisableInformationSchemaCacheFlag;
        internal bool RowsValidationOverride;
        internal bool? IsSerializable;
        internal bool AllowSparseColumns;
        internal bool UseIdentityInsert;
        internal bool ReservedOption;
        internal bool TruncateFirst;
        internal bool HasTrigger;
        internal bool IsAsync;
        internal bool DeferConstraints;
        internal bool LockEscalation;
        internal bool RebuildIndexes;
        internal bool WithNoLock;
        internal bool UseHoldLock;
        internal bool PreFetch;
        internal bool EnableTracing;
        internal bool ConvertNulls;
        internal string NullValue;
        internal string EmptyValue;
        internal int? DefaultPriority;
        internal bool? IsDefaultScope;
        internal int MinBatchSize;
        internal int MaxBatchSize;
        internal string TempTableName;
        internal string StagingName;
        internal bool UseFastPath;
        internal bool IsReentrant;
        internal bool ShouldCommit;
        internal string CollationName;
        internal bool TemporaryTablePersistValue;
        internal bool IsWritable;
        internal bool ScanForward;
        internal bool FlushOnDispose;

        internal InternalTransactionType InternalTransactionValue;

        /// <summary>
        /// Filled from the operation's Transaction in LoadFromOperation. After a run it refers to
        /// the operation's transaction rather than one this object created.
        /// </summary>
        internal DbTransaction ActiveTransaction;

        internal IsolationLevel? TransactionIsolation;
        internal int RetryCountValue;
        internal TimeSpan RetryIntervalValue;
        internal bool UnsafeModeValue;
        internal bool HasSavepoint;
        internal bool IsNested;
        internal bool AutoRollback;

        /// <summary>
        /// Gets or sets a value indicating whether the library should used the internal transaction or not.
        /// </summary>
        /// <value><c>true</c> if library should used the internal transaction; otherwise, <c>false</c>.</value>
        public bool UseInternalTransaction
        {
            get { return InternalTransactionEnabled; }
            set
            {
                var state = new InternalTransactionState();
                state.Value = value;
                InternalTransactionEnabled = state.Value;
                PendingCallbacks.Add(state.Apply);
            }
        }

        /// <summary>
        /// The check compares exact runtime types. Any derived type fails it, generic or not, and
        /// only a plain BulkOperationOptions instance gets through.
        /// </summary>
        internal void EnsureNonGenericType()
        {
            // Using "is" here would let derived types pass. This check needs the exact-type
            // comparison with GetType().
            if (GetType() != typeof(BulkOperationOptions))
            {
                throw new Exception("Oops! A 'BulkOperationOptions<T>' or 'EntityBulkOperationOptions<T>' has been provided when a non generic type was expected such as 'BulkOperationOptions'. " + ExceptionMessage.PleaseReportTheIssue30());
            }
        }

        /// <summary>
        /// This property is an alias over PostConfigureActions. Every setter appends to this list,
        /// so its order is the order in which options were assigned. Assigning a new list drops
        /// every action queued so far.
        /// </summary>
        internal List<Action<BulkOperation>> PendingCallbacks
        {
            get { return PostConfigureActions; }
            set { PostConfigureActions = value; }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposal only clears ResourceHandle. Queued callbacks, the connection and the
        /// transaction fields are left as they are. Calling Dispose more than once is harmless
        /// because it only assigns null.
        /// </summary>
        public void Dispose()
        {
            ResourceHandle = null;
        }

        #endregion

        #endregion

        #region Operation

        /// <summary>
        /// This returns a new delegate bound to ApplyRegisteredActions on this instance. The
        /// callback therefore sees the queue as it is when the callback runs, not as it was when
        /// this method was called.
        /// </summary>
        internal Action<BulkOperation> CreateCompletionCallback()
        {
            return ApplyRegisteredActions;
        }

        /// <summary>
        /// Results are copied back by reference. After this runs, the audit list, error list,
        /// stopwatch and log buffer are shared with the operation, and changes on either side are
        /// visible to the other. These assignments go straight to the fields and bypass the
        /// setters, so nothing new is queued.
        /// </summary>
        internal void LoadFromOperation(BulkOperation bulk)
        {
            // Writing to the field directly leaves AuditEntriesAssigned and PendingCallbacks
            // unchanged. Going through the setter would queue a replay of the operation's own
            // list.
            AuditEntryList = bulk.AuditEntries;
            AuditModeValue = bulk.AuditMode;
            ProviderKind = bulk.Provider;
            SqlTimer = bulk.StopwatchForSqlExecutingTime;
            ErrorItems = bulk.Errors;
            ResultInfoValue = bulk.ResultInfo;
            ActiveTransaction = bulk.Transaction;
            LogWriter = bulk.Log;
            LogBuffer = bulk.LogDump;
        }

        /// <summary>
        /// Validation is always required when auditing is on or when RowsValidationOverride is set.
        /// Otherwise the ForceRowsAffectedValidation setting decides. For example, with UseAudit
        /// false, no override, and ForceRowsAffectedValidation false, the result is false.
        /// </summary>
        internal bool RequiresRowsAffectedValidation
        {
            get
            {
                // Audit entries depend on accurate row counts, so auditing alone is enough to
                // require validation.
                if (!UseAuditFlag && !RowsValidationOverride)
                {
                    return ForceRowsAffectedValidation;
                }
                return true;
            }
        }

        #endregion
    }
}
