/*
 * Provides the Oracle-specific pieces of a bulk-operation framework: a command executor and a
 * table schema reader. BulkCommandExecutor sends bulk writes to
 * ProviderBulkCopyAdapters.LoadDevartOracle, feeding it a data reader built from the batch
 * mappings, and runs commands with optional logging. SchemaTableReader learns a table's shape by
 * running a zero-row SELECT, turns each schema row into a column with a rebuilt type declaration,
 * and looks up the identity column's sequence. It can also create a global temporary table, and it
 * stores each table in InformationSchemaManager.TableCache under a key made from the connection
 * and the table name. DefaultSchemaProvider is an empty subclass that the reader installs as its
 * Builder.
 */
using System.Collections.Generic;
using System.Linq;
using GarbeNia.Internal;

internal class BulkCommandExecutor : OracleBulkProvider2
{
    /// <summary>
    /// Shortcut overload that writes with the batch context's own connection and active
    /// transaction.
    /// </summary>
    public override void WriteBulk(BulkBatch context)
    {
        WriteBulk(context, context.Context.Connection, context.ActiveTransaction);
    }

    /// <summary>
    /// A null connection falls back to the batch context's connection before the load runs.
    /// </summary>
    public override void WriteBulk(BulkBatch context, System.Data.Common.DbConnection? connection, System.Data.Common.DbTransaction? transaction)
    {
        var bo = context.Operation;

        if (connection == null)
            connection = context.Context.Connection;

        // Loads every column in AllColumns into the operation's table. The reader yields one
        // binding per column, in the same order as the column array.
        ProviderBulkCopyAdapters.LoadDevartOracle(connection, bo.Context.TableName, bo.Context.AllColumns.ToArray(), context.Mappings.CreateDataReader(bo.Context.AllColumns.Select(b => b.Binding), context.Operation.ReaderOptions));
    }

    /// <summary>
    /// RetryCount here is the current attempt number passed back through the retry lambda.
    /// bo.RetryCount is the operation's setting that turns retries on.
    /// </summary>
    public override System.Data.DataTable FillDataTable(System.Data.Common.DbCommand command, GarbeNia.BulkOperation bo, int RetryCount = 0)
    {
        try
        {
            var dataTable = new System.Data.DataTable();
            if (bo.IsLoggingRequired())
                bo.LogCommandExecuting(command);

            using (var dataAdapter = AdapterFactory.CreateDataAdapter())
            {
                dataAdapter.SelectCommand = command;
                dataAdapter.Fill(dataTable);
            }

            if (bo.IsLoggingRequired())
                bo.LogCommandCompleted(command, dataTable.Rows.Count + " rows");

            return dataTable;
        }
        catch (System.Data.Common.DbException ex)
        {
            // Retries only when the operation allows retries and the provider error is judged
            // transient. Otherwise the error is logged and rethrown with its original stack.
            if (bo.RetryCount > 0 && TransientErrorExtensions.IsTransientError(ex) == true)
                return RetryPolicy.Retry<System.Data.DataTable>(bo, RetryCount, ex, i => FillDataTable(command, bo, i));

            if (bo.IsLoggingRequired())
                bo.LogCommandError(ex);
            throw;
        }
    }

    /// <summary>
    /// Has no try/catch, so provider errors reach the caller without being logged here.
    /// </summary>
    public override int ExecuteCommand(System.Data.Common.DbCommand command, GarbeNia.BulkOperation bo, int RetryCount = 0)
    {
        if (bo.IsLoggingRequired())
            bo.LogCommandExecuting(command);

        // ExecuteNonQuery's affected-row count is both returned and logged as text.
        var result = command.ExecuteNonQuery();

        if (bo.IsLoggingRequired())
            bo.LogCommandCompleted(command, result.ToString());

        return result;
    }

    public override void WriteFromReader(BulkBatch context)
    {
        WriteFromReader(context, context.Context.Connection, context.ActiveTransaction);
    }

    /// <summary>
    /// Delete operations send only primary key columns, which is enough to identify the rows. Every
    /// other action sends the temporary-table columns. The target is context.TableName, not the
    /// operation's table name used by WriteBulk. The method returns true whenever the load call
    /// returns without throwing.
    /// </summary>
    public override bool WriteFromReader(BulkBatch context, System.Data.Common.DbConnection? connection, System.Data.Common.DbTransaction? transacation, int RetryCount = 0)
    {
        var bo = context.Operation;
        var columns = bo.ActionType == GarbeNia.BulkOperationActionType.Delete 
                       ? bo.Context.PrimaryKeyColumns 
                       : bo.Context.TemporaryTableColumns;

        if (connection == null)
            connection = context.Context.Connection;

        var source = context.Mappings.CreateDataReader(columns.Select(b => b.Binding), context.Operation.ReaderOptions);

        ProviderBulkCopyAdapters.LoadDevartOracle(connection, context.TableName, columns.ToArray(), source);

        return true;
    }

    /// <summary>
    /// Installs the SQL builder that the base provider uses to generate statements.
    /// </summary>
    public BulkCommandExecutor()
    {
        SqlHelper = new ProviderSqlBuilder();
    }

    /// <summary>
    /// Each call creates a new connection holder bound to the batch's operation.
    /// </summary>
    public override ConnectionHolder CreateConnectionContext(BulkBatch context)
    {
        return new ConnectionInitializer05(context.Operation);
    }
}
internal class SchemaTableReader : SchemaLoader2
{
    /// <summary>
    /// Provider type codes compared against each schema row's ProviderType. Only these names get
    /// their own type-declaration rules below.
    /// </summary>
    private enum OracleDbType
    {
        IntervalDS = 12,
        Raw = 16,
        LongRaw = 18,
        Decimal = 19,
        NVarchar2 = 22,
        TimeStampTZ = 27,
        Varchar2 = 28
    }

    /// <summary>
    /// Same retry-and-log pattern as FillDataTable, but it goes through RetryTransient and returns
    /// an open reader, which the caller must dispose.
    /// </summary>
    public override System.Data.Common.DbDataReader ExecuteReaderWithRetry(System.Data.Common.DbCommand command, System.Data.CommandBehavior commandBehavior, GarbeNia.BulkOperation bo, int RetryCount = 0)
    {
        try
        {
            if (bo.IsLoggingRequired())
                bo.LogCommandExecuting(command);

            var dataReader = command.ExecuteReader(commandBehavior);

            if (bo.IsLoggingRequired())
                bo.LogCommandCompleted(command, "SqlDataReader");

            return dataReader;
        }
        catch (System.Data.Common.DbException ex)
        {
            if (bo.RetryCount > 0 && TransientErrorExtensions.IsTransientError(ex) == true)
                return RetryTransient<System.Data.Common.DbDataReader>(bo, RetryCount, ex, i => ExecuteReaderWithRetry(command, commandBehavior, bo, i));

            if (bo.IsLoggingRequired())
                bo.LogCommandError(ex);

            throw;
        }
    }

    /// <summary>
    /// The reader uses the Oracle executor for commands and DefaultSchemaProvider as its builder.
    /// </summary>
    public SchemaTableReader()
    {
        Executor = new BulkCommandExecutor();
        Builder = new DefaultSchemaProvider();
    }

    /// <summary>
    /// The key is the type's full name, ";", the data source, ".", the database, ".", then the
    /// escaped table name. Two servers holding tables with the same name therefore get separate
    /// cache entries. Each call opens a connection to read those two values.
    /// </summary>
    internal override string BuildCacheKey(string tableName)
    {
        using (var connection = new ConnectionInitializer05(Operation))
        {
            var dbConnection = connection.Connection;
            var parameters = new[] { GetType().FullName, ";", dbConnection.DataSource, ".", dbConnection.Database, ".", EscapeValue(tableName) };

            return string.Concat(parameters);
        }
    }

    internal GarbeNia.Internal.InformationSchema.Table GetTables(bool cache, params string[] tableNames)
    {
        // Names are escaped first, so the cache lookup and the generated SELECT both work from the
        // escaped form.
        tableNames = tableNames.Select(EscapeValue).ToArray();

        // With cache set, only names that have no cache entry are read from the database.
        if (cache)
            tableNames = tableNames.Where(IsNotCached).ToArray();

        // Returns null when no names are given or when every name is already cached. Callers must
        // then read the cached table themselves.
        if (tableNames.Length == 0)
            return null;

        Dictionary<string, GarbeNia.Internal.InformationSchema.Table> dic = new Dictionary<string, GarbeNia.Internal.InformationSchema.Table>();

        using (var connection = new ConnectionInitializer05(Operation))
        {
            var tables = ReadTableSchemas(connection, tableNames);
            // ToDictionary throws if the same escaped name appears twice in the list.
            dic = tables.ToDictionary(i => i.Name);
        }

        foreach (var keyValuePair in dic)
        {
            foreach (var item in keyValuePair.Value.Columns)
            {
                keyValuePair.Value.ColumnsByName.Add(item.Name, item);
                // If the name is already a key in ColumnsByNameInsensitive, the first column keeps
                // that entry. The later column's name is recorded as a duplicate instead of being
                // added.
                if (keyValuePair.Value.ColumnsByNameInsensitive.ContainsKey(item.Name))
                {
                    keyValuePair.Value.DuplicateInsensitiveColumnNames.Add(item.Name);
                    continue;
                }
                keyValuePair.Value.ColumnsByNameInsensitive.Add(item.Name, item);
            }
            if (!Operation.DisableInformationSchemaCache)
            {
                // AddOrUpdate replaces any existing entry, so a fresh read always overwrites older
                // metadata for the same key.
                string key = BuildCacheKey(keyValuePair.Value.Name);
                GarbeNia.InformationSchemaManager.TableCache.AddOrUpdate(key, keyValuePair.Value, (i, h) => keyValuePair.Value);
            }
        }

        // Only one table is returned. When several names were read, the rest reach callers only
        // through the cache, and only if caching is enabled.
        KeyValuePair<string, GarbeNia.Internal.InformationSchema.Table> entry = dic.First();
        return entry.Value;
    }

    internal System.Collections.Generic.List<GarbeNia.Internal.InformationSchema.Table> ReadTableSchemas(ConnectionInitializer05 connection, params string[] tableNames)
    {
        var tables = new System.Collections.Generic.List<GarbeNia.Internal.InformationSchema.Table>();

        foreach (var tableName in tableNames)
        {
            // WHERE 1 = 0 returns no rows but still exposes the column schema. The already-escaped
            // name is placed into the SQL as is.
            var commandText = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);

            using (var command = connection.Connection.CreateCommand())
            {
                // Runs inside the operation's transaction, so the metadata query shares the bulk
                // operation's connection state.
                command.Transaction = Operation.Transaction;
                command.CommandText = commandText;
                // KeyInfo asks the provider to fill key information, which sets IsKey in the
                // schema rows.
                using (var reader = ExecuteReaderWithRetry(command, System.Data.CommandBehavior.KeyInfo, Operation))
                {
                    // Each result set the reader returns adds its own table entry under the same
                    // name.
                    do
                    {
                        var schemaTable = reader.GetSchemaTable_Core();
                        var table = new GarbeNia.Internal.InformationSchema.Table()
                        {
                            Name = tableName
                        };
                        tables.Add(table);

                        foreach (System.Data.DataRow dataRow in schemaTable.Rows)
                        {
                            // Alias is built from the ordinal, so ordinal 3 becomes "COL_3".
                            // EscapedName wraps the raw name in double quotes. An IdentityType of
                            // 1, 2 or 3 marks the column as an identity.
                            var column = new GarbeNia.Internal.InformationSchema.Column()
                            {
                                Alias = "COL_" + System.Convert.ToInt32(dataRow["ColumnOrdinal"]),
                                EscapedName = '"' + dataRow["ColumnName"].ToString() + '"',
                                Name = dataRow["ColumnName"].ToString(),
                                Ordinal = System.Convert.ToInt32(dataRow["ColumnOrdinal"]),
                                Size = System.Convert.ToInt32(dataRow["ColumnSize"]),
                                IsPrimaryKey = System.Convert.ToBoolean(dataRow["IsKey"]),
                                IsIdentity = System.Convert.ToInt32(dataRow["IdentityType"]) == 3 || System.Convert.ToInt32(dataRow["IdentityType"]) == 2 || System.Convert.ToInt32(dataRow["IdentityType"]) == 1,
                                DbType = (int)dataRow["ProviderType"]
                            };
                            var columnLength = System.Convert.ToInt32(dataRow["ColumnSize"]);
                            var dbType = (int)dataRow["ProviderType"];

                            System.Nullable<int> precision = null;
                            System.Nullable<int> scale = null;

                            if (dataRow["NumericPrecision"] != System.DBNull.Value)
                                precision = System.Convert.ToInt32(dataRow["NumericPrecision"]);

                            if (dataRow["NumericScale"] != System.DBNull.Value)
                                scale = System.Convert.ToInt32(dataRow["NumericScale"]);

                            var typeName = dataRow["TypeName"].ToString();

                            // For Decimal with precision 0 and scale 0 or -127, the column size is
                            // used. A size of 22 gives "T(22)", where T is the provider's type
                            // name.
                            if (dbType == (int)OracleDbType.Decimal && ((precision == 0 && scale == 0) || (precision == 0 && scale == -127)))
                            {
                                column.TypeDeclaration = string.Format("{0}({1})", typeName, columnLength);
                            }
                            else if (dbType == (int)OracleDbType.Decimal && (precision != 0 && scale == -127))
                            {
                                // For Decimal with nonzero precision and scale -127, only the
                                // precision is kept; precision 126 gives "T(126)".
                                column.TypeDeclaration = string.Format("{0}({1})", typeName, precision);
                            }
                            else
                            {
                                // Raw, LongRaw, NVarchar2 and Varchar2 all declare their length
                                // from ColumnSize.
                                if (dbType == (int)OracleDbType.Raw)
                                {
                                    column.TypeDeclaration = string.Format("{0}({1})", typeName, columnLength);
                                }
                                else if (dbType == (int)OracleDbType.LongRaw)
                                {
                                    column.TypeDeclaration = string.Format("{0}({1})", typeName, columnLength);
                                }
                                else if (dbType == (int)OracleDbType.NVarchar2)
                                {
                                    column.TypeDeclaration = string.Format("{0}({1})", typeName, columnLength);
                                }
                                else if (dbType == (int)OracleDbType.Varchar2)
                                {
                                    column.TypeDeclaration = string.Format("{0}({1})", typeName, columnLength);
                                }
                                else if (dbType == (int)OracleDbType.TimeStampTZ)
                                {
                                    // The scale becomes the fractional-seconds precision; scale 6
                                    // gives "TIMESTAMP (6) WITH TIME ZONE".
                                    column.TypeDeclaration = string.Format("TIMESTAMP ({0}) WITH TIME ZONE", scale);
                                }
                                else if (dbType == (int)OracleDbType.IntervalDS)
                                {
                                    // Precision fills the day part and scale the seconds part; 2
                                    // and 6 give "INTERVAL DAY (2) TO SECOND (6)".
                                    column.TypeDeclaration = string.Format("INTERVAL DAY ({0}) TO SECOND ({1})", precision, scale);
                                }
                                else if (precision == 0 && scale == 0)
                                {
                                    // Remaining types are declared from precision and scale. 0 and
                                    // 0 give the bare type name, 10 and 0 give "T(10)", and 10 and
                                    // 2 give "T(10, 2)".
                                    column.TypeDeclaration = typeName;
                                }
                                else if (precision != 0 && scale == 0)
                                {
                                    column.TypeDeclaration = string.Format("{0}({1})", typeName, precision);
                                }
                                else if (precision == 0 && scale != 0)
                                {
                                    column.TypeDeclaration = string.Format("{0}({1})", typeName, scale);
                                }
                                else
                                {
                                    column.TypeDeclaration = string.Format("{0}({1}, {2})", typeName, precision, scale);
                                }
                            }

                            // If several columns are flagged as identity, the last one read wins.
                            // Primary keys are appended in schema order.
                            if (column.IsIdentity == true)
                                table.IdentityColumn = column;
                            if (column.IsPrimaryKey == true)
                                table.PrimaryKeys.Add(column);
                            table.Columns.Add(column);
                        }
                    } while (reader.NextResult());
                }
                // This runs after the reader's using block has closed the reader, so the same
                // command can be reused for the sequence query.
                if (tables.Last().IdentityColumn != null)
                {
                    // The sequence query matches all_objects.object_name, so the schema-qualified
                    // name is reduced to its unqualified form first; its schema goes to the owner
                    // filter, and a name without a schema takes the current schema's table first,
                    // as Oracle resolves it.
                    var sequenceName = GetUnqualifiedName(tableName);

                    {
                        var ownerParameter = command.CreateParameter();
                        ownerParameter.ParameterName = "owner";
                        // The owner is the text before the first dot once quotes are removed, so
                        // "\"HR\".\"EMP\"" gives HR. With no dot, DBNull makes nvl match any
                        // owner.
                        ownerParameter.Value = tableName.Contains(".") ? tableName.Replace("\"", "").Split('.')[0] : System.DBNull.Value;
                        command.Parameters.Add(ownerParameter);

                        // Table and column names are embedded as literals with single quotes
                        // doubled. The selected value opens with a quoted owner but leaves the
                        // sequence name's closing quote off, and the next step adds it.
                        command.CommandText = $@"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = '{sequenceName.Replace("'", "''")}'
      and o.owner = nvl(:owner, o.owner)
      and c.owner = o.owner
      and c.table_name = o.object_name
      and c.column_name = '{tables.Last().IdentityColumn.Name.Replace("'", "''")}'
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
order by decode(o.owner, SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA'), 0, 1)
";
                        // ExecuteScalar takes the first row, which the ORDER BY makes the current
                        // schema's match when one exists. For owner HR and sequence S, the result
                        // plus the added quote is "HR"."S".
                        sequenceName = command.ExecuteScalar().ToString() + '"';
                        // Clearing the parameters keeps :owner from being sent with the next
                        // command text on this command.
                        command.Parameters.Clear();
                    }

                    tables.Last().IdentitySequenceName = sequenceName;
                }
                // This is attempted once per table read. Any failure turns the option off for the
                // whole operation instead of failing the schema read.
                if (Operation.UseOracleGlobalSequenceIndexTable)
                {
                    try
                    {
                        command.CommandText = $@"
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
                    catch (System.Exception)
                    {
                        Operation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
        }
        return tables;
    }

    /// <summary>
    /// Passes cache as false, so the current table is always queried and its cache entry refreshed.
    /// </summary>
    internal override GarbeNia.Internal.InformationSchema.Table GetTable()
    {
        return GetTables(false, new string[] { Operation.Context.TableName });
    }

    /// <summary>
    /// Builds the full cache key, which opens a connection for every name checked.
    /// </summary>
    private bool IsNotCached(string tableName)
    {
        return !GarbeNia.InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(tableName));
    }
}
/// <summary>
/// Empty subclass: all behaviour comes from DefaultBulkOperation.
/// </summary>
internal class DefaultSchemaProvider : DefaultBulkOperation
{
    public DefaultSchemaProvider()
    {

    }
}
