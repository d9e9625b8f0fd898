/*
 * Describes the destination tables of an Oracle bulk operation and connects the operation to its
 * read and write executors. LoadTables quotes the requested names, opens a connection through
 * BackupConnectionInitializer and hands the names to ReadTableSchemas. ReadTableSchemas runs a
 * row-less query per table and turns the provider's schema table into Table and Column objects,
 * adding Oracle type text, primary keys and an identity sequence name. LoadTables then indexes the
 * columns by name and stores each table in InformationSchemaManager.TableCache under a key from
 * BuildCacheKey, unless the operation disables that cache. Reads go through
 * ExecuteReaderWithRetry, which retries transient DbExceptions by recursing through
 * RetryAfterTransientError.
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

/// <summary>
/// Fills in the SubsetBulkOperation members with Oracle quoting rules, schema loading and cache
/// keys. The Operation used throughout is inherited.
/// </summary>
internal class OracleBulkProvider : SubsetBulkOperation
{
    /// <summary>
    /// Dialect returns this same instance, and SetSubsetItems hands it the items to write.
    /// </summary>
    internal OracleBulkProvider3 WriteExecutor = new OracleBulkProvider3();
    /// <summary>
    /// GetSubsetItems passes it the whole Operation and returns its result.
    /// </summary>
    internal BulkOperationExecutor ReadExecutor = new BulkOperationExecutor();

    /// <summary>
    /// retryIndex counts the retries already made, and callers start it at 0. Logging before and
    /// after the call happens only when the operation asks for timing.
    /// </summary>
    public virtual DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int retryIndex = 0)
    {
        try
        {
            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogExecutingCommand(command);
            }

            var dr = command.ExecuteReader(commandBehavior);

            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogExecutedCommand(command, "SqlDataReader");
            }

            return dr;
        }
        catch (DbException ex)
        {
            // A transient error is retried only when RetryCount is positive. Any other DbException
            // is logged and rethrown with a bare throw, which keeps its stack trace. Exceptions
            // that are not DbExceptions are not caught here.
            if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                // The lambda calls this method again with the new index, so each retry nests one
                // call deeper. The reader from the attempt that succeeds is passed back up the
                // chain.
                return RetryAfterTransientError(bulkOperation, retryIndex, ex, (i) => ExecuteReaderWithRetry(command, commandBehavior, bulkOperation, i));
            }
            else
            {
                if (bulkOperation.IsStopwatchRequired())
                {
                    bulkOperation.LogFailedCommand(ex);
                }

                throw;
            }

        }

    }

    /// <summary>
    /// Trace with RetryCount 3: the failures at index 0, 1 and 2 each lead to a retry, at 1, 2 and
    /// 3. A fourth failure at index 3 fails the 3 &lt; 3 check and throws, so the command runs at
    /// most four times.
    /// </summary>
    public static T RetryAfterTransientError<T>(BulkOperation bulkOperation, int retryIndex, DbException exception, Func<int, T> retry)
    {
        if (retryIndex < bulkOperation.RetryCount)
        {
            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogRetryingAfterError(exception, bulkOperation.RetryInterval);
            }

            // A zero interval retries at once. Otherwise Thread.Sleep blocks the calling thread
            // for the whole interval.
            if (bulkOperation.RetryInterval != default(TimeSpan))
            {
                Thread.Sleep(bulkOperation.RetryInterval);
            }

            retryIndex++;
            return retry(retryIndex);
        }

        // The last transient error becomes the InnerException, so its cause is kept once the limit
        // is reached.
        var retryException = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), exception);

        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogException(retryException);
        }

        throw retryException;
    }

    #region Methods

    /// <summary>
    /// Only adds surrounding double quotes, for example Orders becomes "Orders". Unlike
    /// GetSubsetName, it does not split on a dot.
    /// </summary>
    internal override string BuildSubsetName(string name)
    {
        return "\"" + name + "\"";
    }

    /// <summary>
    /// A value that already starts with a quote is returned unchanged. Otherwise HR.EMPLOYEES
    /// becomes "HR"."EMPLOYEES", and EMPLOYEES becomes "EMPLOYEES". Quoted Oracle identifiers are
    /// case-sensitive, so the input's case is kept.
    /// </summary>
    internal override string GetSubsetName(string value)
    {
        if (CoreExtensions.StartsWith_InvariantCulture_Core(value, "\"")) return value;

        if (value.Contains("."))
        {
            var schemaName = value.Split('.')[0];
            var tableName = value.Split('.')[1];

            return "\"" + schemaName + "\"" + ".\"" + tableName + "\"";
        }
        else
        {
            return "\"" + value + "\"";
        }
    }

    /// <summary>
    /// Returns null when no names remain to load. Otherwise it returns the first loaded table.
    /// </summary>
    internal Table LoadTables(bool tableMustExist, params string[] tableNames)
    {
        // Quoting the names first makes the cache keys and the query text agree for callers that
        // pass names either quoted or bare.
        tableNames = tableNames.Select(GetSubsetName).ToArray();

        if (tableMustExist)
        {
            // If tableMustExist: Remove those tables already in the INFORMATION_SCHEMA. Chances are that those tables were created by the end-user, so there's no reason to requery manually.
            tableNames = tableNames.Where(i => !InformationSchemaManager.TableCache.ContainsKey(this.BuildCacheKey(i))).ToArray();
        }

        // Returns without opening a connection when the filter removed every name.
        if (tableNames.Length == 0) return null;

        var informationSchema = new Dictionary<string, Table>();

        // The connection handler is disposed at the end of this using block, before the columns
        // are indexed.
        using (var connectionHandler = new BackupConnectionInitializer(this.Operation))
        {

            var informationSchemaResult = this.ReadTableSchemas(connectionHandler, tableNames);

            // ToDictionary throws ArgumentException if two returned Tables share a Name.
            // ReadTableSchemas gives every result set of one query that query's name.
            informationSchema = informationSchemaResult.ToDictionary(i => i.Name);
        }

        foreach (var schema in informationSchema)
        {
            var table = schema.Value;

            foreach (var column in table.Columns)
            {
                // Keep track off all columns
                table.ColumnsByName.Add(column.Name, column);
                // Two columns whose names differ only by case both stay in ColumnsByName. The
                // later one is recorded in CaseDuplicateNames and does not replace the first in
                // ColumnsByNameIgnoreCase.
                if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    table.CaseDuplicateNames.Add(column.Name);
                }
                else
                {
                    table.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            // Add to cache
            if (!this.Operation.DisableInformationSchemaCache)
            {
                var tableNameHash = BuildCacheKey(table.Name);

                // AddOrUpdate replaces an existing entry, so a reload always refreshes the cached
                // table.
                InformationSchemaManager.TableCache.AddOrUpdate(tableNameHash, table, (s, existingTable) =>
                {
                    return table;
                });
            }
        }

        // With one requested name, as GetInformationTable passes, this is that table.
        return informationSchema.First().Value;
    }

    /// <summary>
    /// Reads each table's metadata with one command per name. The command uses
    /// Operation.Transaction, so it runs inside the operation's transaction.
    /// </summary>
    internal List<Table> ReadTableSchemas(BackupConnectionInitializer connectionHandler, params string[] tableNames)
    {
        int dbActualType = 0;
        int dbSize = 0;

        var informationSchema = new List<Table>();
        foreach (var tableNameQuery in tableNames)
        {
            // WHERE 1 = 0 returns no rows, but the reader still describes every column.
            // CommandBehavior.KeyInfo asks the provider to include key and identity information.
            string query = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableNameQuery);

            using (var cmd = connectionHandler.Connection.CreateCommand())
            {
                cmd.Transaction = Operation.Transaction;
                cmd.CommandText = query;
                using (var dr = ExecuteReaderWithRetry(cmd, CommandBehavior.KeyInfo, Operation, 0))
                {
                    // Each result set from the reader adds its own Table under the same name.
                    do
                    {
                        var schemaTable = CoreExtensions.GetSchemaTable_Core(dr);

                        var informationTable = new Table() { Name = tableNameQuery };
                        informationSchema.Add(informationTable);

                        foreach (DataRow row in schemaTable.Rows)
                        {
                            // ProviderType holds the provider's type code as an int. The chain
                            // below compares this code.
                            dbActualType = (int)row["ProviderType"];

                            dbSize = Convert.ToInt32(row["ColumnSize"]);

                            // Collation is COL_ plus the ordinal, for example COL_3 for the column
                            // at ordinal 3. EscapedName wraps ColumnName in double quotes.
                            var column = new Column
                            {
                                Collation = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]),
                                EscapedName = "\"" + row["ColumnName"] + "\"",
                                Name = row["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                Size = Convert.ToInt32(row["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                IsIdentity = Convert.ToBoolean(row["IsIdentity"]),
                                DbType = (int)row["ProviderType"]
                            };

                            // A DBNull precision or scale becomes null, which the NUMBER mapping
                            // below depends on.
                            int? precision = row["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(row["NumericPrecision"]) : default(int?);
                            int? scale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : default(int?);

                            // OracleDbType Enum: https://docs.oracle.com/cd/E16655_01/win.121/e17732/T632864T632938.htm#ODPNT258
                            if (dbActualType == 101) // OracleDbType.BFile
                            {
                                column.ClientName = "BFILE";
                            }
                            else if (dbActualType == 102) // OracleDbType.Blob
                            {
                                column.ClientName = "BLOB";
                            }
                            else if (dbActualType == 103) // OracleDbType.Byte
                            {
                                column.ClientName = "BYTE";
                            }
                            else if (dbActualType == 104) // OracleDbType.Char
                            {
                                column.ClientName = "CHAR(" + dbSize + ")";
                            }
                            else if (dbActualType == 105) // OracleDbType.Clob
                            {
                                column.ClientName = "CLOB";
                            }
                            else if (dbActualType == 106) // OracleDbType.Date
                            {
                                column.ClientName = "DATE";
                            }
                            else if (dbActualType == 107) // OracleDbType.Decimal
                            {
                                if (dbActualType == 107)
                                {
                                    // Bare NUMBER is used when precision is null and scale is 0 or
                                    // null, or when precision is 38 with scale 127. Precision 10
                                    // with scale 2 falls to the last branch and gives
                                    // NUMBER(10,2).
                                    if (precision.HasValue == false && scale == 0)
                                    {
                                        column.ClientName = "NUMBER";
                                    }
                                    else if (precision.HasValue == false && scale.HasValue == false)
                                    {
                                        column.ClientName = "NUMBER";
                                    }
                                    else if (precision.GetValueOrDefault() == 38 && scale.GetValueOrDefault() == 127)
                                    {
                                        column.ClientName = "NUMBER";
                                    }
                                    else
                                    {
                                        column.ClientName = "NUMBER(" + precision + "," + scale + ")";
                                    }
                                }
                            }
                            else if (dbActualType == 108) // OracleDbType.Double
                            {
                            }
                            else if (dbActualType == 109) // OracleDbType.Long
                            {
                                column.ClientName = "LONG";
                            }
                            else if (dbActualType == 110) // OracleDbType.LongRaw
                            {
                                column.ClientName = "LONGRAW";
                            }
                            else if (dbActualType == 111)
                            {

                            }
                            else if (dbActualType == 112)
                            {

                            }
                            else if (dbActualType == 113)
                            {

                            }
                            else if (dbActualType == 114) // OracleDbType.IntervalDS
                            {
                                // Precision 2 with scale 6 gives INTERVAL DAY(2) TO SECOND(6).
                                column.ClientName = string.Format("INTERVAL DAY({0}) TO SECOND({1})", precision, scale);
                            }
                            else if (dbActualType == 115) // OracleDbType.IntervalYM
                            {
                                column.ClientName = string.Format("INTERVAL YEAR({0}) TO MONTH", precision);
                            }
                            else if (dbActualType == 116) // OracleDbType.NClob
                            {
                                column.ClientName = "NCLOB";
                            }
                            else if (dbActualType == 117) // OracleDbType.NChar
                            {
                                column.ClientName = "NCHAR(" + dbSize + ")";
                            }
                            else if (dbActualType == 119) // OracleDbType.NVarchar2
                            {
                                column.ClientName = "NVARCHAR2(" + dbSize + ")";
                            }
                            else if (dbActualType == 120) // OracleDbType.Raw
                            {
                                column.ClientName = "RAW(" + dbSize + ")";
                            }
                            else if (dbActualType == 121) // OracleDbType.RefCursor
                            {

                            }
                            else if (dbActualType == 122) // OracleDbType.Single
                                                          // The OracleDbType.Single value maps to the Oracle BINARY_FLOAT value.
                            {
                            }
                            else if (dbActualType == 123) // OracleDbType.TimeStamp
                            {
                                // The fractional-second digits come from NumericScale, so scale 6
                                // gives TIMESTAMP(6).
                                column.ClientName = "TIMESTAMP(" + scale + ")";
                            }
                            else if (dbActualType == 124) // OracleDbType.TimeStampLTZ
                            {

                            }
                            else if (dbActualType == 125) // OracleDbType.TimeStampTZ
                            {

                            }
                            else if (dbActualType == 126) // OracleDbType.Varchar2
                            {
                                column.ClientName = "VARCHAR2(" + dbSize + ")";
                            }
                            else if (dbActualType == 127) // OracleDbType.XmlType
                            {

                            }
                            else if (dbActualType == 128)
                            {

                            }
                            else if (dbActualType == 129)
                            {

                            }
                            else if (dbActualType == 130)
                            {

                            }
                            else if (dbActualType == 132)
                            {

                            }



                            // If the schema reports several identity columns, the last one read is
                            // kept. Every key column is added to PrimaryKeys in row order.
                            if (column.IsIdentity == true) informationTable.IdentityColumn = column;
                            if (column.IsPrimaryKey == true) informationTable.PrimaryKeys.Add(column);

                            informationTable.Columns.Add(column);
                        }

                    } while (dr.NextResult());
                }



                // Last() is the table just read for this name. When it has an identity column, the
                // same command is reused after its reader is disposed, to find the sequence behind
                // that column through sys.idnseq$.
                if (informationSchema.Last().IdentityColumn != null)
                {
                    // The dictionary views store names without quotes, so "HR"."EMP" gives EMP.
                    // The table and column names are placed in the SQL text with single quotes
                    // doubled, while the owner is bound as the :owner parameter.
                    string rawIdentityName = ExtractTableName(tableNameQuery);
                    // "HR"."EMP" becomes HR.EMP here, so the owner is HR. A name without a dot
                    // binds DBNull, and nvl then matches any owner.
                    string rawQualifiedName = tableNameQuery.Replace("\"", "");
                    // A name without a schema takes the current schema's table first, as Oracle
                    // resolves it.
                    var ownerParameter = cmd.CreateParameter();
                    ownerParameter.ParameterName = "owner";
                    ownerParameter.Value = rawQualifiedName.Contains(".") ? rawQualifiedName.Split('.')[0] : DBNull.Value;
                    cmd.Parameters.Add(ownerParameter);
                    // http://stackoverflow.com/questions/6751070/get-sequence-name-from-identity-column-in-oracle?answertab=votes#tab-top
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
", rawIdentityName.Replace("'", "''"), informationSchema.Last().IdentityColumn.Name.Replace("'", "''"));
                    // The query opens the quote before object_name and does not close it, so the
                    // closing quote is appended here. The sequence name is stored in SequenceName.
                    // If no row matches, ExecuteScalar returns null and SequenceName is left unset.
                    var sequenceName = cmd.ExecuteScalar();
                    if (sequenceName != null && sequenceName != DBNull.Value)
                        informationSchema.Last().SequenceName = sequenceName + "\"";
                    // Clearing the parameters stops :owner from staying bound to the PL/SQL block
                    // that later runs on the same command.
                    cmd.Parameters.Clear();
                }

                // Runs once per table name while the flag stays set. The block creates the global
                // temporary table only when tab has no row with that name.
                if (Operation.UseOracleGlobalSequenceIndexTable)
                {
                    try
                    {
                        cmd.CommandText = @"
declare n number(10);

begin
   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';

   if (n = 0) then 
      execute immediate 
      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';
   end if;
end;
";
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Any failure turns the flag off for the rest of this operation, so later
                        // names skip the block and the error is not raised.
                        Operation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
        }

        return informationSchema;
    }

    /// <summary>
    /// Passes false, so cached entries are not consulted and the destination's schema is read
    /// again, then cached again.
    /// </summary>
    internal override Table GetInformationTable()
    {
        var informationSchema = this.LoadTables(false, this.Operation.Context.DestinationTableName);

        return informationSchema;
    }

    internal override void Prepare()
    {
        // Example: 10 columns give 2090 / 10 = 209 rows per batch, and a TemporaryTableMinRecord
        // of 1000 then drops to 209. Integer division rounds down, so 3 columns give 696.
        int maxParameterCount = 2090;
        // A delete binds only the primary-key values, so it counts PrimaryKeyMappings instead of
        // StagingColumns.
        int columnCount = Operation.Action == BulkOperationActionType.Delete ? Operation.Context.PrimaryKeyMappings.Count : Operation.Context.StagingColumns.Count;
        int batchSize = maxParameterCount / columnCount;
        // Math.Min only lowers TemporaryTableMinRecord and never raises a smaller value the caller set. A
        // columnCount of zero would throw DivideByZeroException on the line above.
        Operation.TemporaryTableMinRecord = Math.Min(Operation.TemporaryTableMinRecord, batchSize);
    }

    /// <summary>
    /// "HR"."EMP" gives EMP, and EMP gives EMP. Used to match the unquoted object_name in the
    /// sequence lookup.
    /// </summary>
    internal string ExtractTableName(string tableName)
    {
        string rawTableName = tableName.Replace("\"", ""); // Remove escape quotes

        // Only use the table name. Ignore the schema name
        if (rawTableName.Contains(".") == false)
        {
            return rawTableName;
        }
        else
        {
            return rawTableName.Split('.')[1];
        }
    }

    /// <summary>
    /// Returns the same WriteExecutor instance that SetSubsetItems uses.
    /// </summary>
    internal override BulkOperationProcessor Dialect
    {
        get
        {
            return WriteExecutor;
        }
    }

    internal override List<BulkOperationContext> GetSubsetItems()
    {
        return ReadExecutor.Execute(Operation);
    }

    internal override void SetSubsetItems(List<BulkOperationContext> items)
    {
        WriteExecutor.Execute(items);
    }

    /// <summary>
    /// Returns the cache key for the destination table, not the bare name.
    /// </summary>
    internal override string GetTableName()
    {
        return BuildCacheKey(Operation.Context.DestinationTableName);
    }

    /// <summary>
    /// Opens a BackupConnectionInitializer on every call just to read DataSource and Database.
    /// LoadTables calls this once per name when filtering and once per table when caching. With
    /// data source src and database db, table HR.EMP gives OracleBulkProvider;src.db."HR"."EMP", so
    /// entries stay apart per server, database and provider type.
    /// </summary>
    internal virtual string BuildCacheKey(string tableName)
    {
        using (var connectionHandler = new BackupConnectionInitializer(Operation))
        {
            var connection = connectionHandler.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + GetSubsetName(tableName);
        }
    }

    /// <summary>
    /// Trims the schema and quotes it unless it already starts with a quote, then appends name
    /// unchanged. For example, " HR " with "EMP" in quotes gives "HR"."EMP".
    /// </summary>
    internal override string BuildSubsetQuery(string schemaName, string name)
    {
        schemaName = schemaName.Trim();
        return (CoreExtensions.StartsWith_InvariantCulture_Core(schemaName, "\"") ? schemaName : "\"" + schemaName + "\"") + "." + name;
    }

    #endregion Methods
}
