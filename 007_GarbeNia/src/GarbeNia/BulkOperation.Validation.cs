/*
 * Prepares and checks a bulk operation before it runs: it picks the provider-specific executor,
 * rejects option combinations that the chosen provider or action cannot handle, and checks that
 * source members and destination columns line up. Most checks read shared state on Context, such
 * as ConvertedColumns, SizedColumns, SchemaTable and ProviderInfo, and fail by throwing a plain
 * Exception with a message meant for the user. EnsureUniqueIndex writes Context.ProviderInfo and
 * SetIndexOrdinalMappings reads it, so for SQL Compact the index has to be chosen before ordinals
 * are assigned. The properties at the end feed RequiresRowsAffectedValidation, which several
 * checks consult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Method

        /// <summary>
        /// Maps Provider to exactly one executor and gives the executor a back-reference through
        /// CurrentOperation, so the executor can read this operation's options and Context. Each
        /// ProviderType value is tested in turn, and the first match decides. A provider with no
        /// branch leaves Executor unchanged and ends in the exception below.
        /// </summary>
        private void InitializeProviderOperation()
        {
            // Stays false only when no branch matched. The final check uses it to tell an
            // unsupported provider apart from a supported one.
            var providerChecked = false;

            if (this.Provider == ProviderType.SqlServer)
            {
                this.Executor = new SqlBulkProvider { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.MySql)
            {
                this.Executor = new MySqlDialect { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.MySqlDevArt)
            {
                this.Executor = new AlternateSchemaDialect { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.MySqlConnector)
            {
                this.Executor = new SchemaInfoProvider { CurrentOperation = this };
                providerChecked = true;
            }
            else if (Provider == ProviderType.PostgreSql)
            {
                Executor = new PostgreSqlSchemaProvider { CurrentOperation = this };
                providerChecked = true;
            }
            else if (Provider == ProviderType.PostgreSqlDevArt)
            {
                Executor = new InformationSchemaLoader { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.SQLite)
            {
                this.Executor = new TableSchemaReader { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.SQLiteMicrosoft)
            {
                this.Executor = new SQLiteMicrosoftOperation { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.SQLiteDevArt)
            {
                this.Executor = new ConnectionStringProvider { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.SqlServerCompact)
            {
                this.Executor = new SqlServerMetadataProvider { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.MiniProfilerSqlServer)
            {
                this.Executor = new BulkOperationFactory { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.HibernatingRhinosAppenderSqlServer)
            {
                this.Executor = new OracleExecutorFactory { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.HibernatingRhinosAppenderOracle)
            {
                this.Executor = new BatchContext { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                this.Executor = new ReaderContext { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                Executor = new BatchContext { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.GlimpseSqlServer)
            {
                this.Executor = new BulkExecutorFactory { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.Firebird)
            {
                this.Executor = new SchemaAwareDialect { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.Oracle)
            {
                // The Oracle executor is chosen at run time from
                // BulkOperationManager.UseOracleArray. Changing that setting changes which
                // executor later operations get, while one already built keeps the executor it
                // received here.
                if (BulkOperationManager.UseOracleArray == false)
                {
                    this.Executor = new BulkSchemaProvider { CurrentOperation = this };
                }
                else
                {
                    this.Executor = new OracleSchemaReader { CurrentOperation = this };
                }

                providerChecked = true;
            }
            else if (this.Provider == ProviderType.OracleManaged)
            {
                this.Executor = new TableSchemaProvider { CurrentOperation = this };
                providerChecked = true;
            }
            else if (this.Provider == ProviderType.OracleDevArt)
            {
                // OracleDevArt switches on the same UseOracleArray flag as Oracle, but it picks
                // from its own pair of executors.
                if (BulkOperationManager.UseOracleArray == false)
                {
                    this.Executor = new TableSchemaLoader { CurrentOperation = this };
                }
                else
                {
                    this.Executor = new InformationSchemaProvider { CurrentOperation = this };
                }

                providerChecked = true;
            }
            else if (this.Provider == ProviderType.Effort)
            {
                this.Executor = new EntitySchemaLoader { CurrentOperation = this };
                providerChecked = true;
            }

            // Reached with false only when Provider matched none of the branches above, for
            // example a ProviderType value that has no case here.
            if (providerChecked == false)
            {
                throw new Exception("A general error occured. Unsupported Provider.");
            }
        }

        /// <summary>
        /// SqlBulkCopyOptions is nullable here. This returns true whenever a value was assigned,
        /// even if that value is the type's default.
        /// </summary>
        private bool HasExplicitValue()
        {
            return this.SqlBulkCopyOptions.HasValue;
        }

        /// <summary>
        /// Passes when IgnoreMappingErrors is set, or when there are no default columns and no
        /// rows-affected validation is needed; every other case throws.
        /// </summary>
        private void ValidateBulkCopyOptions()
        {
            // For example, IgnoreMappingErrors = false, no DefaultColumns and UseAudit = true
            // makes RequiresRowsAffectedValidation true, so the inner condition is false and the
            // method throws. Setting IgnoreMappingErrors = true passes no matter what the other
            // values are.
            if (!(this.IgnoreMappingErrors ||
                (this.Context.DefaultColumns.Count == 0 && this.RequiresRowsAffectedValidation == false)))
            {
                throw new Exception("SqlBulkCopyOptions feature is not compatibe with auditing or outputting value features.");
            }
        }

        /// <summary>
        /// Gives each converted column its position inside the selected index
        /// (Context.ProviderInfo). The position is the column's place in the index's Names list.
        /// </summary>
        private void SetIndexOrdinalMappings()
        {
            var primaryIndex = this.Context.ProviderInfo;

            for (int i = 0; i < primaryIndex.Names.Count; i++)
            {
                var columnName = primaryIndex.Names[i];
                // Find returns the first converted column whose CollationName matches. An index
                // name with no matching column aborts at once.
                var mapping = this.Context.ConvertedColumns.Find(x => x.CollationName == columnName);
                if (mapping == null)
                    throw new Exception("An error occured while setting index ordinal to column mapping. See the inner exception for details.");
                // With Names = [A, B], column A gets 0 and B gets 1. If a name appears twice, the
                // later index overwrites the earlier one.
                mapping.OrdinalPosition = i;
            }

            // Every converted column has to end up with a non-negative ordinal. A column that is
            // missing from the index and whose OrdinalPosition was not already 0 or more fails
            // here, even though the loop itself succeeded.
            if (this.Context.ConvertedColumns.All(x => x.OrdinalPosition >= 0) == false)
            {
                throw new Exception("An error occured while setting index ordinal to column mapping. See the inner exception for details.");
            }
        }

        /// <summary>
        /// Used to find if SQL Compact has a primary index.
        /// </summary>
        private void EnsureUniqueIndex()
        {
            // Looks for an index flagged CaseSensitive whose Names include every converted
            // column's CollationName, and stores it in Context.ProviderInfo for
            // SetIndexOrdinalMappings to use.
            bool isIndexPrimarySelectedSetted = false;

            foreach (LoadOptions columnSchemaIndex in this.Context.SchemaTable.Indexes)
            {
                if (columnSchemaIndex.CaseSensitive)
                {
                    bool containsAllPrimaryColumn = true;
                    // Stops at the first converted column missing from the index. If
                    // ConvertedColumns is empty the flag stays true, so any flagged index
                    // qualifies.
                    foreach (var primaryIndexColumn in this.Context.ConvertedColumns)
                    {
                        containsAllPrimaryColumn = columnSchemaIndex.Names.Contains(primaryIndexColumn.CollationName);

                        if (containsAllPrimaryColumn == false)
                        {
                            break;
                        }
                    }

                    if (containsAllPrimaryColumn)
                    {
                        // The loop keeps going after a match, so when several indexes qualify, the
                        // last one in SchemaTable.Indexes order is the one kept.
                        this.Context.ProviderInfo = columnSchemaIndex;
                        isIndexPrimarySelectedSetted = true;
                    }
                }
            }

            // If no flagged index covers all the key columns, ProviderInfo is left as it was and
            // the operation stops here.
            if (isIndexPrimarySelectedSetted == false)
            {
                throw new Exception(
                    "No unique index has been found with your primary keys. SQL Compact requires a primary key containing an index.");
            }
        }

        /// <summary>
        /// Used to validate SQL Compact supports the options.
        /// </summary>
        private void ValidateParallelSynchronize()
        {
            // Rejects SQL Compact runs when DisableSourceCopy is set or when the action is
            // Synchronize. Either condition alone is enough to throw.
            if (this.DisableSourceCopy == true || this.ActionType == BulkOperationActionType.Synchronize)
            {
                throw new Exception("Parallel and BulkSynchronize is not supported for SQL Compact provider. UseParallel must be set to false.");
            }
        }

        /// <summary>
        /// Returns a deferred query, so the filter runs each time the result is enumerated, against
        /// whatever ReadOnlyColumns holds at that moment.
        /// </summary>
        internal IEnumerable<ColumnMappingState> GetIncludedEntities()
        {
            return this.Context.ReadOnlyColumns.Where(IsIncludedColumn);
        }

        /// <summary>
        /// Also deferred, like GetIncludedEntities. It differs only in the predicate: identity
        /// columns are dropped instead of key columns.
        /// </summary>
        internal IEnumerable<ColumnMappingState> GetExcludedEntities()
        {
            return this.Context.ReadOnlyColumns.Where(IsExcludedColumn);
        }

        // An input that the update may write: not read back only, and not a key.
        private bool IsIncludedColumn(ColumnMappingState column)
        {
            return column.Direction != ColumnMappingDirectionType.Output && !column.IsPrimaryKey;
        }

        // An input that the insert may write: not read back only, and not an identity.
        private bool IsExcludedColumn(ColumnMappingState column)
        {
            return column.Direction != ColumnMappingDirectionType.Output && !column.IsIdentity;
        }

        /// <summary>
        /// Zero is accepted; only negative values throw. The same rule holds for the two
        /// temporary-table checks that follow.
        /// </summary>
        private void ValidateTemporaryTableBatchByTable()
        {
            if (this.TemporaryTableBatchByTable < 0)
            {
                throw new Exception("Invalid TemporaryTableBatchByTable value. The value must be greater than or equal to Zero.");
            }
        }

        private void ValidateTemporaryTableInsertBatchSize()
        {
            if (this.TemporaryTableInsertBatchSize < 0)
            {
                throw new Exception("Invalid TemporaryTableInsertBatchSize value. The value must be greater than or equal to Zero.");
            }
        }

        private void ValidateTemporaryTableMinRecord()
        {
            if (this.TemporaryTableMinRecord < 0)
            {
                throw new Exception("Invalid TemporaryTableMinRecord value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// True for any InternalTransaction value other than None.
        /// </summary>
        private bool HasInternalTransaction()
        {
            return this.InternalTransaction != InternalTransactionType.None;
        }

        /// <summary>
        /// Setting an external Transaction together with any InternalTransaction other than None
        /// throws. Using either one alone passes.
        /// </summary>
        private void ValidateTransactionExclusive()
        {
            if (this.Transaction != null && this.InternalTransaction != InternalTransactionType.None)
            {
                throw new Exception("The Transaction must be exclusive. You cannot use an external transaction and set an InternalTransaction value.");
            }
        }

        /// <summary>
        /// When DisableSourceCopy is set, no external Transaction may be supplied. The message
        /// points to an internal transaction instead.
        /// </summary>
        private void ValidateExternalTransactionParallel()
        {
            if (this.DisableSourceCopy && this.Transaction != null)
            {
                throw new Exception("An external transaction cannot be used with parallel. Use an internal transaction instead.");
            }
        }

        /// <summary>
        /// With DisableSourceCopy set, the ByOperation internal transaction mode is rejected, but
        /// other InternalTransaction values are not checked here.
        /// </summary>
        private void ValidateByOperationTransactionParallel()
        {
            if (this.DisableSourceCopy && this.InternalTransaction == InternalTransactionType.ByOperation)
            {
                throw new Exception("The InternalTransaction value 'ByOperation' cannot be used with parallel.");
            }
        }

        /// <summary>
        /// Runs only when CheckAllSourceMapped is true. It collects every unmatched source name and
        /// then throws once, instead of stopping at the first unmatched name.
        /// </summary>
        internal void ValidateAllSourceMapped()
        {
            if (this.CheckAllSourceMapped == true)
            {
                var members = new List<string>();
                bool allSourceMapped = true;

                // A dictionary keyed by the names of destination columns that are available to
                // this operation; the ContainsKey test below uses it.
                var columnMatchingByNames = this.Context.SchemaTable.GetAvailableColumns(this);
                var listMatchingNames = this.GetColumnNames();

                foreach (var columnName in listMatchingNames)
                {
                    // A source name with no destination match counts as unmapped, and FindColumn
                    // is not called for it.
                    if (!columnMatchingByNames.ContainsKey(columnName))
                    {
                        allSourceMapped = false;
                        members.Add(columnName);
                    }
                    else
                    {
                        // Resolves the destination column, taking into account whether the target
                        // is a temporary table and the CaseSensitive2 setting.
                        var column = this.FindColumn(columnName, this.Context.IsTempTable, this.CaseSensitive2, false);

                        // A name can match a destination column and still count as unmapped when
                        // no SizedColumns entry points at that schema column.
                        if (this.Context.SizedColumns.All(x => x.SchemaColumn != column))
                        {
                            allSourceMapped = false;
                            members.Add(columnName);
                        }
                    }
                }

                // For source names [Id, Name, Extra] where only Extra has no mapping, the message
                // lists 'Extra'. Several misses are joined with commas in source order.
                if (allSourceMapped == false)
                {
                    throw new Exception(String.Format("One or more member(s) from the source has not been mapped to the destination: '{0}'. When ValidateAllSourceMapped option is enabled, all members from the source must be mapped.", string.Join(",", members)));
                }
            }
        }

        /// <summary>
        /// Runs only when CheckAllDestinationMapped is true. Every schema column that no
        /// SizedColumns entry points at is collected into a single exception.
        /// </summary>
        private void ValidateAllDestinationMapped()
        {
            if (this.CheckAllDestinationMapped == true)
            {
                bool allDestinationMapped = true;
                var columns = new List<string>();

                foreach (var column in this.Context.SchemaTable.Columns)
                {
                    // The check runs in the opposite direction from ValidateAllSourceMapped: it
                    // starts from the destination schema columns, not from the source names.
                    if (this.Context.SizedColumns.All(x => x.SchemaColumn != column))
                    {
                        allDestinationMapped = false;
                        columns.Add(column.Name);
                    }
                }

                if (allDestinationMapped == false)
                {
                    throw new Exception(String.Format("One or more column(s) from the destination has not been mapped to the source: '{0}'. When ValidateAllDestinationMapped option is enabled, all columns from the destination must be mapped.", string.Join(",", columns)));
                }
            }
        }

        /// <summary>
        /// Runs a series of independent option checks in order. The first failing check throws, so
        /// a caller with several conflicts sees only the earliest one. Only the logging branch
        /// warns instead of throwing.
        /// </summary>
        private void ValidateOptions()
        {
            // MatchNameFactory may not be combined with either of the other matching options. Any
            // one of these options used alone passes.
            if (this.MatchNameFactory != null && (this.MatchNamesWithUnderscores == true || this.UseSmartMatchNames == true))
            {
                throw new Exception("Oops! The `MatchNameFactory` option is not compatible with the `MatchNamesWithUnderscores` and `UseSmartMatchNames` options. The `MatchNameFactory` option is exclusive.");
            }

            // ValidateNoDuplicateKey is accepted only by SqlServer, GlimpseSqlServer,
            // HibernatingRhinosAppenderSqlServer and MiniProfilerSqlServer. Several later checks
            // use this same set of four providers.
            if (this.ValidateNoDuplicateKey == true)
            {
                if (this.Provider != ProviderType.SqlServer &&
                    this.Provider != ProviderType.GlimpseSqlServer &&
                    this.Provider != ProviderType.HibernatingRhinosAppenderSqlServer &&
                    this.Provider != ProviderType.MiniProfilerSqlServer
                    )
                {
                    throw new Exception("Oops! The `ValidateNoDuplicateKey` option is only available for SQL Server.");
                }

                // Even on an allowed provider, a table with an encrypted column rules out
                // ValidateNoDuplicateKey.
                if (this.HasColumnEncrypted == true)
                {
                    throw new Exception("Oops! The `ValidateNoDuplicateKey` option is not compatible if your table has an encrypted column.");
                }
            }

            // Can't use PostgreSqlInsertOverridingSystemValue and PostgreSqlInsertOverridingUserValue at the same time.
            if (this.UsePostgreSqlInsertOverridingSystemValue == true && this.UsePostgreSqlInsertOverridingUserValue == true)
            {
                throw new Exception("Oops! You cannot use the options 'UsePostgreSqlInsertOverridingSystemValue' and 'UsePostgreSqlInsertOverridingUserValue' at the same time. Both options are exclusive.");
            }

            // SkipInsertForInternalFeatures is allowed on the four SQL Server providers and on
            // both PostgreSQL providers. Because InternalOptions starts with an instance, this
            // read works unless the property has been set to null.
            if (this.InternalOptions.SkipInsertForInternalFeatures == true && this.Provider != ProviderType.SqlServer &&
                this.Provider != ProviderType.GlimpseSqlServer &&
                this.Provider != ProviderType.HibernatingRhinosAppenderSqlServer &&
                this.Provider != ProviderType.MiniProfilerSqlServer &&
                this.Provider != ProviderType.PostgreSql &&
                this.Provider != ProviderType.PostgreSqlDevArt
                )
            {
                throw new Exception("Oops! The `SkipInsertForInternalFeatures` option is only available for SQL Server, and PostgreSQL.");
            }

            // Limits only the Synchronize action on the three MySQL providers. Other actions on
            // MySQL skip this block.
            if (this.Provider == ProviderType.MySql || this.Provider == ProviderType.MySqlDevArt || this.Provider == ProviderType.MySqlConnector)
            {
                if (this.ActionType == BulkOperationActionType.Synchronize)
                {
                    // Any one of these settings is enough to reject the run:
                    // Context.IsTransactional, a non-empty matched-and column list of either kind,
                    // or a non-empty formula.
                    if (this.Context.IsTransactional == true || this.Context.SynchronizeMatchedAndConditionColumns.Count > 0 || this.Context.SynchronizeMatchedAndOneNotConditionColumns.Count > 0 ||
                       !string.IsNullOrEmpty(this.SynchronizeMatchedAndFormula) || !string.IsNullOrEmpty(this.ColumnSynchronizeDeleteKeySubsetFormula))
                    {
                        throw new Exception("Oops! You are currently MySQL provider and using `BulkSynchronize` method with an unsupported options (AllowConcurrency, ColumnSynchronizeMatchedAnd, ColumnSynchronizeMatchedAndOneNot, SynchronizeMatchedAndFormula, ColumnSynchronizeDeleteKeySubsetFormula).");
                    }
                }
            }

            // SynchronizeDeleteDestinationTableFilterFormula
            if (string.IsNullOrEmpty(this.SynchronizeDeleteDestinationTableFilterFormula) == false &&
                this.Provider != ProviderType.SqlServer &&
                this.Provider != ProviderType.GlimpseSqlServer &&
                this.Provider != ProviderType.HibernatingRhinosAppenderSqlServer &&
                this.Provider != ProviderType.MiniProfilerSqlServer &&
                this.Provider != ProviderType.SQLite &&
                this.Provider != ProviderType.SQLiteMicrosoft &&
                this.Provider != ProviderType.SQLiteDevArt &&
                this.Provider != ProviderType.MySql &&
                this.Provider != ProviderType.MySqlDevArt &&
                this.Provider != ProviderType.MySqlConnector &&
                this.Provider != ProviderType.PostgreSql && this.Provider != ProviderType.PostgreSqlDevArt)
            {
                // Reached when the filter formula is set and Provider is outside the SQL Server,
                // SQLite, MySQL and PostgreSQL provider sets listed in the condition.
                throw new Exception("Oops! The `SynchronizeDeleteDestinationTableFilterFormula` option is only available for SQL Server, SQLite, and MySQL.");
            }


            // DisableTemporaryTableClusteredIndex is allowed on the four SQL Server providers and
            // on both PostgreSQL providers; anything else throws.
            if (this.DisableTemporaryTableClusteredIndex == true &&
                this.Provider != ProviderType.SqlServer &&
                this.Provider != ProviderType.GlimpseSqlServer &&
                this.Provider != ProviderType.HibernatingRhinosAppenderSqlServer &&
                this.Provider != ProviderType.MiniProfilerSqlServer && this.Provider != ProviderType.PostgreSql && this.Provider != ProviderType.PostgreSqlDevArt)
            {
                throw new Exception("Oops! The `DisableTemporaryTableClusteredIndex` option is only available for SQL Server, and PostgreSQL.");
            }
            #region InsertIfNotExists / ColumnPrimaryKeyName

            // This check only logs. When logging is off, the combination passes with no notice.
            if (this.IsLoggingEnabled() == true)
            {
                // Warns for a plain BulkInsert that is not a custom insert and that still sets a
                // key, either through ColumnPrimaryKeyExpressionValue or through a non-empty
                // ColumnPrimaryKeyNames.
                if (this.ActionType == BulkOperationActionType.Insert
                    && IsCustomInsert == false
                    && (ColumnPrimaryKeyExpressionValue != null || (this.ColumnPrimaryKeyNames != null && this.ColumnPrimaryKeyNames.Count > 0))
                )
                {
                    Log("WARNING: Specifying a custom primary key with `BulkInsert` is only useful when used with the `InsertIfNotExists` options.");
                }
            }
            #endregion

            #region PostgreSql

            // When the option is on, the provider must be PostgreSQL. The action must then be
            // Merge, Synchronize, or an Insert with IsCustomInsert set.
            if (UsePostgreSqlInsertOnConflictDoNothing == true)
            {
                if (this.Provider != ProviderType.PostgreSql && this.Provider != ProviderType.PostgreSqlDevArt)
                {
                    throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option is only availabblee for PostgreSQL.");
                }

                // This condition is true for everything except a custom Insert; Merge and
                // Synchronize are then let through by the inner check.
                if (this.IsCustomInsert == false ||
                    this.ActionType != BulkOperationActionType.Insert
                    )
                {
                    if (this.ActionType != BulkOperationActionType.Synchronize &&
                        this.ActionType != BulkOperationActionType.Merge)
                    {

                        // A plain Insert without IsCustomInsert gets the more specific message
                        // that asks for InsertIfNotExists.
                        if (this.ActionType == BulkOperationActionType.Insert)
                        {
                            throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option require with the 'BulkInsert' method to enable the option `InsertIfNotExists = true;`.");
                        }

                        // Any other action, such as Update or Delete, falls through to this
                        // message.
                        throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option only support the 'BulkInsert', 'BulkMerge', and 'BulkSynchronize' method.");
                    }
                }


            }
            #endregion

            #region SynchronizeSoftDeleteFormula

            // A soft-delete formula is checked against a provider list, and then against whether
            // the run needs rows-affected validation.
            if (string.IsNullOrEmpty(this.SynchronizeSoftDeleteFormula) == false)
            {
                // Allowed providers are the four SQL Server providers, both PostgreSQL providers,
                // all three SQLite providers and all three MySQL providers.
                if (this.Provider != ProviderType.SqlServer &&
                    this.Provider != ProviderType.GlimpseSqlServer &&
                    this.Provider != ProviderType.HibernatingRhinosAppenderSqlServer &&
                    this.Provider != ProviderType.MiniProfilerSqlServer &&
                    this.Provider != ProviderType.PostgreSql && this.Provider != ProviderType.PostgreSqlDevArt &&
                    this.Provider != ProviderType.SQLite && this.Provider != ProviderType.SQLiteMicrosoft && this.Provider != ProviderType.SQLiteDevArt &&
                    this.Provider != ProviderType.MySql && this.Provider != ProviderType.MySqlDevArt && this.Provider != ProviderType.MySqlConnector)
                {
                    throw new Exception("Oops! The `SynchronizeSoftDeleteFormula` option is not yet available for this provider.");
                }
                // RequiresRowsAffectedValidation alone is not enough to fail; Context.IsConfigured
                // must also be true.
                if (this.RequiresRowsAffectedValidation == true)
                {
                    if (this.Context.IsConfigured == true)
                    {
                        throw new Exception("Oops! The `SynchronizeSoftDeleteFormula` option is not yet compatible if data need to be outputter by using a SELECT statement (Usually happen due to Trigger).");
                    }
                }
            }
            #endregion

            #region InsertStagingTableFilterFormula

            // Applies only to a custom Insert that has a staging filter formula. In that case
            // PostgreSQL providers are rejected, and every other provider passes this check.
            if (this.IsCustomInsert == true && this.ActionType == BulkOperationActionType.Insert && string.IsNullOrEmpty(this.InsertStagingTableFilterFormula) == false)
            {
                if (this.Provider == ProviderType.PostgreSql || this.Provider == ProviderType.PostgreSqlDevArt)
                {
                    throw new Exception("Oops! The `InsertStagingTableFilterFormula` option is not yet compatible with the `InsertIfNotExists` option for this provider.");
                }
            }

            // IsReadOnly is accepted only on the four SQL Server providers.
            if (this.IsReadOnly == true)
            {
                if (this.Provider != ProviderType.SqlServer &&
                    this.Provider != ProviderType.GlimpseSqlServer &&
                    this.Provider != ProviderType.HibernatingRhinosAppenderSqlServer &&
                    this.Provider != ProviderType.MiniProfilerSqlServer)
                {
                    throw new Exception("Oops! The option 'IsReadOnly' is only supported by SQL Server at this moment.");
                }
            }
            // Only Merge and Synchronize reach this conflict check. For other providers, an
            // earlier check has already thrown as soon as UsePostgreSqlInsertOnConflictDoNothing
            // is set.
            if (this.ActionType == BulkOperationActionType.Merge || this.ActionType == BulkOperationActionType.Synchronize)
            {
                // The two conflict options exclude each other; enabling either one alone passes
                // this check.
                if (this.UsePostgreSqlInsertOnConflictDoNothing == true && this.UsePostgreOnMergeSqlInsertOnConflictDoUpdate == true)
                {
                    throw new Exception("Oops! The option 'UsePostgreSqlInsertOnConflictDoNothing' cannot be used together with 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'. Please enable only one of these options at a time.");
                }
            }

            #endregion
        }

        #endregion

        internal CancellationToken CancellationToken { get; set; }
        internal bool IsBatchEnabled { get; set; }
        internal bool IsOutputEnabled { get; set; }


        /// <summary>
        /// Gets a value indicating whether the affected rows must be validated.
        /// </summary>
        /// <value>
        /// <c>true</c> if rows affected must be validated; otherwise, <c>false</c>.
        /// </value>
        internal bool RequiresRowsAffectedValidation
        {
            get
            {
                // True when IsAuditEnabled, UseRowsAffectedOutput or ForceRowsAffectedValidation is
                // set. UseAudit reads and writes IsAuditEnabled, so turning on UseAudit alone makes
                // this true. ValidateBulkCopyOptions and the SynchronizeSoftDeleteFormula check
                // depend on this value.
                return IsAuditEnabled || UseRowsAffected || ForceRowsAffectedValidation;
            }
        }

        /// <summary>
        /// Gets or sets the auto audit information.
        /// </summary>
        /// <value>
        /// The auto audit information.
        /// </value>
        public List<AuditEntry> AuditEntries
        {
            get { return AuditEntries2; }
            // Any assignment, null included, sets KeepAuditEntries to true, and it does so before
            // the list is stored.
            set
            {
                // KeepAuditEntries is not reset here, so assigning a new list later leaves the
                // flag true.
                KeepAuditEntries = true;
                AuditEntries2 = value;
            }
        }

        public AuditModeType AuditMode
        {
            get { return auditMode; }
            set { auditMode = value; }
        }

        public bool UseAudit
        {
            // UseAudit is another name for IsAuditEnabled: both read and write the same flag.
            get { return IsAuditEnabled; }
            set { IsAuditEnabled = value; }
        }

        public bool TestExecuteAsync { get; set; }

        internal bool IsReadOnlyMode { get; set; }


        /// <summary>
        ///     The affected result will always be analyze even if no audit output or select is used.
        /// </summary>
        /// <value>
        ///     Default is false.
        /// </value>
        public bool ForceRowsAffectedValidation
        {
            // Setting this true makes RequiresRowsAffectedValidation true. ValidateBulkCopyOptions
            // then throws unless IgnoreMappingErrors is set.
            get { return _forceRowsAffectedValid; }
            set { _forceRowsAffectedValid = value; }
        }

        /// <summary>
        ///     Gets or sets the internal options.
        /// </summary>
        /// <value>
        ///     The internal options.
        /// </value>
        public InternalOptions InternalOptions { get; set; } = new InternalOptions();
    }
}
