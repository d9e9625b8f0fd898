/*
 * Defines one configurable bulk database operation and its public entry points. Each delete,
 * insert, merge, synchronize and update verb records its action kind, stores any given source in
 * DataSource2, then calls Execute. The DataTable overloads keep only rows in the requested
 * DataRowState before running. BulkSaveChanges runs insert, update and delete in turn on the same
 * instance. Async variants store the token and run the synchronous call on the thread pool, so
 * overlapping calls on one instance overwrite each other's ActionType and DataSource2.
 * ResolveTable turns connection and provider settings into the destination table description,
 * using a schema cache when allowed, and static helpers keep configured operations in
 * BulkOperationManager.Cache by key.
 */
namespace GarbeNia {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.Entity;
    using System.Diagnostics;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Runtime.Caching;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Z.EntityFramework.Extensions;

    /// <summary>
    /// Represents a bulk operation
    /// </summary>
    public partial class BulkOperation : IDisposable {
        private CancellationToken cancelToken;
        private bool isPrepared;
        private bool isExecuting;
        internal List<AuditEntry> AuditEntries2;
        internal AuditModeType AuditMode2;
        internal bool AuditDisabled;
        internal bool AppendAudit;
        internal bool UseTransaction;
        internal bool IsTempTableEnabled;
        private bool disposed;
        internal bool IsDeleteEnabled;
        internal bool KeepNulls;
        internal bool FireTriggers;
        internal bool CheckUniqueness;
        internal bool LockTable;
        internal bool SkipDefaults;
        internal TimeSpan Timeout;
        internal bool ShowProgress;
        internal bool ReturnIdentity;
        internal bool CheckConstraints;
        private bool hasRun;
        internal AutoMapType AutoMapMode;
        internal string IncludeColumnNames;
        internal string ExcludeColumnNames;
        internal LambdaExpression IncludeColumnSelector;
        internal LambdaExpression ExcludeColumnSelector;
        internal Func<string, object, object> ValueConverter;
        internal Action<string, ColumnMapping> ColumnMapper;
        internal int BatchDelayValue;
        internal int BatchSize2;
        internal int CommandTimeout;
        internal bool EnableStreaming;
        internal bool SkipExecution;
        internal List<BulkContext> ExtraMappings;
        internal CaseSensitiveType CaseSensitivity;
        internal bool MatchCase;
        internal List<string> ColumnList01;
        internal List<string> ColumnList02;
        internal List<string> ColumnList03;
        internal List<string> ColumnList04;
        internal List<string> ColumnList05;
        internal List<string> ColumnList06;
        internal List<string> ColumnList07;
        internal List<string> ColumnList08;
        internal List<string> ColumnList09;
        internal List<string> ColumnList10;
        internal List<string> ColumnList11;
        internal List<string> ColumnList12;
        internal List<string> ColumnList13;
        internal List<string> ColumnList14;
        internal List<string> ColumnList15;
        internal List<string> ColumnList16;
        internal List<string> ColumnList17;
        internal List<string> ColumnList18;
        internal List<string> ColumnList19;
        internal List<string> ColumnList20;
        internal List<string> ColumnList21;
        internal List<string> ColumnList22;
        internal List<string> ColumnList23;
        internal List<string> ColumnList24;
        internal List<string> ColumnList25;
        internal List<string> ColumnList26;
        internal List<string> ColumnList27;
        internal List<string> ColumnList28;
        internal List<string> ColumnList29;
        internal List<string> ColumnList30;
        internal List<string> ColumnList31;
        internal List<string> ColumnList32;
        internal List<string> ColumnList33;
        internal List<string> ColumnList34;
        internal List<string> ColumnList35;
        internal List<string> ColumnList36;
        internal List<string> ColumnList37;
        internal List<string> ColumnList38;
        internal List<string> ColumnList39;
        internal List<string> ColumnList40;
        internal bool IsFlagged;
        internal LambdaExpression ColumnInputExpression3;
        internal LambdaExpression ColumnInputOutputExpression2;
        internal LambdaExpression ColumnOutputExpression2;
        internal LambdaExpression ExpressionMap04;
        internal LambdaExpression ExpressionMap05;
        internal LambdaExpression ExpressionMap06;
        internal LambdaExpression ExpressionMap07;
        internal LambdaExpression ExpressionMap08;
        internal LambdaExpression ExpressionMap09;
        internal LambdaExpression ExpressionMap10;
        internal LambdaExpression DefaultColumnExpression;
        internal LambdaExpression ExpressionMap12;
        internal LambdaExpression ExpressionMap13;
        internal LambdaExpression ExpressionMap14;
        internal LambdaExpression ExpressionMap15;
        internal LambdaExpression ExpressionMap16;
        internal LambdaExpression ExpressionMap17;
        internal LambdaExpression ExpressionMap18;
        internal LambdaExpression ExpressionMap19;
        internal LambdaExpression ExpressionMap20;
        internal LambdaExpression ExpressionMap21;
        internal LambdaExpression ExpressionMap22;
        internal LambdaExpression ExpressionMap23;
        internal LambdaExpression ExpressionMap24;
        internal LambdaExpression ExpressionMap25;
        internal LambdaExpression ExpressionMap26;
        internal LambdaExpression ExpressionMap27;
        internal LambdaExpression ExpressionMap28;
        internal LambdaExpression ExpressionMap29;
        internal LambdaExpression ExpressionMap30;
        internal LambdaExpression ExpressionMap31;
        internal LambdaExpression ExpressionMap32;
        internal LambdaExpression ExpressionMap33;
        internal LambdaExpression ComputedColumnExpression;
        internal LambdaExpression ExpressionMap35;
        internal LambdaExpression ExpressionMap36;
        internal LambdaExpression ExpressionMap37;
        internal LambdaExpression ExpressionMap38;
        internal LambdaExpression ColumnInputExpression2;
        internal List<BasicColumnMapping> BasicMappings;
        internal IEnumerable<ColumnMappingBase> ExpressionMappings;
        internal IEnumerable<object> ObjectMappings;
        internal bool Option01;
        internal bool Option02;
        internal bool Option03;
        internal bool Option04;
        internal bool Option05;
        internal bool Option06;
        internal bool Option07;
        internal Func<string, string> NameTransform;
        internal Dictionary<string, GarbeNia.Internal.InformationSchema.Column> SourceColumns;
        internal Dictionary<string, GarbeNia.Internal.InformationSchema.Column> TargetColumns;
        internal HashSet<string> IgnoredNames;
        internal bool SkipValidation;
        internal bool SkipCache;
        internal string ConnectionStringName;
        internal string ProviderName;
        internal bool IsExecuted;
        internal bool IsEnabled;
        internal DbConnection Connection2;
        internal Func<DbConnection> ConnectionFactory2;
        internal string ConfiguredConnectionName;
        internal string ConnectionStringValue;
        internal CustomProvider Provider2;
        /// <summary>
        /// Source rows for the next run. The object overloads store the argument as given. The
        /// DataTable overloads store a List built from the filtered rows, so the set is fixed at
        /// call time: rows whose state changes afterwards are neither added nor dropped.
        /// </summary>
        internal object DataSource2;
        internal bool IsCopyEnabled;
        internal bool IsSetIdentity;
        internal bool HasOutput;
        internal string ObjectPrefix;
        internal string ObjectSuffix;
        internal bool RetryOnFailure;
        internal bool ReportErrors;
        internal bool CompressData;
        internal bool ReservedFlag1;
        internal bool LogSql;
        internal bool ReservedFlag2;
        internal bool TruncateFirst;
        public bool _isDapperPlus;
        public bool _isLinqToSql;
        internal bool IsBatched;
        internal bool IsParallel;
        internal bool IsOrdered;
        internal bool IsSerialized;
        internal bool IsLocked;
        internal bool IsRetryable;
        internal bool IsTrimmed;
        private bool isLoaded;
        internal bool IsTracked;
        internal Action<BulkOperation> BeforeAction;
        private Dictionary<string, string> columnAliases;
        internal bool IsAliased;
        internal bool ContinueOnError;
        internal Action<BatchDelete> OnBatchDelete;
        internal Action<BatchUpdate> OnBatchUpdate;
        internal Func<DbContext, DbContext> ContextSelector;
        public object _postConfiguration;
        internal bool IsConfigured;
        internal bool? ForceRecreate;
        public int _StreamSize;
        private Type targetType;
        internal bool IsStreamed;
        internal ErrorModeType ErrorMode;
        internal List<BulkOperationError> Errors;
        internal Action<BulkOperation> AfterExecute;
        internal Action<BulkOperation> BeforeExecute;
        internal Action<BulkOperation> OnCompleted;
        internal Action<BulkOperation> FinishedCallback;
        internal string TextValue01;
        internal string TextValue02;
        internal string TextValue03;
        internal string TextValue04;
        internal string TextValue05;
        internal string TextValue06;
        internal string TextValue07;
        internal string TextValue08;
        internal string TextValue09;
        internal string TextValue10;
        internal string TextValue11;
        internal string TextValue12;
        internal string TextValue13;
        internal string TextValue14;
        internal string TextValue15;
        internal string TextValue16;
        internal string TextValue17;
        internal string TextValue18;
        internal string TextValue19;
        internal string TextValue20;
        internal object CachedValue;
        internal object DefaultValue;
        internal bool IsDefaultSet;
        internal object ExtraData;
        internal Expression FilterExpression;
        internal Type EntityType;
        internal Action<string> LogWriter;
        internal Action<string> ErrorWriter;
        internal StringBuilder SqlBuilder;
        internal bool IsBuffering;
        internal Stopwatch SqlStopwatch;
        internal Action<object, StringBuilder> CommandLogWriter;
        internal bool IsSchemaQualified;
        internal bool IsQuoted;
        internal bool IsTrimmedNames;
        internal bool IsIdentityFirst;
        internal string ColumnPrefix;
        internal string ColumnSuffix;
        internal string DbPrefix;
        internal string DbSuffix;
        internal string BulkTableName;
        internal string BulkSchemaName;
        internal bool IsMapped;
        internal int RowCount;
        internal int ErrorCount;
        internal bool DisableMemorySource;
        internal bool HasComputed;
        internal bool ExcludePrimaryKeys;
        internal bool IsSynchronized;
        internal bool IsSequenced;
        internal ProviderType DatabaseProvider;
        internal Assembly ProviderAssembly;
        internal ResolutionType Resolution;
        internal bool? UseDefaultSchema;
        internal bool IsUpdating;
        internal bool IsInserting;
        internal bool? UseOutputClause;
        internal bool IsReadOnly2;
        internal bool IsPaged;
        internal bool IsTraced;
        internal bool IsCached;
        internal bool IsCompiled;
        internal bool IsSorted;
        internal bool IsDistinct;
        internal bool IsHinted;
        internal bool IsLocking;
        internal bool IsNoLock;
        internal bool IsRowLocked;
        internal bool IsTableLocked;
        internal bool IsMatched;
        internal bool IsBatchOnly;
        internal bool IsWriteBack;
        internal string HintText;
        internal string TagText;
        internal int? MaxRetries;
        internal bool? IsRetryEnabled;
        internal int TimeoutSeconds;
        internal int RetryDelay;
        internal string CollationName;
        internal string SortOrder;
        internal bool IsSkipped;
        internal bool IsTransactional;
        internal bool IsDryRun;
        internal string SequenceName;
        internal bool IsCaseFolded;
        internal bool IsFiltered;
        internal bool IsTruncated;
        internal string JournalName;
        internal bool IsJournaled;
        internal InternalTransactionType TransactionKind;
        internal DbTransaction ActiveTransaction;
        internal IsolationLevel? Isolation;
        internal int LockTimeout;
        internal TimeSpan Delay;
        internal bool IsAutoCommit;
        internal bool IsCommitted;
        internal bool IsRolledBack;
        internal bool IsSavepointed;
        /// <summary>
        /// Set by each public verb just before Execute. The value is never reset here, so it keeps
        /// the kind of the most recent call; after BulkSaveChanges it holds the last group that had
        /// rows.
        /// </summary>
        internal BulkOperationActionType ActionType;
        internal BulkSubsetOperationBase Escaper;
        internal bool IsPlanned;
        /// <summary>
        /// ResolveTable writes AllowSchemaLookup on this object and returns its Table, so it must
        /// already hold an instance when those steps run.
        /// </summary>
        internal BulkOperationContext Context;

        /// <summary>
        /// Builds the destination table description in a fixed order: name, then connection checks,
        /// then connection string and provider, then adapter and escaped name, then schema lookup.
        /// Each later step relies on what the earlier ones set, so reordering them can leave a step
        /// without its input.
        /// </summary>
        internal GarbeNia.Internal.InformationSchema.Table ResolveTable() {
            this.InitializeOperationState();

            // A destination name is derived only when none was given, so an explicitly set name is
            // never replaced. Validation at the next step runs on both paths, so a name that is
            // still missing or invalid is caught here.
            if (!this.HasDestinationName()) {
                this.ResolveDestinationTableName();
            }
            this.ValidateDestinationTableName();

            // Both connection checks run before any connection string or provider work, so
            // conflicting connection settings fail before a configured connection string is
            // loaded.
            this.ValidateConnectionNotNull();
            this.ValidateExclusiveConnection();
            // The connection source is checked only when UsesTransaction reports true; without a
            // transaction this check is skipped.
            if (this.UsesTransaction()) {
                this.ValidateConnectionSource();
            }

            // A named connection string is first checked for existence and then loaded. A provider
            // name is only looked at inside this branch, so it has no effect when no connection
            // string name is set.
            if (this.HasConnectionStringName()) {
                this.ValidateConnectionNameExists();
                this.LoadConnectionString();
                if (this.HasProviderName()) {
                    this.ResolveProviderFromName();
                }
            }

            // The open-state check applies only when a connection object is present; operations
            // that start from a connection string skip it.
            if (this.HasConnection()) {
                this.ValidateConnectionOpen();
            }

            // Provider fallback: an already resolved provider, for example one found from the
            // provider name above, is kept. Otherwise ResolveSqlServerProvider is used when a
            // connection string is set, and ResolveProvider when none is.
            if (!this.HasProvider()) {
                if (this.HasConnectionString()) {
                    this.ResolveSqlServerProvider();
                }
                else {
                    this.ResolveProvider();
                }
            }

            // Set before the adapter is created and before either schema path runs, so both the
            // cached and the live lookup see it enabled.
            this.Context.AllowSchemaLookup = true;

            // The adapter is created before the name is escaped, and the escaped name is produced
            // before the schema key is retrieved. The key is therefore built from the escaped
            // name.
            this.CreateProviderAdapter();
            this.EscapeDestinationName();
            this.RetrieveInformationSchemaKey();

            // A cache hit reads the table description stored under the key. A miss queries the
            // schema and then stores the result, so the next call with the same key and caching
            // allowed takes the first branch.
            if (this.TryUseCachedSchema()) {
                this.GetCachedInformationSchemaTable();
            }
            else {
                this.RetrieveInformationSchemaTable();
                this.CacheInformationSchemaTable();
            }

            // Whichever path ran, the result is what it left in Context.Table.
            return this.Context.Table;
        }

        /// <summary>
        /// Parameterless verbs reuse whatever DataSource2 already holds, for example a source set
        /// by an earlier call on the same instance.
        /// </summary>
        public virtual void BulkDelete() {
            this.ActionType = BulkOperationActionType.Delete;
            this.Execute();
        }

        public virtual void BulkDelete(object datasource) {
            this.DataSource2 = datasource;
            this.BulkDelete();
        }

        /// <summary>
        /// FilterRowsByState is materialised with ToList before the run begins, so DataSource2
        /// holds only rows in the given state at call time.
        /// </summary>
        public virtual void BulkDelete(DataTable datasource, DataRowState dataRowState) {
            this.DataSource2 = DataExtensions.FilterRowsByState(datasource, dataRowState).ToList();
            this.BulkDelete();
        }

        /// <summary>
        /// The token is stored on the caller's thread before the task starts, so the operation can
        /// read it. Task.Run uses it only to skip starting: if it is already cancelled, the task
        /// ends cancelled and BulkDelete never runs.
        /// </summary>
        public virtual Task BulkDeleteAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkDelete(), cancellationToken);
        }

        public virtual Task BulkDeleteAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkDelete(datasource), cancellationToken);
        }

        public virtual Task BulkDeleteAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkDelete(datasource, dataRowState), cancellationToken);
        }

        public virtual void BulkInsert() {
            this.ActionType = BulkOperationActionType.Insert;
            this.Execute();
        }

        public virtual void BulkInsert(object datasource) {
            this.DataSource2 = datasource;
            this.BulkInsert();
        }

        public virtual void BulkInsert(DataTable datasource, DataRowState dataRowState) {
            this.DataSource2 = DataExtensions.FilterRowsByState(datasource, dataRowState).ToList();
            this.BulkInsert();
        }

        public virtual Task BulkInsertAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkInsert(), cancellationToken);
        }

        public virtual Task BulkInsertAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkInsert(datasource), cancellationToken);
        }

        public virtual Task BulkInsertAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkInsert(datasource, dataRowState), cancellationToken);
        }

        public virtual void BulkMerge() {
            this.ActionType = BulkOperationActionType.Merge;
            this.Execute();
        }

        public virtual void BulkMerge(object datasource) {
            this.DataSource2 = datasource;
            this.BulkMerge();
        }

        public virtual void BulkMerge(DataTable datasource, DataRowState dataRowState) {
            this.DataSource2 = DataExtensions.FilterRowsByState(datasource, dataRowState).ToList();
            this.BulkMerge();
        }

        public virtual Task BulkMergeAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkMerge(), cancellationToken);
        }

        public virtual Task BulkMergeAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkMerge(datasource), cancellationToken);
        }

        public virtual Task BulkMergeAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkMerge(datasource, dataRowState), cancellationToken);
        }

        /// <summary>
        /// The three row groups are collected before any operation runs, so row states changed by
        /// the insert cannot move rows into the update or delete lists. The groups then run in
        /// order insert, update, delete, and an empty group is skipped. Example: two Added rows,
        /// zero Modified and one Deleted row give one BulkInsert with two rows and one BulkDelete
        /// with one row. Each call replaces DataSource2 and ActionType on this instance, and a
        /// failing call stops the later groups.
        /// </summary>
        public virtual void BulkSaveChanges(DataTable dt) {
            List<DataRow> addedRows = DataExtensions.FilterRowsByState(dt, DataRowState.Added).ToList();
            List<DataRow> modifiedRows = DataExtensions.FilterRowsByState(dt, DataRowState.Modified).ToList();
            List<DataRow> deletedRows = DataExtensions.FilterRowsByState(dt, DataRowState.Deleted).ToList();

            if (addedRows.Count > 0) {
                this.BulkInsert((object)addedRows);
            }
            if (modifiedRows.Count > 0) {
                this.BulkUpdate((object)modifiedRows);
            }
            if (deletedRows.Count > 0) {
                this.BulkDelete((object)deletedRows);
            }
        }

        /// <summary>
        /// All three groups run inside one thread-pool task, in the same order and with the same
        /// skipping as the synchronous method.
        /// </summary>
        public virtual Task BulkSaveChangesAsync(DataTable dt, CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkSaveChanges(dt), cancellationToken);
        }

        /// <summary>
        /// Unlike the other verbs, synchronize has no DataTable and DataRowState overload, so a
        /// filtered table must be passed through the object overload.
        /// </summary>
        public virtual void BulkSynchronize() {
            this.ActionType = BulkOperationActionType.Synchronize;
            this.Execute();
        }

        public virtual void BulkSynchronize(object datasource) {
            this.DataSource2 = datasource;
            this.BulkSynchronize();
        }

        public virtual Task BulkSynchronizeAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkSynchronize(), cancellationToken);
        }

        public virtual Task BulkSynchronizeAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkSynchronize(datasource), cancellationToken);
        }

        public virtual void BulkUpdate() {
            this.ActionType = BulkOperationActionType.Update;
            this.Execute();
        }

        public virtual void BulkUpdate(object datasource) {
            this.DataSource2 = datasource;
            this.BulkUpdate();
        }

        public virtual void BulkUpdate(DataTable datasource, DataRowState dataRowState) {
            this.DataSource2 = DataExtensions.FilterRowsByState(datasource, dataRowState).ToList();
            this.BulkUpdate();
        }

        public virtual Task BulkUpdateAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkUpdate(), cancellationToken);
        }

        public virtual Task BulkUpdateAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkUpdate(datasource), cancellationToken);
        }

        public virtual Task BulkUpdateAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken)) {
            this.OperationCancellationToken = cancellationToken;
            return Task.Run(() => this.BulkUpdate(datasource, dataRowState), cancellationToken);
        }

        /// <summary>
        /// Stores the operation instance itself, not a copy, so later changes to it are seen by
        /// every caller that gets it from the cache. A null second argument to Add means no
        /// expiration policy is given for the entry.
        /// </summary>
        public static void Cache(string key, BulkOperation operation) {
            BulkOperationManager.Cache.Add(new CacheItem(key, operation), null);
        }

        public static void RemoveFromCache(string key) {
            BulkOperationManager.Cache.Remove(key);
        }

        /// <summary>
        /// The non-generic form is the generic lookup with T set to BulkOperation.
        /// </summary>
        public static BulkOperation GetFromCache(string key) {
            return GetFromCache<BulkOperation>(key);
        }

        /// <summary>
        /// The cast throws InvalidCastException when the stored object is not a T. When Get returns
        /// null, the cast yields null and does not throw.
        /// </summary>
        public static T GetFromCache<T>(string key) where T : BulkOperation {
            return (T)BulkOperationManager.Cache.Get(key);
        }

        /// <summary>
        /// Only IsExecuted is cleared. Data source, action kind, mappings and resolved schema state
        /// are all kept on the instance.
        /// </summary>
        public void Recompile() {
            this.IsExecuted = false;
        }
    }
}
