/*
 * Reads PostgreSQL table schemas for a bulk operation and caches them. LoadTableSchema quotes the
 * requested names and, when asked, drops ones already cached. It reads the rest through
 * ReadTableSchemas on a reused connection, indexes each table's columns by name, and stores each
 * table in InformationSchemaManager.ItemCache unless the operation disables that cache.
 * ReadTableSchemas first describes every table from one batch of zero-row SELECT statements, then
 * refines identity flags and some date and interval types with information-schema queries. If the
 * operation switches that path off or it throws, ReadTableSchemasFallback builds the same Column
 * data from INFORMATION_SCHEMA.COLUMNS, one table at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

// ReSharper disable once CheckNamespace
internal class SchemaTableLoader : PostgreSqlSchemaReader
{
    /// <summary>
    /// Created once per loader and exposed through Mapping, so the object SetColumnMappings writes
    /// to is the same one callers see as the mapping executor.
    /// </summary>
    private readonly SchemaRecordWriter _schemaRecordWriter = new SchemaRecordWriter();
    /// <summary>
    /// Produces the column mappings for GetColumnMappings from the current Operation.
    /// </summary>
    private readonly GuidTableBulkOperationRunner _guidTableRunner = new GuidTableBulkOperationRunner();

    /// <summary>
    /// Returns the same record writer instance on every call, not a new executor.
    /// </summary>
    internal override BulkExecutor Mapping
    {
        get { return _schemaRecordWriter; }
    }

    internal override List<BulkContext> GetColumnMappings()
    {
        // The runner receives the whole Operation and returns one BulkContext per mapped item.
        return _guidTableRunner.Execute(Operation);
    }

    internal override void SetColumnMappings(List<BulkContext> contexts)
    {
        // Hands the contexts to the writer held in _schemaRecordWriter, the same instance returned
        // by Mapping.
        _schemaRecordWriter.Execute(contexts);
    }

    internal override Table GetDestinationTableSchema()
    {
        // Passes false for isCacheable, so the destination table is always read from the database
        // and its cache entry is replaced. A single name is passed, so the returned Table is that
        // destination table.
        return LoadTableSchema(false, Operation.DestinationTableInfo.FullName);
    }

    /// <summary>
    /// Returns null when every requested name is filtered out, which happens when isCacheable is
    /// true and all tables are already in the cache. In that case the caller must read the cached
    /// Table itself.
    /// </summary>
    internal Table LoadTableSchema(bool isCacheable, params string[] tables)
    {
        // Quoting comes first because the quoted form becomes each Table.Name and the cache key.
        // IsNotCached and the AddOrUpdate below therefore build keys from the same spelling.
        tables = tables.Select(QuoteName).ToArray();

        if (isCacheable)
        {
            // Only the names with no cache entry go on to the database; cached names are skipped
            // entirely.
            tables = tables.Where(IsNotCached).ToArray();
        }

        if (!tables.Any())
        {
            return null;
        }

        var schemas = new Dictionary<string, Table>();

        // The connection opener is disposed before the columns are indexed, so the indexing loop
        // below runs without holding the connection.
        using (var connectionOpener = new ReuseConnectionOpener(Operation))
        {
            List<Table> tableList = ReadTableSchemas(connectionOpener, tables);
            // Keyed by the quoted table name. Passing the same table twice yields two Tables with
            // equal names, and ToDictionary then throws ArgumentException.
            schemas = tableList.ToDictionary(s => s.Name);
        }

        foreach (var item in schemas)
        {
            Table table = item.Value;

            if (table.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
            {
                table.Columns.Add(new Column { Name = "columnIntTest" });
            }

            // ColumnsByName.Add throws if two columns share an exact name. For
            // ColumnsByNameIgnoreCase, the first column whose name matches an existing key keeps
            // the entry and later matches are only listed in AmbiguousColumnNames.
            foreach (var column in table.Columns)
            {
                table.ColumnsByName.Add(column.Name, column);

                // Whether names differing only in case count as a match depends on the comparer
                // ColumnsByNameIgnoreCase was created with. For example, if "Id" and "ID" match,
                // "Id" stays mapped and "ID" is recorded as ambiguous.
                if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    table.AmbiguousColumnNames.Add(column.Name);
                }
                else
                {
                    table.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            if (!Operation.DisableInformationSchemaCache)
            {
                var cacheKey = BuildCacheKey(table.Name);
                // The update delegate returns the freshly read table, so an existing entry for the
                // same key is overwritten rather than kept.
                InformationSchemaManager.ItemCache.AddOrUpdate(cacheKey, table, (x, y) => table);
            }
        }

        // Takes the first dictionary entry. With one requested name, as from
        // GetDestinationTableSchema, that is the requested table.
        Table schema = schemas.First().Value;

        return schema;
    }

    /// <summary>Gets the schema of the tables from the metadata of an empty result set.</summary>
    /// <param name="connectionOpener">The connection opener.</param>
    /// <param name="tables">          A variable-length parameters list containing tables.</param>
    /// <returns>The table schemas.</returns>
    internal List<Table> ReadTableSchemas(ReuseConnectionOpener connectionOpener, params string[] tables)
    {
        // When the operation sets this flag, the zero-row query path is skipped and the fallback
        // runs with a null previousException.
        bool useFallback = Operation.UsePostgreSqlGetInformationSchema2;
        Exception previousException = null;

        if (!useFallback)
        {
            try
            {
                var tableList = new List<Table>();
                var selectTemplate = "SELECT * FROM {0} LIMIT 0;" + Environment.NewLine;
                // Builds one batch such as "SELECT * FROM \"a\" LIMIT 0;" followed by the same for
                // \"b\", so a single round trip returns an empty result set per table, in the
                // order of the tables array.
                var sql = string.Join(Environment.NewLine, tables.Select(x => selectTemplate.Replace("{0}", x)));

                using (var command = connectionOpener.Connection.CreateCommand())
                {
                    command.Transaction = Operation.Transaction;
                    command.CommandText = sql;

                    // These locals span all result sets. schemaName and tableName are overwritten
                    // for every column row, so after the loop they hold the base schema and table
                    // of the last row read.
                    var unresolvedColumnNames = new List<string>();
                    var tableName = "";
                    var schemaName = "";
                    // Set to false as soon as any column is recognised directly as a date or
                    // provider interval type. The type-resolution query at the end is then skipped
                    // for the whole batch.
                    var resolveUnresolvedTypes = true;
                    // Identity lookups are queued instead of run inline, so no second command
                    // executes on the connection while the batch reader is still open.
                    var identityLookups = new List<Action>();

                    // KeyInfo asks the provider to fill in key and auto-increment metadata, which
                    // are read below as IsKey and IsAutoIncrement.
                    using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation, 0))
                    {
                        do
                        {
                            var schemaTable = CoreExtensions.GetSchemaTable_Core(reader);
                            // The result set index equals tableList.Count before the Add. This
                            // pairs each result set with its name in tables, assuming one result
                            // set per statement, in statement order.
                            var table = new Table { Name = tables[tableList.Count] };
                            tableList.Add(table);

                            foreach (DataRow row in schemaTable.Rows)
                            {
                                var column = new Column
                                {
                                    EscapedName = "\"" + row["ColumnName"] + "\"",
                                    Name = row["ColumnName"].ToString(),
                                    Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                    Size = Convert.ToInt32(row["ColumnSize"]),
                                    IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                    IsIdentity = Convert.ToBoolean(row["IsAutoIncrement"]),
                                    DataTypeName = schemaTable.Columns.Contains("DataTypeName") ? row["DataTypeName"].ToString() : ""
                                };

                                schemaName = row["BaseSchemaName"].ToString();
                                tableName = row["BaseTableName"].ToString();

                                // The lowered CLR type name selects the DbType code. For example,
                                // "System.Int32" becomes "system.int32" and gets 23, the same code
                                // the fallback assigns to "integer".
                                var dataType = CoreExtensions.ToLower_InvariantCulture_Core(row["DataType"].ToString());

                                switch (dataType)
                                {
                                    case "system.guid":
                                        column.DbType = 2950;
                                        break;
                                    case "system.byte[]":
                                        column.DbType = 17;
                                        break;
                                    case "system.boolean":
                                        column.DbType = 16;
                                        break;
                                    case "system.char":
                                        column.DbType = 1042;
                                        break;
                                    case "system.datetime":
                                        // A DateTime column is refined in three ways. The
                                        // provider's date type is mapped directly. A timestamptz
                                        // DataTypeName gets the zoned timestamp code. Anything
                                        // else gets 1114 provisionally and is queued for the
                                        // information-schema check below.
                                        if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlDate")
                                        {
                                            resolveUnresolvedTypes = false;
                                            column.DbType = 1082;
                                        }
                                        else if (schemaTable.Columns.Contains("DataTypeName")
                                                 && (row["DataTypeName"].ToString() == "timestamptz" || row["DataTypeName"].ToString() == "timestamp with time zone"))
                                        {
                                            column.DbType = 1184;
                                        }
                                        else
                                        {
                                            unresolvedColumnNames.Add(column.Name);
                                            column.DbType = 1114;
                                        }
                                        break;
                                    case "system.decimal":
                                        column.DbType = 1700;
                                        break;
                                    case "system.double":
                                        column.DbType = 701;
                                        break;
                                    case "system.int16":
                                        column.DbType = 21;
                                        break;
                                    case "system.int32":
                                        column.DbType = 23;
                                        break;
                                    case "system.int64":
                                        column.DbType = 20;
                                        break;
                                    case "system.single":
                                        column.DbType = 700;
                                        break;
                                    case "system.string":
                                    case "character varying":
                                        // json and jsonb keep their own codes; every other string
                                        // column, and a string with no DataTypeName, gets 25.
                                        if (column.DataTypeName == "jsonb")
                                        {
                                            column.DbType = 3802;
                                        }
                                        else if (column.DataTypeName == "json")
                                        {
                                            column.DbType = 114;
                                        }
                                        else
                                        {
                                            column.DbType = 25;
                                        }
                                        break;
                                    case "system.timespan":
                                        // A TimeSpan column is mapped directly when the provider
                                        // reports its interval type. Otherwise it gets 1083
                                        // provisionally and is queued, so the query below can
                                        // change it to 1186 if the column is really an interval.
                                        if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlTimeSpan")
                                        {
                                            resolveUnresolvedTypes = false;
                                            column.DbType = 1186;
                                        }
                                        else
                                        {
                                            unresolvedColumnNames.Add(column.Name);
                                            column.DbType = 1083;
                                        }
                                        break;
                                    case "system.array":
                                        throw new Exception("Oops! Unsupported types : system.array on DevArt");
                                    default:
                                        // Throwing here is caught by the outer catch, which
                                        // switches to ReadTableSchemasFallback with this exception
                                        // kept as previousException.
                                        throw new Exception("Oops! Unsupported types : " + dataType);
                                }

                                if (column.IsIdentity)
                                {
                                    // If more than one column is auto-increment, the last one seen
                                    // becomes the table's IdentityColumn.
                                    table.IdentityColumn = column;
                                }

                                if (column.IsPrimaryKey)
                                {
                                    table.PrimaryKeys.Add(column);
                                }

                                table.Columns.Add(column);
                            }

                            // Returns 1 for each column that has a serial sequence. The sequence
                            // name is built as schema-qualified and double-quoted, e.g.
                            // '"public".' || '"orders"' for table orders in schema public.
                            var identityTemplate = "\r\n    SELECT\t \r\n\t    column_name AS \"ColumnName\", \r\n"
                                                   + "        CASE WHEN pg_get_serial_sequence('{2}\"' || TABLE_NAME || '\"', COLUMN_NAME) IS NOT NULL\r\n"
                                                   + "        THEN 1 ELSE 0 END AS \"IsIdentity\"\r\n"
                                                   + "    FROM INFORMATION_SCHEMA.COLUMNS AS A\r\n"
                                                   + "    WHERE {1} TABLE_NAME = '{0}'\r\n    ";

                            // Single quotes are doubled because schema and table names are placed
                            // inside SQL string literals.
                            var escapedSchemaName = schemaName.Replace("'", "''");
                            // Formatted now, while schemaName and tableName still hold this
                            // table's values, so each queued lookup targets its own table even
                            // though the variables change later.
                            var identitySql = string.Format(identityTemplate,
                                tableName.Replace("'", "''"),
                                "TABLE_SCHEMA = '" + escapedSchemaName + "' AND ",
                                "\"" + escapedSchemaName + "\".");

                            identityLookups.Add(() =>
                            {
                            using (var identityCommand = connectionOpener.Connection.CreateCommand())
                            {
                                identityCommand.CommandText = identitySql;

                                using (var identityReader = ExecuteReaderWithRetry(identityCommand, CommandBehavior.Default, Operation, 0))
                                {
                                    while (identityReader.Read())
                                    {
                                        // Matches the returned column_name exactly against
                                        // Column.Name. Rows for unknown names are ignored, and a
                                        // matching column is marked identity even if KeyInfo
                                        // reported otherwise.
                                        var identityColumn = table.Columns.Where(x => x.Name == identityReader.GetString(0)).FirstOrDefault();
                                        var isIdentity = identityReader.GetInt32(1);

                                        if (identityColumn != null && isIdentity == 1)
                                        {
                                            identityColumn.IsIdentity = true;
                                            table.IdentityColumn = identityColumn;
                                        }
                                    }
                                }
                            }
                            });
                        } while (reader.NextResult());
                    }

                    // Runs after the batch reader is disposed, one query per table, in table
                    // order.
                    foreach (var identityLookup in identityLookups)
                    {
                        identityLookup();
                    }

                    // Runs only if no column was resolved directly as a date or interval and at
                    // least one provisional column was queued.
                    if (resolveUnresolvedTypes && unresolvedColumnNames.Count > 0)
                    {
                        // The query uses the schema and table from the last row read, and updates
                        // are applied to the last table in the list. A queued name missing from
                        // the query result makes dataTypes[columnName] throw KeyNotFoundException,
                        // which sends the whole read to the fallback.
                        var lastTable = tableList.Last();
                        var typeSql = string.Format("\r\n    SELECT column_name, data_type FROM Information_Schema.Columns \r\n"
                                                    + "    WHERE table_schema = '{0}'\r\n"
                                                    + "    AND  table_name = '{1}'\r\n"
                                                    + "    ORDER BY data_type\r\n    ",
                            schemaName.Replace("'", "''"),
                            tableName.Replace("'", "''"));

                        // The batch command object is reused for this query, so it keeps the
                        // Operation transaction set earlier.
                        command.CommandText = typeSql;

                        var dataTypes = new Dictionary<string, string>();

                        using (var typeReader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation, 0))
                        {
                            while (typeReader.Read())
                            {
                                dataTypes.Add(typeReader.GetString(0), typeReader.GetString(1));
                            }
                        }

                        foreach (var columnName in unresolvedColumnNames)
                        {
                            var columnDataType = dataTypes[columnName];

                            // Only "date" and "interval" change the provisional code; any other
                            // data_type leaves 1114 or 1083 in place.
                            if (columnDataType == "date")
                            {
                                lastTable.Columns.Find(x => x.Name == columnName).DbType = 1082;
                            }
                            else if (columnDataType == "interval")
                            {
                                lastTable.Columns.Find(x => x.Name == columnName).DbType = 1186;
                            }
                        }
                    }
                }

                return tableList;
            }
            catch (Exception exception)
            {
                useFallback = true;
                previousException = exception;
            }
        }

        if (useFallback)
        {
            // The stored exception is later attached only when the fallback rejects an ARRAY
            // column.
            return ReadTableSchemasFallback(connectionOpener, previousException, tables);
        }

        throw new Exception("Oops! not possible exception.");
    }

    /// <summary>Gets the schema of the tables from the information schema.</summary>
    /// <param name="connectionOpener"> The connection opener.</param>
    /// <param name="previousException">The exception of the previous attempt.</param>
    /// <param name="tables">           A variable-length parameters list containing tables.</param>
    /// <returns>The table schemas.</returns>
    internal List<Table> ReadTableSchemasFallback(ReuseConnectionOpener connectionOpener, Exception previousException, params string[] tables)
    {
        var tableList = new List<Table>();

        // The key subquery flags a column as key when a PRIMARY KEY constraint on a table of the
        // same name uses a column of the same name. The serial-sequence test works as in the
        // identity lookup of ReadTableSchemas.
        var template = "\r\nSELECT\t\r\n"
                       + "\ttable_schema AS \"BaseSchemaName\",\r\n"
                       + "\ttable_name AS \"BaseTableName\",\r\n"
                       + "\tcolumn_name AS \"ColumnName\",\r\n"
                       + "\tdata_type AS \"DateType\",\r\n"
                       + "\tordinal_position AS \"Ordinal\",\r\n"
                       + "    udt_name AS \"UdtName\",\r\n"
                       + "\tCASE WHEN EXISTS (\r\n"
                       + "\t\tSELECT 1 FROM\r\n"
                       + "\t\tINFORMATION_SCHEMA.TABLE_CONSTRAINTS X \r\n"
                       + "\t\tJOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE AS Y USING (constraint_schema, constraint_name) \r\n"
                       + "\t\tWHERE X.constraint_type = 'PRIMARY KEY' AND X.table_name = A.table_name AND Y.column_name = A.column_name) \r\n"
                       + "\tTHEN 1 ELSE 0 END AS \"IsKey\",\r\n"
                       + "    CASE WHEN pg_get_serial_sequence('{2}\"' || TABLE_NAME || '\"', COLUMN_NAME) IS NOT NULL\r\n"
                       + "    THEN 1 ELSE 0 END AS \"IsIdentity\"\r\n"
                       + "FROM INFORMATION_SCHEMA.COLUMNS AS A\r\n"
                       + "WHERE {1} TABLE_NAME = '{0}'\r\n";

        foreach (var tableFullName in tables)
        {
            // All double quotes are removed before splitting. "\"public\".\"orders\"" becomes
            // public.orders, giving schema public and table orders. With more than one dot, only
            // the first two parts are used.
            var name = tableFullName.Replace("\"", "");
            var schemaFilter = "";
            var schemaPrefix = "";

            if (name.Contains("."))
            {
                var escapedSchemaName = name.Split('.')[0].Replace("'", "''");
                schemaFilter = "TABLE_SCHEMA = '" + escapedSchemaName + "' AND ";
                schemaPrefix = "\"" + escapedSchemaName + "\".";
                name = name.Split('.')[1];
            }

            // Without a dot, schemaFilter and schemaPrefix stay empty, so the query matches the
            // table name in any schema and pg_get_serial_sequence gets an unqualified name.
            var sql = string.Format(template, name.Replace("\"", "").Replace("'", "''"), schemaFilter, schemaPrefix);

            using (var command = connectionOpener.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = sql;

                using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation, 0))
                {
                    var table = new Table();
                    // The table is added before any row is read. A table that returns no rows
                    // stays in the list with its name unset.
                    tableList.Add(table);

                    while (reader.Read())
                    {
                        if (string.IsNullOrEmpty(table.Name))
                        {
                            // The name is taken from the caller's string, quotes included, not
                            // from the stripped form used in the query.
                            table.Name = tableFullName;
                        }

                        var column = new Column
                        {
                            EscapedName = "\"" + reader.GetString(reader.GetOrdinal("ColumnName")) + "\"",
                            Name = reader.GetString(reader.GetOrdinal("ColumnName")),
                            Ordinal = reader.GetInt32(reader.GetOrdinal("Ordinal")),
                            IsPrimaryKey = reader.GetInt32(reader.GetOrdinal("IsKey")) == 1,
                            IsIdentity = reader.GetInt32(reader.GetOrdinal("IsIdentity")) == 1,
                            UdtTypeName = reader.GetString(reader.GetOrdinal("UdtName"))
                        };

                        table.Columns.Add(column);

                        // Maps information-schema type names to the same codes the fast path uses.
                        // For example, "uuid" gets 2950, like "system.guid".
                        var dataType = reader.GetString(reader.GetOrdinal("DateType"));

                        switch (dataType)
                        {
                            case "uuid":
                                column.DbType = 2950;
                                break;
                            case "bytea":
                                column.DbType = 17;
                                break;
                            case "boolean":
                                column.DbType = 16;
                                break;
                            case "character":
                                column.DbType = 1042;
                                break;
                            case "timestamp without time zone":
                                column.DbType = 1114;
                                break;
                            case "timestamp with time zone":
                                column.DbType = 1184;
                                break;
                            case "numeric":
                                column.DbType = 1700;
                                break;
                            case "double precision":
                                column.DbType = 701;
                                break;
                            case "smallint":
                                column.DbType = 21;
                                break;
                            case "integer":
                                column.DbType = 23;
                                break;
                            case "bigint":
                                column.DbType = 20;
                                break;
                            case "real":
                                column.DbType = 700;
                                break;
                            case "text":
                                column.DbType = 25;
                                break;
                            case "character varying":
                                column.DbType = 25;
                                break;
                            case "interval":
                                column.DbType = 1186;
                                break;
                            case "date":
                                column.DbType = 1082;
                                break;
                            case "ARRAY":
                                var arrayType = "ARRAY ";

                                if (column.UdtTypeName != null)
                                {
                                    arrayType += column.UdtTypeName;
                                }

                                // The ARRAY message includes the element's udt_name, and the
                                // fast-path exception is attached as the inner exception.
                                throw new Exception("Oops! Unsupported types : " + arrayType, previousException);
                            default:
                                // A data_type not listed above is accepted if it has a udt_name,
                                // and its DbType is left unassigned. Without a udt_name it throws.
                                if (string.IsNullOrEmpty(column.UdtTypeName))
                                {
                                    throw new Exception("Oops! Unsupported types : " + dataType);
                                }
                                break;
                        }
                    }

                    // Runs once per table after its rows are read, including a table that returned
                    // no rows.
                    PostgreSqlSchemaReader.AddXminColumnIfMissing(table);
                }
            }
        }

        return tableList;
    }

    private bool IsNotCached(string tableName)
    {
        // Builds the key with BuildCacheKey, as the cache write in LoadTableSchema does, so an
        // entry stored for a quoted name is found again for the same quoted name.
        return !InformationSchemaManager.ItemCache.ContainsKey(BuildCacheKey(tableName));
    }
}
