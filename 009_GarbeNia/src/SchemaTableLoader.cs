/*
 * Reads Oracle table metadata for bulk operations and caches it. LoadTable puts names into
 * double-quoted form, skips cached tables when asked, and has ReadTableSchemas run an empty SELECT
 * per table to collect column metadata, map provider type codes to column type text and find the
 * sequence behind an identity column. Commands run through ExecuteReaderWithRetry, which passes
 * transient DbExceptions to RetryTransientError for delayed re-execution. Loaded tables go into
 * InformationSchemaManager.TableCache under keys that GetCacheKey builds from the connection and
 * the quoted name. Initialize caps the batch size by a bind-parameter limit, and batch reading and
 * writing go to the two executor fields.
 */
#region using


using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Data.Common;

using GarbeNia;
using GarbeNia.Internal;
using InformationSchema = GarbeNia.Internal.InformationSchema;
using GarbeNia.Internal.InformationSchema;

#endregion
internal class SchemaTableLoader : BulkSubsetOperationBase
{
    #region Fields

    /// <summary>
    /// Writes batches in SetColumns and is also what the Context property returns.
    /// </summary>
    internal BulkOperationProvider EntryWriter = new BulkOperationProvider();
    /// <summary>
    /// Produces the batches returned by GetColumns.
    /// </summary>
    internal DefaultBulkExecutor2 EntryReader = new DefaultBulkExecutor2();

    #endregion

    #region Constructors

    public SchemaTableLoader()
    {
    }

    #endregion

    #region Methods

    #region Core
    /// <summary>
    /// Callers pass retry 0; the recursive calls made through RetryTransientError pass the growing
    /// attempt count, so one call chain shares a single retry budget.
    /// </summary>
    public virtual DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior options, BulkOperation bulkOperation, int retry = 0)
    {
        DbDataReader dr;

        try
        {
            if (bulkOperation.IsSqlTimingEnabled())
                bulkOperation.LogExecutingCommand(command);

            dr = command.ExecuteReader(options);

            if (bulkOperation.IsSqlTimingEnabled())
                bulkOperation.LogExecutedCommand(command, "SqlDataReader");
        }
        catch (DbException ex)
        {
            // When RetryCount is 0, transient errors are treated like any other failure: logged
            // and rethrown with the original stack.
            if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                // The delegate re-enters this method with the next attempt number, so a failed
                // retry is caught here again and counted against the same limit.
                dr = RetryTransientError(bulkOperation, retry, ex, delegate (int retryUp) { return ExecuteReaderWithRetry(command, options, bulkOperation, retryUp); });
            }
            else
            {
                if (bulkOperation.IsSqlTimingEnabled())
                    bulkOperation.LogFailedCommand(ex);

                throw;
            }
        }

        return dr;
    }

    /// <summary>
    /// Retries until retry reaches RetryCount. With RetryCount 3, the command runs at most four
    /// times: attempts 0, 1 and 2 each lead to a retry, and the failure at attempt 3 throws the
    /// wrapping exception. That exception is not a DbException, so the outer catch blocks let it
    /// pass without retrying again.
    /// </summary>
    public static T RetryTransientError<T>(BulkOperation bulkOperation, int retry, DbException exception, Func<int, T> action)
    {
        if (retry < bulkOperation.RetryCount)
        {
            if (bulkOperation.IsSqlTimingEnabled())
                bulkOperation.LogRetry(exception, bulkOperation.RetryInterval);

            // A zero RetryInterval retries right away without sleeping.
            if (bulkOperation.RetryInterval != default(TimeSpan))
                Thread.Sleep(bulkOperation.RetryInterval);

            retry++;
            return action(retry);
        }

        Exception retryException = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), exception);

        if (bulkOperation.IsSqlTimingEnabled())
            bulkOperation.LogException(retryException);

        throw retryException;
    }
    #endregion

    #region Override BulkOperations

    #region Identifier

    internal override string QuoteName(string sql)
    {
        return @"""" + sql + @"""";
    }

    internal override string ToSubsetTableName(string sql)
    {
        // A name that already starts with a double quote is returned unchanged, so quoting is
        // never applied twice.
        if (sql.StartsWith_InvariantCulture_Core(@""""))
            return sql;

        if (sql.Contains("."))
        {
            // Only the first two dot-separated parts are used, so "hr.emp" becomes "hr" and "emp"
            // quoted separately.
            string schema = sql.Split('.')[0];
            string name = sql.Split('.')[1];
            return @"""" + schema + @"""" + "." + @"""" + name + @"""";
        }

        return @"""" + sql + @"""";
    }

    internal override string BuildQualifiedName(string schema, string name)
    {
        schema = schema.Trim();
        // Only the schema is quoted; name is appended as given, so callers pass it already in the
        // form they want.
        return (schema.StartsWith_InvariantCulture_Core(@"""") ? schema : @"""" + schema + @"""") + "." + name;
    }

    /// <summary>
    /// Get the table information (table name, column name, etc.)
    /// </summary>
    internal InformationSchema.Table LoadTable(bool cacheTable, params string[] entityNames)
    {
        // Names are put into the quoted form first so that cache keys and the Table.Name values
        // match ToSubsetTableName output.
        entityNames = entityNames.Select(ToSubsetTableName).ToArray();

        if (cacheTable)
            entityNames = entityNames.Where(TableNotInCache).ToArray();

        // Returns null when no names are given, or when every name is already cached and
        // cacheTable is true.
        if (entityNames.Length == 0)
            return null;

        Dictionary<string, InformationSchema.Table> tables = new Dictionary<string, InformationSchema.Table>();
        using (EntityConnectionSetup conn = new EntityConnectionSetup(Operation))
        {
            List<InformationSchema.Table> tmp = ReadTableSchemas(conn, entityNames);

            // ToDictionary throws if two read tables share a name, for example when the same
            // entity is passed twice.
            tables = tmp.ToDictionary(i => i.Name);
        }

        foreach (var pair in tables)
        {
            Table table = pair.Value;

            foreach (Column column in table.Columns)
            {
                // The exact-name dictionary gets every column, while the second dictionary keeps
                // only the first column seen for a key it already holds. Later matches are
                // recorded in DuplicateColumnNames.
                table.ColumnsDictionary.Add(column.Name, column);

                if (table.ColumnsDictionaryInsensitive.ContainsKey(column.Name))
                    table.DuplicateColumnNames.Add(column.Name);
                else
                    table.ColumnsDictionaryInsensitive.Add(column.Name, column);
            }

            if (!Operation.DisableInformationSchemaCache)
            {
                // Update cache
                string tableNameKey = GetCacheKey(table.Name);
                // AddOrUpdate replaces any entry already stored under this key, so a reload always
                // overwrites the cached table.
                InformationSchemaManager.TableCache.AddOrUpdate(tableNameKey, table, (s, x) => table);
            }
        }

        // Returns the first dictionary entry; with one name, as GetTable passes, this is that
        // table.
        return tables.First().Value;
    }

    internal List<InformationSchema.Table> ReadTableSchemas(EntityConnectionSetup conn, params string[] entityNames)
    {
        List<InformationSchema.Table> lstTables = new List<Table>();
        foreach (string entityName in entityNames)
        {
            // The always-false WHERE returns no rows but still exposes the result schema, so only
            // metadata is fetched.
            string sql = string.Format(@"SELECT * FROM {0} WHERE 1 = 0", entityName);

            using (DbCommand com = conn.Connection.CreateCommand())
            {
                com.Transaction = this.Operation.Transaction;
                com.CommandText = sql;

                // KeyInfo asks the provider to fill the IsKey and IsIdentity schema columns read
                // below.
                using (DbDataReader reader = ExecuteReaderWithRetry(com, CommandBehavior.KeyInfo, this.Operation))
                {
                    do
                    {
                        DataTable dt = reader.GetSchemaTable_Core();
                        // Every result set becomes its own Table, all named after the same entity.
                        Table tbl = new Table() { Name = entityName };
                        lstTables.Add(tbl);
                        foreach (DataRow col in dt.Rows)
                        {
                            int dbType = 0;
                            Column column = new Column();

                            dbType = (int)col["ProviderType"];

                            int? NumericPrecision = (col["NumericPrecision"] != DBNull.Value) ? Convert.ToInt32(col["NumericPrecision"]) : null;
                            int? NumericScale = (col["NumericScale"] != DBNull.Value) ? Convert.ToInt32(col["NumericScale"]) : null;

                            int ColumnSize = Convert.ToInt32(col["ColumnSize"]);

                            // Builds a positional name from the ordinal, for example ordinal 3
                            // gives "COL_3".
                            column.clrTypeName = "COL_" + Convert.ToInt32(col["ColumnOrdinal"]);

                            column.EscapedName = @"""" + col["ColumnName"] + @"""";
                            column.Name = col["ColumnName"].ToString();
                            column.Ordinal = Convert.ToInt32(col["ColumnOrdinal"]);
                            column.Size = Convert.ToInt32(col["ColumnSize"]);
                            column.IsPrimaryKey = Convert.ToBoolean(col["IsKey"]);
                            column.IsIdentity = Convert.ToBoolean(col["IsIdentity"]);
                            column.DbType = (int)col["ProviderType"];

                            if (dbType == 101)
                            {
                                // BFile
                                column.tableSchema = "BFILE";
                            }
                            else if (dbType == 102)
                            {
                                // Blob
                                column.tableSchema = "BLOB";
                            }
                            else if (dbType == 103)
                            {
                                // Byte
                                column.tableSchema = "BYTE";
                            }
                            else if (dbType == 104)
                            {
                                // Char
                                column.tableSchema = "CHAR(" + ColumnSize + ")";
                            }
                            else if (dbType == 105)
                            {
                                // Clob
                                column.tableSchema = "CLOB";
                            }
                            else if (dbType == 106)
                            {
                                // Date
                                column.tableSchema = "DATE";
                            }
                            else if (dbType == 107)
                            {
                                // Decimal
                                if (dbType == 107)
                                {
                                    // Precision 10 with scale 2 reaches the last branch and gives
                                    // "NUMBER(10,2)". The three earlier cases give plain NUMBER:
                                    // no precision with scale 0, neither value, or precision 38
                                    // with scale 127.
                                    if (!NumericPrecision.HasValue && NumericScale == 0)
                                    {
                                        column.tableSchema = "NUMBER";
                                    }
                                    else if (!NumericPrecision.HasValue && !NumericScale.HasValue)
                                    {
                                        column.tableSchema = "NUMBER";
                                    }
                                    else if (NumericPrecision == 38 && NumericScale == 127)
                                    {
                                        column.tableSchema = "NUMBER";
                                    }
                                    else
                                    {
                                        column.tableSchema = "NUMBER(" + NumericPrecision + "," + NumericScale + ")";
                                    }
                                }
                            }
                            else if (dbType == 109)
                            {
                                // Long
                                column.tableSchema = "LONG";
                            }
                            else if (dbType == 110)
                            {
                                // LongRaw
                                column.tableSchema = "LONGRAW";
                            }
                            else if (dbType == 114)
                            {
                                // IntervalDS
                                column.tableSchema = string.Format(@"INTERVAL DAY({0}) TO SECOND({1})", NumericPrecision, NumericScale);
                            }
                            else if (dbType == 115)
                            {
                                // IntervalYM
                                column.tableSchema = string.Format(@"INTERVAL YEAR({0}) TO MONTH", NumericPrecision);
                            }
                            else if (dbType == 116)
                            {
                                // NClob
                                column.tableSchema = "NCLOB";
                            }
                            else if (dbType == 117)
                            {
                                // NChar
                                column.tableSchema = "NCHAR(" + ColumnSize + ")";
                            }
                            else if (dbType == 119)
                            {
                                // NVarchar2
                                column.tableSchema = "NVARCHAR2(" + ColumnSize + ")";
                            }
                            else if (dbType == 120)
                            {
                                // Raw
                                column.tableSchema = "RAW(" + ColumnSize + ")";
                            }
                            else if (dbType == 123)
                            {
                                // TimeStamp
                                column.tableSchema = "TIMESTAMP(" + NumericScale + ")";
                            }
                            else if (dbType == 126)
                            {
                                // Varchar2
                                column.tableSchema = "VARCHAR2(" + ColumnSize + ")";
                            }


                            // When several columns report IsIdentity, the last one read becomes
                            // the table's identity column.
                            if (column.IsIdentity)
                                tbl.IdentityColumn = column;

                            if (column.IsPrimaryKey)
                                tbl.PrimaryKeys.Add(column);

                            tbl.Columns.Add(column);
                        }
                    }
                    while (reader.NextResult()); //As there is no NextRow for DataReader 
                }

                // The table just added for this entity is the last in the list, so the sequence
                // lookup applies to the current entity only.
                Table lastTable = lstTables.Last();
                if (lastTable.IdentityColumn != null)
                {
                    string tableNameWoBrackets = GetUnqualifiedName(entityName);
                    // A name without a schema takes the current schema's table first, as Oracle
                    // resolves it.
                    DbParameter ownerParameter = com.CreateParameter();
                    ownerParameter.ParameterName = "owner";
                    // For a qualified name, the schema part without quotes binds to :owner;
                    // otherwise DBNull makes nvl match every owner. Oracle's ORDER BY then puts
                    // the current schema's rows first, and ExecuteScalar takes that first row.
                    ownerParameter.Value = entityName.Contains(".") ? entityName.Replace(@"""", "").Split('.')[0] : DBNull.Value;
                    com.Parameters.Add(ownerParameter);
                    // Single quotes in the table and column names are doubled before they are
                    // placed inside the SQL literals.
                    com.CommandText = string.Format(@"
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
", tableNameWoBrackets.Replace("'", "''"), lastTable.IdentityColumn.Name.Replace("'", "''"));

                    // The query's text ends after the object name with no closing quote, so one is
                    // appended here. For owner HR and sequence S1 the result is "HR"."S1".
                    lastTable.SequenceName = com.ExecuteScalar().ToString() + @"""";
                    // Clearing the owner parameter lets the same command be reused for the block
                    // below, which has no bind variables.
                    com.Parameters.Clear();
                }


                if (Operation.UseOracleGlobalSequenceIndexTable)
                {
                    try
                    {
                        // The PL/SQL creates the global temporary table only when the tab view
                        // does not list it, so repeated runs leave an existing table alone.
                        com.CommandText = @"
declare n number(10);

begin
   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';

   if (n = 0) then 
      execute immediate 
      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';
   end if;
end;
";
                        com.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Any failure turns the option off on the operation, so later entities and
                        // later steps skip this table.
                        Operation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
        }
        return lstTables;
    }
    #endregion

    internal override InformationSchema.Table GetTable()
    {
        // Passes cacheTable false, so the table is always read again from the database and the
        // cache is refreshed.
        return LoadTable(false, Operation.Context.MappedName);
    }

    internal override void Initialize()
    {
        int maxBindParameter = 2090;

        // Deletes size batches by Fallbacks and other actions by Overrides, since that is the
        // number of parameters each row binds.
        int columnsCount = Operation.ActionType == BulkOperationActionType.Delete ? Operation.Context.Fallbacks.Count : Operation.Context.Overrides.Count;
        // With 2090 and 10 columns each batch holds at most 209 rows; the smaller of this and the
        // configured BatchSize is kept.
        int batchSize = maxBindParameter / columnsCount;

        Operation.BatchSize = Math.Min(Operation.BatchSize, batchSize);
    }

    internal string GetUnqualifiedName(string entityName)
    {
        // Quotes are removed first, so "\"HR\".\"EMP\"" gives EMP, and a name without a dot is
        // returned whole.
        entityName = entityName.Replace(@"""", "");

        if (!entityName.Contains("."))
            return entityName;

        return entityName.Split('.')[1];
    }

    internal override List<BulkBatch> GetColumns()
    {
        return EntryReader.Execute(Operation);
    }

    internal override void SetColumns(List<BulkBatch> batches)
    {
        EntryWriter.Execute(batches);
    }

    internal override string GetSchemaName()
    {
        return GetCacheKey(Operation.Context.MappedName);
    }

    internal virtual string GetCacheKey(string entityName)
    {
        using (EntityConnectionSetup conn = new EntityConnectionSetup(Operation))
        {
            DbConnection connection = conn.Connection;
            // The key joins the runtime type name, data source, database and quoted table name.
            // Subclasses therefore get their own cache entries, and the same table on another
            // server or database is cached separately.
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + ToSubsetTableName(entityName);
        }
    }

    /// <summary>
    /// Used by LoadTable to drop names whose cache key is already present.
    /// </summary>
    private bool TableNotInCache(string entityName)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(GetCacheKey(entityName));
    }
    #endregion

    #region Properties

    internal override BulkOperationExecutor Context
    {
        get { return this.EntryWriter; }
    }

    #endregion

    #endregion
}
