/*
 * Reads Oracle table metadata for a bulk operation and caches it. GetInformationSchemaTable
 * normalizes the names, optionally drops tables already cached, and has
 * GetInformationSchemaTableList run an empty SELECT per table with KeyInfo. The resulting schema
 * rows become Table and Column objects with Oracle type names. For a table with an identity column
 * it also queries the dictionary views for the backing sequence, and it can create a global
 * temporary table when the operation asks for one. Columns are indexed by name, and tables are
 * stored in InformationSchemaManager.Current under keys built by GetCacheKey from data source,
 * database and table name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class SchemaReader2 : InformationSchemaReader
{
    public SchemaReader2()
    {
        // Wires this provider's writer and planner into the base reader for every instance.
        WriteExecutor = new BulkWriter();
        ActionPlanner = new ProviderSettings();
    }

    public override DbDataReader ExecuteReaderWithRetry(DbCommand dbCommand, CommandBehavior commandBehavior, BulkOperation bulkOperation, int retryAttempt = 0)
    {
        try
        {
            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutingSqlCommand(dbCommand);
            DbDataReader retval = dbCommand.ExecuteReader(commandBehavior);
            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutedSqlCommand(dbCommand, "SqlDataReader");
            return retval;
        }
        catch (DbException ex)
        {
            // A transient error with retries enabled recurses through RetryTransientError, using
            // the attempt number that helper supplies. Any other error is logged and rethrown
            // unchanged.
            if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                return RetryTransientError(bulkOperation, retryAttempt, ex, (attempt) =>
                {
                    return ExecuteReaderWithRetry(dbCommand, commandBehavior, bulkOperation, attempt);
                });
            }
            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutedSqlCommandException(ex);
            throw;
        }
    }

    /// <summary>Returns the Unique Database Table Key</summary>
    internal override string GetCacheKey(string tableName)
    {
        string retval;
        // Opens a ReadyConnectionOpener only to read the connection's DataSource and Database.
        using (var connectionOpener = new ReadyConnectionOpener(Operation))
        {
            DbConnection dbConnection = connectionOpener.Connection;
            // Example: with DataSource ds, Database db and a normalized name T, the key for this
            // namespace-less class is SchemaReader2;ds.db.T.
            var parts = new string[] { GetType().FullName, ";", dbConnection.DataSource, ".", dbConnection.Database, ".", NormalizeName(tableName) };
            retval = string.Concat(parts);
        }

        return retval;
    }

    internal override Table GetInformationSchemaTable()
    {
        // Passing cached=false forces a fresh read of the destination table even when it is
        // already cached.
        return GetInformationSchemaTable(false, new[] { Operation.context.DestinationTableName });
    }

    /// <summary>Returns the information schema table for a table. </summary>
    internal Table GetInformationSchemaTable(bool cached, params string[] tableNames)
    {
        // Normalizing first makes the cache lookups, the SELECT and the Table names all use the
        // same form of each name.
        tableNames = tableNames.Select(i => NormalizeName(i)).ToArray();

        if (cached)
        {
            // Names whose cache key already exists are dropped. GetCacheKey opens a connection
            // once per name here.
            tableNames = tableNames.Where(i => !InformationSchemaManager.Current.ContainsKey(GetCacheKey(i))).ToArray();
        }

        // Returns null when no names remain, including when every requested table was already
        // cached.
        if (tableNames.Length == 0) return null;

        var dictionary = new Dictionary<string, Table>();

        using (var connectionOpener = new ReadyConnectionOpener(Operation))
        {
            var tableList = GetInformationSchemaTableList(connectionOpener, tableNames);
            // Tables are keyed by name, and ToDictionary throws if the list holds the same name
            // twice.
            dictionary = tableList.ToDictionary(i => i.Name);
        }

        foreach (var tableValuePair in dictionary)
        {
            Table table = tableValuePair.Value;
            foreach (var column in table.Columns)
            {
                // ColumnsByName is filled with Add, so it throws if two columns give the same key
                // under that dictionary's comparer.
                table.ColumnsByName.Add(column.Name, column);

                // The first column for a name stays in ColumnsByNameIgnoreCase. Any later column
                // whose name is already a key there goes only into DuplicateColumnNames.
                if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                    table.DuplicateColumnNames.Add(column.Name);
                else
                    table.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }

            // Caching is skipped when the operation disables it, but the tables are still built
            // and returned.
            if (!Operation.DisableInformationSchemaCache)
            {
                string key = GetCacheKey(table.Name);
                // The update delegate returns the new table, so a fresh read always replaces an
                // existing cache entry.
                InformationSchemaManager.Current.AddOrUpdate(key, table, (existingKey, existingTable) =>
                {
                    return table;
                });
            }
        }

        // Returns the dictionary's first entry, so a caller passing a single name gets that table.
        var first = dictionary.First();
        return first.Value;
    }

    internal List<Table> GetInformationSchemaTableList(ReadyConnectionOpener connectionOpener, params string[] tableNames)
    {
        string sequenceName;

        List<Table> tableList = new List<Table>();
        // For each table we make one request to the information schema
        foreach (string tableName in tableNames)
        {
            // WHERE 1 = 0 returns no rows. The reader is used only for its schema, which KeyInfo
            // extends with key details such as IsKey.
            string selectCommandText = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);

            using (var dbCommand = connectionOpener.Connection.CreateCommand())
            {
                dbCommand.Transaction = Operation.Transaction;
                dbCommand.CommandText = selectCommandText;
                using (var reader = ExecuteReaderWithRetry(dbCommand, CommandBehavior.KeyInfo, Operation))
                {
                    // One Table is added per result set, each named after the requested table.
                    do
                    {
                        var schemaTable = CoreExtensions.GetSchemaTable_Core(reader);

                        var tableInformation = new Table { Name = tableName };
                        tableList.Add(tableInformation);

                        var rows = schemaTable.Rows.GetEnumerator();
                        try
                        {

                            while (rows.MoveNext())
                            {
                                // This is the information schema table for a specific field

                                var fieldInformation = (DataRow)rows.Current;
                                // Alias comes from the ordinal, e.g. ordinal 3 gives COL_3.
                                // EscapedName wraps the name in double quotes, so Id becomes "Id".
                                // IsIdentity is true when IdentityType is 1, 2 or 3.
                                var column = new Column
                                {
                                    Alias = "COL_" + Convert.ToInt32(fieldInformation["ColumnOrdinal"]),
                                    EscapedName = "\"" + fieldInformation["ColumnName"] + "\"",
                                    Name = fieldInformation["ColumnName"].ToString(),
                                    Ordinal = Convert.ToInt32(fieldInformation["ColumnOrdinal"]),
                                    Size = Convert.ToInt32(fieldInformation["ColumnSize"]),
                                    IsPrimaryKey = Convert.ToBoolean(fieldInformation["IsKey"]),
                                    IsIdentity = Convert.ToInt32(fieldInformation["IdentityType"]) == 3 || Convert.ToInt32(fieldInformation["IdentityType"]) == 2 || Convert.ToInt32(fieldInformation["IdentityType"]) == 1,
                                    DbType = (int)fieldInformation["ProviderType"],
                                };

                                int providerType = (int)fieldInformation["ProviderType"];
                                int columnSize = Convert.ToInt32(fieldInformation["ColumnSize"]);
                                // A DBNull precision or scale becomes null, and a null compares
                                // false with == 0 and true with != 0, which steers the branches
                                // below.
                                int? numericPrecision = fieldInformation["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(fieldInformation["NumericPrecision"]) : null;
                                int? numericScale = fieldInformation["NumericScale"] != DBNull.Value ? Convert.ToInt32(fieldInformation["NumericScale"]) : null;
                                string col_typeName = fieldInformation["TypeName"].ToString();
                                // Example: provider type 19 with precision 0, scale -127, size 22
                                // and type name T gives T(22).
                                if (providerType == 19 && numericPrecision == 0 && (numericScale == 0 || numericScale == -127))
                                {
                                    column.DataTypeName = $"{col_typeName}({columnSize})";
                                }
                                else if (providerType == 19 && numericPrecision != 0 && numericScale == -127)
                                {
                                    // Example: provider type 19 with precision 10 and scale -127
                                    // gives T(10).
                                    column.DataTypeName = $"{col_typeName}({numericPrecision})";
                                }
                                else
                                {
                                    // Types 16, 18, 22 and 28 take the column size. Types 27 and
                                    // 12 build the whole name from scale and precision instead of
                                    // TypeName, e.g. type 27 with scale 6 gives TIMESTAMP (6) WITH
                                    // TIME ZONE.
                                    switch (providerType)
                                    {
                                        case 16:
                                        case 18:
                                        case 22:
                                        case 28:
                                            column.DataTypeName = $"{col_typeName}({columnSize})";
                                            break;
                                        case 27:
                                            column.DataTypeName = $"TIMESTAMP ({numericScale}) WITH TIME ZONE";
                                            break;
                                        case 12:
                                            column.DataTypeName = $"INTERVAL DAY ({numericPrecision}) TO SECOND ({numericScale})";
                                            break;
                                        default:
                                            // Worked cases for precision/scale: 0/0 gives T, 10/0
                                            // gives T(10), 0/2 gives T(2), and 10/2 gives T(10,
                                            // 2).
                                            if (numericPrecision == 0 && numericScale == 0)
                                                column.DataTypeName = $"{col_typeName}";
                                            else if (numericPrecision != 0 && numericScale == 0)
                                                column.DataTypeName = $"{col_typeName}({numericPrecision})";
                                            else if (numericPrecision == 0 && numericScale != 0)
                                                column.DataTypeName = $"{col_typeName}({numericScale})";
                                            else
                                                column.DataTypeName = $"{col_typeName}({numericPrecision}, {numericScale})";
                                            break;
                                    }
                                }

                                // If several columns count as identity, the last one read is kept.
                                if (column.IsIdentity)
                                    tableInformation.IdentityColumn = column;

                                // Primary keys are added in schema-row order.
                                if (column.IsPrimaryKey)
                                    tableInformation.PrimaryKeys.Add(column);

                                tableInformation.Columns.Add(column);
                            }

                        }
                        finally
                        {
                            // Disposes the enumerator when it implements IDisposable, as a foreach
                            // loop would.
                            if (rows is IDisposable disposable)
                                disposable.Dispose();
                        }
                    } while (reader.NextResult());
                }

                // Only the last Table in the list is checked, which is the one from the final
                // result set of the current name.
                if (tableList.Last().IdentityColumn != null)
                {
                    // The sequence query matches on the unquoted table name; selectCommandText is
                    // reused to hold it.
                    selectCommandText = UnquoteName(tableName);

                    // Joins the dictionary views with sys.idnseq$ to find the sequence behind the
                    // identity column, ordering matches from the current schema first.
                    dbCommand.CommandText = "\r\nselect  '\"' || s.owner || '\"' || '.\"' || s.object_name sequence_name\r\nfrom  all_objects s,\r\n      all_objects o,\r\n      all_tab_columns c,\r\n      sys.idnseq$ i\r\nwhere o.object_name = :objectName\r\n      and c.table_name = o.object_name\r\n      and c.owner = o.owner\r\n      and c.column_name = :columnName\r\n      and i.obj# = o.object_id\r\n      and i.intcol# = c.column_id\r\n      and s.object_id = i.seqobj#\r\norder by case when o.owner = sys_context('USERENV', 'CURRENT_SCHEMA') then 0 else 1 end\r\n";

                    var objectNameParameter = dbCommand.CreateParameter();
                    objectNameParameter.ParameterName = "objectName";
                    objectNameParameter.Value = selectCommandText;
                    dbCommand.Parameters.Add(objectNameParameter);

                    var columnNameParameter = dbCommand.CreateParameter();
                    columnNameParameter.ParameterName = "columnName";
                    columnNameParameter.Value = tableList.Last().IdentityColumn.Name;
                    dbCommand.Parameters.Add(columnNameParameter);

                    // ExecuteScalar keeps the first row, which reads "OWNER"."NAME without its
                    // closing quote. The quote is appended here, giving e.g. "APP"."SEQ1".
                    sequenceName = dbCommand.ExecuteScalar().ToString() + "\"";
                    // Clearing stops the two bind parameters from being sent with the next
                    // CommandText on this same command.
                    dbCommand.Parameters.Clear();

                    tableList.Last().SequenceName = sequenceName;
                }

                if (Operation.UseOracleGlobalSequenceIndexTable)
                {
                    try
                    {
                        // The PL/SQL block counts matching rows in tab and creates the global
                        // temporary table, with ON COMMIT PRESERVE ROWS, only when that count is
                        // 0. Once the table exists, running the block again creates nothing.
                        dbCommand.CommandText = "\r\ndeclare n number(10);\r\n\r\nbegin\r\n   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';\r\n\r\n   if (n = 0) then \r\n      execute immediate \r\n      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';\r\n   end if;\r\nend;\r\n";
                        dbCommand.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Any failure switches the option off on the operation, so later names in
                        // the loop skip this block.
                        Operation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
        }
        // The list holds one Table per result set across all names, in request order.
        return tableList;
    }
}
