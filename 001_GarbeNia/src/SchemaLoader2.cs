/*
 * Reads table and column metadata from an Oracle database for bulk operations, caches it, and
 * hands batch planning and execution to two helper objects. LoadTables escapes the requested
 * names, opens a connection and calls ReadTableSchemas, which runs an empty query per table and
 * builds Table and Column objects from the reader's schema. It also looks up the sequence behind
 * an identity column and can create a global temporary table. Database reads go through
 * ExecuteReaderWithRetry, which calls itself through RetryTransient with a growing retry counter
 * until transient errors stop or RetryCount is used up. Results are indexed by name and stored in
 * InformationSchemaManager.TableCache, keyed by type name, data source, database and escaped table
 * name.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using Column = GarbeNia.Internal.InformationSchema.Column;
using Table = GarbeNia.Internal.InformationSchema.Table;
using Z.EntityFramework.Extensions;
using GarbeNia;
using System;
using System.Collections.Generic;

internal class SchemaLoader2 : BulkOperationBase
{
    public virtual DbDataReader ExecuteReaderWithRetry(DbCommand dbCommand, CommandBehavior behavior, BulkOperation bulkOperation, int retry = 0)
    {
        DbDataReader dataReader;

        try
        {
            if (bulkOperation.IsLoggingRequired())
            {
                bulkOperation.LogCommandExecuting(dbCommand);
            }

            // Logging wraps only this call, so the completion log is written only when the reader
            // opens without an exception.
            dataReader = dbCommand.ExecuteReader(behavior);

            if (bulkOperation.IsLoggingRequired())
            {
                bulkOperation.LogCommandCompleted(dbCommand, "SqlDataReader");
            }
        }
        catch (DbException ex)
        {
            // A transient error is retried only when RetryCount is above zero; any other error, or
            // any error when retries are off, is logged and rethrown with its original stack.
            if (TransientErrorExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                // The lambda re-enters this method with the counter RetryTransient passes in, so a
                // second transient failure comes back here and the count keeps rising instead of
                // restarting at zero.
                dataReader = RetryTransient(bulkOperation, retry, ex, retryCount => ExecuteReaderWithRetry(dbCommand, behavior, bulkOperation, retryCount));
            }
            else
            {
                if (bulkOperation.IsLoggingRequired())
                {
                    bulkOperation.LogCommandError(ex);
                }

                throw;
            }
        }

        return dataReader;
    }

    public static T RetryTransient<T>(BulkOperation bulkOperation, int retry, DbException transientException, Func<int, T> invokeMethod)
    {
        // retry counts retries already made, starting at 0. With RetryCount 3, retries run with
        // counters 1, 2 and 3; if that third retry fails transiently, retry is 3, the test fails
        // and the wrapped exception is thrown.
        if (retry < bulkOperation.RetryCount)
        {
            // A zero interval skips the sleep but still logs the retry; a non-zero interval blocks
            // the calling thread for that time.
            if (bulkOperation.RetryInterval != TimeSpan.Zero)
            {
                if (bulkOperation.IsLoggingRequired())
                {
                    bulkOperation.LogRetry(transientException, bulkOperation.RetryInterval);
                }

                Thread.Sleep(bulkOperation.RetryInterval);
            }
            else
            {
                if (bulkOperation.IsLoggingRequired())
                {
                    bulkOperation.LogRetry(transientException, bulkOperation.RetryInterval);
                }
            }

            retry++;
            return invokeMethod(retry);
        }

        // The original transient exception becomes the inner exception, so the provider's error
        // details stay available to callers.
        Exception outException = new Exception($"The number of retry (RetryCount property) allowed for transient error is exceeded: {bulkOperation.RetryCount}. See the inner exception for details.", transientException);

        if (bulkOperation.IsLoggingRequired())
        {
            bulkOperation.LogException(outException);
        }
        
        throw outException;
    }
    
    internal override string QuoteIdentifier(string name)
    {
        // Wraps the whole name in double quotes without splitting on dots, unlike EscapeValue.
        return $"\"{name}\"";
    }

    internal override string EscapeValue(string name)
    {
        // A name that already starts with a quote is taken as escaped and returned unchanged, so
        // escaping twice gives the same string. This keeps cache keys equal for raw and escaped
        // names.
        if (name.StartsWith_InvariantCulture_Core("\""))
        {
            return name;
        }

        // Only the first two dot-separated parts are kept: "hr.emp" becomes "\"hr\".\"emp\"", and
        // "a.b.c" becomes "\"a\".\"b\"".
        if (name.Contains("."))
        {
            string schema = name.Split('.')[0];
            string objName = name.Split('.')[1];
            return $"\"{schema}\".\"{objName}\"";
        }

        return $"\"{name}\"";
    }

    internal Table LoadTables(bool disableCache, params string[] tableNames)
    {
        // All later steps, including cache keys and Table.Name, use the escaped form.
        tableNames = tableNames.Select(EscapeValue).ToArray();
        if (disableCache)
        {
            // When disableCache is true, names whose cache key is already in TableCache are
            // dropped. Each BuildCacheKey call opens its own connection.
            tableNames = tableNames.Where(tableName => !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(tableName))).ToArray();
        }

        if (tableNames.Length == 0)
        {
            // Returning null here means nothing was loaded; callers receive no Table when every
            // name was filtered out.
            return null;
        }

        var tables = new Dictionary<string, Table>();

        using (var connection = new ConnectionInitializer04(Operation))
        {
            var listTable = ReadTableSchemas(connection, tableNames);

            // Tables are keyed by their escaped name, so the same name given twice, or read from
            // two result sets, makes ToDictionary throw an ArgumentException.
            tables = listTable.ToDictionary(x => x.Name);
        }

        foreach (KeyValuePair<string, Table> item in tables)
        {
            Table table = item.Value;

            foreach (Column column in table.Columns)
            {
                // The exact-name map gets every column. The insensitive map keeps the first column
                // with a matching key, and later matches go to DuplicateInsensitiveColumnNames.
                table.ColumnsByName.Add(column.Name, column);
                if (table.ColumnsByNameInsensitive.ContainsKey(column.Name))
                {
                    table.DuplicateInsensitiveColumnNames.Add(column.Name);
                }
                else
                {
                    table.ColumnsByNameInsensitive.Add(column.Name, column);
                }
            }

            if (!Operation.DisableInformationSchemaCache)
            {
                //Insert or Update Cache
                string cacheKey = BuildCacheKey(table.Name);
                // The update delegate ignores the old entry, so a reload always replaces the
                // cached Table for that key.
                InformationSchemaManager.TableCache.AddOrUpdate(cacheKey, table, (key, i) => table);
            }
        }

        // Only one Table is returned, taken from the dictionary's enumeration, even when several
        // names were loaded; the rest are reachable only through the cache.
        var result = tables.First();
        return result.Value;
    }

    internal List<Table> ReadTableSchemas(ConnectionInitializer04 connection, params string[] tableNames)
    {
        var tables = new List<Table>();

        foreach (string tableName in tableNames)
        {
            // WHERE 1 = 0 returns no rows but still gives the result-set schema. KeyInfo asks the
            // provider to fill the key and identity flags read below.
            string query = $"SELECT * FROM {tableName} WHERE 1 = 0";
            DbCommand command = connection.Connection.CreateCommand();

            try
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = query;

                using (DbDataReader oReader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation, 0))
                {
                    // Each result set becomes a new Table with the same name, so a single reader
                    // yields one Table per result set.
                    do
                    {
                        DataTable schema = oReader.GetSchemaTable_Core();

                        var dT = new Table { Name = tableName };
                        tables.Add(dT);

                        foreach (DataRow dataRow in schema.Rows)
                        {
                            int columnSize = 0;
                            int providerType = 0;
                            int? numericPrecision;
                            int? numericScale;

                            var column = new Column
                            {
                                Alias = "COL_" + Convert.ToInt32(dataRow["ColumnOrdinal"]),
                                EscapedName = $"\"{dataRow["ColumnName"]}\"",
                                Name = dataRow["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(dataRow["ColumnOrdinal"]),
                                Size = Convert.ToInt32(dataRow["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(dataRow["IsKey"]),
                                IsIdentity = Convert.ToBoolean(dataRow["IsIdentity"]),
                                DbType = (int)dataRow["ProviderType"]
                            };

                            columnSize = Convert.ToInt32(dataRow["ColumnSize"]);
                            providerType = (int)dataRow["ProviderType"];
                            numericPrecision = dataRow["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(dataRow["NumericPrecision"]) : new int?();
                            numericScale = dataRow["NumericScale"] != DBNull.Value ? Convert.ToInt32(dataRow["NumericScale"]) : new int?();
                            // Provider codes are turned into SQL type text with the column size,
                            // precision or scale where a type takes one. Codes with empty
                            // branches, and codes not listed, leave SqlType unset.
                            if (providerType == 101)
                            {
                                column.SqlType = "BFILE";
                            }
                            else if (providerType == 102)
                            {
                                column.SqlType = "BLOB";
                            }
                            else if (providerType == 103)
                            {
                                column.SqlType = "BYTE";
                            }
                            else if (providerType == 104)
                            {
                                column.SqlType = "CHAR(" + columnSize.ToString() + ")";
                            }
                            else if (providerType == 105)
                            {
                                column.SqlType = "CLOB";
                            }
                            else if (providerType == 106)
                            {
                                column.SqlType = "DATE";
                            }
                            else if (providerType == 107)
                            {
                                if (providerType == 107)
                                {
                                    // Precision 10 and scale 2 give "NUMBER(10,2)". Missing
                                    // precision with scale 0, missing precision and scale, and 38
                                    // with 127 all give plain "NUMBER".
                                    if (!numericPrecision.HasValue && numericScale == 0)
                                    {
                                        column.SqlType = "NUMBER";
                                    }
                                    else if (!numericPrecision.HasValue && !numericScale.HasValue)
                                    {
                                        column.SqlType = "NUMBER";
                                    }
                                    else if (numericPrecision == 38 && numericScale == 127)
                                    {
                                        column.SqlType = "NUMBER";
                                    }
                                    else
                                    {
                                        column.SqlType = "NUMBER(" + numericPrecision + "," + numericScale + ")";
                                    }
                                }
                            }
                            else if (providerType == 108)
                            {
                            }
                            else if (providerType == 109)
                            {
                                column.SqlType = "LONG";
                            }
                            else if (providerType == 110)
                            {
                                column.SqlType = "LONGRAW";
                            }
                            else if (providerType == 111)
                            {
                            }
                            else if (providerType == 112)
                            {
                            }
                            else if (providerType == 113)
                            {
                            }
                            else if (providerType == 114)
                            {
                                // Precision 2 and scale 6 give "INTERVAL DAY(2) TO SECOND(6)".
                                column.SqlType = string.Format("INTERVAL DAY({0}) TO SECOND({1})", numericPrecision, numericScale);
                            }
                            else if (providerType == 115)
                            {
                                column.SqlType = string.Format("INTERVAL YEAR({0}) TO MONTH", numericPrecision);
                            }
                            else if (providerType == 116)
                            {
                                column.SqlType = "NCLOB";
                            }
                            else if (providerType == 117)
                            {
                                column.SqlType = "NCHAR(" + columnSize.ToString() + ")";
                            }
                            else if (providerType == 119)
                            {
                                column.SqlType = "NVARCHAR2(" + columnSize.ToString() + ")";
                            }
                            else if (providerType == 120)
                            {
                                column.SqlType = "RAW(" + columnSize.ToString() + ")";
                            }
                            else if (providerType == 121)
                            {
                            }
                            else if (providerType == 122)
                            {
                            }
                            else if (providerType == 123)
                            {
                                // The fractional-seconds digits come from the scale, so scale 6
                                // gives "TIMESTAMP(6)".
                                column.SqlType = "TIMESTAMP(" + numericScale + ")";
                            }
                            else if (providerType == 124)
                            {
                            }
                            else if (providerType == 125)
                            {
                            }
                            else if (providerType == 126)
                            {
                                column.SqlType = "VARCHAR2(" + columnSize.ToString() + ")";
                            }
                            else if (providerType == 127)
                            {
                            }
                            else if (providerType == 128)
                            {
                            }
                            else if (providerType == 129)
                            {
                            }
                            else if (providerType == 130)
                            {
                            }
                            else if (providerType == 132)
                            {
                            }

                            if (column.IsIdentity)
                            {
                                // If more than one column is marked identity, the last one in
                                // schema order is kept.
                                dT.IdentityColumn = column;
                            }

                            if (column.IsPrimaryKey)
                            {
                                // Primary-key columns are added in schema order, which keeps
                                // composite keys in column order.
                                dT.PrimaryKeys.Add(column);
                            }

                            dT.Columns.Add(column);
                        }
                    }
                    while (oReader.NextResult());
                }

                //Identity mangement
                if (tables.Last().IdentityColumn != null)
                {
                    // The catalog query compares the bare name without quotes, and the owner when
                    // the name carries one; a name without a schema takes the current schema's
                    // table first, as Oracle resolves it.
                    string unqualifiedName = GetUnqualifiedName(tableName);

                    // The same command is reused after the reader has been disposed, so it still
                    // uses the operation's transaction. The query builds "\"OWNER\".\"SEQ" with no
                    // closing quote. ExecuteScalar takes the first row, which the ORDER BY sets to
                    // the current schema when there is a match.
                    command.CommandText = @"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = :tableName
      and o.owner = nvl(:owner, o.owner)
      and c.owner = o.owner
      and c.table_name = o.object_name
      and c.column_name = :columnName
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
order by decode(o.owner, SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA'), 0, 1)
";
                    DbParameter tableNameParameter = command.CreateParameter();
                    tableNameParameter.ParameterName = "tableName";
                    tableNameParameter.Value = unqualifiedName;
                    command.Parameters.Add(tableNameParameter);

                    DbParameter ownerParameter = command.CreateParameter();
                    ownerParameter.ParameterName = "owner";
                    // For "\"HR\".\"EMP\"" the owner is "HR". An unqualified name passes DBNull,
                    // which the NVL in the query turns into a match on any owner.
                    ownerParameter.Value = tableName.Contains(".") ? tableName.Replace("\"", "").Split('.')[0] : DBNull.Value;
                    command.Parameters.Add(ownerParameter);

                    DbParameter columnNameParameter = command.CreateParameter();
                    columnNameParameter.ParameterName = "columnName";
                    columnNameParameter.Value = tables.Last().IdentityColumn.Name;
                    command.Parameters.Add(columnNameParameter);

                    // The closing quote is added here to finish the quoted sequence name started
                    // in the query.
                    string sequenceName = command.ExecuteScalar().ToString() + "\"";
                    // Clearing the parameters keeps these three from binding to the next statement
                    // run on this command.
                    command.Parameters.Clear();

                    tables.Last().IdentitySequenceName = sequenceName;                        
                }

                if (Operation.UseOracleGlobalSequenceIndexTable)
                {
                    //Create the global sequence index table when it does not exist
                    try
                    {
                        // The PL/SQL block creates the temporary table only when the catalog shows
                        // no table of that name. ON COMMIT PRESERVE ROWS keeps its rows for the
                        // session across commits. It runs once per table name.
                        command.CommandText = "\r\ndeclare n number(10);\r\n\r\nbegin\r\n   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';\r\n\r\n   if (n = 0) then \r\n      execute immediate \r\n      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';\r\n   end if;\r\nend;\r\n";
                        command.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Any failure turns the option off for this operation, so later steps do
                        // not depend on the table.
                        Operation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
            finally
            {
                command?.Dispose();
            }
        }

        return tables;
    }

    internal override Table GetTable()
    {
        // disableCache is false, so the cache filter is skipped and the table is always read from
        // the database.
        return LoadTables(false, Operation.Context.TableName);
    }

    internal override void Refresh()
    {
        //Total Number of Bind variables is 2090
        int maxBindVariablesPossible = 2090;
        // The divisor is the number of temporary-table columns, read the same way for every action
        // type.
        int amountOfRows = Operation.ActionType == BulkOperationActionType.Delete ? Operation.Context.TemporaryTableColumns.Count : Operation.Context.TemporaryTableColumns.Count;
        // With the 2090 limit and 10 columns, batches are capped at 209 rows; a smaller BatchSize
        // already set is kept.
        int maxBatchSizePossible = maxBindVariablesPossible / amountOfRows;
        Operation.BatchSize = Math.Min(Operation.BatchSize, maxBatchSizePossible);
    }

    internal string GetUnqualifiedName(string table)
    {
        // All quotes are removed before splitting, so "\"HR\".\"EMP\"" gives "EMP" and a name
        // without a dot is returned unquoted.
        table = table.Replace("\"", "");
        return table.Contains(".") ? table.Split('.')[1] : table;
    }

    internal override BulkExecutor4 BatchExecutor => Executor;

    internal override List<BulkBatch> PlanBatches()
    {
        // Planning is handed entirely to Builder with the current operation; RunBatches then
        // passes the resulting list to Executor.
        return Builder.Execute(Operation);
    }

    internal override void RunBatches(List<BulkBatch> columnsResult)
    {
        Executor.Execute(columnsResult);
    }

    internal override string GetSchemaCacheKey()
    {
        return BuildCacheKey(Operation.Context.TableName);
    }

    internal virtual string BuildCacheKey(string tableName)
    {
        // Each call opens a connection only to read DataSource and Database, so building keys has
        // a connection cost.
        using (var connection = new ConnectionInitializer04(Operation))
        {
            DbConnection dbConnection = connection.Connection;
            // For table hr.emp the key is this type's full name, ";", the data source, ".", the
            // database, ".", then "\"hr\".\"emp\"". Because EscapeValue leaves escaped names
            // unchanged, raw and escaped names give the same key.
            return string.Concat(GetType().FullName, ";", dbConnection.DataSource, ".", dbConnection.Database, ".", EscapeValue(tableName));
        }
    }

    internal override string BuildSubsetName(string schema, string objectName)
    {
        schema = schema.Trim();
        // A schema already starting with a quote is kept as is, and objectName is appended
        // unchanged. A schema of " hr " with object "\"T\"" gives "\"hr\".\"T\"".
        return (schema.StartsWith_InvariantCulture_Core("\"") ? schema : "\"" + schema + "\"") + "." + objectName;
    }

    /// <summary>
    /// Each instance creates its own executor and builder; BatchExecutor exposes this executor.
    /// </summary>
    internal OracleBulkProvider2 Executor = new OracleBulkProvider2();
    internal DefaultBulkOperation Builder = new DefaultBulkOperation();
}
