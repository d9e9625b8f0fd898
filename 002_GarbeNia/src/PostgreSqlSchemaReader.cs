/*
 * Reads PostgreSQL table metadata for a bulk operation, gives each column a numeric type code, and
 * hands planning and running of the operation to two helper objects. GetTableInformation
 * normalizes the requested names and skips names already held in the shared
 * InformationSchemaManager cache. It loads the rest through LoadTables, indexes their columns, and
 * stores each table back in that cache under the key BuildQualifiedName builds. LoadTables first
 * reads result-set schemas from empty SELECT queries. It falls back to LoadTableColumns, which
 * queries INFORMATION_SCHEMA.COLUMNS, when that first path throws, when the operation asks for the
 * fallback, or when single-table columns were set aside as user-defined. Both metadata paths run
 * their readers through ExecuteReaderWithRetry, which retries transient DbException failures.
 */
using System;
using GarbeNia;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using GarbeNia.Internal;
using InformationSchema = GarbeNia.Internal.InformationSchema;

/// <summary>
/// The type codes stored in each column's DbType and NpgsqlDbType come from the private enum below.
/// The two fields below receive the planning and execution calls.
/// </summary>
internal class PostgreSqlSchemaReader : BulkTableProvider
{
    /// <summary>
    /// Each value is passed to Enum.ToObject with the driver enum type that
    /// BulkCopyFactory.GetNpgsqlDbType returns, so these numbers are used as that enum's codes, not
    /// as arbitrary local ids.
    /// </summary>
    private enum PostgreSqlDbType
    {
        /// <summary>
        /// Array is the sign bit, so it is combined by bitwise OR with an element code. For
        /// example, Array | Integer is int.MinValue | 9 = -2147483639, which marks an integer[]
        /// column.
        /// </summary>
        Array = int.MinValue,
        Bigint = 1,
        Boolean = 2,
        Bytea = 4,
        Char = 6,
        Date = 7,
        Double = 8,
        Integer = 9,
        Numeric = 13,
        Real = 17,
        Smallint = 18,
        Text = 19,
        Time = 20,
        Timestamp = 21,
        TimestampTz = 26,
        Uuid = 27,
        Interval = 30,
        Json = 35,
        Jsonb = 36,
        Xid = 42,
        TsVector = 45,
        Geometry = 50,
        LTree = 60
    }

    /// <summary>
    /// Returned by Executor and given the action list in RunActions, so both paths use this single
    /// instance.
    /// </summary>
    internal PostgresBulkProvider ResultWriterField = new PostgresBulkProvider();
    /// <summary>
    /// Turns the current Operation into the list of OperationContext actions in PlanActions.
    /// </summary>
    internal OperationRunner ResultReaderField = new OperationRunner();

    #region SqlData

    /// <summary>
    /// The retry argument counts attempts already made. Callers pass 0, and each retry calls this
    /// method again with the count that RetryAfterTransientError increments.
    /// </summary>
    public DbDataReader ExecuteReaderWithRetry(DbCommand dbCommand, CommandBehavior behavior, BulkOperation bulkOperation, int retry = 0)
    {
        DbDataReader dr;
        try
        {
            // The executing and executed log calls are made only when stopwatch timing is on.
            // Without it, the command runs with no logging.
            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutingSqlCommand(dbCommand);

            // This runs before ExecuteReader so the unprepare step applies to the command about to
            // execute.
            if (bulkOperation.UsePostgreSqlUnprepare)
                FeatureFlags.ExecuteUnprepare(dbCommand);

            dr = dbCommand.ExecuteReader(behavior);

            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutedSqlCommand(dbCommand, "SqlDataReader");
        }
        catch (DbException ex)
        {
            // Only DbException is caught here, and it is retried only when it reports as transient
            // and RetryCount is positive. Any other exception type propagates directly from
            // ExecuteReader.
            if (ex.IsTransientError() && bulkOperation.RetryCount > 0)
                return RetryAfterTransientError(bulkOperation, retry, ex, r => ExecuteReaderWithRetry(dbCommand, behavior, bulkOperation, r));

            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutedSqlCommandException(ex);

            // A bare throw keeps the original stack trace for non-transient errors and for
            // transient errors when RetryCount is 0.
            throw;
        }
        return dr;
    }

    /// <summary>
    /// Either calls action again with retry + 1 or throws once the budget is spent. With RetryCount
    /// = 2, failures at retry 0 and 1 both re-run, and a third failure at retry 2 throws, so the
    /// command runs at most three times.
    /// </summary>
    public static T RetryAfterTransientError<T>(BulkOperation bulkOperation, int retry, DbException e, Func<int, T> action)
    {
        if (retry < bulkOperation.RetryCount)
        {
            // A zero interval skips the sleep, but the retry is still logged in the else branch,
            // so the next attempt starts at once.
            if (bulkOperation.RetryInterval != default(TimeSpan))
            {
                if (bulkOperation.ShouldUseStopwatchTiming())
                    bulkOperation.LogTransientRetry(e, bulkOperation.RetryInterval);

                // Thread.Sleep blocks the calling thread for the full interval before the next
                // attempt.
                System.Threading.Thread.Sleep(bulkOperation.RetryInterval);
            }
            else
            {
                if (bulkOperation.ShouldUseStopwatchTiming())
                    bulkOperation.LogTransientRetry(e, bulkOperation.RetryInterval);
            }

            // The incremented value travels into the lambda, so the recursive
            // ExecuteReaderWithRetry call sees the new attempt count.
            retry++;
            return action(retry);
        }

        // The transient DbException is kept as the inner exception, so the driver error is still
        // available after the retry budget runs out.
        var exception = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), e);

        if (bulkOperation.ShouldUseStopwatchTiming())
            bulkOperation.Log_AddLogExecutedSqlCommandException(exception);

        throw exception;
    }
    #endregion

    /// <summary>
    /// Wraps the whole name in double quotes without splitting on dots. For example, sales.orders
    /// becomes one identifier, "sales.orders".
    /// </summary>
    internal override string QualifyName(string tableName)
    {
        return '"' + tableName + '"';
    }

    /// <summary>
    /// Produces the quoted form that is used both as the SQL table reference and as part of the
    /// cache key.
    /// </summary>
    internal override string NormalizeName(string tableName)
    {
        // A name that already starts with a quote is returned unchanged. This makes normalizing
        // twice harmless, which BuildQualifiedName relies on when it receives already-normalized
        // names.
        if (tableName.StartsWith_InvariantCulture_Core("\""))
            return tableName;

        // For example, sales.orders becomes "sales"."orders", with only the first two
        // dot-separated parts used. If DisableDotCheckForEscapeTableName is set, the else branch
        // gives "sales.orders" instead.
        if (tableName.Contains(".") && Operation.DisableDotCheckForEscapeTableName == false)
        {
            StringBuilder escape = new StringBuilder();
            escape.Append('"');
            escape.Append(tableName.Split('.')[0]);
            escape.Append("\".\"");
            escape.Append(tableName.Split('.')[1]);
            escape.Append('"');
            return escape.ToString();
        }
        else
        {
            // A plain name such as orders becomes "orders".
            return '"' + tableName + '"';
        }
    }

    /// <summary>
    /// Returns the first loaded table, or null when useCache is true and every requested name is
    /// already cached. Tables it loads are written to InformationSchemaManager.Current unless
    /// DisableInformationSchemaCache is set.
    /// </summary>
    internal InformationSchema.Table GetTableInformation(bool useCache, params string[] tableNames)
    {
        // Names are normalized before the cache lookup and before loading, so the cache keys and
        // the Name of each loaded table share the same quoted form.
        tableNames = tableNames.Select(x => NormalizeName(x)).ToArray();

        // Filtering keeps only names whose qualified key is missing from the cache. A partly
        // cached request therefore loads, and returns the first of, only the missing tables.
        if (useCache)
            tableNames = tableNames.Where(x => InformationSchemaManager.Current.ContainsKey(BuildQualifiedName(x)) == false).ToArray();

        // all metadata is already in cache, so no need to call the database 
        if (tableNames.Length == 0)
            return null;

        Dictionary<string, InformationSchema.Table> listTable = new Dictionary<string, InformationSchema.Table>();

        // One connection from ResolvingConnectionOpener is passed down to LoadTables and used for
        // every metadata query in this call.
        using (var quickInfo = new ResolvingConnectionOpener(Operation))
        {
            // The returned list keeps the order of tableNames, which lets the loop below map index
            // i back to the requested name.
            var listTableNotFound = LoadTables(quickInfo, tableNames);

            // A table with no Name means LoadTableColumns read no column rows for it, which
            // happens when INFORMATION_SCHEMA has no matching table.
            if (listTableNotFound.Any(x => x.Name == null))
            {
                var listTableNotfoundName = new List<string>();

                // Entry i corresponds to tableNames[i] because LoadTableColumns adds one table per
                // input name in order, including tables that found no rows.
                for (int i = 0; i < listTableNotFound.Count; i++)
                {
                    if (listTableNotFound[i].Name == null)
                        listTableNotfoundName.Add(tableNames[i]);
                }

                throw new Exception($"Oops! The following table has not been found {string.Join(", ", listTableNotfoundName.Select(x => "'" + x + "'"))}. Ensure the table name have the right case sensitive and plural/singular.");
            }

            // The dictionary is keyed by the normalized table name, so the same name requested
            // twice would make ToDictionary throw.
            listTable = listTableNotFound.ToDictionary(x => x.Name);
        }

        foreach (var item in listTable)
        {
            foreach (var column in item.Value.Columns)
            {
                // ColumnsByName receives every column, including the xmin column that
                // EnsureXminColumn appended.
                item.Value.ColumnsByName.Add(column.Name, column);

                // If a column name is already present in ColumnsByNameIgnoreCase, it is recorded
                // in DuplicateColumnNames and the first column keeps that entry.
                if (item.Value.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                    item.Value.DuplicateColumnNames.Add(column.Name);
                else
                    item.Value.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }

            if (Operation.DisableInformationSchemaCache == false)
            {
                var cacheName = BuildQualifiedName(item.Value.Name);
                // The update delegate returns the freshly loaded table, so an existing cache entry
                // is replaced rather than kept.
                InformationSchemaManager.Current.AddOrUpdate(cacheName, item.Value, (k, v) => item.Value);
            }
        }
        // Only the first table in the dictionary is returned. Any other loaded tables are
        // reachable only through the cache.
        var firstItem = listTable.First();
        return firstItem.Value;
    }

    /// <summary>
    /// Returns one table per requested name, in the same order. Both paths always return a list;
    /// any error from the fast path is kept in ex so the fallback can attach it or rethrow it.
    /// </summary>
    internal List<InformationSchema.Table> LoadTables(ResolvingConnectionOpener quickInfo, params string[] tables)
    {
        Exception ex = null;
        List<InformationSchema.Table> listTable = new List<InformationSchema.Table>();
        // Columns whose date or time types need a second lookup are only set aside when exactly
        // one table is loaded.
        bool isSingleTable = tables.Count() == 1;
        var listDateTypeIsUserDefined = new List<string>();
        bool rethrowOrigin = false;
        // The driver enum type is resolved from the live connection and reused for every
        // NpgsqlDbType conversion below.
        Type enumType = BulkCopyFactory.GetNpgsqlDbType(quickInfo.Connection);

        // When the operation requests the fallback, the schema-table path is skipped entirely and
        // ex stays null.
        bool getInformationSchema2 = Operation.UsePostgreSqlGetInformationSchema2;

        if (getInformationSchema2 == false)
        {
            try
            {
                // LIMIT 0 returns no rows but still returns the result-set schema, which is all
                // this path reads.
                var sqlText = @"SELECT * FROM {0} LIMIT 0;" + Environment.NewLine;

                // For example, two tables give two SELECT statements in one batch, so the reader
                // yields one result set per table in the same order.
                var sql = string.Join(Environment.NewLine, tables.Select(x => sqlText.Replace("{0}", x)));

                using (var cmd = quickInfo.Connection.CreateCommand())
                {
                    // The operation's transaction is attached so these metadata queries run inside
                    // it.
                    cmd.Transaction = Operation.Transaction;

                    // These hold values from the last schema row read. They are used later to
                    // query INFORMATION_SCHEMA for the date and time fix-ups.
                    var baseSchemaName = "";
                    var baseTableName = "";
                    cmd.CommandText = sql;
                    // Becomes false as soon as any column is identified as a date or interval from
                    // its provider-specific type, which then turns off the fix-up query for the
                    // whole batch.
                    bool resolveDateTypes = true;
                    // Holds column names that were first mapped as timestamp or time but may
                    // really be date or interval.
                    var listDateTypeToResolve = new List<string>();

                    // KeyInfo makes the schema table include key and auto-increment information,
                    // which fills IsPrimaryKey and IsIdentity below.
                    using (var reader = ExecuteReaderWithRetry(cmd, CommandBehavior.KeyInfo, Operation, 0))
                    {
                        // Each pass handles one result set, and NextResult moves to the next
                        // table's SELECT.
                        do
                        {
                            var schemaTable = reader.GetSchemaTable_Core();

                            // listTable.Count is the index of the current result set, because one
                            // table is added per pass.
                            var t = new InformationSchema.Table()
                            {
                                Name = tables[listTable.Count]
                            };
                            listTable.Add(t);
                            foreach (DataRow schemaRow in schemaTable.Rows)
                            {
                                var isUserDefined = false;
                                var c = new InformationSchema.Column()
                                {
                                    EscapedName = '"' + $"{schemaRow["ColumnName"]}" + '"',
                                    Name = schemaRow["ColumnName"].ToString(),
                                    Ordinal = Convert.ToInt32(schemaRow["ColumnOrdinal"]),
                                    Size = Convert.ToInt32(schemaRow["ColumnSize"]),
                                    IsPrimaryKey = Convert.ToBoolean(schemaRow["IsKey"]),
                                    IsIdentity = Convert.ToBoolean(schemaRow["IsAutoIncrement"]),
                                    Precision = Convert.ToInt32(schemaRow["NumericPrecision"]),
                                    Scale = Convert.ToInt32(schemaRow["NumericScale"]),
                                    DataTypeName = schemaTable.Columns.Contains("DataTypeName") ? $"{schemaRow["DataTypeName"]}" : "",
                                    IsNullable = Convert.ToBoolean(schemaRow["AllowDBNull"]),

                                };

                                // IsJsonB is set from DataTypeName before the type switch. The
                                // switch separately picks the Jsonb code for string columns.
                                c.IsJsonB = c.DataTypeName != null && c.DataTypeName.Equals("jsonb", StringComparison.OrdinalIgnoreCase);

                                // These are overwritten on every row, so after the loop they
                                // describe the last column read.
                                baseSchemaName = schemaRow["BaseSchemaName"].ToString();
                                baseTableName = schemaRow["BaseTableName"].ToString();

                                // The switch matches on the lowercased CLR type name of the
                                // column, for example "system.int32" for an integer column.
                                var dataType = schemaRow["DataType"].ToString().ToLower_InvariantCulture_Core();
                                var isKnownType = true;

                                switch (dataType)
                                {
                                    case "system.guid":
                                        c.DbType = (int)PostgreSqlDbType.Uuid;
                                        c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        break;

                                    case "system.char":
                                        c.DbType = (int)PostgreSqlDbType.Char;
                                        c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        break;

                                    case "system.byte[]":
                                        c.DbType = (int)PostgreSqlDbType.Bytea;
                                        c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        break;

                                    case "system.double":
                                        c.DbType = (int)PostgreSqlDbType.Double;
                                        c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        break;

                                    case "system.single":
                                        c.DbType = (int)PostgreSqlDbType.Real;
                                        c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        break;

                                    // The CLR type alone cannot tell json, jsonb and ltree from
                                    // text, so DataTypeName picks among them, and anything else
                                    // becomes Text.
                                    case "system.string":
                                    case "character varying":
                                        if (c.DataTypeName == "jsonb")
                                        {
                                            c.DbType = (int)PostgreSqlDbType.Jsonb;
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        }
                                        else if (c.DataTypeName == "json")
                                        {
                                            c.DbType = (int)PostgreSqlDbType.Json;
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        }
                                        else if (c.DataTypeName == "public.ltree")
                                        {
                                            c.DbType = (int)PostgreSqlDbType.LTree;
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        }
                                        else
                                        {
                                            c.DbType = (int)PostgreSqlDbType.Text;
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        }
                                        break;

                                    case "system.boolean":
                                        c.DbType = (int)PostgreSqlDbType.Boolean;
                                        c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        break;

                                    case "system.decimal":
                                        // For money, only UdtTypeName is set and DbType stays
                                        // unset. The fallback path treats money the same way.
                                        if (c.DataTypeName != null && c.DataTypeName.Contains("money"))
                                        {
                                            //force userType to use Npgsql mapping to use decimal with money
                                            //https://www.npgsql.org/doc/types/basic.html#money
                                            c.UdtTypeName = "money";
                                        }
                                        else
                                        {
                                            // Any other decimal column, such as numeric(10,2), is
                                            // mapped to Numeric.
                                            c.DbType = (int)PostgreSqlDbType.Numeric;
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        }
                                        break;

                                    case "system.datetime":
                                        // A provider-specific NpgsqlDate marks the column as date
                                        // with no extra query, and it also turns off the fix-up
                                        // query.
                                        if ($"{schemaRow["ProviderSpecificDataType"]}" == "NpgsqlTypes.NpgsqlDate")
                                        {
                                            resolveDateTypes = false;
                                            c.DbType = (int)PostgreSqlDbType.Date;
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        }
                                        else if (schemaTable.Columns.Contains("DataTypeName")
                                            && ($"{schemaRow["DataTypeName"]}" == "timestamptz"
                                            || $"{schemaRow["DataTypeName"]}" == "timestamp with time zone"))
                                        {
                                            c.DbType = (int)PostgreSqlDbType.TimestampTz;
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        }
                                        else
                                        {
                                            // A DateTime column that is neither a provider date
                                            // nor timestamptz starts as Timestamp. It is queued in
                                            // case INFORMATION_SCHEMA reports it as date.
                                            listDateTypeToResolve.Add(c.Name);
                                            c.DbType = (int)PostgreSqlDbType.Timestamp;
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        }
                                        break;

                                    case "system.timespan":
                                        // TimeSpan columns follow the same rule: NpgsqlTimeSpan
                                        // means interval at once, and any other TimeSpan column
                                        // starts as Time and is queued for a check.
                                        if ($"{schemaRow["ProviderSpecificDataType"]}" == "NpgsqlTypes.NpgsqlTimeSpan")
                                        {
                                            resolveDateTypes = false;
                                            c.DbType = (int)PostgreSqlDbType.Interval;
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        }
                                        else
                                        {
                                            listDateTypeToResolve.Add(c.Name);
                                            c.DbType = (int)PostgreSqlDbType.Time;
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        }
                                        break;

                                    case "system.int16":
                                        c.DbType = (int)PostgreSqlDbType.Smallint;
                                        c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        break;

                                    case "system.int32":
                                        c.DbType = (int)PostgreSqlDbType.Integer;
                                        c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        break;

                                    case "system.int64":
                                        c.DbType = (int)PostgreSqlDbType.Bigint;
                                        c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        break;

                                    case "system.array":
                                        // DataTypeName such as "integer[]" loses its last two
                                        // characters to give "integer". That name is coded by
                                        // GetNpgsqlDbTypeCode and combined with the Array bit.
                                        if (c.DataTypeName != null && c.DataTypeName.Length > 2)
                                        {
                                            c.DbType = (int)PostgreSqlDbType.Array | GetNpgsqlDbTypeCode(c.DataTypeName.Substring(0, c.DataTypeName.Length - 2));
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                            break;
                                        }
                                        // An array column without a usable element name throws,
                                        // and the outer catch then switches to the fallback path.
                                        throw new Exception("Oops! Unsupported types : " + dataType + c.DataTypeName);

                                    case "npgsqltypes.npgsqltsvector":
                                        c.DbType = (int)PostgreSqlDbType.TsVector;
                                        c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        break;

                                    case "nettopologysuite.geometries.geometry":
                                        c.DbType = (int)PostgreSqlDbType.Geometry;
                                        c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        break;

                                    // CLR types not listed above are marked unknown and handled
                                    // below, rather than throwing inside the switch.
                                    default:
                                        isKnownType = false;
                                        break;
                                }

                                if (isKnownType == false)
                                {
                                    // A single table with a nodatime CLR type is mapped from
                                    // DataTypeName. Unknown types in multi-table batches, or other
                                    // unknown types, throw.
                                    if (isSingleTable && dataType.Contains("nodatime."))
                                    {
                                        string dataTypeName = "";

                                        // IndexOf is checked so that a schema table without a
                                        // DataTypeName column leaves dataTypeName empty instead of
                                        // failing.
                                        if (schemaTable.Columns.IndexOf("DataTypeName") != -1)
                                            dataTypeName = $"{schemaRow["DataTypeName"]}".ToLower_InvariantCulture_Core();

                                        if (dataTypeName == "timestamp without time zone")
                                        {
                                            c.DbType = (int)PostgreSqlDbType.Timestamp;
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        }
                                        else if (dataTypeName == "timestamp with time zone")
                                        {
                                            c.DbType = (int)PostgreSqlDbType.TimestampTz;
                                            c.NpgsqlDbType = (int)Enum.ToObject(enumType, c.DbType);
                                        }
                                        else
                                        {
                                            // A nodatime column that is neither timestamp form is
                                            // left out of t.Columns and listed here.
                                            // LoadTableColumns later adds it to this same table.
                                            listDateTypeIsUserDefined.Add(c.Name);

                                            isUserDefined = true;
                                        }
                                    }
                                    else
                                    {
                                        // The list is cleared before throwing, so the fallback
                                        // loads every column fresh instead of only the set-aside
                                        // ones.
                                        listDateTypeIsUserDefined.Clear();
                                        throw new Exception("Oops! Unsupported types : " + dataType);
                                    }
                                }

                                // Columns set aside as user-defined are not added here, so they
                                // are not added twice when the fallback appends them.
                                if (isUserDefined == false)
                                {
                                    if (c.IsIdentity)
                                        t.IdentityColumn = c;

                                    if (c.IsPrimaryKey)
                                        t.PrimaryKeys.Add(c);

                                    t.Columns.Add(c);
                                }
                            }

                            // Runs once per result set, after that table's columns are added.
                            EnsureXminColumn(t, enumType);

                        } while (reader.NextResult());
                    }

                    // The fix-up query runs only when a queued column exists and no column was
                    // resolved from provider-specific types.
                    if (resolveDateTypes && listDateTypeToResolve.Count > 0)
                    {
                        // The fix-ups are applied to the last loaded table, matching
                        // baseSchemaName and baseTableName taken from the last schema row.
                        var lastTable = listTable.Last();
                        var sqlInformationSchemaText = @"
        SELECT column_name, data_type FROM Information_Schema.Columns 
        WHERE table_schema = @schemaName
        AND  table_name = @tableName
        ORDER BY data_type
        ";

                        // The same command object is reused, so its CommandText is replaced and
                        // the two parameters are added before it runs again.
                        cmd.CommandText = sqlInformationSchemaText;
                        AddParameter(cmd, "schemaName", baseSchemaName);
                        AddParameter(cmd, "tableName", baseTableName);

                        var cacheDataTypeName = new Dictionary<string, string>();

                        using (var reader = ExecuteReaderWithRetry(cmd, CommandBehavior.Default, Operation, 0))
                        {
                            while (reader.Read())
                            {
                                // The map goes from column_name to data_type, for example
                                // created_on to "date".
                                cacheDataTypeName.Add(reader.GetString(0), reader.GetString(1));
                            }
                        }

                        foreach (var item in listDateTypeToResolve)
                        {
                            // A queued name missing from the map throws KeyNotFoundException,
                            // which the outer catch turns into a fallback.
                            var dataTypeName = cacheDataTypeName[item];

                            if (dataTypeName == "date")
                            {
                                // Only date and interval change the mapping. Any other data type
                                // keeps the Timestamp or Time code set earlier.
                                var t = lastTable.Columns.Find(x => x.Name == item);

                                t.DbType = (int)PostgreSqlDbType.Date;
                                t.NpgsqlDbType = (int)Enum.ToObject(enumType, t.DbType);
                            }
                            else if (dataTypeName == "interval")
                            {
                                var t = lastTable.Columns.Find(x => x.Name == item);
                                t.DbType = (int)PostgreSqlDbType.Interval;
                                t.NpgsqlDbType = (int)Enum.ToObject(enumType, t.DbType);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure on the fast path, including an unsupported type, sends the call to
                // LoadTableColumns.
                getInformationSchema2 = true;

                ex = exception;

                // A message naming the first requested table marks the original exception as the
                // one to surface if the fallback also fails.
                if (exception.Message != null)
                    if (exception.Message.Contains(tables.First()))
                        rethrowOrigin = true;
            }
        }

        // The fast result is returned only when it succeeded and no user-defined columns still
        // need loading.
        if (getInformationSchema2 == false && listDateTypeIsUserDefined.Count == 0)
            return listTable;

        try
        {
            // firstTable matters only when user-defined columns are pending. LoadTableColumns then
            // adds them to the table already built above.
            var listInformationSchema = LoadTableColumns(quickInfo, ex, listDateTypeIsUserDefined, listTable.FirstOrDefault(), tables);

            return listInformationSchema;
        }
        catch (Exception)
        {
            // When the original error named the table, it is rethrown instead of the fallback
            // error, because it is the more specific report.
            if (rethrowOrigin)
                throw ex; // Give the priority to the origin exception that lead to the fallback

            throw;
        }
    }

    /// <summary>
    /// Runs one INFORMATION_SCHEMA query per table and returns one table object per input name in
    /// order, even when no rows match. When listDateTypeIsUserDefined is not empty, it only appends
    /// those columns to firstTable.
    /// </summary>
    internal List<InformationSchema.Table> LoadTableColumns(
    ResolvingConnectionOpener quickInfo, Exception exOrigin, List<string> listDateTypeIsUserDefined, InformationSchema.Table firstTable, params string[] tables)
    {
        Type enumType = BulkCopyFactory.GetNpgsqlDbType(quickInfo.Connection);

        List<InformationSchema.Table> listTable = new List<InformationSchema.Table>();
        // IsKey is 1 when the column takes part in a PRIMARY KEY constraint. IsIdentity is 1 when
        // pg_get_serial_sequence finds a sequence for the quoted table name, built from
        // @schemaPrefix plus the table name.
        var sqlText = @"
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
    CASE WHEN pg_get_serial_sequence(@schemaPrefix || '""' || TABLE_NAME || '""', COLUMN_NAME) IS NOT NULL
    THEN 1 ELSE 0 END AS ""IsIdentity"",
    is_nullable AS ""AllowDBNull"",
    character_maximum_length AS ""ColumnSize""
FROM INFORMATION_SCHEMA.COLUMNS AS A
WHERE {0} TABLE_NAME = @tableName
;";

        foreach (var table in tables)
        {
            string schemaRestriction = "";
            // Quotes are stripped so the names can be compared with the plain text in
            // INFORMATION_SCHEMA.
            var t = table.Replace("\"", "");

            string schema = "";
            string schemaName = null;

            // For example, "sales"."orders" becomes sales.orders, giving schemaName sales, schema
            // prefix "sales"., and t orders.
            if (t.Contains("."))
            {
                schemaName = t.Split('.')[0];
                schemaRestriction = "TABLE_SCHEMA = @schemaName AND ";
                schema = @"""" + t.Split('.')[0] + @""".";
                t = t.Split('.')[1];
            }

            // The schema restriction is added only for dotted names. A plain name leaves {0} empty
            // and matches on TABLE_NAME alone.
            var sql = string.Format(sqlText, schemaRestriction);

            using (var cmd = quickInfo.Connection.CreateCommand())
            {
                cmd.Transaction = Operation.Transaction;
                cmd.CommandText = sql;
                AddParameter(cmd, "tableName", t.Replace("\"", ""));
                // An empty prefix makes the serial-sequence lookup use just "orders", which
                // PostgreSQL resolves through the search path.
                AddParameter(cmd, "schemaPrefix", schema);

                // The schemaName parameter is added only when the SQL text references it.
                if (schemaName != null)
                    AddParameter(cmd, "schemaName", schemaName);

                using (var reader = ExecuteReaderWithRetry(cmd, CommandBehavior.Default, Operation, 0))
                {
                    InformationSchema.Table tableSchema = null;
                    // Reusing firstTable keeps the columns the fast path already loaded, and the
                    // set-aside columns are appended to it.
                    if (listDateTypeIsUserDefined.Count != 0)
                    {
                        tableSchema = firstTable;
                    }
                    else
                    {
                        tableSchema = new InformationSchema.Table();
                    }
                    // The table is added before any row is read, so a table with no matching rows
                    // stays in the list with an unset Name, which GetTableInformation reports as
                    // not found.
                    listTable.Add(tableSchema);

                    while (reader.Read())
                    {
                        // The Name comes from the input string as given, for example
                        // "sales"."orders", so it matches the normalized names used by
                        // GetTableInformation.
                        if (string.IsNullOrEmpty(tableSchema.Name))
                            tableSchema.Name = table;

                        // Null precision and scale become 0, and a null character_maximum_length
                        // becomes Size -1. is_nullable is the text YES or NO, so it is compared as
                        // a string.
                        var column = new InformationSchema.Column()
                        {
                            EscapedName = '"' + $@"{reader.GetString(reader.GetOrdinal("ColumnName"))}" + '"',
                            Name = reader.GetString(reader.GetOrdinal("ColumnName")),
                            Ordinal = reader.GetInt32(reader.GetOrdinal("Ordinal")),
                            IsPrimaryKey = reader.GetInt32(reader.GetOrdinal("IsKey")) == 1,
                            IsIdentity = reader.GetInt32(reader.GetOrdinal("IsIdentity")) == 1,
                            UdtTypeName = reader.GetString(reader.GetOrdinal("UdtName")),
                            Precision = reader.IsDBNull(reader.GetOrdinal("NumericPrecision")) ? 0 : reader.GetInt32(reader.GetOrdinal("NumericPrecision")),
                            Scale = reader.IsDBNull(reader.GetOrdinal("NumericScale")) ? 0 : reader.GetInt32(reader.GetOrdinal("NumericScale")),
                            IsNullable = String.Equals(reader.GetString(reader.GetOrdinal("AllowDBNull")), "YES", StringComparison.OrdinalIgnoreCase),
                            Size = reader.IsDBNull(reader.GetOrdinal("ColumnSize")) ? -1 : reader.GetInt32(reader.GetOrdinal("ColumnSize"))
                        };

                        // In the user-defined case, every column not in the pending list is
                        // skipped, because firstTable already holds it.
                        if (listDateTypeIsUserDefined.Count != 0)
                            if (listDateTypeIsUserDefined.Any(columnItem => columnItem.Equals(column.Name, StringComparison.OrdinalIgnoreCase)) == false)
                                continue;

                        if (column.IsIdentity)
                            tableSchema.IdentityColumn = column;

                        if (column.IsPrimaryKey)
                            tableSchema.PrimaryKeys.Add(column);

                        // The column is added before its type is worked out, so a type it cannot
                        // map still leaves it in Columns when the exception is thrown.
                        tableSchema.Columns.Add(column);
                        var dateType = reader.GetString(reader.GetOrdinal("DateType"));

                        // continue inside this switch moves to the next reader row, so each mapped
                        // case skips the UdtTypeName check after the switch.
                        switch (dateType)
                        {
                            case "uuid":
                                column.DbType = (int)PostgreSqlDbType.Uuid;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                // Types not listed, such as money, leave the switch and are kept
                                // with only UdtTypeName set, since udt_name is not empty.
                                continue;

                            case "bytea":
                                column.DbType = (int)PostgreSqlDbType.Bytea;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "boolean":
                                column.DbType = (int)PostgreSqlDbType.Boolean;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "system.char":
                            case "character":
                                column.DbType = (int)PostgreSqlDbType.Char;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "timestamp without time zone":
                                column.DbType = (int)PostgreSqlDbType.Timestamp;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "timestamp with time zone":
                                column.DbType = (int)PostgreSqlDbType.TimestampTz;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "numeric":
                                column.DbType = (int)PostgreSqlDbType.Numeric;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "double precision":
                                column.DbType = (int)PostgreSqlDbType.Double;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "smallint":
                                column.DbType = (int)PostgreSqlDbType.Smallint;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "integer":
                                column.DbType = (int)PostgreSqlDbType.Integer;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "bigint":
                                column.DbType = (int)PostgreSqlDbType.Bigint;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "real":
                                column.DbType = (int)PostgreSqlDbType.Real;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "text":
                            case "character varying":
                                column.DbType = (int)PostgreSqlDbType.Text;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "interval":
                                column.DbType = (int)PostgreSqlDbType.Interval;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "date":
                                column.DbType = (int)PostgreSqlDbType.Date;
                                column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                continue;

                            case "ARRAY":
                                {
                                    var arrayType = "ARRAY ";

                                    // udt_name for an array carries one leading underscore, such
                                    // as "_int4". Stripping it gives "int4", which ApplyDbType
                                    // maps to Integer before the Array bit is added.
                                    if (column.UdtTypeName != null && column.UdtTypeName.Length > 3
                                        && column.UdtTypeName.StartsWith("_") && !column.UdtTypeName.StartsWith("__"))
                                    {
                                        ApplyDbType(column.UdtTypeName.Substring(1, column.UdtTypeName.Length - 1), column);

                                        // ApplyDbType leaves DbType unset for element names it
                                        // does not know, so only a known element gets the combined
                                        // array code.
                                        if (column.DbType != null)
                                        {
                                            column.DbType = (int)PostgreSqlDbType.Array | (int)column.DbType;
                                            column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);
                                        }
                                    }

                                    if (column.DbType != null)
                                        continue;

                                    if (column.UdtTypeName != null)
                                        arrayType += column.UdtTypeName;

                                    // The fast-path exception is attached as the inner exception,
                                    // so both failures are visible together.
                                    throw new Exception("Oops! Unsupported types : " + arrayType, exOrigin);
                                }

                            // ltree gets its own code. Any other named user-defined type is kept
                            // with only UdtTypeName, and only an empty name throws.
                            case "USER-DEFINED":
                                if (column.UdtTypeName == "ltree")
                                {
                                    column.DbType = (int)PostgreSqlDbType.LTree;
                                    column.NpgsqlDbType = (int)Enum.ToObject(enumType, column.DbType);

                                    continue;
                                }

                                if (string.IsNullOrEmpty(column.UdtTypeName) == false)
                                    continue;

                                throw new Exception("Oops! Unsupported types : " + dateType);
                        }

                        // This is reached only by data types outside the switch. Such a column is
                        // kept when udt_name names its type.
                        if (string.IsNullOrEmpty(column.UdtTypeName))
                            throw new Exception("Oops! Unsupported types : " + dateType);
                    }

                    // The xmin column is added once per table, after all rows are read. This
                    // includes firstTable in the user-defined case, and the method does nothing if
                    // xmin is already present.
                    EnsureXminColumn(tableSchema, enumType);
                }
            }
        }

        return listTable;
    }

    /// <summary>
    /// Parameter values are always strings here, so table and schema names are never placed into
    /// the SQL text.
    /// </summary>
    private static void AddParameter(DbCommand cmd, string name, string value)
    {
        var parameter = cmd.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        cmd.Parameters.Add(parameter);
    }

    /// <summary>
    /// Appends a column named xmin, the PostgreSQL system column, unless one is already there in
    /// any letter case. It is typed Xid with the next ordinal, for example 4 after three columns.
    /// </summary>
    internal static void EnsureXminColumn(InformationSchema.Table tableSchema, Type enumType = null)
    {
        if (tableSchema.Columns != null)
        {
            if (!tableSchema.Columns.Where(x => x.Name.Equals("xmin", StringComparison.OrdinalIgnoreCase)).Any())
            {
                var c = new InformationSchema.Column()
                {
                    EscapedName = '"' + "xmin" + '"',
                    Name = "xmin",
                    Ordinal = tableSchema.Columns.Count + 1,
                    Size = 0,
                    IsPrimaryKey = false,
                    IsIdentity = false,
                    DataTypeName = "xid",
                    DbType = (int)PostgreSqlDbType.Xid,
                    NpgsqlDbType = enumType != null ? (int)Enum.ToObject(enumType, (int)PostgreSqlDbType.Xid) : int.MinValue,
                };

                tableSchema.Columns.Add(c);
            }
        }
    }

    /// <summary>
    /// Maps the element names taken from DataTypeName, which are SQL names such as "double
    /// precision", to codes. The caller ORs the result with Array.
    /// </summary>
    internal int GetNpgsqlDbTypeCode(string dataType)
    {
        switch (dataType)
        {
            case "uuid":
                return (int)PostgreSqlDbType.Uuid;

            case "real":
                return (int)PostgreSqlDbType.Real;

            case "text":
                return (int)PostgreSqlDbType.Text;

            case "date":
                return (int)PostgreSqlDbType.Date;

            case "bytea":
                return (int)PostgreSqlDbType.Bytea;

            case "bigint":
                return (int)PostgreSqlDbType.Bigint;

            case "boolean":
                return (int)PostgreSqlDbType.Boolean;

            case "numeric":
                return (int)PostgreSqlDbType.Numeric;

            case "integer":
                return (int)PostgreSqlDbType.Integer;

            case "smallint":
                return (int)PostgreSqlDbType.Smallint;

            case "interval":
                return (int)PostgreSqlDbType.Interval;

            case "system.char":
                return (int)PostgreSqlDbType.Char;

            case "double precision":
                return (int)PostgreSqlDbType.Double;

            case "character varying":
                return (int)PostgreSqlDbType.Text;

            case "timestamp with time zone":
                return (int)PostgreSqlDbType.TimestampTz;

            case "timestamp without time zone":
                return (int)PostgreSqlDbType.Timestamp;
        }

        // The message adds "[]" back, so the error names the array type that was requested.
        throw new Exception("Oops! Unsupported types : " + dataType + "[]");
    }

    /// <summary>
    /// Maps PostgreSQL internal udt names such as int4, bpchar or float8 to codes, setting only
    /// DbType. An unknown name returns without changes, and the caller detects that by DbType
    /// staying unset.
    /// </summary>
    internal void ApplyDbType(string postgreSqlType, InformationSchema.Column column)
    {
        switch (postgreSqlType)
        {
            case "uuid":
                column.DbType = (int)PostgreSqlDbType.Uuid;
                return;

            case "date":
                column.DbType = (int)PostgreSqlDbType.Date;
                return;

            case "bool":
                column.DbType = (int)PostgreSqlDbType.Boolean;
                return;

            case "text":
                column.DbType = (int)PostgreSqlDbType.Text;
                return;

            case "int2":
                column.DbType = (int)PostgreSqlDbType.Smallint;
                return;

            case "int4":
                column.DbType = (int)PostgreSqlDbType.Integer;
                return;

            case "int8":
                column.DbType = (int)PostgreSqlDbType.Bigint;
                return;

            case "bytea":
                column.DbType = (int)PostgreSqlDbType.Bytea;
                return;

            case "bpchar":
                column.DbType = (int)PostgreSqlDbType.Char;
                return;

            case "float4":
                column.DbType = (int)PostgreSqlDbType.Real;
                return;

            case "float8":
                column.DbType = (int)PostgreSqlDbType.Double;
                return;

            case "numeric":
                column.DbType = (int)PostgreSqlDbType.Numeric;
                return;

            case "varchar":
                column.DbType = (int)PostgreSqlDbType.Text;
                return;

            case "timestamp":
                column.DbType = (int)PostgreSqlDbType.Timestamp;
                return;

            case "timestamptz":
                column.DbType = (int)PostgreSqlDbType.TimestampTz;
                return;

            case "interval":
                column.DbType = (int)PostgreSqlDbType.Interval;
                return;
        }
    }

    /// <summary>
    /// useCache is false, so the destination table is always read from the database and the cached
    /// entry is replaced unless caching is disabled.
    /// </summary>
    internal override InformationSchema.Table GetInformationSchemaTable()
    {
        return GetTableInformation(false, Operation.context.DestinationTableName);
    }

    /// <summary>
    /// Caps TempMinRecord by how many rows fit under a fixed parameter budget, where each row uses
    /// one parameter per listed column.
    /// </summary>
    internal override void Prepare()
    {
        var maxVariables = 2090;
        // Delete rows are counted by their primary key columns. All other actions are counted by
        // their insert columns.
        var listCount = Operation.ActionType == BulkOperationActionType.Delete
                ? Operation.context.PrimaryKeyColumns.Count
                : Operation.context.InsertColumns.Count;

        // Integer division: 10 insert columns give 2090 / 10 = 209 rows, and 3 key columns give
        // 696.
        var maxList = maxVariables / listCount;

        // Math.Min only lowers the existing value and never raises it.
        Operation.TempMinRecord = Math.Min(Operation.TempMinRecord, maxList);
    }

    internal override BulkOperationExecutor2 Executor
    {
        get
        {
            return ResultWriterField;
        }
    }

    /// <summary>
    /// The planned contexts come from ResultReaderField, and RunActions passes a list of them to
    /// ResultWriterField.
    /// </summary>
    internal override List<OperationContext> PlanActions()
    {
        return ResultReaderField.Execute(Operation);
    }

    internal override void RunActions(List<OperationContext> actions)
    {
        ResultWriterField.Execute(actions);
    }

    /// <summary>
    /// BuildQualifiedName normalizes the raw destination name, so this key equals the one
    /// GetTableInformation writes for the same table.
    /// </summary>
    internal override string GetSchemaCacheKey()
    {
        return BuildQualifiedName(Operation.context.DestinationTableName);
    }

    #region PostgreSqlManager
    /// <summary>
    /// Builds the cache key from the runtime type name, then the data source, database, normalized
    /// table name and search path. For example: &lt;type&gt;;host.db."orders".&lt;search path&gt;.
    /// The same table under another database or search path gets a separate entry.
    /// </summary>
    internal string BuildQualifiedName(string tableName)
    {
        using (var connectionInformation = new ResolvingConnectionOpener(Operation))
        {
            var connection = connectionInformation.Connection;

            StringBuilder cacheName = new StringBuilder();
            // The runtime type's full name keeps entries from other reader types apart in the
            // shared cache.
            cacheName.Append(GetType().FullName);
            cacheName.Append(";");
            cacheName.Append(connection.DataSource);
            cacheName.Append(".");
            cacheName.Append(connection.Database);
            cacheName.Append(".");
            cacheName.Append(NormalizeName(tableName));
            cacheName.Append(".");
            // The search path is part of the key because an unqualified name can resolve to a
            // different schema under another path.
            cacheName.Append(ConnectionInfo.GetSearchPath(connection));

            return cacheName.ToString();
        }
    }

    /// <summary>
    /// Trims the name, quotes it unless it already starts with a quote, and appends the search
    /// path. For example, " orders " with public gives "orders".public.
    /// </summary>
    internal override string BuildSubsetName(string tableName, string searchPath)
    {
        tableName = tableName.Trim();

        var tableNameFormatted = tableName.StartsWith_InvariantCulture_Core("\"") ? tableName : "\"" + tableName + "\"";

        return tableNameFormatted + "." + searchPath;
    }
    #endregion
}
