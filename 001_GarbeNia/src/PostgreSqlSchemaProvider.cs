/*
 * Reads PostgreSQL table metadata into Table and Column objects for bulk operations and caches it,
 * and also supplies quoting, batch sizing and retry helpers. GetTableSchema escapes the requested
 * names and can skip cached ones, then calls LoadTables. LoadTables first runs one zero-row SELECT
 * per table and maps the reader's schema rows to integer type codes through SetDbType. When that
 * pass fails, is turned off, or leaves NodaTime columns unmapped, LoadTableColumns queries
 * INFORMATION_SCHEMA.COLUMNS instead, either for every table or only for the skipped columns of
 * the first table. Every reader is opened through ExecuteReaderWithRetry, which re-runs on
 * transient errors up to the operation's RetryCount. Loaded tables are indexed by column name and
 * stored in InformationSchemaManager.TableCache under a key from BuildQualifiedTableName.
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
using Table = GarbeNia.Internal.InformationSchema.Table;

internal class PostgreSqlSchemaProvider : BulkOperationBase
{
    /// <summary>
    /// Runs the command and returns an open reader, logging before and after when the operation
    /// requires logging. The retryCount argument counts attempts already made: callers pass
    /// nothing, and the retry path passes the incremented value. Only DbException is caught. A
    /// transient one with RetryCount above zero goes to RetryOnTransientError, whose callback
    /// re-enters this method, so each attempt has its own try block. A non-transient error, or any
    /// error when RetryCount is zero, is logged and rethrown unchanged.
    /// </summary>
    public DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior behavior, BulkOperation operation, int retryCount = 0)
    {
        try
        {
            if (operation.IsLoggingRequired())
                operation.LogCommandExecuting(command);

            // Unprepare runs before every execution, including each retried one, because the retry
            // re-enters this method from the top.
            if (operation.UsePostgreSqlUnprepare)
                FeatureFlags.Unprepare(command);

            var reader = command.ExecuteReader(behavior);

            if (operation.IsLoggingRequired())
                operation.LogCommandCompleted(command, "SqlDataReader");

            return reader;
        }
        catch (DbException ex)
        {
            if (TransientErrorExtensions.IsTransientError(ex) && operation.RetryCount > 0)
            {
                return RetryOnTransientError<DbDataReader>(operation, retryCount, ex,
                    retry => ExecuteReaderWithRetry(command, behavior, operation, retry));
            }

            if (operation.IsLoggingRequired())
                operation.LogCommandError(ex);

            throw;
        }
    }

    /// <summary>
    /// Decides whether one more attempt is allowed and, if so, waits RetryInterval and calls retry
    /// with the next count. Example with RetryCount 2: the first failure arrives with retryCount 0,
    /// so retry(1) runs. Its failure arrives with 1, so retry(2) runs. That failure arrives with 2,
    /// which is not below 2, so the wrapped exception is thrown after three attempts in all. A zero
    /// interval still logs the retry but skips the sleep.
    /// </summary>
    public static T RetryOnTransientError<T>(BulkOperation operation, int retryCount, DbException exception, Func<int, T> retry)
    {
        if (retryCount < operation.RetryCount)
        {
            if (operation.RetryInterval != TimeSpan.Zero)
            {
                if (operation.IsLoggingRequired())
                    operation.LogRetry(exception, operation.RetryInterval);

                Thread.Sleep(operation.RetryInterval);
            }
            else
            {
                if (operation.IsLoggingRequired())
                    operation.LogRetry(exception, operation.RetryInterval);
            }

            retryCount++;
            return retry(retryCount);
        }

        // Once retries are used up, the last DbException becomes the inner exception of a plain
        // Exception, so a caller catching only DbException does not catch this one.
        var error = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", operation.RetryCount), exception);

        if (operation.IsLoggingRequired())
            operation.LogException(error);

        throw error;
    }

    /// <summary>
    /// Wraps the name in double quotes exactly as given, so orders becomes "orders".
    /// </summary>
    internal override string QuoteIdentifier(string name)
    {
        return "\"" + name + "\"";
    }

    /// <summary>
    /// Turns a table name into its quoted SQL form. A name that already starts with a double quote
    /// is returned untouched. GetTableSchema, IsNotCached and BuildQualifiedTableName therefore get
    /// the same result when they apply this again to an already escaped name. With the dot check
    /// on, sales.orders becomes "sales"."orders". With DisableDotCheckForEscapeTableName set, the
    /// whole name is quoted as one identifier: "sales.orders".
    /// </summary>
    internal override string EscapeValue(string name)
    {
        if (name.StartsWith_InvariantCulture_Core("\""))
            return name;

        if (name.Contains("."))

            if (!Operation.DisableDotCheckForEscapeTableName)
            {
                var schemaName = name.Split('.')[0];

                return ("\"" + schemaName + "\".") + "\"" + (name.Split('.')[1]) + "\"";
            }

        return "\"" + name + "\"";
    }

    /// <summary>
    /// Loads and caches schema for the given tables and returns one of them. With onlyNotCached,
    /// names already in InformationSchemaManager.TableCache are dropped first. If none remain, the
    /// method returns null without querying.
    /// </summary>
    internal Table GetTableSchema(bool onlyNotCached, params string[] tableNames)
    {
        // Escaping first puts the names in the form used both for cache keys and for the SELECT
        // statements that LoadTables builds.
        tableNames = tableNames.Select(EscapeValue).ToArray();
        if (onlyNotCached)
            tableNames = tableNames.Where(IsNotCached).ToArray();

        if (tableNames.Length == 0)
            return null;

        var tables = new Dictionary<string, Table>();

        using (var connection = new ConnectionInitializer08(Operation))
        {
            var loadedTables = LoadTables(connection, tableNames);

            // LoadTables returns one Table per requested name in the same order, so a Table
            // without a name is matched back to its request by index. The fallback loader sets a
            // name only when its query returns at least one row, which is how a missing table
            // shows up here.
            if (loadedTables.Any(i => i.Name == null))
            {
                var notFound = new List<string>();
                for (var index = 0; index < loadedTables.Count; index++)
                    if (loadedTables[index].Name == null)
                        notFound.Add(tableNames[index]);

                throw new Exception("Oops! The following table has not been found " + string.Join(", ", notFound.Select(i => "'" + i + "'")) +
                                    ". Ensure the table name have the right case sensitive and plural/singular.");
            }

            // Keys are the escaped names, so requesting the same table twice makes ToDictionary
            // throw ArgumentException.
            tables = loadedTables.ToDictionary(i => i.Name);
        }

        foreach (var entry in tables)
        {
            var table = entry.Value;

            // Both loaders fill only Columns. The two name maps are built here for each loaded
            // table, including the xmin column that EnsureXminColumn may have added.
            foreach (var column in table.Columns)
            {
                table.ColumnsByName.Add(column.Name, column);
                // ColumnsByName is case-sensitive and throws on an exact duplicate. Names that
                // differ only by case are recorded in DuplicateInsensitiveColumnNames, and the first one
                // stays in the case-insensitive map.
                if (table.ColumnsByNameInsensitive.ContainsKey(column.Name))
                    table.DuplicateInsensitiveColumnNames.Add(column.Name);
                else
                    table.ColumnsByNameInsensitive.Add(column.Name, column);
            }

            // With the cache enabled, an entry already stored under the same key is replaced, so a
            // call with onlyNotCached false refreshes cached schema.
            if (!Operation.DisableInformationSchemaCache)
            {
                var key = BuildQualifiedTableName(table.Name);
                InformationSchemaManager.TableCache.AddOrUpdate(key, table, (_, _) => table);
            }
        }

        // Only the Table of the first dictionary entry is returned, even when several names were
        // loaded.
        var first = tables.First();
        return first.Value;
    }

    /// <summary>
    /// Builds Table objects for the escaped names, in request order. The fast path runs a zero-row
    /// SELECT per table and reads each result set's schema. LoadTableColumns is used instead in
    /// three cases: UsePostgreSqlGetInformationSchema2 is set, the fast path throws anything, or a
    /// single table has NodaTime columns that could not be typed.
    /// </summary>
    internal List<Table> LoadTables(ConnectionInitializer08 connection, params string[] tableNames)
    {
        var useFallback = Operation.UsePostgreSqlGetInformationSchema2;
        Exception error = null;
        var tables = new List<Table>();
        // NodaTime columns are deferred to the fallback only when one table is requested, because
        // the partial fallback adds the skipped columns to the first table alone.
        var isSingleTable = tableNames.Count() == 1;
        var skippedColumns = new List<string>();
        var tableNotFound = false;
        // SetDbType converts each integer code through this Type to fill Column.NpgsqlDbType.
        var npgsqlDbType = ProviderBulkCopyAdapters.GetNpgsqlDbType(connection.Connection);

        if (!useFallback)
        {
            try
            {
                // Each table gets its own statement, so two names produce two SELECT ... LIMIT 0
                // lines and the reader exposes one result set per name in that order. LIMIT 0
                // returns no rows, so only column metadata comes back.
                var selectTemplate = "SELECT * FROM {0} LIMIT 0;" + Environment.NewLine;
                var commandText = string.Join(Environment.NewLine, tableNames.Select(name => selectTemplate.Replace("{0}", name)));

                using (var command = connection.Connection.CreateCommand())
                {
                    command.Transaction = Operation.Transaction;
                    // These hold the schema and table of the last schema row read, plus the
                    // columns whose date or interval type is still uncertain. They feed the
                    // INFORMATION_SCHEMA lookup after the loop.
                    var tableName = "";
                    var unresolvedColumns = new List<string>();
                    var schemaName = "";
                    // Set to false as soon as any column reports an NpgsqlDate or NpgsqlTimeSpan
                    // provider type. That turns off the follow-up lookup for all unresolved
                    // columns.
                    var checkDateTypes = true;
                    command.CommandText = commandText;

                    // KeyInfo asks the provider for key and base-table details, which is where the
                    // IsKey, BaseSchemaName and BaseTableName fields read below come from.
                    using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation))
                    {
                        do
                        {
                            var schemaTable = reader.GetSchemaTable_Core();
                            // tables.Count equals the number of result sets already read, so it
                            // indexes the name whose statement produced the current result set.
                            var table = new Table { Name = tableNames[tables.Count] };
                            tables.Add(table);
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                var isSkipped = false;

                                // DataTypeName falls back to an empty string when the provider's
                                // schema table has no such column, so the later comparisons on it
                                // simply fail to match.
                                var column = new Column
                                {
                                    EscapedName = "\"" + row["ColumnName"] + "\"",
                                    Name = row["ColumnName"].ToString(),
                                    Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                    Size = Convert.ToInt32(row["ColumnSize"]),
                                    IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                    IsIdentity = Convert.ToBoolean(row["IsAutoIncrement"]),
                                    Precision = Convert.ToInt32(row["NumericPrecision"]),
                                    Scale = Convert.ToInt32(row["NumericScale"]),
                                    DataTypeName = schemaTable.Columns.Contains("DataTypeName") ? row["DataTypeName"].ToString() : "",
                                    IsNullable = Convert.ToBoolean(row["AllowDBNull"])
                                };
                                column.IsJsonB = column.DataTypeName?.Equals("jsonb", StringComparison.OrdinalIgnoreCase) == true;

                                schemaName = row["BaseSchemaName"].ToString();
                                tableName = row["BaseTableName"].ToString();
                                // The CLR type name is lowercased with the invariant culture, so
                                // System.Int32 is matched as system.int32. Each case passes a
                                // fixed code to SetDbType. LoadTableColumns uses the same code
                                // values for the matching information-schema type names.
                                var dataType = row["DataType"].ToString().ToLower_InvariantCulture_Core();

                                var isMapped = true;
                                switch (dataType)
                                {
                                    case "system.guid":
                                        SetDbType(column, 27, npgsqlDbType);
                                        break;
                                    case "system.byte[]":
                                        SetDbType(column, 4, npgsqlDbType);
                                        break;
                                    case "system.boolean":
                                        SetDbType(column, 2, npgsqlDbType);
                                        break;
                                    case "system.char":
                                        SetDbType(column, 6, npgsqlDbType);
                                        break;
                                    // A DateTime column is settled here only when the provider
                                    // type says date or the type name says timestamptz. Anything
                                    // else gets code 21 provisionally and is listed in
                                    // unresolvedColumns, so the lookup after the loop can change
                                    // it to 7 when INFORMATION_SCHEMA reports date.
                                    case "system.datetime":
                                        if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlDate")
                                        {
                                            checkDateTypes = false;
                                            SetDbType(column, 7, npgsqlDbType);
                                        }
                                        else if (schemaTable.Columns.Contains("DataTypeName")
                                                 && (row["DataTypeName"].ToString() == "timestamptz" || row["DataTypeName"].ToString() == "timestamp with time zone"))
                                        {
                                            SetDbType(column, 26, npgsqlDbType);
                                        }
                                        else
                                        {
                                            unresolvedColumns.Add(column.Name);
                                            SetDbType(column, 21, npgsqlDbType);
                                        }

                                        break;
                                    case "system.decimal":
                                        // A money column gets only UdtTypeName set and no DbType
                                        // code from this switch; other decimals get code 13.
                                        if (column.DataTypeName != null && column.DataTypeName.Contains("money"))
                                            column.UdtTypeName = "money";
                                        else
                                            SetDbType(column, 13, npgsqlDbType);
                                        break;
                                    case "system.double":
                                        SetDbType(column, 8, npgsqlDbType);
                                        break;
                                    case "system.int16":
                                        SetDbType(column, 18, npgsqlDbType);
                                        break;
                                    case "system.int32":
                                        SetDbType(column, 9, npgsqlDbType);
                                        break;
                                    case "system.int64":
                                        SetDbType(column, 1, npgsqlDbType);
                                        break;
                                    case "system.single":
                                        SetDbType(column, 17, npgsqlDbType);
                                        break;
                                    // Strings are split by DataTypeName: jsonb, json and
                                    // public.ltree each have their own code, and every other name
                                    // gets 19.
                                    case "system.string":
                                    case "character varying":
                                        if (column.DataTypeName == "jsonb")
                                            SetDbType(column, 36, npgsqlDbType);
                                        else if (column.DataTypeName == "json")
                                            SetDbType(column, 35, npgsqlDbType);
                                        else if (column.DataTypeName == "public.ltree")
                                            SetDbType(column, 60, npgsqlDbType);
                                        else
                                            SetDbType(column, 19, npgsqlDbType);
                                        break;
                                    // Same pattern as DateTime. The NpgsqlTimeSpan provider type
                                    // settles the column at code 30; otherwise it takes 20
                                    // provisionally, and the lookup can move it to 30 when the
                                    // column is reported as interval.
                                    case "system.timespan":
                                        if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlTimeSpan")
                                        {
                                            checkDateTypes = false;
                                            SetDbType(column, 30, npgsqlDbType);
                                        }
                                        else
                                        {
                                            unresolvedColumns.Add(column.Name);
                                            SetDbType(column, 20, npgsqlDbType);
                                        }

                                        break;
                                    // Array columns take the element type from DataTypeName by
                                    // dropping its last two characters, then OR the element's code
                                    // with int.MinValue, which sets the sign bit. Example:
                                    // integer[] becomes integer, MapTypeNameToOid returns 9, and
                                    // the stored code is int.MinValue | 9. A null DataTypeName, or
                                    // one of two characters or fewer, throws.
                                    case "system.array":
                                        if (column.DataTypeName != null && column.DataTypeName.Length > 2)
                                        {
                                            SetDbType(column, int.MinValue | MapTypeNameToOid(column.DataTypeName.Substring(0, column.DataTypeName.Length - 2)), npgsqlDbType);
                                            break;
                                        }

                                        throw new Exception("Oops! Unsupported types : " + dataType + column.DataTypeName);
                                    case "npgsqltypes.npgsqltsvector":
                                        SetDbType(column, 45, npgsqlDbType);
                                        break;
                                    case "nettopologysuite.geometries.geometry":
                                        SetDbType(column, 50, npgsqlDbType);
                                        break;
                                    default:
                                        isMapped = false;
                                        break;
                                }

                                if (!isMapped)
                                {
                                    // NodaTime types are resolved by DataTypeName only when a
                                    // single table is loaded. The two timestamp forms get codes 21
                                    // and 26. Any other one is left out of the table and recorded
                                    // in skippedColumns for LoadTableColumns to fill in.
                                    if (isSingleTable && dataType.Contains("nodatime."))
                                    {
                                        var dataTypeName = "";
                                        if (schemaTable.Columns.IndexOf("DataTypeName") != -1)
                                            dataTypeName = row["DataTypeName"].ToString().ToLower_InvariantCulture_Core();

                                        if (dataTypeName == "timestamp without time zone")
                                        {
                                            SetDbType(column, 21, npgsqlDbType);
                                        }
                                        else if (dataTypeName == "timestamp with time zone")
                                        {
                                            SetDbType(column, 26, npgsqlDbType);
                                        }
                                        else
                                        {
                                            skippedColumns.Add(column.Name);
                                            isSkipped = true;
                                        }
                                    }
                                    else
                                    {
                                        // Clearing skippedColumns before throwing makes the catch
                                        // below run LoadTableColumns as a full reload, since a
                                        // non-empty list would restrict it to those names.
                                        skippedColumns.Clear();
                                        throw new Exception("Oops! Unsupported types : " + dataType);
                                    }
                                }

                                // Skipped columns get no identity, key or Columns entry here, so
                                // the copy the fallback reads is the only one added to the table.
                                if (!isSkipped)
                                {
                                    if (column.IsIdentity)
                                        table.IdentityColumn = column;
                                    if (column.IsPrimaryKey)
                                        table.PrimaryKeys.Add(column);

                                    table.Columns.Add(column);
                                }
                            }

                            // Runs once per result set, so each table ends up with an xmin column
                            // even when its SELECT returned none.
                            EnsureXminColumn(table, npgsqlDbType);
                        } while (reader.NextResult());
                    }

                    // The follow-up query uses schemaName and tableName from the last schema row
                    // read and patches columns only in the last Table, so with several tables it
                    // applies to the last one. Example: an unresolved column reported as date gets
                    // code 7, one reported as interval gets 30, and any other type keeps its
                    // provisional code.
                    if (checkDateTypes && unresolvedColumns.Count > 0)
                    {
                        var lastTable = tables.Last();
                        command.CommandText = @"
        SELECT column_name, data_type FROM Information_Schema.Columns 
        WHERE table_schema = @SchemaName
        AND  table_name = @TableName
        ORDER BY data_type
        ";
                        AddQueryParameter(command, "SchemaName", schemaName);
                        AddQueryParameter(command, "TableName", tableName);

                        var dataTypes = new Dictionary<string, string>();
                        using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation))
                        {
                            while (reader.Read())
                                dataTypes.Add(reader.GetString(0), reader.GetString(1));
                        }

                        foreach (var columnName in unresolvedColumns)
                        {
                            var dataType = dataTypes[columnName];
                            if (dataType == "date")
                            {
                                var dateColumn = lastTable.Columns.Find(i => i.Name == columnName);
                                SetDbType(dateColumn, 7, npgsqlDbType);
                            }
                            else if (dataType == "interval")
                            {
                                var intervalColumn = lastTable.Columns.Find(i => i.Name == columnName);
                                SetDbType(intervalColumn, 30, npgsqlDbType);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure of the fast path, including the unsupported-type exceptions above,
                // switches to LoadTableColumns and keeps the exception as error so it can be
                // attached or rethrown later. If its message contains the first requested name,
                // the failure is treated as a missing table.
                useFallback = true;
                error = ex;
                if (ex.Message != null)
                    if (ex.Message.Contains(tableNames.First()))
                        tableNotFound = true;
            }
        }

        // The fast path's result stands only when it ran to completion and skipped no NodaTime
        // columns.
        if (!useFallback && skippedColumns.Count == 0)
            return tables;

        try
        {
            // tables.FirstOrDefault() is the partly filled first table when columns were skipped;
            // LoadTableColumns ignores it when skippedColumns is empty.
            return LoadTableColumns(connection, error, skippedColumns, tables.FirstOrDefault(), tableNames);
        }
        catch (Exception)
        {
            // When the fast path's message already named the first table, that original exception
            // is rethrown instead of the fallback's.
            if (tableNotFound)
                throw error;

            throw;
        }
    }

    /// <summary>
    /// Adds a column named xmin, with type code 42 and DataTypeName xid, to any table that lacks
    /// one; the name is compared case-insensitively. Its ordinal is one past the current count, so
    /// a table with 5 columns gets ordinal 6. Without an npgsqlDbType Type, NpgsqlDbType is set to
    /// int.MinValue instead of a converted code. A table whose Columns is null is left alone.
    /// </summary>
    internal static void EnsureXminColumn(Table table, Type npgsqlDbType = null)
    {
        // xmin Special column
        if (table.Columns != null)
            if (!table.Columns.Where(co => co.Name.Equals("xmin", StringComparison.OrdinalIgnoreCase)).Any())
            {
                var column = new Column
                {
                    EscapedName = '"' + "xmin" + '"',
                    Name = "xmin",
                    Ordinal = table.Columns.Count + 1,
                    Size = 0,
                    IsPrimaryKey = false,
                    IsIdentity = false,
                    DataTypeName = "xid",
                    DbType = 42,
                    NpgsqlDbType = npgsqlDbType != null ? (int) Enum.ToObject(npgsqlDbType, 42) : int.MinValue
                };
                table.Columns.Add(column);
            }
    }

    /// <summary>
    /// Maps the element part of an array's type name, as found before the trailing [], to the codes
    /// SetDbType receives. USER-DEFINED throws a message asking for a UDT mapping. Every unlisted
    /// name throws with the name plus [] in the message, so no default code is ever returned.
    /// </summary>
    internal int MapTypeNameToOid(string typeName)
    {
        switch (typeName)
        {
            case "uuid":
                return 27;
            case "real":
                return 17;
            case "text":
                return 19;
            case "date":
                return 7;
            case "bytea":
                return 4;
            case "boolean":
                return 2;
            case "numeric":
                return 13;
            case "integer":
                return 9;
            case "smallint":
                return 18;
            case "interval":
                return 30;
            case "system.char":
                return 6;
            case "timestamp without time zone":
                return 21;
            case "timestamp with time zone":
                return 26;
            case "double precision":
                return 8;
            case "bigint":
                return 1;
            case "character varying":
                return 19;
            case "USER-DEFINED":
                throw new Exception("Oops! Please define your arraytype with the UDT or the ITable Type.");
        }

        throw new Exception("Oops! Unsupported types : " + typeName + "[]");
    }

    /// <summary>
    /// Maps a short PostgreSQL type name such as int4 or timestamptz to a code and stores it in
    /// DbType only, leaving NpgsqlDbType untouched. An unlisted name leaves DbType as it was; the
    /// ARRAY branch of LoadTableColumns treats a null DbType as not found.
    /// </summary>
    internal void SetDbTypeFromName(string typeName, Column column)
    {
        switch (typeName)
        {
            case "int2":
                column.DbType = 18;
                return;
            case "int4":
                column.DbType = 9;
                return;
            case "int8":
                column.DbType = 1;
                return;
            case "uuid":
                column.DbType = 27;
                return;
            case "date":
                column.DbType = 7;
                return;
            case "bool":
                column.DbType = 2;
                return;
            case "text":
                column.DbType = 19;
                return;
            case "float4":
                column.DbType = 17;
                return;
            case "float8":
                column.DbType = 8;
                return;
            case "bpchar":
                column.DbType = 6;
                return;
            case "numeric":
                column.DbType = 13;
                return;
            case "varchar":
                column.DbType = 19;
                return;
            case "bytea":
                column.DbType = 4;
                return;
            case "timestamp":
                column.DbType = 21;
                return;
            case "timestamptz":
                column.DbType = 26;
                return;
            case "interval":
                column.DbType = 30;
                return;
        }
    }

    /// <summary>
    /// Reads column metadata from INFORMATION_SCHEMA.COLUMNS, one query per escaped name, and
    /// returns one Table per name in that order. With an empty skippedColumns list, each name gets
    /// a new Table with every column. Otherwise firstTable is reused and only the skipped columns
    /// are added to it. error is the fast path's exception and becomes the inner exception of the
    /// unsupported-array error.
    /// </summary>
    internal List<Table> LoadTableColumns(ConnectionInitializer08 connection, Exception error, List<string> skippedColumns, Table firstTable, params string[] tableNames)
    {
        var tables = new List<Table>();
        var npgsqlDbType = ProviderBulkCopyAdapters.GetNpgsqlDbType(connection.Connection);
        // The {0} placeholder receives the schema filter built below. pg_get_serial_sequence gets
        // the schema prefix plus the quoted table name, so IsIdentity is 1 only when that call
        // finds a sequence for the column. IsKey checks for a PRIMARY KEY constraint on the same
        // schema, table and column.
        const string query = @"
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
    CASE WHEN pg_get_serial_sequence(@SchemaPrefix || '""' || TABLE_NAME || '""', COLUMN_NAME) IS NOT NULL
    THEN 1 ELSE 0 END AS ""IsIdentity"",
    is_nullable AS ""AllowDBNull"",
    character_maximum_length AS ""ColumnSize""
FROM INFORMATION_SCHEMA.COLUMNS AS A
WHERE {0} TABLE_NAME = @TableName
;";

        for (var index = 0; index < tableNames.Length; index++)
        {
            var escapedName = tableNames[index];
            // An unqualified name keeps only the table the search path finds, as the query itself would.
            var schemaFilter = "to_regclass(quote_ident(TABLE_SCHEMA) || '.' || quote_ident(TABLE_NAME)) = to_regclass(quote_ident(TABLE_NAME)) AND ";
            var schemaPrefix = "";
            string schemaName = null;
            // Quotes are stripped so the parts can be passed as plain parameter values. Example:
            // "public"."Orders" becomes public.Orders, which gives schema public, table Orders and
            // the prefix "public". for the serial-sequence lookup.
            var tableName = escapedName.Replace("\"", "");
            if (tableName.Contains("."))
            {
                schemaName = tableName.Split('.')[0];
                schemaFilter = "TABLE_SCHEMA = @SchemaName AND ";
                schemaPrefix = "\"" + schemaName + "\".";
                tableName = tableName.Split('.')[1];
            }

            var commandText = string.Format(query, schemaFilter);

            using (var command = connection.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = commandText;
                AddQueryParameter(command, "TableName", tableName.Replace("\"", ""));
                AddQueryParameter(command, "SchemaPrefix", schemaPrefix);
                if (schemaName != null)
                    AddQueryParameter(command, "SchemaName", schemaName);

                using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation))
                {
                    Table table;

                    // When columns were skipped, rows go into the fast path's first table, which
                    // already holds its mapped columns and its name.
                    if (skippedColumns.Count != 0)
                        table = firstTable;
                    else
                        table = new Table();

                    tables.Add(table);

                    while (reader.Read())
                    {
                        // A new Table is named from the request on its first row. A table with no
                        // rows in INFORMATION_SCHEMA therefore keeps an unset name, which
                        // GetTableSchema reports as not found.
                        if (string.IsNullOrEmpty(table.Name))
                            table.Name = escapedName;

                        // Null precision and scale become 0, a null character_maximum_length
                        // becomes -1, and is_nullable is a YES or NO string compared without
                        // regard to case.
                        var column = new Column
                        {
                            EscapedName = '"' + reader.GetString(reader.GetOrdinal("ColumnName")) + '"',
                            Name = reader.GetString(reader.GetOrdinal("ColumnName")),
                            Ordinal = reader.GetInt32(reader.GetOrdinal("Ordinal")),
                            IsPrimaryKey = reader.GetInt32(reader.GetOrdinal("IsKey")) == 1,
                            IsIdentity = reader.GetInt32(reader.GetOrdinal("IsIdentity")) == 1,
                            UdtTypeName = reader.GetString(reader.GetOrdinal("UdtName")),
                            Precision = reader.IsDBNull(reader.GetOrdinal("NumericPrecision")) ? 0 : reader.GetInt32(reader.GetOrdinal("NumericPrecision")),
                            Scale = reader.IsDBNull(reader.GetOrdinal("NumericScale")) ? 0 : reader.GetInt32(reader.GetOrdinal("NumericScale")),
                            IsNullable = string.Equals(reader.GetString(reader.GetOrdinal("AllowDBNull")), "YES", StringComparison.OrdinalIgnoreCase),
                            Size = reader.IsDBNull(reader.GetOrdinal("ColumnSize")) ? -1 : reader.GetInt32(reader.GetOrdinal("ColumnSize"))
                        };

                        // In partial mode, any column not in skippedColumns is passed over,
                        // compared case-insensitively, because the fast path already added it.
                        if (skippedColumns.Count != 0)
                            if (!skippedColumns.Any(name => name.Equals(column.Name, StringComparison.OrdinalIgnoreCase)))
                                continue;

                        if (column.IsIdentity)
                            table.IdentityColumn = column;
                        if (column.IsPrimaryKey)
                            table.PrimaryKeys.Add(column);

                        table.Columns.Add(column);
                        var dataType = reader.GetString(reader.GetOrdinal("DateType"));

                        // The information-schema data_type names map to the same codes the fast
                        // path assigns. character and the two spelled-out timestamp forms each
                        // have their own case.
                        switch (dataType)
                        {
                            case "uuid":
                                SetDbType(column, 27, npgsqlDbType);
                                break;
                            case "bytea":
                                SetDbType(column, 4, npgsqlDbType);
                                break;
                            case "boolean":
                                SetDbType(column, 2, npgsqlDbType);
                                break;
                            case "system.char":
                            case "character":
                                SetDbType(column, 6, npgsqlDbType);
                                break;
                            case "timestamp without time zone":
                                SetDbType(column, 21, npgsqlDbType);
                                break;
                            case "timestamp with time zone":
                                SetDbType(column, 26, npgsqlDbType);
                                break;
                            case "numeric":
                                SetDbType(column, 13, npgsqlDbType);
                                break;
                            case "double precision":
                                SetDbType(column, 8, npgsqlDbType);
                                break;
                            case "smallint":
                                SetDbType(column, 18, npgsqlDbType);
                                break;
                            case "integer":
                                SetDbType(column, 9, npgsqlDbType);
                                break;
                            case "bigint":
                                SetDbType(column, 1, npgsqlDbType);
                                break;
                            case "real":
                                SetDbType(column, 17, npgsqlDbType);
                                break;
                            case "text":
                            case "character varying":
                                SetDbType(column, 19, npgsqlDbType);
                                break;
                            case "interval":
                                SetDbType(column, 30, npgsqlDbType);
                                break;
                            case "date":
                                SetDbType(column, 7, npgsqlDbType);
                                break;
                            // For ARRAY, the element name is UdtTypeName without its leading
                            // underscore; for example, _int4 gives int4, code 9, stored as
                            // int.MinValue | 9. Names of three characters or fewer, and names
                            // starting with two underscores, are not tried. Any array whose DbType
                            // is still null throws with the fast path's exception attached.
                            case "ARRAY":
                                var arrayTypeName = "ARRAY ";
                                if (column.UdtTypeName != null && column.UdtTypeName.Length > 3)
                                    if (column.UdtTypeName.StartsWith("_"))
                                    {
                                        if (!column.UdtTypeName.StartsWith("__"))
                                        {
                                            SetDbTypeFromName(column.UdtTypeName.Substring(1, column.UdtTypeName.Length - 1), column);
                                            if (column.DbType != null)
                                                SetDbType(column, int.MinValue | (int) column.DbType, npgsqlDbType);
                                            else
                                                column.DbType = null;
                                        }
                                    }

                                if (column.DbType != null)
                                    break;

                                if (column.UdtTypeName != null)
                                    arrayTypeName += column.UdtTypeName;

                                throw new Exception("Oops! Unsupported types : " + arrayTypeName, error);
                            // USER-DEFINED columns other than ltree get no type code and are
                            // accepted as long as UdtTypeName is set. The default branch applies
                            // the same rule to every unlisted data type.
                            case "USER-DEFINED":
                                if (column.UdtTypeName == "ltree")
                                {
                                    SetDbType(column, 60, npgsqlDbType);
                                    break;
                                }

                                if (string.IsNullOrEmpty(column.UdtTypeName))
                                    throw new Exception("Oops! Unsupported types : " + dataType);
                                break;
                            default:
                                if (string.IsNullOrEmpty(column.UdtTypeName))
                                    throw new Exception("Oops! Unsupported types : " + dataType);
                                break;
                        }
                    }

                    // Runs once per name after all rows are read. In partial mode it finds the
                    // xmin column the fast path already added and adds nothing.
                    EnsureXminColumn(table, npgsqlDbType);
                }
            }
        }

        return tables;
    }

    /// <summary>
    /// Stores the code in DbType and converts the same value through the given enum Type to fill
    /// NpgsqlDbType, so both fields agree for columns typed here.
    /// </summary>
    private static void SetDbType(Column column, int dbType, Type npgsqlDbType)
    {
        column.DbType = dbType;
        column.NpgsqlDbType = (int) Enum.ToObject(npgsqlDbType, column.DbType);
    }

    /// <summary>
    /// Parameter names are given without the @ that appears in the SQL text.
    /// </summary>
    private static void AddQueryParameter(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Passes false for onlyNotCached, so the table is always queried and its cache entry is
    /// refreshed when caching is on.
    /// </summary>
    internal override Table GetTable()
    {
        return GetTableSchema(false, Operation.Context.TableName);
    }

    /// <summary>
    /// Caps the internal batch size so that rows per batch times the column count stays within
    /// 2090. Deletes count only primary-key columns. Example: with 10 columns, 2090 / 10 gives 209,
    /// so a batch size of 500 becomes 209 and one of 100 stays 100.
    /// </summary>
    internal override void Refresh()
    {
        var maxParameters = 2090;
        var columnCount = Operation.ActionType == BulkOperationActionType.Delete ? Operation.Context.PrimaryKeyColumns.Count : Operation.Context.AllColumns.Count;
        var maxRows = maxParameters / columnCount;
        Operation.InternalBatchSize = Math.Min(Operation.InternalBatchSize, maxRows);
    }

    /// <summary>
    /// Reader, declared below, plans the batches through PlanBatches. BatchWriter both runs them
    /// through RunBatches and is exposed here as the batch executor.
    /// </summary>
    internal override BulkExecutor4 BatchExecutor { get { return BatchWriter; } }

    internal override List<BulkBatch> PlanBatches()
    {
        return Reader.Execute(Operation);
    }

    internal override void RunBatches(List<BulkBatch> batches)
    {
        BatchWriter.Execute(batches);
    }

    /// <summary>
    /// This key matches the one GetTableSchema stores, because both go through
    /// BuildQualifiedTableName and EscapeValue leaves already quoted names unchanged.
    /// </summary>
    internal override string GetSchemaCacheKey()
    {
        return BuildQualifiedTableName(Operation.Context.TableName);
    }

    /// <summary>
    /// Builds the cache key from this class's full type name, the connection's DataSource and
    /// Database, and the escaped table name, so the same table name on another server or database
    /// gets a different key. A ConnectionInitializer08 is created and disposed on each call to read
    /// those two properties.
    /// </summary>
    internal string BuildQualifiedTableName(string tableName)
    {
        using (var connectionInitializer = new ConnectionInitializer08(Operation))
        {
            var connection = connectionInitializer.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + EscapeValue(tableName);
        }
    }

    /// <summary>
    /// Trims the name, quotes it unless it already starts with a double quote, and appends a dot
    /// and the suffix: orders with suffix x gives "orders".x.
    /// </summary>
    internal override string BuildSubsetName(string name, string suffix)
    {
        name = name.Trim();
        return (name.StartsWith_InvariantCulture_Core("\"") ? name : ('"' + name + '"')) + "." + suffix;
    }

    internal BulkOperationExecutor3 BatchWriter = new BulkOperationExecutor3();
    internal EntityReader Reader = new EntityReader();

    /// <summary>
    /// GetTableSchema passes already escaped names here. Each call builds a full key through
    /// BuildQualifiedTableName, so one ConnectionInitializer08 is created per name checked.
    /// </summary>
    private bool IsNotCached(string tableName)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(BuildQualifiedTableName(tableName));
    }
}
