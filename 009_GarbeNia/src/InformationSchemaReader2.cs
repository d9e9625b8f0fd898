/*
 * Reads PostgreSQL table schemas into Table and Column objects, gives each column a numeric
 * DbType, and stores the tables in a shared cache. GetTableCached converts the names and, unless
 * its flag is true, drops those already in InformationSchemaManager.TableCache. It then opens a
 * connection and calls ReadTableSchemas, and afterwards builds each table's column dictionaries
 * and caches it. ReadTableSchemas first tries a batched "LIMIT 0" query read with KeyInfo
 * metadata, plus one serial-sequence lookup per table. If that path throws, or the Operation asks
 * for it, ReadTableSchemasFallback queries information_schema one table at a time instead. The
 * remaining overrides hand bulk work to the two executor fields.
 */
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

/// <summary>
/// Defines the <see cref="InformationSchemaReader2" />
/// </summary>
internal class InformationSchemaReader2 : PostgreSqlSchemaReader
{
    /// <summary>
    /// The GetTableCached
    /// </summary>
    /// <param name="isIdentityPrimaryKey">The isIdentityPrimaryKey<see cref="bool"/></param>
    /// <param name="ts">The ts<see cref="string[]"/></param>
    /// <returns>The <see cref="Table"/></returns>
    internal Table GetTableCached(bool isIdentityPrimaryKey, params string[] ts)
    {
        // Every name is converted by ToSubsetTableName first, so both the cache keys and the query
        // text use the converted form.
        ts = ts.Select(q => ToSubsetTableName(q)).ToArray();

        // With the flag false, names whose cache key is already present are dropped and only
        // uncached tables are queried; with it true, every name is read again and its cache entry
        // overwritten.
        if (isIdentityPrimaryKey == false)
        {
            ts = ts.Where(GetInformationSchemaCache).ToArray();
        }

        // Null comes back both for an empty input and when every name was already cached; the
        // cached Table itself is not returned here.
        if (ts.Length == 0)
        {
            return null;
        }

        var results = new Dictionary<string, Table>();

        // The connection lives only for the read; the dictionary building and caching below run
        // after it is disposed.
        using (var oc = new LazyConnectionSetup(Operation))
        {
            List<Table> tables = ReadTableSchemas(oc, ts);
            // ToDictionary throws ArgumentException if two returned tables share a Name, for
            // example when the same table is passed twice.
            results = tables.ToDictionary(q => q.Name);
        }

        foreach (var result in results)
        {
            Table table = result.Value;

            for (int index = 0; index < result.Value.Columns.Count; index++)
            {
                var column = result.Value.Columns[index];
                // Add throws on an exact duplicate column name, so each table's Columns must hold
                // distinct names.
                result.Value.ColumnsDictionary.Add(column.Name, column);

                // A name the insensitive dictionary already holds is recorded in
                // DuplicateColumnNames, and the first column with that key stays mapped; what
                // counts as a match depends on that dictionary's comparer.
                if (result.Value.ColumnsDictionaryInsensitive.ContainsKey(column.Name))
                {
                    result.Value.DuplicateColumnNames.Add(column.Name);
                }
                else
                {
                    result.Value.ColumnsDictionaryInsensitive.Add(column.Name, column);
                }
            }

            // Unless the Operation disables caching, AddOrUpdate replaces any earlier entry under
            // this table's key with the table just read.
            if (Operation.DisableInformationSchemaCache == false)
            {
                var informationSchemaCacheKey = BuildCacheKey(table.Name);
                InformationSchemaManager.TableCache.AddOrUpdate(informationSchemaCacheKey, table, (key, value) => table);
            }
        }

        // A single Table is returned, the first dictionary entry, even when several names were
        // read and cached.
        return results.First().Value;
    }

    /// <summary>
    /// The ReadTableSchemas
    /// </summary>
    /// <param name="oc">The oc<see cref="LazyConnectionSetup"/></param>
    /// <param name="ts">The ts<see cref="string[]"/></param>
    /// <returns>The <see cref="List{Table}"/></returns>
    internal List<Table> ReadTableSchemas(LazyConnectionSetup oc, params string[] ts)
    {
        // When this Operation setting is true, the batched path is skipped and the
        // information_schema fallback runs directly.
        var useFallback = Operation.UsePostgreSqlGetInformationSchema2;
        Exception exception = null;

        if (useFallback == false)
        {
            try
            {
                var tables = new List<Table>();

                // Each statement returns no rows, but its result set's schema describes the table.
                // For ts {"a","b"} the text is "SELECT * FROM a LIMIT 0;", a blank line, then
                // "SELECT * FROM b LIMIT 0;". Names are inserted as given.
                string sql = string.Concat(
                    "SELECT * FROM {0} LIMIT 0;", Environment.NewLine);
                var queries = string.Concat(
                    "", string.Join(Environment.NewLine,
                        ts.Select(t => sql.Replace("{0}", t))));

                using (var command = oc.Connection.CreateCommand())
                {
                    // The batch runs inside the Operation's transaction, if one is set.
                    command.Transaction = Operation.Transaction;
                    command.CommandText = queries;

                    // userPrimaryKeys gathers time and timestamp columns whose real type is
                    // checked after the batch. baseSchema and baseTable keep the latest schema
                    // row's base names. The local flag stays true until a date or interval column
                    // is seen. identityLookups queues one catalog query per result set.
                    var userPrimaryKeys = new List<string>();
                    var baseSchema = "";
                    var baseTable = "";
                    var isIdentityPrimaryKey = true;
                    var identityLookups = new List<Action>();

                    // KeyInfo asks the provider for key and base-table metadata, which fills
                    // IsKey, IsAutoIncrement, BaseSchemaName and BaseTableName in each schema
                    // table.
                    using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation, 0))
                    {
                        // The loop expects one result set per statement in order, so
                        // ts[tables.Count] pairs the nth result set with the nth name.
                        do
                        {
                            var schemaTable = reader.GetSchemaTable_Core();
                            var table = new Table()
                            {
                                Name = ts[tables.Count]
                            };

                            tables.Add(table);

                            foreach (DataRow row in schemaTable.Rows)
                            {
                                // DataTypeName is read only when the schema table has that column
                                // and is otherwise empty, which makes the jsonb, json and
                                // timestamptz checks below fall through.
                                Column column = new Column()
                                {
                                    EscapedName = "\"" + row["ColumnName"] + "\"",
                                    Name = row["ColumnName"].ToString(),
                                    Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                    Size = Convert.ToInt32(row["ColumnSize"]),
                                    IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                    IsIdentity = Convert.ToBoolean(row["IsAutoIncrement"]),
                                    DataTypeName =
                                        schemaTable.Columns.Contains("DataTypeName")
                                            ? row["DataTypeName"].ToString()
                                            : "",
                                };
                                // These are overwritten on every row, so after the row loop they
                                // hold the last column's base schema and table. A result set with
                                // no rows leaves the previous values in place.
                                baseSchema = row["BaseSchemaName"].ToString();
                                baseTable = row["BaseTableName"].ToString();


                                // DataType holds the .NET type name in lower case: "System.Int32"
                                // becomes "system.int32" and picks that case.
                                var dataType = row["DataType"].ToString().ToLower_InvariantCulture_Core();
                                if (dataType != null)
                                {
                                    // Each case sets DbType to the number its comment names. An
                                    // unmatched type throws, which aborts the whole batched read
                                    // and sends every table to the fallback.
                                    switch (dataType)
                                    {
                                        case "system.char":
                                            // char
                                            column.DbType = 1042;
                                            break;
                                        case "system.guid":
                                            // uuid
                                            column.DbType = 2950;
                                            break;
                                        case "system.byte[]":
                                            // bytea
                                            column.DbType = 17;
                                            break;
                                        case "system.double":
                                            // double
                                            column.DbType = 701;
                                            break;
                                        case "system.single":
                                            // real
                                            column.DbType = 700;
                                            break;
                                        case "system.decimal":
                                            // numeric, decimal
                                            column.DbType = 1700;
                                            break;
                                        case "system.boolean":
                                            // boolean
                                            column.DbType = 16;
                                            break;
                                        case "system.timespan":
                                            // The provider-specific type separates interval from
                                            // time. An interval clears the local flag, and that
                                            // disables the later catalog check for every table in
                                            // the batch.
                                            if (
                                                row["ProviderSpecificDataType"].ToString() ==
                                                "NpgsqlTypes.NpgsqlTimeSpan")
                                            {
                                                isIdentityPrimaryKey = false;

                                                // interval
                                                column.DbType = 1186;
                                            }
                                            else
                                            {
                                                // Any other TimeSpan column is provisionally time
                                                // and is remembered for the catalog check.
                                                userPrimaryKeys.Add(column.Name);

                                                // time
                                                column.DbType = 1083;
                                            }

                                            break;
                                        case "system.datetime":
                                            // timestamp, timestamptz

                                            if (row["ProviderSpecificDataType"].ToString() ==
                                                "NpgsqlTypes.NpgsqlDate")
                                            {
                                                isIdentityPrimaryKey = false;

                                                // date
                                                column.DbType = 1082;
                                            }
                                            else if (
                                                schemaTable.Columns.Contains("DataTypeName") &&
                                                (row["DataTypeName"].ToString() == "timestamptz" ||
                                                 row["DataTypeName"].ToString() ==
                                                 "timestamp with time zone"))
                                            {
                                                // timestamptz
                                                column.DbType = 1184;
                                            }
                                            else
                                            {
                                                userPrimaryKeys.Add(column.Name);
                                                // timestamp
                                                column.DbType = 1114;
                                            }

                                            break;
                                        case "system.int16":
                                            // int2
                                            column.DbType = 21;
                                            break;
                                        case "system.int32":
                                            // int4
                                            column.DbType = 23;
                                            break;
                                        case "system.int64":
                                            // int8
                                            column.DbType = 20;
                                            break;
                                        case "system.array":
                                            // Array columns throw here; the catch below then moves
                                            // the call to the fallback, where ARRAY has its own
                                            // message.
                                            throw new Exception(
                                                "Oops! Unsupported types : system.array on DevArt");
                                        case "system.string":
                                        case "character varying":
                                            // For string columns DataTypeName decides: jsonb and
                                            // json get their own DbType, and anything else is
                                            // text.
                                            if (column.DataTypeName == "jsonb")
                                            {
                                                // jsonb
                                                column.DbType = 3802;
                                            }
                                            else if (column.DataTypeName == "json")
                                            {
                                                // json
                                                column.DbType = 114;
                                            }
                                            else
                                            {
                                                // text
                                                column.DbType = 25;
                                            }

                                            break;
                                        default:

                                            throw new Exception("Oops! Unsupported types : " + dataType);
                                    }

                                    // If several columns report IsAutoIncrement, the last one
                                    // becomes IdentityColumn.
                                    if (column.IsIdentity)
                                    {
                                        table.IdentityColumn = column;
                                    }

                                    if (column.IsPrimaryKey)
                                    {
                                        table.PrimaryKeys.Add(column);
                                    }

                                    // Columns keep the result set's ordinal order.
                                    table.Columns.Add(column);
                                }
                                else
                                {
                                    throw new Exception("Oops! Unsupported types : " + dataType);
                                }
                            }

                            // Built now, while baseSchema and baseTable hold this result set's
                            // values. pg_get_serial_sequence gets the quoted schema and table
                            // text. With baseSchema "public" that text is '"public"."' ||
                            // TABLE_NAME || '"'. The column reads 1 when a sequence is attached.
                            string sqlIsIdentity = $@"
    SELECT	 
	    column_name AS ""ColumnName"", 
        CASE WHEN pg_get_serial_sequence('{"\"" + EscapeSqlLiteral(baseSchema) + "\"."}""' || TABLE_NAME || '""', COLUMN_NAME) IS NOT NULL
        THEN 1 ELSE 0 END AS ""IsIdentity""
    FROM INFORMATION_SCHEMA.COLUMNS AS A
    WHERE {"TABLE_SCHEMA = '" + EscapeSqlLiteral(baseSchema) + "' AND "} TABLE_NAME = '{EscapeSqlLiteral(baseTable)}'
    ";

                            // This command gets no transaction, unlike the batched command above. It runs
                            // once the batch reader is closed, as the connection takes one reader at a time.
                            identityLookups.Add(() =>
                            {
                            // The closure captures this iteration's table and sqlIsIdentity, so
                            // each queued lookup updates its own table.
                            using (var isIdcommand = oc.Connection.CreateCommand())
                            {
                                isIdcommand.CommandText = sqlIsIdentity;
                                using (var readerIdentity = ExecuteReaderWithRetry(isIdcommand, CommandBehavior.Default,
                                    Operation, 0))
                                {
                                    while (readerIdentity.Read())
                                    {
                                        // Catalog column names are matched exactly against the
                                        // names read from the batch; catalog rows with no match
                                        // are ignored.
                                        var existingColumn = table.Columns.Where(i => i.Name == readerIdentity.GetString(0)).FirstOrDefault();
                                        var isSequence = readerIdentity.GetInt32(1);
                                        // This only sets identity to true. It never clears an
                                        // IsAutoIncrement flag, and IdentityColumn ends as the
                                        // last sequence-backed column.
                                        if (existingColumn != null && isSequence == 1)
                                        {
                                            existingColumn.IsIdentity = true;
                                            table.IdentityColumn = existingColumn;
                                        }
                                    }
                                }
                            }
                            });
                        } while (reader.NextResult());
                    }

                    // The queued lookups run after the batch reader is disposed, one per result
                    // set, in the order the result sets were read.
                    foreach (var identityLookup in identityLookups)
                    {
                        identityLookup();
                    }

                    // This runs only if no interval or date column cleared the flag. The
                    // remembered time and timestamp columns are then checked against
                    // information_schema, and those the catalog reports as date or interval get
                    // DbType 1082 or 1186. Those changes go to the last table only.
                    if (isIdentityPrimaryKey && userPrimaryKeys.Count > 0)
                    {
                        var lastTable = tables.Last();
                        var sqlGetDataType = $@"
    SELECT column_name, data_type FROM Information_Schema.Columns 
    WHERE table_schema = '{EscapeSqlLiteral(baseSchema)}'
    AND  table_name = '{EscapeSqlLiteral(baseTable)}'
    ORDER BY data_type
    ";

                        // The already used batch command is reused, so the Operation transaction
                        // still applies to this query.
                        command.CommandText = sqlGetDataType;
                        var haveMappedTypes = new Dictionary<string, string>();
                        using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation, 0))
                        {
                            while (reader.Read())
                            {
                                // Add throws on a repeated column name. Any exception in this
                                // block is caught below and leads to the fallback.
                                haveMappedTypes.Add(reader.GetString(0), reader.GetString(1));
                            }
                        }

                        foreach (var userPrimaryKey in userPrimaryKeys)
                        {
                            // The indexer throws KeyNotFoundException when a remembered column is
                            // missing from the last table's catalog rows, such as one from an
                            // earlier table in the batch. That exception also sends the call to
                            // the fallback.
                            var dataType = haveMappedTypes[userPrimaryKey];
                            // Only date and interval change anything; every other type keeps its
                            // provisional time or timestamp DbType.
                            if (dataType == "date")
                            {
                                lastTable.Columns.Find(_ => _.Name == userPrimaryKey).DbType = 1082;
                            }
                            else if (dataType == "interval")
                            {
                                lastTable.Columns.Find(_ => _.Name == userPrimaryKey).DbType = 1186;
                            }
                        }
                    }
                }

                return tables;
            }
            catch (Exception e)
            {
                // Any failure in the batched path is caught here, including unsupported types, and
                // the tables built so far are discarded. The exception is passed on so the
                // fallback's ARRAY error can carry it as its inner exception.
                useFallback = true;
                exception = e;
            }
        }

        if (useFallback)
        {
            return ReadTableSchemasFallback(oc, exception, ts);
        }

        throw new Exception("Oops! not possible exception.");
    }

    /// <summary>
    /// The ReadTableSchemasFallback
    /// </summary>
    /// <param name="oc">The oc<see cref="LazyConnectionSetup"/></param>
    /// <param name="exception">The exception<see cref="Exception"/></param>
    /// <param name="ts">The ts<see cref="string[]"/></param>
    /// <returns>The <see cref="List{Table}"/></returns>
    internal List<Table> ReadTableSchemasFallback(LazyConnectionSetup oc, Exception exception,
        params string[] ts)
    {
        // Tables are returned in the same order as the names in ts.
        var tables = new List<Table>();
        // {0} takes the escaped table name, {1} an optional schema filter ending in AND, and {2}
        // the quoted schema prefix for pg_get_serial_sequence. The doubled quotes in this verbatim
        // string become single double-quote characters in the SQL. The data_type alias is spelled
        // "DateType" and is read by that spelling below.
        string sql = @"
SELECT	
	table_schema AS ""BaseSchemaName"",
	table_name AS ""BaseTableName"",
	column_name AS ""ColumnName"",
	data_type AS ""DateType"",
	ordinal_position AS ""Ordinal"",
    udt_name AS ""UdtName"",
	CASE WHEN EXISTS (
		SELECT 1 FROM
		INFORMATION_SCHEMA.TABLE_CONSTRAINTS X 
		JOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE AS Y USING (constraint_schema, constraint_name) 
		WHERE X.constraint_type = 'PRIMARY KEY' AND X.table_schema = A.table_schema AND X.table_name = A.table_name AND Y.column_name = A.column_name) 
	THEN 1 ELSE 0 END AS ""IsKey"",
    CASE WHEN pg_get_serial_sequence('{2}""' || TABLE_NAME || '""', COLUMN_NAME) IS NOT NULL
    THEN 1 ELSE 0 END AS ""IsIdentity""
FROM INFORMATION_SCHEMA.COLUMNS AS A
WHERE {1} TABLE_NAME = '{0}'
";
        // Each name gets its own query, command and reader.
        foreach (string tableName in ts)
        {
            string tSchema = "";
            string tSchemaString = "";

            // Double quotes are removed and the name is split on dots. "\"public\".\"Orders\""
            // gives tSchema "TABLE_SCHEMA = 'public' AND ", tSchemaString "\"public\"." and t
            // "Orders". Without a dot both stay empty, and the query then matches the table name
            // in any schema.
            var t = tableName.Replace("\"", "");

            if (t.Contains("."))
            {
                tSchema = "TABLE_SCHEMA = '" + EscapeSqlLiteral(t.Split('.')[0]) + "' AND ";
                tSchemaString = "\"" + EscapeSqlLiteral(t.Split('.')[0]) + "\".";

                // Only the second dot-separated part is kept, so any further parts of the name are
                // dropped.
                t = t.Split('.')[1];
            }

            // The SQL has no other braces, so string.Format fills just the three placeholders.
            var sqlCommand = string.Format(sql, EscapeSqlLiteral(t.Replace("\"", "")), tSchema, tSchemaString);

            using (var command = oc.Connection.CreateCommand())
            {
                // These queries run in the Operation transaction, unlike the identity lookups in
                // the batched path.
                command.Transaction = Operation.Transaction;
                command.CommandText = sqlCommand;

                using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation, 0))
                {
                    // The Table is added before any row is read. A name matching no catalog rows
                    // therefore still yields a Table with no columns and an unset Name.
                    var table = new Table();
                    tables.Add(table);

                    while (reader.Read())
                    {
                        // Name takes the caller's string unchanged, quotes and schema included, so
                        // it equals the name GetTableCached passed in.
                        if (string.IsNullOrEmpty(table.Name))
                        {
                            table.Name = tableName;
                        }

                        // IsKey and IsIdentity arrive as 0 or 1 integers from the CASE expressions
                        // and are compared with 1.
                        Column column = new Column()
                        {
                            EscapedName = "\"" + reader.GetString(reader.GetOrdinal("ColumnName")) + "\"",
                            Name = reader.GetString(reader.GetOrdinal("ColumnName")),
                            Ordinal = reader.GetInt32(reader.GetOrdinal("Ordinal")),
                            IsPrimaryKey = reader.GetInt32(reader.GetOrdinal("IsKey")) == 1,
                            IsIdentity = reader.GetInt32(reader.GetOrdinal("IsIdentity")) == 1,
                            UdtTypeName = reader.GetString(reader.GetOrdinal("UdtName")),
                        };

                        // When several columns have a serial sequence, the last one read becomes
                        // IdentityColumn.
                        if (column.IsIdentity)
                        {
                            table.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                        {
                            table.PrimaryKeys.Add(column);
                        }

                        table.Columns.Add(column);

                        // The information_schema data_type text picks the DbType, using the same
                        // numbers as the batched path.
                        var dataType = reader.GetString(reader.GetOrdinal("DateType"));
                        switch (dataType)
                        {
                            case "uuid":
                                // uuid
                                column.DbType = 2950;
                                break;
                            case "real":
                                // real
                                column.DbType = 700;
                                break;
                            case "text":
                                // text
                                column.DbType = 25;
                                break;
                            case "date":
                                // date
                                column.DbType = 1082;
                                break;
                            case "bytea":
                                // bytea
                                column.DbType = 17;
                                break;
                            // Arrays are rejected with the element type appended, for example
                            // "ARRAY _int4". The batched path's exception is kept as the inner
                            // exception.
                            case "ARRAY":
                                string supportedDataType = "ARRAY ";
                                if (column.UdtTypeName != null)
                                {
                                    supportedDataType += column.UdtTypeName;
                                }

                                throw new Exception("Oops! Unsupported types : " + supportedDataType,
                                    exception);
                            case "boolean":
                                // bool
                                column.DbType = 16;
                                break;
                            case "integer":
                                // int4
                                column.DbType = 23;
                                break;
                            case "numeric":
                                // numeric
                                column.DbType = 1700;
                                break;
                            case "interval":
                                // interval
                                column.DbType = 1186;
                                break;
                            case "smallint":
                                // int2
                                column.DbType = 21;
                                break;
                            case "system.char":
                            case "character":
                                // char
                                column.DbType = 1042;
                                break;
                            case "timestamp without time zone":
                                // timestamp
                                column.DbType = 1114;
                                break;
                            case "timestamp with time zone":
                                // timestamptz
                                column.DbType = 1184;
                                break;
                            case "double precision":
                                // double
                                column.DbType = 701;
                                break;
                            case "bigint":
                                // int8
                                column.DbType = 20;
                                break;
                            case "character varying":
                                // text
                                column.DbType = 25;
                                break;
                            default:
                                // An unmatched data_type that has a udt name is kept, with DbType
                                // left at its default; the read throws only when the udt name is
                                // empty.
                                if (string.IsNullOrEmpty(column.UdtTypeName))
                                {
                                    throw new Exception("Oops! Unsupported types : " + dataType);
                                }

                                break;
                        }
                    }

                    // This runs once per table, after all of its rows are read and before the next
                    // name is queried.
                    AddXminColumnIfMissing(table);
                }
            }
        }

        return tables;
    }

    /// <summary>
    /// The RetrieveTable
    /// </summary>
    /// <returns>The <see cref="Table"/></returns>
    internal override Table GetTable()
    {
        // The flag is false, so the cache is consulted, and a mapped name that is already cached
        // yields null.
        return GetTableCached(false, Operation.Context.MappedName);
    }

    /// <summary>
    /// Gets the Context
    /// </summary>
    internal override BulkOperationExecutor Context
    {
        // Context exposes the same sink object that SetColumns writes through.
        get { return sink; }
    }

    /// <summary>
    /// The GetColumns
    /// </summary>
    /// <returns>The <see cref="List{BulkBatch}"/></returns>
    internal override List<BulkBatch> GetColumns()
    {
        // Batches come from the source executor, and SetColumns hands them to the separate sink
        // executor.
        return source.Execute(Operation);
    }

    /// <summary>
    /// The SetColumns
    /// </summary>
    /// <param name="results">The results<see cref="List{BulkBatch}"/></param>
    internal override void SetColumns(List<BulkBatch> results)
    {
        sink.Execute(results);
    }

    /// <summary>
    /// Each reader instance owns its own sink and source, created together with the instance.
    /// </summary>
    private readonly PostgresBulkProvider sink = new PostgresBulkProvider();

    private readonly GuidTableBulkExecutor source = new GuidTableBulkExecutor();

    /// <summary>
    /// The GetInformationSchemaCache
    /// </summary>
    /// <param name="tableName">The tableName<see cref="string"/></param>
    /// <returns>The <see cref="bool"/></returns>
    private bool GetInformationSchemaCache(string tableName)
    {
        // True means the key is absent, which lets GetTableCached use this as a Where filter that
        // keeps only uncached names.
        return InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(tableName)) == false;
    }

    private static string EscapeSqlLiteral(string value)
    {
        // Single quotes are doubled for SQL string literals, so O'Brien becomes O''Brien, and null
        // passes through. Every schema or table name placed inside a quoted literal in this class
        // goes through here.
        return value == null ? null : value.Replace("'", "''");
    }
}
