using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// The main class used for bulk operation method.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        private bool _requiresOutputValidation;
        private int _batchDelayInterval;
        private int _batchSize;
        private int _batchTimeout;
        private bool _useTransactionScope;
        private bool _useStagingTable;
        private bool _testExecuteAsync;
        private bool _useInternalRetry;
        private bool _forceRowsAffectedValidation;
        private InternalOptions _internalOptions = new InternalOptions();
        private bool _mySqlDisableLocking;
        private bool _insertOverridingSystemValue;
        private bool _insertOverridingUserValue;
        private TimeSpan _postgreSqlBinaryImportTimeout;
        private bool _insertOnConflictDoNothing;
        private bool _insertOnConflictDoUpdate;
        private bool _usePostgreSqlTimeZone;
        private bool _disableSpecializedCastForIdentity;
        private bool _usePostgreSqlGetInformationSchema2;
        private bool _usePostgreSqlUnprepare;
        private bool _useCustomPrimaryKeyName;
        private Action<string, ColumnMapping> _autoMapColumnBuilder;
        private int _combineMaxCommand;
        private List<string> _columnInputNames;
        private List<string> _columnInputOutputNames;
        private List<string> _columnOutputNames;
        private List<string> _columnPrimaryKeyNames;
        private List<string> _columnSynchronizeDeleteKeySubsetNames;
        private List<string> _columnIgnoreOnMergeInsertNames;
        private List<string> _columnIgnoreOnMergeUpdateNames;
        private List<string> _columnIgnoreOnSynchronizeInsertNames;
        private List<string> _columnIgnoreOnSynchronizeUpdateNames;
        private List<string> _columnIgnoreOnInsertNames;
        private List<string> _columnIgnoreOnUpdateNames;
        private List<string> _mergeMatchedAndConditionNames;
        private List<string> _mergeMatchedAndOneNotConditionNames;
        private List<string> _updateMatchedAndConditionNames;
        private List<string> _updateMatchedAndOneNotConditionNames;
        private List<string> _deleteMatchedAndConditionNames;
        private List<string> _deleteMatchedAndOneNotConditionNames;
        private List<string> _synchronizeMatchedAndConditionNames;
        private List<string> _synchronizeMatchedAndOneNotConditionNames;
        private List<string> _columnIgnoreOnMergeMatchedAndConditionNames;
        private List<string> _columnIgnoreOnMergeMatchedAndOneNotConditionNames;
        private List<string> _columnIgnoreOnDeleteMatchedAndConditionNames;
        private List<string> _columnIgnoreOnDeleteMatchedAndOneNotConditionNames;
        private List<string> _columnIgnoreOnUpdateMatchedAndConditionNames;
        private List<string> _columnIgnoreOnUpdateMatchedAndOneNotConditionNames;
        private List<string> _columnIgnoreOnSynchronizeMatchedAndConditionNames;
        private List<string> _columnIgnoreOnSynchronizeMatchedAndOneNotConditionNames;
        private List<string> _columnCoalesceOnMergeUpdateNames;
        private List<string> _columnCoalesceDestinationOnMergeUpdateNames;
        private List<string> _columnCoalesceOnSynchronizeUpdateNames;
        private List<string> _columnCoalesceDestinationOnSynchronizeUpdateNames;
        private List<string> _columnCoalesceOnUpdateNames;
        private List<string> _columnCoalesceDestinationOnUpdateNames;
        private List<string> _columnOnMergeUpdateInputNames;
        private List<string> _columnOnMergeInsertInputNames;
        private List<string> _columnOnSynchronizeUpdateInputNames;
        private List<string> _columnOnSynchronizeInsertInputNames;
        private List<string> _columnStagingIntoFinalTableFormulaNames;
        private List<string> _columnIgnoreColumnOutputNames;

        #region Constructor

        /// <summary>
        /// Rejects conflicting option combinations before the operation runs. Each rule throws a
        /// plain Exception at the first conflict, so the later rules are not checked. Two steps
        /// differ: the custom primary key rule only writes a warning, and the last step sets a flag
        /// instead of validating. The rules read Provider, ActionType, InternalOptions and
        /// context, so these must already be set when this runs.
        /// </summary>
        private void ValidateOptions()
        {
            // MatchNameFactory must be the only name-matching option. Combining it with either
            // underscore matching or smart matching is rejected, while those two options may be
            // used together without it.
            if (MatchNameFactory != null && (MatchNamesWithUnderscores || UseSmartMatchNames))
            {
                throw new Exception("Oops! The `MatchNameFactory` option is not compatible with the `MatchNamesWithUnderscores` and `UseSmartMatchNames` options. The `MatchNameFactory` option is exclusive.");
            }

            if (ValidateNoDuplicateKey)
            {
                // The four values compared are SqlServer and its Glimpse,
                // HibernatingRhinosAppender and MiniProfiler variants. A new SQL Server variant
                // has to be added here and to every other list of SQL Server providers in this
                // method.
                if (Provider != ProviderType.SqlServer
                    && Provider != ProviderType.GlimpseSqlServer
                    && Provider != ProviderType.HibernatingRhinosAppenderSqlServer
                    && Provider != ProviderType.MiniProfilerSqlServer)
                {
                    throw new Exception("Oops! The `ValidateNoDuplicateKey` option is only available for SQL Server.");
                }

                // Even on SQL Server, a table with an encrypted column rules out duplicate-key
                // validation.
                if (HasColumnEncrypted)
                {
                    throw new Exception("Oops! The `ValidateNoDuplicateKey` option is not compatible if your table has an encrypted column.");
                }
            }

            // The two overriding options are mutually exclusive, and either one alone passes. No
            // provider is checked for these flags here.
            if (UsePostgreSqlInsertOverridingSystemValue)
            {
                // This is checked only when the system-value override is on.
                if (UsePostgreSqlInsertOverridingUserValue)
                {
                    throw new Exception("Oops! You cannot use the options 'UsePostgreSqlInsertOverridingSystemValue' and 'UsePostgreSqlInsertOverridingUserValue' at the same time. Both options are exclusive.");
                }
            }

            // InternalOptions is dereferenced here without a null check, so it must hold an
            // instance. The allowed providers are the four SQL Server entries and the two
            // PostgreSQL entries.
            if (InternalOptions.SkipInsertForInternalFeatures
                && Provider != ProviderType.SqlServer
                && Provider != ProviderType.GlimpseSqlServer
                && Provider != ProviderType.HibernatingRhinosAppenderSqlServer
                && Provider != ProviderType.MiniProfilerSqlServer
                && Provider != ProviderType.PostgreSql
                && Provider != ProviderType.PostgreSqlDevArt)
            {
                throw new Exception("Oops! The `SkipInsertForInternalFeatures` option is only available for SQL Server, and PostgreSQL.");
            }

            // MySQL Synchronize supports only its basic form. Concurrency, the matched-and column
            // lists, the matched-and formula and the delete key subset formula are each rejected.
            // The rule covers all three MySQL providers and applies only when ActionType is
            // Synchronize.
            if ((Provider == ProviderType.MySql || Provider == ProviderType.MySqlDevArt || Provider == ProviderType.MySqlConnector)
                && ActionType == BulkOperationActionType.Synchronize)
            {
                // Each column list is tested through Count, so both lists on context must be
                // non-null. An empty list counts as unused. A null or empty formula string counts
                // as not set.
                if (context.AllowConcurrency || (context.ColumnSynchronizeMatchedAndNames.Count > 0 || context.ColumnSynchronizeMatchedAndOneNotNames.Count > 0) || !string.IsNullOrEmpty(SynchronizeMatchedAndFormula) || !string.IsNullOrEmpty(ColumnSynchronizeDeleteKeySubsetFormula))
                {
                    throw new Exception("Oops! You are currently MySQL provider and using `BulkSynchronize` method with an unsupported options (AllowConcurrency, ColumnSynchronizeMatchedAnd, ColumnSynchronizeMatchedAndOneNot, SynchronizeMatchedAndFormula, ColumnSynchronizeDeleteKeySubsetFormula).");
                }
            }

            // Any provider outside this list throws when the formula is non-empty. The list covers
            // the SQL Server entries, the three SQLite providers, the three MySQL providers and
            // the two PostgreSQL providers.
            if (!string.IsNullOrEmpty(SynchronizeDeleteDestinationTableFilterFormula)
                && Provider != ProviderType.SqlServer
                && Provider != ProviderType.GlimpseSqlServer
                && Provider != ProviderType.HibernatingRhinosAppenderSqlServer
                && Provider != ProviderType.MiniProfilerSqlServer
                && Provider != ProviderType.SQLite
                && Provider != ProviderType.SQLiteMicrosoft
                && Provider != ProviderType.SQLiteDevArt
                && Provider != ProviderType.MySql
                && Provider != ProviderType.MySqlDevArt
                && Provider != ProviderType.MySqlConnector
                && Provider != ProviderType.PostgreSql
                && Provider != ProviderType.PostgreSqlDevArt)
            {
                throw new Exception("Oops! The `SynchronizeDeleteDestinationTableFilterFormula` option is only available for SQL Server, SQLite, and MySQL.");
            }

            // This uses the same provider set as SkipInsertForInternalFeatures: the four SQL
            // Server entries and the two PostgreSQL providers.
            if (DisableTemporaryTableClusteredIndex
                && Provider != ProviderType.SqlServer
                && Provider != ProviderType.GlimpseSqlServer
                && Provider != ProviderType.HibernatingRhinosAppenderSqlServer
                && Provider != ProviderType.MiniProfilerSqlServer
                && Provider != ProviderType.PostgreSql
                && Provider != ProviderType.PostgreSqlDevArt)
            {
                throw new Exception("Oops! The `DisableTemporaryTableClusteredIndex` option is only available for SQL Server, and PostgreSQL.");
            }

            // This only writes a warning, and only when ShouldUseStopwatchTiming() returns true;
            // the operation still runs. A key given through the lambda counts, and so does a
            // non-empty list of key names. A non-null empty list does not count.
            if (ShouldUseStopwatchTiming()
                && ActionType == BulkOperationActionType.Insert
                && !InsertIfNotExists
                && (LambdaPrimaryKeyExpression != null
                    || (ColumnPrimaryKeyNames != null && ColumnPrimaryKeyNames.Count > 0)))
            {
                ProgressHandler?.Invoke("WARNING: Specifying a custom primary key with `BulkInsert` is only useful when used with the `InsertIfNotExists` options.");
            }

            // Three rules apply here. The provider must be one of the two PostgreSQL providers.
            // For Insert, InsertIfNotExists must also be true. Merge and Synchronize pass whatever
            // InsertIfNotExists holds, and any other action, such as Update or Delete, is
            // rejected.
            if (UsePostgreSqlInsertOnConflictDoNothing)
            {
                if (Provider != ProviderType.PostgreSql && Provider != ProviderType.PostgreSqlDevArt)
                {
                    throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option is only availabblee for PostgreSQL.");
                }

                // This outer test is true for every case except Insert with InsertIfNotExists. The
                // inner tests then let Merge and Synchronize through.
                if (!InsertIfNotExists || ActionType != BulkOperationActionType.Insert)
                {
                    // Merge and Synchronize skip both throws below.
                    if (ActionType != BulkOperationActionType.Synchronize && ActionType != BulkOperationActionType.Merge)
                    {
                        // Insert without InsertIfNotExists gets its own message naming the missing
                        // option. Every other action falls through to the general message below.
                        if (ActionType == BulkOperationActionType.Insert)
                        {
                            throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option require with the 'BulkInsert' method to enable the option `InsertIfNotExists = true;`.");
                        }

                        throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option only support the 'BulkInsert', 'BulkMerge', and 'BulkSynchronize' method.");
                    }
                }
            }

            // The soft-delete formula is checked twice, first against the provider and then
            // against output mode. A null or empty string skips both checks.
            if (!string.IsNullOrEmpty(SynchronizeSoftDeleteFormula))
            {
                // The allowed providers are the SQL Server, PostgreSQL, SQLite and MySQL families.
                if (Provider != ProviderType.SqlServer
                    && Provider != ProviderType.GlimpseSqlServer
                    && Provider != ProviderType.HibernatingRhinosAppenderSqlServer
                    && Provider != ProviderType.MiniProfilerSqlServer
                    && Provider != ProviderType.PostgreSql
                    && Provider != ProviderType.PostgreSqlDevArt
                    && Provider != ProviderType.SQLite
                    && Provider != ProviderType.SQLiteMicrosoft
                    && Provider != ProviderType.SQLiteDevArt
                    && Provider != ProviderType.MySql
                    && Provider != ProviderType.MySqlDevArt
                    && Provider != ProviderType.MySqlConnector)
                {
                    throw new Exception("Oops! The `SynchronizeSoftDeleteFormula` option is not yet available for this provider.");
                }

                // When rows-affected validation is required and output must come through a SELECT,
                // the soft-delete formula is rejected. This applies even on providers that passed
                // the check above.
                if (RequiresRowsAffectedValidation && context.RequiresSelectOutput)
                {
                    throw new Exception("Oops! The `SynchronizeSoftDeleteFormula` option is not yet compatible if data need to be outputter by using a SELECT statement (Usually happen due to Trigger).");
                }
            }

            // Only the PostgreSQL providers reject a staging table filter combined with
            // InsertIfNotExists on Insert. Other providers pass this rule.
            if (InsertIfNotExists && ActionType == BulkOperationActionType.Insert && !string.IsNullOrEmpty(InsertStagingTableFilterFormula))
            {
                // Both PostgreSQL providers are covered by this check.
                if (Provider == ProviderType.PostgreSql || Provider == ProviderType.PostgreSqlDevArt)
                {
                    throw new Exception("Oops! The `InsertStagingTableFilterFormula` option is not yet compatible with the `InsertIfNotExists` option for this provider.");
                }
            }

            // IsReadOnly is accepted only for the four SQL Server entries.
            if (IsReadOnly && Provider != ProviderType.SqlServer
                           && Provider != ProviderType.GlimpseSqlServer
                           && Provider != ProviderType.HibernatingRhinosAppenderSqlServer
                           && Provider != ProviderType.MiniProfilerSqlServer)
            {
                throw new Exception("Oops! The option 'IsReadOnly' is only supported by SQL Server at this moment.");
            }

            // On Merge or Synchronize, the two PostgreSQL conflict clauses cannot both be on. On
            // Insert, the DoUpdate flag is not checked here. Setting DoNothing already requires a
            // PostgreSQL provider through the earlier rule.
            if ((ActionType == BulkOperationActionType.Merge || ActionType == BulkOperationActionType.Synchronize) 
                && UsePostgreSqlInsertOnConflictDoNothing == true && UsePostgreOnMergeSqlInsertOnConflictDoUpdate == true)
            {
                throw new Exception("Oops! The option 'UsePostgreSqlInsertOnConflictDoNothing' cannot be used together with 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'. Please enable only one of these options at a time.");
            }

            // This step sets state instead of validating. hasSkipNull becomes true when every
            // column mapping has an expression and AttributeChecker.HasAny<string> succeeds on
            // those expressions. Enumerable.All returns true for an empty sequence, so with no
            // column mappings the outcome rests only on the HasAny call over an empty sequence.
            // This method never resets hasSkipNull to false.
            if (context.ColumnMappings.All(AttributeFilters2.Instance.HasExpression)
                && AttributeChecker.HasAny<string>(context.ColumnMappings.Select(AttributeFilters2.Instance.GetExpression)))
            {
                hasSkipNull = true;
            }
        }
        #endregion


        #region Public properties

        /// <summary>
        /// CancellationToken
        /// </summary>
#pragma warning disable CS1591
        public System.Threading.CancellationToken CancellationToken { get => cancellationToken; set => cancellationToken = value; }
#pragma warning restore CS1591

        /// <summary>
        /// This flag only holds a value; this file never reads it.
        /// </summary>
        internal bool UseTransactionScope { get => _useTransactionScope; set => _useTransactionScope = value; }
        /// <summary>
        /// This flag only holds a value; this file never reads it.
        /// </summary>
        internal bool UseStagingTable { get => _useStagingTable; set => _useStagingTable = value; }

        /// <summary>
        /// This is recomputed on every read, so it always reflects the current values of the three
        /// flags. The soft-delete rule in ValidateOptions depends on it.
        /// </summary>
        internal bool RequiresRowsAffectedValidation =>
            AuditEnabled || _requiresOutputValidation || ForceRowsAffectedValidation;

        /// <summary>
        /// Gets or sets the collection to perform audit.
        /// </summary>
        /// <value>The collection auditted.</value>
        public List<AuditEntry> AuditEntries
        {
            // The getter returns the stored list as it is and does not set KeepAuditLog.
            get => AuditEntries2;
            set
            {
                // Assigning AuditEntries turns KeepAuditLog on, even when the assigned list is
                // null. This setter never turns it off, and reading the property leaves it
                // unchanged.
                KeepAuditLog = true;
                AuditEntries2 = value;
            }
        }

        /// <summary>
        /// Gets or sets the mode used to perform audit.
        /// </summary>
        /// <value>The mode used to perform audit.</value>
        public AuditModeType AuditMode { get => auditMode; set => auditMode = value; }

        /// <summary>
        /// Gets or sets if the class will perform audit.
        /// </summary>
        /// <value><c>true</c> if audit is used; otherwise, <c>false</c>.</value>
        public bool UseAudit { get => AuditEnabled; set => AuditEnabled = value; }

        /// <summary>
        /// Gets or sets if the class will use async method.
        /// </summary>
        /// <value><c>true</c> if async method is used; otherwise, <c>false</c>.</value>
        public bool TestExecuteAsync { get => _testExecuteAsync; set => _testExecuteAsync = value; }

        internal bool UseInternalRetry { get => _useInternalRetry; set => _useInternalRetry = value; }

        /// <summary>
        /// Gets or sets if the rows affected validation is forced.
        /// </summary>
        /// <value><c>true</c> if rows are validate; otherwise, <c>false</c>.</value>
        public bool ForceRowsAffectedValidation { get => _forceRowsAffectedValidation; set => _forceRowsAffectedValidation = value; }

        /// <summary>
        /// Gets or sets internal options.
        /// </summary>
        public InternalOptions InternalOptions { get => _internalOptions; set => _internalOptions = value; }

        #region MySql

        /// <summary>
        /// When using MySql Provider, the class will disable locking row.
        /// This disabled lock may help to improve performance.
        /// </summary>
        /// <value><c>true</c> if locking is disabled; otherwise, <c>false</c>.</value>
        public bool MySqlDisableLocking { get => _mySqlDisableLocking; set => _mySqlDisableLocking = value; }

        #endregion
        #region PostgreSql

        /// <summary>
        /// When using PostgreSql Provider, the class will use the option 'overriding system value' to disable an identity column.
        /// NOTE, This option only work for PostgreSql.
        /// </summary>
        /// <value><c>true</c> if overriding system value is used; otherwise, <c>false</c>.</value>
        public bool UsePostgreSqlInsertOverridingSystemValue { get => _insertOverridingSystemValue; set => _insertOverridingSystemValue = value; }

        /// <summary>
        /// When using PostgreSql Provider, the class will use the option 'overriding user value' to use the default value rather than NULL for an identity column.
        /// NOTE, This option only work for PostgreSql.
        /// </summary>
        /// <value><c>true</c> if overriding user value is used; otherwise, <c>false</c>.</value>
        public bool UsePostgreSqlInsertOverridingUserValue { get => _insertOverridingUserValue; set => _insertOverridingUserValue = value; }

        /// <summary>
        /// Gets or sets PostgreSql binary Import Timeout.
        /// NOTE, You should use the official 'Npgsql' library.
        /// </summary>
        /// <value>The PostgreSql binary import timeout.</value>
        public TimeSpan PostgreSqlBinaryImportTimeout { get => _postgreSqlBinaryImportTimeout; set => _postgreSqlBinaryImportTimeout = value; }

        /// <summary>
        /// When using PostgreSql Provider, the class will use the option 'ON CONFLICT (primaryKey) DO NOTHING'
        /// to avoid a row to be duplicated when the primarykey is already there.
        /// NOTE, This option only work for PostgreSql, require use the 'BulkInsert' method with the option 'InsertIfNotExists = true;'.
        /// </summary>
        /// <value><c>true</c> if on conflict do nothing is used; otherwise, <c>false</c>.</value>
        public bool UsePostgreSqlInsertOnConflictDoNothing { get => _insertOnConflictDoNothing; set => _insertOnConflictDoNothing = value; }

        /// <summary>
        /// When using PostgreSql Provider with `BulkMerge` or `BulkSynchronize`, the class will use the option 'ON CONFLICT DO UPDATE'.
        /// </summary>
        /// <value>
        ///   <c>true</c> if use my insert on conflict do update; otherwise, <c>false</c>.
        /// </value>
        public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate { get => _insertOnConflictDoUpdate; set => _insertOnConflictDoUpdate = value; }

        /// <summary>
        /// Gets or sets if the PostgreSql time zone is used.
        /// </summary>
        /// <value>
        ///   <c>true</c> if use postgre SQL time zone; otherwise, <c>false</c>.
        /// </value>
        public bool UsePostgreSqlTimeZone { get => _usePostgreSqlTimeZone; set => _usePostgreSqlTimeZone = value; }

        /// <summary>
        /// Gets or sets if the specialized cast for identity is disabled for PostgreSql.
        /// </summary>
        /// <value>
        ///   <c>true</c> if disable specialized cast for PostgreSql; otherwise, <c>false</c>.
        /// </value>
        public bool DisablePostgreSqlSpecializedCastForIdentity { get => _disableSpecializedCastForIdentity; set => _disableSpecializedCastForIdentity = value; }

        /// <summary>
        /// Gets or sets if the second way to get the PostgreSql information schema is used.
        /// </summary>
        /// <value>
        ///   <c>true</c> if use postgre SQL get schema2; otherwise, <c>false</c>.
        /// </value>
        public bool UsePostgreSqlGetInformationSchema2 { get => _usePostgreSqlGetInformationSchema2; set => _usePostgreSqlGetInformationSchema2 = value; }

        /// <summary>
        /// Gets or sets if the PostgreSql unprepare is used.
        /// </summary>
        /// <value>
        ///   <c>true</c> if use postgre SQL unprepare; otherwise, <c>false</c>.
        /// </value>
        public bool UsePostgreSqlUnprepare { get => _usePostgreSqlUnprepare; set => _usePostgreSqlUnprepare = value; }
        #endregion

        internal bool UseCustomPrimaryKeyName { get => _useCustomPrimaryKeyName; set => _useCustomPrimaryKeyName = value; }

        #region AutoMap

        /// <summary>
        /// Gets or sets the auto mapping type with the class.
        /// </summary>
        /// <value>
        /// The type of auto mapping with the class.
        /// </value>
        public AutoMapType AutoMap { get => MappingType; set => MappingType = value; }

        /// <summary>
        /// Gets or sets the key column name used to generate the new column names for auto mapping.
        /// </summary>
        /// <value>
        /// The key column name.
        /// </value>
        public string AutoMapKeyName
        {
            // AutoMapKeyName and ByIndexerName share one storage, so a write through either name
            // is seen by both.
            get => ByIndexerName;
            set => ByIndexerName = value;
        }

        /// <summary>
        /// Gets or sets the identity column name used to generate the new column names for auto mapping.
        /// </summary>
        /// <value>
        /// The identity column name.
        /// </value>
        public string AutoMapIdentityName
        {
            // AutoMapIdentityName and ByName share one storage, so a write through either name is
            // seen by both.
            get => ByName;
            set => ByName = value;
        }

        /// <summary>
        /// If true, the identity output values are automatically mapped back to the corresponding entities
        /// for all <see cref="AutoMapType.EntityMapping"/> instances.
        /// </summary>
        public bool AutoMapOutputIdentity { get => InternalOptions._autoMapOutputIdentity; set => InternalOptions._autoMapOutputIdentity = value; }

        /// <summary>
        /// Gets or sets the expression used for the key
        /// </summary>
        /// <returns></returns>
        public Expression<Func<object, object>> AutoMapKeyExpression
        {
            // The getter casts the stored selector to Expression<Func<object, object>>. If
            // ByIndexerNameSelector holds an expression of another type, reading this property
            // throws InvalidCastException.
            get => (Expression<Func<object, object>>)ByIndexerNameSelector;
            set => ByIndexerNameSelector = value;
        }

        /// <summary>
        /// Gets or sets the expression used for the identity
        /// </summary>
        /// <returns></returns>
        public Expression<Func<object, object>> AutoMapIdentityExpression
        {
            // The getter casts ByNameSelector the same way, so a stored expression of another type
            // makes the read throw InvalidCastException.
            get => (Expression<Func<object, object>>)ByNameSelector;
            set => ByNameSelector = value;
        }

        /// <summary>
        /// Gets or sets the auto map value factory.
        /// </summary>
        /// <value>The auto map value factory.</value>
        public Func<string, object, object> AutoMapValueFactory { get => IndexerValueGetter; set => IndexerValueGetter = value; }

        /// <summary>
        /// Gets or sets the auto map column builder.
        /// </summary>
        /// <value>The auto map column builder.</value>
        public Action<string, ColumnMapping> AutoMapColumnBuilder { get => _autoMapColumnBuilder; set => _autoMapColumnBuilder = value; }
        #endregion

        #region Batch options

        /// <summary>
        /// Gets or sets the interval between batch.
        /// </summary>
        /// <value>The interval between batch.</value>
        public int BatchDelayInterval { get => _batchDelayInterval; set => _batchDelayInterval = value; }

        /// <summary>
        /// Gets or sets the batch size used to split bulk operation in multiple process.
        /// </summary>
        /// <value>The size of the batch.</value>
        public int BatchSize { get => _batchSize; set => _batchSize = value; }

        /// <summary>
        /// Gets or sets the maximum batch bulk operation to combine in a single command.
        /// 
        /// Allow to improve the bulk performance and reduce round trips.
        /// </summary>
        /// <value>The maximum number of batch.</value>
        public int CombineMaxCommand { get => _combineMaxCommand; set => _combineMaxCommand = value; }

        /// <summary>
        /// Gets or sets the timeout in second of a single batch.
        /// </summary>
        /// <value>The batch timeout in second.</value>
        public int BatchTimeout
        {
            get => _batchTimeout;
            set
            {
                _batchTimeout = value;
                // A timeout of exactly 0 turns NoTimeout on, and any other value, negatives
                // included, turns it off. For example, BatchTimeout = 0 gives NoTimeout = true,
                // and BatchTimeout = 30 gives NoTimeout = false. Each assignment overwrites
                // whatever NoTimeout held before.
                NoTimeout = BatchTimeout == 0;
            }
        }
        #endregion

        /// <summary>
        /// Gets or sets the case sensitive used by property or field of a list of object.
        /// </summary>
        /// <value>
        /// The type of the case sensitive.
        /// </value>
        public CaseSensitiveType CaseSensitive { get => CaseSensitivity; set => CaseSensitivity = value; }

        /// <summary>
        /// Gets or sets the column input names used with the method `BulkInsert`.
        /// </summary>
        /// <value>
        /// The column input names.
        /// </value>
        public List<string> ColumnInputNames { get => _columnInputNames; set => _columnInputNames = value; }

        /// <summary>
        /// Gets or sets the column input output names used with the method `BulkMerge` or/and `BulkSynchronize`.
        /// </summary>
        /// <value>
        /// The column input output names.
        /// </value>
        public List<string> ColumnInputOutputNames { get => _columnInputOutputNames; set => _columnInputOutputNames = value; }

        /// <summary>
        /// Gets or sets the column output names.
        /// </summary>
        /// <value>
        /// The column output names.
        /// </value>
        public List<string> ColumnOutputNames { get => _columnOutputNames; set => _columnOutputNames = value; }

        /// <summary>
        /// Gets or sets the name of column primary key.
        /// </summary>
        /// <value>
        /// The name of column primary key.
        /// </value>
        public List<string> ColumnPrimaryKeyNames { get => _columnPrimaryKeyNames; set => _columnPrimaryKeyNames = value; }

        /// <summary>
        /// Gets or sets the name of column which will be used in the where statement to delete row when using `BulkSynchronize` with `IsDeleteFromSubset` value equal to true.
        /// </summary>
        /// <value>
        /// The name of column which will be used in the where statement to delete row.
        /// </value>
        public List<string> ColumnSynchronizeDeleteKeySubsetNames { get => _columnSynchronizeDeleteKeySubsetNames; set => _columnSynchronizeDeleteKeySubsetNames = value; }

        /// <summary>
        /// Gets or sets the name of column unless `ignore` when using `BulkMerge` and inserting the row.
        /// </summary>
        /// <value>
        /// The name of column to ignore while using `BulkMerge` and inserting the row.
        /// </value>
        public List<string> IgnoreOnMergeInsertNames { get => _columnIgnoreOnMergeInsertNames; set => _columnIgnoreOnMergeInsertNames = value; }

        /// <summary>
        /// Gets or sets the name of column unless `ignore` when using `BulkMerge` and updating the row.
        /// </summary>
        /// <value>
        /// The name of column to ignore while using `BulkMerge` and updating the row.
        /// </value>
        public List<string> IgnoreOnMergeUpdateNames { get => _columnIgnoreOnMergeUpdateNames; set => _columnIgnoreOnMergeUpdateNames = value; }

        /// <summary>
        /// ------------------------------- BULK Synchronize -----------------------------------
        /// </summary>
        public List<string> IgnoreOnSynchronizeInsertNames { get => _columnIgnoreOnSynchronizeInsertNames; set => _columnIgnoreOnSynchronizeInsertNames = value; }

        /// <summary>
        /// Gets or sets the name of column unless `ignore` when using `BulkSynchronize` and updating the row.
        /// </summary>
        /// <value>
        /// The name of column to ignore while using `BulkSynchronize` and updating the row.
        /// </value>
        public List<string> IgnoreOnSynchronizeUpdateNames { get => _columnIgnoreOnSynchronizeUpdateNames; set => _columnIgnoreOnSynchronizeUpdateNames = value; }

        /// <summary>
        /// Gets or sets the name of column unless `ignore` when (using `BulkInsert` or) using `BulkMerge` and inserting the row.
        /// </summary>
        /// <value>
        /// The name of column to ignore while using `BulkInsert` or `BulkMerge` and inserting the row.
        /// </value>
        public List<string> IgnoreOnInsertNames { get => _columnIgnoreOnInsertNames; set => _columnIgnoreOnInsertNames = value; }

        /// <summary>
        /// Gets or sets the name of column unless `ignore` when (using `BulkUpdate` or) using `BulkMerge` and updating the row.
        /// </summary>
        /// <value>
        /// The name of column to ignore while using `BulkUpdate` or `BulkMerge` and updating the row.
        /// </value>
        public List<string> IgnoreOnUpdateNames { get => _columnIgnoreOnUpdateNames; set => _columnIgnoreOnUpdateNames = value; }

        /// <summary>
        /// ------------------------------ BULK MERGE UPDATE --------------------------------
        /// </summary>
        public List<string> MergeMatchedAndConditionNames
        {
            // The getter returns the stored list without copying it, so changes made through the
            // returned list affect the operation.
            get => _mergeMatchedAndConditionNames;
            set => _mergeMatchedAndConditionNames = value;
        }

        /// <summary>
        /// ... BULK MERGE UPDATE ...
        /// </summary>
        public List<string> MergeMatchedAndOneNotConditionNames
        {
            // The getter returns the stored list without copying it, so changes made through the
            // returned list affect the operation.
            get => _mergeMatchedAndOneNotConditionNames;
            set => _mergeMatchedAndOneNotConditionNames = value;
        }

        /// <summary>
        /// ... BULK UPDATE MERGE ...
        /// </summary>
        public List<string> UpdateMatchedAndConditionNames { get => _updateMatchedAndConditionNames; set => _updateMatchedAndConditionNames = value; }

        /// <summary>
        /// ... BULK UPDATE MERGE ...
        /// </summary>
        public List<string> UpdateMatchedAndOneNotConditionNames { get => _updateMatchedAndOneNotConditionNames; set => _updateMatchedAndOneNotConditionNames = value; }

        /// <summary>
        /// ... BULK DELETE ...
        /// </summary>
        public List<string> DeleteMatchedAndConditionNames { get => _deleteMatchedAndConditionNames; set => _deleteMatchedAndConditionNames = value; }

        /// <summary>
        /// ... BULK DELETE ...
        /// </summary>
        public List<string> DeleteMatchedAndOneNotConditionNames { get => _deleteMatchedAndOneNotConditionNames; set => _deleteMatchedAndOneNotConditionNames = value; }

        /// <summary>
        /// -------------------------------- BULK SYNCHRONIZE ---------------------------------
        /// </summary>
        public List<string> SynchronizeMatchedAndConditionNames { get => _synchronizeMatchedAndConditionNames; set => _synchronizeMatchedAndConditionNames = value; }

        /// <summary>
        /// ... BULK SYNCHRONIZE MERGE ...
        /// </summary>
        public List<string> SynchronizeMatchedAndOneNotConditionNames { get => _synchronizeMatchedAndOneNotConditionNames; set => _synchronizeMatchedAndOneNotConditionNames = value; }

        /// <summary>
        /// -------------------------------- BULK MERGE --------------------------------
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndConditionNames { get => _columnIgnoreOnMergeMatchedAndConditionNames; set => _columnIgnoreOnMergeMatchedAndConditionNames = value; }

        /// <summary>
        /// ... BULK MERGE ...
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames { get => _columnIgnoreOnMergeMatchedAndOneNotConditionNames; set => _columnIgnoreOnMergeMatchedAndOneNotConditionNames = value; }

        /// <summary>
        /// -------------------------------- BULK DELETE --------------------------------
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndConditionNames { get => _columnIgnoreOnDeleteMatchedAndConditionNames; set => _columnIgnoreOnDeleteMatchedAndConditionNames = value; }

        /// <summary>
        /// ... BULK DELETE ...
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames { get => _columnIgnoreOnDeleteMatchedAndOneNotConditionNames; set => _columnIgnoreOnDeleteMatchedAndOneNotConditionNames = value; }

        /// <summary>
        /// -------------------------------- BULK UPDATE --------------------------------
        /// </summary>
        public List<string> IgnoreOnUpdateMatchedAndConditionNames { get => _columnIgnoreOnUpdateMatchedAndConditionNames; set => _columnIgnoreOnUpdateMatchedAndConditionNames = value; }

        /// <summary>
        /// ... BULK UPDATE ...
        /// </summary>
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames { get => _columnIgnoreOnUpdateMatchedAndOneNotConditionNames; set => _columnIgnoreOnUpdateMatchedAndOneNotConditionNames = value; }

        /// <summary>
        /// -------------------------------- BULK SYNCHRONIZE --------------------------------
        /// </summary>
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames { get => _columnIgnoreOnSynchronizeMatchedAndConditionNames; set => _columnIgnoreOnSynchronizeMatchedAndConditionNames = value; }

        /// <summary>
        /// ... BULK SYNCHRONIZE ...
        /// </summary>
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames { get => _columnIgnoreOnSynchronizeMatchedAndOneNotConditionNames; set => _columnIgnoreOnSynchronizeMatchedAndOneNotConditionNames = value; }

        /// <summary>
        /// -------------------------------- BULK MERGE --------------------------------
        /// </summary>
        public List<string> CoalesceOnMergeUpdateNames { get => _columnCoalesceOnMergeUpdateNames; set => _columnCoalesceOnMergeUpdateNames = value; }

        /// <summary>
        /// ... BULK MERGE ...
        /// </summary>
        public List<string> CoalesceDestinationOnMergeUpdateNames { get => _columnCoalesceDestinationOnMergeUpdateNames; set => _columnCoalesceDestinationOnMergeUpdateNames = value; }

        /// <summary>
        /// -------------------------------- BULK SYNCHRONIZE --------------------------------
        /// </summary>
        public List<string> CoalesceOnSynchronizeUpdateNames { get => _columnCoalesceOnSynchronizeUpdateNames; set => _columnCoalesceOnSynchronizeUpdateNames = value; }

        /// <summary>
        /// ... BULK SYNCHRONIZE ...
        /// </summary>
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames { get => _columnCoalesceDestinationOnSynchronizeUpdateNames; set => _columnCoalesceDestinationOnSynchronizeUpdateNames = value; }

        /// <summary>
        /// -------------------------------- BULK UPDATE --------------------------------
        /// </summary>
        public List<string> CoalesceOnUpdateNames { get => _columnCoalesceOnUpdateNames; set => _columnCoalesceOnUpdateNames = value; }

        /// <summary>
        /// ... BULK UPDATE ...
        /// </summary>
        public List<string> CoalesceDestinationOnUpdateNames { get => _columnCoalesceDestinationOnUpdateNames; set => _columnCoalesceDestinationOnUpdateNames = value; }

        /// <summary>
        /// ------------------------------ BULK MERGE INPUT ------------------------------------
        /// </summary>
        public List<string> OnMergeUpdateInputNames { get => _columnOnMergeUpdateInputNames; set => _columnOnMergeUpdateInputNames = value; }

        /// <summary>
        /// ... BULK MERGE INPUT ...
        /// </summary>
        public List<string> OnMergeInsertInputNames { get => _columnOnMergeInsertInputNames; set => _columnOnMergeInsertInputNames = value; }

        /// <summary>
        /// ------------------------------ BULK SYNCHRONIZE INPUT ------------------------------------
        /// </summary>
        public List<string> OnSynchronizeUpdateInputNames { get => _columnOnSynchronizeUpdateInputNames; set => _columnOnSynchronizeUpdateInputNames = value; }

        /// <summary>
        /// ... BULK SYNCHRONIZE INPUT ...
        /// </summary>
        public List<string> OnSynchronizeInsertInputNames { get => _columnOnSynchronizeInsertInputNames; set => _columnOnSynchronizeInsertInputNames = value; }

        /// <summary>
        /// ------------------------------ BULK STAGING INSERT ------------------------------------
        /// </summary>
        public List<string> ColumnStagingTableFormulaNames { get => _columnStagingIntoFinalTableFormulaNames; set => _columnStagingIntoFinalTableFormulaNames = value; }

        /// <summary>
        /// Gets or sets the name of column unless `ignore` when outputting identity or the full mapping when using `BulkInsert`, `BulkMerge` or `BulkSynchronize`.
        /// </summary>
        /// <value>
        /// The name of column to ignore while outputting identity or the full mapping when using `BulkInsert`, `BulkMerge` or `BulkSynchronize`.
        /// </value>
        public List<string> IgnoreColumnOutputNames { get => _columnIgnoreColumnOutputNames; set => _columnIgnoreColumnOutputNames = value; }

        /// <summary>
        /// Gets or sets the expression input used while executing the bulk operation.
        /// </summary>
        /// <value>
        /// The expression input.
        /// </value>
        public LambdaExpression LambdaInputExpression { get => ColumnInputLambda; set => ColumnInputLambda = value; }

        /// <summary>
        /// Gets or sets the expression for merge.
        /// </summary>
        /// <value>
        /// The expression for merge.
        /// </value>
        public LambdaExpression LambdaInputOutputExpression { get => ColumnInputOutputLambda; set => ColumnInputOutputLambda = value; }

        /// <summary>
        /// Gets or sets the expression output used while executing the bulk operation.
        /// </summary>
        /// <value>
        /// The expression output.
        /// </value>
        public LambdaExpression LambdaOutputExpression { get => ColumnOutputLambda; set => ColumnOutputLambda = value; }

        /// <summary>
        /// Gets or sets the expression for the primary key.
        /// </summary>
        /// <value>
        /// The expression for the primary key.
        /// </value>
        public LambdaExpression LambdaPrimaryKeyExpression { get => PrimaryKeyExpression; set => PrimaryKeyExpression = value; }

        /// <summary>
        /// Gets or sets the lambda expression synchronize delete.
        /// </summary>
        /// <value>
        /// The lambda expression synchronize delete.
        /// </value>
        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression { get => SynchronizeDeleteKeyExpression; set => SynchronizeDeleteKeyExpression = value; }

        /// <summary>
        /// Gets or sets expression to use to exclude from the outputted Identity or the full mapping when using `BulkInsert`, `BulkMerge` or `BulkSynchronize`.
        /// </summary>
        /// <value>
        /// The lambda expression indicate the columns to exclude from the output while using while outputting identity or the full mapping when using `BulkInsert`, `BulkMerge` or `BulkSynchronize`.
        /// </value>
        public LambdaExpression LambdaIgnoreColumnOutputExpression { get => IgnoreColumnOutputLambda; set => IgnoreColumnOutputLambda = value; }

        /// <summary>
        /// Gets or sets expression to use to exclude from changes when executing `BulkInsert`.
        /// </summary>
        /// <value>
        /// The lambda expression indicate the columns to exclude from changes when executing `BulkInsert`.
        /// </value>
        public LambdaExpression LambdaIgnoreOnInsertExpression { get => IgnoreOnInsertLambda; set => IgnoreOnInsertLambda = value; }

        /// <summary>
        /// Gets or sets expression to use to exclude from changes when executing `BulkUpdate`.
        /// </summary>
        /// <value>
        /// The lambda expression indicate the columns to exclude from changes when executing `BulkUpdate`.
        /// </value>
        public LambdaExpression LambdaIgnoreOnUpdateExpression { get => IgnoreOnUpdateLambda; set => IgnoreOnUpdateLambda = value; }

        /// <summary>
        /// Gets or sets expression to use to exclude from changes when executing `BulkMerge` and performing an `Insert`.
        /// </summary>
        /// <value>
        /// The lambda expression indicate the columns to exclude from changes when executing `BulkMerge` and performing an `Insert`.
        /// </value>
        public LambdaExpression LambdaIgnoreOnMergeInsertExpression { get => IgnoreOnMergeInsertLambda; set => IgnoreOnMergeInsertLambda = value; }

        /// <summary>
        /// Gets or sets expression to use to exclude from changes when executing `BulkMerge` and performing an `Update`.
        /// </summary>
        /// <value>
        /// The lambda expression indicate the columns to exclude from changes when executing `BulkMerge` and performing an `Update`.
        /// </value>
        public LambdaExpression LambdaIgnoreOnMergeUpdateExpression { get => IgnoreOnMergeUpdateLambda; set => IgnoreOnMergeUpdateLambda = value; }

        /// <summary>
        /// Gets or sets expression to use to exclude from changes when executing `BulkSynchronize` and performing an `Insert`.
        /// </summary>
        /// <value>
        /// The lambda expression indicate the columns to exclude from changes when executing `BulkSynchronize` and performing an `Insert`.
        /// </value>
        public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression { get => IgnoreOnSynchronizeInsertLambda; set => IgnoreOnSynchronizeInsertLambda = value; }

        /// <summary>
        /// Gets or sets expression to use to exclude from changes when executing `BulkSynchronize` and performing an `Update`.
        /// </summary>
        /// <value>
        /// The lambda expression indicate the columns to exclude from changes when executing `BulkSynchronize` and performing an `Update`.
        /// </value>
        public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression { get => IgnoreOnSynchronizeUpdateLambda; set => IgnoreOnSynchronizeUpdateLambda = value; }

        /// <summary>
        /// ----------------------- BULK MERGE --------------------------
        /// </summary>
        public LambdaExpression LambdaMergeMatchedAndConditionExpression { get => MergeMatchedAndConditionLambda; set => MergeMatchedAndConditionLambda = value; }

        /// <summary>
        /// ... BULK MERGE ...
        /// </summary>
        public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression { get => MergeMatchedAndOneNotConditionLambda; set => MergeMatchedAndOneNotConditionLambda = value; }

        /// <summary>
        /// ----------------------- BULK UPDATE --------------------------
        /// </summary>
        public LambdaExpression LambdaUpdateMatchedAndConditionExpression { get => UpdateMatchedAndConditionLambda; set => UpdateMatchedAndConditionLambda = value; }

        /// <summary>
        /// ... BULK UPDATE ...
        /// </summary>
        public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression { get => UpdateMatchedAndOneNotConditionLambda; set => UpdateMatchedAndOneNotConditionLambda = value; }

        /// <summary>
        /// ----------------------- BULK DELETE --------------------------
        /// </summary>
        public LambdaExpression LambdaDeleteMatchedAndConditionExpression { get => DeleteMatchedAndConditionLambda; set => DeleteMatchedAndConditionLambda = value; }

        /// <summary>
        /// ... BULK DELETE ...
        /// </summary>
        public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression { get => DeleteMatchedAndOneNotConditionLambda; set => DeleteMatchedAndOneNotConditionLambda = value; }

        /// <summary>
        /// ----------------------- BULK SYNCHRONIZE --------------------------
        /// </summary>
        public LambdaExpression LambdaSynchronizeMatchedAndConditionExpression { get => SynchronizeMatchedAndConditionLambda; set => SynchronizeMatchedAndConditionLambda = value; }

        /// <summary>
        /// ... BULK SYNCHRONIZE ...
        /// </summary>
        public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression { get => SynchronizeMatchedAndOneNotConditionLambda; set => SynchronizeMatchedAndOneNotConditionLambda = value; }

        /// <summary>
        /// ----------------------- BULK MERGE --------------------------
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression { get => IgnoreOnMergeMatchedAndConditionLambda; set => IgnoreOnMergeMatchedAndConditionLambda = value; }

        /// <summary>
        /// ... BULK MERGE ...
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression { get => IgnoreOnMergeMatchedAndOneNotConditionLambda; set => IgnoreOnMergeMatchedAndOneNotConditionLambda = value; }

        /// <summary>
        /// ----------------------- BULK DELETE --------------------------
        /// </summary>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression { get => IgnoreOnDeleteMatchedAndConditionLambda; set => IgnoreOnDeleteMatchedAndConditionLambda = value; }

        /// <summary>
        /// ... BULK DELETE ...
        /// </summary>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression { get => IgnoreOnDeleteMatchedAndOneNotConditionLambda; set => IgnoreOnDeleteMatchedAndOneNotConditionLambda = value; }

        /// <summary>
        /// ----------------------- BULK SYNCHRONIZE --------------------------
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression { get => IgnoreOnSynchronizeMatchedAndConditionLambda; set => IgnoreOnSynchronizeMatchedAndConditionLambda = value; }

        /// <summary>
        /// ... BULK SYNCHRONIZE ...
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression { get => IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; set => IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value; }

        /// <summary>
        /// ------------------------- BULK MERGE ---------------------------------
        /// </summary>
        public LambdaExpression LambdaCoalesceOnMergeUpdateExpression { get => CoalesceOnMergeUpdateLambda; set => CoalesceOnMergeUpdateLambda = value; }

        /// <summary>
        /// ... BULK MERGE ...
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression { get => CoalesceDestinationOnMergeUpdateLambda; set => CoalesceDestinationOnMergeUpdateLambda = value; }

        /// <summary>
        /// ------------------------- BULK SYNCHRONIZE ---------------------------------
        /// </summary>
        public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression { get => CoalesceOnSynchronizeUpdateLambda; set => CoalesceOnSynchronizeUpdateLambda = value; }

        /// <summary>
        /// ... BULK SYNCHRONIZE ...
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression { get => CoalesceDestinationOnSynchronizeUpdateLambda; set => CoalesceDestinationOnSynchronizeUpdateLambda = value; }

        /// <summary>
        /// ------------- ... BULK UPDATE ... --------------------
        /// </summary>
        public LambdaExpression LambdaCoalesceOnUpdateExpression { get => CoalesceOnUpdateLambda; set => CoalesceOnUpdateLambda = value; }

        /// <summary>
        /// ... BULK UPDATE ...
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression { get => CoalesceDestinationOnUpdateLambda; set => CoalesceDestinationOnUpdateLambda = value; }

        /// <summary>
        /// --------------- ... BULK MERGE ... ------------------
        /// </summary>
        public LambdaExpression LambdaOnMergeUpdateInputExpression { get => MergeUpdateInput; set => MergeUpdateInput = value; }

        /// <summary>
        /// ... BULK MERGE ...
        /// </summary>
        public LambdaExpression LambdaOnMergeInsertInputExpression { get => MergeInsertInput; set => MergeInsertInput = value; }

        /// <summary>
        /// --------------- ... BULK STAGING ... ------------------
        /// </summary>
        public LambdaExpression LambdaColumnStagingTableFormulaExpression { get => ColumnStagingTableFormulaLambda; set => ColumnStagingTableFormulaLambda = value; }

        /// <summary>
        /// --------------- ... BULK SYNCHRONIZE ... ------------------
        /// </summary>
        public LambdaExpression LambdaOnSynchronizeUpdateInputExpression { get => SynchronizeUpdateInput; set => SynchronizeUpdateInput = value; }

        /// <summary>
        /// ... BULK SYNCHRONIZE ...
        /// </summary>
        public LambdaExpression LambdaOnSynchronizeInsertInputExpression { get => SynchronizeInsertInput; set => SynchronizeInsertInput = value; }

        /// <summary>
        /// Gets or sets the expression input used while executing the bulk operation.
        /// </summary>
        /// <value>
        /// The expression input.
        /// </value>
        public Expression<Func<object, object>> ColumnInputExpression { get => (Expression<Func<object, object>>)ColumnInputLambda; set => ColumnInputLambda = value; }

        /// <summary>
        /// Gets or sets the expression for merge.
        /// </summary>
        /// <value>
        /// The expression for merge.
        /// </value>
        public Expression<Func<object, object>> ColumnInputOutputExpression { get => (Expression<Func<object, object>>)ColumnInputOutputLambda; set => ColumnInputOutputLambda = value; }

        /// <summary>
        /// Gets or sets the expression output used while executing the bulk operation.
        /// </summary>
        /// <value>
        /// The expression output.
        /// </value>
        public Expression<Func<object, object>> ColumnOutputExpression { get => (Expression<Func<object, object>>)ColumnOutputLambda; set => ColumnOutputLambda = value; }

        /// <summary>
        /// Gets or sets the column primary key expression.
        /// </summary>
        /// <value>
        /// The column primary key expression.
        /// </value>
        public Expression<Func<object, object>> ColumnPrimaryKeyExpression { get => (Expression<Func<object, object>>)PrimaryKeyExpression; set => PrimaryKeyExpression = value; }
        #endregion

        #region Options and state read by the engine

        public Action<object, StringBuilder> AddLogExecuted { get => _onExecuted; set => _onExecuted = value; }
        public Action<object, StringBuilder> AddLogExecuting { get => _onExecuting; set => _onExecuting = value; }
        public bool AllowDuplicateKeys { get; set; }
        public bool AllowUpdatePrimaryKeys { get; set; }
        public bool AutoMapOutputDirection { get; set; } = true;
        public bool? AutoTruncate { get; set; }
        public Action<BulkOperation> BulkOperationExecuted { get; set; }
        public Action<BulkOperation> BulkOperationExecuting { get; set; }
        public ColumnMappingCollection ColumnMappings { get; set; } = new ColumnMappingCollection();
        public string ColumnSynchronizeDeleteKeySubsetFormula { get; set; }
        public bool CommandParameterAddRowIndex { get; set; }
        public string CommandParameterPrefix { get; set; }
        public string CommandParameterSuffix { get; set; }
        public Func<DbConnection> ConnectionFactory { get; set; }
        public string ConnectionName { get; set; }
        public CustomProvider CustomProvider { get; set; }
        public object DataSource { get; set; }
        public bool Debug1 { get; set; }
        public DefaultValueResolutionType DefaultValueResolution { get; set; }
        public Action<BulkOperation> DeleteFromQueryExecuted { get; set; }
        public string DeleteMatchedAndFormula { get; set; }
        public string DeletePrimaryKeyAndFormula { get; set; }
        public string DeleteStagingTableFilterFormula { get; set; }
        public string DestinationSchemaName { get; set; }
        public string DestinationTableName { get; set; }
        public bool DisableColumnPrimaryKeyAutoInput { get; set; }
        public bool DisableDotCheckForEscapeTableName { get; set; }
        public bool DisableInformationSchemaCache { get; set; }
        public bool DisablePrimaryKeyNullCheck { get; set; }
        public bool DisableSqlBulkCopyDirect { get; set; }
        public bool DisableTemporaryTableClusteredIndex { get; set; }
        public ErrorModeType ErrorMode { get; set; }
        public List<BulkOperationError> Errors { get; set; } = new List<BulkOperationError>();
        public bool ForceOutputFromUnmodifiedRow { get; set; }
        public bool HasColumnEncrypted { get; set; }
        public bool IgnoreOnMergeInsert { get; set; }
        public bool IgnoreOnMergeUpdate { get; set; }
        public bool IncludeGraph { get; set; }
        public Action<BulkOperation> IncludeGraphOperationBuilder { get; set; }
        public bool InsertIfNotExists { get; set; }
        public bool InsertKeepIdentity { get; set; }
        public string InsertNotMatchedAndFormula { get; set; }
        public string InsertPrimaryKeyAndFormula { get; set; }
        public string InsertStagingTableFilterFormula { get; set; }
        public InternalTransactionType InternalTransaction { get; set; }
        public bool IsCheckConstraintOnInsertDisabled { get; set; }
        public bool IsReadOnly { get; set; }
        public Func<string, string> MatchNameFactory { get; set; }
        public bool MatchNamesWithUnderscores { get; set; }
        public bool MergeKeepIdentity { get; set; }
        public string MergeMatchedAndFormula { get; set; }
        public string MergeNotMatchedAndFormula { get; set; }
        public string MergePrimaryKeyAndFormula { get; set; }
        public string MergeStagingTableFilterFormula { get; set; }
        public bool OnMergeUpdateUseCoalesce { get; set; }
        public bool OnMergeUpdateUseCoalesceDestination { get; set; }
        public bool OnSynchronizeUpdateUseCoalesce { get; set; }
        public bool OnSynchronizeUpdateUseCoalesceDestination { get; set; }
        public bool OnUpdateUseCoalesce { get; set; }
        public bool OnUpdateUseCoalesceDestination { get; set; }
        public string OracleDeleteTableHintSql { get; set; }
        public string OracleInsertTableHintSql { get; set; }
        public string OracleMergeInsertTableHintSql { get; set; }
        public string OracleMergeUpdateTableHintSql { get; set; }
        public string OracleSelectInsertIfNotExistsTableHintSql { get; set; }
        public string OracleUpdateTableHintSql { get; set; }
        public Assembly ProviderAssembly { get; set; }
        public string QueryHint { get; set; }
        public ResolutionType Resolution { get; set; } = ResolutionType.Smart;
        public int RetryCount { get; set; }
        public TimeSpan RetryInterval { get; set; } = TimeSpan.Zero;
        public int? SqlBulkCopyOptions { get; set; }
        public string SynchronizeDeleteDestinationTableFilterFormula { get; set; }
        public bool SynchronizeIgnoreInsert { get; set; }
        public bool SynchronizeIgnoreUpdate { get; set; }
        public string SynchronizeMatchedAndFormula { get; set; }
        public string SynchronizeNotMatchedAndFormula { get; set; }
        public bool SynchronizeOnlyDelete { get; set; }
        public string SynchronizePrimaryKeyAndFormulaDelete { get; set; }
        public string SynchronizePrimaryKeyAndFormulaMerge { get; set; }
        public string SynchronizeSoftDeleteFormula { get; set; }
        public string TableHintSql { get; set; }
        public int TempBatchByTableSize { get; set; } = 1;
        public int TempInsertBatchSize { get; set; }
        public int TempMinRecord { get; set; } = 11;
        public string TemporaryTableAppendSql { get; set; }
        public bool TemporaryTableCreate { get; set; }
        public bool TemporaryTableCreateAndDrop { get; set; }
        public bool TemporaryTableIsMemory { get; set; }
        public string TemporaryTableName { get; set; }
        public bool TemporaryTablePersist { get; set; }
        public string TemporaryTableSchemaName { get; set; }
        public bool TemporaryTableUseSameName { get; set; }
        public bool TemporaryTableUseTableLock { get; set; }
        public DbTransaction Transaction { get; set; }
        public System.Data.IsolationLevel? TransactionIsolationLevel { get; set; }
        public bool UnsafeMode { get; set; }
        public string UpdateMatchedAndFormula { get; set; }
        public string UpdatePrimaryKeyAndFormula { get; set; }
        public string UpdateStagingTableFilterFormula { get; set; }
        public bool UseCompile { get; set; }
        public bool UseLegacyBatchOperation { get; set; }
        public bool UseOracleGlobalSequenceIndexTable { get; set; }
        public bool UsePermanentTable { get; set; }
        public bool UseRowsAffected { get; set; }
        public bool UseSmartMatchNames { get; set; }
        public bool UseTableLock { get; set; }
        public bool UseTempDbForColumnEncrypted { get; set; }
        public bool ValidateAllDestinationMapped { get; set; }
        public bool ValidateAllSourceMapped { get; set; }
        public bool ValidateNoDuplicateKey { get; set; }

        internal bool _isDapperPlus;
        internal bool _isLinqToSql;
        internal Action<BulkOperation> AfterBatchAction;
        internal Action<BulkOperation> AfterOperationAction;
        internal bool AlwaysResetCommand;
        internal bool ApplyRowNumber;
        internal System.Collections.Concurrent.ConcurrentBag<AuditEntry> AuditBag = new System.Collections.Concurrent.ConcurrentBag<AuditEntry>();
        internal List<AuditEntry> AuditEntries2;
        internal LambdaExpression SynchronizeMatchedAndConditionLambda;
        internal AuditModeType auditMode;
        internal List<ColumnMapping> basicMappings;
        internal BulkTableProvider BulkWriter;
        internal string ByIndexerName;
        internal LambdaExpression ByIndexerNameSelector;
        internal string ByName;
        internal LambdaExpression ByNameSelector;
        internal System.Threading.CancellationToken cancellationToken;
        internal CaseSensitiveType CaseSensitivity;
        internal LambdaExpression CoalesceDestinationOnMergeUpdateLambda;
        internal LambdaExpression IgnoreOnMergeMatchedAndOneNotConditionLambda;
        internal LambdaExpression CollationExpression;
        internal LambdaExpression ColumnStagingTableFormulaLambda;
        internal LambdaExpression ColumnInputLambda;
        internal LambdaExpression ColumnInputOutputLambda;
        internal LambdaExpression CoalesceOnSynchronizeUpdateLambda;
        internal DbConnection Connection;
        internal bool cpu;
        internal LambdaExpression MergeMatchedAndOneNotConditionLambda;
        internal bool? HasUdtColumns;
        internal string CurrentTemporaryTableName;
        internal LambdaExpression IgnoreColumnOutputLambda;
        internal LambdaExpression IgnoreOnUpdateLambda;
        internal LambdaExpression IgnoreOnUpdateMatchedAndOneNotConditionLambda;
        internal string DeleteMatchedAndFilterFormula;
        internal LambdaExpression IgnoreOnMergeUpdateLambda;
        internal Dictionary<string, string> DestinationToSourceColumnsMapping;
        internal List<ColumnMapping> directMappings;
        internal bool DropTemporaryTable;
        internal bool escapeTableName;
        internal LambdaExpression IgnoreOnSynchronizeUpdateLambda;
        internal bool ForceOutputFromExistingRow;
        internal LambdaExpression IgnoreOnDeleteMatchedAndConditionLambda;
        internal LambdaExpression CoalesceOnMergeUpdateLambda;
        internal bool HasDuplicateColumnAlias;
        internal bool HasEncryptedColumns;
        internal bool HasNoActionSelect;
        internal bool hasSkipNull;
        internal LambdaExpression CoalesceDestinationOnUpdateLambda;
        internal LambdaExpression CoalesceOnUpdateLambda;
        internal LambdaExpression IgnoreOnUpdateMatchedAndConditionLambda;
        internal bool IgnoreSqlBulkCopyOptions;
        internal LambdaExpression MergeMatchedAndConditionLambda;
        internal Func<string, object, object> IndexerValueGetter;
        internal LambdaExpression IgnoreOnSynchronizeInsertLambda;
        internal bool InsertIfNotExistsEnabled;
        internal bool InsertOverride;
        internal bool InsertPrimaryKeyOnExistingIdentityColumn;
        internal bool InsertUseCustomKeys;
        internal IList InternalColumnMappings;
        internal bool IsEntityFramework;
        internal bool IsIdentity;
        internal bool IsInputDataRowNumberOriginalAll;
        /// <summary>Whether the running action copies the source identity values (its KeepIdentity option).</summary>
        internal bool IsKeepIdentity => (ActionType == BulkOperationActionType.Insert && InsertKeepIdentity)
                                        || (ActionType == BulkOperationActionType.Merge && MergeKeepIdentity)
                                        || (ActionType == BulkOperationActionType.Synchronize && SynchronizeKeepIdentity);
        internal bool IsOutputIdentity;
        internal bool IsSingleAction;
        internal bool IsSqlBulkCopyInsertIntoDestination;
        internal bool IsUpdateSkipped;
        internal bool jqj;
        internal bool KeepAuditLog;
        internal AutoMapType MappingType;
        internal int MaxCommandsPerBatch;
        internal LambdaExpression MergeInsertInput;
        internal bool MergeInsertOverride;
        internal string MergeInsertWhere;
        internal string MergeMatchedAndFilterFormula;
        internal LambdaExpression MergeUpdateInput;
        internal bool MergeUseCustomKeys;
        internal bool NoTimeout;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndConditionLambda;
        internal string OracleDeleteTableHint;
        internal string OracleInsertTableHint;
        internal string OracleMergeInsertTableHint;
        internal string OracleMergeUpdateTableHint;
        internal string OracleUpdateTableHint;
        internal LambdaExpression IgnoreOnMergeInsertLambda;
        internal LambdaExpression ColumnOutputLambda;
        internal bool OutputInsertedOnly;
        internal int ParallelBatchPerTask = 1;
        internal int ParallelBatchThreshold;
        internal LambdaExpression IgnoreOnMergeMatchedAndConditionLambda;
        internal bool PartitionStagingByPrimaryKey;
        internal LambdaExpression PrimaryKeyExpression;
        internal LambdaExpression CoalesceDestinationOnSynchronizeUpdateLambda;
        internal Dictionary<string, string> PropertyToColumnNames;
        internal LambdaExpression IgnoreOnInsertLambda;
        internal bool RemoveDuplicateKeys;
        internal bool RequireReadOnly;
        internal LambdaExpression SynchronizeMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotConditionLambda;
        internal bool AuditEnabled;
        internal LambdaExpression DeleteMatchedAndOneNotConditionLambda;
        internal int? SqlBulkCopyOptionsValue;
        internal LambdaExpression SynchronizeDeleteKeyExpression;
        internal string SynchronizeDeleteKeySubsetFormula;
        internal string SynchronizeDeleteSubsetFormula;
        internal LambdaExpression SynchronizeInsertInput;
        internal string SynchronizeInsertWhere;
        internal bool SynchronizeKeepIdentity;
        internal string SynchronizeMatchedAndFilterFormula;
        internal LambdaExpression SynchronizeUpdateInput;
        internal bool SynchronizeUseCustomKeys;
        internal bool SyncInsertOverride;
        internal LambdaExpression DeleteMatchedAndConditionLambda;
        internal bool TrackChanges;
        internal LambdaExpression IgnoreOnDeleteMatchedAndOneNotConditionLambda;
        internal LambdaExpression UpdateMatchedAndConditionLambda;
        internal string UpdateJoinFormula;
        internal string UpdateMatchedAndFilterFormula;
        internal bool UseAbsoluteParameterIndex;
        internal bool UseGetLock;
        internal bool UseMergeOutput;
        internal bool UseMergeOutputForInsert;
        internal bool UseRowNumber;
        internal bool UseRowNumberCondition;
        internal bool UseRowNumberFilter;
        internal bool UseSelectOnly;
        internal bool UseSqlServerSynchronize;
        internal bool UseTemporaryTableFixedName;
        internal LambdaExpression UpdateMatchedAndOneNotConditionLambda;

        #endregion
    }
}
