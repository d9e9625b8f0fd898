/*
 * Reads column metadata for one or more PostgreSQL tables, turns it into Table and Column objects,
 * and stores the results in the shared InformationSchemaManager.TableCache. GetTables filters and
 * escapes the requested names and opens a connection. It then calls ReadTableSchemas, which
 * batches one zero-row SELECT per table and reads each result set's schema table. If that path is
 * switched off, or anything in it throws, ReadTableSchemasFallback queries
 * INFORMATION_SCHEMA.COLUMNS one table at a time. The bulk-operation overrides at the end hand
 * work to two executor instances that the class owns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class TableSchemaLoader : PostgreSqlSchemaProvider
{
    /// <summary>
    /// Returns only the first table built, even when several names are passed. It returns null when
    /// every requested name is already cached, or when none are given. disableCache only controls
    /// filtering on the way in; storing into the cache is governed separately by
    /// Operation.DisableInformationSchemaCache.
    /// </summary>
    internal Table GetTables(bool disableCache, params string[] s)
    {
        // Names are escaped before the cache check, so the cache test and the later cache key both
        // work from the escaped form.
        s = s.Select(EscapeValue).ToArray();

        if (!disableCache)
        {
            // With the cache enabled, tables already in InformationSchemaManager.TableCache are
            // dropped, so only unseen tables reach the database.
            s = s.Where(AllowGetTableInformation).ToArray();
        }

        if (s.Length == 0)
            return null;

        var schema = new Dictionary<string, Table>();

        // The connection is disposed before the column dictionaries are built, so all database
        // work happens inside ReadTableSchemas and its helpers.
        using (var connection = new ConnectionInitializer08(Operation))
        {
            // ToDictionary throws if two returned tables share a Name. Passing the same table
            // twice with the cache disabled would do this.
            schema = ReadTableSchemas(connection, s).ToDictionary(i => i.Name);
        }

        foreach (var item in schema)
        {
            Table t = null;
            t = item.Value;

            foreach (var i in t.Columns)
            {
                // Dictionary.Add throws on a repeated column name here, whereas ColumnsByNameInsensitive
                // below records repeats in DuplicateInsensitiveColumnNames instead.
                t.ColumnsByName.Add(i.Name, i);

                if (t.ColumnsByNameInsensitive.ContainsKey(i.Name))
                    t.DuplicateInsensitiveColumnNames.Add(i.Name);
                else
                    t.ColumnsByNameInsensitive.Add(i.Name, i);
            }

            // Cache insertion is keyed through BuildQualifiedTableName, the same helper
            // AllowGetTableInformation uses for lookups, so a later call with the same escaped
            // name finds this entry. AddOrUpdate replaces any entry already stored.
            if (!Operation.DisableInformationSchemaCache)
            {
                string key = BuildQualifiedTableName(t.Name);
                InformationSchemaManager.TableCache.AddOrUpdate(key, t, (a, b) => t);
            }
        }

        // First() on the dictionary yields the table that was added first, which is the first
        // requested name that reached the database.
        return schema.First().Value;
    }

    /// <summary>
    /// Returns one Table per name, in the order of s. The fast path relies on the batched result
    /// sets arriving in that same order. Any exception in the fast path, including an unsupported
    /// type or a lookup failure, is caught and the whole read is redone by the fallback.
    /// </summary>
    internal List<Table> ReadTableSchemas(ConnectionInitializer08 connection, params string[] s)
    {
        if (!Operation.UsePostgreSqlGetInformationSchema2)
        {
            try
            {
                var result = new List<Table>();
                string commandText = "";
                {
                    // Each name becomes "SELECT * FROM name LIMIT 0;" on its own line. The query
                    // returns no rows but still exposes column metadata, which KeyInfo enriches
                    // with key and auto-increment flags.
                    string template = "SELECT * FROM {0} LIMIT 0;" + System.Environment.NewLine;
                    commandText = commandText + string.Join(System.Environment.NewLine, s.Select(i => template.Replace("{0}", i)));
                }

                using (DbCommand command = connection.Connection.CreateCommand())
                {
                    command.Transaction = Operation.Transaction;
                    // Starts true and is cleared as soon as any column is identified as date or
                    // interval by its provider-specific type. The later INFORMATION_SCHEMA recheck
                    // then runs only when no such column was seen anywhere in the batch.
                    bool exactOverflow = true;
                    string BaseSchemaName = "";
                    string BaseTableName = "";
                    // Collects column names whose provisional DbType came from the fallback branch
                    // of the DateTime or TimeSpan cases. These may really be date or interval
                    // columns and are rechecked later.
                    var dateTimeWithTimeZoneName = new List<string>();
                    command.CommandText = commandText;
                    // Identity queries are queued rather than run here. They only execute after
                    // the batch reader below is disposed, so no second command runs while that
                    // reader is still open.
                    var identityLookups = new List<Action>();
                    using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation, 0))
                    {
                        do
                        {
                            DataTable schemaTable = CoreExtensions.GetSchemaTable_Core(reader);
                            // The result-set index pairs each schema table with its name. For
                            // example, the third result set becomes the Table named s[2].
                            var table = new Table() { Name = s[result.Count] };
                            result.Add(table);

                            foreach (System.Data.DataRow row in schemaTable.Rows)
                            {
                                var column = new Column()
                                {
                                    EscapedName = "\"" + row["ColumnName"] + "\"",
                                    Name = row["ColumnName"].ToString(),
                                    Ordinal = System.Convert.ToInt32(row["ColumnOrdinal"]),
                                    Size = System.Convert.ToInt32(row["ColumnSize"]),
                                    IsPrimaryKey = System.Convert.ToBoolean(row["IsKey"]),
                                    IsIdentity = System.Convert.ToBoolean(row["IsAutoIncrement"]),
                                    DataTypeName = schemaTable.Columns.Contains("DataTypeName") ? row["DataTypeName"].ToString() : "",
                                };

                                // These are overwritten on every row. After the loop they hold the
                                // schema and table of the last column in the last result set, and
                                // that is all the recheck query below uses.
                                BaseSchemaName = row["BaseSchemaName"].ToString();
                                BaseTableName = row["BaseTableName"].ToString();

                                // The CLR type name is lower-cased so the switch matches
                                // regardless of casing. The chosen DbType is a numeric code stored
                                // as is on the Column.
                                string t = CoreExtensions.ToLower_InvariantCulture_Core(row["DataType"].ToString());

                                switch (t)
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
                                        // A provider-specific NpgsqlDate is taken as exact. A
                                        // DataTypeName of timestamptz or "timestamp with time
                                        // zone" selects the time-zone code. Anything else gets a
                                        // provisional code and is queued for the recheck.
                                        if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlDate")
                                        {
                                            exactOverflow = false;
                                            column.DbType = 1082;
                                        }
                                        else if (schemaTable.Columns.Contains("DataTypeName")
                                            && (row["DataTypeName"].ToString() == "timestamptz" || row["DataTypeName"].ToString() == "timestamp with time zone"))
                                        {
                                            column.DbType = 1184;
                                        }
                                        else
                                        {
                                            dateTimeWithTimeZoneName.Add(column.Name);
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
                                        // String columns default to one code; jsonb and json are
                                        // told apart only through DataTypeName. DataTypeName is
                                        // empty when the schema table lacks that column, and then
                                        // the default applies.
                                        if (column.DataTypeName == "jsonb")
                                        {
                                            column.DbType = 3802; //jsonb
                                        }
                                        else if (column.DataTypeName == "json")
                                        {
                                            column.DbType = 114; // json
                                        }
                                        else
                                        {
                                            column.DbType = 25;
                                        }
                                        break;

                                    case "system.timespan":
                                        // Mirrors the DateTime case. An NpgsqlTimeSpan provider
                                        // type is exact, and any other TimeSpan gets a provisional
                                        // code plus a recheck entry.
                                        if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlTimeSpan")
                                        {
                                            exactOverflow = false;
                                            column.DbType = 1186;
                                        }
                                        else
                                        {
                                            dateTimeWithTimeZoneName.Add(column.Name);
                                            column.DbType = 1083;
                                        }
                                        break;

                                    case "system.array":
                                        throw new Exception("Oops! Unsupported types : system.array on DevArt");

                                    // Any CLR type not listed aborts this path, and the outer
                                    // catch then hands the read to the fallback.
                                    default:
                                        throw new Exception("Oops! Unsupported types : " + t);
                                }

                                // When several columns report auto-increment, the last one read
                                // becomes IdentityColumn.
                                if (column.IsIdentity)
                                {
                                    table.IdentityColumn = column;
                                }

                                if (column.IsPrimaryKey)
                                {
                                    table.PrimaryKeys.Add(column);
                                }

                                table.Columns.Add(column);
                            }

                            // Single quotes are doubled so the schema and table names can sit
                            // inside SQL string literals. The schema also appears in the
                            // pg_get_serial_sequence argument, for example '"public"."' ||
                            // TABLE_NAME || '"'.
                            string escapedSchemaName = BaseSchemaName.Replace("'", "''");
                            string commandText4 = string.Format(
                                "\r\n    SELECT\t \r\n\t    column_name AS \"ColumnName\", \r\n        CASE WHEN pg_get_serial_sequence('{2}\"' || TABLE_NAME || '\"', COLUMN_NAME) IS NOT NULL\r\n        THEN 1 ELSE 0 END AS \"IsIdentity\"\r\n    FROM INFORMATION_SCHEMA.COLUMNS AS A\r\n    WHERE {1} TABLE_NAME = '{0}'\r\n    ",
                                BaseTableName.Replace("'", "''"),
                                "TABLE_SCHEMA = '" + escapedSchemaName + "' AND ",
                                "\"" + escapedSchemaName + "\".");

                            // The closure captures this result set's table and query text. Each
                            // table therefore gets its own identity lookup even though the reader
                            // moves on.
                            identityLookups.Add(() =>
                            {
                            using (DbCommand command2 = connection.Connection.CreateCommand())
                            {
                                command2.CommandText = commandText4;
                                using (var reader2 = ExecuteReaderWithRetry(command2, CommandBehavior.Default, Operation, 0))
                                {
                                    while (reader2.Read())
                                    {
                                        // Matching is by exact, case-sensitive name. The lookup
                                        // can only set IsIdentity to true, never clear a flag
                                        // already set from KeyInfo.
                                        var col = table.Columns.Where(i => i.Name == reader2.GetString(0)).FirstOrDefault();
                                        int isIdebtity = reader2.GetInt32(1);
                                        if (col != null && isIdebtity == 1)
                                        {
                                            col.IsIdentity = true;
                                            table.IdentityColumn = col;
                                        }
                                    }
                                }
                            }
                            });

                        } while (reader.NextResult());
                    }

                    // Runs the queued identity queries in result-set order, now that the batch
                    // reader is closed.
                    foreach (var identityLookup in identityLookups)
                    {
                        identityLookup();
                    }

                    // The recheck reads every column of the last table's schema and name and maps
                    // each to its data_type.
                    if (exactOverflow && dateTimeWithTimeZoneName.Count > 0)
                    {
                        // Corrections apply only to the last table in result. Names collected from
                        // earlier tables are looked up against the last table's columns.
                        var last = result.Last();
                        string commandText2 = string.Format(
                            "\r\n    SELECT column_name, data_type FROM Information_Schema.Columns \r\n    WHERE table_schema = '{0}'\r\n    AND  table_name = '{1}'\r\n    ORDER BY data_type\r\n    ",
                            BaseSchemaName.Replace("'", "''"),
                            BaseTableName.Replace("'", "''"));
                        command.CommandText = commandText2;

                        var dateTimeWithTimeZone = new Dictionary<string, string>();
                        using (var reader3 = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation, 0))
                        {
                            while (reader3.Read())
                            {
                                dateTimeWithTimeZone.Add(reader3.GetString(0), reader3.GetString(1));
                            }
                        }

                        foreach (var colName in dateTimeWithTimeZoneName)
                        {
                            // The indexer throws when a queued name is missing from the query
                            // result. The outer catch turns that into a fallback read. A data_type
                            // of "date" or "interval" replaces the provisional code; other values
                            // keep it.
                            var check = dateTimeWithTimeZone[colName];
                            if (check == "date")
                                last.Columns.Find(i => i.Name == colName).DbType = 1082;
                            else if (check == "interval")
                                last.Columns.Find(i => i.Name == colName).DbType = 1186;
                        }
                    }
                }

                return result;
            }
            catch (Exception ex1)
            {
                // The original exception travels into the fallback and becomes the inner exception
                // of an unsupported-array error.
                return ReadTableSchemasFallback(connection, ex1, s);
            }
        }
        else
        {
            // With UsePostgreSqlGetInformationSchema2 set, the batched path is skipped entirely
            // and ex is null.
            return ReadTableSchemasFallback(connection, null, s);
        }
    }

    /// <summary>
    /// Issues one INFORMATION_SCHEMA query per name and maps data_type strings to the same DbType
    /// codes as the fast path. IsKey comes from a PRIMARY KEY constraint join, and IsIdentity from
    /// pg_get_serial_sequence. Each name yields a Table in result, even when the query returns no
    /// rows.
    /// </summary>
    internal List<Table> ReadTableSchemasFallback(ConnectionInitializer08 connection, Exception ex, params string[] s)
    {
        Table t = null;
        string s2 = null;
        string s3 = null;
        string s4 = null;
        List<Table> result = new List<Table>();

        // Format slots: {0} is the bare table name, {1} the schema filter clause, and {2} the
        // quoted schema prefix used inside pg_get_serial_sequence.
        string commandText = "\r\nSELECT\t\r\n\ttable_schema AS \"BaseSchemaName\",\r\n\ttable_name AS \"BaseTableName\",\r\n\tcolumn_name AS \"ColumnName\",\r\n\tdata_type AS \"DateType\",\r\n\tordinal_position AS \"Ordinal\",\r\n    udt_name AS \"UdtName\",\r\n\tCASE WHEN EXISTS (\r\n\t\tSELECT 1 FROM\r\n\t\tINFORMATION_SCHEMA.TABLE_CONSTRAINTS X \r\n\t\tJOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE AS Y USING (constraint_schema, constraint_name) \r\n\t\tWHERE X.constraint_type = 'PRIMARY KEY' AND X.table_schema = A.table_schema AND X.table_name = A.table_name AND Y.column_name = A.column_name) \r\n\tTHEN 1 ELSE 0 END AS \"IsKey\",\r\n    CASE WHEN pg_get_serial_sequence('{2}\"' || TABLE_NAME || '\"', COLUMN_NAME) IS NOT NULL\r\n    THEN 1 ELSE 0 END AS \"IsIdentity\"\r\nFROM INFORMATION_SCHEMA.COLUMNS AS A\r\nWHERE {1} TABLE_NAME = '{0}'\r\n";

        foreach (string tableName in s)
        {
            // Double quotes are stripped before splitting. For example, "\"public\".\"Orders\""
            // becomes public.Orders, then schema public with the filter TABLE_SCHEMA = 'public'
            // AND, the prefix "public"., and table Orders. Only the first two dot-separated parts
            // are used.
            s4 = tableName.Replace("\"", "");
            // An unqualified name keeps only the table the search path finds, as the query itself would.
            s2 = "to_regclass(quote_ident(TABLE_SCHEMA) || '.' || quote_ident(TABLE_NAME)) = to_regclass(quote_ident(TABLE_NAME)) AND ";
            s3 = "";

            if (s4.Contains("."))
            {
                string schemaName = s4.Split('.')[0].Replace("'", "''");
                s2 = "TABLE_SCHEMA = '" + schemaName + "' AND ";
                s3 = $"\"{schemaName}\".";
                s4 = s4.Split('.')[1];
            }

            string commandText2 = string.Format(commandText, s4.Replace("\"", "").Replace("'", "''"), s2, s3);
            // The command is disposed in the finally block, whether the read succeeds or throws.
            var command = connection.Connection.CreateCommand();
            try
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = commandText2;
                using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation, 0))
                {
                    // The Table is added before any rows are read. A name with no matching columns
                    // therefore still produces a Table, but its Name stays unset.
                    t = new Table();
                    result.Add(t);
                    while (reader.Read())
                    {
                        // Name is copied from the caller's string, quotes included, so it matches
                        // the name the fast path would have used.
                        if (string.IsNullOrEmpty(t.Name))
                        {
                            t.Name = tableName;
                        }
                        var column = new Column()
                        {
                            EscapedName = "\"" + reader.GetString(reader.GetOrdinal("ColumnName")) + "\"",
                            Name = reader.GetString(reader.GetOrdinal("ColumnName")),
                            Ordinal = reader.GetInt32(reader.GetOrdinal("Ordinal")),
                            IsPrimaryKey = reader.GetInt32(reader.GetOrdinal("IsKey")) == 1,
                            IsIdentity = reader.GetInt32(reader.GetOrdinal("IsIdentity")) == 1,
                            UdtTypeName = reader.GetString(reader.GetOrdinal("UdtName")),
                        };

                        string datetype = reader.GetString(reader.GetOrdinal("DateType"));

                        switch (datetype)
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

                            case "system.char":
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

                            // Array columns always fail, with the udt_name appended when present.
                            // ex is attached so the fast-path failure is not lost.
                            case "ARRAY":
                                {
                                    string str2 = "ARRAY ";
                                    if (column.UdtTypeName != null)
                                    {
                                        str2 += column.UdtTypeName;
                                    }

                                    throw new Exception("Oops! Unsupported types : " + str2, ex);
                                }

                            // An unrecognised data_type is tolerated when udt_name is non-empty;
                            // the column is kept with its DbType unset. It throws only when
                            // udt_name is empty.
                            default:
                                if (string.IsNullOrEmpty(column.UdtTypeName))
                                    throw new Exception("Oops! Unsupported types : " + datetype);
                                break;
                        }

                        if (column.IsIdentity)
                        {
                            t.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                        {
                            t.PrimaryKeys.Add(column);
                        }

                        // result.Last() is the same object as t here, because t was the most
                        // recent addition.
                        result.Last().Columns.Add(column);
                    }

                    // Called once per table after all its columns are added, including for a table
                    // whose query returned no rows.
                    EnsureXminColumn(t, null);
                }
            }
            finally
            {
                if (command != null)
                    ((IDisposable)command).Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Loads the operation's own table with caching enabled. It returns null if that table is
    /// already in the cache.
    /// </summary>
    internal override Table GetTable()
    {
        return GetTables(false, new string[] { Operation.Context.TableName });
    }

    /// <summary>
    /// The instance exposed here is the same one RunBatches uses, so callers and RunBatches share
    /// its state.
    /// </summary>
    internal override BulkExecutor4 BatchExecutor => bulkExecutor;
    readonly BulkOperationExecutor2 bulkExecutor = new BulkOperationExecutor2();
    /// <summary>
    /// Batch planning is delegated entirely to guidTableOperation, which works from the current
    /// Operation.
    /// </summary>
    internal override List<BulkBatch> PlanBatches()
    {
        return guidTableOperation.Execute(Operation);
    }

    readonly GuidTableBulkOperation guidTableOperation = new GuidTableBulkOperation();
    internal override void RunBatches(List<BulkBatch> batches)
    {
        bulkExecutor.Execute(batches);
    }

    /// <summary>
    /// Used only as the cache filter in GetTables. It returns true when no cache entry exists under
    /// the qualified form of the escaped name.
    /// </summary>
    private bool AllowGetTableInformation(string i)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(BuildQualifiedTableName(i));
    }
}
