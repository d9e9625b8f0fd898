/*
 * Builds Table metadata for bulk operations by running a zero-row SELECT against each requested
 * table and reading the provider's schema table, then caches it in
 * InformationSchemaManager.TableCache under a key made from the connection's data source, database
 * and table name. GetTables drops already-cached names when asked and opens one
 * ConnectionStringSetup. It then calls LoadTables, indexes the columns by name and stores each
 * Table. LoadTables maps every schema row to a Column with a SQL type string, finds the sequence
 * behind an identity column and may create a global temporary table. Every reader command uses
 * Operation's transaction and goes through ExecuteReaderWithRetry for timing logs and
 * transient-error retry.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class InformationSchemaReader : SchemaTableLoader
{
    /// <summary>
    /// A DbException that DbExceptionExtensions classes as transient goes to RetryTransientError
    /// when RetryCount is above zero, with a callback that re-enters this method using the counter
    /// it is given. Any other DbException is logged when timing is on and rethrown with its stack
    /// intact, while non-DbException errors pass through unlogged.
    /// </summary>
    public override DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior behavior,
        BulkOperation bulkOperation, int retry = 0)
    {
        DbDataReader result = null;
        try
        {
            if (bulkOperation.IsSqlTimingEnabled())
            {
                bulkOperation.LogExecutingCommand(command);
            }

            result = command.ExecuteReader(behavior);
            if (bulkOperation.IsSqlTimingEnabled())
            {
                bulkOperation.LogExecutedCommand(command, "SqlDataReader");
            }
        }
        catch (DbException ex)
        {
            if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                return RetryTransientError<DbDataReader>(bulkOperation, retry, ex,
                    c => ExecuteReaderWithRetry(command, behavior, bulkOperation, c));
            }

            if (bulkOperation.IsSqlTimingEnabled())
            {
                bulkOperation.LogFailedCommand(ex);
            }

            throw;
        }

        return result;
    }

    public InformationSchemaReader()
    {
        EntryWriter = new BulkWriter();
        EntryReader = new DefaultBulkProvider();
    }

    /// <summary>
    /// The key joins this type's full name, the connection's DataSource and Database, and the
    /// subset table name, so the same table read through another server, database or loader type is
    /// cached separately. A ConnectionStringSetup is created and disposed on every call.
    /// </summary>
    internal override string GetCacheKey(string schemaTableFullName)
    {
        using (var setup = new ConnectionStringSetup(Operation))
        {
            var connection = setup.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + ToSubsetTableName(schemaTableFullName);
        }
    }

    internal Table GetTables(bool skipCached, params string[] tableNames)
    {
        // Names are normalized through ToSubsetTableName first, so the cache check and LoadTables
        // see the same form.
        var allTableNames = tableNames.Select(ToSubsetTableName).ToArray();
        if (skipCached)
        {
            // With skipCached, only names missing from the cache remain, and if all are cached the
            // method returns null instead of a Table.
            allTableNames = allTableNames.Where(CheckInformationSchema).ToArray();
        }

        if (allTableNames.Length == 0)
        {
            return null;
        }

        var allTables = new Dictionary<string, Table>();
        using (var connection = new ConnectionStringSetup(Operation))
        {
            var tables = LoadTables(connection, allTableNames);

            allTables = tables.ToDictionary(i => i.Name);
        }

        foreach (var table in allTables)
        {
            var item = table.Value;

            // Every column goes into ColumnsDictionary, but ColumnsDictionaryInsensitive keeps
            // only the first column whose key already matches, and later matches are listed in
            // DuplicateColumnNames.
            foreach (var col in item.Columns)
            {
                item.ColumnsDictionary.Add(col.Name, col);
                if (item.ColumnsDictionaryInsensitive.ContainsKey(col.Name))
                {
                    item.DuplicateColumnNames.Add(col.Name);
                }
                else
                {
                    item.ColumnsDictionaryInsensitive.Add(col.Name, col);
                }
            }

            // AddOrUpdate replaces any cached entry, so a reload always overwrites older metadata.
            if (!Operation.DisableInformationSchemaCache)
            {
                var key = GetCacheKey(item.Name);
                InformationSchemaManager.TableCache.AddOrUpdate(key, item, (k, oldValue) => item);
            }
        }

        // Only one Table is returned even when several names were loaded, and the rest are kept
        // only in the cache, and only when caching is enabled.
        return allTables.First().Value;
    }

    /// <summary>
    /// Issues one query per table name in order, and adds one Table per result set the reader
    /// yields, so the list can be longer than tableNames.
    /// </summary>
    internal List<Table> LoadTables(ConnectionStringSetup connection, params string[] tableNames)
    {
        var tables = new List<Table>();
        foreach (var tableName in tableNames)
        {
            // WHERE 1 = 0 returns no rows, so only column metadata comes back, and the table name
            // is placed into the text as given.
            var sqlQuery = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);
            using (var command = connection.Connection.CreateCommand())
            {
                // Attaches Operation.Transaction so the command runs inside the bulk operation's
                // transaction when one is open.
                command.Transaction = Operation.Transaction;
                command.CommandText = sqlQuery;

                // KeyInfo asks the provider for key metadata, which fills the IsKey value read
                // below.
                using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation, 0))
                {
                    do
                    {
                        var schemaTable = reader.GetSchemaTable_Core();
                        var tableInformation = new Table
                        {
                            Name = tableName
                        };

                        tables.Add(tableInformation);

                        // Each schema row describes one column, and clrTypeName is COL_ followed
                        // by the ordinal, so ordinal 3 gives COL_3.
                        foreach (DataRow column in schemaTable.Rows)
                        {
                            var colInfo = new Column
                            {
                                clrTypeName = "COL_" + Convert.ToInt32(column["ColumnOrdinal"]),
                                EscapedName = "\"" + column["ColumnName"] + "\"",
                                Name = column["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(column["ColumnOrdinal"]),
                                Size = Convert.ToInt32(column["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(column["IsKey"]),
                                IsIdentity = Convert.ToInt32(column["IdentityType"]) == 3 || Convert.ToInt32(column["IdentityType"]) == 2 || Convert.ToInt32(column["IdentityType"]) == 1,
                                DbType = (int) column["ProviderType"]
                            };

                            // Builds tableSchema from provider type, size, precision and scale,
                            // and the first matching branch wins. For example, a type not listed
                            // in the earlier branches with type name T, precision 10 and scale 2
                            // gives T(10, 2), while precision 10 and scale 0 gives T(10). DBNull
                            // precision or scale becomes null, and a lifted test such as null != 0
                            // is true.
                            var type = (int) column["ProviderType"];
                            var size = Convert.ToInt32(column["ColumnSize"]);
                            int? numericPrecision = (column["NumericPrecision"] != DBNull.Value) ? Convert.ToInt32(column["NumericPrecision"]) : null;
                            int? numericScale = (column["NumericScale"] != DBNull.Value) ? Convert.ToInt32(column["NumericScale"]) : null;
                            var typeName = column["TypeName"].ToString();

                            // For type 19, a precision of 0 makes the size the written value, and
                            // a scale of -127 with nonzero precision writes only the precision.
                            if (type == 19 && numericPrecision == 0 && (numericScale == 0 || numericScale == -127))
                            {
                                colInfo.tableSchema = string.Format("{0}({1})", typeName, size);
                            }
                            else if (type == 19 && numericPrecision != 0 && numericScale == -127)
                            {
                                colInfo.tableSchema = string.Format("{0}({1})", typeName, numericPrecision);
                            }
                            else if (type == 16 || type == 18 || type == 22 || type == 28)
                            {
                                colInfo.tableSchema = string.Format("{0}({1})", typeName, size);
                            }
                            else if (type == 27)
                            {
                                // The scale gives the fractional-second count, so scale 6 yields
                                // TIMESTAMP (6) WITH TIME ZONE.
                                colInfo.tableSchema = string.Format("TIMESTAMP ({0}) WITH TIME ZONE", numericScale);
                            }
                            else if (type == 12)
                            {
                                // Precision fills the day field and scale the seconds, so 2 and 6
                                // yield INTERVAL DAY (2) TO SECOND (6).
                                colInfo.tableSchema = string.Format("INTERVAL DAY ({0}) TO SECOND ({1})", numericPrecision, numericScale);
                            }
                            else if (numericPrecision == 0 && numericScale == 0)
                            {
                                colInfo.tableSchema = typeName;
                            }
                            else if (numericPrecision != 0 && numericScale == 0)
                            {
                                colInfo.tableSchema = string.Format("{0}({1})", typeName, numericPrecision);
                            }
                            else if (numericPrecision == 0 && numericScale != 0)
                            {
                                colInfo.tableSchema = string.Format("{0}({1})", typeName, numericScale);
                            }
                            else
                            {
                                colInfo.tableSchema = string.Format("{0}({1}, {2})", typeName, numericPrecision, numericScale);
                            }

                            // If several columns are flagged as identity, the last one read
                            // becomes IdentityColumn.
                            if (colInfo.IsIdentity)
                            {
                                tableInformation.IdentityColumn = colInfo;
                            }

                            if (colInfo.IsPrimaryKey)
                            {
                                tableInformation.PrimaryKeys.Add(colInfo);
                            }

                            tableInformation.Columns.Add(colInfo);
                        }
                    } while (reader.NextResult());
                }

                // Last() is the Table from this name's final result set, since the list keeps
                // growing across names.
                if (tables.Last().IdentityColumn != null)
                {
                    var identitySequenceNameQuerySmall = GetUnqualifiedName(tableName);
                    // A name without a schema takes the current schema's table first, as Oracle
                    // resolves it.
                    var ownerParameter = command.CreateParameter();
                    ownerParameter.ParameterName = "owner";
                    // With a dot, the owner is the part before the first dot once double quotes
                    // are removed, so "HR"."EMP" gives HR, and without a dot it is DBNull and
                    // nvl(:owner, o.owner) lets any owner match.
                    ownerParameter.Value = tableName.Contains(".") ? tableName.Replace("\"", "").Split('.')[0] : DBNull.Value;
                    command.Parameters.Add(ownerParameter);

                    // Joins object, column and identity-sequence dictionary rows to find the
                    // sequence behind the identity column, and ExecuteScalar keeps only the first
                    // row of the ordered result.
                    command.CommandText = string.Format(@"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = '{0}'
      and o.owner = nvl(:owner, o.owner)
      and c.owner = o.owner
      and c.table_name = o.object_name
      and c.column_name = '{1}'
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
order by decode(o.owner, SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA'), 0, 1)
", identitySequenceNameQuerySmall, tables.Last().IdentityColumn.Name);
                    // The query yields "OWNER"."NAME with no closing quote, so one is appended,
                    // and owner HR with sequence S1 becomes "HR"."S1".
                    var identitySequenceName = command.ExecuteScalar().ToString() + "\"";
                    // The same command is reused for the next statement, which binds no
                    // parameters.
                    command.Parameters.Clear();

                    tables.Last().SequenceName = identitySequenceName;
                }

                if (Operation.UseOracleGlobalSequenceIndexTable)
                {
                    try
                    {
                        // The PL/SQL block creates the global temporary table only when tab lists
                        // no table of that name.
                        command.CommandText = @"
declare n number(10);

begin
   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';

   if (n = 0) then 
      execute immediate 
      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';
   end if;
end;
";
                        command.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Any failure turns the option off on Operation, so later work goes on
                        // without the table.
                        Operation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
        }

        return tables;
    }

    internal override Table GetTable()
    {
        // skipCached is false, so the mapped table is always reloaded and its cache entry
        // replaced.
        return GetTables(false, Operation.Context.MappedName);
    }

    private bool CheckInformationSchema(string schemaTableFullName)
    {
        // True when the name has no cache entry yet, and each call builds a fresh key and so a
        // fresh connection setup.
        return !InformationSchemaManager.TableCache.ContainsKey(GetCacheKey(schemaTableFullName));
    }
}
