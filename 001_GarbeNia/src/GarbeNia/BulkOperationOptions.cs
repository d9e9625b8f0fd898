/*
 * Holds the configuration for one bulk operation: a large set of internal fields, part of which is
 * exposed through public properties whose setters both store the value and queue a replay of it.
 * Each such setter appends a closure to Callbacks that writes the same captured value onto a
 * BulkOperation, so the recorded choices can be applied later by running that list against an
 * operation. LoadFromOperation goes the other way. It pulls audit, transaction, logging, provider,
 * result and error state back from an operation into the fields, and queues nothing. Callbacks
 * must already hold a list before any public setter runs, and Dispose only clears the data source
 * reference.
 */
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
        /// Backing field for OriginalContext. Writing it directly, rather than through the
        /// property, stores the context here but queues no callback, so a BulkOperation fed from
        /// Callbacks would not receive it.
        /// </summary>
        internal DbContext OriginalDbContext;
        /// <summary>
        /// Written in two places: by the AuditEntries setter and by LoadFromOperation. Only the
        /// setter also raises AuditEntriesSet, so the two paths leave different state behind.
        /// </summary>
        internal List<AuditEntry> AuditEntryList;
        internal AuditModeType AuditModeValue;
        /// <summary>
        /// Backing field for UseAudit, and one of the three inputs read by
        /// RequiresRowsAffectedCheck; setting it true alone is enough to make that check true.
        /// </summary>
        internal bool UseAuditFlag;
        /// <summary>
        /// Turns true on any assignment to AuditEntries, including an assignment of null, and
        /// nothing shown resets it. It records that the caller chose a list, which testing
        /// AuditEntryList for null cannot tell, since null may itself be the caller's choice.
        /// </summary>
        internal bool AuditEntriesSet;
        internal AutoMapType AutoMapValue;
        internal string AutoMapKeyNameValue;
        internal string AutoMapIdentityNameValue;
        /// <summary>
        /// Stored as a plain LambdaExpression, but the AutoMapKeyExpression getter casts it to
        /// Expression&lt;Func&lt;object, object&gt;&gt;. Anything written here directly must be of
        /// that exact type or the getter throws InvalidCastException; null passes the cast and
        /// comes back as null.
        /// </summary>
        internal LambdaExpression AutoMapKeyExpressionValue;
        /// <summary>
        /// Same rule as the key expression above: the AutoMapIdentityExpression getter casts this
        /// back to Expression&lt;Func&lt;object, object&gt;&gt;, so a lambda of any other delegate
        /// type stored here makes that getter throw.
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
        /// <summary>
        /// LambdaExpression is the common base of every Expression&lt;TDelegate&gt;, so each of
        /// these fields can hold a selector over any entity type. A typed getter needs a cast to
        /// read one back, as the auto-map expression properties show.
        /// </summary>
        internal LambdaExpression ColumnAddOrUpdateInputExpressionValue;
        internal LambdaExpression ColumnAddOrUpdateInputOutputExpressionValue;
        internal LambdaExpression ColumnAddOrUpdateOutputExpressionValue;
        internal LambdaExpression QueryFilterPrimaryKeyExpressionValue;
        internal LambdaExpression ColumnInputExpressionValue;
        internal LambdaExpression ColumnInputOutputExpressionValue;
        internal LambdaExpression ColumnOutputExpressionValue;
        internal LambdaExpression ColumnPrimaryKeyExpressionValue;
        internal LambdaExpression ColumnSynchronizeDeleteKeySubsetExpressionValue;
        internal LambdaExpression IgnoreColumnOutputExpressionValue;
        internal LambdaExpression IgnoreOnMergeInsertExpressionValue;
        internal LambdaExpression IgnoreOnMergeUpdateExpressionValue;
        internal LambdaExpression IgnoreOnSynchronizeInsertExpressionValue;
        internal LambdaExpression IgnoreOnSynchronizeUpdateExpressionValue;
        internal LambdaExpression IgnoreOnInsertExpressionValue;
        internal LambdaExpression IgnoreOnUpdateExpressionValue;
        internal LambdaExpression MergeMatchedAndConditionExpressionValue;
        internal LambdaExpression MergeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression UpdateMatchedAndConditionExpressionValue;
        internal LambdaExpression UpdateMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression DeleteMatchedAndConditionLambda;
        internal LambdaExpression DeleteMatchedAndOneNotLambda;
        internal LambdaExpression SynchronizeMatchedAndConditionExpressionValue;
        internal LambdaExpression SynchronizeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression IgnoreOnMergeMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreOnMergeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression IgnoreOnDeleteMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression IgnoreOnUpdateMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression CoalesceOnMergeUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnMergeUpdateLambda;
        internal LambdaExpression CoalesceOnSynchronizeUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnSynchronizeUpdateLambda;
        internal LambdaExpression CoalesceOnUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnUpdateExpressionValue;
        internal LambdaExpression OnMergeUpdateInputExpressionValue;
        internal LambdaExpression OnMergeInsertInputExpressionValue;
        internal LambdaExpression OnSynchronizeUpdateInputExpressionValue;
        internal LambdaExpression OnSynchronizeInsertInputExpressionValue;
        internal LambdaExpression columnStagingTableFormulaExpression;
        /// <summary>
        /// Unlike the expression and name-list fields around it, this list has a type of its own,
        /// BasicColumnMapping, so its entries carry more than a column name.
        /// </summary>
        internal List<BasicColumnMapping> BasicColumnMappings;
        internal IEnumerable<object> ObjectValues;
        internal bool OnMergeUpdateUseCoalesceValue;
        internal bool OnMergeUpdateUseCoalesceDestinationValue;
        internal bool OnUpdateUseCoalesceValue;
        internal bool OnUpdateUseCoalesceDestinationValue;
        internal bool OnSynchronizeUpdateUseCoalesceValue;
        internal bool OnSynchronizeUpdateUseCoalesceDestinationValue;
        internal bool MatchNamesWithUnderscoresValue;
        /// <summary>
        /// A delegate from one string to another, so whatever it holds is applied per name at call
        /// time rather than stored as a fixed table like columnNameMap below.
        /// </summary>
        internal Func<string, string> ColumnNameConverter;
        internal bool UseSmartMatchNamesValue;
        /// <summary>
        /// Each of these string lists sits beside a LambdaExpression field of matching name,
        /// holding names as plain strings where the field above holds an expression.
        /// </summary>
        internal List<string> ColumnInputNamesValue;
        internal List<string> ColumnInputOutputNamesValue;
        internal List<string> ColumnOutputNamesValue;
        internal List<string> ColumnAddOrUpdateInputNamesValue;
        internal List<string> ColumnAddOrUpdateInputOutputNamesValue;
        internal List<string> ColumnAddOrUpdateOutputNamesValue;
        internal List<string> QueryFilterPrimaryKeyNamesValue;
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
        internal List<string> CoalesceOnMergeUpdateNamesValue;
        internal List<string> CoalesceDestinationOnMergeUpdateNamesValue;
        internal List<string> CoalesceOnSynchronizeUpdateNamesValue;
        internal List<string> CoalesceDestinationOnSynchronizeUpdateNamesValue;
        internal List<string> CoalesceOnUpdateNamesValue;
        internal List<string> CoalesceDestinationOnUpdateNamesValue;
        internal List<string> OnMergeUpdateInputNamesValue;
        internal List<string> OnMergeInsertInputNamesValue;
        internal List<string> OnSynchronizeUpdateInputNamesValue;
        internal List<string> OnSynchronizeInsertInputNamesValue;
        internal List<string> ColumnStagingTableFormulaNamesValue;
        internal List<string> IgnoreColumnOutputNamesValue;
        internal List<string> NameList44;
        internal bool OptionFlag09;
        internal bool AddRowIndexEnabled;
        internal string CommandPrefixText;
        internal string CommandSuffixText;
        internal bool OptionFlag11;
        internal bool UseCompileValue;
        internal bool EnableConcurrencyForBulkOperationValue;
        /// <summary>
        /// Holds a ready DbConnection instance, while ConnectionFactoryValue on the next line holds
        /// a Func that returns one. The two are separate fields, so both can be set at once.
        /// </summary>
        internal DbConnection _connection;
        internal Func<DbConnection> ConnectionFactoryValue;
        internal string ConnectionNameValue;
        internal string ConnectionStringValue;
        internal CustomProvider CustomProviderValue;
        /// <summary>
        /// The only field Dispose touches: it is set to null there, so any read of it after Dispose
        /// sees null.
        /// </summary>
        internal object DataSourceValue;
        internal bool Debug1Value;
        internal bool OptionFlag15;
        internal bool DisableDotCheckForEscapeTableNameValue;
        internal string DestinationTableNameValue;
        internal string DestinationSchemaNameValue;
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
        internal bool IncludeGraphValue;
        internal Action<BulkOperation> IncludeGraphOperationBuilderValue;
        internal bool LoadLazyNavigationsValue;
        internal bool UseLegacyBatchOperationValue;
        internal bool LegacyIncludeGraphValue;
        private Dictionary<string, BulkPropertyResolver> mappingsByName;
        private Action<IEntityType, int> entityTypeCallback;
        private Dictionary<string, string> columnNameMap;
        internal bool OptionFlag37;
        internal bool DisableColumnPrimaryKeyAutoInputValue;
        internal bool DisableGetShadowValueFromTrackingValue;
        internal bool InternalDisableSetUsedValueForForeignKeyValue;
        internal ExplicitValueResolutionMode ExplicitValueMode;
        internal bool DisableValueGeneratedValue;
        internal Action<BatchDelete> BatchDeleteCallback;
        internal Action<BatchUpdate> BatchUpdateCallback;
        internal bool IsEFCoreInMemoryValue;
        internal DbContext ContextForBulk;
        private bool StagingEnabledValue;
        private DbContext StagingContextValue;
        private DbContext TransactionContextValue;
        private SavingSelector SavingSelectorValue;
        internal List<ModificationCommand> InsertCommands;
        internal List<ModificationCommand> UpdateCommands;
        internal Func<DbContext, DbContext> ContextFactoryValue;
        internal object PostConfigurationValue;
        internal bool UseStreamValue;
        /// <summary>
        /// Kept separate from ErrorList below. LoadFromOperation refreshes ErrorList from the
        /// operation but never writes this mode value back.
        /// </summary>
        internal ErrorModeType ErrorModeValue;
        /// <summary>
        /// Replaced by LoadFromOperation with whatever bulkOperation.Errors returns, so after that
        /// call it reflects the operation's errors rather than any list assigned earlier.
        /// </summary>
        internal List<BulkOperationError> ErrorList;
        internal Action<BulkOperation> BulkOperationExecutedValue;
        internal Action<BulkOperation> BulkOperationExecutingValue;
        internal Action<BulkOperation> DeleteFromQueryExecutedValue;
        internal bool ForceRowsAffectedValidationValue;
        private bool SkipRowsAffectedCheckValue;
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
        internal string QueryFilterPrimaryKeyAndFormulaValue;
        internal string MergeStagingTableFilterFormulaValue;
        internal string InsertStagingTableFilterFormulaValue;
        internal string UpdateStagingTableFilterFormulaValue;
        internal string DeleteStagingTableFilterFormulaValue;
        internal string SynchronizeDeleteDestinationTableFilterFormulaValue;
        internal string SynchronizeSoftDeleteFormulaValue;
        internal Type TargetType;
        /// <summary>
        /// Not touched by LoadFromOperation, which writes LogAction instead. The two delegate
        /// fields can therefore hold different values at the same time.
        /// </summary>
        internal Action<string> LogCallback;
        /// <summary>
        /// Overwritten by LoadFromOperation with bulkOperation.Log. That includes null, if the
        /// operation has no log delegate.
        /// </summary>
        internal Action<string> LogAction;
        /// <summary>
        /// Refreshed from bulkOperation.LogDump by LoadFromOperation, next to the SqlStopwatch
        /// field below; LogDumpEnabled is not changed by that call.
        /// </summary>
        internal StringBuilder LogDumpBuffer;
        internal bool LogDumpEnabled;
        /// <summary>
        /// Refreshed from bulkOperation.StopwatchForSqlExecutingTime in LoadFromOperation.
        /// UseStopwatchForSqlExecutingTimeValue is a separate field that the call leaves alone.
        /// </summary>
        internal Stopwatch SqlStopwatch;
        internal Action<object, StringBuilder> LogExecutingHandler;
        internal Action<object, StringBuilder> LogExecutedHandler;
        internal bool UseStopwatchForSqlExecutingTimeValue;
        internal bool MergeUpdateIgnored;
        internal bool MergeInsertIgnored;
        internal IEqualityComparer<object> EqualityComparer;
        internal bool TestExecuteAsyncValue;
        internal bool MySqlLockingDisabled;
        internal bool GlobalSequenceIndexEnabled;
        internal string OracleInsertHintSql;
        internal string OracleUpdateHintSql;
        internal string OracleDeleteHintSql;
        internal string OracleSelectInsertHintSql;
        internal string OracleMergeInsertHintSql;
        internal string OracleMergeUpdateHintSql;
        private bool ForceSelectOutputValue;
        internal int ParallelMinBatchValue;
        internal int ParallelMinRecordValue;
        internal bool UseParallelValue;
        internal bool DisableSpecializedCastFlag;
        internal bool ConflictDoNothingFlag;
        internal bool UsePostgreSqlTimeZoneValue;
        internal bool InformationSchemaFlag;
        internal bool UsePostgreSqlUnprepareValue;
        internal TimeSpan BinaryImportTimeoutValue;
        internal bool UsePostgreSqlInsertOverridingSystemValueValue;
        internal bool MergeUpdateFlag;
        internal bool UsePostgreSqlInsertOverridingUserValueValue;
        private bool BulkModeEnabledValue;
        internal bool DuplicateKeysFlag;
        internal bool AllowUpdatePrimaryKeysValue;
        internal bool InsertIfNotExistsFlag;
        internal bool DisablePrimaryKeyNullCheckValue;
        /// <summary>
        /// Taken from bulkOperation.Provider when LoadFromOperation runs, replacing any value
        /// stored before.
        /// </summary>
        internal ProviderType ProviderKind;
        internal Assembly ProviderAssemblyValue;
        internal ResolutionType ResolutionKind;
        /// <summary>
        /// Nullable, so it holds three states: null, true and false. Null is not the same as false,
        /// and a plain boolean test on it will not compile without handling null.
        /// </summary>
        internal bool? ForceTriggerResolutionValue;
        internal bool InformationSchemaCacheFlag;
        internal bool UseRowsAffectedValue;
        /// <summary>
        /// Also a three-state bool?, so readers must tell null apart from false rather than treat
        /// an unset value as off.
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
        internal bool NoDuplicateKeyFlag;
        internal bool ClusteredIndexFlag;
        internal string TemporaryTableAppendSqlValue;
        internal string QueryHintValue;
        /// <summary>
        /// An int? rather than an int, so "no value" (null) is kept apart from zero.
        /// </summary>
        internal int? SqlBulkCopyOptionsValue;
        internal bool? NullableFlag03;
        internal int TemporaryTableBatchByTableValue;
        internal int TemporaryTableInsertBatchSizeValue;
        internal string SettingText36;
        internal string TableHintSqlValue;
        internal bool UseTableLockValue;
        internal bool UsePermanentTableValue;
        internal bool TemporaryTableUseSameNameValue;
        internal string TemporaryTableNameValue;
        internal bool TemporaryTablePersistValue;
        internal bool TemporaryTableIsMemoryValue;
        internal bool TemporaryTableCreateValue;
        internal bool TemporaryTableCreateAndDropValue;
        /// <summary>
        /// Separate from ActiveTransaction below; LoadFromOperation refreshes the transaction
        /// object but never this mode.
        /// </summary>
        internal InternalTransactionType TransactionMode;
        /// <summary>
        /// Set from bulkOperation.Transaction in LoadFromOperation. It is the only transaction
        /// field that call touches.
        /// </summary>
        internal DbTransaction ActiveTransaction;
        internal int RetryCountValue;
        internal TimeSpan RetryIntervalValue;
        internal bool UnsafeModeValue;
        internal bool OptionFlag90;
        internal bool ValidateAllSourceMappedValue;
        internal bool ValidateAllDestinationMappedValue;

        /// <summary>
        /// Gets or sets a value indicating whether to use the internal transaction.
        /// By default, this property is set to true unless a transaction is provided.
        /// </summary>
        /// <value>
        /// <c>true</c> if  to use the internal transaction; otherwise, <c>false</c>.
        /// </value>
        public bool UseInternalTransaction { get => UseInternalTransactionValue; set
            {
                // The field is written before the callback is queued, so the getter reflects the
                // new value at once, even if the callbacks never run.
                UseInternalTransactionValue = value;
                // The lambda captures the setter's value, not the field. Each queued entry
                // therefore keeps the value it was set with: setting true then false leaves two
                // entries, which apply true and then false when run in list order. Add throws
                // NullReferenceException if Callbacks is still null at this point.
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
                // Same store-then-queue pattern as UseInternalTransaction. Every assignment, even
                // one that repeats the same context, adds one more entry to Callbacks.
                OriginalDbContext = value;
                // The queued lambda sets bulkOperation.OriginalContext to the captured context, so
                // swapping in a mock context twice leaves two replays, the later one last in the
                // list.
                Callbacks.Add((bulkOperation) => bulkOperation.OriginalContext = value);
            } }

        /// <summary>
        /// Compares the exact runtime type, not assignability. An instance of any derived class
        /// throws here, not only the generic option types the message names. For example, a
        /// subclass instance makes GetType() return that subclass, the comparison fails, and the
        /// exception is raised before any option is read.
        /// </summary>
        internal void EnsureNonGenericOptions() { if (GetType() != typeof(BulkOperationOptions)) throw new Exception("Oops! A 'BulkOperationOptions<T>' or 'EntityBulkOperationOptions<T>' has been provided when a non generic type was expected such as 'BulkOperationOptions'. " + ExceptionMessage.PleaseReportTheIssue30()); }

        /// <summary>
        /// An alias: get and set both go straight to PostProcessors, so assigning a new list here
        /// replaces the list every setter appends to, and earlier entries are no longer reached
        /// through either name.
        /// </summary>
        internal List<Action<BulkOperation>> Callbacks { get => PostProcessors; set => PostProcessors = value; }

        /// <summary>
        /// Returns the InvokeConfiguration method group converted to an
        /// Action&lt;BulkOperation&gt;. Nothing runs here; the configuration code runs only when
        /// the caller invokes the returned delegate.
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
            // This only drops the reference held in DataSourceValue. It does not dispose that
            // object or touch the connection, transaction or contexts, and calling it more than
            // once has the same effect as calling it once.
            DataSourceValue = null;
        }

        /// <summary>
        /// Copies state from an operation back into this options object, the reverse of the
        /// Callbacks replay. It assigns backing fields directly, so no entries are appended to
        /// Callbacks. Going through properties such as AuditMode would have queued replays of
        /// values that came from the operation itself.
        /// </summary>
        internal void LoadFromOperation(BulkOperation bulkOperation)
        {
            // Assigns the field, not the AuditEntries property, so AuditEntriesSet stays as it was
            // and no callback is queued.
            AuditEntryList = bulkOperation.AuditEntries;
            ActiveTransaction = bulkOperation.Transaction;
            // Writing AuditModeValue directly, instead of the AuditMode property, keeps this copy
            // out of Callbacks.
            AuditModeValue = bulkOperation.AuditMode;
            // Fills LogAction, not LogCallback, so the two log delegates can diverge after this
            // call.
            LogAction = bulkOperation.Log;
            ProviderKind = bulkOperation.Provider;
            // ResultInfoStore is copied along with the other operation outputs, so results read
            // from this options object after the call come from bulkOperation.ResultInfo.
            ResultInfoStore = bulkOperation.ResultInfo;
            ErrorList = bulkOperation.Errors;
            LogDumpBuffer = bulkOperation.LogDump;
            SqlStopwatch = bulkOperation.StopwatchForSqlExecutingTime;
        }

        /// <summary>
        /// Recomputed on every read, with no caching, and true when any of the three flags is set.
        /// For example, with UseAudit false and UseRowsAffectedValue false, a true
        /// ForceRowsAffectedValidation alone yields true. Evaluation stops at the first true
        /// operand.
        /// </summary>
        internal bool RequiresRowsAffectedCheck => UseAuditFlag || UseRowsAffectedValue || ForceRowsAffectedValidation;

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
