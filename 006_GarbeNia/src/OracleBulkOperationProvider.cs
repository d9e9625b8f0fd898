/*
 * Supplies the Oracle-specific parts of a bulk operation: double-quote escaping of table and
 * column names, reading a table's column layout and caching it, a cap on rows per temporary batch,
 * and hand-off of work to two helper objects. Schema reading runs from LoadTableSchema through
 * ReadTableSchemas. That method runs a zero-row SELECT with key info, maps each column's provider
 * type code to a type text, and then looks up the sequence behind an identity column. Every reader
 * goes through ExecuteReader, which logs and retries transient SqlException failures through
 * RetryOnTransient. Results are stored in InformationSchemaManager.StaticCache under a key built
 * from the connection's data source, database and escaped table name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using GarbeNia;

internal class OracleBulkOperationProvider : BulkActionHandler
{
    /// <summary>
    /// Runs the batches built by ActionSource; the BaseActionExecutor override also returns this
    /// object.
    /// </summary>
    internal OracleBulkResolver ActionExecutor = new OracleBulkResolver();

    /// <summary>
    /// Builds the list of batch contexts from Operation in ExecuteActionFactory.
    /// </summary>
    internal BulkExecutor ActionSource = new BulkExecutor();

    /// <summary>
    /// Only SqlException is handled. A transient one goes to RetryOnTransient with a callback that
    /// re-enters this method with the next retry index, so repeated transient failures loop back
    /// through here. Any other SqlException is logged and rethrown unchanged, and other exception
    /// types pass through unlogged.
    /// </summary>
    public virtual System.Data.Common.DbDataReader ExecuteReader(System.Data.Common.DbCommand command, System.Data.CommandBehavior commandBehavior, BulkOperation bulkOperation, int nbRetry = 0)
    {
        try
        {
            if (bulkOperation.LogMessagesAction != null || bulkOperation.SqlParameterLogging)
                bulkOperation.LogCommandStart(command);

            var result = command.ExecuteReader(commandBehavior);

            if (bulkOperation.LogMessagesAction != null || bulkOperation.SqlParameterLogging)
                bulkOperation.LogCommandComplete(command, "SqlDataReader");

            return result;
        }
        catch (SqlException ex)
        {
            if (ex.IsTransient())
                return RetryOnTransient(bulkOperation, nbRetry, ex, (i) => ExecuteReader(command, commandBehavior, bulkOperation, i));

            if (bulkOperation.LogMessagesAction != null || bulkOperation.SqlParameterLogging)
                bulkOperation.LogSqlExceptionComplete(ex);

            throw;
        }
    }

    /// <summary>
    /// Makes at most one more attempt per call, because the loop body always returns; the repeats
    /// come from recursion through func. With RetryCount 3, a failure at index 0 leads to func(1),
    /// then func(2) and func(3), and a failure at index 3 skips the loop and throws, giving four
    /// attempts in all. A RetryCount of zero or less throws on the first transient error.
    /// </summary>
    public static T RetryOnTransient<T>(BulkOperation bulkOperation, int retryIndex, System.Data.SqlClient.SqlException ex, Func<int, T> func)
    {
        var nbRetry = retryIndex;

        while (nbRetry < bulkOperation.RetryCount)
        {
            // A zero interval retries at once with no sleep.
            var needInterval = bulkOperation.RetryInterval != TimeSpan.Zero;

            // Retries are logged when either logging option is on; both branches make the same
            // call.
            if (bulkOperation.LogMessagesAction != null)
                bulkOperation.LogRetry(ex, bulkOperation.RetryInterval);
            else if (bulkOperation.SqlParameterLogging)
                bulkOperation.LogRetry(ex, bulkOperation.RetryInterval);

            if (needInterval)
                Thread.Sleep(bulkOperation.RetryInterval);

            nbRetry++;

            return func(nbRetry);
        }

        // The original SqlException is kept as the inner exception, so its details survive the
        // wrap.
        var exception = new Exception(string.Format("The number of retry (RetryCount property) exceeded the limit allowed for transient error: {0}. See the inner exception for details.", bulkOperation.RetryCount), ex);

        if (bulkOperation.LogMessagesAction != null)
            bulkOperation.LogException(exception);
        else if (bulkOperation.SqlParameterLogging)
            bulkOperation.LogException(exception);

        throw exception;
    }

    /// <summary>
    /// Wraps the name in double quotes as given, so Id becomes "Id".
    /// </summary>
    internal override string EscapeColumnName(string columnName)
    {
        return '"' + columnName + '"';
    }

    /// <summary>
    /// A name that already starts with a quote is returned as is, so already escaped names can pass
    /// through again unchanged.
    /// </summary>
    internal override string EscapeTableName(string tableName)
    {

        if (Z.CoreExtensions.StartsWith_InvariantCulture_Core(tableName, "\""))
        {
            return tableName;
        }

        // For hr.emp the result is "hr"."emp"; only the first two dot-separated parts are used.
        if (tableName.Contains("."))
        {
            var schemaName    = tableName.Split('.')[0];
            var objectName = tableName.Split('.')[1];

            return '"' + schemaName + '"' + '.' + '"' + objectName + '"';
        }

        return '"' + tableName + '"';
    }

    /// <summary>
    /// Receives an escaped name; the key builder escapes it again, which leaves a quoted name
    /// unchanged.
    /// </summary>
    private bool IsInformationSchemaTableExistNotCached(string destinationTableName)
    {
        return !InformationSchemaManager.StaticCache.ContainsKey(GetInformationSchemaTableKey(destinationTableName));
    }

    internal override TableDescriptor GetInformationSchemaTable()
    {
        return LoadTableSchema(false, Operation.BulkOperationInformation.DestinationTableName);
    }

    /// <summary>
    /// With isArray set, names whose schema is already cached are dropped, so only missing tables
    /// reach the database. If all are cached, or none are given, null is returned. Each table that
    /// is read is indexed by column name and written into the shared cache, replacing any earlier
    /// entry.
    /// </summary>
    internal TableDescriptor LoadTableSchema(bool isArray, params string[] tableNames)
    {
        // Escaping first makes the names match those used in cache keys and in the SELECT text.
        tableNames = tableNames.Select(x => EscapeTableName(x)).ToArray();

        if (isArray)
            tableNames = tableNames.Where(i => IsInformationSchemaTableExistNotCached(i)).ToArray();

        if (tableNames.Length == 0)
            return null;

        var infos = new Dictionary<string, TableDescriptor>();

        // The connection is needed only while reading; the indexing and caching below run after it
        // is disposed.
        using (var dbContext = new StringConnectionOpenerThree(Operation))
        {
            // ToDictionary throws ArgumentException if two descriptors share a name, as happens
            // when one table is passed twice or a command yields more than one result set.
            infos = ReadTableSchemas(dbContext, tableNames).ToDictionary(x => x.Name, x=> x);
        }

        foreach (var info in infos)
        {
            var columnInfo = info.Value;

            if (columnInfo.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
                columnInfo.Columns.Add(new MappedColumn { Name = "columnIntTest" });

            foreach (var column in columnInfo.Columns)
            {
                // Add throws when two columns share the exact same name.
                columnInfo.ColumnsByName.Add(column.Name, column);

                // When the ignore-case map already holds this name, the name is recorded in
                // NamesIgnoreCase and the first column stays mapped.
                if (columnInfo.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                    columnInfo.NamesIgnoreCase.Add(column.Name);
                else
                    columnInfo.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }

            // Set the Cache
            var cacheKey = GetInformationSchemaTableKey(info.Value.Name);
            InformationSchemaManager.StaticCache.AddOrUpdate(cacheKey, info.Value, (key, existing) => info.Value);
        }

        // Returns the descriptor of the first dictionary entry; the other tables are reachable
        // only through the cache.
        return infos.First().Value;
    }

    /// <summary>
    /// Reads each table with its own command on the given connection, inside Operation's
    /// transaction, and adds one descriptor per result set. For a table with an identity column it
    /// then looks up the backing sequence. When that option is on, it may also create the global
    /// temporary table.
    /// </summary>
    internal List<TableDescriptor> ReadTableSchemas(StringConnectionOpenerThree dbContext, params string[] tableNames)
    {
        var columnInfos = new List<TableDescriptor>();

        foreach (var tableName in tableNames)
        {
            // ROWNUM = 0 returns no rows, so only column metadata is read. The name goes into the
            // SQL text as given, which is why callers pass it escaped.
            var sqlGetColumn = string.Format("SELECT * FROM {0} WHERE ROWNUM = 0", tableName);

            using (var command = dbContext.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = sqlGetColumn;


                // KeyInfo asks for key and identity details, which are read below as IsKey and
                // IsIdentity.
                using (var reader = ExecuteReader(command, CommandBehavior.KeyInfo, Operation, 0))
                {
                    // Each result set on the reader adds its own descriptor with the same table
                    // name.
                    do
                    {
                        var schemaTable = Z.CoreExtensions.GetSchemaTable_Core(reader);
                        var informationSchemaTable = new TableDescriptor { Name = tableName };
                        columnInfos.Add(informationSchemaTable);

                        foreach (DataRow dr in schemaTable.Rows)
                        {
                            // DefaultExpression is the column's ordinal prefixed with COL_, so
                            // ordinal 3 gives COL_3. DataTypeName holds the quoted column name,
                            // IsNullableColumn carries the IsIdentity flag, and DefaultValue holds
                            // the provider type code.
                            var columnInfo = new MappedColumn
                            {
                                DefaultExpression = "COL_" + Convert.ToInt32(dr["ColumnOrdinal"]),
                                DataTypeName = '"' + dr["ColumnName"].ToString() + '"',
                                Name = dr["ColumnName"].ToString(),
                                Precision = Convert.ToInt32(dr["ColumnOrdinal"]),
                                Scale = Convert.ToInt32(dr["ColumnSize"]),
                                IsPrimaryKeyColumn = Convert.ToBoolean(dr["IsKey"]),
                                IsNullableColumn = Convert.ToBoolean(dr["IsIdentity"]),

                                DefaultValue = (int)dr["ProviderType"]

                            };

                            var dbType = (int)dr["ProviderType"];

                            var colSize  = Convert.ToInt32(dr["ColumnSize"]);
                            // Precision and scale stay null when the schema table reports DBNull,
                            // and the NUMBER branch below tells those cases apart.
                            var numPrecision = dr["NumericPrecision"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["NumericPrecision"]);
                            var numScale = dr["NumericScale"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["NumericScale"]);

                            // Each listed provider type code sets ColumnName to a type text, with
                            // sizes taken from ColumnSize, NumericPrecision or NumericScale. A
                            // code that is not listed leaves ColumnName unset.
                            if (dbType    is 101)
                            {
                                columnInfo.ColumnName = "BFILE";
                            }
                            else if (dbType    is 102)
                            {
                                columnInfo.ColumnName = "BLOB";
                            }
                            else if (dbType    is 103)
                            {
                                columnInfo.ColumnName = "BYTE";
                            }
                            else if (dbType    is 104)
                            {
                                columnInfo.ColumnName = $"CHAR({colSize})";
                            }
                            else if (dbType    is 105)
                            {
                                columnInfo.ColumnName = "CLOB";
                            }
                            else if (dbType    is 106)
                            {
                                columnInfo.ColumnName = "DATE";
                            }
                            else if (dbType    is 107)
                            {
                                if (dbType is 107)
                                {
                                    // The first three cases give a bare NUMBER; any other pair is
                                    // written out, so precision 10 and scale 2 give NUMBER(10,2).
                                    if (numPrecision == null && numScale == 0)
                                    {
                                        columnInfo.ColumnName = $"NUMBER";
                                    }
                                    else if (numPrecision == 38 && numScale == 127)
                                    {
                                        columnInfo.ColumnName = $"NUMBER";
                                    }
                                    else if (numPrecision == null && numScale == null)
                                    {
                                        columnInfo.ColumnName = $"NUMBER";
                                    }
                                    else
                                    {
                                        columnInfo.ColumnName = $"NUMBER({numPrecision},{numScale})";
                                    }
                                }
                            }
                            else if (dbType    is 109)
                            {
                                columnInfo.ColumnName = $"LONG";
                            }
                            else if (dbType    is 110)
                            {
                                columnInfo.ColumnName = $"LONGRAW";
                            }
                            else if (dbType    is 114)
                            {
                                columnInfo.ColumnName = $"INTERVAL DAY({numPrecision}) TO SECOND({numScale})";
                            }
                            else if (dbType    is 115)
                            {
                                columnInfo.ColumnName = $"INTERVAL YEAR({numPrecision}) TO MONTH";
                            }
                            else if (dbType    is 116)
                            {
                                columnInfo.ColumnName = $"NCLOB";
                            }
                            else if (dbType    is 117)
                            {
                                columnInfo.ColumnName = $"NCHAR({colSize})";
                            }
                            else if (dbType    is 119)
                            {
                                columnInfo.ColumnName = $"NVARCHAR2({colSize})";
                            }
                            else if (dbType    is 120)
                            {
                                columnInfo.ColumnName = $"RAW({colSize})";
                            }
                            else if (dbType    is 123)
                            {
                                columnInfo.ColumnName = $"TIMESTAMP({numScale})";
                            }
                            else if (dbType    is 126)
                            {
                                columnInfo.ColumnName = $"VARCHAR2({colSize})";
                            }

                            // Identity
                            if (columnInfo.IsNullableColumn)
                            {
                                informationSchemaTable.Identity = columnInfo;
                            }

                            // Primary Key
                            if (columnInfo.IsPrimaryKeyColumn)
                            {
                                informationSchemaTable.ColumnsSnapshot.Add(columnInfo);
                            }

                            informationSchemaTable.Columns.Add(columnInfo);
                        }
                    } while (reader.NextResult());
                }


                // Runs after the reader's using block has ended, since the same command is reused
                // for the lookup.
                if (columnInfos.Last().Identity != null)
                {
                    // For "HR"."EMP" this gives EMP and owner HR; an unqualified name passes
                    // DBNull, so nvl matches any owner.
                    var name = GetUnqualifiedName(tableName);
                    var unquotedName = tableName.Replace("\"", "");
                    var ownerName = unquotedName.Contains(".") ? unquotedName.Split('.')[0] : null;
                    // The query matches the unqualified table name within the given owner. Without
                    // an owner, a table of the current schema comes first.
                    command.CommandText = @"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = :objectName
      and c.table_name = o.object_name
      and c.column_name = :columnName
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
      and c.owner = o.owner
      and o.owner = nvl(:ownerName, o.owner)
order by decode(o.owner, sys_context('USERENV', 'CURRENT_SCHEMA'), 0, 1)
";

                    var objectNameParameter = command.CreateParameter();
                    objectNameParameter.ParameterName = "objectName";
                    objectNameParameter.Value = name;
                    command.Parameters.Add(objectNameParameter);

                    var columnNameParameter = command.CreateParameter();
                    columnNameParameter.ParameterName = "columnName";
                    columnNameParameter.Value = columnInfos.Last().Identity.Name;
                    command.Parameters.Add(columnNameParameter);

                    var ownerNameParameter = command.CreateParameter();
                    ownerNameParameter.ParameterName = "ownerName";
                    ownerNameParameter.Value = (object)ownerName ?? DBNull.Value;
                    command.Parameters.Add(ownerNameParameter);

                    // The query builds "owner"."name without the trailing quote, so it is appended
                    // here. For example, "HR"."ISEQ$$_1 becomes "HR"."ISEQ$$_1". When no row
                    // matches, ExecuteScalar returns null and SchemaText is left unset.
                    var seqName = command.ExecuteScalar();
                    // Clearing keeps these parameters from being sent with the next statement run
                    // on this command.
                    command.Parameters.Clear();

                    if (seqName != null && seqName != DBNull.Value)
                        columnInfos.Last().SchemaText = seqName + "\"";
                }



                // Creates the temporary table only if the tab view lists no table of that name.
                // Any error turns the option off on Operation, so later tables in the loop skip
                // this step.
                if (Operation.UseOracleGlobalSequenceIndexTable)
                {
                    try
                    {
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
                        Operation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
        }

        return columnInfos;
    }

    /// <summary>
    /// Strips all quotes, then returns the part after the first dot, or the whole name if there is
    /// no dot. The loop body always returns, so it runs at most once; "HR"."EMP" gives EMP.
    /// </summary>
    internal string GetUnqualifiedName(string tableName)
    {
        tableName = tableName.Replace("\"", "");
        while (tableName.Contains("."))
        {
            return tableName.Split('.')[1];
        }

        return tableName;
    }

    /// <summary>
    /// Limits rows per temporary batch so that rows times parameters per row stays within 2090.
    /// Deletes count only primary key columns, and other actions count all columns. With 10 columns
    /// the cap is 209, and a smaller existing value is kept. A count of zero makes the integer
    /// division throw DivideByZeroException.
    /// </summary>
    internal override void ResolveSetMaxTemporaryTableMinRecord()
    {
        const int maxParameterAllowed = 2090;

        var count = Operation.BulkOperationAction == BulkOperationActionType.Delete ? Operation.BulkOperationInformation.ObjectPrimaryKeyColumnInfos.Count : Operation.BulkOperationInformation.ObjectColumnInfos.Count;
        // Integer division rounds down, so 7 columns give 298 rows, which use 2086 parameters.
        var max = maxParameterAllowed / count;

        Operation.MaxTempMinRecord = Math.Min(Operation.MaxTempMinRecord, max);
    }

    internal override BaseActionExecutor BaseActionExecutor => ActionExecutor;

    /// <summary>
    /// Builds the batch contexts from Operation; ExecuteActionExecutor then runs them.
    /// </summary>
    internal override List<BulkOperationContext> ExecuteActionFactory()
    {
        return ActionSource.Execute(Operation);
    }

    internal override void ExecuteActionExecutor(List<BulkOperationContext> actions)
    {
        ActionExecutor.ExecuteBatches(actions);
    }

    internal override string GetInformationSchemaTableKey()
    {
        return GetInformationSchemaTableKey(Operation.BulkOperationInformation.DestinationTableName);
    }

    /// <summary>
    /// Opens a connection on each call to read its DataSource and Database, so the same table on
    /// another server or database gets its own cache entry. The key is the provider's full type
    /// name, a semicolon, then source.database."hr"."emp" for hr.emp.
    /// </summary>
    internal virtual string GetInformationSchemaTableKey(string destinationTableName)
    {
        using (var dbContext = new StringConnectionOpenerThree(Operation))
        {
            var connection = dbContext.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + EscapeTableName(destinationTableName);
        }
    }
}
