/*
 * Reads column metadata for PostgreSQL tables, maps each column's type to a numeric DbType code
 * and stores the resulting Table objects in InformationSchemaManager.TableCache. LoadTable
 * normalizes the names and skips cached tables when asked, then opens one connection and calls
 * LoadTables. LoadTables first issues a batch of zero-row SELECTs and reads provider schema
 * tables. If UsePostgreSqlGetInformationSchema2 is set, or that batch throws, LoadTablesFallback
 * queries INFORMATION_SCHEMA.COLUMNS once per table instead. LoadTable then builds the name
 * lookups on each column and writes every table to the cache unless DisableInformationSchemaCache
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Loads the information schema of PostgreSQL tables.
/// </summary>
internal class SchemaTableLoader : PostgreSqlDialect
{
    /// <summary>
    /// Reads schema.
    /// </summary>
    /// <param name="onlyMissing">True to read only the tables not found in the cache.</param>
    /// <param name="tableNames">The names of the tables to read.</param>
    /// <returns>
    /// The first table read.
    /// </returns>
    internal Table LoadTable(bool onlyMissing, params string[] tableNames)
    {
        // Each name goes through GetSubsetName first, so the cache check, the queries and the
        // cache keys all use the mapped name rather than the caller's text.
        tableNames = tableNames.Select(x => GetSubsetName(x)).ToArray();
        if (onlyMissing) tableNames = tableNames.Where(x => IsNotCached(x)).ToArray();

        // An empty list returns null without opening a connection, for example when onlyMissing is
        // true and every table is already cached.
        if (tableNames.Length == 0) return null;

        var tablesByName = new Dictionary<string, Table>();
        using (var information = new DefaultConnectionInitializer(Operation))
        {
            var tableList = LoadTables(information, tableNames);
            // Tables are keyed by the Name each loader assigned, so the same table requested twice
            // makes ToDictionary throw ArgumentException.
            tablesByName = tableList.ToDictionary(r => r.Name);
        }

        foreach (var table in tablesByName)
        {
            var dt = table;

            foreach (var lc in dt.Value.Columns)
            {
                // ColumnsByName.Add throws if two columns share exactly the same name; the
                // case-insensitive map below records such collisions instead of throwing.
                dt.Value.ColumnsByName.Add(lc.Name, lc);
                // Names that collide case-insensitively with a column already added are recorded
                // in CaseDuplicateNames, and only the first such column stays in ColumnsByNameIgnoreCase.
                if (dt.Value.ColumnsByNameIgnoreCase.ContainsKey(lc.Name))
                {
                    dt.Value.CaseDuplicateNames.Add(lc.Name);
                }
                else
                {
                    dt.Value.ColumnsByNameIgnoreCase.Add(lc.Name, lc);
                }

            }

            if (!Operation.DisableInformationSchemaCache)
            {
                // The key comes from the same BuildCacheKey that IsNotCached uses, so a table
                // stored here is skipped by a later onlyMissing call.
                var key = BuildCacheKey(dt.Value.Name);
                // The update delegate ignores the old entry, so a table already in the cache is
                // replaced by the freshly read one.
                InformationSchemaManager.TableCache.AddOrUpdate(key, dt.Value, (keyNow, tableInformationSchema) => dt.Value);
            }
        }

        // With a single requested name, as from GetInformationTable, this is that table; with
        // several, it is whichever entry the dictionary enumerates first.
        return tablesByName.First().Value;
    }

    /// <summary>
    /// Gets an information schema.
    /// </summary>
    /// <param name="information">The connection.</param>
    /// <param name="tableNames">The names of the tables to read.</param>
    /// <returns>
    /// The information schema.
    /// </returns>
    internal List<Table> LoadTables(DefaultConnectionInitializer information, params string[] tableNames)
    {
        // When the flag is set, the batch path is skipped and control goes straight to
        // LoadTablesFallback with a null exception.
        var ltryRegular = Operation.UsePostgreSqlGetInformationSchema2;

        var linformationSchemaException = (Exception)null;

        if (!ltryRegular)
        {
            try
            {
                var lresult = new List<Table>();
                // LIMIT 0 returns no rows but still yields a result set with column metadata. The
                // placeholder is filled with Replace rather than string.Format.
                var ltemplate = "SELECT * FROM {0} LIMIT 0;" + Environment.NewLine;
                // For names a and b the batch is "SELECT * FROM a LIMIT 0;", a blank line, then
                // "SELECT * FROM b LIMIT 0;", giving one result set per name in order.
                var lsql = string.Join(Environment.NewLine, tableNames.Select(x => ltemplate.Replace("{0}", x)));

                using (var command = information.Connection.CreateCommand())
                {
                    command.Transaction = Operation.Transaction;

                    // This starts true and becomes false as soon as the provider reports
                    // NpgsqlDate or NpgsqlTimeSpan for any column, which disables the follow-up
                    // data_type query.
                    var lcheckDateTypes = true;
                    var lcolumnsToCheck = new List<string>();
                    // These hold the schema and table of the last row read, which makes them
                    // describe the last result set once the loop ends.
                    var lschemaName = "";
                    var ltableName = "";
                    command.CommandText = lsql;

                    var identityLookups = new List<Action>();
                    // KeyInfo asks the provider for key and base-table details, which supply the
                    // IsKey, IsAutoIncrement, BaseSchemaName and BaseTableName columns read below.
                    using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation, 0))
                    {
                        do
                        {
                            var lschemaTable = CoreExtensions.GetSchemaTable_Core(reader);
                            // The result sets arrive in the same order as the SELECTs, so the
                            // count of tables read so far indexes the matching requested name.
                            var tableInformationSchema = new Table { Name = tableNames[lresult.Count] };
                            lresult.Add(tableInformationSchema);
                            // Only the last table's columns are checked after the batch, so the
                            // queue holds that table's names only.
                            lcolumnsToCheck.Clear();

                            foreach (DataRow row in lschemaTable.Rows)
                            {
                                var c = new Column
                                {
                                    EscapedName = "\"" + row["ColumnName"] + "\"",
                                    Name = row["ColumnName"].ToString(),
                                    Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                    Size = Convert.ToInt32(row["ColumnSize"]),
                                    IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                    IsIdentity = Convert.ToBoolean(row["IsAutoIncrement"]),
                                    DataTypeName = lschemaTable.Columns.Contains("DataTypeName") ? row["DataTypeName"].ToString() : ""
                                };
                                lschemaName = row["BaseSchemaName"].ToString();
                                ltableName = row["BaseTableName"].ToString();
                                // The .NET type name is lowered with the invariant culture, so
                                // "System.Guid" matches the "system.guid" case.
                                var ldataType = CoreExtensions.ToLower_InvariantCulture_Core(row["DataType"].ToString());

                                switch (ldataType)
                                {
                                    case "system.guid":
                                        c.DbType = 2950;
                                        break;
                                    case "system.byte[]":
                                        c.DbType = 17;
                                        break;
                                    case "system.boolean":
                                        c.DbType = 16;
                                        break;
                                    case "system.char":
                                        c.DbType = 1042;
                                        break;
                                    case "system.datetime":
                                        // A DateTime column takes one of three codes: 1082 when
                                        // the provider type is NpgsqlDate, 1184 when DataTypeName
                                        // names a time-zone timestamp, otherwise 1114. Only the
                                        // last case is queued for the data_type check.
                                        if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlDate")
                                        {
                                            lcheckDateTypes = false;
                                            c.DbType = 1082;
                                        }
                                        else if (lschemaTable.Columns.Contains("DataTypeName")
                                                 && (row["DataTypeName"].ToString() == "timestamptz"
                                                     || row["DataTypeName"].ToString() == "timestamp with time zone"))
                                        {
                                            c.DbType = 1184;
                                        }
                                        else
                                        {
                                            lcolumnsToCheck.Add(c.Name);
                                            c.DbType = 1114;
                                        }
                                        break;
                                    case "system.decimal":
                                        c.DbType = 1700;
                                        break;
                                    case "system.double":
                                        c.DbType = 701;
                                        break;
                                    case "system.int16":
                                        c.DbType = 21;
                                        break;
                                    case "system.int32":
                                        c.DbType = 23;
                                        break;
                                    case "system.int64":
                                        c.DbType = 20;
                                        break;
                                    case "system.single":
                                        c.DbType = 700;
                                        break;
                                    case "system.string":
                                    case "character varying":
                                        // Strings are told apart only by DataTypeName. When that
                                        // column is missing from the schema table, DataTypeName is
                                        // "", and the column falls to 25.
                                        if (c.DataTypeName == "jsonb")
                                        {
                                            c.DbType = 3802;
                                        }
                                        else if (c.DataTypeName == "json")
                                        {
                                            c.DbType = 114;
                                        }
                                        else
                                        {
                                            c.DbType = 25;
                                        }
                                        break;
                                    case "system.timespan":
                                        // As with DateTime, the provider type NpgsqlTimeSpan
                                        // settles the code at 1186; any other TimeSpan gets 1083
                                        // and is queued for the data_type check.
                                        if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlTimeSpan")
                                        {
                                            lcheckDateTypes = false;
                                            c.DbType = 1186;
                                        }
                                        else
                                        {
                                            lcolumnsToCheck.Add(c.Name);
                                            c.DbType = 1083;
                                        }
                                        break;
                                    case "system.array":
                                        // These throws are caught below, which sends every
                                        // requested table to LoadTablesFallback and passes this
                                        // exception along.
                                        throw new Exception("Oops! Unsupported types : system.array on DevArt");
                                    default:
                                        throw new Exception("Oops! Unsupported types : " + ldataType);
                                }

                                if (c.IsIdentity)
                                {
                                    // When several columns report auto-increment, the last one
                                    // read becomes IdentityColumn.
                                    tableInformationSchema.IdentityColumn = c;
                                }

                                if (c.IsPrimaryKey)
                                    tableInformationSchema.PrimaryKeys.Add(c);

                                tableInformationSchema.Columns.Add(c);
                            }

                            // {0} is the table name, {1} a schema filter and {2} a quoted schema
                            // prefix. For schema public and table orders, pg_get_serial_sequence
                            // receives '"public"."orders"' and the column name. A single quote in
                            // a name is doubled so it stays inside the SQL literal.
                            var lidentitySql = "\r\n    SELECT\t \r\n\t    column_name AS \"ColumnName\", \r\n        CASE WHEN pg_get_serial_sequence('{2}\"' || TABLE_NAME || '\"', COLUMN_NAME) IS NOT NULL\r\n        THEN 1 ELSE 0 END AS \"IsIdentity\"\r\n    FROM INFORMATION_SCHEMA.COLUMNS AS A\r\n    WHERE {1} TABLE_NAME = '{0}'\r\n    ";
                            var lidentityQuery = string.Format(lidentitySql,
                                ltableName.Replace("'", "''"),
                                "TABLE_SCHEMA = '" + lschemaName.Replace("'", "''") + "' AND ",
                                "\"" + lschemaName.Replace("'", "''") + "\".");

                            // The lookup is queued instead of run here. It executes only after the
                            // batch reader is disposed, so the connection has no open reader when
                            // it runs. tableInformationSchema and lidentityQuery are declared
                            // inside the loop, so each queued action uses its own table.
                            identityLookups.Add(() =>
                            {
                            using (var identityCommand = information.Connection.CreateCommand())
                            {
                                identityCommand.CommandText = lidentityQuery;

                                using (var identityReader = ExecuteReaderWithRetry(identityCommand, CommandBehavior.Default, Operation, 0))
                                {
                                    while (identityReader.Read())
                                    {
                                        // Rows are matched to columns by exact name; rows with no
                                        // matching column are ignored.
                                        var lcolumn = tableInformationSchema.Columns.Where(x => x.Name == identityReader.GetString(0)).FirstOrDefault();
                                        var lisIdentity = identityReader.GetInt32(1);
                                        // This can only mark a column as identity, never clear a
                                        // flag that KeyInfo already set. Each match also replaces
                                        // IdentityColumn, so the last serial-backed column wins.
                                        if (lcolumn != null && lisIdentity == 1)
                                        {
                                            lcolumn.IsIdentity = true;
                                            tableInformationSchema.IdentityColumn = lcolumn;
                                        }
                                    }
                                }
                            }
                            });
                        } while (reader.NextResult());
                    }

                    foreach (var identityLookup in identityLookups)
                    {
                        identityLookup();
                    }

                    // The check covers only the last table, because lcolumnsToCheck, lschemaName
                    // and ltableName were last set while reading the final result set.
                    if (lcheckDateTypes && lcolumnsToCheck.Count > 0)
                    {
                        var llastTable = lresult.Last();
                        var ldataTypeSql = string.Format("\r\n    SELECT column_name, data_type FROM Information_Schema.Columns \r\n    WHERE table_schema = '{0}'\r\n    AND  table_name = '{1}'\r\n    ORDER BY data_type\r\n    ",
                            lschemaName.Replace("'", "''"),
                            ltableName.Replace("'", "''"));
                        // The batch command object is reused; its reader has been disposed by this
                        // point.
                        command.CommandText = ldataTypeSql;

                        var udataTypeSql = new Dictionary<string, string>();
                        using (var dataTypeReader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation, 0))
                        {
                            while (dataTypeReader.Read())
                            {
                                // Add throws if the query returns the same column_name twice.
                                udataTypeSql.Add(dataTypeReader.GetString(0), dataTypeReader.GetString(1));
                            }
                        }

                        foreach (var cname in lcolumnsToCheck)
                        {
                            // A queued column that is absent from the query result throws
                            // KeyNotFoundException. That exception reaches the catch below, like
                            // any other failure here.
                            var ldatatypename = udataTypeSql[cname];
                            // Only date and interval change the code; any other data_type keeps
                            // the 1114 or 1083 set in the main mapping.
                            if (ldatatypename == "date")
                            {
                                // The same codes as in the main mapping (1082 and 1186).
                                llastTable.Columns.Find(x => x.Name == cname).DbType = 1082;
                            }
                            else if (ldatatypename == "interval")
                            {
                                llastTable.Columns.Find(x => x.Name == cname).DbType = 1186;
                            }
                        }
                    }
                }

                return lresult;
            }
            catch (Exception ex)
            {
                // Any failure in the batch path, including an unsupported type, switches to the
                // fallback. The exception is kept so the fallback can attach it as an inner
                // exception.
                ltryRegular = true;
                linformationSchemaException = ex;
            }
        }

        if (ltryRegular) return LoadTablesFallback(information, linformationSchemaException, tableNames);

        // The code below should be never reached by the compiler.
        throw new Exception("Oops! not possible exception.");
    }

    /// <summary>
    /// Gets an information schema from the INFORMATION_SCHEMA views.
    /// </summary>
    /// <param name="information">The connection.</param>
    /// <param name="informationSchemaException">The exception raised by the first attempt.</param>
    /// <param name="tableNames">The names of the tables to read.</param>
    /// <returns>
    /// The information schema.
    /// </returns>
    internal List<Table> LoadTablesFallback(DefaultConnectionInitializer information, Exception informationSchemaException, params string[] tableNames)
    {
        var list = new List<Table>();

        // Each row gives one column's schema, table, name, data_type, ordinal and udt_name, plus
        // 1/0 flags. IsKey is set when a PRIMARY KEY constraint covers the column, and IsIdentity
        // when pg_get_serial_sequence finds a sequence. The placeholders are filled as in the
        // identity query above.
        var sql = @"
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

        foreach (var dtableName in tableNames)
        {
            // Double quotes are stripped. For "sales"."orders", the text sales.orders yields the
            // schema filter TABLE_SCHEMA = 'sales', the prefix "sales". and the table orders. Only
            // the first two dot-separated parts are used.
            var ltableName = dtableName.Replace("\"", "");
            var lschemaName = string.Empty;
            var prefix = string.Empty;
            // A name without a dot gets no schema filter, so rows for a table of that name in any
            // schema are read into this one Table.
            if (ltableName.Contains("."))
            {
                lschemaName = $"TABLE_SCHEMA = '{ltableName.Split(new[] { '.' })[0].Replace("'", "''")}' AND ";
                prefix = $"\"{ltableName.Split(new[] { '.' })[0].Replace("'", "''")}\".";
                ltableName = ltableName.Split(new[] { '.' })[1];
            }

            var lquery = string.Format(sql, ltableName.Replace("\"", "").Replace("'", "''"), lschemaName, prefix);

            using (var command = information.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = lquery;

                using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation, 0))
                {
                    // The Table is added even when the query returns no rows; in that case its
                    // Name is never assigned.
                    var tableInformationSchema = new Table();
                    list.Add(tableInformationSchema);

                    while (reader.Read())
                    {
                        // Name is set from the requested text with its quotes intact, matching the
                        // key LoadTable uses for the dictionary and the cache.
                        if (string.IsNullOrEmpty(tableInformationSchema.Name)) tableInformationSchema.Name = dtableName;
                        var c = new Column
                        {
                            EscapedName = $"\"{reader.GetString(reader.GetOrdinal("ColumnName"))}\"",
                            Name = reader.GetString(reader.GetOrdinal("ColumnName")),
                            Ordinal = reader.GetInt32(reader.GetOrdinal("Ordinal")),
                            IsPrimaryKey = reader.GetInt32(reader.GetOrdinal("IsKey")) == 1,
                            IsIdentity = reader.GetInt32(reader.GetOrdinal("IsIdentity")) == 1,
                            UdtTypeName = reader.GetString(reader.GetOrdinal("UdtName")),
                        };

                        if (c.IsIdentity)
                        {
                            tableInformationSchema.IdentityColumn = c;
                        }

                        if (c.IsPrimaryKey)
                            tableInformationSchema.PrimaryKeys.Add(c);

                        tableInformationSchema.Columns.Add(c);

                        // The value is read through the "DateType" alias given in the SQL above.
                        var lglobalColumnType = reader.GetString(reader.GetOrdinal("DateType"));
                        switch (lglobalColumnType)
                        {
                            case "uuid":
                                c.DbType = 2950;
                                break;
                            case "bytea":
                                c.DbType = 17;
                                break;
                            case "boolean":
                                c.DbType = 16;
                                break;
                            case "system.char":
                            // Unlike the batch path, varchar always maps to 25 here. Columns are
                            // not told apart by json or jsonb.
                            case "character":
                                c.DbType = 1042;
                                break;
                            case "timestamp without time zone":
                                c.DbType = 1114;
                                break;
                            case "timestamp with time zone":
                                c.DbType = 1184;
                                break;
                            case "numeric":
                                c.DbType = 1700;
                                break;
                            case "double precision":
                                c.DbType = 701;
                                break;
                            case "smallint":
                                c.DbType = 21;
                                break;
                            case "integer":
                                c.DbType = 23;
                                break;
                            case "bigint":
                                c.DbType = 20;
                                break;
                            case "real":
                                c.DbType = 700;
                                break;
                            case "text":
                                c.DbType = 25;
                                break;
                            case "character varying":
                                c.DbType = 25;
                                break;
                            case "interval":
                                c.DbType = 1186;
                                break;
                            case "date":
                                c.DbType = 1082;
                                break;
                            case "ARRAY":
                                var larrayType = "ARRAY ";
                                if (c.UdtTypeName != null) larrayType += c.UdtTypeName;
                                // informationSchemaException is attached as the inner exception;
                                // it is null when the flag made this the first attempt.
                                throw new Exception($"Oops! Unsupported types : {larrayType}", informationSchemaException);
                            default:
                                // An unrecognized data_type throws only if udt_name is empty;
                                // otherwise the column is kept with its DbType left unassigned.
                                if (string.IsNullOrEmpty(c.UdtTypeName))
                                    throw new Exception($"Oops! Unsupported types : {lglobalColumnType}");
                                break;
                        }
                    }

                    // This runs once per requested table after all its rows are read, including
                    // tables that returned no rows.
                    PostgreSqlDialect.AddXminColumn(tableInformationSchema, null);
                }
            }
        }

        return list;
    }

    internal override Table GetInformationTable()
    {
        // onlyMissing is false, so the destination table is always re-read and its cache entry
        // replaced, even when one already exists.
        return LoadTable(false, new[] { Operation.Context.DestinationTableName });
    }

    internal override BulkOperationProcessor Dialect
    {
        get
        {
            // The same BulkOperationExecutor2 instance is returned for the lifetime of this loader
            // and is also used by SetSubsetItems.
            return executor;
        }
    }

    internal override List<BulkOperationContext> GetSubsetItems()
    {
        // Subset items are produced by the GUID-table executor, while SetSubsetItems hands them to
        // the other executor field.
        return guidTableExecutor.Execute(Operation);
    }

    internal override void SetSubsetItems(List<BulkOperationContext> items)
    {
        executor.Execute(items);
    }

    private readonly BulkOperationExecutor2 executor = new BulkOperationExecutor2();

    private readonly GuidTableBulkOperationExecutor guidTableExecutor = new GuidTableBulkOperationExecutor();

    private bool IsNotCached(string tableName)
    {
        // A table counts as cached when its key exists in the shared TableCache, whatever the age
        // of the stored entry.
        return !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(tableName));
    }
}
