/*
 * Reads destination table schemas from an Oracle database and caches them for bulk operations.
 * GetTables normalizes the requested names, drops names already in the shared
 * InformationSchemaManager cache, and loads the rest through LoadTableSchemas. That method runs an
 * empty SELECT per table to read column metadata, maps provider type codes to column type text,
 * and for identity columns looks up the backing sequence. Reader calls go through
 * ExecuteReaderWithRetry, which re-runs transient failures via RetryTransientError. The remaining
 * members hand planning and execution to two shared helper objects, quote names, size batches and
 * build the cache keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Every member works against the inherited Operation, so its context, transaction and settings
/// must be set before any schema or action method runs.
/// </summary>
internal class InformationSchemaReader : BulkTableProvider
{
    /// <summary>
    /// attempt counts the retries already made and starts at 0; the retry lambda calls this method
    /// again with the incremented value.
    /// </summary>
    public virtual DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int attempt = 0)
    {
        try
        {
            // Logging before and after ExecuteReader is skipped entirely unless stopwatch timing
            // is turned on for the operation.
            if (bulkOperation.ShouldUseStopwatchTiming()) bulkOperation.Log_AddLogExecutingSqlCommand(command);
            DbDataReader dataReader = command.ExecuteReader(commandBehavior);

            if (bulkOperation.ShouldUseStopwatchTiming()) bulkOperation.Log_AddLogExecutedSqlCommand(command, "SqlDataReader");

            return dataReader;
        }
        catch (DbException ex)
        {
            // A non-transient error, or a transient one when RetryCount is 0, falls through and is
            // logged and rethrown.
            if (DbExceptionExtensions.IsTransientError(ex))
            {
                if (bulkOperation.RetryCount > 0)
                {
                    // Only this path returns from the catch; the reader it returns comes from a
                    // later successful attempt.
                    return RetryTransientError(bulkOperation, attempt, ex, (i) => ExecuteReaderWithRetry(command, commandBehavior, bulkOperation, i));
                }
            }

            if (bulkOperation.ShouldUseStopwatchTiming()) bulkOperation.Log_AddLogExecutedSqlCommandException(ex);

            // A bare throw rethrows the original DbException with its stack trace intact.
            throw;
        }
    }
    /// <summary>
    /// Retries by calling callback with attempt + 1, so the recursion ends either on success or
    /// when attempt reaches RetryCount. With RetryCount 3, attempts 0, 1 and 2 retry, so the
    /// command runs at most four times, and the call made with attempt 3 throws.
    /// </summary>
    public static T RetryTransientError<T>(BulkOperation bulkOperation, int attempt, DbException ex, Func<int, T> callback)
    {
        if (attempt < bulkOperation.RetryCount)
        {
            // A zero interval retries at once with no sleep, but the retry is still logged.
            if (bulkOperation.RetryInterval != TimeSpan.Zero)
            {
                if (bulkOperation.ShouldUseStopwatchTiming()) bulkOperation.LogTransientRetry(ex, bulkOperation.RetryInterval);
                // Sleep blocks the calling thread for the whole interval.
                System.Threading.Thread.Sleep(bulkOperation.RetryInterval);
            }
            else
            {
                if (bulkOperation.ShouldUseStopwatchTiming()) bulkOperation.LogTransientRetry(ex, bulkOperation.RetryInterval);
            }
            attempt++;
            return callback(attempt);
        }
        else
        {
            // The original DbException is kept as the inner exception so the real cause is not
            // lost.
            Exception e = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), ex);
            if (bulkOperation.ShouldUseStopwatchTiming()) bulkOperation.Log_AddLogExecutedSqlCommandException(e);
            throw e;
        }
    }

    /// <summary>
    /// Always wraps the text in double quotes, even when it is already quoted.
    /// </summary>
    internal override string QualifyName(string text)
    {
        return '"' + text + '"';
    }

    /// <summary>
    /// Unlike QualifyName, leaves names that already start with a quote unchanged, so it can be
    /// applied more than once.
    /// </summary>
    internal override string NormalizeName(string text)
    {
        if (text.StartsWith_InvariantCulture_Core("\"")) return text;

        if (text.Contains("."))
        {
            //quote owner and table name separately
            string[] ownerAndTable = text.Split('.');
            // For example OWNER.ORDERS becomes "OWNER"."ORDERS".
            return '"' + ownerAndTable[0] + "\"" + '.' + '"' + ownerAndTable[1] + '"';
        }

        return '"' + text + '"';
    }

    /// <summary>
    /// Returns null when no table is left to load, which with useCache happens when every requested
    /// table is already cached. Otherwise it returns the first entry of the loaded dictionary, but
    /// it caches every table it loads.
    /// </summary>
    internal Table GetTables(bool useCache, params string[] tables)
    {
        // Names are normalized before the cache check so the keys match those built by
        // GetCacheKey.
        tables = tables.Select(NormalizeName).ToArray();

        if (useCache) tables = tables.Where(IsNotInCache).ToArray();

        if (tables.Length == 0)
        {
            return null;
        }

        Dictionary<string, Table> tablesDictionary = new Dictionary<string, Table>();
        // One connection is opened for loading all tables and is disposed before the column
        // indexes are built.
        using (DefaultConnectionOpener connection = new DefaultConnectionOpener(Operation))
        {
            List<Table> tableList = LoadTableSchemas(connection, tables);
            // ToDictionary throws if two loaded tables share a name, which happens when the same
            // table is requested twice or a query yields more than one result set.
            tablesDictionary = tableList.ToDictionary(i => i.Name);
        }

        foreach (var table in tablesDictionary)
        {
            Table lastTable = table.Value;
            foreach (Column column in lastTable.Columns)
            {

                // ColumnsByName.Add throws on an exact duplicate name. Names that differ only in
                // case keep the first column in ColumnsByNameIgnoreCase and are recorded as duplicates.
                lastTable.ColumnsByName.Add(column.Name, column);
                if (lastTable.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    lastTable.DuplicateColumnNames.Add(column.Name);
                }
                else
                {
                    lastTable.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            // AddOrUpdate replaces any existing entry with the freshly loaded table.
            if (!Operation.DisableInformationSchemaCache)
            {
                string tableKey = GetCacheKey(lastTable.Name);
                InformationSchemaManager.Current.AddOrUpdate(tableKey, lastTable, (key, existingVal) => lastTable);
            }
        }

        Table resultTable = tablesDictionary.First().Value;
        return resultTable;
    }

    /// <summary>
    /// Loads each table in order on the given connection and returns one Table per result set.
    /// Queries run inside the operation's transaction, if it has one.
    /// </summary>
    internal List<Table> LoadTableSchemas(DefaultConnectionOpener wrapper, params string[] tables)
    {
        List<Table> tableList = new List<Table>();
        foreach (var tableName in tables)
        {
            // WHERE 1 = 0 returns no rows but still exposes the column metadata. The name is
            // inserted into the SQL as it is, so it must already be quoted or normalized.
            var sql = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);

            using (DbCommand command = wrapper.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = sql;

                // CommandBehavior.KeyInfo asks the provider to include key and identity
                // information in the schema table.
                using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation, 0))
                {
                    do
                    {
                        // Each result set becomes its own Table under the same name, so the code
                        // after the loop refers to tableList.Last().
                        DataTable schemaTable = reader.GetSchemaTable_Core();
                        Table table = new Table
                        {
                            Name = tableName
                        };
                        tableList.Add(table);
                        foreach (DataRow schemaRow in schemaTable.Rows)
                        {
                            // Alias is built from the ordinal, so ordinal 3 gives COL_3.
                            // EscapedName quotes the raw column name without escaping embedded
                            // quotes.
                            Column sourceColumn = new Column
                            {
                                Alias = "COL_" + Convert.ToInt32(schemaRow["ColumnOrdinal"]).ToString(),
                                EscapedName = '"' + (Convert.ToString(schemaRow["ColumnName"])) + '"',
                                Name = schemaRow["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(schemaRow["ColumnOrdinal"]),
                                Size = Convert.ToInt32(schemaRow["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(schemaRow["IsKey"]),
                                IsIdentity = Convert.ToBoolean(schemaRow["IsIdentity"]),
                                DbType = (int)schemaRow["ProviderType"]
                            };

                            int sourceDbType = (int)schemaRow["ProviderType"];
                            // NumericPrecision and NumericScale may be DBNull, so both are kept as
                            // nullable ints for the type-name checks below.
                            int? precision = schemaRow["NumericPrecision"] == DBNull.Value ? null : Convert.ToInt32(schemaRow["NumericPrecision"]);
                            int? scale = schemaRow["NumericScale"] != DBNull.Value ? Convert.ToInt32(schemaRow["NumericScale"]) : null;

                            // Codes marked nothing, and any code not listed, leave DataTypeName
                            // unset.
                            if (sourceDbType == 101)
                            {
                                sourceColumn.DataTypeName = "BFILE";
                            }
                            else if (sourceDbType == 102)
                            {
                                sourceColumn.DataTypeName = "BLOB";
                            }
                            else if (sourceDbType == 103)
                            {
                                sourceColumn.DataTypeName = "BYTE";
                            }
                            else if (sourceDbType == 104)
                            {
                                // Sized types take ColumnSize from the schema row, so a size of 20
                                // gives CHAR(20).
                                sourceColumn.DataTypeName = "CHAR(" + sourceColumn.Size + ")";
                            }
                            else if (sourceDbType == 105)
                            {
                                sourceColumn.DataTypeName = "CLOB";
                            }
                            else if (sourceDbType == 106)
                            {
                                sourceColumn.DataTypeName = "DATE";
                            }
                            else if (sourceDbType == 107)
                            {
                                if (sourceDbType == 107)
                                {
                                    // A missing precision with scale 0 or null, or precision 38
                                    // with scale 127, gives plain NUMBER. Otherwise both values
                                    // appear, so precision 10 with scale 2 gives NUMBER(10,2).
                                    if ((!precision.HasValue) && (scale == 0))
                                    {
                                        sourceColumn.DataTypeName = "NUMBER";
                                    }
                                    else if ((!precision.HasValue) && (scale == null))
                                    {
                                        sourceColumn.DataTypeName = "NUMBER";
                                    }
                                    else if ((precision == 38) && (scale == 127))
                                    {
                                        sourceColumn.DataTypeName = "NUMBER";
                                    }
                                    else
                                        sourceColumn.DataTypeName = "NUMBER(" + precision + "," + scale + ")";
                                }
                            }
                            else if (sourceDbType == 108)
                            {
                                //nothing
                            }
                            else if (sourceDbType == 109)
                            {
                                sourceColumn.DataTypeName = "LONG";
                            }
                            else if (sourceDbType == 110)
                            {
                                sourceColumn.DataTypeName = "LONGRAW";
                            }
                            else if (sourceDbType == 111)
                            {
                                //nothing
                            }
                            else if (sourceDbType == 112)
                            {
                                //nothing
                            }
                            else if (sourceDbType == 113)
                            {
                                //nothing
                            }
                            else if (sourceDbType == 114)
                            {
                                // Precision and scale are formatted directly, so a null value
                                // prints as empty text inside the parentheses.
                                sourceColumn.DataTypeName = string.Format("INTERVAL DAY({0}) TO SECOND({1})", precision, scale);
                            }
                            else if (sourceDbType == 115)
                            {
                                sourceColumn.DataTypeName = string.Format("INTERVAL YEAR({0}) TO MONTH", precision);
                            }
                            else if (sourceDbType == 116)
                            {
                                sourceColumn.DataTypeName = "NCLOB";
                            }
                            else if (sourceDbType == 117)
                            {
                                sourceColumn.DataTypeName = "NCHAR(" + sourceColumn.Size + ")";
                            }
                            else if (sourceDbType == 119)  // "NVARCHAR2"
                            {
                                sourceColumn.DataTypeName = "NVARCHAR2(" + sourceColumn.Size + ")";
                            }
                            else if (sourceDbType == 120)
                            {
                                sourceColumn.DataTypeName = "RAW(" + sourceColumn.Size + ")";
                            }
                            else if (sourceDbType == 121)
                            {
                                //nothing
                            }
                            else if (sourceDbType == 122)
                            {
                                //nothing
                            }
                            else if (sourceDbType == 123)
                            {
                                // Uses the scale as the fractional-second digits, so a scale of 6
                                // gives TIMESTAMP(6).
                                sourceColumn.DataTypeName = "TIMESTAMP(" + scale + ")";
                            }
                            else if (sourceDbType == 124)
                            {
                                //nothing
                            }
                            else if (sourceDbType == 125)
                            {
                                //nothing
                            }
                            else if (sourceDbType == 126)
                            {
                                sourceColumn.DataTypeName = "VARCHAR2(" + sourceColumn.Size + ")";
                            }
                            else if (sourceDbType == 127)
                            {
                                //nothing
                            }
                            else if (sourceDbType == 128)
                            {
                                //nothing
                            }
                            else if (sourceDbType == 129)
                            {
                                //nothing
                            }
                            else if (sourceDbType == 130)
                            {
                                //nothing
                            }
                            else if (sourceDbType == 132)
                            {
                                //nothing
                            }

                            if (sourceColumn.IsIdentity)
                            {
                                // If several columns are marked identity, the last one read
                                // becomes the table's IdentityColumn.
                                table.IdentityColumn = sourceColumn;
                            }

                            if (sourceColumn.IsPrimaryKey)
                            {
                                table.PrimaryKeys.Add(sourceColumn);
                            }

                            table.Columns.Add(sourceColumn);
                        }
                    }
                    while (reader.NextResult());
                }

                // Runs once per requested table and only checks the last result set read for that
                // table.
                if (tableList.Last().IdentityColumn != null)
                {
                    // Owner and quotes are removed, so the lookup matches tables by bare name in
                    // any schema. The ORDER BY puts the current schema first, and ExecuteScalar
                    // returns that first row.
                    string tableNameWithoutQuote = UnquoteName(tableName);
                    dynamic returnObject;
                    {
                        // Single quotes in the table and column names are doubled so they stay
                        // inside the SQL string literals.
                        command.CommandText = string.Format(@"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = '{0}'
      and c.table_name = o.object_name
      and c.owner = o.owner
      and c.column_name = '{1}'
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
order by case when o.owner = sys_context('USERENV', 'CURRENT_SCHEMA') then 0 else 1 end
", tableNameWithoutQuote.Replace("'", "''"), tableList.Last().IdentityColumn.Name.Replace("'", "''"));

                        // The query returns the quoted owner, a dot, an opening quote and the
                        // sequence name, and appending the closing quote gives "OWNER"."SEQ". If
                        // no row matches, ExecuteScalar returns null and ToString throws.
                        returnObject = command.ExecuteScalar().ToString() + "\"";
                    }

                    tableList.Last().IdentitySequenceName = returnObject;
                }

                // Creates the global temporary table only if it does not already exist. It repeats
                // for every table while the flag stays on.
                if (Operation.UseOracleGlobalSequenceIndexTable)
                {
                    try
                    {
                        command.CommandText = @"
declare n number(10);

begin
   select count(*) into n from tab where tname='BULK_SEQUENCE_INDEX_V1';

   if (n = 0) then 
      execute immediate 
      'CREATE GLOBAL TEMPORARY TABLE BULK_SEQUENCE_INDEX_V1 (ROW_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';
   end if;
end;
";
                        command.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Any failure turns the flag off on the operation, so later tables skip
                        // this step and code reading the flag sees it disabled.
                        Operation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
        }

        return tableList;
    }
    /// <summary>
    /// Always loads the destination table fresh, bypassing the cache check, though the result is
    /// still written to the cache.
    /// </summary>
    internal override Table GetInformationSchemaTable()
    {
        return GetTables(false, Operation.context.DestinationTableName);
    }

    /// <summary>
    /// Limits TempMinRecord so that batch size times parameters per row stays within 2090. With 7
    /// parameters, 2090 / 7 gives 298 by integer division, so TempMinRecord is lowered to 298 if it
    /// was higher.
    /// </summary>
    internal override void Prepare()
    {
        int numberMaximumAllowed = 2090;
        // Delete uses the delete parameter mappings and every other action type uses the insert
        // mappings.
        int numberParameters = Operation.ActionType == BulkOperationActionType.Delete ? Operation.context.OracleBatchDeleteParameterMappings.Count : Operation.context.OracleBatchInsertParameterMappings.Count;
        int maxBatchSize = numberMaximumAllowed / numberParameters;
        Operation.TempMinRecord = Math.Min(Operation.TempMinRecord, maxBatchSize);
    }
    /// <summary>
    /// The same instance is returned by Executor and used by RunActions, so both act on one
    /// provider.
    /// </summary>
    internal OracleBulkOperationProvider WriteExecutor = new OracleBulkOperationProvider();

    /// <summary>
    /// Strips every double quote, then keeps only the part after the first dot, so "OWNER"."ORDERS"
    /// becomes ORDERS.
    /// </summary>
    internal string UnquoteName(string tableName)
    {
        tableName = tableName.Replace("\"", "");
        if (!tableName.Contains("."))
        {
            return tableName;
        }
        else
        {
            return tableName.Split('.')[1];
        }
    }

    internal override BulkOperationExecutor2 Executor
    {
        get
        {
            return WriteExecutor;
        }
    }
    internal DefaultBulkExecutor ActionPlanner = new DefaultBulkExecutor();

    /// <summary>
    /// Planning is delegated to ActionPlanner, and its list of contexts is what RunActions later
    /// executes.
    /// </summary>
    internal override List<OperationContext> PlanActions()
    {
        return ActionPlanner.Execute(Operation);
    }

    internal override void RunActions(List<OperationContext> actions)
    {
        WriteExecutor.Execute(actions);
    }

    internal override string GetSchemaCacheKey()
    {
        return GetCacheKey(Operation.context.DestinationTableName);
    }

    /// <summary>
    /// The key joins this type's full name, the connection's DataSource and Database, and the
    /// normalized table name, so the same table on another server or database gets its own entry.
    /// Each call opens and disposes a connection.
    /// </summary>
    internal virtual string GetCacheKey(string tableName)
    {
        using (var connection = new DefaultConnectionOpener(Operation))
        {
            var dataSource = GetType().FullName + ";"
                + connection.Connection.DataSource
                + "." + connection.Connection.Database
                + "." + NormalizeName(tableName);

            return dataSource;
        }
    }

    /// <summary>
    /// Trims the name and quotes it only if it is not already quoted, so a database named sales
    /// with prefix X gives "sales".X.
    /// </summary>
    internal override string BuildSubsetName(string databaseName, string prefix)
    {
        databaseName = databaseName.Trim();
        return (databaseName.StartsWith_InvariantCulture_Core("\"") ? databaseName : "\"" + databaseName + "\"") + "." + prefix;
    }

    /// <summary>
    /// Builds the cache key, which opens a connection, once for every name checked.
    /// </summary>
    private bool IsNotInCache(string tableName)
    {
        return !InformationSchemaManager.Current.ContainsKey(GetCacheKey(tableName));
    }

}
