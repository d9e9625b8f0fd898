/*
 * Describes database tables for bulk operations and limits the batch size by parameter count.
 * LoadTables quotes the requested names, skips names already in the shared table cache if asked,
 * and reads each table's columns through ReadTableColumns on one opened connection. It then builds
 * the name lookups and stores each table in InformationSchemaManager.TableCache under a key from
 * BuildConnectionKey. Reads go through ExecuteReaderWithRetry, which retries transient DbException
 * failures through RetryOrThrow. Column mapping work is passed to RowReader and RowWriter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class BulkSchemaProvider : SubsetOperationBase
{
    /// <summary>
    /// Provider type codes compared with the ProviderType value of each schema row in
    /// ReadTableColumns; codes not listed here leave a column's TypeDefinition unset.
    /// </summary>
    private const int OracleBFile = 101;
    private const int OracleBlob = 102;
    private const int OracleByte = 103;
    private const int OracleChar = 104;
    private const int OracleClob = 105;
    private const int OracleDate = 106;
    private const int OracleDecimal = 107;
    private const int OracleLong = 109;
    private const int OracleLongRaw = 110;
    private const int OracleIntervalDayToSecond = 114;
    private const int OracleIntervalYearToMonth = 115;
    private const int OracleNClob = 116;
    private const int OracleNChar = 117;
    private const int OracleNVarchar2 = 119;
    private const int OracleRaw = 120;
    private const int OracleTimeStamp = 123;
    private const int OracleVarchar2 = 126;

    /// <summary>
    /// Returned by TargetContext and given the column mappings in SetSubsetColumns.
    /// </summary>
    internal OracleBulkSynchronizer RowWriter = new OracleBulkSynchronizer();

    /// <summary>
    /// Produces the column mappings returned by GetSubsetColumns.
    /// </summary>
    internal DefaultBulkExecutor RowReader = new DefaultBulkExecutor();

    /// <summary>
    /// retryCount is the number of retries already made; callers start at 0 and RetryOrThrow passes
    /// the increased count back through the lambda.
    /// </summary>
    public virtual DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior behavior, BulkOperation operation, int retryCount = 0)
    {
        try
        {
            if (operation.IsLoggingEnabled())
            {
                operation.LogCommandExecuting(command);
            }

            var reader = command.ExecuteReader(behavior);

            if (operation.IsLoggingEnabled())
            {
                operation.LogCommandExecuted(command, "SqlDataReader");
            }

            return reader;
        }
        catch (DbException exception)
        {
            // Only transient errors are retried, and only when the operation allows retries;
            // anything else is logged and rethrown with its original stack trace.
            if (DbExceptionExtensions.IsTransientDbError(exception) && operation.RetryCount > 0)
            {
                return RetryOrThrow(operation, retryCount, exception, r => ExecuteReaderWithRetry(command, behavior, operation, r));
            }

            if (operation.IsLoggingEnabled())
            {
                operation.LogError(exception);
            }

            throw;
        }
    }

    /// <summary>
    /// With RetryCount 3, a call failing at retryCount 0 is retried with 1, 2 and 3; when the
    /// attempt made with 3 fails, 3 &lt; 3 is false, so the error is wrapped. That makes four
    /// attempts in all.
    /// </summary>
    public static T0 RetryOrThrow<T0>(BulkOperation operation, int retryCount, DbException exception, Func<int, T0> retry)
    {
        if (retryCount < operation.RetryCount)
        {
            // A zero interval retries at once, but the retry is still logged.
            if (operation.RetryInterval != default(TimeSpan))
            {
                if (operation.IsLoggingEnabled())
                {
                    operation.LogRetry(exception, operation.RetryInterval);
                }

                Thread.Sleep(operation.RetryInterval);
            }
            else
            {
                if (operation.IsLoggingEnabled())
                {
                    operation.LogRetry(exception, operation.RetryInterval);
                }
            }

            retryCount++;
            return retry(retryCount);
        }

        // The transient DbException is kept as the inner exception so its details survive the
        // wrap.
        var retryException = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", operation.RetryCount), exception);

        if (operation.IsLoggingEnabled())
        {
            operation.LogError(retryException);
        }

        throw retryException;
    }

    /// <summary>
    /// Wraps the identifier in double quotes without changing its text, e.g. EMP becomes "EMP".
    /// </summary>
    internal override string FormatSubsetValue(string identifier)
    {
        return "\"" + identifier + "\"";
    }

    /// <summary>
    /// Names starting with a double quote are taken as already quoted and returned unchanged.
    /// </summary>
    internal override string UnwrapSubsetName(string tableName)
    {
        if (tableName.StartsWith_InvariantCulture_Core("\""))
        {
            return tableName;
        }

        // hr.emp becomes "hr"."emp" by quoting the parts before and after the first dot
        // separately.
        if (tableName.Contains("."))
        {
            string schemaName = tableName.Split('.', StringSplitOptions.None)[0];
            string name = tableName.Split('.', StringSplitOptions.None)[1];
            return "\"" + schemaName + "\".\"" + name + "\"";
        }

        // Without a dot, emp becomes "emp".
        return "\"" + tableName + "\"";
    }

    /// <summary>
    /// Returns a single Table even when several names are given, but every loaded table is put in
    /// the cache. Returns null when nothing is left to load.
    /// </summary>
    internal Table LoadTables(bool filterCachedTable, params string[] tableNames)
    {
        // Names are quoted first, so the filter and the cache keys see the same form as
        // BuildConnectionKey.
        tableNames = tableNames.Select(UnwrapSubsetName).ToArray();

        if (filterCachedTable)
        {
            // IsTableNotCached builds a key for each name, which opens a connection for each one.
            tableNames = tableNames.Where(IsTableNotCached).ToArray();
        }

        if (tableNames.Length == 0)
        {
            return null;
        }

        Dictionary<string, Table> tableCached = new Dictionary<string, Table>();

        using (var connectionOpener = new ProviderConnectionOpener(CurrentOperation))
        {
            List<Table> tables = ReadTableColumns(connectionOpener, tableNames);
            // Keyed by the quoted name; two requested names that quote to the same text make
            // ToDictionary throw.
            tableCached = tables.ToDictionary(x => x.Name);
        }

        foreach (var keyValuePair in tableCached)
        {
            var sqlTable = keyValuePair.Value;

            foreach (var column in sqlTable.Columns)
            {
                // Every column goes into ColumnsByName. A name already in ColumnsByNameInsensitive
                // goes to DuplicateNames instead of being added there a second time.
                sqlTable.ColumnsByName.Add(column.Name, column);

                if (sqlTable.ColumnsByNameInsensitive.ContainsKey(column.Name))
                {
                    sqlTable.DuplicateNames.Add(column.Name);
                }
                else
                {
                    sqlTable.ColumnsByNameInsensitive.Add(column.Name, column);
                }
            }

            // The update delegate replaces any existing entry, so a reload overwrites an older
            // description of the table.
            if (!CurrentOperation.DisableInformationSchemaCache)
            {
                string cacheKey = BuildConnectionKey(sqlTable.Name);
                InformationSchemaManager.TableCache.AddOrUpdate(cacheKey, sqlTable, (_, existing) => sqlTable);
            }
        }

        return tableCached.First().Value;
    }

    /// <summary>
    /// Runs an empty query per table on the given connection and builds one Table per result set
    /// from the reader's schema. It also looks up the identity column's sequence and can create the
    /// global temporary table.
    /// </summary>
    internal List<Table> ReadTableColumns(ProviderConnectionOpener connectionOpener, params string[] tableNames)
    {
        Column tableColumn = null;
        int dbTypeEnumValue = 0, size = 0;
        string identityIseq = null;
        List<Table> sqlTables = new List<Table>();

        foreach (var tableName in tableNames)
        {
            // WHERE 1 = 0 returns no rows. The query runs only so the reader can return the column
            // schema.
            string sql = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);

            using (DbCommand cmd = connectionOpener.Connection.CreateCommand())
            {
                // The command joins the operation's transaction so the metadata query runs inside
                // it.
                cmd.Transaction = CurrentOperation.Transaction;
                cmd.CommandText = sql;

                Table sqlTable = null;

                // KeyInfo asks the provider to fill IsKey and the other key columns of the schema
                // table, which set IsPrimaryKey and IsIdentity below.
                using (DbDataReader reader = ExecuteReaderWithRetry(cmd, CommandBehavior.KeyInfo, CurrentOperation, 0))
                {
                    // Each result set adds a new Table with the same name; sqlTable ends as the
                    // last one, and the identity lookup below uses it.
                    do
                    {
                        DataTable schemaTable = reader.GetSchemaTable_Core();
                        sqlTable = new Table { Name = tableName };
                        sqlTables.Add(sqlTable);

                        foreach (DataRow schemaRow in schemaTable.Rows)
                        {
                            // Alias comes from the ordinal, e.g. ordinal 3 gives COL_3, and
                            // EscapedName quotes the column name as the database returned it.
                            tableColumn = new Column
                            {
                                Alias = "COL_" + Convert.ToInt32(schemaRow["ColumnOrdinal"]),
                                EscapedName = "\"" + schemaRow["ColumnName"] + "\"",
                                Name = schemaRow["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(schemaRow["ColumnOrdinal"]),
                                Size = Convert.ToInt32(schemaRow["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(schemaRow["IsKey"]),
                                IsIdentity = Convert.ToBoolean(schemaRow["IsIdentity"]),
                                DbType = (int)schemaRow["ProviderType"]
                            };

                            size = Convert.ToInt32(schemaRow["ColumnSize"]);
                            dbTypeEnumValue = (int)schemaRow["ProviderType"];

                            // DBNull precision or scale becomes null so the type text below can
                            // tell an unconstrained number from a sized one.
                            int? numericPrecision = schemaRow["NumericPrecision"] == DBNull.Value ? null : Convert.ToInt32(schemaRow["NumericPrecision"]);
                            int? numericScale = schemaRow["NumericScale"] != DBNull.Value ? Convert.ToInt32(schemaRow["NumericScale"]) : null;

                            switch (dbTypeEnumValue)
                            {
                                case OracleBFile:
                                    tableColumn.TypeDefinition = "BFILE";
                                    break;
                                case OracleBlob:
                                    tableColumn.TypeDefinition = "BLOB";
                                    break;
                                case OracleByte:
                                    tableColumn.TypeDefinition = "BYTE";
                                    break;
                                case OracleChar:
                                    tableColumn.TypeDefinition = "CHAR(" + size + ")";
                                    break;
                                case OracleClob:
                                    tableColumn.TypeDefinition = "CLOB";
                                    break;
                                case OracleDate:
                                    tableColumn.TypeDefinition = "DATE";
                                    break;
                                case OracleDecimal:
                                    // Unconstrained cases all give plain NUMBER: no precision with
                                    // scale 0 or no scale, or precision 38 with scale 127.
                                    // Precision 10 with scale 2 gives NUMBER(10,2).
                                    if (numericPrecision == null && numericScale == 0)
                                    {
                                        tableColumn.TypeDefinition = "NUMBER";
                                    }
                                    else if (numericPrecision == null && numericScale == null)
                                    {
                                        tableColumn.TypeDefinition = "NUMBER";
                                    }
                                    else if (numericPrecision == 38 && numericScale == 127)
                                    {
                                        tableColumn.TypeDefinition = "NUMBER";
                                    }
                                    else
                                    {
                                        tableColumn.TypeDefinition = "NUMBER(" + numericPrecision + "," + numericScale + ")";
                                    }
                                    break;
                                case OracleLong:
                                    tableColumn.TypeDefinition = "LONG";
                                    break;
                                case OracleLongRaw:
                                    tableColumn.TypeDefinition = "LONGRAW";
                                    break;
                                case OracleIntervalDayToSecond:
                                    // The day and second field precisions come from
                                    // NumericPrecision and NumericScale, e.g. 2 and 6 give
                                    // INTERVAL DAY(2) TO SECOND(6).
                                    tableColumn.TypeDefinition = string.Format("INTERVAL DAY({0}) TO SECOND({1})", numericPrecision, numericScale);
                                    break;
                                case OracleIntervalYearToMonth:
                                    tableColumn.TypeDefinition = string.Format("INTERVAL YEAR({0}) TO MONTH", numericPrecision);
                                    break;
                                case OracleNClob:
                                    tableColumn.TypeDefinition = "NCLOB";
                                    break;
                                case OracleNChar:
                                    tableColumn.TypeDefinition = "NCHAR(" + size + ")";
                                    break;
                                case OracleNVarchar2:
                                    tableColumn.TypeDefinition = "NVARCHAR2(" + size + ")";
                                    break;
                                case OracleRaw:
                                    tableColumn.TypeDefinition = "RAW(" + size + ")";
                                    break;
                                case OracleTimeStamp:
                                    // Fractional second digits come from NumericScale, e.g. 6
                                    // gives TIMESTAMP(6).
                                    tableColumn.TypeDefinition = "TIMESTAMP(" + numericScale + ")";
                                    break;
                                case OracleVarchar2:
                                    tableColumn.TypeDefinition = "VARCHAR2(" + size + ")";
                                    break;
                            }

                            // If several columns are flagged as identity, the last one read is
                            // kept.
                            if (tableColumn.IsIdentity)
                            {
                                sqlTable.IdentityColumn = tableColumn;
                            }

                            if (tableColumn.IsPrimaryKey)
                            {
                                sqlTable.PrimaryKeys.Add(tableColumn);
                            }

                            sqlTable.Columns.Add(tableColumn);
                        }
                    } while (reader.NextResult());
                }

                // The sequence lookup reuses the same command, so its text and parameters are
                // replaced here and cleared afterwards.
                if (sqlTable.IdentityColumn != null)
                {
                    string unqualifiedName = GetUnqualifiedName(tableName);
                    // A name without a schema takes the current schema's table first, as Oracle
                    // resolves it.
                    var ownerParameter = cmd.CreateParameter();
                    ownerParameter.ParameterName = "owner";
                    // "HR"."EMP" has its quotes removed and becomes HR.EMP, so the owner parameter
                    // is HR.
                    ownerParameter.Value = tableName.Contains(".") ? tableName.Replace("\"", "").Split('.')[0] : DBNull.Value;
                    cmd.Parameters.Add(ownerParameter);

                    // Both names are embedded as literals with single quotes doubled; the owner
                    // comes from the qualified name as a parameter.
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
", unqualifiedName.Replace("'", "''"), sqlTable.IdentityColumn.Name.Replace("'", "''"));

                    // The query returns the sequence name with its closing quote missing, e.g.
                    // "HR"."ISEQ; adding the quote gives "HR"."ISEQ".
                    identityIseq = cmd.ExecuteScalar().ToString() + "\"";
                    // Clearing the parameters keeps the owner binding off the next command run on
                    // this cmd.
                    cmd.Parameters.Clear();
                    sqlTable.FullSequenceIdentityName = identityIseq;
                }

                // The PL/SQL block creates the session table only when the count for its name is
                // zero, so repeated runs leave an existing table alone.
                if (CurrentOperation.UseOracleGlobalSequenceIndexTable)
                {
                    try
                    {
                        cmd.CommandText = "\r\ndeclare n number(10);\r\n\r\nbegin\r\n   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';\r\n\r\n   if (n = 0) then \r\n      execute immediate \r\n      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';\r\n   end if;\r\nend;\r\n";
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Any failure turns the option off for the rest of the operation instead
                        // of stopping the schema load.
                        CurrentOperation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
        }

        return sqlTables;
    }

    internal override Table GetSubsetTable()
    {
        // Loads the target table every time; the cache is not checked first but is updated
        // afterwards.
        return LoadTables(false, CurrentOperation.Context.TargetName);
    }

    internal override void Run()
    {
        // Batch size is capped so rows times columns stays within 2090 parameters. With 10 columns
        // the cap is 209, so a BatchSize of 500 drops to 209 and one of 100 stays at 100.
        int oracleParamMaxCount = 2090;
        // Delete counts ReorderedColumns, while other action types count AddedColumns.
        int columnCount = CurrentOperation.ActionType == BulkOperationActionType.Delete ? CurrentOperation.Context.ReorderedColumns.Count : CurrentOperation.Context.AddedColumns.Count;
        int maxBatchSizeFromOracleParams = oracleParamMaxCount / columnCount;
        CurrentOperation.Context.BatchSize = Math.Min(CurrentOperation.Context.BatchSize, maxBatchSizeFromOracleParams);
    }

    /// <summary>
    /// Removes all double quotes and keeps the part after the dot: "HR"."EMP" gives EMP, and EMP
    /// stays EMP.
    /// </summary>
    internal string GetUnqualifiedName(string name)
    {
        name = name.Replace("\"", "");

        if (!name.Contains("."))
        {
            return name;
        }

        return name.Split('.', StringSplitOptions.None)[1];
    }

    internal override BulkExecutor TargetContext
    {
        get
        {
            return RowWriter;
        }
    }

    internal override List<BulkContext> GetSubsetColumns()
    {
        return RowReader.Execute(CurrentOperation);
    }

    internal override void SetSubsetColumns(List<BulkContext> columnMappings)
    {
        RowWriter.Execute(columnMappings);
    }

    internal override string GetSubsetName()
    {
        return BuildConnectionKey(CurrentOperation.Context.TargetName);
    }

    /// <summary>
    /// The key joins the runtime type name with the connection's data source, database and quoted
    /// table name, e.g. BulkSchemaProvider;SRV.ORCL."HR"."EMP". The same table on another server or
    /// database gets its own entry.
    /// </summary>
    internal virtual string BuildConnectionKey(string tableName)
    {
        // A connection is opened just to read DataSource and Database.
        using (var connectionOpener = new ProviderConnectionOpener(CurrentOperation))
        {
            DbConnection connection = connectionOpener.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + UnwrapSubsetName(tableName);
        }
    }

    /// <summary>
    /// Trims the source and quotes it unless it already starts with a quote, then adds the value
    /// unchanged: " hr " and X give "hr".X.
    /// </summary>
    internal override string ComposeSubsetName(string source, string value)
    {
        source = source.Trim();
        return (source.StartsWith_InvariantCulture_Core("\"") ? source : "\"" + source + "\"") + "." + value;
    }

    /// <summary>
    /// The name is passed to BuildConnectionKey, which quotes it again, so the key is the same one
    /// LoadTables stores under.
    /// </summary>
    private bool IsTableNotCached(string tableName)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(BuildConnectionKey(tableName));
    }
}
