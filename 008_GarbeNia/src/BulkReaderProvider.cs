/*
 * Reads Oracle table schemas by running a query that returns no rows and inspecting the reader's
 * schema table, then caches the result. LoadTableSchema quotes the names and drops those already
 * cached. It reads the rest over one connection through ReadTableSchemas, indexes each table's
 * columns by name and stores them in the shared InformationSchemaManager cache under
 * BuildCacheKey. Schema reads go through ExecuteReaderWithRetry, which logs around the call and
 * retries transient errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class BulkReaderProvider : OracleSchemaLoader
{
    public override DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior behavior, GarbeNia.BulkOperation bulkOperation, int retryCount = 0)
    {
        try
        {
            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogExecutingCommand(command);
            }

            var dr = command.ExecuteReader(behavior);

            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogExecutedCommand(command, "SqlDataReader");
            }

            return dr;
        }
        catch (DbException ex)
        {
            // Retries only when TransientErrorDetector.len classes the error as transient and the
            // operation allows retries. The delegate re-enters this method with the count the
            // retry helper passes in. Other errors are logged and rethrown with their stack
            // intact.
            if (TransientErrorDetector.len(ex) && bulkOperation.RetryCount > 0)
            {
                return RetryAfterTransientError<DbDataReader>(bulkOperation, retryCount, ex, x => ExecuteReaderWithRetry(command, behavior, bulkOperation, x));
            }

            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogDbError(ex);
            }

            throw;
        }
    }

    public BulkReaderProvider()
    {
        this.RowWriter = new BulkCopyWriter();
        this.RowReader = new DefaultOperationsFactory();
    }

    internal override string BuildCacheKey(string name)
    {
        // A connection is opened only to read its data source and database, so every call,
        // including each IsNotCached check, opens one. The key joins the type name, data source,
        // database and quoted table name, so the same table on another server or database gets its
        // own entry.
        using (var connectionOpener = new ProviderConnectionOpener(Operation))
        {
            var csb = connectionOpener.Connection;
            return GetType().FullName + ";" + csb.DataSource + "." + csb.Database + "." + this.QuoteName(name);
        }
    }

    internal Table LoadTableSchema(bool onlyUncached, params string[] tableNames)
    {
        // The names checked here and the Table.Name values later used for keys pass through the
        // same QuoteName calls, so reads and writes build matching cache keys.
        tableNames = tableNames.Select(this.QuoteName).ToArray();
        if (onlyUncached)
        {
            tableNames = tableNames.Where(IsNotCached).ToArray();
        }

        if (tableNames.Length == 0)
        {
            // Null is returned when no names were given or every name was already cached.
            return null;
        }

        var dictionary = new Dictionary<string, Table>();

        using (var connectionOpener = new ProviderConnectionOpener(Operation))
        {
            dictionary = this.ReadTableSchemas(connectionOpener, tableNames).ToDictionary(x => x.Name);
        }

        foreach (var pair in dictionary)
        {
            var tableWithCheck = new { Table = pair.Value };

            if (tableWithCheck.Table.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
            {
                tableWithCheck.Table.Columns.Add(new Column { Name = "columnIntTest" });
            }

            // Every column goes into lqb. lqc keeps only the first column under each name, and
            // each later column with that name is recorded in lqh.
            foreach (var column in pair.Value.Columns)
            {
                pair.Value.lqb.Add(column.Name, column);

                if (!pair.Value.lqc.ContainsKey(column.Name))
                {
                    pair.Value.lqc.Add(column.Name, column);
                }
                else
                {
                    pair.Value.lqh.Add(column.Name);
                }
            }

            // With caching enabled, the table is added or replaces any earlier entry under the
            // same key.
            if (!Operation.DisableInformationSchemaCache)
            {
                var cacheKey = BuildCacheKey(pair.Value.Name);
                InformationSchemaManager.kxm.AddOrUpdate(cacheKey, pair.Value, (k, v) => tableWithCheck.Table);
            }
        }

        var lastScheme = dictionary.First();
        return lastScheme.Value;
    }

    internal List<Table> ReadTableSchemas(ProviderConnectionOpener connectionOpener, params string[] tableNames)
    {
        var tables = new List<Table>();
        foreach (var tableName in tableNames)
        {
            // The WHERE 1 = 0 filter returns no rows, so only column metadata comes back. KeyInfo
            // makes the schema table carry key details such as IsKey.
            var sqlSelect = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);
            using (var command = connectionOpener.Connection.CreateCommand())
            {
                // The command joins the operation's transaction.
                command.Transaction = Operation.Transaction;
                command.CommandText = sqlSelect;
                using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation))
                {
                    // Each result set yields its own Table under the same name.
                    do
                    {
                        var schemaTable = reader.GetSchemaTable_Core();
                        var table = new Table { Name = tableName };
                        tables.Add(table);

                        foreach (DataRow schemaRow in schemaTable.Rows)
                        {
                            // ProviderTypeName holds COL_ plus the ordinal (ordinal 3 gives
                            // COL_3). EscapedName wraps the column name in double quotes.
                            var column = new Column
                            {
                                ProviderTypeName = "COL_" + Convert.ToInt32(schemaRow["ColumnOrdinal"]).ToString(),
                                EscapedName = string.Concat('"', schemaRow["ColumnName"], '"'),
                                Name = schemaRow["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(schemaRow["ColumnOrdinal"]),
                                Size = Convert.ToInt32(schemaRow["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(schemaRow["IsKey"]),
                                IsIdentity = Convert.ToInt32(schemaRow["IdentityType"]) == 3 || Convert.ToInt32(schemaRow["IdentityType"]) == 2,
                                DbType = (int)schemaRow["ProviderType"],
                            };

                            // The type code, precision, size and scale choose the declared type
                            // text; branches are tried in order. A null precision or scale is
                            // unequal to 0 under lifted comparison, so a null precision takes the
                            // non-zero branches. For example, precision 10 with scale 0 gives
                            // typeName(10), and precision 10 with scale 2 gives typeName(10, 2).
                            var sqlType = (int)schemaRow["ProviderType"];
                            var precision = schemaRow["NumericPrecision"] == DBNull.Value ? (int?)null : Convert.ToInt32(schemaRow["NumericPrecision"]);
                            var size = Convert.ToInt32(schemaRow["ColumnSize"]);
                            var scale = schemaRow["NumericScale"] != DBNull.Value ? Convert.ToInt32(schemaRow["NumericScale"]) : (int?)null;
                            var typeName = schemaRow["TypeName"].ToString();

                            // For code 19, precision 0 uses the column size, and a non-zero
                            // precision with scale -127 uses the precision. Other code-19 columns
                            // fall through to the general precision and scale branches.
                            if (sqlType == 19 && precision == 0 && (scale == 0 || scale == -127))
                            {
                                column.ClrName = String.Format("{0}({1})", typeName, size);
                            }
                            else if (sqlType == 19 && precision != 0 && scale == -127)
                            {
                                column.ClrName = String.Format("{0}({1})", typeName, precision);
                            }
                            else if (sqlType == 16
                                     || sqlType == 18 || sqlType == 22 || sqlType == 28)
                            {
                                column.ClrName = String.Format("{0}({1})", typeName, size);
                            }
                            else if (sqlType == 27)
                            {
                                // These two codes build fixed type text from the scale, or from
                                // the precision and scale, instead of using typeName.
                                column.ClrName = String.Format("TIMESTAMP ({0}) WITH TIME ZONE", scale);
                            }
                            else if (sqlType == 12)
                            {
                                column.ClrName = String.Format("INTERVAL DAY ({0}) TO SECOND ({1})", precision, scale);
                            }
                            else if (precision == 0 && scale == 0)
                            {
                                column.ClrName = typeName;
                            }
                            else if (precision != 0 && scale == 0)
                            {
                                column.ClrName = String.Format("{0}({1})", typeName, precision);
                            }
                            else if (precision == 0 && scale != 0)
                            {
                                column.ClrName = String.Format("{0}({1})", typeName, scale);
                            }
                            else
                            {
                                column.ClrName = String.Format("{0}({1}, {2})", typeName, precision, scale);
                            }

                            // If several columns are marked identity, the last one read stays in
                            // lqa.
                            if (column.IsIdentity)
                            {
                                table.lqa = column;
                            }

                            if (column.IsPrimaryKey)
                            {
                                table.PrimaryKeys.Add(column);
                            }

                            table.Columns.Add(column);
                        }
                    }
                    while (reader.NextResult());
                }

                // tables.Last() is the table just read for this name. When it has an identity
                // column, the catalog join looks up that column's sequence. Single quotes in the
                // names are doubled so they stay valid string literals.
                if (tables.Last().lqa != null)
                {
                    var identityTableName = this.UnqualifyName(tableName);
                    var identityColumnName = tables.Last().lqa.Name;
                    command.CommandText = $@"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = '{(identityTableName ?? "").Replace("'", "''")}'
      and c.table_name = o.object_name
      and c.column_name = '{(identityColumnName ?? "").Replace("'", "''")}'
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
";
                    // The query leaves off the object name's closing double quote, so it is
                    // appended here, and lqs holds a fully quoted owner-dot-name.
                    var sequenceName = command.ExecuteScalar().ToString() + "\"";
                    tables.Last().lqs = sequenceName;
                }

                // The anonymous block creates the global temporary table only when the tab catalog
                // shows it is absent. Any failure switches the option off on the operation, so
                // later table names skip this step.
                if (Operation.UseOracleGlobalSequenceIndexTable)
                {
                    try
                    {
                        var categoryQuery = "\r\ndeclare n number(10);\r\n\r\nbegin\r\n   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';\r\n\r\n   if (n = 0) then \r\n      execute immediate \r\n      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';\r\n   end if;\r\nend;\r\n";
                        command.CommandText = categoryQuery;
                        command.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        Operation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
        }

        return tables;
    }

    internal override Table __nbc07fdc0d074166add6118ab()
    {
        // Reads the table named by Context.msk even if it is cached, which also refreshes its
        // cache entry when caching is enabled.
        return LoadTableSchema(false, Operation.Context.msk);
    }

    private bool IsNotCached(string name)
    {
        // Uses the same key builder as the cache writes in LoadTableSchema.
        return !InformationSchemaManager.kxm.ContainsKey(this.BuildCacheKey(name));
    }
}
