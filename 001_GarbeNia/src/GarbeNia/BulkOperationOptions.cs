using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Update;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// A bulk operation binder options.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// This is the backing field for OriginalContext. Internal code that writes here directly
        /// bypasses the setter, so no callback is queued and the operation keeps its own context.
        /// </summary>
        internal DbContext OriginalDbContext;
        internal List<AuditEntry> AuditEntryList;
        internal AuditModeType AuditModeValue;
        /// <summary>
        /// This is the backing field for UseAudit and one of the three inputs to
        /// RequiresRowsAffectedCheck.
        /// </summary>
        internal bool UseAuditFlag;
        /// <summary>
        /// This becomes true whenever the AuditEntries setter runs, even when the value assigned is
        /// null. The only way to tell an explicit assignment apart from an unset list is this flag.
        /// </summary>
        internal bool AuditEntriesSet;
        internal AutoMapType AutoMapValue;
        internal string AutoMapKeyNameValue;
        internal string AutoMapIdentityNameValue;
        /// <summary>
        /// The field is typed as a plain LambdaExpression, but the public getter casts it to
        /// Expression&lt;Func&lt;object, object&gt;&gt;. A lambda of any other delegate type stored
        /// here makes that getter throw InvalidCastException.
        /// </summary>
        internal LambdaExpression AutoMapKeyExpressionValue;
        /// <summary>
        /// The same cast rule applies to the AutoMapIdentityExpression getter.
        /// </summary>
        internal LambdaExpression AutoMapIdentityExpressionValue;
        internal Func<string, object, object> AutoMapValueFactoryValue;
        internal Action<string, ColumnMapping> AutoMapColumnBuilderValue;
        internal int BatchDelayIntervalValue;
        internal int BatchSizeValue;
        internal int BatchTimeoutValue;
        internal bool BatchTimeoutIsDefault;
        internal bool SortByKeyFlag;
        internal CaseSensitiveType CaseSensitiveValue;
        internal bool CaseSensitiveFlag;
        internal LambdaExpression ExpressionSlot01;
        internal LambdaExpression ExpressionSlot02;
        internal LambdaExpression ExpressionSlot03;
        internal LambdaExpression ExpressionSlot04;
        internal LambdaExpression ExpressionSlot05;
        internal LambdaExpression ExpressionSlot06;
        internal LambdaExpression ExpressionSlot07;
        internal LambdaExpression ExpressionSlot08;
        internal LambdaExpression ExpressionSlot09;
        internal LambdaExpression ExpressionSlot10;
        internal LambdaExpression ExpressionSlot11;
        internal LambdaExpression ExpressionSlot12;
        internal LambdaExpression ExpressionSlot13;
        internal LambdaExpression ExpressionSlot14;
        internal LambdaExpression ExpressionSlot15;
        internal LambdaExpression ExpressionSlot16;
        internal LambdaExpression ExpressionSlot17;
        internal LambdaExpression ExpressionSlot18;
        internal LambdaExpression ExpressionSlot19;
        internal LambdaExpression ExpressionSlot20;
        internal LambdaExpression DeleteMatchedAndConditionLambda;
        internal LambdaExpression DeleteMatchedAndOneNotLambda;
        internal LambdaExpression ExpressionSlot23;
        internal LambdaExpression ExpressionSlot24;
        internal LambdaExpression ExpressionSlot25;
        internal LambdaExpression ExpressionSlot26;
        internal LambdaExpression ExpressionSlot27;
        internal LambdaExpression ExpressionSlot28;
        internal LambdaExpression ExpressionSlot29;
        internal LambdaExpression ExpressionSlot30;
        internal LambdaExpression ExpressionSlot31;
        internal LambdaExpression ExpressionSlot32;
        internal LambdaExpression CoalesceOnMergeUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnMergeUpdateLambda;
        internal LambdaExpression CoalesceOnSynchronizeUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnSynchronizeUpdateLambda;
        internal LambdaExpression CoalesceOnUpdateLambda;
        internal LambdaExpression ExpressionSlot38;
        internal LambdaExpression ExpressionSlot39;
        internal LambdaExpression ExpressionSlot40;
        internal LambdaExpression ExpressionSlot41;
        internal LambdaExpression ExpressionSlot42;
        internal LambdaExpression columnStagingTableFormulaExpression;
        internal List<BasicColumnMapping> BasicColumnMappings;
        internal IEnumerable<object> ObjectValues;
        internal bool OptionFlag01;
        internal bool OptionFlag02;
        internal bool OptionFlag03;
        internal bool OptionFlag04;
        internal bool OptionFlag05;
        internal bool OptionFlag06;
        internal bool OptionFlag07;
        internal Func<string, string> ColumnNameConverter;
        internal bool OptionFlag08;
        internal List<string> NameList01;
        internal List<string> NameList02;
        internal List<string> NameList03;
        internal List<string> NameList04;
        internal List<string> NameList05;
        internal List<string> NameList06;
        internal List<string> NameList07;
        internal List<string> NameList08;
        internal List<string> NameList09;
        internal List<string> NameList10;
        internal List<string> NameList11;
        internal List<string> NameList12;
        internal List<string> NameList13;
        internal List<string> NameList14;
        internal List<string> NameList15;
        internal List<string> NameList16;
        internal List<string> NameList17;
        internal List<string> NameList18;
        internal List<string> NameList19;
        internal List<string> NameList20;
        internal List<string> NameList21;
        internal List<string> NameList22;
        internal List<string> NameList23;
        internal List<string> NameList24;
        internal List<string> NameList25;
        internal List<string> NameList26;
        internal List<string> DeleteMatchedOneNotConditions;
        internal List<string> NameList28;
        internal List<string> NameList29;
        internal List<string> NameList30;
        internal List<string> NameList31;
        internal List<string> CoalesceOnMergeUpdate;
        internal List<string> CoalesceDestinationOnMergeUpdate;
        internal List<string> CoalesceOnSynchronizeUpdate;
        internal List<string> CoalesceDestinationOnSynchronizeUpdate;
        internal List<string> CoalesceOnUpdate;
        internal List<string> CoalesceDestinationOnUpdate;
        internal List<string> NameList38;
        internal List<string> NameList39;
        internal List<string> NameList40;
        internal List<string> NameList41;
        internal List<string> ColumnStagingTableFormula;
        internal List<string> IgnoreColumnOutput;
        internal List<string> NameList44;
        internal bool OptionFlag09;
        internal bool AddRowIndexEnabled;
        internal string CommandPrefixText;
        internal string CommandSuffixText;
        internal bool OptionFlag11;
        internal bool OptionFlag12;
        internal bool OptionFlag13;
        internal DbConnection _connection;
        internal Func<DbConnection> ConnectionFactory2;
        internal string SettingText03;
        internal string SettingText04;
        internal CustomProvider CustomProviderValue;
        internal object DisposableResource;
        internal bool OptionFlag14;
        internal bool OptionFlag15;
        internal bool OptionFlag16;
        internal string SettingText05;
        internal string SettingText06;
        internal bool OptionFlag17;
        internal bool OptionFlag18;
        internal bool OptionFlag19;
        internal bool OptionFlag20;
        internal bool OptionFlag21;
        internal bool OptionFlag22;
        internal bool OptionFlag23;
        internal bool OptionFlag24;
        internal bool OptionFlag25;
        internal bool OptionFlag26;
        internal bool OptionFlag27;
        internal bool OptionFlag28;
        internal bool OptionFlag29;
        internal bool OptionFlag30;
        internal bool OptionFlag31;
        internal bool OptionFlag32;
        internal bool OptionFlag33;
        internal Action<BulkOperation> BulkOperationCallback;
        internal bool OptionFlag34;
        internal bool OptionFlag35;
        internal bool OptionFlag36;
        private Dictionary<string, BulkPropertyResolver> mappingsByName;
        private Action<IEntityType, int> entityTypeCallback;
        private Dictionary<string, string> columnNameMap;
        internal bool OptionFlag37;
        internal bool OptionFlag38;
        internal bool OptionFlag39;
        internal bool OptionFlag40;
        internal ExplicitValueResolutionMode ExplicitValueMode;
        internal bool OptionFlag41;
        internal Action<BatchDelete> BatchDeleteCallback;
        internal Action<BatchUpdate> BatchUpdateCallback;
        internal bool OptionFlag42;
        internal DbContext ContextForBulk;
        private bool contextFlag;
        private DbContext ContextPrimary;
        private DbContext ContextSecondary;
        private SavingSelector SavingSelectorValue;
        internal List<ModificationCommand> InsertCommands;
        internal List<ModificationCommand> UpdateCommands;
        internal Func<DbContext, DbContext> ContextFactory2;
        internal object SyncRoot;
        internal bool OptionFlag43;
        internal ErrorModeType ErrorModeValue;
        internal List<BulkOperationError> ErrorList;
        internal Action<BulkOperation> PreOperationCallback;
        internal Action<BulkOperation> PostOperationCallback;
        internal Action<BulkOperation> FinalOperationCallback;
        internal bool OptionFlag44;
        private bool errorFlag;
        internal string InsertNotMatchedAndFormulaValue;
        internal string MergeNotMatchedAndFormulaValue;
        internal string SettingText09;
        internal string MergeMatchedAndFormulaValue;
        internal string SettingText11;
        internal string SettingText12;
        internal string DeleteMatchedAndFormulaValue;
        internal string SettingText14;
        internal string MergePrimaryKeyAndFormulaValue;
        internal string InsertPrimaryKeyAndFormulaValue;
        internal string DeletePrimaryKeyAndFormulaValue;
        internal string SettingText18;
        internal string SettingText19;
        internal string ColumnSynchronizeDeleteKeySubsetFormulaValue;
        internal string QueryFilterPrimaryKeyAndFormulaValue;
        internal string SettingText22;
        internal string SettingText23;
        internal string SettingText24;
        internal string DeleteStagingTableFilterFormulaValue;
        internal string SettingText26;
        internal string SettingText27;
        internal Type TargetType;
        internal Action<string> LogCallback;
        internal Action<string> LogAction;
        internal StringBuilder LogDumpBuffer;
        internal bool LogDumpEnabled;
        internal Stopwatch SqlStopwatch;
        internal Action<object, StringBuilder> LogExecutingHandler;
        internal Action<object, StringBuilder> LogExecutedHandler;
        internal bool OptionFlag46;
        internal bool MergeUpdateIgnored;
        internal bool MergeInsertIgnored;
        internal IEqualityComparer<object> EqualityComparer;
        internal bool OptionFlag49;
        internal bool MySqlLockingDisabled;
        internal bool GlobalSequenceIndexEnabled;
        internal string OracleInsertHintSql;
        internal string OracleUpdateHintSql;
        internal string OracleDeleteHintSql;
        internal string OracleSelectInsertHintSql;
        internal string OracleMergeInsertHintSql;
        internal string OracleMergeUpdateHintSql;
        private bool errorFlagTwo;
        internal int CounterA;
        internal int CounterB;
        internal bool OptionFlag52;
        internal bool DisableSpecializedCastFlag;
        internal bool ConflictDoNothingFlag;
        internal bool OptionFlag55;
        internal bool InformationSchemaFlag;
        internal bool OptionFlag57;
        internal TimeSpan BinaryImportTimeoutValue;
        internal bool OptionFlag58;
        internal bool MergeUpdateFlag;
        internal bool OptionFlag60;
        private bool flagSixtyOne;
        internal bool DuplicateKeysFlag;
        internal bool OptionFlag63;
        internal bool InsertIfNotExistsFlag;
        internal bool OptionFlag65;
        internal ProviderType ProviderKind;
        internal Assembly ProviderAssembly2;
        internal ResolutionType ResolutionKind;
        internal bool? NullableFlag01;
        internal bool InformationSchemaCacheFlag;
        internal bool OptionFlag67;
        internal bool? NullableFlag02;
        internal bool OptionFlag68;
        internal bool OptionFlag69;
        internal bool OptionFlag70;
        internal bool OptionFlag71;
        internal bool OptionFlag72;
        internal bool OptionFlag73;
        internal bool OptionFlag74;
        internal bool OptionFlag75;
        internal bool OptionFlag76;
        internal bool OptionFlag77;
        internal bool OptionFlag78;
        internal bool OptionFlag79;
        internal bool NoDuplicateKeyFlag;
        internal bool ClusteredIndexFlag;
        internal string SettingText34;
        internal string SettingText35;
        internal int? NullableCount;
        internal bool? NullableFlag03;
        internal int CounterC;
        internal int CounterD;
        internal string SettingText36;
        internal string SettingText37;
        internal bool OptionFlag82;
        internal bool OptionFlag83;
        internal bool OptionFlag84;
        internal string SettingText38;
        internal bool OptionFlag85;
        internal bool OptionFlag86;
        internal bool OptionFlag87;
        internal bool OptionFlag88;
        /// <summary>
        /// Read with ActiveTransaction when deciding how the operation uses transactions.
        /// LoadFromOperation overwrites ActiveTransaction with the operation's transaction.
        /// </summary>
        internal InternalTransactionType TransactionMode;
        /// <summary>
        /// This is set from the operation after the run and not through any setter, so it records
        /// which transaction the operation actually used.
        /// </summary>
        internal DbTransaction ActiveTransaction;
        internal int CounterE;
        internal TimeSpan Delay;
        internal bool OptionFlag89;
        internal bool OptionFlag90;
        internal bool OptionFlag91;
        internal bool OptionFlag92;

        /// <summary>
        /// Gets or sets a value indicating whether to use the internal transaction.
        /// By default, this property is set to true unless a transaction is provided.
        /// </summary>
        /// <value>
        /// <c>true</c> if  to use the internal transaction; otherwise, <c>false</c>.
        /// </value>
        public bool UseInternalTransaction { get => UseInternalTransactionValue; set
            {
                UseInternalTransactionValue = value;
                // The value is recorded as a callback so it can be replayed on the BulkOperation
                // later. Each assignment appends another callback and nothing is ever removed, so
                // setting the property twice queues both values; replayed in order, the last one
                // wins on the operation.
                Callbacks.Add((bulkOperation) => bulkOperation.UseInternalTransaction = value);
            }
        }

        /// <summary>
        /// Gets or sets the origin context used to represent the origin <see cref="DbContext"/>.
        /// This property is mainly used for mock the context.
        /// You must update the <see cref="DbContext"/> value in case of mock so it reflects the mock context.
        /// </summary>
        /// <value>
        /// The origin context.
        /// </value>
        public DbContext OriginalContext { get => OriginalDbContext; set {
                OriginalDbContext = value;
                // The replay target is the operation's DbContext property, so a mocked context
                // assigned here replaces the context the operation runs against, not just the one
                // stored on these options.
                Callbacks.Add((bulkOperation) => bulkOperation.OriginalContext = value);
            } }

        /// <summary>
        /// The check compares the exact runtime type, so any derived options class is rejected,
        /// generic or not. Call this where the non generic options are required before their
        /// settings are trusted.
        /// </summary>
        internal void EnsureNonGenericOptions() { if (GetType() != typeof(BulkOperationOptions)) throw new Exception("Oops! A 'BulkOperationOptions<T>' or 'EntityBulkOperationOptions<T>' has been provided when a non generic type was expected such as 'BulkOperationOptions'. " + ExceptionMessage.PleaseReportTheIssue30()); }

        /// <summary>
        /// This is an alias for PostProcessors, so both names read and write the same list.
        /// Assigning a new list replaces every change recorded so far, and assigning null makes the
        /// next property setter throw when it calls Add.
        /// </summary>
        internal List<Action<BulkOperation>> Callbacks { get => PostProcessors; set => PostProcessors = value; }

        /// <summary>
        /// Returns a delegate bound to this instance's InvokeConfiguration, so whatever that method
        /// applies reflects the options as they are when the delegate runs, not when it is created.
        /// </summary>
        internal Action<BulkOperation> CreateCoreCallback() { return InvokeConfiguration;

        }

        /// <summary>
        /// Releases all resource used by the
        /// <see cref="T:GarbeNia.BulkOperationOptions" />
        /// object.
        /// </summary>
        /// <remarks>
        /// Call <see cref="M:GarbeNia.BulkOperationOptions.Dispose" />
        /// when you are finished using the
        /// <see cref="T:GarbeNia.BulkOperationOptions" />
        /// . The <see cref="M:GarbeNia.BulkOperationOptions.Dispose" />
        /// method leaves the
        /// <see cref="T:GarbeNia.BulkOperationOptions" />
        /// in an unusable state.
        /// After calling <see cref="M:GarbeNia.BulkOperationOptions.Dispose" />
        /// , you must
        /// release all references to the
        /// <see cref="T:GarbeNia.BulkOperationOptions" />
        /// so the garbage collector can reclaim the memory that the
        /// <see cref="T:GarbeNia.BulkOperationOptions" />
        /// was occupying.
        /// </remarks>
        public void Dispose()
        {
            // This only drops the reference held in DisposableResource. It does not dispose that
            // object or touch the connection, transaction or contexts, and calling it more than
            // once has the same effect as calling it once.
            DisposableResource = null;
        }

        /// <summary>
        /// This copies state in the opposite direction to the callbacks, from the operation back to
        /// these options once it has run. It assigns the fields directly, so nothing is appended to
        /// Callbacks and AuditEntriesSet is left unchanged.
        /// </summary>
        internal void LoadFromOperation(BulkOperation bulkOperation)
        {
            // The list reference itself is shared with the operation rather than copied, so later
            // changes made through either object are visible through the other.
            AuditEntryList = bulkOperation.AuditEntries;
            ActiveTransaction = bulkOperation.Transaction;
            AuditModeValue = bulkOperation.AuditMode;
            LogAction = bulkOperation.Log;
            ProviderKind = bulkOperation.Provider;
            ResultInfoStore = bulkOperation.ResultInfo;
            // Errors, LogDump and the stopwatch are shared by reference in the same way. A caller
            // reading them after the run sees exactly what the operation filled in.
            ErrorList = bulkOperation.Errors;
            LogDumpBuffer = bulkOperation.LogDump;
            SqlStopwatch = bulkOperation.StopwatchForSqlExecutingTime;
        }

        /// <summary>
        /// Any one of the three settings is enough to require the rows affected check. With
        /// auditing on, for example, it is required even when the other two flags are false.
        /// </summary>
        internal bool RequiresRowsAffectedCheck => UseAuditFlag || OptionFlag67 || ForceRowsAffectedValidation;

        /// <summary>
        /// Gets or sets a value indicating whether to use the audit.
        /// </summary>
        /// <value>
        /// <c>true</c> if  to use the audit; otherwise, <c>false</c>. Default to false.
        /// </value>
        public bool UseAudit { get => UseAuditFlag; set { UseAuditFlag = value; Callbacks.Add((bulkOperation) => bulkOperation.UseAudit= value); } }

        /// <summary>
        /// Gets or sets a value indicating whether to use the AuditMode.
        /// </summary>
        /// <value>
        /// <see cref="AuditModeType"/> value. Default to Insert|Audit.
        /// </value>
        public AuditModeType AuditMode { get => AuditModeValue; set { AuditModeValue = value; Callbacks.Add((bulkOperation) => bulkOperation.AuditMode= value); } }

        /// <summary>
        /// Gets or sets the audit entries.
        /// </summary>
        /// <value>
        /// List of <see cref="AuditEntry" />.
        /// </value>
        public List<AuditEntry> AuditEntries { get => AuditEntryList; set { AuditEntryList = value; AuditEntriesSet = true; Callbacks.Add((bulkOperation) => bulkOperation.AuditEntries = value); } }

        /// <summary>
        /// Gets or sets the automatic map value.
        /// </summary>
        /// <value>
        /// The automatic map value.
        /// </value>
        public AutoMapType AutoMap { get => AutoMapValue; set { AutoMapValue = value; Callbacks.Add((bulkOperation) => bulkOperation.AutoMap = value); } }

        /// <summary>
        /// Gets or sets the name of the automatic map key.
        /// This value override any auto mapping key detection on the property and <see cref="AutoMap" /> type.
        /// </summary>
        /// <value>
        /// The name of the automatic map key. Value can be null or empty to ignore it.
        /// </value>
        public string AutoMapKeyName { get => AutoMapKeyNameValue; set { AutoMapKeyNameValue = value; Callbacks.Add((bulkOperation) => bulkOperation.AutoMapKeyName = value); } }

        /// <summary>
        /// Gets or sets the name of the automatic map identity.
        /// </summary>
        /// <value>
        /// The name of the automatic map identity. Value can be null or empty to ignore it.
        /// </value>
        public string AutoMapIdentityName { get => AutoMapIdentityNameValue; set { AutoMapIdentityNameValue = value; Callbacks.Add((bulkOperation) => bulkOperation.AutoMapIdentityName = value); } }

        /// <summary>
        /// Gets or sets the automatic key expression.
        /// </summary>
        /// <value>
        /// The automatic key expression.
        /// </value>
        public Expression<Func<object, object>> AutoMapKeyExpression { get => (Expression<Func<object, object>>)AutoMapKeyExpressionValue; set { AutoMapKeyExpressionValue = value; Callbacks.Add((bulkOperation) => bulkOperation.AutoMapKeyExpression = value); } }

        /// <summary>
        /// Gets or sets the automatic identity expression.
        /// </summary>
        /// <value>
        /// The automatic identity expression.
        /// </value>
        public Expression<Func<object, object>> AutoMapIdentityExpression { get => (Expression<Func<object, object>>)AutoMapIdentityExpressionValue; set { AutoMapIdentityExpressionValue = value; Callbacks.Add((bulkOperation) => bulkOperation.AutoMapIdentityExpression = value); } }

        /// <summary>
        /// Gets or sets the automatic map value factory.
        /// </summary>
        /// <value>
        /// The automatic map value factory.
        /// </value>
        public Func<string, object, object> AutoMapValueFactory { get => AutoMapValueFactoryValue; set { AutoMapValueFactoryValue = value; Callbacks.Add((bulkOperation) => bulkOperation.AutoMapValueFactory = value); } }

        /// <summary>
        /// Gets or sets the automatic map column builder.
        /// </summary>
        /// <value>
        /// The automatic map column builder.
        /// </value>
        public Action<string, ColumnMapping> AutoMapColumnBuilder { get => AutoMapColumnBuilderValue; set { AutoMapColumnBuilderValue = value; Callbacks.Add((bulkOperation) => bulkOperation.AutoMapColumnBuilder = value); } }
    }
}
