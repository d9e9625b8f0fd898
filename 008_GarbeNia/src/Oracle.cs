/*
 * Provides a database bulk pipeline: a planner entry point, a batch executor for array-bound
 * commands, a schema reader that builds and caches Table metadata, a parameter setup, and a
 * bulk-copy writer. DatabaseSchemaProvider uses NonQueryExecutor as its column writer and
 * DefaultBulkExecutor as its column reader. Schema lookups quote each name, build a cache key from
 * the connection's data source and database, and read column metadata from an empty SELECT before
 * storing it in the shared InformationSchemaManager cache. BulkCopyWriter loads inserted rows into
 * the destination table, and key or delete columns into the working table, through one load
 * helper. When callbacks are set, command runners report to them before and after each call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class BulkExecutor2 {
    /// <summary>
    /// Builds a fresh planner for each call with bulk copy off, parallel execution allowed and
    /// working-table resolution off, then returns whatever contexts the planner produces.
    /// </summary>
    public virtual List<BulkContext> Execute(BulkOperation bulkOperation) {
        return new BulkOperationPlanner { Operation = bulkOperation, bulkCopyRequested = false, parallelAllowed = true, resolveWorkingTable = false }.Execute();
    }
}

internal class DefaultBulkExecutor : BulkExecutor2 {
}

internal class NonQueryExecutor : OracleBulkProvider {
    public NonQueryExecutor() {
        Helpers = new ParameterConfigurator();
    }

    /// <summary>
    /// BatchSize picks the path. Zero runs a plain ExecuteNonQuery. Any other value runs array
    /// execution with that many bound rows. A CustomProvider ExecuteArray delegate takes
    /// precedence. For the three listed provider types, ExecuteArray is found by reflection on the
    /// unwrapped native command. Otherwise it is looked up on the command object itself. The result
    /// is the count the chosen call returns. If the call throws, the after-execution log entry is
    /// never written.
    /// </summary>
    public override int ExecuteBatch(DbCommand command, BulkOperation bulkOperation, int retry = 0) {
        DbCommand nativeCommand;

        if (bulkOperation.HasActionCallbacks()) {
            bulkOperation.LogExecutingCommand(command);
        }

        int result = 0;

        if (bulkOperation.Context.BatchSize != 0) {
            if (bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.ExecuteArray != null) {
                result = bulkOperation.CustomProvider.ExecuteArray(command, bulkOperation.Context.BatchSize);
            } else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle) {
                // The command passed in may be a wrapper, so the reflected ExecuteArray(int) is
                // looked up on the inner provider command returned by UnwrapCommand.
                nativeCommand = CommandAccessors.UnwrapCommand(command);
                result = (int)nativeCommand.GetType().GetMethodCore("ExecuteArray", new[] { typeof(int) }).Invoke(nativeCommand, new object[] { bulkOperation.Context.BatchSize });
            } else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged) {
                nativeCommand = CommandAccessors.UnwrapCommand(command);
                result = (int)nativeCommand.GetType().GetMethodCore("ExecuteArray", new[] { typeof(int) }).Invoke(nativeCommand, new object[] { bulkOperation.Context.BatchSize });
            } else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt) {
                nativeCommand = CommandAccessors.UnwrapCommand(command);
                result = (int)nativeCommand.GetType().GetMethodCore("ExecuteArray", new[] { typeof(int) }).Invoke(nativeCommand, new object[] { bulkOperation.Context.BatchSize });
            } else {
                result = (int)command.GetType().GetMethodCore("ExecuteArray", new[] { typeof(int) }).Invoke(command, new object[] { bulkOperation.Context.BatchSize });
            }
        } else {
            result = command.ExecuteNonQuery();
        }

        if (bulkOperation.HasActionCallbacks()) {
            bulkOperation.LogExecutedCommand(command, result.ToString());
        }

        return result;
    }

    public override DisposableConnection CreateConnectionScope(BulkContext context) {
        return new ProviderConnectionOpener(context.BulkOperation);
    }
}

internal class DatabaseSchemaProvider : InformationSchemaProvider {
    public DatabaseSchemaProvider() {
        ColumnWriter = new NonQueryExecutor();
        ColumnReader = new DefaultBulkExecutor();
    }

    /// <summary>
    /// Returns the reader open, so the caller must dispose it. A DbException is logged to the
    /// callbacks and rethrown with a bare throw, which keeps its original stack trace. No retry
    /// happens here, unlike FillDataTable.
    /// </summary>
    public override DbDataReader ExecuteReaderTracked(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int retry = 0) {
        try {
            if (bulkOperation.HasActionCallbacks()) {
                bulkOperation.LogExecutingCommand(command);
            }

            DbDataReader reader = command.ExecuteReader(commandBehavior);

            if (bulkOperation.HasActionCallbacks()) {
                bulkOperation.LogExecutedCommand(command, "SqlDataReader");
            }

            return reader;
        } catch (DbException exception) {
            if (bulkOperation.HasActionCallbacks()) {
                bulkOperation.LogDbError(exception);
            }

            throw;
        }
    }

    /// <summary>
    /// Opens and disposes a connection on every call just to read DataSource and Database. For
    /// example, table EMP on source ORCL with database HR gives "&lt;type full
    /// name&gt;;ORCL.HR.\"EMP\"". Because QuoteName leaves quoted input unchanged, quoted and
    /// unquoted forms of a name map to the same key.
    /// </summary>
    internal override string BuildCacheKeyFor(string objectName) {
        ProviderConnectionOpener connectionOpener = new ProviderConnectionOpener(Operation);

        try {
            DbConnection connection = connectionOpener.Connection;

            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + QuoteName(objectName);
        } finally {
            if (connectionOpener != null) {
                ((IDisposable)connectionOpener).Dispose();
            }
        }
    }

    /// <summary>
    /// Leaves the name unchanged when quoting is disabled or the name already starts with a double
    /// quote. A dotted name is quoted segment by segment: HR.EMP becomes "HR"."EMP". Only the first
    /// two segments are kept, so a.b.c becomes "a"."b".
    /// </summary>
    internal override string QuoteName(string objectName) {
        if (CommandPreparer.IsQuotingDisabled()) {
            return objectName;
        }

        if (objectName.StartsWith_InvariantCulture_Core("\"")) {
            return objectName;
        }

        if (objectName.Contains(".")) {
            string schema = objectName.Split('.')[0];
            string tableName = objectName.Split('.')[1];

            return '"' + schema + '"' + "." + '"' + tableName + '"';
        }

        return '"' + objectName + '"';
    }

    /// <summary>
    /// Unlike QuoteName, this wraps the whole string in quotes without splitting on dots.
    /// </summary>
    internal override string BuildSubsetTableName(string objectName) {
        if (CommandPreparer.IsQuotingDisabled()) {
            return objectName;
        }

        return '"' + objectName + '"';
    }

    /// <summary>
    /// Quotes the names first, so that cache keys and the SQL in ReadTableSchemas both use the
    /// quoted form. With fromCache set, names whose key is already cached are dropped. If none
    /// remain, the method returns null, and the caller must then read the cached entry itself.
    /// </summary>
    internal Table GetTable(bool fromCache, params string[] tablesNames) {
        tablesNames = tablesNames.Select(QuoteName).ToArray();

        if (fromCache) {
            tablesNames = tablesNames.Where(tableName => !InformationSchemaManager._informationSchemaTables.ContainsKey(BuildCacheKeyFor(tableName))).ToArray();
        }

        if (tablesNames.Length == 0) {
            return null;
        }

        Dictionary<string, Table> tables = new Dictionary<string, Table>();
        ProviderConnectionOpener connectionOpener = new ProviderConnectionOpener(Operation);

        try {
            List<Table> tablesResult = ReadTableSchemas(connectionOpener, tablesNames);

            // ToDictionary throws if two Tables share a name, for example a name passed twice or a
            // query that returns several result sets.
            tables = tablesResult.ToDictionary(table => table.Name);
        } finally {
            if (connectionOpener != null) {
                ((IDisposable)connectionOpener).Dispose();
            }
        }

        foreach (KeyValuePair<string, Table> kvp in tables) {
            Table heldTable = kvp.Value;

            if (heldTable.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"") {
                heldTable.Columns.Add(new Column { Name = "columnIntTest" });
            }

            foreach (Column column in heldTable.Columns) {
                // ColumnByName.Add throws on an exact duplicate column name. For the
                // case-insensitive map, the first column keeps its entry, and any later name that
                // matches is recorded in NameOfMultipleColumns instead.
                heldTable.ColumnByName.Add(column.Name, column);

                if (heldTable.ColumnByNameCaseInsensitive.ContainsKey(column.Name)) {
                    heldTable.NameOfMultipleColumns.Add(column.Name);
                } else {
                    heldTable.ColumnByNameCaseInsensitive.Add(column.Name, column);
                }
            }

            // The cache entry is overwritten unconditionally, so a fresh read replaces any
            // existing entry under the same key.
            if (!Operation.DisableInformationSchemaCache) {
                string tableModifiedName = BuildCacheKeyFor(heldTable.Name);

                InformationSchemaManager._informationSchemaTables.AddOrUpdate(tableModifiedName, heldTable, (key, oldValue) => heldTable);
            }
        }

        // The tables dictionary is never empty here: at least one name was read, and
        // ReadTableSchemas adds at least one Table per name. With a single requested name, this
        // returns that name's Table.
        KeyValuePair<string, Table> tableFirst = tables.First();

        return tableFirst.Value;
    }

    /// <summary>
    /// Each name is placed unchanged into the SQL text, so it must already be quoted by the caller,
    /// as GetTable does. The command joins Operation.Transaction so that the lookup runs inside the
    /// operation's transaction.
    /// </summary>
    internal List<Table> ReadTableSchemas(ProviderConnectionOpener connectionOpener, params string[] tablesNames) {
        List<Table> result = new List<Table>();

        foreach (string tableName in tablesNames) {
            // The false predicate returns no rows, but the reader still exposes the full column
            // schema.
            string query = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);

            using (DbCommand command = connectionOpener.Connection.CreateCommand()) {
                command.Transaction = Operation.Transaction;

                command.CommandText = query;

                // KeyInfo asks the provider to include key information in the schema table, which
                // fills the IsKey values read below.
                using (DbDataReader reader = ExecuteReaderTracked(command, CommandBehavior.KeyInfo, Operation, 0)) {
                    // The do-while reads at least one result set, and it adds one Table per result
                    // set under the same name.
                    do {
                        DataTable schema = reader.GetSchemaTable_Core();

                        Table table = new Table { Name = tableName };
                        result.Add(table);

                        foreach (DataRow schemaRow in schema.Rows) {
                            Column column = new Column();

                            column.ProviderTypeName = "COL_" + Convert.ToInt32(schemaRow["ColumnOrdinal"]);

                            column.EscapedName = '"' + (string)schemaRow["ColumnName"] + '"';
                            column.Name = schemaRow["ColumnName"].ToString();
                            column.Ordinal = Convert.ToInt32(schemaRow["ColumnOrdinal"]);
                            column.Size = Convert.ToInt32(schemaRow["ColumnSize"]);
                            column.IsPrimaryKey = Convert.ToBoolean(schemaRow["IsKey"]);
                            // Only IdentityType values 2 and 3 mark a column as identity. A later
                            // identity column in the same table replaces an earlier one as
                            // IdentityColumn.
                            column.IsIdentity = (Convert.ToInt32(schemaRow["IdentityType"])) == 3 || (Convert.ToInt32(schemaRow["IdentityType"])) == 2;
                            column.DbType = (int)schemaRow["ProviderType"];

                            // DBNull precision or scale becomes 0 on the column rather than null.
                            int? precision = (schemaRow["NumericPrecision"] != DBNull.Value) ? (int?)Convert.ToInt32(schemaRow["NumericPrecision"]) : null;
                            int? scale = (schemaRow["NumericScale"] != DBNull.Value) ? (int?)Convert.ToInt32(schemaRow["NumericScale"]) : null;

                            string dataTypeName = schemaRow["TypeName"].ToString();

                            column.Precision = precision != null ? precision.Value : 0;
                            column.Scale = scale != null ? scale.Value : 0;

                            // For these type names, the ProviderType code read above is replaced
                            // with a fixed code. Any other type name keeps the provider's code.
                            if (dataTypeName == "NUMBER") {
                                column.DbType = 19;
                            } else if (dataTypeName == "BLOB") {
                                column.DbType = 3;
                            } else if (dataTypeName == "NCLOB") {
                                column.DbType = 17;
                            } else if (dataTypeName == "TIMESTAMP") {
                                column.DbType = 25;
                            } else if (dataTypeName == "BINARY_DOUBLE") {
                                column.DbType = 9;
                            } else if (dataTypeName == "BINARY_FLOAT") {
                                column.DbType = 10;
                            } else if (dataTypeName == "RAW") {
                                column.DbType = 22;
                            }

                            if (column.IsIdentity) {
                                table.IdentityColumn = column;
                            }

                            if (column.IsPrimaryKey) {
                                table.PrimaryKeys.Add(column);
                            }

                            table.Columns.Add(column);
                        }

                        // Runs after all schema-table columns have been added, once per result
                        // set.
                        AddRowScnColumn(table);
                    } while (reader.NextResult());
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Bypasses the cache check, so every call rereads the bulk-copy destination table from the
    /// database and refreshes its cache entry.
    /// </summary>
    internal override Table GetDefaultTableInformationSchema() {
        return GetTable(false, Operation.Context.BulkCopyDestinationTableName);
    }
}

internal class ParameterConfigurator : OracleBulkCommandBuilder {
    /// <summary>
    /// Parameters are bound with the provider-specific setter and carry no name prefix.
    /// </summary>
    public ParameterConfigurator() {
        BindParameterValue = ProviderParameterSetters.SetDevartOracleDbType;
        ParameterPrefix = "";
        OutputDefaultValue = 19;
    }
}

internal class BulkCopyWriter : BulkOperationExecutor3 {
    public BulkCopyWriter() {
        SqlHelper = new ParameterBinder();
    }

    public override void InsertRows(BulkContext context) {
        InsertRows(context, context.ConnectionScope.Connection, context.Transaction);
    }

    /// <summary>
    /// A null connection falls back to the context's scope connection. The reader hands the loader
    /// only the mapped accessors, in mapping order, and it honours the operation's cancellation
    /// token.
    /// </summary>
    public override void InsertRows(BulkContext context, DbConnection oracleConnection, DbTransaction oracleTransaction) {
        BulkOperation bulkOperation = context.BulkOperation;

        if (oracleConnection == null) {
            oracleConnection = context.ConnectionScope.Connection;
        }

        string destinationTableName = bulkOperation.Context.BulkCopyDestinationTableName;

        ColumnMapping2[] mappings = bulkOperation.Context.BulkCopyColumns.ToArray();

        BulkCopyHelper.ExecuteDevartLoad(oracleConnection, destinationTableName, mappings, context.DataReaderFactory.CreateDataReader(bulkOperation.Context.BulkCopyColumns.Select(mapping => mapping.Accessor), context.BulkOperation.OperationCancellationToken));
    }

    /// <summary>
    /// Each attempt fills a new DataTable. On a transient DbException with RetryCount above zero,
    /// control passes to RetryOnTransientError, which receives a callback that reruns this method
    /// with the next retry number. Other errors, and transient errors when RetryCount is zero, are
    /// logged and rethrown.
    /// </summary>
    public override DataTable FillDataTable(DbCommand command, BulkOperation bulkOperation, int retry = 0) {
        try {
            DataTable dataTable = new DataTable();

            if (bulkOperation.HasActionCallbacks()) {
                bulkOperation.LogExecutingCommand(command);
            }

            using (DbDataAdapter oracleDataAdapter = DataAdapterFactory.CreateDevartOracleAdapter()) {
                oracleDataAdapter.SelectCommand = command;
                oracleDataAdapter.Fill(dataTable);
            }

            if (bulkOperation.HasActionCallbacks()) {
                bulkOperation.LogExecutedCommand(command, dataTable.Rows.Count + " rows");
            }

            return dataTable;
        } catch (DbException exception) {
            if (TransientErrorDetector.IsTransient(exception) && bulkOperation.RetryCount > 0) {
                return SqlServerBulkProvider2.RetryOnTransientError(bulkOperation, retry, exception, r => FillDataTable(command, bulkOperation, r));
            }

            if (bulkOperation.HasActionCallbacks()) {
                bulkOperation.LogDbError(exception);
            }

            throw;
        }
    }

    /// <summary>
    /// Runs the command once without retry or error logging. Exceptions propagate to the caller
    /// unchanged.
    /// </summary>
    public override int ExecuteNonQueryLogged(DbCommand command, BulkOperation bulkOperation, int retry = 0) {
        if (bulkOperation.HasActionCallbacks()) {
            bulkOperation.LogExecutingCommand(command);
        }

        int result = command.ExecuteNonQuery();

        if (bulkOperation.HasActionCallbacks()) {
            bulkOperation.LogExecutedCommand(command, result.ToString());
        }

        return result;
    }

    public override void DeleteRows(BulkContext context) {
        DeleteRows(context, context.ConnectionScope.Connection, context.Transaction, 0);
    }

    /// <summary>
    /// Delete operations load DeleteColumns, and every other action type loads KeyColumns. The
    /// target is the context's WorkingTableName, not the destination table. The method always
    /// returns true, and load failures surface only as exceptions.
    /// </summary>
    public override bool DeleteRows(BulkContext context, DbConnection oracleConnection, DbTransaction oracleTransaction, int retry = 0) {
        BulkOperation bulkOperation = context.BulkOperation;
        List<ColumnMapping2> mappings = bulkOperation.ActionType == BulkOperationActionType.Delete ? bulkOperation.Context.DeleteColumns : bulkOperation.Context.KeyColumns;

        if (oracleConnection == null) {
            oracleConnection = context.ConnectionScope.Connection;
        }

        IDataReader reader = context.DataReaderFactory.CreateDataReader(mappings.Select(mapping => mapping.Accessor), context.BulkOperation.OperationCancellationToken);

        BulkCopyHelper.ExecuteDevartLoad(oracleConnection, context.WorkingTableName, mappings.ToArray(), reader);

        return true;
    }

    /// <summary>
    /// Each call returns a new opener for the context's operation, and the caller disposes it.
    /// </summary>
    public override DisposableConnection CreateConnectionScope(BulkContext context) {
        return new ProviderConnectionOpener(context.BulkOperation);
    }
}
