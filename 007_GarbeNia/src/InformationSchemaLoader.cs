/*
 * Reads PostgreSQL table layouts (column names, ordinals, keys, identity and a numeric type code
 * per column) and keeps them in a shared table cache. GetTableSchema drops names that are already
 * cached unless told otherwise, reads the rest through ReadTableSchemas, indexes each table's
 * columns by name and caches each table under BuildCacheKey. ReadTableSchemas describes all tables
 * with one batched zero-row query, then runs deferred identity lookups and an optional
 * date/interval correction. Any exception there switches to ReadTableSchemasFallback, which
 * queries information_schema once per table. The remaining overrides hand subset work to two
 * executor fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia.Internal;

    /// <summary>
    /// Schema provider for one operation: every query uses CurrentOperation's transaction and retry
    /// helper, and every table read ends up in InformationSchemaManager.TableCache unless the
    /// operation disables caching.
    /// </summary>
    internal class InformationSchemaLoader : PostgreSqlSchemaProvider
    {
        /// <summary>
        /// Returns a single table layout even when several names are passed, though every table
        /// read is indexed and cached. With includeCached false, a name whose cache key is already
        /// present is skipped, so the result can be null when all names are cached. With
        /// includeCached true, cached names are read again and their entries replaced.
        /// </summary>
        internal GarbeNia.Internal.InformationSchema.Table GetTableSchema(bool includeCached, params string[] tableNames)
        {
            // Names are normalized before the cache check so the same key is built here and at the
            // AddOrUpdate below.
            tableNames = tableNames.Select((string name) => UnwrapSubsetName(name)).ToArray();
            if (!includeCached)
            {
                tableNames = tableNames.Where((string name) => !GarbeNia.InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(name))).ToArray();
            }
            if (tableNames.Length == 0)
            {
                // Nothing left to read, so no connection is opened.
                return null;
            }
            Dictionary<string, GarbeNia.Internal.InformationSchema.Table> dictionary = [];
            // The opener is disposed right after reading, before the columns are indexed and
            // cached.
            using (ScalarConnectionOpener connectionOpener = new ScalarConnectionOpener(this.CurrentOperation))
            {
                // Keyed by table name, so two inputs that resolve to the same name make
                // ToDictionary throw.
                dictionary = ReadTableSchemas(connectionOpener, tableNames).ToDictionary<GarbeNia.Internal.InformationSchema.Table, string>((GarbeNia.Internal.InformationSchema.Table a) => a.Name);
            }
            foreach (KeyValuePair<string, GarbeNia.Internal.InformationSchema.Table> keyValuePair in dictionary)
            {
                GarbeNia.Internal.InformationSchema.Table value = keyValuePair.Value;
                // The first column with a given name goes into ColumnsByNameInsensitive, and every later column with
                // the same name is recorded in DuplicateNames.
                foreach (GarbeNia.Internal.InformationSchema.Column column in value.Columns)
                {
                    // Every column goes into ColumnsByName with Add, so a name that repeats
                    // exactly throws here.
                    value.ColumnsByName.Add(column.Name, column);
                    if (value.ColumnsByNameInsensitive.ContainsKey(column.Name))
                    {
                        value.DuplicateNames.Add(column.Name);
                    }
                    else
                    {
                        value.ColumnsByNameInsensitive.Add(column.Name, column);
                    }
                }
                // With caching disabled the layout is still built and returned, only not stored.
                if (!this.CurrentOperation.DisableInformationSchemaCache)
                {
                    string key = BuildCacheKey(value.Name);
                    // The update delegate ignores the existing entry, so a fresh read always wins
                    // over what was cached.
                    GarbeNia.InformationSchemaManager.TableCache.AddOrUpdate(key, value, (string cacheKey, GarbeNia.Internal.InformationSchema.Table existing) => value);
                }
            }
            // Only the first dictionary entry is returned; callers passing several names still get
            // one table back.
            KeyValuePair<string, GarbeNia.Internal.InformationSchema.Table> keyValuePair2 = dictionary.First<KeyValuePair<string, GarbeNia.Internal.InformationSchema.Table>>();
            return keyValuePair2.Value;
        }

        /// <summary>
        /// Builds one Table per name, in the same order as tableNames. The primary path relies on
        /// the provider's schema table; any exception it raises, including an unsupported type, is
        /// caught and passed as the inner exception to ReadTableSchemasFallback. The operation flag
        /// UsePostgreSqlGetInformationSchema2 skips the primary path entirely.
        /// </summary>
        internal List<GarbeNia.Internal.InformationSchema.Table> ReadTableSchemas(ScalarConnectionOpener connectionOpener, params string[] tableNames)
        {
            bool usePostgreSqlGetInformationSchema = this.CurrentOperation.UsePostgreSqlGetInformationSchema2;
            Exception exception = null;
            if (!usePostgreSqlGetInformationSchema)
            {
                try
                {
                    List<GarbeNia.Internal.InformationSchema.Table> result = new List<GarbeNia.Internal.InformationSchema.Table>();
                    string prefix = "";
                    // LIMIT 0 returns no rows but still yields column metadata for each statement.
                    // For names "a" and "b" the batch is two statements, giving two result sets
                    // read in turn below.
                    string text = "SELECT * FROM {0} LIMIT 0;" + Environment.NewLine;
                    string commandText = string.Concat(new string[]
                    {
                        prefix,
                        string.Join(Environment.NewLine, tableNames.Select((string l) => text.Replace("{0}", l)))
                    });
                    using (DbCommand dbCommand = connectionOpener.Connection.CreateCommand())
                    {
                        dbCommand.Transaction = this.CurrentOperation.Transaction;
                        dbCommand.CommandText = commandText;
                        List<string> dateTimeColumnNames = new List<string>();
                        string baseTableName = "";
                        string baseSchemaName = "";
                        bool resolveDateTypes = true;
                        List<Action> identityLookups = new List<Action>();
                        // KeyInfo asks the provider for key and base-table columns such as IsKey,
                        // BaseSchemaName and BaseTableName, which are read from each schema row.
                        using (DbDataReader dbDataReader = this.ExecuteReaderWithRetry(dbCommand, CommandBehavior.KeyInfo, this.CurrentOperation, 0))
                        {
                            do
                            {
                                // One schema table per result set; each schema row describes one
                                // column of that table.
                                DataTable schemaTable = CoreExtensions.GetSchemaTable_Core(dbDataReader);
                                GarbeNia.Internal.InformationSchema.Table table = new GarbeNia.Internal.InformationSchema.Table
                                {
                                    Name = tableNames[result.Count]
                                };
                                result.Add(table);
                                foreach (object obj in schemaTable.Rows)
                                {
                                    DataRow dataRow = (DataRow)obj;
                                    GarbeNia.Internal.InformationSchema.Column column = new GarbeNia.Internal.InformationSchema.Column
                                    {
                                        EscapedName = "\"" + dataRow["ColumnName"] + "\"",
                                        Name = dataRow["ColumnName"].ToString(),
                                        Ordinal = Convert.ToInt32(dataRow["ColumnOrdinal"]),
                                        Size = Convert.ToInt32(dataRow["ColumnSize"]),
                                        IsPrimaryKey = Convert.ToBoolean(dataRow["IsKey"]),
                                        IsIdentity = Convert.ToBoolean(dataRow["IsAutoIncrement"]),
                                        DataTypeName = (schemaTable.Columns.Contains("DataTypeName") ? dataRow["DataTypeName"].ToString() : "")
                                    };
                                    // Overwritten on every row, so after the loop these hold the
                                    // base schema and table of the last column read; the identity
                                    // and date queries below use these values.
                                    baseSchemaName = dataRow["BaseSchemaName"].ToString();
                                    baseTableName = dataRow["BaseTableName"].ToString();
                                    // The .NET type name is lowered with the invariant culture, so
                                    // "System.Guid" becomes "system.guid" and matches the cases
                                    // below.
                                    string dataType = CoreExtensions.ToLower_InvariantCulture_Core(dataRow["DataType"].ToString());
                                    switch (dataType)
                                    {
                                        case "system.guid":
                                            column.DbType = 2950;
                                            break;
                                        case "system.char":
                                            column.DbType = 1042;
                                            break;
                                        case "system.byte[]":
                                            column.DbType = 17;
                                            break;
                                        case "system.double":
                                            column.DbType = 701;
                                            break;
                                        case "system.single":
                                            column.DbType = 700;
                                            break;
                                        case "system.string":
                                        case "character varying":
                                            // A string column is split further by DataTypeName:
                                            // jsonb and json get their own codes, anything else
                                            // gets the text code.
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
                                        case "system.boolean":
                                            column.DbType = 16;
                                            break;
                                        case "system.decimal":
                                            column.DbType = 1700;
                                            break;
                                        case "system.datetime":
                                            // A provider-specific date type already identifies the
                                            // column, so the later information_schema lookup is
                                            // turned off for the whole call.
                                            if (dataRow["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlDate")
                                            {
                                                resolveDateTypes = false;
                                                column.DbType = 1082;
                                            }
                                            else if (schemaTable.Columns.Contains("DataTypeName")
                                                && (dataRow["DataTypeName"].ToString() == "timestamptz" || dataRow["DataTypeName"].ToString() == "timestamp with time zone"))
                                            {
                                                column.DbType = 1184;
                                            }
                                            else
                                            {
                                                // A DateTime column not yet identified gets the
                                                // timestamp code provisionally and is queued so the
                                                // later information_schema query can change it to a
                                                // date.
                                                dateTimeColumnNames.Add(column.Name);
                                                column.DbType = 1114;
                                            }
                                            break;
                                        case "system.timespan":
                                            if (dataRow["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlTimeSpan")
                                            {
                                                // As with dates, a provider-specific interval type
                                                // settles the column and disables the later lookup.
                                                resolveDateTypes = false;
                                                column.DbType = 1186;
                                            }
                                            else
                                            {
                                                // TimeSpan columns default to a time code and are
                                                // queued; the later query can switch them to the
                                                // interval code.
                                                dateTimeColumnNames.Add(column.Name);
                                                column.DbType = 1083;
                                            }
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
                                        case "system.array":
                                            // Thrown here, but the catch below turns it into the
                                            // fallback path.
                                            throw new Exception("Oops! Unsupported types : system.array on DevArt");
                                        default:
                                            throw new Exception("Oops! Unsupported types : " + dataType);
                                    }
                                    // If several columns report auto-increment, the last one seen
                                    // is kept as IdentityColumn.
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
                                // Format slots: {0} is the table name, {1} an optional schema
                                // filter ending in AND, {2} a quoted schema prefix, so
                                // pg_get_serial_sequence receives a quoted "schema"."table" name.
                                // A column counts as identity when a serial sequence is attached
                                // to it.
                                string identityTemplate = "\r\n    SELECT\t \r\n\t    column_name AS \"ColumnName\", \r\n        CASE WHEN pg_get_serial_sequence('{2}\"' || TABLE_NAME || '\"', COLUMN_NAME) IS NOT NULL\r\n        THEN 1 ELSE 0 END AS \"IsIdentity\"\r\n    FROM INFORMATION_SCHEMA.COLUMNS AS A\r\n    WHERE {1} TABLE_NAME = '{0}'\r\n    ";
                                string identityCommandText = string.Format(identityTemplate, new object[]
                                {
                                    EscapeLiteral(baseTableName),
                                    "TABLE_SCHEMA = '" + EscapeLiteral(baseSchemaName) + "' AND ",
                                    "\"" + EscapeLiteral(baseSchemaName) + "\"."
                                });
                                // The lookup is queued rather than run here because the batch
                                // reader is still open on this connection; all queued lookups run
                                // after it is disposed. Each closure captures its own table and
                                // command text.
                                identityLookups.Add(() =>
                                {
                                using (DbCommand identityCommand = connectionOpener.Connection.CreateCommand())
                                {
                                    identityCommand.Transaction = this.CurrentOperation.Transaction;
                                    identityCommand.CommandText = identityCommandText;
                                    using (DbDataReader identityReader = this.ExecuteReaderWithRetry(identityCommand, CommandBehavior.Default, this.CurrentOperation, 0))
                                    {
                                        while (identityReader.Read())
                                        {
                                            // The column is matched by exact name; names reported
                                            // by the query that the table lacks are ignored.
                                            GarbeNia.Internal.InformationSchema.Column identityColumn = table.Columns.Where((GarbeNia.Internal.InformationSchema.Column m) => m.Name == identityReader.GetString(0)).FirstOrDefault<GarbeNia.Internal.InformationSchema.Column>();
                                            int isIdentity = identityReader.GetInt32(1);
                                            // A later match replaces an earlier one in IdentityColumn, so the
                                            // table keeps only the last identity column reported.
                                            if (identityColumn != null && isIdentity == 1)
                                            {
                                                identityColumn.IsIdentity = true;
                                                table.IdentityColumn = identityColumn;
                                            }
                                        }
                                    }
                                }
                                });
                            }
                            while (dbDataReader.NextResult());
                        }
                        // Runs each table's identity query in the order the tables were read,
                        // after the batch reader is closed.
                        foreach (Action identityLookup in identityLookups)
                        {
                            identityLookup();
                        }
                        // Skipped when nothing was queued or when a provider-specific date or
                        // interval type was seen anywhere in the batch.
                        if (resolveDateTypes && dateTimeColumnNames.Count > 0)
                        {
                            // Corrections go only to the last table, using the base names captured
                            // from its last schema row.
                            GarbeNia.Internal.InformationSchema.Table lastTable = result.Last<GarbeNia.Internal.InformationSchema.Table>();
                            string dataTypeCommandText = string.Format("\r\n    SELECT column_name, data_type FROM Information_Schema.Columns \r\n    WHERE table_schema = '{0}'\r\n    AND  table_name = '{1}'\r\n    ORDER BY data_type\r\n    ", EscapeLiteral(baseSchemaName), EscapeLiteral(baseTableName));
                            // The batch command object is reused for a single information_schema
                            // query.
                            dbCommand.CommandText = dataTypeCommandText;
                            Dictionary<string, string> dataTypes = new Dictionary<string, string>();
                            using (DbDataReader dataTypeReader = this.ExecuteReaderWithRetry(dbCommand, CommandBehavior.Default, this.CurrentOperation, 0))
                            {
                                while (dataTypeReader.Read())
                                {
                                    // Add throws on a repeated column name, and the catch then
                                    // switches to the fallback.
                                    dataTypes.Add(dataTypeReader.GetString(0), dataTypeReader.GetString(1));
                                }
                            }
                            foreach (string columnName in dateTimeColumnNames)
                            {
                                // Indexing throws when a queued name is not in the queried table,
                                // which also ends in the fallback path.
                                string columnDataType = dataTypes[columnName];
                                // For example, a column queued with the timestamp code becomes the
                                // date code when information_schema reports "date"; other reported
                                // types keep the provisional code.
                                if (columnDataType == "date")
                                {
                                    lastTable.Columns.Find((GarbeNia.Internal.InformationSchema.Column m) => m.Name == columnName).DbType = 1082;
                                }
                                else if (columnDataType == "interval")
                                {
                                    lastTable.Columns.Find((GarbeNia.Internal.InformationSchema.Column m) => m.Name == columnName).DbType = 1186;
                                }
                            }
                        }
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    // Records the failure so the fallback can attach it as an inner exception.
                    usePostgreSqlGetInformationSchema = true;
                    exception = ex;
                }
            }
            if (usePostgreSqlGetInformationSchema)
            {
                return this.ReadTableSchemasFallback(connectionOpener, exception, tableNames);
            }
            throw new Exception("Oops! not possible exception.");
        }

        /// <summary>
        /// Builds layouts from information_schema, one query per table. Key detection matches on
        /// table_schema, table_name and column_name.
        /// </summary>
        internal List<GarbeNia.Internal.InformationSchema.Table> ReadTableSchemasFallback(ScalarConnectionOpener connectionOpener, Exception innerException, params string[] tableNames)
        {
            List<GarbeNia.Internal.InformationSchema.Table> list = [];
            // Format slots match the identity template: {0} table name, {1} optional schema
            // filter, {2} quoted schema prefix. IsKey is 1 when the column appears in a PRIMARY
            // KEY constraint of the same schema and table.
            string template = "\r\nSELECT\t\r\n\ttable_schema AS \"BaseSchemaName\",\r\n\ttable_name AS \"BaseTableName\",\r\n\tcolumn_name AS \"ColumnName\",\r\n\tdata_type AS \"DateType\",\r\n\tordinal_position AS \"Ordinal\",\r\n    udt_name AS \"UdtName\",\r\n\tCASE WHEN EXISTS (\r\n\t\tSELECT 1 FROM\r\n\t\tINFORMATION_SCHEMA.TABLE_CONSTRAINTS X \r\n\t\tJOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE AS Y USING (constraint_schema, constraint_name) \r\n\t\tWHERE X.constraint_type = 'PRIMARY KEY' AND X.table_schema = A.table_schema AND X.table_name = A.table_name AND Y.column_name = A.column_name) \r\n\tTHEN 1 ELSE 0 END AS \"IsKey\",\r\n    CASE WHEN pg_get_serial_sequence('{2}\"' || TABLE_NAME || '\"', COLUMN_NAME) IS NOT NULL\r\n    THEN 1 ELSE 0 END AS \"IsIdentity\"\r\nFROM INFORMATION_SCHEMA.COLUMNS AS A\r\nWHERE {1} TABLE_NAME = '{0}'\r\n";
            int index = 0;
            while (index < tableNames.Length)
            {
                string fullName = tableNames[index];
                // Quotes are stripped before splitting, so "\"sales\".\"orders\"" becomes
                // sales.orders, giving schema filter sales and table orders.
                string tableName = fullName.Replace("\"", "");
                string schemaFilter = "";
                string schemaPrefix = "";
                // Only the first two dot-separated parts are used; a name with no dot queries
                // every schema with a matching table name and no schema prefix.
                if (tableName.Contains("."))
                {
                    schemaFilter = "TABLE_SCHEMA = '" + EscapeLiteral(tableName.Split('.', StringSplitOptions.None)[0]) + "' AND ";
                    schemaPrefix = "\"" + EscapeLiteral(tableName.Split('.', StringSplitOptions.None)[0]) + "\".";
                    tableName = tableName.Split('.', StringSplitOptions.None)[1];
                }
                string commandText = string.Format(template, EscapeLiteral(tableName.Replace("\"", "")), schemaFilter, schemaPrefix);
                using (DbCommand dbCommand = connectionOpener.Connection.CreateCommand())
                {
                    dbCommand.Transaction = this.CurrentOperation.Transaction;
                    dbCommand.CommandText = commandText;
                    using (DbDataReader dbDataReader = this.ExecuteReaderWithRetry(dbCommand, CommandBehavior.Default, this.CurrentOperation, 0))
                    {
                        // The table is added even if the query returns no rows; its Name is then
                        // never set.
                        GarbeNia.Internal.InformationSchema.Table table = new GarbeNia.Internal.InformationSchema.Table();
                        list.Add(table);
                        while (dbDataReader.Read())
                        {
                            if (string.IsNullOrEmpty(table.Name))
                            {
                                // Name keeps the caller's original spelling, quotes included, so
                                // cache keys built from it match the input.
                                table.Name = fullName;
                            }
                            GarbeNia.Internal.InformationSchema.Column column = new GarbeNia.Internal.InformationSchema.Column
                            {
                                EscapedName = "\"" + dbDataReader.GetString(dbDataReader.GetOrdinal("ColumnName")) + "\"",
                                Name = dbDataReader.GetString(dbDataReader.GetOrdinal("ColumnName")),
                                Ordinal = dbDataReader.GetInt32(dbDataReader.GetOrdinal("Ordinal")),
                                IsPrimaryKey = (dbDataReader.GetInt32(dbDataReader.GetOrdinal("IsKey")) == 1),
                                IsIdentity = (dbDataReader.GetInt32(dbDataReader.GetOrdinal("IsIdentity")) == 1),
                                UdtTypeName = dbDataReader.GetString(dbDataReader.GetOrdinal("UdtName"))
                            };
                            if (column.IsIdentity)
                            {
                                table.IdentityColumn = column;
                            }
                            if (column.IsPrimaryKey)
                            {
                                table.PrimaryKeys.Add(column);
                            }
                            table.Columns.Add(column);
                            string dataType = dbDataReader.GetString(dbDataReader.GetOrdinal("DateType"));
                            switch (dataType)
                            {
                                case "date":
                                    column.DbType = 1082;
                                    break;
                                case "real":
                                    column.DbType = 700;
                                    break;
                                case "text":
                                    column.DbType = 25;
                                    break;
                                case "uuid":
                                    column.DbType = 2950;
                                    break;
                                case "bytea":
                                    column.DbType = 17;
                                    break;
                                // Array columns always end the read; the inner exception carries
                                // the primary-path failure, if any.
                                case "ARRAY":
                                    string arrayTypeName = "ARRAY ";
                                    if (column.UdtTypeName != null)
                                    {
                                        arrayTypeName += column.UdtTypeName;
                                    }
                                    throw new Exception("Oops! Unsupported types : " + arrayTypeName, innerException);
                                case "bigint":
                                    column.DbType = 20;
                                    break;
                                case "boolean":
                                    column.DbType = 16;
                                    break;
                                case "integer":
                                    column.DbType = 23;
                                    break;
                                case "numeric":
                                    column.DbType = 1700;
                                    break;
                                case "interval":
                                    column.DbType = 1186;
                                    break;
                                case "smallint":
                                    column.DbType = 21;
                                    break;
                                case "character":
                                    column.DbType = 1042;
                                    break;
                                case "double precision":
                                    column.DbType = 701;
                                    break;
                                case "character varying":
                                    column.DbType = 25;
                                    break;
                                case "timestamp with time zone":
                                    column.DbType = 1184;
                                    break;
                                case "timestamp without time zone":
                                    column.DbType = 1114;
                                    break;
                                default:
                                    // An unlisted type is accepted when a UDT name is present,
                                    // leaving DbType at its default; without one it throws.
                                    if (string.IsNullOrEmpty(column.UdtTypeName))
                                    {
                                        throw new Exception("Oops! Unsupported types : " + dataType);
                                    }
                                    break;
                            }
                        }
                        // Called once per table after all its columns have been added.
                        PostgreSqlSchemaProvider.EnsureXminColumn(table);
                    }
                }
                index++;
            }
            return list;
        }

        /// <summary>
        /// Doubles single quotes so a value fits inside a SQL string literal, e.g. O'Brien becomes
        /// O''Brien; null is returned as null.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Passes includeCached false, so it returns null when the operation's target is already
        /// cached.
        /// </summary>
        internal override GarbeNia.Internal.InformationSchema.Table GetSubsetTable()
        {
            return this.GetTableSchema(false, new string[]
            {
                this.CurrentOperation.Context.TargetName
            });
        }

        /// <summary>
        /// Exposes the same SchemaWriter instance that SetSubsetColumns writes through.
        /// </summary>
        internal override BulkExecutor TargetContext
        {
            get
            {
                return this.schemaWriter;
            }
        }

        /// <summary>
        /// Delegates to the GUID table executor with the current operation.
        /// </summary>
        internal override List<BulkContext> GetSubsetColumns()
        {
            return this.guidTableExecutor.Execute(this.CurrentOperation);
        }

        /// <summary>
        /// Hands the list to the shared SchemaWriter.
        /// </summary>
        internal override void SetSubsetColumns(List<BulkContext> i)
        {
            this.schemaWriter.Execute(i);
        }

        private readonly SchemaWriter schemaWriter = new SchemaWriter();

        private readonly GuidTableBulkExecutor guidTableExecutor = new GuidTableBulkExecutor();
    }
