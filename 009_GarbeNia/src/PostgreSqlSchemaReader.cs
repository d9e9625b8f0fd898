/*
 * Reads PostgreSQL column metadata for one or more tables into InformationSchema.Table objects for
 * bulk operations, and caches them. GetTable calls GetTableSchema, which calls LoadTables.
 * LoadTables first runs "SELECT * ... LIMIT 0" and maps each provider schema row to an integer
 * type code. If that path throws, or leaves NodaTime columns it cannot resolve, LoadTableColumns
 * queries INFORMATION_SCHEMA.COLUMNS instead. Every query goes through ExecuteReaderWithRetry,
 * which retries transient errors through HandleTransientRetry. Finished tables are stored in
 * InformationSchemaManager.TableCache under keys built by BuildCacheKey.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal;
using InformationSchema = GarbeNia.Internal.InformationSchema;
using GarbeNia.Internal.InformationSchema;
using Column = GarbeNia.Internal.InformationSchema.Column;


/// <summary>
/// PostgreSQL implementation of BulkSubsetOperationBase. The overrides below supply identifier
/// quoting, table metadata, batch sizing and the runner/provider pair that does the work.
/// </summary>
internal class PostgreSqlSchemaReader : BulkSubsetOperationBase
{
    /// <summary>
    /// Type codes stored in Column.DbType. NpgsqlArray is int.MinValue, which has only the sign bit
    /// set, so OR-ing it with an element code marks an array and keeps the element code. For
    /// example, an integer array gets int.MinValue | 9, which is -2147483639.
    /// </summary>
    private const int NpgsqlArray = int.MinValue;
    private const int NpgsqlBigint = 1;
    private const int NpgsqlBoolean = 2;
    private const int NpgsqlBytea = 4;
    private const int NpgsqlChar = 6;
    private const int NpgsqlDate = 7;
    private const int NpgsqlDouble = 8;
    private const int NpgsqlInteger = 9;
    private const int NpgsqlNumeric = 13;
    private const int NpgsqlReal = 17;
    private const int NpgsqlSmallint = 18;
    private const int NpgsqlText = 19;
    private const int NpgsqlTime = 20;
    private const int NpgsqlTimestamp = 21;
    private const int NpgsqlTimestampTz = 26;
    private const int NpgsqlUuid = 27;
    private const int NpgsqlInterval = 30;
    private const int NpgsqlJson = 35;
    private const int NpgsqlJsonb = 36;
    private const int NpgsqlXid = 42;
    private const int NpgsqlTsVector = 45;
    private const int NpgsqlGeometry = 50;
    private const int NpgsqlLTree = 60;

    /// <summary>
    /// Returned by Context and handed the batches in SetColumns.
    /// </summary>
    internal PostgresBulkProvider Sink = new PostgresBulkProvider();
    /// <summary>
    /// Produces the batches for the current Operation in GetColumns.
    /// </summary>
    internal BulkOperationRunner Source = new BulkOperationRunner();

    public PostgreSqlSchemaReader()
    {
    }
    /// <summary>
    /// Logs and runs the command and returns the open reader. A DbException that IsTransientError
    /// accepts is retried when RetryCount is positive. Any other DbException is logged and rethrown
    /// with "throw;", which keeps its stack trace. Exceptions of other types pass through without
    /// logging. Callers leave retryCount at 0; only the retry lambda passes a higher count.
    /// </summary>
    public System.Data.Common.DbDataReader ExecuteReaderWithRetry
        (
            System.Data.Common.DbCommand dbCommand,
            System.Data.CommandBehavior commandBehavior,
            GarbeNia.BulkOperation bulkOperation,
            int retryCount = 0)
    {
        var dr = (System.Data.Common.DbDataReader)null;
        try
        {
            if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogExecutingCommand(dbCommand);
            // When UsePostgreSqlUnprepare is set, the command is unprepared before each execution,
            // retries included.
            if (bulkOperation.UsePostgreSqlUnprepare) ProviderCompatibility.InvokeUnprepare(dbCommand);
            var reader = dbCommand.ExecuteReader(commandBehavior);
            if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogExecutedCommand(dbCommand, "SqlDataReader");
            dr = reader;
        }
        catch (System.Data.Common.DbException ex)
        {
            // The lambda re-enters this method with the incremented count. With RetryCount = 2:
            // attempt 0 fails and calls retry(1), attempt 1 fails and calls retry(2), and attempt
            // 2 fails with 2 < 2 false, so the wrapping exception is thrown. That makes three
            // executions in total.
            if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                dr = HandleTransientRetry(bulkOperation, retryCount, ex, currentRetryCount => ExecuteReaderWithRetry(dbCommand, commandBehavior, bulkOperation, currentRetryCount));
            }
            else
            {
                if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogFailedCommand(ex);
                throw;
            }
        }
        return dr;
    }

    /// <summary>
    /// Shared retry step for any operation that returns T. While retryCount is below RetryCount it
    /// logs, optionally waits, then calls retry with retryCount + 1. Once the limit is reached, it
    /// wraps the original exception as the inner exception of a new Exception, logs that, and
    /// throws it.
    /// </summary>
    public static T HandleTransientRetry<T>(GarbeNia.BulkOperation bulkOperation, int retryCount, System.Data.Common.DbException exception, Func<int, T> retry)
    {
        if (retryCount < bulkOperation.RetryCount)
        {
            // default(TimeSpan) is zero, so a zero RetryInterval retries at once without blocking
            // the thread; the retry is logged either way.
            if (bulkOperation.RetryInterval != default(TimeSpan))
            {
                if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogRetry(exception, bulkOperation.RetryInterval);
                Thread.Sleep(bulkOperation.RetryInterval);
            }
            else
            {
                if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogRetry(exception, bulkOperation.RetryInterval);
            }
            retryCount++;
            return retry(retryCount);
        }

        var retryException = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), exception);
        if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogException(retryException);
        throw retryException;
    }

    /// <summary>
    /// Wraps a name in double quotes, which makes PostgreSQL keep its case.
    /// </summary>
    internal override string QuoteName(string name) {
    return "\"" + name + "\"";
    }
    /// <summary>
    /// Turns a table name into its quoted form. Input that already starts with a quote is returned
    /// unchanged, which makes the method idempotent. "sales.Orders" becomes "\"sales\".\"Orders\"".
    /// Only the first two dot-separated parts are used, so "a.b.c" becomes "\"a\".\"b\"". With
    /// DisableDotCheckForEscapeTableName set, "a.b" becomes "\"a.b\"".
    /// </summary>
    internal override string ToSubsetTableName(string table)
    {
      if (CoreExtensions.StartsWith_InvariantCulture_Core(table, "\"")) return table;

      if (table.Contains(".") && !Operation.DisableDotCheckForEscapeTableName)
      {
        string tableSchema = table.Split('.')[0];
        string tableName = table.Split('.')[1];
        return "\"" + tableSchema + "\"." + "\"" + tableName + "\"";
      }

      return "\"" + table + "\"";
    }

    /// <summary>
    /// Loads schema for the given tables, indexes their columns, caches them, and returns the first
    /// one. Names are normalised first, so cache keys match those built elsewhere.
    /// </summary>
    internal InformationSchema.Table GetTableSchema(bool checkCache, params string[] tables)
    {
      tables = tables.Select(ToSubsetTableName).ToArray();
      if (checkCache)
      {
        // With checkCache, tables already cached are dropped from the list. Their cached entries
        // are not returned here.
        tables = tables.Where(t => !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(t))).ToArray();
      }

      // Returns null when nothing remains to load, for example when every requested table was
      // already cached.
      if (tables.Length == 0) return null;

      var result = new Dictionary<string, InformationSchema.Table>();
      using (LazyConnectionSetup cm = new LazyConnectionSetup(Operation))
      {
          var informationSchemaTables = LoadTables(cm, tables);
          // A table whose Name is still null was not found; LoadTableColumns leaves Name unset
          // when a table yields no rows. LoadTables returns tables in request order, so index k
          // lines up with tables[k] and the error can name the right tables.
          if (informationSchemaTables.Any(t => t.Name == null))
          {
              var notFoundTables = new List<string>();
              for (int k = 0; k < informationSchemaTables.Count; k ++)
              {
                  if (informationSchemaTables[k].Name == null)
                  {
                      notFoundTables.Add(tables[k]);
                  }
              }
              throw new Exception("Oops! The following table has not been found " + String.Join(", ", notFoundTables.Select(s => "'" + s + "'")) + ". Ensure the table name have the right case sensitive and plural/singular.");
          }

          // ToDictionary throws ArgumentException if two loaded tables share a Name.
          result = informationSchemaTables.ToDictionary(k => k.Name);
      }
      // Builds the per-table column lookups. A name already present in
      // ColumnsDictionaryInsensitive is recorded in DuplicateColumnNames instead of being added,
      // so the first column with that key stays.
      foreach (var item in result)
      {
        foreach (var column in item.Value.Columns)
        {
            item.Value.ColumnsDictionary.Add(column.Name, column);
            if (item.Value.ColumnsDictionaryInsensitive.ContainsKey(column.Name))
            {
                item.Value.DuplicateColumnNames.Add(column.Name);
            }
            else
            {
                item.Value.ColumnsDictionaryInsensitive.Add(column.Name, column);
            }
        }
          if (!Operation.DisableInformationSchemaCache)
          {
              var cacheKey = BuildCacheKey(item.Value.Name);
              // AddOrUpdate replaces any existing entry, so a reload without checkCache refreshes
              // the cache.
              InformationSchemaManager.TableCache.AddOrUpdate(cacheKey, item.Value, (k, v) => item.Value);
          }
    }

      // Only the first dictionary entry is returned; any other loaded tables are reachable only
      // through the cache.
      return result.First().Value;
    }

    /// <summary>
    /// Returns one Table per requested name, in request order. The first path batches a LIMIT 0
    /// query per table and reads the provider's schema table for each result set. Any exception on
    /// that path switches to LoadTableColumns and keeps the exception in ex0. npgsqlTypes collects
    /// NodaTime columns that only the information-schema query can resolve. npgsqlTypesTimeStamp
    /// collects timestamp and time columns that a second query may correct.
    /// </summary>
    internal List<GarbeNia.Internal.InformationSchema.Table> LoadTables(LazyConnectionSetup cm, params string[] tables)
    {
        List<string> npgsqlTypes = new List<string>();
        string errorSuggestion = null;
        Exception ex0 = null;
        List<InformationSchema.Table> result = new List<InformationSchema.Table>();
        // NodaTime columns are only deferred when exactly one table is loaded, because the
        // fallback merges them into a single table.
        bool uniqueTable = tables.Count() == 1;
        List<string> npgsqlTypesTimeStamp = new List<string>();
        bool UsePostgreSqlGetInformationSchema2 = Operation.UsePostgreSqlGetInformationSchema2;

        if (!UsePostgreSqlGetInformationSchema2)
        {
            try
            {
                var template = "SELECT * FROM {0} LIMIT 0;" + System.Environment.NewLine;
                // One statement per table, so result set n of the reader belongs to tables[n].
                var sql = string.Join(System.Environment.NewLine, tables.Select(t => template.Replace("{0}", t)));
                using (var dbCommand = cm.Connection.CreateCommand())
                {
                    dbCommand.Transaction = Operation.Transaction;
                    dbCommand.CommandText = sql;
                    // isDateTimeOffset becomes true once any column is recognised as date or
                    // interval through its provider-specific type; that skips the later correction
                    // query. schemaName and tableName are overwritten on every row, so they end up
                    // holding the base table of the last row read.
                    bool isDateTimeOffset = false;
                    string schemaName = "";
                    string tableName = "";
                    // KeyInfo makes the provider fill in key and auto-increment details in the
                    // schema table, even though LIMIT 0 returns no data rows.
                    using (var dr = ExecuteReaderWithRetry(dbCommand, CommandBehavior.KeyInfo, Operation))
                    {
                        do
                        {
                            var dt = CoreExtensions.GetSchemaTable_Core(dr);

                            // result.Count equals the number of result sets already read, so each
                            // Table takes the name of the statement that produced it.
                            InformationSchema.Table table = new InformationSchema.Table {Name = tables[result.Count]};
                            result.Add(table);

                            foreach (DataRow dataRow in dt.Rows)
                            {
                                bool isTimeStamp = false;
                                var c = new InformationSchema.Column
                                {
                                    EscapedName = "\"" + dataRow["ColumnName"] + "\"",
                                    Name = dataRow["ColumnName"].ToString(),
                                    Ordinal = Convert.ToInt32(dataRow["ColumnOrdinal"]),
                                    Size = Convert.ToInt32(dataRow["ColumnSize"]),
                                    IsPrimaryKey = Convert.ToBoolean(dataRow["IsKey"]),
                                    IsIdentity = Convert.ToBoolean(dataRow["IsAutoIncrement"]),
                                    Precision = Convert.ToInt32(dataRow["NumericPrecision"]),
                                    Scale = Convert.ToInt32(dataRow["NumericScale"]),
                                    DataTypeName = dt.Columns.Contains("DataTypeName") ? dataRow["DataTypeName"].ToString() : "",
                                    isUpdatable = Convert.ToBoolean(dataRow["AllowDBNull"])
                                };
                                schemaName = dataRow["BaseSchemaName"].ToString();
                                tableName = dataRow["BaseTableName"].ToString();

                                // The lowercased .NET type name picks the type code; for example
                                // "System.Int32" becomes "system.int32" and maps to NpgsqlInteger.
                                var dataType = CoreExtensions.ToLower_InvariantCulture_Core(dataRow["DataType"].ToString());
                                bool resolved = true;
                                switch (dataType)
                                {
                                    case "system.guid":
                                        c.DbType = NpgsqlUuid;
                                        break;
                                    case "system.char":
                                        c.DbType = NpgsqlChar;
                                        break;
                                    case "system.byte[]":
                                        c.DbType = NpgsqlBytea;
                                        break;
                                    case "system.double":
                                        c.DbType = NpgsqlDouble;
                                        break;
                                    case "system.single":
                                        c.DbType = NpgsqlReal;
                                        break;
                                    case "system.boolean":
                                        c.DbType = NpgsqlBoolean;
                                        break;
                                    case "system.decimal":
                                        // Money columns also arrive as decimal. They get
                                        // UdtTypeName "money" and no DbType, which keeps them
                                        // apart from numeric.
                                        if (c.DataTypeName != null && c.DataTypeName.Contains("money"))
                                        {
                                            c.UdtTypeName = "money";
                                        }
                                        else
                                        {
                                            c.DbType = NpgsqlNumeric;
                                        }
                                        break;
                                    // Date and timestamptz columns are identified directly. Any
                                    // other DateTime column is provisionally typed as timestamp
                                    // and recorded, so the information-schema lookup below can
                                    // change it to date.
                                    case "system.datetime":
                                        if (dataRow["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlDate")
                                        {
                                            isDateTimeOffset = true;
                                            c.DbType = NpgsqlDate;
                                        }
                                        else if (dt.Columns.Contains("DataTypeName") &&
                                                 (dataRow["DataTypeName"].ToString() == "timestamptz" ||
                                                  dataRow["DataTypeName"].ToString() == "timestamp with time zone"))
                                        {
                                            c.DbType = NpgsqlTimestampTz;
                                        }
                                        else
                                        {
                                            npgsqlTypesTimeStamp.Add(c.Name);
                                            c.DbType = NpgsqlTimestamp;
                                        }
                                        break;
                                    case "system.timespan":
                                        // Interval is identified by its provider-specific type.
                                        // Other TimeSpan columns are provisionally typed as time
                                        // and recorded, so the lookup below can change them to
                                        // interval.
                                        if (dataRow["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlTimeSpan")
                                        {
                                            isDateTimeOffset = true;
                                            c.DbType = NpgsqlInterval;
                                        }
                                        else
                                        {
                                            npgsqlTypesTimeStamp.Add(c.Name);
                                            c.DbType = NpgsqlTime;
                                        }
                                        break;
                                    case "system.int16":
                                        c.DbType = NpgsqlSmallint;
                                        break;
                                    case "system.int32":
                                        c.DbType = NpgsqlInteger;
                                        break;
                                    case "system.int64":
                                        c.DbType = NpgsqlBigint;
                                        break;
                                    case "system.array":
                                        // DataTypeName is expected to end in "[]". For example,
                                        // "integer[]" is trimmed to "integer", resolved to
                                        // NpgsqlInteger, and OR-ed with NpgsqlArray. An unknown
                                        // element type throws from ResolveDbTypeCode. Either throw
                                        // lands in the catch below and switches to the fallback.
                                        if (c.DataTypeName != null && c.DataTypeName.Length > 2)
                                        {
                                            c.DbType = NpgsqlArray | ResolveDbTypeCode(c.DataTypeName.Substring(0, c.DataTypeName.Length - 2));
                                            break;
                                        }
                                        throw new System.Exception("Oops! Unsupported types : " + dataType + c.DataTypeName);
                                    case "system.string":
                                    case "character varying":
                                        // String-mapped columns are told apart by their PostgreSQL
                                        // type name; any name not listed becomes text.
                                        if (c.DataTypeName == "jsonb")
                                        {
                                            c.DbType = NpgsqlJsonb;
                                        }
                                        else if (c.DataTypeName == "json")
                                        {
                                            c.DbType = NpgsqlJson;
                                        }
                                        else if (c.DataTypeName == "public.ltree")
                                        {
                                            c.DbType = NpgsqlLTree;
                                        }
                                        else
                                        {
                                            c.DbType = NpgsqlText;
                                        }
                                        break;
                                    case "npgsqltypes.npgsqltsvector":
                                        c.DbType = NpgsqlTsVector;
                                        break;
                                    case "nettopologysuite.geometries.geometry":
                                        c.DbType = NpgsqlGeometry;
                                        break;
                                    default:
                                        resolved = false;
                                        break;
                                }

                                // An unmapped type is accepted only for a single table with a
                                // NodaTime type. Timestamp names are typed directly. Any other
                                // such column is recorded in npgsqlTypes and flagged, so it is
                                // left out of the table and added later by LoadTableColumns. Every
                                // other unmapped type clears the list and throws, which triggers
                                // the fallback.
                                if (!resolved)
                                {
                                    if (uniqueTable && dataType.Contains("nodatime."))
                                    {
                                        var dataTypeName = "";
                                        if (dt.Columns.IndexOf("DataTypeName") != -1)
                                        {
                                            dataTypeName = CoreExtensions.ToLower_InvariantCulture_Core(dataRow["DataTypeName"].ToString());
                                        }
                                        if (dataTypeName == "timestamp without time zone")
                                        {
                                            c.DbType = NpgsqlTimestamp;
                                        }
                                        else if (dataTypeName == "timestamp with time zone") { c.DbType = NpgsqlTimestampTz; }
                                        else
                                        {
                                            npgsqlTypes.Add(c.Name);
                                            isTimeStamp = true;
                                        }
                                    }
                                    else
                                    {
                                        npgsqlTypes.Clear();
                                        throw new Exception("Oops! Unsupported types : " + dataType);
                                    }
                                }

                                // Flagged columns are skipped entirely, including the identity and
                                // primary-key assignment.
                                if (!isTimeStamp)
                                {
                                    if (c.IsIdentity) table.IdentityColumn = c;
                                    if (c.IsPrimaryKey) table.PrimaryKeys.Add(c);
                                    table.Columns.Add(c);
                                }

                            }
                            // Adds the xmin column to each table read from the batch.
                            AddXminColumnIfMissing(table);
                        } while (dr.NextResult());
                    }
                    // Runs only when no column was already identified as date or interval and some
                    // column was typed provisionally. The query targets schemaName/tableName from
                    // the last schema row, and its results are applied to result.Last(). Single
                    // quotes are doubled so the names stay valid SQL literals.
                    if (!isDateTimeOffset && npgsqlTypesTimeStamp.Count > 0)
                    {
                        var firstTable = result.Last();
                        var sqlDateTimeOffset = $@"
        SELECT column_name, data_type FROM Information_Schema.Columns 
        WHERE table_schema = '{schemaName.Replace("'", "''")}'
        AND  table_name = '{tableName.Replace("'", "''")}'
        ORDER BY data_type
        ";
                        dbCommand.CommandText = sqlDateTimeOffset;
                        var dicDataType = new Dictionary<string, string>();
                        using (var dr2 = ExecuteReaderWithRetry(dbCommand, CommandBehavior.Default, Operation))
                        {
                            while (dr2.Read())
                            {

                                dicDataType.Add(dr2.GetString(0), dr2.GetString(1));
                            }
                        }
                        // Corrects the provisional types. A column reported as "date" becomes
                        // NpgsqlDate and "interval" becomes NpgsqlInterval; others keep their
                        // provisional type. A name missing from the lookup throws
                        // KeyNotFoundException, which is caught below.
                        foreach (var c in npgsqlTypesTimeStamp)
                        {
                            var data_type = dicDataType[c];
                            if (data_type == "date")
                            {
                                firstTable.Columns.Find(f => f.Name == c).DbType = NpgsqlDate;
                            }
                            else if (data_type == "interval")
                            {
                                firstTable.Columns.Find(f => f.Name == c).DbType = NpgsqlInterval;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure on the first path switches to the information-schema path.
                // errorSuggestion is kept only when the message mentions the first table name.
                UsePostgreSqlGetInformationSchema2 = true;
                ex0 = ex;
                if(ex.Message != null && ex.Message.Contains(tables.First()))
                {
                    errorSuggestion = ex.Message;
                }
            }
        }
        // The fallback also runs when NodaTime columns are pending. In that case it adds them to
        // the table the first path already built, passed as result.FirstOrDefault().
        if (UsePostgreSqlGetInformationSchema2 || npgsqlTypes.Count > 0)
        {
            try
            {
                return LoadTableColumns(cm, ex0, npgsqlTypes, result.FirstOrDefault(), tables);
            }
            catch (System.Exception)
            {
                // When the first error named the table, that original exception is rethrown
                // instead of the fallback's error.
                if (errorSuggestion != null)
                    throw ex0;
                throw;
            }
        }
        else
        {
            return result;
        }
    }

    /// <summary>
    /// Appends a synthetic "xmin" column of type NpgsqlXid unless a column with that name already
    /// exists, compared case-insensitively. Its Ordinal is Count + 1; a table with 5 columns gets
    /// 6. A table whose Columns is null is left alone.
    /// </summary>
    internal static void AddXminColumnIfMissing(InformationSchema.Table table)
    {
        if (table.Columns != null)
        {
            if (!table.Columns.Where(f => f.Name.Equals("xmin", StringComparison.OrdinalIgnoreCase)).Any())
            {
                GarbeNia.Internal.InformationSchema.Column c = new InformationSchema.Column
                {
                    EscapedName = "\"" + "xmin" + "\"",
                    Name = "xmin",
                    Ordinal = table.Columns.Count + 1,
                    Size = 0,
                    IsPrimaryKey = false,
                    IsIdentity = false,
                    DataTypeName = "xid",
                    DbType = NpgsqlXid,
                };
                table.Columns.Add(c);
            }
        }
    }

    /// <summary>
    /// Maps information-schema type names, as found in DataTypeName, to type codes for array
    /// element types; for example "double precision" gives NpgsqlDouble. An unknown name throws,
    /// and the message appends "[]" because callers pass array elements.
    /// </summary>
    internal int ResolveDbTypeCode(string type)
    {
        switch (type)
        {
            case "uuid":
                return NpgsqlUuid;
            case "bytea":
                return NpgsqlBytea;
            case "boolean":
                return NpgsqlBoolean;
            case "system.char":
                return NpgsqlChar;
            case "timestamp without time zone":
                return NpgsqlTimestamp;
            case "timestamp with time zone":
                return NpgsqlTimestampTz;
            case "numeric":
                return NpgsqlNumeric;
            case "double precision":
                return NpgsqlDouble;
            case "smallint":
                return NpgsqlSmallint;
            case "integer":
                return NpgsqlInteger;
            case "bigint":
                return NpgsqlBigint;
            case "real":
                return NpgsqlReal;
            case "text":
                return NpgsqlText;
            case "character varying":
                return NpgsqlText;
            case "interval":
                return NpgsqlInterval;
            case "date":
                return NpgsqlDate;
            default:
                throw new System.Exception("Oops! Unsupported types : " + type + "[]");
        }
    }


    /// <summary>
    /// Maps internal type names such as "int4", "float8" or "bpchar" to type codes on c. A null or
    /// unknown name leaves c.DbType unchanged, which the ARRAY branch below relies on to detect
    /// unsupported elements.
    /// </summary>
    internal void SetDbTypeFromTypeName(string type, InformationSchema.Column c)
    {
        if (type == null)
            return;

        switch (type)
        {
            case "uuid":
                c.DbType = NpgsqlUuid;
                break;
            case "bytea":
                c.DbType = NpgsqlBytea;
                break;
            case "bool":
                c.DbType = NpgsqlBoolean;
                break;
            case "bpchar":
                c.DbType = NpgsqlChar;
                break;
            case "timestamp":
                c.DbType = NpgsqlTimestamp;
                break;
            case "timestamptz":
                c.DbType = NpgsqlTimestampTz;
                break;
            case "numeric":
                c.DbType = NpgsqlNumeric;
                break;
            case "float8":
                c.DbType = NpgsqlDouble;
                break;
            case "int2":
                c.DbType = NpgsqlSmallint;
                break;
            case "int4":
                c.DbType = NpgsqlInteger;
                break;
            case "int8":
                c.DbType = NpgsqlBigint;
                break;
            case "float4":
                c.DbType = NpgsqlReal;
                break;
            case "text":
                c.DbType = NpgsqlText;
                break;
            case "varchar":
                c.DbType = NpgsqlText;
                break;
            case "interval":
                c.DbType = NpgsqlInterval;
                break;
            case "date":
                c.DbType = NpgsqlDate;
                break;
        }
    }
    /// <summary>
    /// Runs one INFORMATION_SCHEMA.COLUMNS query per table and returns the tables in request order.
    /// In the query, {0} is the bare table name, {1} an optional schema filter, and {2} the quoted
    /// schema prefix used by pg_get_serial_sequence. A table with no rows keeps a null Name, which
    /// GetTableSchema reports as not found. When npgsqlTypesTimeStamp is non-empty, only those
    /// columns are added, into ifx.
    /// </summary>
    internal List<GarbeNia.Internal.InformationSchema.Table> LoadTableColumns(LazyConnectionSetup cm, Exception e, List<string> npgsqlTypesTimeStamp, InformationSchema.Table ifx, params string[] tables)
    {
        var sql = @"
SELECT	
	table_schema AS ""BaseSchemaName"",
	table_name AS ""BaseTableName"",
	column_name AS ""ColumnName"",
	data_type AS ""DateType"",
	ordinal_position AS ""Ordinal"",
    udt_name AS ""UdtName"",
    numeric_precision  AS ""NumericPrecision"",
    numeric_scale AS ""NumericScale"",
	CASE WHEN EXISTS (
		SELECT 1 FROM
		INFORMATION_SCHEMA.TABLE_CONSTRAINTS X 
		JOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE AS Y USING (constraint_schema, constraint_name) 
		WHERE X.constraint_type = 'PRIMARY KEY' AND X.table_schema = A.table_schema AND X.table_name = A.table_name AND Y.column_name = A.column_name) 
	THEN 1 ELSE 0 END AS ""IsKey"",
    CASE WHEN pg_get_serial_sequence('{2}""' || TABLE_NAME || '""', COLUMN_NAME) IS NOT NULL
    THEN 1 ELSE 0 END AS ""IsIdentity"",
    is_nullable AS ""AllowDBNull"",
    character_maximum_length AS ""ColumnSize""
FROM INFORMATION_SCHEMA.COLUMNS AS A
WHERE {1} TABLE_NAME = '{0}'
;";

        List<GarbeNia.Internal.InformationSchema.Table> result = new List<GarbeNia.Internal.InformationSchema.Table>();
        foreach (var source in tables)
        {
            // All double quotes are stripped, and the schema is split off at the first dot. For
            // example, "\"sales\".\"Orders\"" gives irs "TABLE_SCHEMA = 'sales' AND ", irsEscaped
            // "\"sales\".", and mainSource "Orders". Without a dot, both prefixes stay empty and
            // the filter is by table name only.
            string mainSource = source.Replace("\"", "");
            string irs = "";
            string irsEscaped = "";
            if (mainSource.Contains("."))
            {
                irs = "TABLE_SCHEMA = '" + mainSource.Split('.')[0].Replace("'", "''") + "' AND ";
                irsEscaped = "\"" + mainSource.Split('.')[0].Replace("'", "''") + "\"" + ".";
                mainSource = mainSource.Split('.')[1];
            }
            // Single quotes are doubled in the table name so it stays a valid SQL literal.
            var sqlFinal = string.Format(sql, mainSource.Replace("\"", "").Replace("'", "''"), irs, irsEscaped);

            using (var dbCommand = cm.Connection.CreateCommand())
            {
                dbCommand.Transaction = Operation.Transaction;
                dbCommand.CommandText = sqlFinal;
                using (var dr = ExecuteReaderWithRetry(dbCommand, CommandBehavior.Default, Operation))
                {
                    InformationSchema.Table table = null;
                    // Merge mode: the columns found only here are appended to the table the first
                    // path built. That path only fills this list when a single table is loaded.
                    if (npgsqlTypesTimeStamp.Count != 0)
                    {
                        table = ifx;
                    }
                    else
                    {
                        table = new InformationSchema.Table();
                    }
                    result.Add(table);
                    while (dr.Read())
                    {
                        // Name is set from the first row only if empty, so a merged table keeps
                        // its existing name.
                        if (string.IsNullOrEmpty(table.Name))
                        {
                            table.Name = source;
                        }

                        // Null precision and scale become 0, and a null character_maximum_length
                        // becomes Size -1. isUpdatable is true when is_nullable is "YES".
                        InformationSchema.Column key = new InformationSchema.Column
                        {
                            EscapedName = "\"" + dr.GetString(dr.GetOrdinal("ColumnName")) + "\"",
                            Name = dr.GetString(dr.GetOrdinal("ColumnName")),
                            Ordinal = dr.GetInt32(dr.GetOrdinal("Ordinal")),
                            IsPrimaryKey = dr.GetInt32(dr.GetOrdinal("IsKey")) == 1,
                            IsIdentity = dr.GetInt32(dr.GetOrdinal("IsIdentity")) == 1,
                            UdtTypeName = dr.GetString(dr.GetOrdinal("UdtName")),
                            Precision = dr.IsDBNull(dr.GetOrdinal("NumericPrecision")) ? 0 : dr.GetInt32(dr.GetOrdinal("NumericPrecision")),
                            Scale = dr.IsDBNull(dr.GetOrdinal("NumericScale")) ? 0 : dr.GetInt32(dr.GetOrdinal("NumericScale")),
                            isUpdatable = string.Equals(dr.GetString(dr.GetOrdinal("AllowDBNull")), "YES", StringComparison.OrdinalIgnoreCase),
                            Size = dr.IsDBNull(dr.GetOrdinal("ColumnSize")) ? -1 : dr.GetInt32(dr.GetOrdinal("ColumnSize"))
                        };
                        // In merge mode, columns the first path already read are skipped, so none
                        // is added twice.
                        if (npgsqlTypesTimeStamp.Count != 0 && !npgsqlTypesTimeStamp.Any(s => s.Equals(key.Name, StringComparison.OrdinalIgnoreCase))) continue;
                        if (key.IsIdentity)
                            table.IdentityColumn = key;
                        if (key.IsPrimaryKey)
                            table.PrimaryKeys.Add(key);
                        table.Columns.Add(key);
                        // Each recognised data_type ends with continue, which moves on to the next
                        // row. The check after the switch therefore sees only unmatched types.
                        // Those are kept without a DbType when udt_name is non-empty, for example
                        // data_type "json" with udt_name "json".
                        string DateType = dr.GetString(dr.GetOrdinal("DateType"));
                        switch (DateType)
                        {
                            case "uuid":
                                key.DbType = NpgsqlUuid;
                                continue;
                            case "bytea":
                                key.DbType = NpgsqlBytea;
                                continue;
                            case "boolean":
                                key.DbType = NpgsqlBoolean;
                                continue;
                            case "system.char":
                            case "character":
                                key.DbType = NpgsqlChar;
                                continue;
                            case "timestamp without time zone":
                                key.DbType = NpgsqlTimestamp;
                                continue;
                            case "timestamp with time zone":
                                key.DbType = NpgsqlTimestampTz;
                                continue;
                            case "numeric":
                                key.DbType = NpgsqlNumeric;
                                continue;
                            case "double precision":
                                key.DbType = NpgsqlDouble;
                                continue;
                            case "smallint":
                                key.DbType = NpgsqlSmallint;
                                continue;
                            case "integer":
                                key.DbType = NpgsqlInteger;
                                continue;
                            case "bigint":
                                key.DbType = NpgsqlBigint;
                                continue;
                            case "real":
                                key.DbType = NpgsqlReal;
                                continue;
                            case "text":
                                key.DbType = NpgsqlText;
                                continue;
                            case "character varying":
                                key.DbType = NpgsqlText;
                                continue;
                            case "interval":
                                key.DbType = NpgsqlInterval;
                                continue;
                            case "date":
                                key.DbType = NpgsqlDate;
                                continue;
                            case "ARRAY":
                            {
                                var innerDataType = "ARRAY ";
                                // Array udt names carry a single leading underscore. For example,
                                // "_int4" is trimmed to "int4", resolved to NpgsqlInteger, and
                                // OR-ed with NpgsqlArray. A name of three characters or fewer, a
                                // double underscore, or an unknown element leaves DbType null and
                                // throws, with the first path's exception as the inner exception.
                                if (key.UdtTypeName != null && key.UdtTypeName.Length > 3)
                                {
                                    if (key.UdtTypeName.StartsWith("_") && !key.UdtTypeName.StartsWith("__"))
                                    {
                                        SetDbTypeFromTypeName(key.UdtTypeName.Substring(1, key.UdtTypeName.Length - 1), key);
                                        if (key.DbType != null)
                                            key.DbType = NpgsqlArray | (int)key.DbType;
                                        else
                                            key.DbType = null;
                                    }
                                }

                                if (key.DbType != null) continue;

                                if (key.UdtTypeName != null) innerDataType += key.UdtTypeName;

                                throw new System.Exception("Oops! Unsupported types : " + innerDataType, e);
                            }
                            case "USER-DEFINED":
                            {
                                // ltree gets its own code. Any other user-defined type with a
                                // udt_name is kept without a DbType.
                                if (key.UdtTypeName == "ltree")
                                {
                                    key.DbType = NpgsqlLTree;
                                    continue;
                                }

                                if (!string.IsNullOrEmpty(key.UdtTypeName)) continue;
                                throw new System.Exception("Oops! Unsupported types : " + DateType);
                            }
                        }

                        if (string.IsNullOrEmpty(key.UdtTypeName)) throw new System.Exception("Oops! Unsupported types : " + DateType);
                    }

                    // The xmin column is added here too, after the table's rows have been read.
                    AddXminColumnIfMissing(table);
                }
            }
        }

        return result;
    }

    internal override InformationSchema.Table GetTable()
    {
        // Loads the mapped table without skipping cached entries, so the cache is refreshed with
        // the result.
        return GetTableSchema(false, Operation.Context.MappedName);
    }

    internal override void Initialize()
    {
        // Caps BatchSize so that batch size times the column count stays at or below maxParams.
        // Delete counts Fallbacks; other actions count Overrides. For example, 10 overrides give
        // 2090 / 10 = 209, so a BatchSize of 500 becomes 209. A count of zero makes the integer
        // division throw DivideByZeroException.
        var maxParams = 2090;
        var modValue = Operation.ActionType == BulkOperationActionType.Delete ? Operation.Context.Fallbacks.Count : Operation.Context.Overrides.Count;
        var maxBatchSize = maxParams / modValue;
        Operation.BatchSize = Math.Min(Operation.BatchSize, maxBatchSize);
    }

    internal override BulkOperationExecutor Context
    {
        get
        {
            return Sink;
        }
    }

    /// <summary>
    /// Delegates batch production to Source for the current Operation.
    /// </summary>
    internal override List<BulkBatch> GetColumns()
    {
        return Source.Execute(Operation);
    }
    /// <summary>
    /// Hands the batches to Sink for execution.
    /// </summary>
    internal override void SetColumns(List<BulkBatch> sqlCodeGroup)
    {
        Sink.Execute(sqlCodeGroup);
    }

    internal override string GetSchemaName()
    {
        // Returns the full cache key for the mapped table, not only a schema name.
        return BuildCacheKey(Operation.Context.MappedName);
    }

    /// <summary>
    /// The key combines the type name, data source, database, quoted table name, and the connection
    /// string that includes the default current schema. The same table name on another server,
    /// database or schema setting therefore gets its own entry. Because ToSubsetTableName is
    /// idempotent, "Orders" and "\"Orders\"" produce the same key. Each call opens its own
    /// LazyConnectionSetup and disposes it in finally.
    /// </summary>
    internal string BuildCacheKey(string tableName)
    {
        var cm = new LazyConnectionSetup(Operation);
        try
        {
            var conn = cm.Connection;

            return GetType().FullName + ";" + conn.DataSource + "." + conn.Database + "." + ToSubsetTableName(tableName) + "." + ConnectionKeys.GetConnectionStringWithDefaultCurrentSchema(conn);
        }
        finally
        {
            if (cm != null) cm.Dispose();
        }
    }

    /// <summary>
    /// The schema is trimmed and quoted unless it already starts with a quote; the table is
    /// appended as given. For example, (" sales ", "\"Orders\"") gives "\"sales\".\"Orders\"".
    /// </summary>
    internal override string BuildQualifiedName(string schema, string table)
    {
        schema = schema.Trim();
        return (CoreExtensions.StartsWith_InvariantCulture_Core(schema, "\"") ? schema : "\"" + schema + "\"") + "." + table;
    }
}
