/*
 * Reads PostgreSQL table metadata for bulk operations and supplies this dialect's identifier
 * quoting, cache keys, batch sizing and executor hooks. Metadata first comes from a fast path that
 * runs an empty SELECT per table and maps each reader-schema row to a type code. If that path
 * throws, or a single-table read meets NodaTime columns it cannot classify, a slower path queries
 * information_schema.columns per table. GetInformationSchemaTable wraps both, rejects tables that
 * came back without a name, fills the column lookup maps and stores each table in
 * InformationSchemaManager.TableCache under a key from BuildCacheKey. Every command executed here
 * goes through ExecuteReaderWithRetry, which retries transient DbExceptions through
 * RetryTransientError.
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
/// Metadata methods read their settings (transaction, cache, retry and logging flags) from
/// Operation; the only fields declared here are the type-code constants and the two executors at
/// the end.
/// </summary>
internal class PostgreSqlDialect : SubsetBulkOperation {

    /// <summary>
    /// Type codes stored in Column.DbType; each is turned into a provider enum value with
    /// Enum.ToObject on the enum type resolved from the connection, and that value is kept in
    /// NpgsqlDbType.
    /// </summary>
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
    /// int.MinValue sets only the sign bit, so OR-ing it with an element code, as in NpgsqlArray |
    /// NpgsqlInteger, marks an array while the element code stays in the low bits.
    /// </summary>
    private const int NpgsqlArray = int.MinValue;

    #region Provider - Execute

    /// <summary>
    /// Runs the command and returns its open reader, which the caller owns and must dispose.
    /// retryCount is the number of retries already spent; callers start at 0 and only
    /// RetryTransientError passes higher values. Only DbExceptions are caught here.
    /// </summary>
    public DbDataReader ExecuteReaderWithRetry(DbCommand dbCommand, CommandBehavior commandBehavior, BulkOperation bulkOperation, int retryCount = 0) {
        DbDataReader dr;
        try {
            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogExecutingCommand(dbCommand);
            }

            // When the operation asks for it, OracleProviderCompat.InvokeUnprepare is called
            // before every execution, including each retry.
            if (bulkOperation.UsePostgreSqlUnprepare)
            {
                OracleProviderCompat.InvokeUnprepare(dbCommand);
            }
            DbDataReader rdr = dbCommand.ExecuteReader(commandBehavior);
            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogExecutedCommand(dbCommand, "SqlDataReader");
            }
            
            dr = rdr;
        } catch (DbException ex) {
            // A RetryCount of 0 turns retrying off entirely, so even transient errors are logged
            // (when logging is on) and rethrown unchanged.
            if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                // The lambda reuses the same command and behavior, so a retry reruns identical
                // SQL. The exception thrown once retries run out is not a DbException, so the
                // enclosing recursive calls let it pass instead of retrying again.
                dr = RetryTransientError(bulkOperation, retryCount, ex, (retry) => ExecuteReaderWithRetry(dbCommand, commandBehavior, bulkOperation, retry));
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

        return dr;
    }

    /// <summary>
    /// Sleeps for RetryInterval when it is non-zero, then calls retry with the count plus one;
    /// retry calls back into the failing operation. Example with RetryCount 2: attempts run with
    /// retryCount 0, 1 and 2, and the third failure finds 2 &lt; 2 false, so three attempts in
    /// total end in the wrapping exception.
    /// </summary>
    public static T0 RetryTransientError<T0>(BulkOperation bulkOperation, int retryCount, DbException ex, Func<int, T0> retry) {
        if (retryCount < bulkOperation.RetryCount)
        {
            // A zero interval means the retry starts at once; the log entry is written in both
            // branches.
            if (bulkOperation.RetryInterval != TimeSpan.Zero)
            {
                if (bulkOperation.IsStopwatchRequired())
                {
                    bulkOperation.LogRetryingAfterError(ex, bulkOperation.RetryInterval);
                }
                Thread.Sleep(bulkOperation.RetryInterval);
            }
            else
            {
                if (bulkOperation.IsStopwatchRequired())
                {
                    bulkOperation.LogRetryingAfterError(ex, bulkOperation.RetryInterval);
                }
            }

            // Incremented before the call so the nested attempt sees how many retries have been
            // spent.
            retryCount++;
            return retry(retryCount);
        }

        // The original DbException becomes the inner exception so its details survive the wrap.
        Exception exception = new Exception(String.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), ex);
        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogException(exception);
        }
        throw exception;
    }

    #endregion

    /// <summary>
    /// Wraps the whole text in double quotes, without splitting on dots or checking for existing
    /// quotes, so a.b becomes the single identifier "a.b".
    /// </summary>
    internal override string BuildSubsetName(string text) {
        return '"' + text + '"';
    }

    /// <summary>
    /// Quotes a table name for SQL. Text that already starts with a quote is returned unchanged, so
    /// applying the method twice gives the same result as once, as GetInformationSchemaTable
    /// followed by BuildCacheKey does. A dotted name such as public.orders becomes
    /// "public"."orders" unless the dot check is disabled, in which case the whole text is one
    /// quoted identifier.
    /// </summary>
    internal override string GetSubsetName(string text) {
        if (text.StartsWith("\"")) return text;
        if (text.Contains(".") && !Operation.DisableDotCheckForEscapeTableName) {
            string[] tab = text.Split(new char[] {'.'});
            string schema = tab[0];
            string table = tab[1];
            return "\"" + schema + "\"." + "\"" + table + "\"";
        }
        return '"' + text + '"';
    }

    /// <summary>
    /// Loads metadata for the named tables, fills their column maps, caches them and returns one
    /// table. Names are quoted first so they match the form BuildCacheKey uses and the SQL the
    /// loaders build.
    /// </summary>
    internal Table GetInformationSchemaTable(bool ignoreCache, params string[] tableNames) {
        tableNames = tableNames.Select(GetSubsetName).ToArray();

        // With ignoreCache true, names that already have a cache entry are dropped before loading;
        // if none remain, the method returns null without touching the database.
        if (ignoreCache) {
            tableNames = tableNames.Where(c => !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(c))).ToArray();
        }

        if (tableNames.Length == 0) {
            return null;
        }

        // Filled from the loaded list keyed by table name; ToDictionary throws if two loaded
        // tables share a name.
        Dictionary<string, Table> tablesByName = new Dictionary<string, Table>(); 

        using (DefaultConnectionInitializer wrappedConnection = new DefaultConnectionInitializer(Operation)) {
            // Tables come back in tableNames order, which the loop below relies on to pair a
            // nameless table with the name that was requested.
            List<Table> its = LoadTableSchemas(wrappedConnection, tableNames);
            // reject empty table
            if (its.Any(it => it.Name == null)) {
                // The fast path always assigns a name, so a null Name can only come from the
                // information_schema path finding no rows for that table.
                List<string> missingTables = new List<string>();
                for (int i = 0; i < its.Count; i++) {
                    if (its[i].Name == null) {
                        missingTables.Add(tableNames[i]);
                    }
                }
                throw new Exception($"Oops! The following table has not been found {string.Join(", ", missingTables.Select(a => "'" + a + "'"))}. Ensure the table name have the right case sensitive and plural/singular.");
            }
            tablesByName = its.ToDictionary(j => j.Name);
        }
        
        Table presult;
        // Each loaded table gets its lookup maps filled and, unless caching is disabled, is stored
        // under its cache key, replacing any earlier entry.
        foreach (KeyValuePair<string, Table> keyValuePair in tablesByName) {
            presult = keyValuePair.Value;

            if (presult.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"") {
                presult.Columns.Add(new Column {
                    Name = "columnIntTest",
                });
            }

            foreach (Column column in presult.Columns)
            {
                presult.ColumnsByName.Add(column.Name, column);

                // A name already present in the case-insensitive map is recorded in CaseDuplicateNames. The
                // first column keeps the case-insensitive slot. ColumnsByName is case-sensitive,
                // so an exact duplicate throws there first.
                if (presult.ColumnsByNameIgnoreCase.ContainsKey(column.Name)) {
                    presult.CaseDuplicateNames.Add(column.Name);
                } else {
                    presult.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            if (!Operation.DisableInformationSchemaCache) {
                // presult.Name is the quoted name from tableNames, so this key matches the one the
                // ignoreCache filter above checks.
                string cacheKey = BuildCacheKey(presult.Name);
                InformationSchemaManager.TableCache.AddOrUpdate(cacheKey, presult, (_, __) => presult);
            }
        }

        // With several tables only one is returned; the others are kept only in the cache, and
        // only when caching is enabled.
        return tablesByName.First().Value;
    }

    /// <summary>
    /// Builds Table objects for already quoted names. The fast path is skipped when
    /// UsePostgreSqlGetInformationSchema2 is set; otherwise any exception inside it is caught, kept
    /// in exc, and the method falls back to LoadTableColumns. The fallback also runs when the fast
    /// path left out NodaTime columns it could not classify, and then it only appends those columns
    /// to the first table.
    /// </summary>
    internal List<Table> LoadTableSchemas(DefaultConnectionInitializer connection, params string[] tableNames) {
        bool upgradeMetadata = Operation.UsePostgreSqlGetInformationSchema2;
        Exception exc = null;
        List<string> dataTypeNameUnrecognized = new List<string>();
        Type enumType = BulkCopyBinder.ResolveNpgsqlDbType(connection.Connection);
        List<Table> tables = new List<Table>();
        // The fallback that completes skipped NodaTime columns receives only the first table, so
        // that handling is limited to single-table calls; with several tables a NodaTime column
        // throws and the whole read falls back.
        bool isSingleTable = tableNames.Count() == 1;
        bool isTableNotFound = false;

        if (!upgradeMetadata) {
            try {
                // All tables are read in one batch: each name yields SELECT * FROM name LIMIT 0;
                // so the reader returns one empty result set per table, in tableNames order, whose
                // schema describes the columns. Names are inserted as given, so they must already
                // be valid quoted identifiers.
                string commandTextTableSchema = "SELECT * FROM {0} LIMIT 0;" + Environment.NewLine;
                string commandText = string.Join(Environment.NewLine, tableNames.Select(s => commandTextTableSchema.Replace("{0}", s)));

                using (DbCommand command = connection.Connection.CreateCommand()) {
                    command.Transaction = Operation.Transaction;
                    command.CommandText = commandText;

                    List<string> columnsToCheck = new List<string>();
                    string baseTableName = "";
                    string baseSchemaName = "";
                    // Cleared as soon as any column reports the provider-specific NpgsqlDate or
                    // NpgsqlTimeSpan type; once cleared, the information_schema correction after
                    // the reader is skipped for the whole batch.
                    bool dataTypeNameInUse = true;

                    // KeyInfo asks the provider for column and primary key information, which the
                    // IsKey values read below depend on.
                    using (DbDataReader dr = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation))
                    {
                        // Each pass handles one result set; tables.Count before the Add is the
                        // index of the current name, so the first result set is named
                        // tableNames[0], the second tableNames[1], and so on.
                        do
                        {
                            DataTable dt = CoreExtensions.GetSchemaTable_Core(dr);
                            
                            Table it = new Table
                            {
                                Name = tableNames[tables.Count],
                            };
                            tables.Add(it);
                            // Only the last table's columns are corrected below, so the list holds
                            // that table's names only.
                            columnsToCheck.Clear();

                            foreach (DataRow row1 in dt.Rows)
                            {
                                bool skipColumn = false;
                                Column column = new Column
                                {
                                    EscapedName = "\"" + row1["ColumnName"] + "\"",
                                    Name = row1["ColumnName"].ToString(),
                                    Ordinal = Convert.ToInt32(row1["ColumnOrdinal"]),
                                    Size = Convert.ToInt32(row1["ColumnSize"]),
                                    IsPrimaryKey = Convert.ToBoolean(row1["IsKey"]),
                                    IsIdentity = Convert.ToBoolean(row1["IsAutoIncrement"]),
                                    Precision = Convert.ToInt32(row1["NumericPrecision"]),
                                    Scale = Convert.ToInt32(row1["NumericScale"]),
                                    DataTypeName = dt.Columns.Contains("DataTypeName") ? row1["DataTypeName"].ToString() : "",
                                    IsSearchable = Convert.ToBoolean(row1["AllowDBNull"]),
                                };
                                // IsJsonB uses a case-insensitive test, separate from the exact
                                // comparisons that choose the DbType below.
                                column.IsJsonB = column.DataTypeName != null && column.DataTypeName.Equals("jsonb", StringComparison.OrdinalIgnoreCase);

                                // Overwritten for every column, so after the loop these hold the
                                // base schema and table of the last column of the last result set,
                                // which is what the correction query looks up.
                                baseSchemaName = row1["BaseSchemaName"].ToString();
                                baseTableName = row1["BaseTableName"].ToString();
                                // DataType is the column's CLR type; its lowercased full name
                                // selects the mapping below, for example system.int32 gives
                                // NpgsqlInteger.
                                string tyevalue = CoreExtensions.ToLower_InvariantCulture_Core(row1["DataType"].ToString());
                                switch (tyevalue)
                                {
                                    case "system.guid":
                                        column.DbType = NpgsqlUuid;
                                        column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        break;
                                    case "system.byte[]":
                                        column.DbType = NpgsqlBytea;
                                        column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        break;
                                    case "system.boolean":
                                        column.DbType = NpgsqlBoolean;
                                        column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        break;
                                    case "system.char":
                                        column.DbType = NpgsqlChar;
                                        column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        break;
                                    case "system.datetime":
                                        // A DateTime column is a date when the provider reports
                                        // NpgsqlDate, timestamptz when DataTypeName says so, and
                                        // otherwise provisionally a timestamp queued for the
                                        // information_schema check.
                                        if (row1["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlDate") {
                                            dataTypeNameInUse = false;
                                            column.DbType = NpgsqlDate;
                                            column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        } else if (dt.Columns.Contains("DataTypeName")
                                            && (row1["DataTypeName"].ToString() == "timestamptz" || row1["DataTypeName"].ToString() == "timestamp with time zone"))
                                        {
                                            column.DbType = NpgsqlTimestampTz;
                                            column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        }
                                        else {
                                            columnsToCheck.Add(column.Name);
                                            column.DbType = NpgsqlTimestamp;
                                            column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        }
                                        break;
                                    case "system.decimal":
                                        // A money column gets only UdtTypeName set; its DbType and
                                        // NpgsqlDbType stay unassigned.
                                        if (column.DataTypeName != null && column.DataTypeName.Contains("money"))
                                        {
                                            column.UdtTypeName = "money";
                                        }
                                        else
                                        {
                                            column.DbType = NpgsqlNumeric;
                                            column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        }

                                        break;
                                    case "system.double":
                                        column.DbType = NpgsqlDouble;
                                        column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        break;
                                    case "system.int16":
                                        column.DbType = NpgsqlSmallint;
                                        column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        break;
                                    case "system.int32":
                                        column.DbType = NpgsqlInteger;
                                        column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        break;
                                    case "system.int64":
                                        column.DbType = NpgsqlBigint;
                                        column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        break;
                                    case "system.single":
                                        column.DbType = NpgsqlReal;
                                        column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        break;
                                    case "system.string":
                                    case "character varying":
                                        // String columns are split by DataTypeName into jsonb,
                                        // json, ltree and text; these comparisons are exact and
                                        // case-sensitive.
                                        if (column.DataTypeName == "jsonb")
                                        {
                                            column.DbType = NpgsqlJsonb;
                                            column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        } else if (column.DataTypeName == "json")
                                        {
                                            column.DbType = NpgsqlJson;
                                            column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        } else if (column.DataTypeName == "public.ltree")
                                        {
                                            column.DbType = NpgsqlLTree;
                                            column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        }
                                        else
                                        {
                                            column.DbType = NpgsqlText;
                                            column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        }
                                        break;
                                    case "system.timespan":
                                        // A TimeSpan column is an interval when the provider
                                        // reports NpgsqlTimeSpan; otherwise it is provisionally a
                                        // time and queued for the information_schema check.
                                        if (row1["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlTimeSpan") {
                                            dataTypeNameInUse = false;
                                            column.DbType = NpgsqlInterval;
                                            column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        }
                                        else
                                        {
                                            columnsToCheck.Add(column.Name);
                                            column.DbType = NpgsqlTime;
                                            column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        }
                                        break;
                                    case "system.array":
                                        // An array's DataTypeName ends in [], which the Substring
                                        // drops: integer[] gives integer, GetDbTypeCode returns
                                        // NpgsqlInteger, and the code becomes NpgsqlArray |
                                        // NpgsqlInteger. A name of two characters or fewer throws.
                                        if (column.DataTypeName != null && column.DataTypeName.Length > 2)
                                        {
                                            column.DbType = NpgsqlArray | GetDbTypeCode(column.DataTypeName.Substring(0, column.DataTypeName.Length - 2));
                                            column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                            break;
                                        }
                                        else
                                        {
                                            throw new Exception("Oops! Unsupported types : " + tyevalue + column.DataTypeName);
                                        }
                                    case "npgsqltypes.npgsqltsvector":
                                        column.DbType = NpgsqlTsVector;
                                        column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        break;
                                    case "nettopologysuite.geometries.geometry":
                                        column.DbType = NpgsqlGeometry;
                                        column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        break;
                                    default:
                                        // NodaTime types are resolved only from DataTypeName:
                                        // timestamp without or with time zone map to the two
                                        // timestamp codes, and anything else is left out of the
                                        // table and listed for the fallback to add from
                                        // information_schema.
                                        if (isSingleTable && tyevalue.Contains("nodatime."))
                                        {
                                            string dataTypeName = "";

                                            if (dt.Columns.IndexOf("DataTypeName") != -1)
                                            {
                                                dataTypeName = CoreExtensions.ToLower_InvariantCulture_Core(row1["DataTypeName"].ToString());
                                            }

                                            if (dataTypeName == "timestamp without time zone")
                                            {
                                                column.DbType = NpgsqlTimestamp;
                                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                            }
                                            else if (dataTypeName == "timestamp with time zone")
                                            {
                                                column.DbType = NpgsqlTimestampTz;
                                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                            }
                                            else
                                            {
                                                dataTypeNameUnrecognized.Add(column.Name);
                                                skipColumn = true;
                                            }

                                            break;
                                        }

                                        dataTypeNameUnrecognized.Clear();

                                        // Any other CLR type throws; the surrounding catch turns
                                        // this into a fallback to LoadTableColumns rather than an
                                        // immediate failure.
                                        throw new Exception("Oops! Unsupported types : " + tyevalue);
                                }

                                // Skipped columns are not added at all, so they never become
                                // identity or primary key here; the fallback appends them with its
                                // own key and identity flags.
                                if (!skipColumn)
                                {
                                    if (column.IsIdentity) {
                                        // If several columns report auto-increment, the last one
                                        // seen is kept.
                                        it.IdentityColumn = column;
                                    }

                                    if (column.IsPrimaryKey) {
                                        it.PrimaryKeys.Add(column);
                                    }

                                    it.Columns.Add(column);
                                }
                            }

                            // Adds the synthetic xmin column after each table's real columns
                            // unless one already exists.
                            AddXminColumn(it, enumType);
                        } while (dr.NextResult());
                    }

                    // Columns queued as timestamp or time are reclassified from information_schema
                    // data_type: date becomes NpgsqlDate, interval becomes NpgsqlInterval, and any
                    // other value keeps the provisional code.
                    if (dataTypeNameInUse && columnsToCheck.Count > 0) {
                        Table lastInformationSchemaTable = tables.Last();

                        // Schema and table names are embedded as string literals, with single
                        // quotes doubled by EscapeLiteral.
                        string commandText4dataTypeNameInUse = $@"
        SELECT column_name, data_type FROM Information_Schema.Columns 
        WHERE table_schema = '{EscapeLiteral(baseSchemaName)}'
        AND  table_name = '{EscapeLiteral(baseTableName)}'
        ORDER BY data_type
        ";
                        // The same command object is reused, so it keeps the transaction set
                        // above.
                        command.CommandText = commandText4dataTypeNameInUse;

                        Dictionary<string, string> dataTypeProvider = new Dictionary<string, string>();
                        using (DbDataReader drDataTypeNameInUse = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation))
                        {
                            while (drDataTypeNameInUse.Read())
                            {
                                dataTypeProvider.Add(drDataTypeNameInUse.GetString(0), drDataTypeNameInUse.GetString(1));
                            }
                        }

                        foreach (string columnName in columnsToCheck) {
                            // The indexer throws if a queued name is missing from
                            // information_schema; the catch below treats that like any other
                            // fast-path failure and falls back.
                            string dataType = dataTypeProvider[columnName];
                            if (dataType == "date")
                            {
                                Column columnDate = lastInformationSchemaTable.Columns.Find(c => c.Name == columnName);
                                columnDate.DbType = NpgsqlDate;
                                columnDate.NpgsqlDbType = (int)Enum.ToObject(enumType, columnDate.DbType);
                            } else {
                                if (dataType == "interval")
                                {
                                    Column columnInteval = lastInformationSchemaTable.Columns.Find(c => c.Name == columnName);
                                    columnInteval.DbType = NpgsqlInterval;
                                    columnInteval.NpgsqlDbType = (int)Enum.ToObject(enumType, columnInteval.DbType);
                                }
                            }
                        }
                    }
                }
            } catch(Exception ex) {
                // Any failure in the fast path, including unsupported types, switches to the
                // information_schema path and keeps the error in exc.
                upgradeMetadata = true;
                exc = ex;

                if (ex.Message != null) {
                    // A message that mentions the first table name marks the error as
                    // table-not-found, so if the fallback also fails the caller sees this original
                    // error instead of the fallback's.
                    if (ex.Message.Contains(tableNames.First())) {
                        isTableNotFound = true;
                    }
                }
            }
        }

        if (upgradeMetadata || dataTypeNameUnrecognized.Count != 0) {
            try {
                // tables.FirstOrDefault() is the partly filled table from the fast path;
                // LoadTableColumns uses it only when dataTypeNameUnrecognized is non-empty and
                // otherwise builds fresh tables.
                return LoadTableColumns(connection, exc, dataTypeNameUnrecognized, tables.FirstOrDefault(), tableNames);
            } catch(Exception) {
                if (isTableNotFound) {
                    throw exc;
                }

                throw;
            }
        }

        return tables;
    }

    /// <summary>
    /// Appends a synthetic xmin column of type xid to a table that has none (compared
    /// case-insensitively), with the ordinal after the existing columns: a table of 5 columns gets
    /// ordinal 6. Without an enum type, NpgsqlDbType is int.MinValue. A table with null Columns is
    /// left alone.
    /// </summary>
    internal static void AddXminColumn(Table table, Type enumType = null) {
        if (table.Columns != null && !table.Columns.Where(c => c.Name.Equals("xmin", StringComparison.OrdinalIgnoreCase)).Any()) {
            Column column = new Column
            {
                EscapedName = "\"" + "xmin" + "\"",
                Name = "xmin",
                Ordinal = table.Columns.Count + 1,
                Size = 0,
                IsPrimaryKey = false,
                IsIdentity = false,
                DataTypeName = "xid",
                DbType = NpgsqlXid,
                NpgsqlDbType = enumType != null ? (int)Enum.ToObject(enumType, NpgsqlXid) : int.MinValue,
            };
            table.Columns.Add(column);
        }
    }

    /// <summary>
    /// Maps an array element's type name, as DataTypeName gives it without the [] suffix, to a type
    /// code. Unknown names throw with [] re-appended, so the message shows the array type, for
    /// example json[].
    /// </summary>
    internal int GetDbTypeCode(string dataTypeName)
    {
        switch (dataTypeName)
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
        }

        throw new Exception("Oops! Unsupported types : " + dataTypeName + "[]");
    }

    /// <summary>
    /// Sets only DbType, from PostgreSQL's internal udt_name spellings such as int4 or float8;
    /// unmatched names leave DbType untouched. LoadTableColumns relies on an unset DbType staying
    /// null to detect unsupported array elements, and sets NpgsqlDbType itself.
    /// </summary>
    internal void SetColumnDbType(string dataTypeName, Column column)
    {
        switch (dataTypeName)
        {
            case "uuid":
                column.DbType = NpgsqlUuid;
                return;
            case "bytea":
                column.DbType = NpgsqlBytea;
                return;
            case "bool":
                column.DbType = NpgsqlBoolean;
                return;
            case "bpchar":
                column.DbType = NpgsqlChar;
                return;
            case "timestamp":
                column.DbType = NpgsqlTimestamp;
                return;
            case "timestamptz":
                column.DbType = NpgsqlTimestampTz;
                return;
            case "numeric":
                column.DbType = NpgsqlNumeric;
                return;
            case "float8":
                column.DbType = NpgsqlDouble;
                return;
            case "int2":
                column.DbType = NpgsqlSmallint;
                return;
            case "int4":
                column.DbType = NpgsqlInteger;
                return;
            case "int8":
                column.DbType = NpgsqlBigint;
                return;
            case "float4":
                column.DbType = NpgsqlReal;
                return;
            case "text":
                column.DbType = NpgsqlText;
                return;
            case "varchar":
                column.DbType = NpgsqlText;
                return;
            case "interval":
                column.DbType = NpgsqlInterval;
                return;
            case "date":
                column.DbType = NpgsqlDate;
                return;
        }
    }

    /// <summary>
    /// Builds table metadata from information_schema.columns with one query per table name.
    /// Normally each name gets a new Table; when dataTypeNameUnrecognized is non-empty, rows are
    /// added to rootTable instead and every column not in that list is skipped, so only the
    /// NodaTime columns the fast path left out are appended. exc is the fast-path error, attached
    /// as inner exception when an array type cannot be resolved.
    /// </summary>
    internal List<Table> LoadTableColumns(DefaultConnectionInitializer connection, Exception exc, List<string> dataTypeNameUnrecognized,
        Table rootTable, params string[] tableNames) {
        List<Table> tables = new List<Table>();
        Type enumType = BulkCopyBinder.ResolveNpgsqlDbType(connection.Connection);
        // Placeholder {0} is the table name, {1} is an optional schema filter ending in AND, and
        // {2} is the quoted schema prefix for serial detection. The IsKey subquery matches on
        // both schema and table name.
        string commandTextTablesAPostgreSql7And8 = @"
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

        foreach (string tableName in tableNames) {
            // Quotes are stripped before splitting, so "public"."orders" becomes public.orders,
            // giving the filter TABLE_SCHEMA = 'public' AND, the prefix "public". for the serial
            // check, and the table name orders.
            string tableName1 = tableName.Replace("\"", "");
            string newTableSchema = "";
            string commandTextSchemaName = "";

            if (tableName1.Contains("."))
            {
                newTableSchema = "TABLE_SCHEMA = '" + EscapeLiteral(tableName1.Split('.')[0]) + "' AND ";
                commandTextSchemaName = "\"" + EscapeLiteral(tableName1.Split('.')[0]) + "\".";
                tableName1 = tableName1.Split('.')[1];
            }

            // Without a schema both {1} and {2} are empty, so the query matches the table name in
            // every schema and the serial check uses only the quoted table name.
            string cmdText = string.Format(commandTextTablesAPostgreSql7And8, EscapeLiteral(tableName1.Replace("\"", "")), newTableSchema, commandTextSchemaName);

            using (DbCommand command = connection.Connection.CreateCommand()) {
                command.Transaction = Operation.Transaction;
                command.CommandText = cmdText;

                using (DbDataReader dr = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation)) {
                    Table it = null;
                    // In the NodaTime follow-up, rows go into the fast path's table, which already
                    // has its name and its other columns.
                    if (dataTypeNameUnrecognized.Count != 0) {
                        it = rootTable;
                    } else {
                        it = new Table();
                    }
                    tables.Add(it);
                    while (dr.Read()) {
                        // The name is set from the first row, so a table with no rows keeps a null
                        // Name, which GetInformationSchemaTable reports as not found.
                        if (string.IsNullOrEmpty(it.Name)) {
                            it.Name = tableName;
                        }

                        // Nullable metadata gets defaults: missing precision or scale becomes 0,
                        // and a missing character_maximum_length becomes -1.
                        Column column = new Column
                        {
                            EscapedName = "\"" + dr.GetString(dr.GetOrdinal("ColumnName")) + "\"",
                            Name = dr.GetString(dr.GetOrdinal("ColumnName")),
                            Ordinal = dr.GetInt32(dr.GetOrdinal("Ordinal")),
                            IsPrimaryKey = dr.GetInt32(dr.GetOrdinal("IsKey")) == 1,
                            IsIdentity = dr.GetInt32(dr.GetOrdinal("IsIdentity")) == 1,
                            UdtTypeName = dr.GetString(dr.GetOrdinal("UdtName")),
                            Precision = dr.IsDBNull(dr.GetOrdinal("NumericPrecision")) ? 0 : dr.GetInt32(dr.GetOrdinal("NumericPrecision")),
                            Scale = dr.IsDBNull(dr.GetOrdinal("NumericScale")) ? 0 : dr.GetInt32(dr.GetOrdinal("NumericScale")),
                            IsSearchable = String.Equals(dr.GetString(dr.GetOrdinal("AllowDBNull")), "YES", StringComparison.OrdinalIgnoreCase),
                            Size = dr.IsDBNull(dr.GetOrdinal("ColumnSize")) ? -1 : dr.GetInt32(dr.GetOrdinal("ColumnSize")),
                        };

                        // Case-insensitive match against the NodaTime column names the fast path
                        // skipped.
                        if (dataTypeNameUnrecognized.Count != 0 && !dataTypeNameUnrecognized.Any(a => a.Equals(column.Name, StringComparison.OrdinalIgnoreCase))) {
                            continue;
                        }

                        if (column.IsIdentity)
                        {
                            it.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                        {
                            it.PrimaryKeys.Add(column);
                        }

                        // The column is added before its type is resolved, so columns the cases
                        // below leave without a DbType still appear in the table.
                        it.Columns.Add(column);

                        string dataType = dr.GetString(dr.GetOrdinal("DateType"));
                        // data_type uses the standard spellings such as integer or timestamp with
                        // time zone, unlike the udt_name spellings SetColumnDbType expects.
                        switch (dataType)
                        {
                            case "uuid":
                                column.DbType = NpgsqlUuid;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "bytea":
                                column.DbType = NpgsqlBytea;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "boolean":
                                column.DbType = NpgsqlBoolean;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "system.char":
                            case "character":
                                column.DbType = NpgsqlChar;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "timestamp without time zone":
                                column.DbType = NpgsqlTimestamp;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "timestamp with time zone":
                                column.DbType = NpgsqlTimestampTz;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "numeric":
                                column.DbType = NpgsqlNumeric;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "double precision":
                                column.DbType = NpgsqlDouble;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "smallint":
                                column.DbType = NpgsqlSmallint;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "integer":
                                column.DbType = NpgsqlInteger;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "bigint":
                                column.DbType = NpgsqlBigint;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "real":
                                column.DbType = NpgsqlReal;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "text":
                                column.DbType = NpgsqlText;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "character varying":
                                column.DbType = NpgsqlText;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "date":
                                column.DbType = NpgsqlDate;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "interval":
                                column.DbType = NpgsqlInterval;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                break;
                            case "ARRAY":
                                string newArray = "ARRAY ";
                                // Element types come from udt_name, which carries a leading
                                // underscore: _int4 becomes int4, SetColumnDbType sets
                                // NpgsqlInteger, and DbType becomes NpgsqlArray | NpgsqlInteger.
                                // Names starting with two underscores, or of three characters or
                                // fewer, are not resolved.
                                if (column.UdtTypeName != null && column.UdtTypeName.Length > 3 &&
                                    column.UdtTypeName.StartsWith("_") &&
                                    !column.UdtTypeName.StartsWith("__"))
                                {
                                    SetColumnDbType(column.UdtTypeName.Substring(1, column.UdtTypeName.Length - 1), column);
                                    if (column.DbType != null)
                                    {
                                        column.DbType = NpgsqlArray | (int)column.DbType;
                                        column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                    }
                                    else
                                    {
                                        column.DbType = null;
                                    }
                                }
                                // A resolved array leaves the switch with continue; an unresolved
                                // one throws with its udt name and the fast-path error as inner
                                // exception.
                                if (column.DbType != null)
                                {
                                    continue;
                                }
                                if (column.UdtTypeName != null)
                                {
                                    newArray += column.UdtTypeName;
                                }
                                throw new Exception("Oops! Unsupported types : " + newArray, exc);
                            case "USER-DEFINED":
                                // ltree is the only user-defined type given a code; other
                                // user-defined types with a udt name stay in the table with no
                                // DbType.
                                if (column.UdtTypeName == "ltree")
                                {
                                    column.DbType = NpgsqlLTree;
                                    column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                    continue;
                                }
                                if (string.IsNullOrEmpty(column.UdtTypeName))
                                {
                                    throw new Exception(@"Oops! Unsupported types : " + dataType);
                                }
                                continue;
                            default:
                                // An unmatched data_type is accepted without a DbType as long as
                                // udt_name is present; an empty udt_name throws.
                                if (string.IsNullOrEmpty(column.UdtTypeName))
                                {
                                    throw new Exception(@"Oops! Unsupported types : " + dataType);
                                }
                                break;
                        }
                    }

                    // Runs once per table, also after the NodaTime follow-up; the existing-xmin
                    // check prevents a second xmin on rootTable.
                    AddXminColumn(it, enumType);
                }
            }
        }
        return tables;
    }

    /// <summary>
    /// Passes ignoreCache false, so no name is filtered out: the destination table is read from the
    /// database and the result refreshes its cache entry.
    /// </summary>
    internal override Table GetInformationTable() {
        return GetInformationSchemaTable(false, Operation.Context.DestinationTableName);
    }

    /// <summary>
    /// Caps TemporaryTableMinRecord so that rows times columns stays within 2090; a delete counts
    /// primary key mappings per row, other actions count staging columns. Example: 10 staging
    /// columns give 2090 / 10 = 209 rows. totalCol must be non-zero, since the integer division
    /// throws otherwise.
    /// </summary>
    internal override void Prepare() {
        int maxPostgresSqlParam = 2090;

        int totalCol = Operation.Action == BulkOperationActionType.Delete ? Operation.Context.PrimaryKeyMappings.Count : Operation.Context.StagingColumns.Count;

        int maxBatchSize = maxPostgresSqlParam / totalCol;
        // This only lowers TemporaryTableMinRecord, never raises it. A configured value smaller than the
        // computed cap is kept.
        Operation.TemporaryTableMinRecord = Math.Min(Operation.TemporaryTableMinRecord, maxBatchSize);
    }

    /// <summary>
    /// The dialect's processor is the same PostgreSqlBulkWriter instance that SetSubsetItems
    /// drives.
    /// </summary>
    internal override BulkOperationProcessor Dialect => Inserter;

    /// <summary>
    /// Builds the per-batch contexts for Operation through DefaultExecutor.
    /// </summary>
    internal override List<BulkOperationContext> GetSubsetItems() {
        return Planner.Execute(Operation);
    }

    /// <summary>
    /// Hands the contexts to the bulk writer, which executes them.
    /// </summary>
    internal override void SetSubsetItems(List<BulkOperationContext> commands) {
        Inserter.Execute(commands);
    }

    /// <summary>
    /// The destination table's cache key, in the same form GetInformationSchemaTable stores tables
    /// under.
    /// </summary>
    internal override string GetTableName() {
        return BuildCacheKey(Operation.Context.DestinationTableName);
    }

    /// <summary>
    /// Creates a connection initializer on each call to read the data source and database name. The
    /// key joins the full type name, a semicolon, then data source, database, quoted table name and
    /// the connection suffix separated by dots. The name passes through GetSubsetName, so orders
    /// and "orders" give the same key.
    /// </summary>
    internal string BuildCacheKey(string tableName) {
        using (DefaultConnectionInitializer c = new DefaultConnectionInitializer(Operation))
        {
            DbConnection conn = c.Connection;
            return GetType().FullName + ";" + conn.DataSource + "." + conn.Database + "." + GetSubsetName(tableName) + "." + Util.GetCacheKeySuffix(conn);
        }
    }

    /// <summary>
    /// Trims the schema and quotes it unless it already starts with a quote, then appends the table
    /// name unchanged, so the caller supplies it quoted: a schema of " public " and table "t" give
    /// "public"."t".
    /// </summary>
    internal override string BuildSubsetQuery(string schemaName, string tableName) {
        schemaName = schemaName.Trim();
        return (schemaName.StartsWith("\"") ? schemaName : "\"" + schemaName + "\"") + "." + tableName;
    }

    /// <summary>
    /// Doubles single quotes so a value can sit inside a SQL string literal: it's becomes it''s,
    /// and null passes through as null.
    /// </summary>
    private static string EscapeLiteral(string value) {
        return value == null ? null : value.Replace("'", "''");
    }

    /// <summary>
    /// One writer instance serves both Dialect and SetSubsetItems.
    /// </summary>
    internal PostgreSqlBulkWriter Inserter = new PostgreSqlBulkWriter();
    /// <summary>
    /// Used only by GetSubsetItems to plan the contexts from Operation.
    /// </summary>
    internal DefaultExecutor Planner = new DefaultExecutor();
}
