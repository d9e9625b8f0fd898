/*
 * Reads PostgreSQL table metadata for bulk operations, turns it into cached Table and Column
 * objects that carry a type code, and hands row reading and writing to a bulk reader and a bulk
 * writer. GetTables quotes the requested names, skips names already in the shared
 * information-schema cache, loads the rest through LoadTableSchemas and stores the results in that
 * cache. LoadTableSchemas first reads the schema table of an empty SELECT for each table. When
 * that throws or leaves columns it cannot type, it falls back to LoadColumnsFromInformationSchema,
 * which queries information_schema.columns. Every query runs through ExecuteReaderWithRetry, which
 * retries transient database errors up to the operation's RetryCount.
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
/// PostgreSql database class
/// </summary>
internal class PostgreSqlSchemaProvider : SubsetOperationBase
{
    /// <summary>
    /// Bulk writer created with the provider; it is returned as TargetContext and is given the
    /// contexts in SetSubsetColumns.
    /// </summary>
    internal PostgreSqlBulkWriter Inserter = new PostgreSqlBulkWriter();
    /// <summary>
    /// Bulk reader whose Execute supplies the contexts returned by GetSubsetColumns.
    /// </summary>
    internal PostgreSqlBulkReader Fetcher = new PostgreSqlBulkReader();

    /// <summary>
    /// Codes written into Column.DbType by every mapping method here; both loading paths use the
    /// same codes for the same column type.
    /// </summary>
    private enum PostgreSqlType
    {
        /// <summary>
        /// Array is int.MinValue, the sign bit alone, so OR-ing it with an element code keeps the
        /// element code in the low bits: Array | Integer is int.MinValue + 9, a negative value
        /// whose low bits still read 9.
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
    /// Exposes the bulk writer to the base class as the executor for the target side.
    /// </summary>
    internal override BulkExecutor TargetContext
    {
        get { return Inserter; }
    }

    /// <summary>
    /// Execute a DbCommand with the RetryCount and RetryInterval
    /// </summary>
    public DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior behavior,
        BulkOperation bulkOperation, int retryCount = 0)
    {
        // Holds the reader from either the first attempt or a successful retry; a failed final
        // retry throws before anything is assigned.
        DbDataReader dr;
        try
        {
            if (bulkOperation.IsLoggingEnabled())
            {
                bulkOperation.LogCommandExecuting(command);
            }

            // With UsePostgreSqlUnprepare set, CommandPreparer.Unprepare is applied before every
            // execution, including each retry, because retries re-enter this method.
            if (bulkOperation.UsePostgreSqlUnprepare)
            {
                CommandPreparer.Unprepare(command);
            }

            // The executed log entry is only written after ExecuteReader returns, so a failed
            // execution is reported through LogError or LogRetry instead.
            var result = command.ExecuteReader(behavior);

            if (bulkOperation.IsLoggingEnabled())
            {
                bulkOperation.LogCommandExecuted(command, "SqlDataReader");
            }

            dr = result;
        }
        catch (DbException sqlException)
        {
            // Only transient errors are retried, and only when RetryCount is positive; the retry
            // re-enters this method through the lambda with the next count, so logging and
            // unprepare run again each time. With RetryCount 3, attempts run with counts 0, 1, 2
            // and 3, four in all; a failure at 3 makes RetryOnTransientError throw a plain
            // Exception, which is not a DbException and so passes unchanged through the outer
            // frames.
            if (DbExceptionExtensions.IsTransientDbError(sqlException) && bulkOperation.RetryCount > 0)
            {
                dr = RetryOnTransientError(bulkOperation, retryCount, sqlException,
                    r => ExecuteReaderWithRetry(command, behavior, bulkOperation, r));
            }
            else
            {
                if (bulkOperation.IsLoggingEnabled())
                {
                    bulkOperation.LogError(sqlException);
                }
                // Non-transient errors, or any error when RetryCount is 0, are logged and rethrown
                // as they are, keeping the original DbException type.
                throw;
            }
        }
        return dr;
    }

    /// <summary>
    /// Decides whether another attempt is allowed and, if so, waits and calls func with the
    /// incremented count; func performs the attempt itself and must handle its own failures.
    /// </summary>
    public static T RetryOnTransientError<T>(BulkOperation dmlClass, int retryCount, DbException sqlException, Func<int, T> func)
    {
        // retryCount is the number of retries already made: with RetryCount 2, calls with 0 and 1
        // retry and a call with 2 throws.
        if (retryCount < dmlClass.RetryCount)
        {
            // Thread.Sleep blocks the calling thread for the whole interval; a zero interval
            // retries at once, and the retry is logged the same way in both branches.
            if (dmlClass.RetryInterval != TimeSpan.Zero)
            {
                if (dmlClass.IsLoggingEnabled())
                {
                    dmlClass.LogRetry(sqlException, dmlClass.RetryInterval);
                }
                Thread.Sleep(dmlClass.RetryInterval);
            }
            else
            {
                if (dmlClass.IsLoggingEnabled())
                {
                    dmlClass.LogRetry(sqlException, dmlClass.RetryInterval);
                }
            }

            // The next failure compares this incremented count against RetryCount, which is what
            // bounds the recursion.
            retryCount++;
            return func(retryCount);
        }

        {
            // Once the limit is reached, the transient DbException becomes the inner exception of
            // a plain Exception, so a caller catching DbException will not catch this failure.
            var retryException = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", dmlClass.RetryCount), sqlException);
            if (dmlClass.IsLoggingEnabled())
            {
                dmlClass.LogError(retryException);
            }
            throw retryException;
        }
    }

    internal override string FormatSubsetValue(string value)
    {
        // Wraps the value in double quotes as given, without the leading-quote check that
        // UnwrapSubsetName makes.
        return "\"" + value + "\"";
    }

    /// <summary>
    /// Escape the column and table
    /// </summary>
    internal override string UnwrapSubsetName(string value)
    {
        // A value that already starts with a double quote is treated as escaped and returned
        // unchanged. This lets the method run twice on one name with the same result: GetTables
        // quotes names and BuildCacheKey quotes them again, and both produce the same key.
        if (value.StartsWith_InvariantCulture_Core(@""""))
        {
            return value;
        }
        else if (value.Contains("."))
        {
            // With DisableDotCheckForEscapeTableName set, a dotted name falls through to the final
            // return and is quoted as one identifier: public.users becomes "public.users".
            if (CurrentOperation.DisableDotCheckForEscapeTableName == false)
            {
                // Otherwise the first two dot-separated parts are quoted separately: public.users
                // becomes "public"."users".
                var schema = value.Split('.')[0];
                var table = value.Split('.')[1];
                return '"' + schema + '"' + "." + '"' + table + '"';
            }
        }
        else
        {
            // A name with no dot and no leading quote is quoted whole: users becomes "users".
            return '"' + value + '"';
        }

        return '"' + value + '"';
    }

    /// <summary>
    /// Loads, indexes and caches metadata for the named tables and returns only the first freshly
    /// loaded Table; cached entries are never returned, so with useCache set and every name already
    /// cached the result is null.
    /// </summary>
    internal Table GetTables(bool useCache, params string[] tableNames)
    {
        // Names are quoted first so they match the quoted names that BuildCacheKey and
        // LoadTableSchemas work with.
        tableNames = tableNames.Select(x => this.UnwrapSubsetName(x)).ToArray();

        // The cache filter builds one key per name, and each BuildCacheKey call opens its own
        // connection through ScalarConnectionOpener.
        if (useCache)
        {
            tableNames = tableNames
                .Where(x => InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(x)) == false).ToArray();
        }
        if (!tableNames.Any())
        {
            return null;
        }

        var tableResults = new Dictionary<string, Table>();

        // One connection serves the whole load, including any information_schema fallback inside
        // LoadTableSchemas; it is disposed before indexing and caching begin.
        using (var dmlClass = new ScalarConnectionOpener(CurrentOperation))
        {
            var tableResult = this.LoadTableSchemas(dmlClass, tableNames);
            var resultTable = tableResult;
            // A null Name marks a table that came back unnamed; in the information_schema fallback
            // a name is only assigned once a column row is read. All such names are gathered into
            // one error so every missing table is reported at once.
            if (resultTable.Any(x => x.Name == null))
            {
                var tableNotFound = new List<string>();
                for (var index = 0; index < tableResult.Count; index++)
                {
                    if (tableResult[index].Name == null)
                    {
                        tableNotFound.Add(tableNames[index]);
                    }
                }

                throw new Exception(
                    "Oops! The following table has not been found " + string.Join(", ", tableNotFound.Select(x => "'" + x + "'")) + ". Ensure the table name have the right case sensitive and plural/singular.");
            }

            // Results are keyed by their Name, which is the quoted name that was passed in.
            tableResults = tableResult.ToDictionary(x => x.Name, y => y);
        }

        foreach (var tableResult in tableResults)
        {
            var table = tableResult.Value;
            foreach (var column in table.Columns)
            {
                // ColumnsByName receives every column. ColumnsByNameInsensitive keeps the first
                // column for each name under its comparer, and later matches are listed in
                // DuplicateNames, which shows when a lookup by name is ambiguous.
                table.ColumnsByName.Add(column.Name, column);
                if (table.ColumnsByNameInsensitive.ContainsKey(column.Name))
                {
                    table.DuplicateNames.Add(column.Name);
                }
                else
                {
                    table.ColumnsByNameInsensitive.Add(column.Name, column);
                }
            }

            // The freshly built table is stored under the same key format the useCache filter
            // checks, replacing any older entry; with DisableInformationSchemaCache set nothing is
            // stored, even when useCache was requested.
            if (CurrentOperation.DisableInformationSchemaCache == false)
            {
                var key = BuildCacheKey(table.Name);
                InformationSchemaManager.TableCache.AddOrUpdate(key, table, (x, y) => table);
            }
        }

        {
            // Only the first table in the dictionary is returned even when several were loaded;
            // the others are kept only in the cache, and only when caching is enabled.
            var result = tableResults.First();
            return result.Value;
        }
    }

    /// <summary>
    /// Builds Table objects for the given quoted names in the same order, first from provider
    /// schema tables and, on failure or on columns it cannot type, from information_schema. In the
    /// first path each table's Name is the requested name, which GetTables uses as its dictionary
    /// key.
    /// </summary>
    internal List<Table> LoadTableSchemas(ScalarConnectionOpener dmlClass,
        params string[] tableNames)
    {
        // sensitiveColumns holds columns whose CLR type alone cannot tell date from timestamp, or
        // interval from time. validColumnType drops to false once a provider-specific date or
        // interval type is seen, and that disables the re-check for them.
        var sensitiveColumns = new List<string>();
        var validColumnType = true;
        var baseSchemaName = "";
        var baseTableName = "";
        // postgreSqlUnsupportedTypes names columns from single-table loads that this pass could
        // not type and that the information_schema pass must fill in. resetUnsupportedTypes
        // records that the first error mentioned the first table, so that error is the one
        // rethrown if the fallback also fails.
        var postgreSqlUnsupportedTypes = new List<string>();

        var usePostgreSqlGetInformationSchema2 = CurrentOperation.UsePostgreSqlGetInformationSchema2;
        Exception errorException = null;
        var result = new List<Table>();
        var singleTable = tableNames.Count() == 1;
        var resetUnsupportedTypes = false;

        // UsePostgreSqlGetInformationSchema2 skips this pass entirely and goes straight to
        // information_schema.
        if (usePostgreSqlGetInformationSchema2 == false)
        {
            try
            {
                // One empty SELECT per table is joined into a single batch; with KeyInfo the
                // reader returns one result set and one schema table per statement, in the order
                // of tableNames. Names are inserted as text, so they must already be quoted: users
                // becomes SELECT * FROM "users" LIMIT 0;.
                var sqlQuery = @"SELECT * FROM {0} LIMIT 0;" + Environment.NewLine;
                var query = string.Join(Environment.NewLine, tableNames.Select(x => sqlQuery.Replace("{0}", x)));

                using (var connection = dmlClass.Connection.CreateCommand())
                {
                    // The metadata query runs inside the operation's transaction.
                    connection.Transaction = CurrentOperation.Transaction;
                    connection.CommandText = query;
                    var sqlReader = this.ExecuteReaderWithRetry(connection, CommandBehavior.KeyInfo,
                        CurrentOperation, 0);
                    try
                    {
                        Table info;
                        // Each pass handles one result set. result.Count doubles as the index into
                        // tableNames, which lines up only because a Table is added at the top of
                        // every pass.
                        do
                        {
                            // GetSchemaTable_Core yields one DataRow per column with ADO.NET
                            // schema fields such as ColumnName, IsKey, IsAutoIncrement and
                            // AllowDBNull, which are copied straight into the Column.
                            var schemaTable = sqlReader.GetSchemaTable_Core();
                            info = new Table {Name = tableNames[result.Count]};
                            result.Add(info);
                            foreach (var datarow in schemaTable.Rows.Cast<DataRow>())
                            {
                                // hasException marks a column left out of the table because its
                                // type is deferred to the information_schema pass.
                                var hasException = false;
                                var column = new Column
                                {
                                    EscapedName = "\"" + datarow["ColumnName"] + "\"",
                                    Name = datarow["ColumnName"].ToString(),
                                    Ordinal = Convert.ToInt32(datarow["ColumnOrdinal"]),
                                    Size = Convert.ToInt32(datarow["ColumnSize"]),
                                    IsPrimaryKey = Convert.ToBoolean(datarow["IsKey"]),
                                    IsIdentity = Convert.ToBoolean(datarow["IsAutoIncrement"]),
                                    Precision = Convert.ToInt32(datarow["NumericPrecision"]),
                                    Scale = Convert.ToInt32(datarow["NumericScale"]),
                                    DataTypeName = schemaTable.Columns.Contains("DataTypeName") ? datarow["DataTypeName"].ToString() : "",
                                    IsNullable = Convert.ToBoolean(datarow["AllowDBNull"])
                                };

                                // The base schema and table names are overwritten on every row, so
                                // after the loop they hold the values of the last column of the
                                // last table; the re-check below uses them.
                                baseSchemaName = datarow["BaseSchemaName"].ToString();
                                baseTableName = datarow["BaseTableName"].ToString();

                                // The CLR type name is lowercased before matching, so
                                // System.DateTime matches system.datetime.
                                var dataType = datarow["DataType"].ToString().ToLower_InvariantCulture_Core();

                                switch (dataType)
                                {
                                    case "system.guid":
                                        column.DbType = (int) PostgreSqlType.Uuid;
                                        break;
                                    case "system.char":
                                        column.DbType = (int) PostgreSqlType.Char;
                                        break;
                                    case "system.byte[]":
                                        column.DbType = (int) PostgreSqlType.Bytea;
                                        break;
                                    case "system.boolean":
                                        column.DbType = (int) PostgreSqlType.Boolean;
                                        break;
                                    case "system.datetime":
                                        // DateTime alone can be a date or a timestamp. A provider
                                        // type of NpgsqlDate settles it as Date and sets
                                        // validColumnType false, which also turns off the re-check
                                        // for every column queued for it in this call.
                                        if (datarow["ProviderSpecificDataType"].ToString() ==
                                            "NpgsqlTypes.NpgsqlDate")
                                        {
                                            validColumnType = false;
                                            column.DbType = (int) PostgreSqlType.Date;
                                            break;
                                        }

                                        // Without a provider date type, DataTypeName decides the
                                        // time zone: timestamptz or timestamp with time zone map
                                        // to TimestampTz.
                                        if (schemaTable.Columns.Contains("DataTypeName"))
                                        {
                                            if (datarow["DataTypeName"].ToString() ==
                                                "timestamptz" ||
                                                datarow["DataTypeName"].ToString() ==
                                                "timestamp with time zone")
                                            {
                                                column.DbType = (int) PostgreSqlType.TimestampTz;
                                                break;
                                            }
                                        }

                                        // Any other DateTime column is typed Timestamp for now and
                                        // queued, so the information_schema re-check can change it
                                        // to Date.
                                        sensitiveColumns.Add(column.Name);
                                        column.DbType = (int) PostgreSqlType.Timestamp;
                                        break;
                                    case "system.decimal":
                                        // Decimal columns whose DataTypeName contains money get
                                        // UdtTypeName money and no DbType from this switch; all
                                        // other decimals map to Numeric.
                                        if (column.DataTypeName != null)
                                        {
                                            if (column.DataTypeName.Contains("money"))
                                            {
                                                column.UdtTypeName = "money";
                                                break;
                                            }
                                        }

                                        column.DbType = (int) PostgreSqlType.Numeric;
                                        break;
                                    case "system.double":
                                        column.DbType = (int) PostgreSqlType.Double;
                                        break;
                                    case "system.int16":
                                        column.DbType = (int) PostgreSqlType.Smallint;
                                        break;
                                    case "system.int32":
                                        column.DbType = (int) PostgreSqlType.Integer;
                                        break;
                                    case "system.int64":
                                        column.DbType = (int) PostgreSqlType.Bigint;
                                        break;
                                    case "system.single":
                                        column.DbType = (int) PostgreSqlType.Real;
                                        break;
                                    case "system.string":
                                    case "character varying":
                                        // Strings are refined by an exact match on DataTypeName:
                                        // jsonb, json and public.ltree get their own codes, and
                                        // everything else becomes Text.
                                        if (column.DataTypeName == "jsonb")
                                        {
                                            column.DbType = (int) PostgreSqlType.Jsonb;
                                            break;
                                        }

                                        if (column.DataTypeName == "json")
                                        {
                                            column.DbType = (int) PostgreSqlType.Json;
                                            break;
                                        }

                                        if (column.DataTypeName == "public.ltree")
                                        {
                                            column.DbType = (int) PostgreSqlType.LTree;
                                            break;
                                        }

                                        column.DbType = (int) PostgreSqlType.Text;
                                        break;
                                    case "system.timespan":
                                        // TimeSpan is handled like DateTime: an NpgsqlTimeSpan
                                        // provider type fixes Interval and disables the re-check;
                                        // otherwise the column is typed Time and queued for it.
                                        if (datarow["ProviderSpecificDataType"].ToString() ==
                                            "NpgsqlTypes.NpgsqlTimeSpan")
                                        {
                                            validColumnType = false;
                                            column.DbType = (int) PostgreSqlType.Interval;
                                            break;
                                        }

                                        sensitiveColumns.Add(column.Name);
                                        column.DbType = (int) PostgreSqlType.Time;
                                        break;
                                    case "system.array":
                                        // Array columns need a DataTypeName longer than two
                                        // characters. The last two characters are stripped and the
                                        // rest is mapped by GetDbTypeFromName, so integer[]
                                        // becomes Array | Integer. An unknown element type throws
                                        // from GetDbTypeFromName and a missing or short name
                                        // throws here; either exception sends the whole call to
                                        // the information_schema fallback.
                                        if (column.DataTypeName != null && column.DataTypeName.Length > 2)
                                        {
                                            column.DbType = (int) PostgreSqlType.Array | this.GetDbTypeFromName(column.DataTypeName.Substring(0,
                                                column.DataTypeName.Length - 2));
                                            break;
                                        }

                                        throw new Exception("Oops! Unsupported types : " + dataType +
                                                            column.DataTypeName);
                                    case "npgsqltypes.npgsqltsvector":
                                        column.DbType = (int) PostgreSqlType.TsVector;
                                        break;
                                    case "nettopologysuite.geometries.geometry":
                                        column.DbType = (int) PostgreSqlType.Geometry;
                                        break;
                                    default:
                                        // NodaTime types are only handled when a single table is
                                        // loaded. The timestamp variants are chosen from
                                        // DataTypeName, and any other NodaTime type is skipped
                                        // here and listed for the information_schema pass.
                                        if (singleTable)
                                        {
                                            if (dataType.Contains("nodatime."))
                                            {
                                                var dataTypeName = "";
                                                if (schemaTable.Columns.IndexOf("DataTypeName") != -1)
                                                {
                                                    dataTypeName = datarow["DataTypeName"].ToString().ToLower_InvariantCulture_Core();
                                                }

                                                if (dataTypeName == "timestamp without time zone")
                                                {
                                                    column.DbType = (int) PostgreSqlType.Timestamp;
                                                    break;
                                                }
                                                else if (dataTypeName == "timestamp with time zone")
                                                {
                                                    column.DbType = (int) PostgreSqlType.TimestampTz;
                                                    break;
                                                }

                                                // The break leaves only the switch, so the loop
                                                // moves on with hasException set and the column is
                                                // not added.
                                                postgreSqlUnsupportedTypes.Add(column.Name);
                                                hasException = true;
                                                break;
                                            }
                                        }

                                        // Any other unknown type clears the deferred list and
                                        // throws; the catch below then reloads every table from
                                        // information_schema.
                                        postgreSqlUnsupportedTypes.Clear();
                                        throw new Exception("Oops! Unsupported types : " + dataType);
                                }

                                // Only typed columns count toward IdentityColumn, PrimaryKeys and
                                // Columns, and a later identity column replaces an earlier one.
                                if (hasException == false)
                                {
                                    if (column.IsIdentity)
                                    {
                                        info.IdentityColumn = column;
                                    }

                                    if (column.IsPrimaryKey == true)
                                    {
                                        info.PrimaryKeys.Add(column);
                                    }

                                    info.Columns.Add(column);
                                }
                            }

                            // Every table from this pass ends with an xmin column, added after the
                            // real ones when the SELECT did not return one.
                            EnsureXminColumn(info);
                        } while (sqlReader.NextResult());
                    }
                    finally
                    {
                        if (sqlReader != null) ((IDisposable) sqlReader).Dispose();
                    }

                    // The re-check runs only when some column was queued and no provider-specific
                    // date or interval type was seen in any table of this call.
                    if (validColumnType && sensitiveColumns.Count > 0)
                    {
                        // Re-check the convert type
                        var table = result.Last();
                        // The re-check reads data_type for every column of the base table named by
                        // the last schema row, and applies it to result.Last(), the last table
                        // read.
                        var typeSql = @"
        SELECT column_name, data_type FROM Information_Schema.Columns 
        WHERE table_schema = @tableSchema
        AND  table_name = @tableName
        ORDER BY data_type
        ";
                        connection.CommandText = typeSql;
                        // The parameters go onto the same command, which keeps its transaction;
                        // only its text is replaced by this query.
                        AddParameter(connection, "@tableSchema", baseSchemaName);
                        AddParameter(connection, "@tableName", baseTableName);

                        var typeReader = new Dictionary<string, string>();
                        var dataReader =
                            this.ExecuteReaderWithRetry(connection, CommandBehavior.Default,
                                CurrentOperation, 0);
                        try
                        {
                            while (dataReader.Read())
                            {
                                typeReader.Add(dataReader.GetString(0), dataReader.GetString(1));
                            }
                        }
                        finally
                        {
                            if (dataReader != null) ((IDisposable) dataReader).Dispose();
                        }

                        // Only date and interval change the type; any other data_type keeps the
                        // Timestamp or Time chosen earlier.
                        foreach (var columnName in sensitiveColumns)
                        {
                            var dataType = typeReader[columnName];
                            if (dataType == "date")
                            {
                                var column = table.Columns.Find(i => i.Name == columnName);
                                column.DbType = (int) PostgreSqlType.Date;
                            }
                            else if (dataType == "interval")
                            {
                                var column = table.Columns.Find(i => i.Name == columnName);
                                column.DbType = (int) PostgreSqlType.Interval;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in this pass, whether an unsupported type or a query error, is kept
                // rather than thrown and is answered by the information_schema pass for all
                // tables.
                usePostgreSqlGetInformationSchema2 = true;
                errorException = e;
                if (e.Message != null)
                {
                    // If the message contains the first table's quoted name, that error is kept as
                    // the one to rethrow should the fallback fail too.
                    if (e.Message.Contains(tableNames.First()))
                    {
                        resetUnsupportedTypes = true;
                    }
                }
            }
        }

        // The first-pass result is returned only when that pass ran without error and deferred
        // nothing.
        if (usePostgreSqlGetInformationSchema2 == false && postgreSqlUnsupportedTypes.Count == 0)
        {
            return result;
        }

        try
        {
            // When columns were deferred, result.FirstOrDefault() is passed so the fallback adds
            // just those columns to the table already built; errorException is passed on to become
            // the inner exception of an unsupported-array error.
            var result2 =
                this.LoadColumnsFromInformationSchema(dmlClass, errorException, postgreSqlUnsupportedTypes,
                    result.FirstOrDefault(), tableNames);
            return result2;
        }
        catch (Exception)
        {
            // With resetUnsupportedTypes set, the first-pass error is thrown instead of the
            // fallback's; otherwise the fallback's exception propagates.
            if (resetUnsupportedTypes)
            {
                throw errorException;
            }

            throw;
        }
    }

    /// <summary>
    /// Appends a synthetic xmin column of type Xid after the existing ones when no column is named
    /// xmin in any case. Running it twice adds nothing more, and a table whose Columns is null is
    /// left alone. Ordinal is Count + 1, so a table with 4 columns gets xmin at ordinal 5.
    /// </summary>
    internal static void EnsureXminColumn(Table table)
    {
        if (table.Columns != null)
        {
            if (table.Columns.Where(x => x.Name.Equals("xmin", StringComparison.OrdinalIgnoreCase)).Any() == false)
            {
                var column = new Column
                {
                    EscapedName = @"""" + "xmin" + @"""",
                    Name = "xmin",
                    Ordinal = table.Columns.Count + 1,
                    Size = 0,
                    IsPrimaryKey = false,
                    IsIdentity = false,
                    DataTypeName = "xid",
                    DbType = (int) PostgreSqlType.Xid
                };
                table.Columns.Add(column);
            }
        }
    }

    /// <summary>
    /// Maps information_schema-style type names, such as what is left after stripping [] from an
    /// array DataTypeName, to a code; any other name throws, with [] appended to the name in the
    /// message.
    /// </summary>
    internal int GetDbTypeFromName(string typeName)
    {
        switch (typeName)
        {
            case "uuid":
                return (int) PostgreSqlType.Uuid;
            case "bytea":
                return (int) PostgreSqlType.Bytea;
            case "boolean":
                return (int) PostgreSqlType.Boolean;
            case "system.char":
                return (int) PostgreSqlType.Char;
            case "timestamp without time zone":
                return (int) PostgreSqlType.Timestamp;
            case "timestamp with time zone":
                return (int) PostgreSqlType.TimestampTz;
            case "numeric":
                return (int) PostgreSqlType.Numeric;
            case "double precision":
                return (int) PostgreSqlType.Double;
            case "smallint":
                return (int) PostgreSqlType.Smallint;
            case "integer":
                return (int) PostgreSqlType.Integer;
            case "bigint":
                return (int) PostgreSqlType.Bigint;
            case "real":
                return (int) PostgreSqlType.Real;
            case "text":
                return (int) PostgreSqlType.Text;
            case "character varying":
                return (int) PostgreSqlType.Text;
            case "interval":
                return (int) PostgreSqlType.Interval;
            case "date":
                return (int) PostgreSqlType.Date;
            default:
                throw new Exception("Oops! Unsupported types : " + typeName + "[]");
        }
    }

    /// <summary>
    /// Maps PostgreSQL internal type names such as int4, float8, bpchar and timestamptz onto the
    /// column. Unlike GetDbTypeFromName, an unknown name neither throws nor changes DbType, so the
    /// caller must check DbType afterwards.
    /// </summary>
    internal void SetDbTypeFromName(string typeName, Column column)
    {
        switch (typeName)
        {
            case "uuid":
                column.DbType = (int) PostgreSqlType.Uuid;
                break;
            case "bytea":
                column.DbType = (int) PostgreSqlType.Bytea;
                break;
            case "bool":
                column.DbType = (int) PostgreSqlType.Boolean;
                break;
            case "bpchar":
                column.DbType = (int) PostgreSqlType.Char;
                break;
            case "timestamp":
                column.DbType = (int) PostgreSqlType.Timestamp;
                break;
            case "timestamptz":
                column.DbType = (int) PostgreSqlType.TimestampTz;
                break;
            case "numeric":
                column.DbType = (int) PostgreSqlType.Numeric;
                break;
            case "float8":
                column.DbType = (int) PostgreSqlType.Double;
                break;
            case "int2":
                column.DbType = (int) PostgreSqlType.Smallint;
                break;
            case "int4":
                column.DbType = (int) PostgreSqlType.Integer;
                break;
            case "int8":
                column.DbType = (int) PostgreSqlType.Bigint;
                break;
            case "float4":
                column.DbType = (int) PostgreSqlType.Real;
                break;
            case "text":
                column.DbType = (int) PostgreSqlType.Text;
                break;
            case "varchar":
                column.DbType = (int) PostgreSqlType.Text;
                break;
            case "interval":
                column.DbType = (int) PostgreSqlType.Interval;
                break;
            case "date":
                column.DbType = (int) PostgreSqlType.Date;
                break;
        }
    }

    /// <summary>
    /// Builds tables from information_schema.columns with one query per name. Normally it creates a
    /// new Table for each name; when postgreSqlUnsupportedTypes is not empty it fills currentTable
    /// instead, adding only the listed columns. LoadTableSchemas fills that list only for
    /// single-table loads.
    /// </summary>
    internal List<Table> LoadColumnsFromInformationSchema(ScalarConnectionOpener dmlClass, Exception errorException,
        List<string> postgreSqlUnsupportedTypes, Table currentTable,
        params string[] tableNames)
    {
        var result = new List<Table>();

        for (var i = 0; i < tableNames.Length; i++)
        {
            var tableFullname = tableNames[i];

            // Quotes are stripped because information_schema stores names unquoted:
            // "public"."users" becomes public.users.
            if (tableNames[i].Contains("\""))
            {
                tableFullname = tableFullname.Replace("\"", "");
            }

            string tableSchema = "",
                tableNameSchemaPath = "",
                schemaName = null;

            // A dotted name is split into schema and table, which adds a TABLE_SCHEMA filter and a
            // quoted schema prefix for pg_get_serial_sequence; without a dot no schema filter is
            // applied.
            if (tableFullname.Contains("."))
            {
                schemaName = tableFullname.Split('.')[0];
                tableSchema = "TABLE_SCHEMA = @tableSchema AND ";
                tableNameSchemaPath = '"' + tableFullname.Split('.')[0] + '"' + ".";
                tableFullname = tableFullname.Split('.')[1];
            }

            string query;
            // The query returns one row per column. IsKey is 1 when the column belongs to a
            // PRIMARY KEY constraint of the table. IsIdentity is 1 when pg_get_serial_sequence
            // finds a sequence for the schema path plus quoted table name, for example
            // "public"."users", or "users" when no schema was given. Only the schema filter text
            // is formatted in; names go in as parameters.
            query = string.Format(@"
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
    CASE WHEN pg_get_serial_sequence(@schemaPath || '""' || TABLE_NAME || '""', COLUMN_NAME) IS NOT NULL
    THEN 1 ELSE 0 END AS ""IsIdentity"",
    is_nullable AS ""AllowDBNull"",
    character_maximum_length AS ""ColumnSize""
FROM INFORMATION_SCHEMA.COLUMNS AS A
WHERE {0} TABLE_NAME = @tableName
;", tableSchema);

            using (var connection = dmlClass.Connection.CreateCommand())
            {
                connection.Transaction = CurrentOperation.Transaction;
                connection.CommandText = query;
                AddParameter(connection, "@tableName", tableFullname.Replace("\"", ""));
                // @schemaPath is always added, as an empty string when no schema was given,
                // because the query uses it in every case.
                AddParameter(connection, "@schemaPath", tableNameSchemaPath);
                if (schemaName != null)
                {
                    AddParameter(connection, "@tableSchema", schemaName);
                }

                using (var sqlReader = this.ExecuteReaderWithRetry(connection, CommandBehavior.Default,
                    CurrentOperation, 0))
                {
                    Table info = null;
                    if (postgreSqlUnsupportedTypes.Count > 0)
                    {
                        info = currentTable;
                    }
                    else
                    {
                        info = new Table();
                    }

                    result.Add(info);

                    // The table name is set on the first row read, so a table with no rows in
                    // information_schema keeps whatever Name it had, and GetTables treats a null
                    // Name as missing.
                    while (sqlReader.Read())
                    {
                        var column = new Column();
                        if (string.IsNullOrEmpty(info.Name))
                        {
                            // Keep the table name as submitted by the user.
                            info.Name = tableNames[i];
                        }

                        column.EscapedName = '"' + sqlReader.GetString(sqlReader.GetOrdinal("ColumnName")) + '"';
                        column.Name = sqlReader.GetString(sqlReader.GetOrdinal("ColumnName"));
                        column.Ordinal = sqlReader.GetInt32(sqlReader.GetOrdinal("Ordinal"));
                        column.IsPrimaryKey = sqlReader.GetInt32(sqlReader.GetOrdinal("IsKey")) == 1 ? true : false;
                        column.IsIdentity =
                            sqlReader.GetInt32(sqlReader.GetOrdinal("IsIdentity")) == 1 ? true : false;
                        column.UdtTypeName = sqlReader.GetString(sqlReader.GetOrdinal("UdtName"));
                        column.Precision = sqlReader.IsDBNull(sqlReader.GetOrdinal("NumericPrecision"))
                            ? 0
                            : sqlReader.GetInt32(sqlReader.GetOrdinal("NumericPrecision"));
                        column.Scale = sqlReader.IsDBNull(sqlReader.GetOrdinal("NumericScale"))
                            ? 0
                            : sqlReader.GetInt32(sqlReader.GetOrdinal("NumericScale"));
                        // is_nullable is the text YES or NO in information_schema and is compared
                        // without regard to case.
                        column.IsNullable = string.Equals(sqlReader.GetString(sqlReader.GetOrdinal("AllowDBNull")),
                            "YES",
                            StringComparison.OrdinalIgnoreCase);
                        // character_maximum_length is null for types without a length, which gives
                        // Size -1, while a null precision or scale falls back to 0.
                        column.Size = sqlReader.IsDBNull(sqlReader.GetOrdinal("ColumnSize"))
                            ? -1
                            : sqlReader.GetInt32(sqlReader.GetOrdinal("ColumnSize"));
                        // In the deferred case only the listed columns are kept, because
                        // currentTable already holds the others from the first pass.
                        if (postgreSqlUnsupportedTypes.Count > 0)
                        {
                            if (!postgreSqlUnsupportedTypes.Any(x =>
                                x.Equals(column.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                continue;
                            }
                        }

                        if (column.IsIdentity)
                        {
                            info.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey == true)
                        {
                            info.PrimaryKeys.Add(column);
                        }

                        info.Columns.Add(column);

                        // The type is chosen from data_type, the standard SQL name, with udt_name
                        // used for arrays and user-defined types.
                        var dataType = sqlReader.GetString(sqlReader.GetOrdinal("DateType"));
                        switch (dataType)
                        {
                            case "uuid":
                                column.DbType = (int) PostgreSqlType.Uuid;
                                break;
                            case "bytea":
                                column.DbType = (int) PostgreSqlType.Bytea;
                                break;
                            case "boolean":
                                column.DbType = (int) PostgreSqlType.Boolean;
                                break;
                            case "system.char":
                            case "character":
                                column.DbType = (int) PostgreSqlType.Char;
                                break;
                            case "timestamp without time zone":
                                column.DbType = (int) PostgreSqlType.Timestamp;
                                break;
                            case "timestamp with time zone":
                                column.DbType = (int) PostgreSqlType.TimestampTz;
                                break;
                            case "numeric":
                                column.DbType = (int) PostgreSqlType.Numeric;
                                break;
                            case "double precision":
                                column.DbType = (int) PostgreSqlType.Double;
                                break;
                            case "smallint":
                                column.DbType = (int) PostgreSqlType.Smallint;
                                break;
                            case "integer":
                                column.DbType = (int) PostgreSqlType.Integer;
                                break;
                            case "bigint":
                                column.DbType = (int) PostgreSqlType.Bigint;
                                break;
                            case "real":
                                column.DbType = (int) PostgreSqlType.Real;
                                break;
                            case "text":
                                column.DbType = (int) PostgreSqlType.Text;
                                break;
                            case "character varying":
                                column.DbType = (int) PostgreSqlType.Text;
                                break;
                            case "interval":
                                column.DbType = (int) PostgreSqlType.Interval;
                                break;
                            case "date":
                                column.DbType = (int) PostgreSqlType.Date;
                                break;
                            case "ARRAY":
                                // Array element types come from udt_name, which carries a leading
                                // underscore: _int4 gives Integer, then Array | Integer. Names of
                                // three characters or fewer, and names starting with two
                                // underscores, are not mapped.
                                if (column.UdtTypeName != null && column.UdtTypeName.Length > 3)
                                {
                                    if (column.UdtTypeName.StartsWith("_"))
                                    {
                                        if (!column.UdtTypeName.StartsWith("__"))
                                        {
                                            this.SetDbTypeFromName(
                                                column.UdtTypeName.Substring(1, column.UdtTypeName.Length - 1), column);
                                            if (column.DbType != null)
                                            {
                                                column.DbType = (int) PostgreSqlType.Array | (int) column.DbType;
                                            }
                                            else
                                            {
                                                column.DbType = null;
                                            }
                                        }
                                    }
                                }

                                // An array whose element name SetDbTypeFromName did not recognise
                                // keeps no DbType and throws, with the first-pass error as the
                                // inner exception when there was one.
                                if (column.DbType != null)
                                {
                                    break;
                                }

                                var unknownType = "ARRAY ";
                                if (column.UdtTypeName != null)
                                {
                                    unknownType += column.UdtTypeName;
                                }

                                throw new Exception(
                                    "Oops! Unsupported types : " + unknownType, errorException);
                            // ltree maps to LTree; any other user-defined type with a udt name is
                            // accepted without a DbType, and only an empty udt name throws.
                            case "USER-DEFINED":
                                if (column.UdtTypeName == "ltree")
                                {
                                    column.DbType = (int) PostgreSqlType.LTree;
                                    break;
                                }

                                if (!string.IsNullOrEmpty(column.UdtTypeName))
                                {
                                    break;
                                }

                                throw new Exception("Oops! Unsupported types : " + dataType);
                            default:
                                // Other data types are accepted without a DbType whenever udt_name
                                // is present; only an empty udt name throws.
                                if (string.IsNullOrEmpty(column.UdtTypeName))
                                {
                                    throw new Exception("Oops! Unsupported types : " + dataType);
                                }

                                break;
                        }
                    }

                    // Each table gets the xmin column; in the deferred case currentTable already
                    // has it, and EnsureXminColumn adds no second one.
                    EnsureXminColumn(info);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Creates the parameter through the command's own factory method, so values are sent as
    /// parameters rather than spliced into SQL text.
    /// </summary>
    private static void AddParameter(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    internal override Table GetSubsetTable()
    {
        // Loads the target table without consulting the cache, though the result is still cached
        // unless caching is disabled.
        return GetTables(false, new string[] {CurrentOperation.Context.TargetName});
    }

    internal override void Run()
    {
        // Caps the batch size so that rows times columns stays within 2090 parameters: with 10
        // columns at most 209 rows go in one batch, and a smaller configured BatchSize is kept.
        // Delete counts ReorderedColumns; other actions count AddedColumns.
        var maxParameters = 2090;
        var columnCount = CurrentOperation.ActionType == BulkOperationActionType.Delete
            ? CurrentOperation.Context.ReorderedColumns.Count
            : CurrentOperation.Context.AddedColumns.Count;
        var maxRows = maxParameters / columnCount;
        CurrentOperation.Context.BatchSize = Math.Min(CurrentOperation.Context.BatchSize, maxRows);
    }

    internal override List<BulkContext> GetSubsetColumns()
    {
        // Reading is done entirely by the bulk reader for the current operation.
        return Fetcher.Execute(CurrentOperation);
    }

    internal override void SetSubsetColumns(List<BulkContext> contexts)
    {
        // Writing is done by the bulk writer, the same instance exposed through TargetContext.
        Inserter.Execute(contexts);
    }

    internal override string GetSubsetName()
    {
        // The subset name is the cache key of the target table, so it identifies server, database
        // and quoted table together.
        return BuildCacheKey(CurrentOperation.Context.TargetName);
    }

    /// <summary>
    /// Builds a key from the provider's type name, the connection's DataSource and Database, the
    /// quoted table name and the database type information, joined by a semicolon and dots. A
    /// connection is opened through ScalarConnectionOpener on every call so the key reflects the
    /// connection in use.
    /// </summary>
    internal string BuildCacheKey(string tableName)
    {
        using (var dmlClass = new ScalarConnectionOpener(this.CurrentOperation))
        {
            var connection = dmlClass.Connection;

            return this.GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." +
                   this.UnwrapSubsetName(tableName) + "." + ConnectionInformation.GetDatabaseTypeInformation(connection);
        }
    }

    /// <summary>
    /// Combines a schema with an already escaped table name. The schema is trimmed and quoted
    /// unless it starts with a quote, and the table name is appended untouched, so a padded sales
    /// and a quoted "orders" give "sales"."orders".
    /// </summary>
    internal override string ComposeSubsetName(string escapedSchemaName, string escapedTableName)
    {
        escapedSchemaName = escapedSchemaName.Trim();
        var result = escapedSchemaName.StartsWith_InvariantCulture_Core(@"""")
            ? escapedSchemaName
            : $@"""{escapedSchemaName}""";
        result += "." + escapedTableName;
        return result;
    }
}
