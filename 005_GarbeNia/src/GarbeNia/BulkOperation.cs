/*
 * Holds the settings and working state of one bulk run (delete, insert, merge, synchronize or
 * update) and gives the entry points that start it. Each Bulk method records its action in Action
 * and then calls Execute. The overloads that take a data source first store it in Source. The
 * async overloads store the cancellation token on the instance and run the matching synchronous
 * overload through Task.Run, so the instance's fields are shared across threads. Most lambda
 * options are kept as untyped LambdaExpression values, with typed Expression<Func<object, object>>
 * properties that cast on read. GetRowFieldNames lists the member or column names a source row
 * offers, using reflection on ElementType when there is no source, and otherwise the shape of
 * Context.Iterator or its first row.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia.Internal;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region State

        /// <summary>
        /// Shared mapping state for the run. GetRowFieldNames reads Context.Iterator whenever
        /// Source is non-null, so Context must be assigned before that method runs on a populated
        /// operation.
        /// </summary>
        internal MappingContext Context;
        /// <summary>
        /// Overwritten by every Bulk method just before Execute. If one instance is reused, the
        /// action is always the one named by the latest call.
        /// </summary>
        internal BulkOperationActionType Action;

        /// <summary>The data source, read and written through DataSource.</summary>
        internal object Source;

        /// <summary>The entity type of a typed operation; null for an untyped one.</summary>
        internal Type ElementType;

        /// <summary>
        /// Not assigned by any member here. It is declared alongside the other per-run state of the
        /// operation.
        /// </summary>
        internal SubsetBulkOperation ProviderOperationInstance;
        /// <summary>
        /// Only the async overloads assign this. A synchronous call leaves whatever token an
        /// earlier async call stored, and the field starts as default(CancellationToken), which can
        /// never be cancelled.
        /// </summary>
        internal CancellationToken CancellationToken;

        /// <summary>Filled concurrently by the executors; copied to AuditEntries at the end.</summary>
        internal ConcurrentBag<AuditEntry> AuditBag = new ConcurrentBag<AuditEntry>();

        /// <summary>Set by BulkOperationOptions to hand the final state back once the operation ends.</summary>
        internal Action<BulkOperation> OnCompleted;

        /// <summary>Destination lookups built from MatchNameFactory, one set per operation.</summary>
        internal Dictionary<string, Internal.InformationSchema.Column> nameMatchPropertyDictionary;
        /// <summary>
        /// Same lifetime as nameMatchPropertyDictionary: one instance per operation, null until it
        /// is filled.
        /// </summary>
        internal Dictionary<string, Internal.InformationSchema.Column> nameMatchUpperPropertyDictionary;
        /// <summary>
        /// Starts as null like the two dictionaries above, so it must be created before any lookup
        /// reads it.
        /// </summary>
        internal HashSet<string> nameMatchDictionary;

        /// <summary>Falls back to a case-insensitive column lookup when no exact match exists.</summary>
        internal bool IgnoreCaseFallback;

        /// <summary>
        /// The three mapping collections start as null. Only the public ColumnMappings list is
        /// created in advance.
        /// </summary>
        internal List<BasicColumnMapping> BasicColumnMappings;
        internal IEnumerable<ColumnMappingBase> AdvancedColumnMappings;
        internal IEnumerable<object> ObjectColumnMappings;

        /// <summary>Receives the same log text as Log, for a logger attached by the host.</summary>
        internal Action<string> AttachedLog;

        /// <summary>Set by the framework layers that run on this engine; the plain operation leaves them off.</summary>
        internal bool AllowNestedMapping;
        /// <summary>
        /// Plain internal fields that default to false. Nothing in the public options surface can
        /// set them.
        /// </summary>
        internal bool _isDapperPlus;
        internal bool _isLinqToSql;

        /// <summary>A column that cannot be resolved is skipped instead of failing the operation.</summary>
        internal bool ContinueOnError;

        /// <summary>When false, a key-only mapping is also kept with the mapped columns.</summary>
        internal bool ThrowIfMissingColumn;

        /// <summary>Appends this run's audit entries to AuditEntries instead of replacing them.</summary>
        internal bool AuditAppend;

        /// <summary>
        /// Internal switches with no public setter and no initializer, so each one is false until
        /// internal code sets it.
        /// </summary>
        internal bool IsBulkInsert;
        internal bool isSoftDeleteSync;
        internal bool outputRequested;
        internal bool updateColumnsRequested;
        internal bool NoTimeout;
        internal bool SkipNameEscaping;
        internal bool UseSelectOnly;
        internal bool UseTempTables;
        internal bool UseNativeSynchronize;
        internal bool MySqlUseGetLock;
        internal bool PostgreSql;
        internal bool IsInsertAsMerge;
        internal bool IsSingleAction;
        internal bool RequiresReadOnly;
        internal bool AlwaysRebuildCommand;
        internal bool HasDuplicateColumnAlias;
        internal bool HasColumnFormulas;
        internal bool HasSqlBulkCopyOutput;
        internal bool InsertUsingLinqMode;
        internal bool WithBulkCopyMappingInput;
        internal bool ValidateSourceMapping;
        internal bool ValidateDestinationMapping;
        internal bool IsResolvedQueryInvalid;
        internal bool IsCustomResolved;
        /// <summary>
        /// Nullable, so code that reads it can tell a value not yet assigned (null) from an
        /// explicit false.
        /// </summary>
        internal bool? hasSpatial;

        /// <summary>Set while the SQL is built, read when the results come back.</summary>
        internal bool IsStagingOutputSelected;
        internal bool IsMergeUpdateSkipped;
        /// <summary>
        /// Null until assigned. Unlike TemporaryTableName, it is internal and not part of the
        /// public options.
        /// </summary>
        internal string TemporaryTableNameProvisional;

        /// <summary>The member-init expression giving the new values of an update from query.</summary>
        internal Expression UpdateExpression;

        /// <summary>
        /// Checked against the current Source on every read, so it follows later reassignment. A
        /// null Source gives false, because the is test fails on null.
        /// </summary>
        internal bool IsDataReaderSource
        {
            get { return Source is IDataReader; }
        }

        /// <summary>
        /// Either switch alone is enough to turn name matching on. For example,
        /// MatchNamesWithUnderscores = false with UseSmartMatchNames = true still gives true.
        /// </summary>
        internal bool UsesNameMatching
        {
            get { return MatchNamesWithUnderscores || UseSmartMatchNames; }
        }

        /// <summary>True when changes are counted or audited.</summary>
        internal bool IsValidationRequired
        {
            // Any one of the three flags makes this true. For example, UseAudit and
            // UseRowsAffected both false with ForceRowsAffectedValidation true still gives true.
            get { return UseAudit || UseRowsAffected || ForceRowsAffectedValidation; }
        }

        /// <summary>
        /// The query a DeleteFromQuery or UpdateFromQuery works on; only a typed operation knows its
        /// entity table.
        /// </summary>
        internal virtual IQueryable GetQueryable(ExecutionResult context)
        {
            // The untyped base has no entity type to build a query from. It throws a plain
            // Exception instead of returning null, so a caller on an untyped instance fails at
            // once rather than later.
            throw new Exception("Oops! A query can only be resolved by a BulkOperation<TEntity>.");
        }

        /// <summary>
        /// Same rule as GetQueryable: the untyped base cannot build a select command and always
        /// throws. Only an override can supply one.
        /// </summary>
        internal virtual DbCommand GetSelectCommand(ExecutionResult context, Type[] types, LambdaExpression selector)
        {
            throw new Exception("Oops! A query can only be resolved by a BulkOperation<TEntity>.");
        }

        #endregion

        #region Options

        /// <summary>
        /// Public view of the Source field. The Bulk overloads that take a data source write the
        /// same field, so a value passed there replaces anything set through this property.
        /// </summary>
        public object DataSource
        {
            get { return Source; }
            set { Source = value; }
        }

        public string ColumnSynchronizeDeleteKeySubsetFormula { get; set; }
        public bool UseStopwatchForSqlExecutingTime { get; set; }
        /// <summary>
        /// No stopwatch is created automatically. It is null until the caller assigns one.
        /// </summary>
        public Stopwatch StopwatchForSqlExecutingTime { get; set; }
        public Action<string> Log { get; set; }
        /// <summary>
        /// Null until assigned. Nothing here creates a StringBuilder when UseLogDump is turned on.
        /// </summary>
        public StringBuilder LogDump { get; set; }
        public bool UseLogDump { get; set; }
        public Action<object, StringBuilder> AddLogExecuting { get; set; }
        public bool IgnoreOnMergeUpdate { get; set; }
        public bool IgnoreOnMergeInsert { get; set; }
        public bool TestExecuteAsync { get; set; }
        public bool MySqlDisableLocking { get; set; }
        public bool UseOracleGlobalSequenceIndexTable { get; set; }
        public string OracleInsertTableHintSql { get; set; }
        public string OracleSelectInsertIfNotExistsTableHintSql { get; set; }
        public string OracleUpdateTableHintSql { get; set; }
        public string OracleDeleteTableHintSql { get; set; }
        public string OracleMergeInsertTableHintSql { get; set; }
        public string OracleMergeUpdateTableHintSql { get; set; }
        public bool ForceSelectOutput { get; set; }
        /// <summary>
        /// Defaults to 1, while the neighbouring parallel settings default to 0.
        /// </summary>
        public int ParallelBatchByTask { get; set; } = 1;
        public int ParallelMinBatch { get; set; }
        public int ParallelMinRecord { get; set; }
        public bool UseParallel { get; set; }
        public bool UsePostgreSqlInsertOverridingSystemValue { get; set; }
        public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate { get; set; }
        public bool UsePostgreSqlInsertOverridingUserValue { get; set; }
        public TimeSpan PostgreSqlBinaryImportTimeout { get; set; }
        public bool UsePostgreSqlInsertOnConflictDoNothing { get; set; }
        public bool UsePostgreSqlTimeZone { get; set; }
        public bool DisablePostgreSqlSpecializedCastForIdentity { get; set; }
        public bool UsePostgreSqlGetInformationSchema2 { get; set; }
        public bool UsePostgreSqlUnprepare { get; set; }
        internal bool RetainState { get; set; }
        public bool AllowDuplicateKeys { get; set; }
        public bool AllowUpdatePrimaryKeys { get; set; }
        public bool InsertIfNotExists { get; set; }
        public bool DisablePrimaryKeyNullCheck { get; set; }
        public Assembly ProviderAssembly { get; set; }
        public ResolutionType Resolution { get; set; }
        /// <summary>
        /// Null means no value was set on this instance. The ForceTriggerResolution property then
        /// falls back to the global setting.
        /// </summary>
        internal bool? ForceTriggerResolutionValue;

        public bool ForceTriggerResolution
        {
            // The instance value wins whenever it was set, even when it is false. For example, if
            // BulkOperationManager.ForceTriggerResolution is true and this instance set false, the
            // result is false. With nothing set here, the result is true, taken from the manager.
            get { return ForceTriggerResolutionValue ?? BulkOperationManager.ForceTriggerResolution; }
            set { ForceTriggerResolutionValue = value; }
        }

        public bool DisableInformationSchemaCache { get; set; }
        /// <summary>
        /// Created eagerly because RowsAffected reads and writes through it. Assigning null here
        /// makes RowsAffected throw a NullReferenceException.
        /// </summary>
        public ResultInfo ResultInfo { get; set; } = new ResultInfo();

        public int RowsAffected
        {
            // Stores nothing itself: the count lives in ResultInfo, so replacing ResultInfo with a
            // new object also resets what RowsAffected returns.
            get { return ResultInfo.RowsAffected; }
            set { ResultInfo.RowsAffected = value; }
        }

        public bool UseRowsAffected { get; set; }
        public bool ValidateNoDuplicateKey { get; set; }
        public bool? AutoTruncate { get; set; }
        public bool DisableSqlBulkCopyDirect { get; set; }
        public bool HasColumnEncrypted { get; set; }
        public bool InsertKeepIdentity { get; set; }
        public bool IsCheckConstraintOnInsertDisabled { get; set; }
        public bool IsReadOnly { get; set; }
        public bool DisableTemporaryTableClusteredIndex { get; set; }
        public bool ForceOutputFromUnmodifiedRow { get; set; }
        public bool MergeKeepIdentity { get; set; }
        public bool SynchronizeIgnoreInsert { get; set; }
        public bool SynchronizeIgnoreUpdate { get; set; }
        public bool SynchronizeKeepidentity { get; set; }
        public bool SynchronizeOnlyDelete { get; set; }
        /// <summary>
        /// The only table-lock option that defaults to true. UseTableLock, for the destination,
        /// defaults to false.
        /// </summary>
        public bool TemporaryTableUseTableLock { get; set; } = true;
        public bool UseTableLock { get; set; }
        public bool UseTempDbForColumnEncrypted { get; set; }
        /// <summary>
        /// Nullable, so null (not set) can be told apart from an explicit 0.
        /// </summary>
        public int? SqlBulkCopyOptions { get; set; }
        public int TemporaryTableBatchByTable { get; set; }
        public int TemporaryTableInsertBatchSize { get; set; }
        public int TemporaryTableMinRecord { get; set; }
        public string TableHintSql { get; set; }
        public string TemporaryTableAppendSql { get; set; }
        public string QueryHint { get; set; }
        public string TemporaryTableSchemaName { get; set; }
        public bool UsePermanentTable { get; set; }
        public bool TemporaryTableUseSameName { get; set; }
        public string TemporaryTableName { get; set; }
        public bool TemporaryTableCreate { get; set; }
        public bool TemporaryTableCreateAndDrop { get; set; }
        public bool TemporaryTablePersist { get; set; }
        public bool TemporaryTableIsMemory { get; set; }
        public System.Data.Common.DbTransaction Transaction { get; set; }
        public InternalTransactionType InternalTransaction { get; set; }
        public Nullable<IsolationLevel> TransactionIsolationLevel { get; set; }
        /// <summary>
        /// Both retry settings default to zero values: RetryCount 0 and RetryInterval
        /// TimeSpan.Zero.
        /// </summary>
        public int RetryCount { get; set; }
        public TimeSpan RetryInterval { get; set; }
        public bool UnsafeMode { get; set; }
        public bool ValidateAllSourceMapped { get; set; }
        public bool ValidateAllDestinationMapped { get; set; }
        public int BatchSize { get; set; }
        /// <summary>
        /// Defaults to 25. The other integer batch settings in this region default to 0.
        /// </summary>
        public int CombineMaxCommand { get; set; } = 25;
        public int BatchTimeout { get; set; }
        public CaseSensitiveType CaseSensitive { get; set; }
        /// <summary>
        /// The Lambda properties keep any lambda shape. Each typed property below reads and writes
        /// the same storage, so setting either form replaces the other.
        /// </summary>
        public LambdaExpression LambdaInputExpression { get; set; }
        public LambdaExpression LambdaInputOutputExpression { get; set; }
        public LambdaExpression LambdaOutputExpression { get; set; }
        public LambdaExpression LambdaPrimaryKeyExpression { get; set; }
        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression { get; set; }
        public LambdaExpression LambdaIgnoreColumnOutputExpression { get; set; }
        public LambdaExpression LambdaIgnoreOnInsertExpression { get; set; }
        public LambdaExpression LambdaIgnoreOnUpdateExpression { get; set; }
        public LambdaExpression LambdaIgnoreOnMergeInsertExpression { get; set; }
        public LambdaExpression LambdaIgnoreOnMergeUpdateExpression { get; set; }
        public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression { get; set; }
        public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression { get; set; }
        public LambdaExpression LambdaMergeMatchedAndConditionExpression { get; set; }
        public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression { get; set; }
        public LambdaExpression LambdaUpdateMatchedAndConditionExpression { get; set; }
        public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression { get; set; }
        public LambdaExpression LambdaDeleteMatchedAndConditionExpression { get; set; }
        public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression { get; set; }
        public LambdaExpression LambdaSynchronizeMatchedAndConditionExpression { get; set; }
        public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression { get; set; }
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression { get; set; }
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression { get; set; }
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression { get; set; }
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression { get; set; }
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression { get; set; }
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression { get; set; }
        public LambdaExpression LambdaCoalesceOnMergeUpdateExpression { get; set; }
        public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression { get; set; }
        public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression { get; set; }
        public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression { get; set; }
        public LambdaExpression LambdaCoalesceOnUpdateExpression { get; set; }
        public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression { get; set; }
        public LambdaExpression LambdaOnMergeUpdateInputExpression { get; set; }
        public LambdaExpression LambdaOnMergeInsertInputExpression { get; set; }
        public LambdaExpression LambdaOnSynchronizeUpdateInputExpression { get; set; }
        public LambdaExpression LambdaOnSynchronizeInsertInputExpression { get; set; }

        public Expression<Func<object, object>> ColumnInputExpression
        {
            // The cast succeeds for null and for a lambda that really is Expression<Func<object,
            // object>>. A lambda of another delegate type stored through LambdaInputExpression,
            // for example Expression<Func<Customer, object>>, makes this getter throw
            // InvalidCastException.
            get { return (Expression<Func<object, object>>)LambdaInputExpression; }
            set { LambdaInputExpression = value; }
        }

        public Expression<Func<object, object>> ColumnInputOutputExpression
        {
            get { return (Expression<Func<object, object>>)LambdaInputOutputExpression; }
            set { LambdaInputOutputExpression = value; }
        }

        /// <summary>
        /// Declared here, but its typed wrapper, ColumnStagingTableFormulaExpression, sits at the
        /// end of this run of properties.
        /// </summary>
        public LambdaExpression LambdaColumnStagingTableFormulaExpression { get; set; }

        public Expression<Func<object, object>> ColumnOutputExpression
        {
            // Like every typed getter in this region, this is a direct cast and does no
            // conversion. Reading it is only safe when the stored lambda was built as
            // Expression<Func<object, object>>.
            get { return (Expression<Func<object, object>>)LambdaOutputExpression; }
            set { LambdaOutputExpression = value; }
        }

        public Expression<Func<object, object>> ColumnPrimaryKeyExpression
        {
            // Key columns given as an expression end up in the same storage as those given through
            // LambdaPrimaryKeyExpression. Only the last assignment through either name is kept.
            get { return (Expression<Func<object, object>>)LambdaPrimaryKeyExpression; }
            set { LambdaPrimaryKeyExpression = value; }
        }

        public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            get { return (Expression<Func<object, object>>)LambdaSynchronizeDeleteKeySubsetExpression; }
            set { LambdaSynchronizeDeleteKeySubsetExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreColumnOutputExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreColumnOutputExpression; }
            set { LambdaIgnoreColumnOutputExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreOnInsertExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnInsertExpression; }
            set { LambdaIgnoreOnInsertExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreOnUpdateExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnUpdateExpression; }
            set { LambdaIgnoreOnUpdateExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreOnMergeInsertExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnMergeInsertExpression; }
            set { LambdaIgnoreOnMergeInsertExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreOnMergeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnMergeUpdateExpression; }
            set { LambdaIgnoreOnMergeUpdateExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnSynchronizeInsertExpression; }
            set { LambdaIgnoreOnSynchronizeInsertExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnSynchronizeUpdateExpression; }
            set { LambdaIgnoreOnSynchronizeUpdateExpression = value; }
        }

        public Expression<Func<object, object>> MergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaMergeMatchedAndConditionExpression; }
            set { LambdaMergeMatchedAndConditionExpression = value; }
        }

        public Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaMergeMatchedAndOneNotConditionExpression; }
            set { LambdaMergeMatchedAndOneNotConditionExpression = value; }
        }

        public Expression<Func<object, object>> UpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaUpdateMatchedAndConditionExpression; }
            set { LambdaUpdateMatchedAndConditionExpression = value; }
        }

        public Expression<Func<object, object>> UpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaUpdateMatchedAndOneNotConditionExpression; }
            set { LambdaUpdateMatchedAndOneNotConditionExpression = value; }
        }

        public Expression<Func<object, object>> DeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaDeleteMatchedAndConditionExpression; }
            set { LambdaDeleteMatchedAndConditionExpression = value; }
        }

        public Expression<Func<object, object>> DeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaDeleteMatchedAndOneNotConditionExpression; }
            set { LambdaDeleteMatchedAndOneNotConditionExpression = value; }
        }

        public Expression<Func<object, object>> SynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaSynchronizeMatchedAndConditionExpression; }
            set { LambdaSynchronizeMatchedAndConditionExpression = value; }
        }

        public Expression<Func<object, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaSynchronizeMatchedAndOneNotConditionExpression; }
            set { LambdaSynchronizeMatchedAndOneNotConditionExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnMergeMatchedAndConditionExpression; }
            set { LambdaIgnoreOnMergeMatchedAndConditionExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression; }
            set { LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnDeleteMatchedAndConditionExpression; }
            set { LambdaIgnoreOnDeleteMatchedAndConditionExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression; }
            set { LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression = value; }
        }

        /// <summary>
        /// An internal field rather than a public auto-property like its siblings, so outside code
        /// reaches it only through the typed wrapper below.
        /// </summary>
        internal LambdaExpression LambdaIgnoreOnUpdateMatchedAndConditionExpression;

        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            // Same cast rule as the other typed getters: null passes through, and any other
            // delegate shape throws InvalidCastException.
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnUpdateMatchedAndConditionExpression; }
            set { LambdaIgnoreOnUpdateMatchedAndConditionExpression = value; }
        }

        /// <summary>
        /// Also a plain internal field. Its public access goes only through
        /// IgnoreOnUpdateMatchedAndOneNotConditionExpression.
        /// </summary>
        internal LambdaExpression LambdaIgnoreOnUpdateMatchedAndOneNotConditionExpression;

        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnUpdateMatchedAndOneNotConditionExpression; }
            set { LambdaIgnoreOnUpdateMatchedAndOneNotConditionExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnSynchronizeMatchedAndConditionExpression; }
            set { LambdaIgnoreOnSynchronizeMatchedAndConditionExpression = value; }
        }

        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression; }
            set { LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value; }
        }

        public Expression<Func<object, object>> CoalesceOnMergeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)LambdaCoalesceOnMergeUpdateExpression; }
            set { LambdaCoalesceOnMergeUpdateExpression = value; }
        }

        public Expression<Func<object, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)LambdaCoalesceDestinationOnMergeUpdateExpression; }
            set { LambdaCoalesceDestinationOnMergeUpdateExpression = value; }
        }

        public Expression<Func<object, object>> CoalesceOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)LambdaCoalesceOnSynchronizeUpdateExpression; }
            set { LambdaCoalesceOnSynchronizeUpdateExpression = value; }
        }

        public Expression<Func<object, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)LambdaCoalesceDestinationOnSynchronizeUpdateExpression; }
            set { LambdaCoalesceDestinationOnSynchronizeUpdateExpression = value; }
        }

        public Expression<Func<object, object>> CoalesceOnUpdateExpression
        {
            get { return (Expression<Func<object, object>>)LambdaCoalesceOnUpdateExpression; }
            set { LambdaCoalesceOnUpdateExpression = value; }
        }

        public Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression
        {
            get { return (Expression<Func<object, object>>)LambdaCoalesceDestinationOnUpdateExpression; }
            set { LambdaCoalesceDestinationOnUpdateExpression = value; }
        }

        public Expression<Func<object, object>> OnMergeUpdateInputExpression
        {
            get { return (Expression<Func<object, object>>)LambdaOnMergeUpdateInputExpression; }
            set { LambdaOnMergeUpdateInputExpression = value; }
        }

        public Expression<Func<object, object>> OnMergeInsertInputExpression
        {
            get { return (Expression<Func<object, object>>)LambdaOnMergeInsertInputExpression; }
            set { LambdaOnMergeInsertInputExpression = value; }
        }

        public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression
        {
            get { return (Expression<Func<object, object>>)LambdaOnSynchronizeUpdateInputExpression; }
            set { LambdaOnSynchronizeUpdateInputExpression = value; }
        }

        public Expression<Func<object, object>> OnSynchronizeInsertInputExpression
        {
            get { return (Expression<Func<object, object>>)LambdaOnSynchronizeInsertInputExpression; }
            set { LambdaOnSynchronizeInsertInputExpression = value; }
        }

        /// <summary>
        /// The typed view of LambdaColumnStagingTableFormulaExpression, declared earlier among the
        /// Lambda properties.
        /// </summary>
        public Expression<Func<object, object>> ColumnStagingTableFormulaExpression
        {
            get { return (Expression<Func<object, object>>)LambdaColumnStagingTableFormulaExpression; }
            set { LambdaColumnStagingTableFormulaExpression = value; }
        }

        /// <summary>
        /// Starts as an empty list, so callers can Add mappings without creating it first. The
        /// Names lists below all start as null.
        /// </summary>
        public List<ColumnMapping> ColumnMappings { get; set; } = new List<ColumnMapping>();
        public bool OnMergeUpdateUseCoalesce { get; set; }
        public bool OnMergeUpdateUseCoalesceDestination { get; set; }
        public bool OnUpdateUseCoalesce { get; set; }
        public bool OnUpdateUseCoalesceDestination { get; set; }
        public bool OnSynchronizeUpdateUseCoalesce { get; set; }
        public bool OnSynchronizeUpdateUseCoalesceDestination { get; set; }
        /// <summary>
        /// Set to None explicitly. An enum default of zero would give the same value only if None
        /// were its zero member.
        /// </summary>
        public DefaultValueResolutionType DefaultValueResolution { get; set; } = DefaultValueResolutionType.None;
        public bool MatchNamesWithUnderscores { get; set; }
        public Func<string, string> MatchNameFactory { get; set; }
        public bool UseSmartMatchNames { get; set; }
        /// <summary>
        /// Each Names list is null until assigned. Code that reads them has to treat null as "no
        /// columns given".
        /// </summary>
        public List<string> ColumnInputNames { get; set; }
        public List<string> ColumnInputOutputNames { get; set; }
        public List<string> ColumnOutputNames { get; set; }
        public List<string> ColumnPrimaryKeyNames { get; set; }
        public List<string> ColumnSynchronizeDeleteKeySubsetNames { get; set; }
        public List<string> IgnoreOnMergeInsertNames { get; set; }
        public List<string> IgnoreOnMergeUpdateNames { get; set; }
        public List<string> IgnoreOnSynchronizeInsertNames { get; set; }
        public List<string> IgnoreOnSynchronizeUpdateNames { get; set; }
        public List<string> IgnoreOnInsertNames { get; set; }
        public List<string> IgnoreOnUpdateNames { get; set; }
        public List<string> MergeMatchedAndConditionNames { get; set; }
        public List<string> MergeMatchedAndOneNotConditionNames { get; set; }
        public List<string> UpdateMatchedAndConditionNames { get; set; }
        public List<string> UpdateMatchedAndOneNotConditionNames { get; set; }
        public List<string> DeleteMatchedAndConditionNames { get; set; }
        public List<string> DeleteMatchedAndOneNotConditionNames { get; set; }
        public List<string> SynchronizeMatchedAndConditionNames { get; set; }
        public List<string> SynchronizeMatchedAndOneNotConditionNames { get; set; }
        public List<string> IgnoreOnMergeMatchedAndConditionNames { get; set; }
        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames { get; set; }
        public List<string> IgnoreOnDeleteMatchedAndConditionNames { get; set; }
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames { get; set; }
        public List<string> IgnoreOnUpdateMatchedAndConditionNames { get; set; }
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames { get; set; }
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames { get; set; }
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames { get; set; }
        public List<string> CoalesceOnMergeUpdateNames { get; set; }
        public List<string> CoalesceDestinationOnMergeUpdateNames { get; set; }
        public List<string> CoalesceOnSynchronizeUpdateNames { get; set; }
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames { get; set; }
        public List<string> CoalesceOnUpdateNames { get; set; }
        public List<string> CoalesceDestinationOnUpdateNames { get; set; }
        public List<string> OnMergeUpdateInputNames { get; set; }
        public List<string> OnMergeInsertInputNames { get; set; }
        public List<string> OnSynchronizeUpdateInputNames { get; set; }
        public List<string> OnSynchronizeInsertInputNames { get; set; }
        public List<string> ColumnStagingTableFormulaNames { get; set; }
        public List<string> IgnoreColumnOutputNames { get; set; }
        public bool CommandParameterAddRowIndex { get; set; }
        public string CommandParameterPrefix { get; set; }
        public string CommandParameterSuffix { get; set; }
        public bool UseCompile { get; set; }

        public DbConnection Connection
        {
            // Stores nothing itself. It forwards to Connection2, so both names always read the
            // same connection.
            get { return Connection2; }
            set { Connection2 = value; }
        }

        public string ConnectionName { get; set; }
        public string ConnectionString { get; set; }

        public Func<DbConnection> ConnectionFactory
        {
            // Forwards to ConnectionFactory2 in the same way Connection forwards to Connection2.
            get { return ConnectionFactory2; }
            set { ConnectionFactory2 = value; }
        }

        public bool Debug1 { get; set; }
        public string DestinationTableName { get; set; }
        public string DestinationSchemaName { get; set; }
        public bool DisableDotCheckForEscapeTableName { get; set; }
        public bool UseLegacyBatchOperation { get; set; }
        public bool IncludeGraph { get; set; }
        public Action<BulkOperation> IncludeGraphOperationBuilder { get; set; }
        internal Dictionary<string, string> ColumnMap { get; set; }
        /// <summary>
        /// Defaults to true, unlike most boolean options here, which default to false.
        /// </summary>
        public bool AutoMapOutputDirection { get; set; } = true;
        public bool DisableColumnPrimaryKeyAutoInput { get; set; }
        public ErrorModeType ErrorMode { get; set; }
        /// <summary>
        /// Null by default, with no list created. The same holds for AuditEntries.
        /// </summary>
        public List<BulkOperationError> Errors { get; set; }
        public Action<BulkOperation> BulkOperationExecuted { get; set; }
        public Action<BulkOperation> BulkOperationExecuting { get; set; }
        public Action<BulkOperation> DeleteFromQueryExecuted { get; set; }
        internal bool IsValidationSuppressed { get; set; }
        public bool ForceRowsAffectedValidation { get; set; }
        public string InsertNotMatchedAndFormula { get; set; }
        public string MergeNotMatchedAndFormula { get; set; }
        public string SynchronizeNotMatchedAndFormula { get; set; }
        public string MergeMatchedAndFormula { get; set; }
        public string SynchronizeMatchedAndFormula { get; set; }
        public string UpdateMatchedAndFormula { get; set; }
        public string DeleteMatchedAndFormula { get; set; }
        public string UpdatePrimaryKeyAndFormula { get; set; }
        public string MergePrimaryKeyAndFormula { get; set; }
        public string InsertPrimaryKeyAndFormula { get; set; }
        public string DeletePrimaryKeyAndFormula { get; set; }
        public string SynchronizePrimaryKeyAndFormulaDelete { get; set; }
        public string SynchronizePrimaryKeyAndFormulaMerge { get; set; }
        public string MergeStagingTableFilterFormula { get; set; }
        public string InsertStagingTableFilterFormula { get; set; }
        public string UpdateStagingTableFilterFormula { get; set; }
        public string DeleteStagingTableFilterFormula { get; set; }
        public string SynchronizeDeleteDestinationTableFilterFormula { get; set; }
        public string SynchronizeSoftDeleteFormula { get; set; }
        /// <summary>
        /// Defaults to true. A caller has to set it to false to turn the internal transaction off.
        /// </summary>
        public bool UseInternalTransaction { get; set; } = true;
        public List<AuditEntry> AuditEntries { get; set; }
        public AuditModeType AuditMode { get; set; }
        public bool UseAudit { get; set; }
        public AutoMapType AutoMap { get; set; }
        public string AutoMapKeyName { get; set; }
        public string AutoMapIdentityName { get; set; }
        /// <summary>
        /// Created eagerly because AutoMapOutputIdentity forwards to it without a null check.
        /// Replacing it with null would make that property throw.
        /// </summary>
        internal InternalOptions InternalOptions { get; set; } = new InternalOptions();

        public bool AutoMapOutputIdentity
        {
            // Keeps no value of its own: the flag lives in InternalOptions, so a new
            // InternalOptions instance resets it.
            get { return InternalOptions.AutoMapOutputIdentityFlag; }
            set { InternalOptions.AutoMapOutputIdentityFlag = value; }
        }

        internal LambdaExpression LambdaAutoMapKeyExpression;

        public Expression<Func<object, object>> AutoMapKeyExpression
        {
            // Same storage pattern as the Options lambdas, with an internal LambdaExpression field
            // behind a typed public property that casts on read.
            get { return (Expression<Func<object, object>>)LambdaAutoMapKeyExpression; }
            set { LambdaAutoMapKeyExpression = value; }
        }

        internal LambdaExpression LambdaAutoMapIdentityExpression;

        public Expression<Func<object, object>> AutoMapIdentityExpression
        {
            get { return (Expression<Func<object, object>>)LambdaAutoMapIdentityExpression; }
            set { LambdaAutoMapIdentityExpression = value; }
        }

        public Func<string, object, object> AutoMapValueFactory { get; set; }
        public Action<string, ColumnMapping> AutoMapColumnBuilder { get; set; }
        public int BatchDelayInterval { get; set; }

        #endregion

        #region Constructor and bulk methods

        /// <summary>
        /// Create an instance of Bulk Operation class.
        /// </summary>
        public BulkOperation()
        {
            // Runs the global builder hook, if one is registered, before anything else. Every new
            // instance therefore starts from whatever defaults that hook applies on top of the
            // initializers.
            if (BulkOperationManager.BulkOperationBuilder != null)
                BulkOperationManager.BulkOperationBuilder(this);
        }

        /// <summary>
        /// Create an instance of Bulk Operation class using a connection.
        /// </summary>
        public BulkOperation(DbConnection connection)
        {
            // The hook runs before the connection argument is stored. The hook sees no connection
            // yet, and any connection it sets is replaced by the argument on the next step.
            if (BulkOperationManager.BulkOperationBuilder != null)
                BulkOperationManager.BulkOperationBuilder(this);

            // Assigned last, so the caller's connection wins over one set by the global builder.
            Connection = connection;
        }

        /// <summary>
        /// Delete the content of the datasource from the database using the bulk operation feature.
        /// </summary>
        public virtual void BulkDelete()
        {
            // Action must be set before Execute, because Execute is shared by every operation kind
            // and has no other input telling them apart.
            Action = BulkOperationActionType.Delete;
            Execute();
        }

        /// <summary>
        /// Delete the content of the datasource from the database using the bulk operation feature. DataSource must a list of objetc or a DataTable.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        public virtual void BulkDelete(object datasource)
        {
            // Source stays assigned after the call returns. A later parameterless Bulk call on the
            // same instance reuses it until Dispose or a new assignment replaces it.
            Source = datasource;
            BulkDelete();
        }

        /// <summary>
        /// Delete the content of the datasource from the database asynchronously using the bulk operation feature.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk delete operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkDeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Stored on the instance before the task starts, so code running inside Execute can
            // read it from the field. If the token is already cancelled, Task.Run returns a
            // cancelled task and BulkDelete never runs.
            CancellationToken = cancellationToken;
            // The work runs synchronously on a thread-pool thread. The token passed to Task.Run
            // only prevents the start; once BulkDelete has begun, any stop has to come from code
            // that reads CancellationToken.
            return Task.Run(() => BulkDelete(), cancellationToken);
        }

        /// <summary>
        /// Delete the content of the datasource from the database asynchronously using the bulk operation feature. 
        /// DataSource must a list of objetc or a DataTable.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk delete operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkDeleteAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same pattern as the parameterless overload, except that the lambda captures
            // datasource. Source is assigned on the pool thread when BulkDelete(datasource) runs,
            // not when this method returns.
            CancellationToken = cancellationToken;
            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        /// <summary>
        /// Insert the content of the datasource using the bulk operation feature.
        /// </summary>
        public virtual void BulkInsert()
        {
            // Sets the insert action, then runs the shared Execute path.
            Action = BulkOperationActionType.Insert;
            Execute();
        }

        /// <summary>
        /// Insert the content of the datasource using the bulk operation feature. 
        /// DataSource must a list of objetc or a DataTable.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        public virtual void BulkInsert(object datasource)
        {
            // Writes the same Source field as DataSource. Passing a new object here replaces
            // anything set on the property before the call.
            Source = datasource;
            BulkInsert();
        }

        /// <summary>
        /// Insert the content of the datasource asynchronously using the bulk operation feature.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk insert operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkInsertAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Action and Source are instance fields. Two overlapping async calls on one instance
            // therefore read and write the same fields.
            CancellationToken = cancellationToken;
            return Task.Run(() => BulkInsert(), cancellationToken);
        }

        /// <summary>
        /// Insert the content of the datasource using the bulk operation feature.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk insert operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkInsertAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            CancellationToken = cancellationToken;
            // If the token is cancelled before the pool thread starts, the task ends as cancelled
            // and Source is never assigned from datasource.
            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        /// <summary>
        /// Merge the content of the datasource with the database using the bulk operation feature.
        /// </summary>
        public virtual void BulkMerge()
        {
            // Sets the merge action, then runs the shared Execute path.
            Action = BulkOperationActionType.Merge;
            Execute();
        }

        /// <summary>
        /// Merge the content of the datasource from the database using the bulk operation feature. DataSource must a list of objetc or a DataTable.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        public virtual void BulkMerge(object datasource)
        {
            // The data source is stored first, because BulkMerge() reads it only through the
            // Source field.
            Source = datasource;
            BulkMerge();
        }

        /// <summary>
        /// Merge the content of the datasource with the database asynchronously using the bulk operation feature.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk merge operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkMergeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Stores the token, then runs BulkMerge on the thread pool and returns at once with
            // the task.
            CancellationToken = cancellationToken;
            return Task.Run(() => BulkMerge(), cancellationToken);
        }

        /// <summary>
        /// Merge the content of the datasource with the database asynchronously using the bulk operation feature. 
        /// DataSource must a list of objetc or a DataTable.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk merge operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkMergeAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            CancellationToken = cancellationToken;
            // The returned task completes or faults with whatever BulkMerge(datasource) does. An
            // exception thrown inside appears when the task is awaited.
            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        /// <summary>
        /// Synchronizes the content of the datasource with the database using the bulk operation feature.
        /// </summary>
        public virtual void BulkSynchronize()
        {
            // Sets the synchronize action, then runs the shared Execute path.
            Action = BulkOperationActionType.Synchronize;
            Execute();
        }

        /// <summary>
        /// Synchronize the content of the datasource from the database using the bulk operation feature. DataSource must a list of objetc or a DataTable.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        public virtual void BulkSynchronize(object datasource)
        {
            // Stores the source, then defers to the parameterless overload, so subclass overrides
            // of BulkSynchronize() also apply here.
            Source = datasource;
            BulkSynchronize();
        }

        /// <summary>
        /// Synchronizes the content of the datasource with the database asynchronously using the bulk operation feature.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the build syncrhonize operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkSynchronizeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Because BulkSynchronize is virtual, the task runs the most derived override, not
            // necessarily the one declared here.
            CancellationToken = cancellationToken;
            return Task.Run(() => BulkSynchronize(), cancellationToken);
        }

        /// <summary>
        /// Synchronizes the content of the datasource with the database asynchronously using the bulk operation feature. 
        /// DataSource must a list of objetc or a DataTable.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the build syncrhonize operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkSynchronizeAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            CancellationToken = cancellationToken;
            // The token both gates the start of the task and stays on the instance for the running
            // operation to read.
            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        /// <summary>
        /// Update the content of the datasource on the database using the bulk operation feature.
        /// </summary>
        public virtual void BulkUpdate()
        {
            // Sets the update action, then runs the shared Execute path.
            Action = BulkOperationActionType.Update;
            Execute();
        }

        /// <summary>
        /// Update the content of the datasource on the database using the bulk operation feature. 
        /// DataSource must a list of objetc or a DataTable.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        public virtual void BulkUpdate(object datasource)
        {
            // As with the other operations, the source stays set on the instance after the update
            // finishes.
            Source = datasource;
            BulkUpdate();
        }

        /// <summary>
        /// Update the content of the datasource on the database asynchronously using the bulk operation feature.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk update operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkUpdateAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            CancellationToken = cancellationToken;
            // The task runs BulkUpdate() against whatever Source holds when the pool thread
            // starts, not when this method was called.
            return Task.Run(() => BulkUpdate(), cancellationToken);
        }

        /// <summary>
        /// Update the content of the datasource on the database asynchronously using the bulk operation feature.
        /// DataSource must a list of objetc or a DataTable.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk update operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkUpdateAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            CancellationToken = cancellationToken;
            // The last async entry point. Like the others, it writes CancellationToken before
            // Task.Run and leaves the rest to the synchronous overload.
            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }

        /// <summary>
        /// Releases the data source.
        /// </summary>
        public void Dispose()
        {
            // Only drops the reference to the data source. Connection, Transaction and the
            // collected results are left as they are, and calling Dispose again does nothing more.
            Source = null;
        }

        #endregion

        /// <summary>
        /// Builds the list of names a source row exposes, in the order found, without removing
        /// duplicates. It returns an empty list when the source shape gives no names, for example
        /// an empty DataRow sequence.
        /// </summary>
        private List<string> GetRowFieldNames()
        {
            var result = new List<string>();
            // With no Source, this branch needs ElementType, because only reflection on the entity
            // type can give names when there are no rows.
            var entityTyped = this.ElementType;

            // No data yet, so names come from the entity type's public properties and fields.
            if (this.Source == null)
            {
                var propertieInfoList = entityTyped.GetProperties();
                var fieldsInfoList = entityTyped.GetFields();

                foreach (var prop in propertieInfoList)
                {
                    // Indexers are skipped because they take arguments and are not columns. A
                    // this[int] property, reported as Item, has index parameters and never reaches
                    // the list.
                    if (!prop.GetIndexParameters().Any())
                    {
                        result.Add(prop.Name);
                    }
                }

                // Fields come after all properties. A type with property Id and field Name gives
                // ["Id", "Name"].
                foreach (var field in fieldsInfoList)
                {
                    result.Add(field.Name);
                }
            }
            else
            {
                // With a Source present, the iterator's concrete type picks the branch. If the
                // iterator is null, no branch runs and the list stays empty.
                var rowIterator = this.Context.Iterator;

                if (rowIterator != null)
                {
                    // Each as-cast gives null on a mismatch, so at most one of the three is
                    // non-null and the checks below are exclusive.
                    var dataTableCursor = rowIterator as DataTableCursor;
                    var dataRowCursor = rowIterator as DataRowCursor;
                    var dataReaderWrapper = rowIterator as DataReaderWrapper;

                    // A DataTable gives its columns from the schema, so every column is listed
                    // even when the table has no rows.
                    if (dataTableCursor != null)
                    {
                        var dataTable = dataTableCursor.Table;
                        for (int i = 0; i < dataTable.Columns.Count; i++)
                        {
                            result.Add(dataTable.Columns[i].ColumnName);
                        }
                    }
                    else if (dataRowCursor != null)
                    {
                        // Loose DataRows carry no table of their own, so the first row is read to
                        // reach its Table. An empty sequence gives no names.
                        var dataRow = dataRowCursor.RowEnumerable.FirstOrDefault();
                        if (dataRow != null)
                        {
                            var table = dataRow.Table;
                            for (int i = 0; i < table.Columns.Count; i++)
                            {
                                result.Add(table.Columns[i].ColumnName);
                            }
                        }
                    }
                    else if (dataReaderWrapper != null)
                    {
                        // Names come from the reader's schema through FieldCount and GetName. No
                        // row is read, so the reader's position is unchanged.
                        var dataReader = dataReaderWrapper.DataReader;
                        for (int i = 0; i < dataReader.FieldCount; i++)
                        {
                            result.Add(dataReader.GetName(i));
                        }
                    }
                    else
                    {
                        // Both tests use Source, but the rows are read later from
                        // rowIterator.Source. The list test comes first, so a List<ExpandoObject>
                        // takes the first branch.
                        var expandoObject = this.Source as IList<ExpandoObject>;
                        var expandoEnumerableObject = this.Source as IEnumerable<ExpandoObject>;

                        // Computed once and reused in the branches below.
                        var isGenericType = this.Source.GetType().IsGenericTypeCore();

                        if (expandoObject != null)
                        {
                            // Only the first item is inspected. A source with {A, B} as its first
                            // row and {A, C} as its second gives [A, B].
                            var item = ((IList<ExpandoObject>)rowIterator.Source).FirstOrDefault();
                            if (item != null)
                            {
                                var dictionary = (IDictionary<string, object>)item;
                                result.AddRange(dictionary.Keys);
                            }
                        }
                        else if (expandoEnumerableObject != null)
                        {
                            // The cast to IEnumerable<object> works through covariance, because
                            // ExpandoObject is a reference type. FirstOrDefault reads only the
                            // first element.
                            var item = (ExpandoObject)((IEnumerable<object>)rowIterator.Source).FirstOrDefault();
                            if (item != null)
                            {
                                var dictionary = (IDictionary<string, object>)item;
                                result.AddRange(dictionary.Keys);
                            }
                        }
                        else
                        {
                            // The first generic argument is taken as the row type, so
                            // List<Customer> gives Customer.
                            if (isGenericType)
                            {
                                var entityType = this.Source.GetType().GetGenericArguments()[0];

                                // Check if it's a SelectManyIterator (result from SelectMany)
                                // to retrieve the original type using T, TResult.
                                if (this.Source.GetType().Name.StartsWith("<SelectManyIterator>") && this.Source.GetType().GetGenericArguments().Length > 1)
                                {
                                    // Taking the second argument gives the projected type.
                                    // SelectManyIterator<Order, OrderLine> gives OrderLine, not
                                    // Order.
                                    entityType = this.Source.GetType().GetGenericArguments()[1];
                                }

                                // Rows of type DapperRow expose their values through IDictionary,
                                // so the keys of the first row are used as column names.
                                if (entityType.Name == "DapperRow")
                                {
                                    var dapperTableAsIEnumerable = rowIterator.Source as IEnumerable<dynamic>;
                                    if (dapperTableAsIEnumerable != null)
                                    {
                                        var dapperFirstRowAsDictionary = dapperTableAsIEnumerable.FirstOrDefault() as IDictionary<string, dynamic>;
                                        if (dapperFirstRowAsDictionary != null)
                                        {
                                            result.AddRange(dapperFirstRowAsDictionary.Keys);
                                        }
                                        else
                                        {
                                            // An empty sequence also ends up here: FirstOrDefault
                                            // gives null, the as-cast stays null, and the method
                                            // throws instead of returning an empty list.
                                            throw new Exception("Oops! The 'DapperRow' is null or not a IDictionary.");
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("Oops! The 'DapperRow' cannot be converted to an IEnumerable.");
                                    }
                                }
                                else if (entityType != typeof(object) && entityType != typeof(ExpandoObject) && !entityType.Name.StartsWith_InvariantCulture_Core("<>")
                                    && !entityType.FullName.StartsWith_InvariantCulture_Core("System.") && !(this.Source.ToString().Contains("__AnonymousType")))
                                {
                                    // Reached only for a concrete named row type: not object or
                                    // ExpandoObject, no compiler-generated "<>" name, not under
                                    // System., and not anonymous. List<int> is skipped because
                                    // Int32 is a System type, and it is not IEnumerable<object>
                                    // either, so it gives an empty list.
                                    var propertieInfoList = entityType.GetProperties();
                                    var fieldsInfoList = entityType.GetFields();
                                    foreach (var prop in propertieInfoList)
                                    {
                                        if (!prop.GetIndexParameters().Any())
                                        {
                                            result.Add(prop.Name);
                                        }
                                    }

                                    // Fields are appended after properties here too, matching the
                                    // no-source branch.
                                    foreach (var field in fieldsInfoList)
                                    {
                                        result.Add(field.Name);
                                    }
                                }
                                else if (this.Source is IEnumerable<object>)
                                {
                                    // This path covers row types the static check skipped, such as
                                    // object or anonymous types, by looking at the first item's
                                    // runtime type.
                                    var item = ((IEnumerable<object>)rowIterator.Source).FirstOrDefault();
                                    if (item is ExpandoObject)
                                    {
                                        // An ExpandoObject row in a List<object> still gives its
                                        // dynamic keys, not the members of ExpandoObject itself.
                                        var dictionary = (IDictionary<string, object>)item;
                                        result.AddRange(dictionary.Keys);
                                    }
                                    else if (item != null)
                                    {
                                        // Uses the runtime type of the first item, so a
                                        // List<object> holding a Customer reports Customer's
                                        // properties and fields. Items of other types later in the
                                        // list are not checked.
                                        var propertiesInfo = item.GetType().GetProperties();
                                        var fieldsInfo = item.GetType().GetFields();
                                        foreach (var prop in propertiesInfo)
                                        {
                                            if (!prop.GetIndexParameters().Any())
                                            {
                                                result.Add(prop.Name);
                                            }
                                        }

                                        foreach (var field in fieldsInfo)
                                        {
                                            result.Add(field.Name);
                                        }
                                    }
                                }
                            }
                            else if (this.Source is IEnumerable<object>)
                            {
                                // The non-generic case, when isGenericType is false. As in the
                                // generic branch, the first item decides the names.
                                var item = ((IEnumerable<object>)rowIterator.Source).FirstOrDefault();
                                if (item is ExpandoObject)
                                {
                                    var dictionary = (IDictionary<string, object>)item;
                                    result.AddRange(dictionary.Keys);
                                }
                                else if (item != null)
                                {
                                    // The same reflection rules as above: properties without index
                                    // parameters, then public fields.
                                    var propertiesInfo = item.GetType().GetProperties();
                                    var fieldsInfo = item.GetType().GetFields();
                                    foreach (var prop in propertiesInfo)
                                    {
                                        if (!prop.GetIndexParameters().Any())
                                        {
                                            result.Add(prop.Name);
                                        }
                                    }

                                    foreach (var field in fieldsInfo)
                                    {
                                        result.Add(field.Name);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Can be empty but never null. A caller must treat an empty list as "no names found",
            // not as an error.
            return result;
        }
    }
}
