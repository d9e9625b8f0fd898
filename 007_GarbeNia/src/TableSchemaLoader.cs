/*
 * Loads table metadata and caches it per connection. GetTable normalizes the names and can drop
 * those already cached. It then opens a connection and has LoadTableSchemas run a zero-row query
 * for each table, turning every schema row into a Column with a built type definition. For tables
 * with an identity column, it also reads the backing sequence name from the Oracle dictionary
 * views. When the operation asks for it, LoadTableSchemas creates a global temporary table. Back
 * in GetTable, each column is indexed by name, and each table is stored in the shared
 * InformationSchemaManager.TableCache under the key from BuildConnectionKey.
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

#region TableSchemaLoader
// ReSharper disable once InconsistentNaming
class TableSchemaLoader : BulkSchemaProvider
{
    /// <summary>
    /// Runs the reader with logging around it. If IsTransientDbError reports a transient error and
    /// RetryCount is positive, control passes to RetryOrThrow with a callback that re-enters this
    /// method using the next attempt number. Any other DbException is logged and rethrown with its
    /// original stack.
    /// </summary>
    public override DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior behavior, BulkOperation bulkOperation, int retryAttempt = 0)
    {
        DbDataReader dr;

        try
        {
            if (bulkOperation.IsLoggingEnabled())
                bulkOperation.LogCommandExecuting(command);
            var wait = command.ExecuteReader(behavior);
            if (bulkOperation.IsLoggingEnabled())
                bulkOperation.LogCommandExecuted(command, "SqlDataReader");
            dr = wait;
        }
        catch (DbException exception)
        {
            if (DbExceptionExtensions.IsTransientDbError(exception) && bulkOperation.RetryCount > 0)
                return RetryOrThrow(bulkOperation, retryAttempt, exception, i => ExecuteReaderWithRetry(command, behavior, bulkOperation, i));

            if (bulkOperation.IsLoggingEnabled())
                bulkOperation.LogError(exception);
            throw;
        }

        return dr;
    }
    #region Constructors
    public TableSchemaLoader()
    {
        RowWriter = new FlowHelper();
        RowReader = new SchemaCommandSet();
    }
    #endregion
    /// <summary>
    /// Opens a connection only to read DataSource and Database. Example: with data source ORCL,
    /// database HR and name EMP, the key is the type's full name followed by ";ORCL.HR.EMP". Each
    /// call opens its own connection, including each IsNotInCache check.
    /// </summary>
    internal override string BuildConnectionKey(string fieldName)
    {
        string escape = null;

        using (var opener = new ManagedConnectionOpener(CurrentOperation))
        {
            var connection = opener.Connection;
            var parts = new string[7];

            parts[0] = GetType().FullName;
            parts[1] = ";";
            parts[2] = connection.DataSource;
            parts[3] = ".";
            parts[4] = connection.Database;
            parts[5] = ".";
            parts[6] = UnwrapSubsetName(fieldName);

            escape = string.Concat(parts);
        }

        return escape;
    }

    internal Table GetTable(bool includingReference, params string[] tableList)
    {
        // Names are normalized with the same UnwrapSubsetName used inside BuildConnectionKey, so
        // cache checks and cache writes agree on keys.
        tableList = tableList.Select(UnwrapSubsetName).ToArray();

        // If every requested table is already cached, the method returns null and the caller must
        // read from the cache instead.
        if (includingReference)
            tableList = tableList.Where(IsNotInCache).ToArray();

        if (tableList.Length == 0)
            return null;

        var tables = new Dictionary<string, Table>();

        using (var connection = new ManagedConnectionOpener(CurrentOperation))
        {
            var tableTables = LoadTableSchemas(connection, tableList);

            // ToDictionary throws ArgumentException if the same table name appears twice in the
            // list.
            tables = tableTables.ToDictionary(i => i.Name);
        }

        foreach (var kvp in tables)
        {
            var table = kvp.Value;

            foreach (var column in table.Columns)
            {
                table.ColumnsByName.Add(column.Name, column);

                // When ColumnsByNameInsensitive already holds a matching name, the later column
                // goes into DuplicateNames and the first column keeps the entry.
                if (table.ColumnsByNameInsensitive.ContainsKey(column.Name))
                    table.DuplicateNames.Add(column.Name);
                else
                    table.ColumnsByNameInsensitive.Add(column.Name, column);
            }

            if (!CurrentOperation.DisableInformationSchemaCache)
            {
                var key = BuildConnectionKey(table.Name);

                // The update callback returns the new table, so a freshly loaded schema replaces
                // any stale cache entry.
                InformationSchemaManager.TableCache.AddOrUpdate(key, table, (k, v) => table);
            }
        }

        // Only the first dictionary entry is returned; any other loaded tables reach callers only
        // through the cache, when caching is enabled.
        var result = tables.First().Value;

        return result;
    }

    internal List<Table> LoadTableSchemas(ManagedConnectionOpener command, params string[] tableList)
    {
        var tables = new List<Table>();

        foreach (var tableName in tableList)
        {
            // The false predicate returns no rows, only column metadata. The table name is
            // inserted as-is into the SQL text.
            var query = string.Format(@"SELECT * FROM {0} WHERE 1 = 0", tableName);

            using (var cmd = command.Connection.CreateCommand())
            {
                #region Pseudo
                // SELECT * FROM {0} WHERE 1 = 0
                #endregion

                cmd.Transaction = CurrentOperation.Transaction;
                cmd.CommandText = query;

                // KeyInfo asks the provider to include key information, so the schema rows carry
                // IsKey.
                using (var dr = ExecuteReaderWithRetry(cmd, CommandBehavior.KeyInfo, CurrentOperation))
                {
                    // A new Table with the same name is added for each result set the reader
                    // reports.
                    do
                    {
                        var schemaTable = CoreExtensions.GetSchemaTable_Core(dr);
                        var table = new Table { Name = tableName };

                        tables.Add(table);

                        foreach (DataRow row in schemaTable.Rows)
                        {
                            // Example: ordinal 3 gives Alias "COL_3", and column EMP_ID gives
                            // EscapedName "\"EMP_ID\"". IdentityType values 1, 2 and 3 all count
                            // as identity.
                            var column = new Column
                            {
                                Alias = $"COL_{Convert.ToInt32(row["ColumnOrdinal"])}",
                                EscapedName = string.Concat('\"', row["ColumnName"], '\"'),
                                Name = row["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                Size = Convert.ToInt32(row["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                IsIdentity = Convert.ToInt32(row["IdentityType"]) == 3 || Convert.ToInt32(row["IdentityType"]) == 2 || Convert.ToInt32(row["IdentityType"]) == 1,
                                DbType = (int)row["ProviderType"]
                            };

                            // DBNull precision or scale becomes null, and null compares unequal to
                            // 0 in the checks below.
                            var precision = row["NumericPrecision"] == DBNull.Value ? default(int?) : Convert.ToInt32(row["NumericPrecision"]);
                            var scale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : default(int?);
                            var typeName = row["TypeName"].ToString();


                            // The same value that ParameterBinder4 uses as DefaultDbTypeValue; it
                            // is used only as a case label.
                            const int processVer = 19;
                            var colSize = Convert.ToInt32(row["ColumnSize"]);
                            var colType = (int)row["ProviderType"];

                            switch (colType)
                            {
                                // Example: precision 0, scale -127, size 22 gives "typeName(22)".
                                // A type 19 column that fails both guards falls through to
                                // default.
                                case processVer when precision == 0 && (scale == 0 || scale == -127):
                                    column.TypeDefinition = string.Format("{0}({1})", typeName, colSize);
                                    break;
                                // Example: precision 10, scale -127 gives "typeName(10)".
                                case processVer when precision != 0 && scale == -127:
                                    column.TypeDefinition = string.Format("{0}({1})", typeName, precision);
                                    break;

                                // These provider types take the column size. Example: size 50
                                // gives "typeName(50)".
                                case 16:
                                case 18:
                                case 22:
                                case 28:
                                    column.TypeDefinition = string.Format("{0}({1})", typeName, colSize);
                                    break;

                                case 27:
                                    // Uses only scale, not typeName. Example: scale 6 gives
                                    // "TIMESTAMP (6) WITH TIME ZONE".
                                    column.TypeDefinition = string.Format("TIMESTAMP ({0}) WITH TIME ZONE", scale);
                                    break;
                                case 12:
                                    // Example: precision 2, scale 6 gives "INTERVAL DAY (2) TO
                                    // SECOND (6)".
                                    column.TypeDefinition = string.Format("INTERVAL DAY ({0}) TO SECOND ({1})", precision, scale);
                                    break;

                                default:
                                    // Examples: 0/0 gives the bare typeName, 10/0 gives
                                    // "typeName(10)", and 10/2 gives "typeName(10, 2)".
                                    if (precision == 0 && scale == 0)
                                        column.TypeDefinition = typeName;
                                    else
                                        if (precision != 0 && scale == 0)
                                        column.TypeDefinition = string.Format("{0}({1})", typeName, precision);
                                    else
                                    if (precision == 0 && scale != 0)
                                        column.TypeDefinition = string.Format("{0}({1})", typeName, scale);
                                    else
                                        column.TypeDefinition = string.Format("{0}({1}, {2})", typeName, precision, scale);
                                    break;
                            }

                            // If more than one column is identity, the last one read becomes
                            // IdentityColumn.
                            if (column.IsIdentity)
                                table.IdentityColumn = column;

                            if (column.IsPrimaryKey)
                                table.PrimaryKeys.Add(column);

                            table.Columns.Add(column);
                        }
                    } while (dr.NextResult());
                }

                // tables.Last() is the table just loaded for tableName, since each name appends at
                // least one table.
                if (tables.Last().IdentityColumn != null)
                {
                    var command2 = GetUnqualifiedName(tableName);
                    // A name without a schema takes the current schema's table first, as Oracle
                    // resolves it.
                    var ownerParameter = cmd.CreateParameter();
                    ownerParameter.ParameterName = "owner";
                    // Example: "\"HR\".\"EMP\"" gives owner HR. With no dot the value is DBNull,
                    // so nvl lets any owner match.
                    ownerParameter.Value = tableName.Contains(".") ? tableName.Replace("\"", "").Split('.')[0] : DBNull.Value;
                    cmd.Parameters.Add(ownerParameter);

                    // Quotes in the table and column names are doubled before embedding. The
                    // result is "\"OWNER\".\"SEQNAME", and the closing quote is appended below.
                    cmd.CommandText = string.Format(@"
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
", command2?.Replace("'", "''"), tables.Last().IdentityColumn.Name?.Replace("'", "''"));
                    // ExecuteScalar takes the first row, which the ORDER BY makes the current
                    // schema's match. If no row matches it returns null and ToString throws.
                    var val = cmd.ExecuteScalar().ToString();
                    // Clears the owner bind so the PL/SQL block below runs on the same command
                    // without it.
                    cmd.Parameters.Clear();
                    tables.Last().SequenceName = val.ToString() + "\"";
                }

                if (!CurrentOperation.UseOracleGlobalSequenceIndexTable)
                    continue;

                try
                {
                    // Creates the temporary table only when the dictionary view tab does not list
                    // it yet. ON COMMIT PRESERVE ROWS keeps its rows for the session across
                    // commits.
                    cmd.CommandText = @"
declare n number(10);

begin
   select count(*) into n from tab where tname='ZZZPROJECTS_SEQUENCE_INDEX_V1';

   if (n = 0) then 
      execute immediate 
      'CREATE GLOBAL TEMPORARY TABLE ZZZPROJECTS_SEQUENCE_INDEX_V1 (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';
   end if;
end;
";
                    cmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    // Any failure switches the option off on the operation, so later tables skip
                    // this step.
                    CurrentOperation.UseOracleGlobalSequenceIndexTable = false;
                }
            }
        }

        return tables;
    }

    internal override Table GetSubsetTable()
    {
        // Passing false skips the cache filter, so the target table is always reloaded from the
        // database.
        return GetTable(false, new[] { CurrentOperation.Context.TargetName });
    }

    bool IsNotInCache(string tableName)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(BuildConnectionKey(tableName));
    }
}
#endregion

/// <summary>
/// Adds nothing to DefaultBulkExecutor. TableSchemaLoader installs it as RowReader.
/// </summary>
class SchemaCommandSet : DefaultBulkExecutor
{
}
