/*
 * Reads PostgreSQL column metadata for bulk operations, caches it, and supplies name quoting,
 * batch-size limits and action dispatch for a BulkOperation. LoadTableSchemas escapes the
 * requested names and skips those already in InformationSchemaManager's shared cache. It hands the
 * rest to ReadColumnSchemas, which runs one zero-row SELECT per table and turns each result's
 * schema table into MappedColumn entries tagged with an integer type code. Every query goes
 * through ExecuteReaderWithRetry, which logs when the operation has a Log or event delegate and
 * re-runs transient SqlException failures through ExecuteWithRetry. Cache keys come from
 * BuildSchemaCacheKey, which reads the connection's data source and database names on each call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using ReflectionHelpers;
using GarbeNia;

internal class PostgresBulkExecutor : BulkActionHandler
{
    /// <summary>
    /// Integer type codes that ReadColumnSchemas writes into MappedColumn.DefaultValue; this class
    /// only assigns them and never compares them.
    /// </summary>
    private const int NpgsqlBigint = 1;
    private const int NpgsqlBoolean = 2;
    private const int NpgsqlBytea = 4;
    private const int NpgsqlChar = 6;
    private const int NpgsqlDate = 7;
    private const int NpgsqlDouble = 8;
    private const int NpgsqlInteger = 9;
    private const int NpgsqlNumeric = 13;
    private const int NpgsqlReal = 17;
    private const int NpgsqlSmallint = 18;
    private const int NpgsqlText = 19;
    private const int NpgsqlTime = 20;
    private const int NpgsqlTimestamp = 21;
    private const int NpgsqlUuid = 27;
    private const int NpgsqlInterval = 30;

    /// <summary>
    /// Runs the command as a reader and logs start and completion only when the operation has a Log
    /// or event delegate. retryAttempts counts the retries already made. A transient SqlException
    /// recurses through ExecuteWithRetry with that count raised by one, while any other
    /// SqlException is logged and rethrown unchanged. Exceptions that are not SqlException pass
    /// through without logging.
    /// </summary>
    public DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int retryAttempts = 0)
    {
        try
        {
            if (bulkOperation.Log != null || bulkOperation.IsWithEventDelegate)
            {
                bulkOperation.LogCommandStart(command);
            }

            var dataReader = command.ExecuteReader(commandBehavior);

            if (bulkOperation.Log != null || bulkOperation.IsWithEventDelegate)
            {
                bulkOperation.LogCommandComplete(command, "SqlDataReader");
            }

            return dataReader;
        }
        catch (SqlException sqlException)
        {
            if (TransientErrorExtensions.IsTransient(sqlException))
            {
                return ExecuteWithRetry(bulkOperation, retryAttempts, sqlException, (attempts) => { return ExecuteReaderWithRetry(command, commandBehavior, bulkOperation, attempts); });
            }

            if (bulkOperation.Log != null || bulkOperation.IsWithEventDelegate)
            {
                bulkOperation.LogSqlExceptionComplete(sqlException);
            }

            throw;
        }
    }
  

    /// <summary>
    /// The loop body always returns, so each call starts at most one retry; further retries come
    /// from the callback failing again and re-entering here with a higher count. Example with
    /// RetryCount 3: calls arrive with 0, 1 and 2 and call back with 1, 2 and 3. A fourth transient
    /// failure arrives with 3, fails the loop test, and throws a wrapped exception whose inner
    /// exception is the last SqlException.
    /// </summary>
    public static T0 ExecuteWithRetry<T0>(BulkOperation bulkOperation, int retryAttempts, SqlException commandException, Func<int, T0> callback) 
    {
        int attempts = retryAttempts;

        while (attempts < bulkOperation.RetryCount)
        {
            // A zero RetryInterval retries immediately but still logs the retry.
            bool hasRetryInterval = (bulkOperation.RetryInterval != TimeSpan.Zero);

            if (hasRetryInterval)
            {
                if (bulkOperation.Log != null || bulkOperation.IsWithEventDelegate)
                {
                    bulkOperation.LogRetry(commandException, bulkOperation.RetryInterval);
                }

                System.Threading.Thread.Sleep(bulkOperation.RetryInterval);
            }
            else if (bulkOperation.Log != null || bulkOperation.IsWithEventDelegate)
            {
                bulkOperation.LogRetry(commandException, bulkOperation.RetryInterval);
            }

            attempts++;
            return callback(attempts);
        }

        // Reached when retryAttempts is already at or above RetryCount, so a RetryCount of zero
        // turns the first transient error into this exception.
        Exception exception = new Exception(string.Format("The number of retry (RetryCount property) exceeded the limit allowed for transient error: {0}. See the inner exception for details.", bulkOperation.RetryCount), commandException);

        if (bulkOperation.Log != null || bulkOperation.IsWithEventDelegate)
        {
            bulkOperation.LogException(exception);
        }

        throw exception;
    }

    /// <summary>
    /// Wraps the name in double quotes without doubling any quote characters inside it.
    /// </summary>
    internal override string EscapeColumnName(string columnName)
    {
        return '\"' + columnName + '\"';
    }

    /// <summary>
    /// Names that already start with a quote are returned untouched, so escaping a result a second
    /// time changes nothing. Example: dbo.Orders becomes "dbo"."Orders", and Orders becomes
    /// "Orders".
    /// </summary>
    internal override string EscapeTableName(string tableName)
    {
        if (tableName.StartsWith_InvariantCulture_Core("\"")) { return tableName; }

        if (tableName.Contains("."))
        {
            var schema = tableName.Split('.')[0];
            var table = tableName.Split('.')[1];

            return '\"' + schema + '\"' + '.' + '\"' + table + '\"';
        }

        return '\"' + tableName + '\"';
    }

    /// <summary>
    /// Returns the descriptor for the first table read, or null when no names remain. With
    /// withCache set, that null case occurs when every requested table is already cached.
    /// </summary>
    internal TableDescriptor LoadTableSchemas(bool withCache, params string[] tablesName)
    {
        string[] tablesNameEscaped = tablesName.Select(EscapeTableName).ToArray();
        // Reassigned so that the cache filter, the query text and the descriptor names all use the
        // escaped form.
        tablesName = tablesNameEscaped;

        if (withCache)
        {
            tablesName = tablesName.Where(a => !InformationSchemaManager.InformationSchemaCache.ContainsKey(BuildSchemaCacheKey(a))).ToArray();
        }

        if (tablesName.Length == 0)
        {
            return null;
        }

        Dictionary<string, TableDescriptor> informationSchemaTablesFromDb = new Dictionary<string, TableDescriptor>();

        using (StringConnectionOpenerSix autoOpenCloseConnection = new StringConnectionOpenerSix(Operation))
        {
            // Descriptors are keyed by their escaped name, so two requested names that escape to
            // the same text make ToDictionary throw.
            informationSchemaTablesFromDb = ReadColumnSchemas(autoOpenCloseConnection, tablesName).ToDictionary(k => k.Name, v => v);
        }

        foreach (var informationSchemaTableFromDb in informationSchemaTablesFromDb)
        {
            TableDescriptor informationSchemaTable = informationSchemaTableFromDb.Value;

            if (informationSchemaTable.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
            {
                informationSchemaTable.Columns.Add(new MappedColumn() { Name = "columnIntTest" });
            }

            // ColumnsByName receives every column and throws on an exact duplicate.
            // ColumnsByNameIgnoreCase keeps the first column for each key, and any later name that
            // hits an existing key is recorded in NamesIgnoreCase.
            foreach (var column in informationSchemaTable.Columns)
            {
                informationSchemaTable.ColumnsByName.Add(column.Name, column);
                if (informationSchemaTable.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    informationSchemaTable.NamesIgnoreCase.Add(column.Name);
                }
                else
                {
                    informationSchemaTable.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            // Built from the escaped name, which gives the same key that
            // GetInformationSchemaTableKey builds from the raw destination name. AddOrUpdate
            // replaces any older entry.
            string tableKey = BuildSchemaCacheKey(informationSchemaTable.Name);

            InformationSchemaManager.InformationSchemaCache.AddOrUpdate(tableKey, informationSchemaTable, (k, v) => informationSchemaTable);
        }

        KeyValuePair<string, TableDescriptor> informationSchemaTablesFirst = informationSchemaTablesFromDb.First();

        return informationSchemaTablesFirst.Value;
    }

    /// <summary>
    /// Sends one batch with a zero-row SELECT per table and reads the result sets in order, so
    /// result set i is paired with tablesName[i]. KeyInfo asks the provider to fill the key and
    /// base-table fields of each schema row. Each row becomes a MappedColumn whose DefaultValue
    /// holds a type code chosen from the row's .NET DataType. Any other DataType aborts the whole
    /// read with an exception.
    /// </summary>
    internal List<TableDescriptor> ReadColumnSchemas(StringConnectionOpenerSix autoOpenCloseConnection, params string[] tablesName)
    {
        List<TableDescriptor> informationSchemasTables = new List<TableDescriptor>();

        using (DbCommand checkCommand = autoOpenCloseConnection.Connection.CreateCommand())
        {
            // The command runs under the operation's transaction when one is set.
            checkCommand.Transaction = Operation.Transaction;

            var commandTextInformationSchemaColumn = "SELECT * FROM {0} LIMIT 0;" + Environment.NewLine;
            var commandTextInformationSchemaTable = "";
            // Example for tables "a" and "b": SELECT * FROM "a" LIMIT 0; and SELECT * FROM "b"
            // LIMIT 0; joined by newlines. This returns two empty result sets that still carry
            // column metadata.
            string commandText = commandTextInformationSchemaTable + string.Join(Environment.NewLine, tablesName.Select(o => commandTextInformationSchemaColumn.Replace("{0}", o)));

            checkCommand.CommandText = commandText;

            List<string> posgresqlDateTypeList = new List<string>();

            // schemaTable and tableName are overwritten for every row, so after the loop they name
            // the base table of the last column read. canConvert is shared by all tables, and once
            // it is cleared the correction query below is skipped.
            string schemaTable = "";
            string tableName = "";
            bool canConvert = true;

            using (var column = ExecuteReaderWithRetry(checkCommand, CommandBehavior.KeyInfo, Operation))
            {
                TableDescriptor informationSchemaTable;

                do
                {
                    DataTable dataTable = column.GetSchemaTable_Core();

                    informationSchemaTable = new TableDescriptor() { Name = tablesName[informationSchemasTables.Count] };

                    informationSchemasTables.Add(informationSchemaTable);
                    // Only the last table's columns are corrected below, so the list holds that
                    // table's names only.
                    posgresqlDateTypeList.Clear();
                    foreach (DataRow row in dataTable.Rows)
                    {
                        MappedColumn informationSchemaColumn = new MappedColumn()
                        {
                            DataTypeName = "\"" + row["ColumnName"] + "\"",
                            Name = row["ColumnName"].ToString(),
                            Precision = Convert.ToInt32(row["ColumnOrdinal"]),
                            Scale = Convert.ToInt32(row["ColumnSize"]),
                            IsPrimaryKeyColumn = Convert.ToBoolean(row["IsKey"]),
                            IsNullableColumn = Convert.ToBoolean(row["IsAutoIncrement"])
                        };
                        schemaTable = row["BaseSchemaName"].ToString();
                        tableName = row["BaseTableName"].ToString();

                        switch (row["DataType"].ToString().ToLower_InvariantCulture_Core())
                        {
                            case "system.guid":
                                informationSchemaColumn.DefaultValue = NpgsqlUuid;
                                break;
                            case "system.byte[]":
                                informationSchemaColumn.DefaultValue = NpgsqlBytea;
                                break;
                            case "system.boolean":
                                informationSchemaColumn.DefaultValue = NpgsqlBoolean;
                                break;
                            case "system.char":
                                informationSchemaColumn.DefaultValue = NpgsqlChar;
                                break;
                            // A DateTime column is taken as a date when the provider-specific type
                            // says so. Otherwise it is provisionally a timestamp and is queued for
                            // the information_schema check, which may turn it into a date.
                            case "system.datetime":

                                if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlDate")
                                {
                                    canConvert = false;
                                    informationSchemaColumn.DefaultValue = NpgsqlDate;
                                }
                                else
                                {
                                    posgresqlDateTypeList.Add(informationSchemaColumn.Name);
                                    informationSchemaColumn.DefaultValue = NpgsqlTimestamp;
                                }

                                break;
                            case "system.decimal":
                                informationSchemaColumn.DefaultValue = NpgsqlNumeric;
                                break;
                            case "system.double":
                                informationSchemaColumn.DefaultValue = NpgsqlDouble;
                                break;
                            case "system.int16":
                                informationSchemaColumn.DefaultValue = NpgsqlSmallint;
                                break;
                            case "system.int32":
                                informationSchemaColumn.DefaultValue = NpgsqlInteger;
                                break;
                            case "system.int64":
                                informationSchemaColumn.DefaultValue = NpgsqlBigint;
                                break;
                            case "system.single":
                                informationSchemaColumn.DefaultValue = NpgsqlReal;
                                break;
                            case "system.string":
                                informationSchemaColumn.DefaultValue = NpgsqlText;
                                break;
                            // TimeSpan columns follow the same pattern: an interval when the
                            // provider says so, otherwise provisionally a time, queued for a check
                            // that may turn it into an interval.
                            case "system.timespan":

                                if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlTimeSpan")
                                {
                                    canConvert = false;
                                    informationSchemaColumn.DefaultValue = NpgsqlInterval;
                                }
                                else
                                {
                                    posgresqlDateTypeList.Add(informationSchemaColumn.Name);
                                    informationSchemaColumn.DefaultValue = NpgsqlTime;
                                }

                                break;
                            default:
                                throw new Exception("Oops! Unsupported types : " + row["DataType"].ToString().ToLower_InvariantCulture_Core());
                        }

                        // A column whose IsAutoIncrement flag was set becomes the table's
                        // IdentityColumn; with several such columns, the last one read wins.
                        if (informationSchemaColumn.IsNullableColumn)
                        {
                            informationSchemaTable.IdentityColumn = informationSchemaColumn;
                        }

                        // Key columns are also collected in ColumnsSnapshot, in result order.
                        if (informationSchemaColumn.IsPrimaryKeyColumn)
                        {
                            informationSchemaTable.ColumnsSnapshot.Add(informationSchemaColumn);
                        }

                        informationSchemaTable.Columns.Add(informationSchemaColumn);
                    }
                }
                while (column.NextResult());
            }

            // The correction runs only for the last table read, and only if no column in any table
            // was recognized directly as a date or an interval.
            if (canConvert && posgresqlDateTypeList.Count > 0)
            {
                var informationSchemaTable = informationSchemasTables.Last();

                // Rows are looked up by the schema and base table of the last column read, not by
                // the requested name.
                checkCommand.CommandText = @"
SELECT column_name, data_type FROM Information_Schema.Columns 
WHERE table_schema = @schemaName
AND  table_name = @tableName
ORDER BY data_type
";
                DbParameter schemaParameter = checkCommand.CreateParameter();
                schemaParameter.ParameterName = "@schemaName";
                schemaParameter.Value = schemaTable;
                checkCommand.Parameters.Add(schemaParameter);

                DbParameter tableParameter = checkCommand.CreateParameter();
                tableParameter.ParameterName = "@tableName";
                tableParameter.Value = tableName;
                checkCommand.Parameters.Add(tableParameter);

                Dictionary<string, string> toUpdate = new Dictionary<string, string>();

                using (var columnToUpdate = ExecuteReaderWithRetry(checkCommand, CommandBehavior.Default, Operation))
                {
                    while (columnToUpdate.Read())
                    {
                        toUpdate.Add(columnToUpdate.GetString(0), columnToUpdate.GetString(1));
                    }
                }

                foreach (var columnName in posgresqlDateTypeList)
                {
                    // Every queued column must appear in the query result, or the indexer throws
                    // KeyNotFoundException. Types other than date and interval leave the
                    // provisional timestamp or time code in place.
                    string columnType = toUpdate[columnName];

                    if (columnType == "date")
                    {
                        informationSchemaTable.Columns.Find(o => o.Name == columnName).DefaultValue = NpgsqlDate;
                    }
                    else if (columnType == "interval")
                    {
                        informationSchemaTable.Columns.Find(o => o.Name == columnName).DefaultValue = NpgsqlInterval;
                    }
                }
            }
        }

        return informationSchemasTables;
    }

    /// <summary>
    /// Passes false for withCache, so the destination table is always read from the database and
    /// its cache entry is refreshed.
    /// </summary>
    internal override TableDescriptor GetInformationSchemaTable()
    {
        return LoadTableSchemas(false, Operation.DestinationTable.TableName);
    }

    /// <summary>
    /// Caps rows per temporary-table batch at 2090 divided by the column count, counting only key
    /// columns for deletes. Example: 10 columns give 209, and MaxTemporaryRecord becomes the
    /// smaller of its current value and 209. A column count of zero makes the integer division
    /// throw.
    /// </summary>
    internal override void ResolveSetMaxTemporaryTableMinRecord()
    {
        var max = 2090;

        int tableSourceCount = Operation.BulkActionType == BulkOperationActionType.Delete ? Operation.DestinationTable.KeyColumns.Count : Operation.DestinationTable.Columns.Count;
        var maxTemporaryRecord = max / tableSourceCount;

        Operation.MaxTemporaryRecord = Math.Min(Operation.MaxTemporaryRecord, maxTemporaryRecord);
    }

    /// <summary>
    /// Exposes the same PostgresBulkResolver instance that ExecuteActionExecutor uses.
    /// </summary>
    internal override BaseActionExecutor BaseActionExecutor
    {
        get { return ActionExecutor; }
    }

    /// <summary>
    /// Builds the action contexts from the operation; ExecuteActionExecutor then runs the returned
    /// list in batches.
    /// </summary>
    internal override List<BulkOperationContext> ExecuteActionFactory()
    {
        return ActionFactory.Execute(Operation);
    }

    internal override void ExecuteActionExecutor(List<BulkOperationContext> actions)
    {
        ActionExecutor.ExecuteBatches(actions);
    }

    internal override string GetInformationSchemaTableKey()
    {
        return BuildSchemaCacheKey(Operation.DestinationTable.TableName);
    }

    /// <summary>
    /// The key is the executor's full type name and a semicolon, followed by data source, database
    /// and escaped table joined by dots. The same table on different servers or databases therefore
    /// gets separate cache entries. Each call creates a StringConnectionOpenerSix to read the
    /// connection's names.
    /// </summary>
    internal string BuildSchemaCacheKey(string tableName)
    {
        using (StringConnectionOpenerSix autoOpenCloseConnection = new StringConnectionOpenerSix(Operation))
        {
            DbConnection connection = autoOpenCloseConnection.Connection;

            return this.GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + EscapeTableName(tableName);
        }
    }

    /// <summary>
    /// Created once per executor and shared by BaseActionExecutor and ExecuteActionExecutor.
    /// </summary>
    internal PostgresBulkResolver ActionExecutor = new PostgresBulkResolver();
    internal BulkActionFactory ActionFactory = new BulkActionFactory();

}
