/*
 * Prepares a bulk operation to run and checks its settings first. One method picks the adapter for
 * the configured provider and stores it in Escaper. The other methods are guards that throw a
 * plain Exception with a descriptive message when settings conflict or required schema data is
 * missing. Several guards read shared state on Context, such as Mappings, MappedColumns, Cache and
 * Index, so that state must already be filled when they run. MapIndexOrdinals numbers the mapped
 * columns from whatever index Context.Index holds, such as the one SelectUniqueIndex picks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Transactions;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Methods

        /// <summary>
        /// Chooses the adapter by testing Provider against one value after another, and only the
        /// first match takes effect. Each new adapter gets a back-reference to this operation
        /// through its Operation property and is stored in Escaper.
        /// </summary>
        private void CreateProviderAdapter()
        {
            // Stays true unless every test fails, and the throw at the end depends on it, so a
            // provider without its own branch here is rejected.
            bool isSupported = true;

            if (Provider == ProviderType.SqlServer)
            {
                Escaper = new SqlServerBulkProvider2 { Operation = this };
            }
            else
            {
                if (Provider == ProviderType.SqlServerCompact)
                {
                    Escaper = new SqlServerSchemaReader { Operation = this };
                }
                else
                {
                    if (Provider == ProviderType.MySql)
                    {
                        Escaper = new MySqlDialect { Operation = this };
                    }
                    else
                    {
                        if (Provider == ProviderType.HibernatingRhinosAppenderOracle)
                        {
                            Escaper = new SchemaCacheRegistry { Operation = this };
                        }
                        else
                        {
                            if (Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
                            {
                                Escaper = new ProviderSchemaCacheRegistry { Operation = this };
                            }
                            else
                            {
                                if (Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
                                {
                                    // HibernatingRhinosAppenderOracle and
                                    // HibernatingRhinosAppenderOracleDevArt both receive a
                                    // SchemaCacheRegistry.
                                    Escaper = new SchemaCacheRegistry { Operation = this };
                                }
                                else
                                {
                                    if (Provider == ProviderType.PostgreSql)
                                    {
                                        Escaper = new PostgreSqlSchemaReader { Operation = this };
                                    }
                                    else
                                    {
                                        if (Provider == ProviderType.MySqlConnector)
                                        {
                                            Escaper = new FirebirdProvider { Operation = this };
                                        }
                                        else
                                        {
                                            if (Provider == ProviderType.GlimpseSqlServer)
                                            {
                                                Escaper = new BulkProviderFactory { Operation = this };
                                            }
                                            else
                                            {
                                                if (Provider == ProviderType.PostgreSqlDevArt)
                                                {
                                                    Escaper = new SchemaTableLoader { Operation = this };
                                                }
                                                else
                                                {
                                                    if (Provider == ProviderType.MiniProfilerSqlServer)
                                                    {
                                                        Escaper = new BulkOperationProvider { Operation = this };
                                                    }
                                                    else
                                                    {
                                                        if (Provider == ProviderType.MySqlDevArt)
                                                        {
                                                            Escaper = new MySqlConnectionDialect { Operation = this };
                                                        }
                                                        else
                                                        {
                                                            if (Provider == ProviderType.SQLite)
                                                            {
                                                                Escaper = new SqliteProvider { Operation = this };
                                                            }
                                                            else
                                                            {
                                                                if (Provider == ProviderType.SQLiteMicrosoft)
                                                                {
                                                                    Escaper = new SqliteMicrosoftProvider { Operation = this };
                                                                }
                                                                else
                                                                {
                                                                    if (Provider == ProviderType.HibernatingRhinosAppenderSqlServer)
                                                                    {
                                                                        Escaper = new SqlProviderFactory { Operation = this };
                                                                    }
                                                                    else
                                                                    {
                                                                        if (Provider == ProviderType.SQLiteDevArt)
                                                                        {
                                                                            Escaper = new SqlServerAppenderProvider { Operation = this };
                                                                        }
                                                                        else
                                                                        {
                                                                            if (Provider == ProviderType.Oracle)
                                                                            {
                                                                                // For Oracle, the global
                                                                                // BulkOperationManager.UseOracleArray flag chooses
                                                                                // between two adapters, so the same provider gets a
                                                                                // different Escaper depending on that flag's value
                                                                                // when this runs.
                                                                                if (BulkOperationManager.UseOracleArray)
                                                                                {
                                                                                    Escaper = new InformationSchemaProvider { Operation = this };
                                                                                }
                                                                                else
                                                                                {
                                                                                    Escaper = new OracleSchemaLoader { Operation = this };
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                if (Provider == ProviderType.OracleManaged)
                                                                                {
                                                                                    // OracleManaged always gets the same adapter and
                                                                                    // ignores UseOracleArray.
                                                                                    Escaper = new SchemaLoader { Operation = this };
                                                                                }
                                                                                else
                                                                                {
                                                                                    if (Provider == ProviderType.OracleDevArt)
                                                                                    {
                                                                                        // OracleDevArt uses the same flag-based split as
                                                                                        // Oracle, with its own pair of adapters.
                                                                                        if (BulkOperationManager.UseOracleArray)
                                                                                        {
                                                                                            Escaper = new DatabaseSchemaProvider { Operation = this };
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            Escaper = new BulkReaderProvider { Operation = this };
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        if (Provider == ProviderType.Effort)
                                                                                        {
                                                                                            Escaper = new TableSchemaReader { Operation = this };
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            if (Provider == ProviderType.Firebird)
                                                                                            {
                                                                                                Escaper = new FirebirdDialect { Operation = this };
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                // Reached only when Provider matches none of the
                                                                                                // listed values, for example an enum member that has
                                                                                                // no branch here.
                                                                                                isSupported = false;
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Escaper is not assigned on this path, and the throw stops the operation.
            if ((!isSupported))
            {
                throw new Exception("A general error occured. Unsupported Provider.");
            }
        }

        /// <summary>
        /// True exactly when the nullable MaxRetries has a value, so an explicit zero still counts
        /// as set.
        /// </summary>
        private bool HasCustomBatchSize()
        {
            return MaxRetries.HasValue;
        }

        /// <summary>
        /// Passes when UseDefaultBulkCopyOptions is true, or when there are no output column
        /// mappings and RequiresRowsAffectedValidation is false. Example: with
        /// UseDefaultBulkCopyOptions false and one entry in Context.OutputColumnMappings, the inner
        /// test is false and the method throws. RequiresRowsAffectedValidation is true whenever
        /// auditing, IsInserting or ForceRowsAffectedValidation is on, so any of those also makes
        /// it throw.
        /// </summary>
        private void ValidateBulkCopyOptions()
        {
            if (!(UseDefaultBulkCopyOptions || (Context.OutputColumnMappings.Count == 0 && !RequiresRowsAffectedValidation))) throw new Exception("SqlBulkCopyOptions feature is not compatibe with auditing or outputting value features.");
        }

        /// <summary>
        /// Gives each mapping its position in Context.Index.Names, then requires every mapping to
        /// have an ordinal other than -1. Example: Names [Id, Code] sets Id to 0 and Code to 1. A
        /// third mapping, Date, is not in Names, so it is not touched here, and if its ordinal is
        /// -1 the method throws.
        /// </summary>
        private void MapIndexOrdinals()
        {
            SchemaOptions index = Context.Index;
            for (int i = 0; i < index.Names.Count; i++)
            {
                // Find returns the first mapping with that destination name, so if two mappings
                // share a destination name only the first gets this ordinal.
                Context.Mappings.Find(x => x.DestinationName == index.Names[i]).IndexOrdinal = i;
            }

            // Check all mapped columns all have an index ordinal set

            if (Context.Mappings.All(x => x.IndexOrdinal != -1)) return;
            throw new Exception("An error occured while setting index ordinal to column mapping. See the inner exception for details.");
        }

        /// <summary>
        /// Scans the cached indexes for one whose Flag2 is set and whose Names contain every mapped
        /// destination name, and stores it in Context.Index. The loop continues after a match, so
        /// when several indexes qualify, the last one in Context.Cache.Indexes wins. Example: with
        /// mappings Id and Code, an index on [Id] is skipped, while one on [Id, Code, Date] is
        /// accepted because extra index columns are allowed.
        /// </summary>
        private void SelectUniqueIndex()
        {
            bool hasIndex = false;

            foreach (SchemaOptions index in Context.Cache.Indexes)
            {
                // An index without Flag2 is never considered, whatever its columns are.
                if ((!index.Flag2))
                {
                    continue;
                }

                // Starts true, so an empty Context.Mappings passes the inner loop and any Flag2
                // index qualifies.
                bool hasOrdinals = true;

                // Check all mapped members belong to the index
                // If a mapped column isn't found in the index, that mean the index shouldn't be used

                foreach (ColumnMapping2 mapping in Context.Mappings)
                {
                    hasOrdinals = index.Names.Contains(mapping.DestinationName);
                    if (!hasOrdinals)
                    {
                        // The first missing name is enough to reject this index, so the remaining
                        // mappings are not checked.
                        break;
                    }
                }

                if (!hasOrdinals) continue;

                Context.Index = index;
                // Records that at least one index matched. When none match, this method leaves
                // Context.Index as it was and the guard below throws.
                hasIndex = true;
            }

            // Guard: With SqlCompact engine, we must have an index on the destination table

            if (hasIndex) return;
            throw new Exception("No unique index has been found with your primary keys. SQL Compact requires a primary key containing an index.");
        }

        /// <summary>
        /// Throws when DisableMemorySource is set or the action is Synchronize, and either
        /// condition alone is enough.
        /// </summary>
        private void ValidateParallelSynchronize()
        {
            if (DisableMemorySource || (ActionType == BulkOperationActionType.Synchronize)) throw new Exception("Parallel and BulkSynchronize is not supported for SQL Compact provider. UseParallel must be set to false.");
        }

        /// <summary>
        /// Returns a deferred query over Context.ColumnMappings that keeps identity columns, so it
        /// reflects the mappings as they are when it is enumerated, not when it is called.
        /// </summary>
        internal IEnumerable<ColumnMapping2> GetReadableColumns()
        {
            return Context.ColumnMappings.Where(x => x.IsIdentity);
        }

        /// <summary>
        /// Uses the same deferred filtering but keeps primary-key columns, so a column that is both
        /// identity and primary key appears in both results.
        /// </summary>
        internal IEnumerable<ColumnMapping2> GetWritableColumns()
        {
            return Context.ColumnMappings.Where(x => x.IsPrimaryKey);
        }

        /// <summary>
        /// Rejects a negative TimeoutSeconds and reports it under the name
        /// TemporaryTableBatchByTable, while zero passes.
        /// </summary>
        private void ValidateTemporaryTableBatchByTable()
        {
            if (TimeoutSeconds < 0) throw new Exception("Invalid TemporaryTableBatchByTable value. The value must be greater than or equal to Zero.");
        }

        /// <summary>
        /// Rejects a negative RetryDelay and reports it under the name
        /// TemporaryTableInsertBatchSize, while zero passes.
        /// </summary>
        private void ValidateTemporaryTableInsertBatchSize()
        {
            if (RetryDelay < 0) throw new Exception("Invalid TemporaryTableInsertBatchSize value. The value must be greater than or equal to Zero.");
        }

        /// <summary>
        /// Rejects a negative MinRecordCount, while zero passes, so a minimum of zero records is
        /// allowed.
        /// </summary>
        private void ValidateTemporaryTableMinRecord()
        {
            if (MinRecordCount < 0) throw new Exception("Invalid TemporaryTableMinRecord value. The value must be greater than or equal to Zero.");
        }

        /// <summary>
        /// True for every TransactionKind except None.
        /// </summary>
        private bool HasInternalTransaction()
        {
            return TransactionKind != InternalTransactionType.None;
        }

        /// <summary>
        /// An external transaction in ActiveTransaction cannot be combined with a TransactionKind
        /// other than None. Either one alone passes, and so does neither.
        /// </summary>
        private void ValidateInternalTransaction()
        {
            if ((ActiveTransaction != null && TransactionKind != InternalTransactionType.None)) throw new Exception("The Transaction must be exclusive. You cannot use an external transaction and set an InternalTransaction value.");
        }

        /// <summary>
        /// With DisableMemorySource set, any external transaction is rejected. The next guard
        /// rejects only the ByOperation kind, so other internal kinds stay allowed in that mode.
        /// </summary>
        private void ValidateExternalTransactionParallel()
        {
            if (DisableMemorySource && (ActiveTransaction != null)) throw new Exception("An external transaction cannot be used with parallel. Use an internal transaction instead.");
        }

        private void ValidateByOperationTransactionParallel()
        {
            if (DisableMemorySource && (TransactionKind == InternalTransactionType.ByOperation)) throw new Exception("The InternalTransaction value 'ByOperation' cannot be used with parallel.");
        }

        /// <summary>
        /// Runs only when IsRolledBack is true and checks each source member name twice. First, the
        /// name must be a key in the column dictionary built from Context.Cache. Second, the column
        /// GetColumn resolves for it must match some mapped column by RawName. Every failing name
        /// is collected first, and a single exception then lists them all, separated by commas.
        /// </summary>
        internal void ValidateSourceMappedMembers()
        {
            if (!IsRolledBack) return;

            // Starts true and is cleared on the first failure, and a false value at the end
            // triggers the throw, so an empty source name list never throws.
            bool hasFailed = true;

            List<string> fails = new List<string>();
            // Fetched once before the loop, and its keys decide which source names count as
            // present.
            Dictionary<string, GarbeNia.Internal.InformationSchema.Column> columns = Context.Cache.GetColumnsByName(this);

            foreach (string name in GetSourceMemberNames())
            {
                if (!columns.ContainsKey(name))
                {
                    hasFailed = false;
                    fails.Add(name);
                    // A name missing from the dictionary is recorded and skipped, so GetColumn is
                    // never called for it.
                    continue;
                }

                GarbeNia.Internal.InformationSchema.Column column = GetColumn(name,
                    Context.MatchNamesWithUnderscores,
                    MatchCase,
                    false);

                // The string comparison is ordinal, so a mapping counts only if its
                // DestinationRawName equals this column's RawName character for character.
                // Example: a member resolving to raw name PRICE fails when the only mapped
                // destination raw name is Price.
                if (Context.MappedColumns.All(x => x.DestinationRawName != column.RawName))
                {
                    hasFailed = false;
                    fails.Add(name);
                }
            }

            if (!hasFailed)
            {
                throw new Exception(string.Format("One or more member(s) from the source has not been mapped to the destination: '{0}'. When ValidateAllSourceMapped option is enabled, all members from the source must be mapped.", string.Join(",", fails)));
            }
        }

        /// <summary>
        /// Runs only when IsSavepointed is true. Every column in Context.Cache.Columns must be the
        /// destination of some mapped column, matched by RawName, and all unmapped columns are
        /// reported together by their Name rather than their RawName.
        /// </summary>
        private void ValidateDestinationMappedColumns()
        {
            if (!IsSavepointed) return;

            // Uses the same cleared-on-failure flag as ValidateSourceMappedMembers, so an empty
            // column cache passes.
            bool hasFailed = true;

            List<string> fails = new List<string>();

            foreach (GarbeNia.Internal.InformationSchema.Column column in Context.Cache.Columns)
            {
                if (Context.MappedColumns.All(x => x.DestinationRawName != column.RawName))
                {
                    hasFailed = false;
                    fails.Add(column.Name);
                    continue;
                }
            }

            if ((!hasFailed))
            {
                throw new Exception(string.Format("One or more column(s) from the destination has not been mapped to the source: '{0}'. When ValidateAllDestinationMapped option is enabled, all columns from the destination must be mapped.", string.Join(",", fails)));
            }
        }

        /// <summary>
        /// Checks options one group after another and throws at the first conflict, so each call
        /// reports at most one problem even if several exist. The one outcome that neither passes
        /// silently nor throws is a logged warning. The SQL Server family used below is SqlServer
        /// plus GlimpseSqlServer, HibernatingRhinosAppenderSqlServer and MiniProfilerSqlServer.
        /// </summary>
        private void ValidateOptionCombinations()
        {
            // MatchNameFactory excludes both MatchNamesWithUnderscores and UseSmartMatchNames, and
            // the empty branch is the accepted case.
            if ((MatchNameFactory != null))
            {
                if ((!(MatchNamesWithUnderscores || UseSmartMatchNames)))
                {
                }
                else
                {
                    throw new Exception("Oops! The `MatchNameFactory` option is not compatible with the `MatchNamesWithUnderscores` and `UseSmartMatchNames` options. The `MatchNameFactory` option is exclusive.");
                }
            }

            if (ValidateNoDuplicateKey)
            {
                // ValidateNoDuplicateKey requires the SQL Server family and then, checked second,
                // a table with no encrypted column.
                if (!(DatabaseProvider == ProviderType.SqlServer || DatabaseProvider == ProviderType.GlimpseSqlServer || DatabaseProvider == ProviderType.HibernatingRhinosAppenderSqlServer || DatabaseProvider == ProviderType.MiniProfilerSqlServer)) throw new Exception("Oops! The `ValidateNoDuplicateKey` option is only available for SQL Server.");

                if (HasColumnEncrypted) throw new Exception("Oops! The `ValidateNoDuplicateKey` option is not compatible if your table has an encrypted column.");
            }

            // Either PostgreSQL overriding option alone is accepted, and only setting both throws.
            if (UsePostgreSqlInsertOverridingSystemValue && UsePostgreSqlInsertOverridingUserValue) throw new Exception("Oops! You cannot use the options 'UsePostgreSqlInsertOverridingSystemValue' and 'UsePostgreSqlInsertOverridingUserValue' at the same time. Both options are exclusive.");

            // SkipInsertForInternalFeatures, read from InternalOptions, is accepted only for the
            // SQL Server family and the two PostgreSQL providers.
            if (this.InternalOptions.SkipInsertForInternalFeatures && !(DatabaseProvider == ProviderType.SqlServer || DatabaseProvider == ProviderType.GlimpseSqlServer || DatabaseProvider == ProviderType.HibernatingRhinosAppenderSqlServer || DatabaseProvider == ProviderType.MiniProfilerSqlServer || DatabaseProvider == ProviderType.PostgreSql || DatabaseProvider == ProviderType.PostgreSqlDevArt)) throw new Exception("Oops! The `SkipInsertForInternalFeatures` option is only available for SQL Server, and PostgreSQL.");

            // Applies only to the three MySQL providers during Synchronize. The check throws if
            // AllowConcurrency is set, if either synchronize column list is non-empty, or if
            // TextValue05 or ColumnSynchronizeDeleteKeySubsetFormula is non-empty.
            if ((DatabaseProvider == ProviderType.MySql || DatabaseProvider == ProviderType.MySqlDevArt || DatabaseProvider == ProviderType.MySqlConnector) && ActionType == BulkOperationActionType.Synchronize && (Context.AllowConcurrency || Context.SynchronizeMatchedAndColumns.Count > 0 || Context.SynchronizeMatchedAndOneNotColumns.Count > 0 || !string.IsNullOrEmpty(TextValue05) || !string.IsNullOrEmpty(ColumnSynchronizeDeleteKeySubsetFormula)))
            {
                throw new Exception("Oops! You are currently MySQL provider and using `BulkSynchronize` method with an unsupported options (AllowConcurrency, ColumnSynchronizeMatchedAnd, ColumnSynchronizeMatchedAndOneNot, SynchronizeMatchedAndFormula, ColumnSynchronizeDeleteKeySubsetFormula).");
            }

            // A null or empty formula skips this check. Otherwise the accepted providers are the
            // SQL Server family plus every SQLite, MySQL and PostgreSQL provider.
            if ((!string.IsNullOrEmpty(SynchronizeDeleteDestinationTableFilterFormula)) && !(DatabaseProvider == ProviderType.SqlServer || DatabaseProvider == ProviderType.GlimpseSqlServer || DatabaseProvider == ProviderType.HibernatingRhinosAppenderSqlServer || DatabaseProvider == ProviderType.MiniProfilerSqlServer || DatabaseProvider == ProviderType.SQLite || DatabaseProvider == ProviderType.SQLiteMicrosoft || DatabaseProvider == ProviderType.SQLiteDevArt || DatabaseProvider == ProviderType.MySql || DatabaseProvider == ProviderType.MySqlDevArt || DatabaseProvider == ProviderType.MySqlConnector || DatabaseProvider == ProviderType.PostgreSql || DatabaseProvider == ProviderType.PostgreSqlDevArt)) throw new Exception("Oops! The `SynchronizeDeleteDestinationTableFilterFormula` option is only available for SQL Server, SQLite, and MySQL.");

            if (DisableTemporaryTableClusteredIndex && !(DatabaseProvider == ProviderType.SqlServer || DatabaseProvider == ProviderType.GlimpseSqlServer || DatabaseProvider == ProviderType.HibernatingRhinosAppenderSqlServer || DatabaseProvider == ProviderType.MiniProfilerSqlServer || DatabaseProvider == ProviderType.PostgreSql || DatabaseProvider == ProviderType.PostgreSqlDevArt)) throw new Exception("Oops! The `DisableTemporaryTableClusteredIndex` option is only available for SQL Server, and PostgreSQL.");

            // This check only logs a warning through LogMessage and never throws. On an Insert
            // without IsSynchronized that has action callbacks, setting ExpressionMap04 or a
            // non-empty ColumnPrimaryKeyNames logs the message and the run continues.
            if (HasActionCallbacks())
            {
                if (ActionType == BulkOperationActionType.Insert && !IsSynchronized)
                {
                    if (ExpressionMap04 == null && (ColumnPrimaryKeyNames == null || ColumnPrimaryKeyNames.Count <= 0))
                    {
                    }
                    else
                    {
                        LogMessage(
                            "WARNING: Specifying a custom primary key with `BulkInsert` is only useful when used with the `InsertIfNotExists` options.");
                    }
                }
            }

            if (UsePostgreSqlInsertOnConflictDoNothing && !(DatabaseProvider == ProviderType.PostgreSql || DatabaseProvider == ProviderType.PostgreSqlDevArt)) throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option is only availabblee for PostgreSQL.");

            // Once the provider check passes, the flag is allowed with Insert only when
            // IsSynchronized is set, and with Merge or Synchronize in every case. Example: Update
            // on PostgreSql throws the second message, and Insert without IsSynchronized throws
            // the first.
            if (UsePostgreSqlInsertOnConflictDoNothing && !(IsSynchronized && ActionType == BulkOperationActionType.Insert) && (ActionType != BulkOperationActionType.Synchronize && ActionType != BulkOperationActionType.Merge))
            {
                if (ActionType == BulkOperationActionType.Insert)
                {
                    throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option require with the 'BulkInsert' method to enable the option `InsertIfNotExists = true;`.");
                }
                else
                {
                    throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option only support the 'BulkInsert', 'BulkMerge', and 'BulkSynchronize' method.");
                }
            }

            // The soft-delete formula is accepted on the SQL Server, PostgreSQL, SQLite and MySQL
            // providers, and any other provider, such as Oracle or Firebird, throws.
            if ((!string.IsNullOrEmpty(SynchronizeSoftDeleteFormula)) && !(DatabaseProvider == ProviderType.SqlServer || DatabaseProvider == ProviderType.GlimpseSqlServer || DatabaseProvider == ProviderType.HibernatingRhinosAppenderSqlServer || DatabaseProvider == ProviderType.MiniProfilerSqlServer || DatabaseProvider == ProviderType.PostgreSql || DatabaseProvider == ProviderType.PostgreSqlDevArt || DatabaseProvider == ProviderType.SQLite || DatabaseProvider == ProviderType.SQLiteMicrosoft || DatabaseProvider == ProviderType.SQLiteDevArt || DatabaseProvider == ProviderType.MySql || DatabaseProvider == ProviderType.MySqlDevArt || DatabaseProvider == ProviderType.MySqlConnector))
            {
                throw new Exception("Oops! The `SynchronizeSoftDeleteFormula` option is not yet available for this provider.");
            }

            // Even on a supported provider, the soft-delete formula fails when rows-affected
            // validation is required and Context.OutputWithSelect is set.
            if ((!string.IsNullOrEmpty(SynchronizeSoftDeleteFormula)) && RequiresRowsAffectedValidation && Context.OutputWithSelect)
            {
                throw new Exception("Oops! The `SynchronizeSoftDeleteFormula` option is not yet compatible if data need to be outputter by using a SELECT statement (Usually happen due to Trigger).");
            }

            // guard: options not exclusive with InsertIfNotExists

            if (IsSynchronized)
            {
                // Only the PostgreSQL providers reject InsertStagingTableFilterFormula together
                // with IsSynchronized on Insert, and other providers pass this check.
                if ((ActionType == BulkOperationActionType.Insert))
                {
                    if ((!string.IsNullOrEmpty(InsertStagingTableFilterFormula)))
                    {
                        if ((DatabaseProvider == ProviderType.PostgreSql || DatabaseProvider == ProviderType.PostgreSqlDevArt))
                        {
                            throw new Exception("Oops! The `InsertStagingTableFilterFormula` option is not yet compatible with the `InsertIfNotExists` option for this provider.");
                        }
                    }
                }
            }

            // IsReadOnly is accepted only for the SQL Server family.
            if (IsReadOnly && !(DatabaseProvider == ProviderType.SqlServer || DatabaseProvider == ProviderType.GlimpseSqlServer || DatabaseProvider == ProviderType.HibernatingRhinosAppenderSqlServer || DatabaseProvider == ProviderType.MiniProfilerSqlServer)) throw new Exception("Oops! The option 'IsReadOnly' is only supported by SQL Server at this moment.");

            // Both ON CONFLICT options together are rejected only for Merge and Synchronize, and
            // for other actions this check does not run.
            if (ActionType == BulkOperationActionType.Merge || ActionType == BulkOperationActionType.Synchronize)
            {
                if (UsePostgreSqlInsertOnConflictDoNothing && UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                {
                    throw new Exception("Oops! The option 'UsePostgreSqlInsertOnConflictDoNothing' cannot be used together with 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'. Please enable only one of these options at a time.");
                }
            }
        }
        #endregion
    }
}
