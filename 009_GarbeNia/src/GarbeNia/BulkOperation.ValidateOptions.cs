/*
 * Chooses a provider-specific Compiler for a BulkOperation, rejects option combinations that
 * conflict, and wraps option settings in properties. Each check throws a plain System.Exception
 * with a message as soon as it finds a conflict. The checks read shared state from Context
 * (Warnings, Chunks, ParentTables, TargetTable, Converter) and from the operation's option fields.
 * ValidateUniqueIndex stores the strict index it matches in Context.Converter, and
 * ValidateColumnOrdinalMapping reads that field to give each column an Ordinal, so it needs a
 * value there first. RequiresRowsAffected combines the audit and rows-affected flags, and several
 * checks depend on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia.Internal.InformationSchema;

// ReSharper disable RedundantNameQualifier
namespace GarbeNia
{
    /// <summary>	A bulk operation. </summary>
    /// <seealso cref="T:System.IDisposable"/>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Picks the Compiler from Provider, not from Provider2, which ValidateOptions uses. Each
        /// branch creates a new instance and points its Operation back at this operation. Some
        /// provider values share a type: HibernatingRhinosAppenderOracle and
        /// HibernatingRhinosAppenderOracleDevArt both get DefaultBulkSettings. Any provider value
        /// not listed here throws, so a new ProviderType member needs its own branch.
        /// </summary>
        private void ResolveProviderOperation()
        {
            if (Provider == ProviderType.SqlServer) Compiler = new SqlServerBulkProvider2 { Operation = this };
            else if (Provider == ProviderType.MiniProfilerSqlServer) Compiler = new ProviderRegistry { Operation = this };
            else if (Provider == ProviderType.MySqlConnector) Compiler = new MySqlBulkCopyStrategy { Operation = this };
            else if (Provider == ProviderType.SqlServerCompact) Compiler = new SqlServerMetadata { Operation = this };
            else if (Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt) Compiler = new DefaultBulkSettings { Operation = this };
            else if (Provider == ProviderType.SQLiteDevArt) Compiler = new TableProvider { Operation = this };
            else if (Provider == ProviderType.Firebird) Compiler = new DoubleQuoteDialect { Operation = this };
            else if (Provider == ProviderType.HibernatingRhinosAppenderSqlServer) Compiler = new SqlBulkContext { Operation = this };
            else if (Provider == ProviderType.HibernatingRhinosAppenderOracle) Compiler = new DefaultBulkSettings { Operation = this };
            else if (Provider == ProviderType.PostgreSql) Compiler = new PostgreSqlSchemaReader { Operation = this };
            else if (Provider == ProviderType.PostgreSqlDevArt) Compiler = new InformationSchemaReader2 { Operation = this };
            else if (Provider == ProviderType.MySql) Compiler = new BacktickDialect { Operation = this };
            else if (Provider == ProviderType.MySqlDevArt) Compiler = new MySqlTableSchema { Operation = this };
            else if (Provider == ProviderType.HibernatingRhinosAppenderOracleManaged) Compiler = new SqlBulkOptionsSet { Operation = this };
            else if (Provider == ProviderType.GlimpseSqlServer) Compiler = new DefaultBulkContext { Operation = this };
            else if (Provider == ProviderType.SQLite) Compiler = new SQLiteBulkOperation { Operation = this };
            else if (Provider == ProviderType.SQLiteMicrosoft) Compiler = new SQLiteMicrosoftBulkOperation { Operation = this };
            else if (Provider == ProviderType.Oracle)
            {
                // Oracle and OracleDevArt branch on the static BulkOperationManager.UseOracleArray
                // flag, so that global setting changes the Compiler chosen for every later
                // operation on these providers.
                if (BulkOperationManager.UseOracleArray) Compiler = new OracleSchemaReader { Operation = this };
                else Compiler = new SchemaTableLoader { Operation = this };
            }
            else if (Provider == ProviderType.OracleManaged) Compiler = new OracleTableSchemaReader { Operation = this };
            else if (Provider == ProviderType.OracleDevArt)
            {
                if (BulkOperationManager.UseOracleArray) Compiler = new SchemaProvider { Operation = this };
                else Compiler = new InformationSchemaReader { Operation = this };
            }
            else if (Provider == ProviderType.Effort) Compiler = new SchemaProvider2 { Operation = this };
            else throw new Exception("A general error occured. Unsupported Provider.");
        }

        private bool HasSqlBulkCopyOptions()
        {
            // True whenever SqlBulkCopyOptionsSetting has any value, whatever that value is.
            return SqlBulkCopyOptionsSetting != null;
        }

        /// <summary>
        /// SuppressErrors set to true skips the whole check. Otherwise any filter in
        /// Context.Filters throws, and so does RequiresRowsAffected, which is true whenever
        /// UseAudit or UseRowsAffectedSetting is on.
        /// </summary>
        private void ValidateSqlBulkCopyOptions()
        {
            if (SuppressErrors == false && (Context.Filters.Count > 0 || RequiresRowsAffected))
                throw new Exception("SqlBulkCopyOptions feature is not compatibe with auditing or outputting value features.");
        }

        /// <summary>
        /// Gives each column in Context.Warnings its position in the index held in
        /// Context.Converter. For example, Tokens ["Id","Code"] gives the Id column Ordinal 0 and
        /// the Code column Ordinal 1. A null Context.Converter fails at index.Tokens.
        /// </summary>
        private void ValidateColumnOrdinalMapping()
        {
            NumericConstants index = Context.Converter;

            for (int i = 0; i < index.Tokens.Count; i++)
            {
                // List.Find returns only the first column whose DefaultExpression equals the
                // token. If two columns share a name, the second gets no ordinal from this loop.
                var mapping = Context.Warnings.Find(col => col.DefaultExpression == index.Tokens[i]);
                if (mapping == null)
                    throw new Exception("An error occured while setting index ordinal to column mapping. See the inner exception for details.");
                mapping.Ordinal = i;
            }

            // The loop only ensures that every token has a column. This second pass checks the
            // other direction: any column in Warnings that is not in the index and has no Ordinal
            // from before still has a null Ordinal and throws.
            if (!Context.Warnings.All(col => col.Ordinal != null))
                throw new Exception("An error occured while setting index ordinal to column mapping. See the inner exception for details.");
        }

        /// <summary>
        /// Finds a strict index whose Tokens contain every column in Context.Warnings. The index
        /// may have more tokens than that: Warnings {Id} matches a strict index on {Id, Code}.
        /// </summary>
        private void ValidateUniqueIndex()
        {
            bool uniqueIndexFound = false;

            // ToList takes a snapshot of the indexes, so the loop enumerates a copy rather than
            // the live collection.
            foreach (NumericConstants index in Context.TargetTable.Indexes.ToList())
            {
                if (!index.IsStrict)
                    continue;

                // The flag starts true, so an empty Context.Warnings makes every strict index
                // match.
                bool isAllIndexExists = true;

                foreach (BulkColumnInfo info in Context.Warnings)
                {
                    isAllIndexExists = index.Tokens.Contains(info.DefaultExpression);

                    if (isAllIndexExists == false)
                        break;
                }

                if (isAllIndexExists)
                {
                    // There is no break after a match, so each later matching strict index
                    // overwrites Context.Converter and the last match in index order wins.
                    Context.Converter = index;
                    uniqueIndexFound = true;
                }
            }

            if (!uniqueIndexFound)
                throw new Exception("No unique index has been found with your primary keys. SQL Compact requires a primary key containing an index.");
        }

        private void ValidateParallelSynchronize()
        {
            // This throws when UseParallelSetting is set or the action is Synchronize; either condition alone
            // is enough.
            if (UseParallelSetting || ActionType == BulkOperationActionType.Synchronize)
                throw new Exception("Parallel and BulkSynchronize is not supported for SQL Compact provider. UseParallel must be set to false.");
        }

        /// <summary>
        /// Where is lazy, so the primary-key filter runs over Context.ParentTables when the caller
        /// enumerates the result, not when this method is called.
        /// </summary>
        internal IEnumerable<BulkColumnInfo> GetMappableSourceColumns()
        {
            return Context.ParentTables.Where(x => x.IsPrimaryKey);
        }

        /// <summary>
        /// The complement of GetMappableSourceColumns: the same lazy filter over
        /// Context.ParentTables, keeping columns whose IsPrimaryKey is false.
        /// </summary>
        internal IEnumerable<BulkColumnInfo> GetNonMatchingSourceColumns()
        {
            return Context.ParentTables.Where(x => x.IsPrimaryKey == false);
        }

        private void ValidateTemporaryTableBatchByTable()
        {
            // Zero passes; only negative values throw.
            if (TemporaryTableBatchByTableSetting < 0)
                throw new Exception("Invalid TemporaryTableBatchByTable value. The value must be greater than or equal to Zero.");
        }

        private void ValidateTemporaryTableInsertBatchSize()
        {
            if (TemporaryTableInsertBatchSizeSetting < 0)
                throw new Exception("Invalid TemporaryTableInsertBatchSize value. The value must be greater than or equal to Zero.");
        }

        private void ValidateTemporaryTableMinRecord()
        {
            // Checks the temporaryTableMinRecord field directly rather than a Setting property; as
            // in the two checks above, zero is allowed.
            if (temporaryTableMinRecord < 0)
                throw new Exception("Invalid TemporaryTableMinRecord value. The value must be greater than or equal to Zero.");
        }

        private bool HasInternalTransaction()
        {
            // True for every TransactionMode other than None.
            return TransactionMode != InternalTransactionType.None;
        }

        /// <summary>
        /// By De Morgan the condition reads Transaction != null &amp;&amp; TransactionMode != None.
        /// An external transaction with mode None passes, and so does an internal mode with no
        /// Transaction.
        /// </summary>
        private void ValidateInternalTransactionExclusive()
        {
            // Return an exception if InternalTransaction is used and External transaction
            if (!(Transaction == null || TransactionMode == InternalTransactionType.None))
                throw new Exception("The Transaction must be exclusive. You cannot use an external transaction and set an InternalTransaction value.");
        }

        /// <summary>
        /// With UseParallelSetting set, an external Transaction is refused.
        /// </summary>
        private void ValidateExternalTransactionParallel()
        {
            // Return an exception if parallelism is used and External transaction
            if (!(UseParallelSetting == false || Transaction == null))
                throw new Exception("An external transaction cannot be used with parallel. Use an internal transaction instead.");
        }

        /// <summary>
        /// With UseParallelSetting set, the ByOperation mode is refused; other internal modes pass.
        /// </summary>
        private void ValidateByOperationParallel()
        {
            // Return an exception if parallelism is used and the internal transaction is by operation
            if (!(UseParallelSetting == false || TransactionMode != InternalTransactionType.ByOperation))
                throw new Exception("The InternalTransaction value 'ByOperation' cannot be used with parallel.");
        }

        internal void EnsureAllSourceMapped()
        {
            // Runs only when ValidateAllSourceMappedSetting is set. Every unmapped member is collected before
            // throwing, so the message lists them all, comma-separated.
            if (ValidateAllSourceMappedSetting)
            {
                bool allMapped = true;
                List<string> props = new List<string>();
                // Source member names are checked against the target table's columns by name. A
                // member with no column in that table is reported as unmapped right away, without
                // looking at Context.Chunks.
                List<string> sourceNames = GetMemberNames();
                Dictionary<string, Column> columnsByName = Context.TargetTable.GetColumnsByName(this);

                foreach (string propertyAndFieldName in sourceNames)
                {
                    if (columnsByName.ContainsKey(propertyAndFieldName))
                    {
                        // A member whose name is a target column also needs a chunk whose
                        // DefaultExpression equals that column's Name as returned by FindColumn,
                        // which honours CaseSensitiveLookup and Context.UseIdentity.
                        var column = FindColumn(propertyAndFieldName, Context.UseIdentity, CaseSensitiveLookup, false);

                        if (Context.Chunks.All(x => x.DefaultExpression != column.Name))
                        {
                            allMapped = false;
                            props.Add(propertyAndFieldName);
                        }
                    }
                    else
                    {
                        allMapped = false;
                        props.Add(propertyAndFieldName);
                    }
                }

                if (!allMapped)
                    throw new Exception(string.Format("One or more member(s) from the source has not been mapped to the destination: '{0}'. When ValidateAllSourceMapped option is enabled, all members from the source must be mapped.", string.Join(",", props)));
            }
        }

        /// <summary>
        /// Works in the opposite direction to EnsureAllSourceMapped: it starts from the target
        /// columns and looks for each one in Context.Chunks.
        /// </summary>
        private void EnsureAllDestinationMapped()
        {
            // Runs only when ValidateAllDestinationMappedSetting is set. Every target column not found in Context.Chunks
            // is listed before throwing.
            if (ValidateAllDestinationMappedSetting)
            {
                bool allMapped = true;
                List<string> props = new List<string>();

                foreach (Column column in Context.TargetTable.Columns)
                {
                    // Example: target columns Id, Name, Created with chunks for Id and Name leaves
                    // props as ["Created"], and the message shows 'Created'.
                    if (Context.Chunks.All(x => x.DefaultExpression != column.Name))
                    {
                        allMapped = false;
                        props.Add(column.Name);
                    }
                }

                if (!allMapped)
                    throw new Exception(string.Format("One or more column(s) from the destination has not been mapped to the source: '{0}'. When ValidateAllDestinationMapped option is enabled, all columns from the destination must be mapped.", string.Join(",", props)));
            }
        }

        /// <summary>
        /// The rules run in order and the first one that fails throws, so later rules are not
        /// checked. Provider checks here use Provider2. Only the IsSqlTimingEnabled block logs
        /// instead of throwing.
        /// </summary>
        private void ValidateOptions()
        {
            // A custom MatchNameFactory must be used alone: with either underscore matching or
            // smart matching also on, it throws.
            if (MatchNameFactory != null)
            {
                if (MatchNamesWithUnderscores || UseSmartMatchNames)
                {
                    throw new Exception("Oops! The `MatchNameFactory` option is not compatible with the `MatchNamesWithUnderscores` and `UseSmartMatchNames` options. The `MatchNameFactory` option is exclusive.");
                }
            }

            if (ValidateNoDuplicateKey)
            {
                // The four SQL Server provider values are the only ones allowed. An encrypted
                // column is checked next, so a non-SQL Server provider throws first even when the
                // table has one.
                if (Provider2 != ProviderType.SqlServer
                    && Provider2 != ProviderType.HibernatingRhinosAppenderSqlServer
                    && Provider2 != ProviderType.MiniProfilerSqlServer
                    && Provider2 != ProviderType.GlimpseSqlServer)
                    throw new Exception("Oops! The `ValidateNoDuplicateKey` option is only available for SQL Server.");

                if (HasColumnEncrypted)
                    throw new Exception("Oops! The `ValidateNoDuplicateKey` option is not compatible if your table has an encrypted column.");
            }

            if (UsePostgreSqlInsertOverridingSystemValue && UsePostgreSqlInsertOverridingUserValue)
            {
                throw new Exception("Oops! You cannot use the options 'UsePostgreSqlInsertOverridingSystemValue' and 'UsePostgreSqlInsertOverridingUserValue' at the same time. Both options are exclusive.");
            }

            // The package InternalOptions.SkipInsertForInternalFeatures works for SQL Server and PostgreSQL
            if (InternalOptions.SkipInsertForInternalFeatures
                && Provider2 != ProviderType.SqlServer
                && Provider2 != ProviderType.GlimpseSqlServer
                && Provider2 != ProviderType.HibernatingRhinosAppenderSqlServer
                && Provider2 != ProviderType.MiniProfilerSqlServer
                && Provider2 != ProviderType.PostgreSql
                && Provider2 != ProviderType.PostgreSqlDevArt)
                throw new Exception("Oops! The `SkipInsertForInternalFeatures` option is only available for SQL Server, and PostgreSQL.");

            // For the three MySQL provider values, Synchronize throws if any of these is set:
            // Context.IsTableResolved, any entry in Context.Results or Context.Errors, or either
            // synchronize formula. Other actions on MySQL skip this block.
            if (Provider2 == ProviderType.MySql || Provider2 == ProviderType.MySqlDevArt || Provider2 == ProviderType.MySqlConnector)
            {
                if (ActionType == BulkOperationActionType.Synchronize)
                {
                    if (Context.IsTableResolved || Context.Results.Count > 0 || Context.Errors.Count > 0 || !string.IsNullOrEmpty(SynchronizeMatchedAndFormulaSetting) || !string.IsNullOrEmpty(ColumnSynchronizeDeleteKeySubsetFormula))
                    {
                        throw new Exception("Oops! You are currently MySQL provider and using `BulkSynchronize` method with an unsupported options (AllowConcurrency, ColumnSynchronizeMatchedAnd, ColumnSynchronizeMatchedAndOneNot, SynchronizeMatchedAndFormula, ColumnSynchronizeDeleteKeySubsetFormula).");
                    }
                }
            }

            // An empty or null formula skips the check. A non-empty one passes for the SQL Server,
            // SQLite, MySQL and PostgreSQL provider values listed, and throws for every other
            // provider.
            if (!string.IsNullOrEmpty(SynchronizeDeleteDestinationTableFilterFormula)
            && Provider2 != ProviderType.SqlServer
            && Provider2 != ProviderType.GlimpseSqlServer
            && Provider2 != ProviderType.HibernatingRhinosAppenderSqlServer
            && Provider2 != ProviderType.MiniProfilerSqlServer
            && Provider2 != ProviderType.SQLite
            && Provider2 != ProviderType.SQLiteMicrosoft
            && Provider2 != ProviderType.SQLiteDevArt
            && Provider2 != ProviderType.MySql
            && Provider2 != ProviderType.MySqlDevArt
            && Provider2 != ProviderType.MySqlConnector
            && Provider2 != ProviderType.PostgreSql
            && Provider2 != ProviderType.PostgreSqlDevArt)
                throw new Exception("Oops! The `SynchronizeDeleteDestinationTableFilterFormula` option is only available for SQL Server, SQLite, and MySQL.");

            // Passes for the SQL Server and PostgreSQL provider values only.
            if (DisableTemporaryTableClusteredIndex)
            {
                if (Provider2 != ProviderType.SqlServer
                    && Provider2 != ProviderType.GlimpseSqlServer
                    && Provider2 != ProviderType.HibernatingRhinosAppenderSqlServer
                    && Provider2 != ProviderType.MiniProfilerSqlServer
                    && Provider2 != ProviderType.PostgreSql
                    && Provider2 != ProviderType.PostgreSqlDevArt)
                    throw new Exception("Oops! The `DisableTemporaryTableClusteredIndex` option is only available for SQL Server, and PostgreSQL.");
            }

            // Checked only when IsSqlTimingEnabled returns true, and it only logs a warning and
            // never throws.
            if (IsSqlTimingEnabled())
            {
                if (ActionType == BulkOperationActionType.Insert && InsertIfNotExistsSetting == false)
                {
                    // A custom key counts if the lambda is set or the names list has at least one
                    // entry. An empty ColumnPrimaryKeyNames list does not trigger the warning.
                    if (ColumnPrimaryKeyLambda != null || (ColumnPrimaryKeyNames != null && ColumnPrimaryKeyNames.Count > 0))
                    {
                        LogMessage("WARNING: Specifying a custom primary key with `BulkInsert` is only useful when used with the `InsertIfNotExists` options.");
                    }
                }
            }

            // The provider must be PostgreSql or PostgreSqlDevArt. The action rules that follow
            // only run after that check passes.
            if (UsePostgreSqlInsertOnConflictDoNothing)
            {
                if (Provider2 != ProviderType.PostgreSql && Provider2 != ProviderType.PostgreSqlDevArt)
                    throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option is only availabblee for PostgreSQL.");

                // Insert without InsertIfNotExistsSetting throws. After that, only Insert with InsertIfNotExistsSetting, Synchronize
                // and Merge are allowed.
                if (InsertIfNotExistsSetting == false && ActionType == BulkOperationActionType.Insert)
                    throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option require with the 'BulkInsert' method to enable the option `InsertIfNotExists = true;`.");
                else if (!(InsertIfNotExistsSetting && ActionType == BulkOperationActionType.Insert) && ActionType != BulkOperationActionType.Synchronize && ActionType != BulkOperationActionType.Merge)
                    throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option only support the 'BulkInsert', 'BulkMerge', and 'BulkSynchronize' method.");
            }

            if (!string.IsNullOrEmpty(SynchronizeSoftDeleteFormula))
            {
                if (Provider2 != ProviderType.SqlServer
                && Provider2 != ProviderType.GlimpseSqlServer
                && Provider2 != ProviderType.HibernatingRhinosAppenderSqlServer
                && Provider2 != ProviderType.MiniProfilerSqlServer
                && Provider2 != ProviderType.PostgreSql
                && Provider2 != ProviderType.PostgreSqlDevArt
                && Provider2 != ProviderType.SQLite
                && Provider2 != ProviderType.SQLiteMicrosoft
                && Provider2 != ProviderType.SQLiteDevArt
                && Provider2 != ProviderType.MySql
                && Provider2 != ProviderType.MySqlDevArt
                && Provider2 != ProviderType.MySqlConnector)
                    throw new Exception("Oops! The `SynchronizeSoftDeleteFormula` option is not yet available for this provider.");

                // Soft delete is also rejected when RequiresRowsAffected and Context.IsLoaded are
                // both true, even on a provider that is allowed.
                if (RequiresRowsAffected && Context.IsLoaded)
                    throw new Exception("Oops! The `SynchronizeSoftDeleteFormula` option is not yet compatible if data need to be outputter by using a SELECT statement (Usually happen due to Trigger).");
            }

            if (!string.IsNullOrEmpty(InsertStagingTableFilterFormula))
            {
                // The staging filter is blocked only for PostgreSQL with Insert plus InsertIfNotExistsSetting;
                // other providers pass this check.
                if (Provider2 == ProviderType.PostgreSql || Provider2 == ProviderType.PostgreSqlDevArt)
                {
                    // Other providers, and PostgreSQL with any other action or with
                    // InsertIfNotExistsSetting off, pass this check.
                    if (InsertIfNotExistsSetting && ActionType == BulkOperationActionType.Insert)
                        throw new Exception("Oops! The `InsertStagingTableFilterFormula` option is not yet compatible with the `InsertIfNotExists` option for this provider.");
                }
            }

            // IsReadOnly is allowed only for the four SQL Server provider values.
            if (IsReadOnly && Provider2 != ProviderType.SqlServer
                && Provider2 != ProviderType.GlimpseSqlServer
                && Provider2 != ProviderType.HibernatingRhinosAppenderSqlServer
                && Provider2 != ProviderType.MiniProfilerSqlServer)
            {
                throw new Exception("Oops! The option 'IsReadOnly' is only supported by SQL Server at this moment.");
            }

            // Only Merge and Synchronize are checked here. Insert with both PostgreSQL conflict
            // flags on does not reach this throw.
            if ((ActionType == BulkOperationActionType.Merge || ActionType == BulkOperationActionType.Synchronize) && UsePostgreSqlInsertOnConflictDoNothing && UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
            {
                throw new Exception("Oops! The option 'UsePostgreSqlInsertOnConflictDoNothing' cannot be used together with 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'. Please enable only one of these options at a time.");
            }
        }

        /// <summary>
        /// Reads and writes the operationToken field.
        /// </summary>
        internal CancellationToken OperationCancellation
        {
            get { return operationToken; }
            set { operationToken = value; }
        }

        /// <summary>
        /// Reads and writes the isDisposed field.
        /// </summary>
        internal bool IsDeferred2
        {
            get { return isDisposed; }
            set { isDisposed = value; }
        }

        /// <summary>
        /// Reads and writes the isExecuting field.
        /// </summary>
        internal bool KeepSourceOrder
        {
            get { return isExecuting; }
            set { isExecuting = value; }
        }

        /// <summary>
        /// RequiresRowsAffected feeds ValidateSqlBulkCopyOptions and the soft-delete check in
        /// ValidateOptions, so turning audit on can make those checks throw.
        /// </summary>
        internal bool RequiresRowsAffected
        {
            get
            {
                // Returns ForceRowsAffectedValidation only when AuditEnabled and UseRowsAffectedSetting are
                // both false; otherwise it is always true. Setting UseAudit to true therefore
                // forces this to true.
                if (AuditEnabled == false && UseRowsAffectedSetting == false)
                    return ForceRowsAffectedValidation;

                return true;
            }
        }

        /// <summary>
        /// The getter returns the stored list as it is. The setter also switches AuditAppendMode
        /// on, even when the list assigned is null.
        /// </summary>
        public List<AuditEntry> AuditEntries
        {
            get { return AuditEntryList; }
            set
            {
                AuditAppendMode = true;
                AuditEntryList = value;
            }
        }

        /// <summary>
        /// Reads and writes AuditModeSetting.
        /// </summary>
        public AuditModeType AuditMode
        {
            get { return AuditModeSetting; }
            set { AuditModeSetting = value; }
        }

        public bool UseAudit
        {
            // This reads and writes AuditEnabled directly, and RequiresRowsAffected depends on
            // that field.
            get { return AuditEnabled; }
            set { AuditEnabled = value; }
        }

        /// <summary>
        /// Reads and writes TestExecuteAsyncSetting.
        /// </summary>
        public bool TestExecuteAsync
        {
            get { return TestExecuteAsyncSetting; }
            set { TestExecuteAsyncSetting = value; }
        }

        /// <summary>
        /// Reads and writes the isConfigured field.
        /// </summary>
        internal bool SkipAudit
        {
            get { return isConfigured; }
            set { isConfigured = value; }
        }

        /// <summary>
        /// RequiresRowsAffected uses this value only when both AuditEnabled and
        /// UseRowsAffectedSetting are false.
        /// </summary>
        public bool ForceRowsAffectedValidation
        {
            get { return ForceRowsAffectedValidationSetting; }
            set { ForceRowsAffectedValidationSetting = value; }
        }

        /// <summary>
        /// ValidateOptions reads InternalOptions.SkipInsertForInternalFeatures directly, so leaving
        /// this null makes that call throw a NullReferenceException.
        /// </summary>
        public InternalOptions InternalOptions
        {
            get { return internalOptions; }
            set { internalOptions = value; }
        }

        /// <summary>
        /// ValidateOptions throws when this and UsePostgreSqlInsertOverridingUserValue are both
        /// true.
        /// </summary>
        public bool UsePostgreSqlInsertOverridingSystemValue
        {
            get { return UsePostgreSqlInsertOverridingSystemValueSetting; }
            set { UsePostgreSqlInsertOverridingSystemValueSetting = value; }
        }

        /// <summary>
        /// Stored in its own field, UsePostgreSqlInsertOverridingUserValueSetting. ValidateOptions
        /// rejects it when the system-value option is also on.
        /// </summary>
        public bool UsePostgreSqlInsertOverridingUserValue
        {
            get { return UsePostgreSqlInsertOverridingUserValueSetting; }
            set { UsePostgreSqlInsertOverridingUserValueSetting = value; }
        }
    }
}
