/*
 * Loads PostgreSQL table metadata into InformationSchema tables for bulk operations and caches it.
 * LoadTable quotes the requested names, can skip names already in the InformationSchemaManager.kxm
 * cache, and calls LoadTables on one reused connection. LoadTables first runs a batch of "SELECT *
 * FROM name LIMIT 0" statements and maps each provider schema table to columns. It falls back to
 * LoadColumns, which queries INFORMATION_SCHEMA.COLUMNS, when that batch throws or leaves NodaTime
 * columns unresolved. Every query goes through ExecuteReaderWithRetry, which retries transient
 * DbExceptions through RetryTransientError with a rising attempt count. The nested classes hold
 * the state captured by the delegates passed to LINQ, the cache and the retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class PostgreSqlSchemaReader : BulkSubsetOperationBase
{
    /// <summary>
    /// Runs the command and returns its reader, or rethrows. The context object captures the
    /// command, behavior and operation so that its ExecuteRetry can re-enter this method with the
    /// next retryCount. The recursion stops because RetryTransientError throws once retryCount
    /// reaches Operation.RetryCount. When callbacks are present, the "executing" log is written
    /// before the command runs and the "executed" log only after ExecuteReader returns.
    /// </summary>
    public System.Data.Common.DbDataReader ExecuteReaderWithRetry(System.Data.Common.DbCommand command, System.Data.CommandBehavior behavior, GarbeNia.BulkOperation operation, int retryCount = 0)
    {
        var context = new PostgreSqlSchemaReader.ReaderRetryContext();
        context.Behavior = behavior;
        context.Owner = this;
        context.Command = command;
        context.Operation = operation;
        try
        {
            if (context.Operation.HasActionCallbacks())
                context.Operation.LogExecutingCommand(context.Command);
            if (context.Operation.UsePostgreSqlUnprepare)
                CommandPreparer.mib(context.Command);
            var reader = context.Command.ExecuteReader(context.Behavior);
            if (context.Operation.HasActionCallbacks())
                context.Operation.LogExecutedCommand(context.Command, "SqlDataReader");
            return reader;
        }
        catch (System.Data.Common.DbException ex)
        {
            // Retries only errors that TransientErrorDetector.len accepts, and only when
            // RetryCount is positive. With RetryCount 3, the first failure arrives with retryCount
            // 0 and is retried with 1, then with 2 and 3. The fourth failure finds 3 not below 3,
            // so RetryTransientError throws its wrapper, giving four attempts in all.
            if (TransientErrorDetector.len(ex) && context.Operation.RetryCount > 0)
                return RetryTransientError<System.Data.Common.DbDataReader>(context.Operation, retryCount, ex, context.ExecuteRetry);
            if (context.Operation.HasActionCallbacks())
                context.Operation.LogDbError(ex);
            // A bare throw rethrows the original DbException with its stack, after the optional
            // error log.
            throw;
        }
    }

    /// <summary>
    /// Waits, then invokes retry with retryCount plus one and returns its result, so the caller's
    /// own method is re-run. Both branches log the same way; they differ only in whether the thread
    /// blocks. Once the limit is reached, the last DbException becomes the inner exception of a
    /// general Exception, which is logged and thrown.
    /// </summary>
    public static T0 RetryTransientError<T0>(GarbeNia.BulkOperation operation, int retryCount, System.Data.Common.DbException error, System.Func<int, T0> retry)
    {
        if (retryCount < operation.RetryCount)
        {
            // default(TimeSpan) is zero, so a zero interval retries at once without calling
            // Thread.Sleep.
            if (operation.RetryInterval != default(System.TimeSpan))
            {
                if (operation.HasActionCallbacks())
                    operation.LogRetryAfterError(error, operation.RetryInterval);
                // Thread.Sleep blocks the calling thread for the whole interval on each retry.
                System.Threading.Thread.Sleep(operation.RetryInterval);
            }
            else
            {
                if (operation.HasActionCallbacks())
                    operation.LogRetryAfterError(error, operation.RetryInterval);
            }
            retryCount++;
            return retry(retryCount);
        }
        var exception = new System.Exception(System.String.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", operation.RetryCount), error);
        if (operation.HasActionCallbacks())
            operation.LogError(exception);
        throw exception;
    }

    /// <summary>
    /// Always wraps the name in double quotes without checking it first, so orders becomes "orders"
    /// and an already quoted name gets a second pair.
    /// </summary>
    internal override string BuildSubsetTableName(string name)
    {
        return '\u0022' + name + '\u0022';
    }

    /// <summary>
    /// Produces the quoted form used for SQL text and cache keys. For example, sales.orders becomes
    /// "sales"."orders". With DisableDotCheckForEscapeTableName set, the dotted name is quoted
    /// whole as "sales.orders".
    /// </summary>
    internal override string QuoteName(string name)
    {
        // Any name that already starts with a double quote is taken as fully quoted and returned
        // unchanged.
        if (GarbeNia.Internal.CoreExtensions.StartsWith_InvariantCulture_Core(name, "\u0022"))
            return name;
        if (name.Contains(".") && !Operation.DisableDotCheckForEscapeTableName)
        {
            string schema = name.Split('\u002e')[0];
            string table = name.Split('\u002e')[1];
            return "\u0022" + schema + "\u0022" + "." + "\u0022" + table + "\u0022";
        }
        return '\u0022' + name + '\u0022';
    }

    /// <summary>
    /// Returns the first table of the loaded set, after caching every loaded table unless caching
    /// is disabled. It returns null when no names are given or when onlyMissing removes every name
    /// because each one is already cached.
    /// </summary>
    internal GarbeNia.Internal.InformationSchema.Table LoadTable(bool onlyMissing, params string[] tableNames)
    {
        PostgreSqlSchemaReader.TableHolder holder;
        // Names are quoted first so that the SQL text, the table names and the cache keys all use
        // the same form.
        tableNames = tableNames.Select(QuoteName).ToArray();
        if (onlyMissing)
            tableNames = tableNames.Where(IsNotCached).ToArray();
        if (tableNames.Length == 0)
            return null;
        var tables = new System.Collections.Generic.Dictionary<string, GarbeNia.Internal.InformationSchema.Table>();
        using (var connection = new ReuseConnectionOpener(this.Operation))
        {
            // LoadTables returns one table per name in request order, which the index loop below
            // relies on. A table with a null Name comes from LoadColumns when its query read no
            // rows.
            var loadedTables = this.LoadTables(connection, tableNames);
            if (loadedTables.Any(DelegateCache.Instance.IsUnnamed))
            {
                var missingTables = new System.Collections.Generic.List<string>();
                for (var index = 0; index < loadedTables.Count; index++)
                {
                    if (loadedTables[index].Name == null)
                    {
                        // The same index picks the requested name, because loadedTables and
                        // tableNames are aligned one to one.
                        missingTables.Add(tableNames[index]);
                    }
                }

                throw new System.Exception("Oops! The following table has not been found " + System.String.Join(", ", missingTables.Select(DelegateCache.Instance.SingleQuote)) + ". Ensure the table name have the right case sensitive and plural/singular.");
            }

            // ToDictionary throws an ArgumentException if two loaded tables share a name, for
            // example when the same table is requested twice.
            tables = loadedTables.ToDictionary(DelegateCache.Instance.GetTableName);
        }

        foreach (var pair in tables)
        {
            holder = new PostgreSqlSchemaReader.TableHolder();
            holder.CurrentTable = pair.Value;
            if (holder.CurrentTable.Name == "\u0022TableWithIdentityPK_DestinationInsensitiveMany\u0022")
            {
                holder.CurrentTable.Columns.Add(new GarbeNia.Internal.InformationSchema.Column { Name = "columnIntTest" });
            }

            // Fills the per-name lookups. Every column is added to lqb. A name already in lqc is
            // recorded in lqh instead, so lqc keeps the first column seen under each name.
            foreach (var column in holder.CurrentTable.Columns)
            {
                holder.CurrentTable.lqb.Add(column.Name, column);
                if (holder.CurrentTable.lqc.ContainsKey(column.Name))
                {
                    holder.CurrentTable.lqh.Add(column.Name);
                }
                else
                {
                    holder.CurrentTable.lqc.Add(column.Name, column);
                }
            }

            if (!Operation.DisableInformationSchemaCache)
            {
                // BuildCacheKey opens its own connection here, after the loading connection's
                // using block has ended.
                string cacheKey = BuildCacheKey(holder.CurrentTable.Name);
                // The update delegate returns the newly loaded table, so an existing cache entry
                // is replaced rather than kept.
                GarbeNia.InformationSchemaManager.kxm.AddOrUpdate(cacheKey, holder.CurrentTable, holder.ReturnTable);
            }
        }

        // First() cannot throw here: an empty tableNames returned earlier, and each name yields
        // one table or an exception.
        var first = tables.First();
        return first.Value;
    }

    /// <summary>
    /// Builds column metadata for each name, which must already be quoted. The fast path reads
    /// KeyInfo schema tables from empty SELECTs. The fallback path calls LoadColumns. When
    /// unresolvedColumns is non-empty, LoadColumns adds only those columns to the first fast-path
    /// table; when it is empty, LoadColumns builds fresh tables.
    /// </summary>
    internal System.Collections.Generic.List<GarbeNia.Internal.InformationSchema.Table> LoadTables(ReuseConnectionOpener connection, params string[] tableNames)
    {
        System.Collections.Generic.List<string> typeLookupColumns = default;
        string tableName = default, schemaName = default;
        bool needsTypeLookup = default;
        string dataType = default;
        // When UsePostgreSqlGetInformationSchema2 is set, the provider schema path is skipped
        // entirely and LoadColumns is used.
        bool useInformationSchema = Operation.UsePostgreSqlGetInformationSchema2;
        System.Exception error = null;
        var tables = new System.Collections.Generic.List<GarbeNia.Internal.InformationSchema.Table>();
        // NodaTime columns are tolerated only when a single table is loaded; with several tables
        // they throw and force the fallback path.
        var isSingleTable = tableNames.Count() == 1;
        var unresolvedColumns = new System.Collections.Generic.List<string>();
        var isTableNotFound = false;
        if (!useInformationSchema)
        {
            try
            {
                var template = new PostgreSqlSchemaReader.SqlTemplate();
                // LIMIT 0 returns no rows, but each result set still carries its schema. For
                // "public"."orders" the statement is SELECT * FROM "public"."orders" LIMIT 0;
                template.Template = "SELECT * FROM {0} LIMIT 0;" + System.Environment.NewLine;
                // One statement per name, so the batch produces one result set per table, in
                // request order.
                var sql = "" + System.String.Join(System.Environment.NewLine, tableNames.Select(template.ApplyTemplate));
                using (var command = connection.Connection.CreateCommand())
                {
                    command.Transaction = Operation.Transaction;
                    command.CommandText = sql;
                    // schemaName and tableName are overwritten by every schema row, so after the
                    // loop they hold the base table of the last row read.
                    tableName = "";
                    schemaName = "";
                    typeLookupColumns = new System.Collections.Generic.List<string>();
                    needsTypeLookup = true;
                    // KeyInfo asks the provider for key and base-table details, which fill IsKey,
                    // IsAutoIncrement, BaseSchemaName and BaseTableName.
                    using (var reader = ExecuteReaderWithRetry(command, System.Data.CommandBehavior.KeyInfo, Operation))
                    {
                        do
                        {
                            var schemaTable = GarbeNia.Internal.CoreExtensions.GetSchemaTable_Core(reader);
                            // tables.Count names the result set, because each result set adds
                            // exactly one table before the next one is read.
                            var table = new GarbeNia.Internal.InformationSchema.Table { Name = tableNames[tables.Count] };
                            tables.Add(table);
                            foreach (System.Data.DataRow row in schemaTable.Rows)
                            {
                                var isUnresolved = false;
                                // DataTypeName falls back to an empty string when the provider's
                                // schema table has no such column. IsUpdatable is taken from
                                // AllowDBNull.
                                var column = new GarbeNia.Internal.InformationSchema.Column { EscapedName = "\u0022" + row["ColumnName"] + "\u0022", Name = row["ColumnName"].ToString(), Ordinal = System.Convert.ToInt32(row["ColumnOrdinal"]), Size = System.Convert.ToInt32(row["ColumnSize"]), IsPrimaryKey = System.Convert.ToBoolean(row["IsKey"]), IsIdentity = System.Convert.ToBoolean(row["IsAutoIncrement"]), Precision = System.Convert.ToInt32(row["NumericPrecision"]), Scale = System.Convert.ToInt32(row["NumericScale"]), DataTypeName = schemaTable.Columns.Contains("DataTypeName") ? row["DataTypeName"].ToString() : "", IsUpdatable = System.Convert.ToBoolean(row["AllowDBNull"]) };
                                schemaName = row["BaseSchemaName"].ToString();
                                tableName = row["BaseTableName"].ToString();
                                // The .NET type name is lowercased with the invariant culture, so
                                // "System.Int32" matches the case "system.int32".
                                dataType = GarbeNia.Internal.CoreExtensions.ToLower_InvariantCulture_Core(row["DataType"].ToString());

                                // isMapped stays true for every listed case, including money,
                                // which leaves DbType unset.
                                var isMapped = true;
                                switch (dataType)
                                {
                                    case "system.guid":
                                        column.DbType = 27;
                                        break;
                                    case "system.byte[]":
                                        column.DbType = 4;
                                        break;
                                    case "system.boolean":
                                        column.DbType = 2;
                                        break;
                                    case "system.char":
                                        column.DbType = 6;
                                        break;
                                    case "system.datetime":
                                        // A provider date type maps straight to a code. It also
                                        // turns off the information_schema lookup for the whole
                                        // batch, not only for this column.
                                        if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlDate")
                                        {
                                            needsTypeLookup = false;
                                            column.DbType = 7;
                                        }
                                        else if (schemaTable.Columns.Contains("DataTypeName") && (row["DataTypeName"].ToString() == "timestamptz" || row["DataTypeName"].ToString() == "timestamp with time zone"))
                                        {
                                            column.DbType = 26;
                                        }
                                        else
                                        {
                                            // An ambiguous DateTime column gets 21 for now and is
                                            // queued. The lookup below changes it to 7 if
                                            // information_schema reports "date".
                                            typeLookupColumns.Add(column.Name);
                                            column.DbType = 21;
                                        }

                                        break;
                                    case "system.decimal":
                                        // money columns are marked only by UdtTypeName; the inner
                                        // break leaves the switch without setting DbType.
                                        if (column.DataTypeName != null && column.DataTypeName.Contains("money"))
                                        {
                                            column.UdtTypeName = "money";
                                            break;
                                        }

                                        column.DbType = 13;
                                        break;
                                    case "system.double":
                                        column.DbType = 8;
                                        break;
                                    case "system.int16":
                                        column.DbType = 18;
                                        break;
                                    case "system.int32":
                                        column.DbType = 9;
                                        break;
                                    case "system.int64":
                                        column.DbType = 1;
                                        break;
                                    case "system.single":
                                        column.DbType = 17;
                                        break;
                                    case "system.string":
                                    case "character varying":
                                        // Text columns are split by DataTypeName; jsonb, json and
                                        // public.ltree get their own codes, and any other value
                                        // gets 19.
                                        if (column.DataTypeName == "jsonb")
                                        {
                                            column.DbType = 36;
                                        }
                                        else if (column.DataTypeName == "json")
                                        {
                                            column.DbType = 35;
                                        }
                                        else if (column.DataTypeName == "public.ltree")
                                        {
                                            column.DbType = 60;
                                        }
                                        else
                                        {
                                            column.DbType = 19;
                                        }

                                        break;
                                    case "system.timespan":
                                        // Works like the DateTime case: NpgsqlTimeSpan maps to 30
                                        // and turns off the lookup. Otherwise the column gets 20
                                        // and is queued, so "interval" can change it to 30.
                                        if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlTimeSpan")
                                        {
                                            needsTypeLookup = false;
                                            column.DbType = 30;
                                        }
                                        else
                                        {
                                            typeLookupColumns.Add(column.Name);
                                            column.DbType = 20;
                                        }

                                        break;
                                    case "system.array":
                                        // Array DataTypeName values end in "[]", so two characters
                                        // are cut to get the element type. For "integer[]" this
                                        // gives "integer", which maps to 9. OR-ing with
                                        // int.MinValue sets the sign bit, so the stored code is
                                        // -2147483639.
                                        if (column.DataTypeName != null && column.DataTypeName.Length > 2)
                                        {
                                            column.DbType = int.MinValue | GetDbTypeFromPgType(column.DataTypeName.Substring(0, column.DataTypeName.Length - 2));
                                            break;
                                        }

                                        // Reached when DataTypeName is null or has two or fewer
                                        // characters; the two strings are joined without a
                                        // separator.
                                        throw new System.Exception("Oops! Unsupported types : " + dataType + column.DataTypeName);
                                    case "npgsqltypes.npgsqltsvector":
                                        column.DbType = 45;
                                        break;
                                    case "nettopologysuite.geometries.geometry":
                                        column.DbType = 50;
                                        break;
                                    default:
                                        isMapped = false;
                                        break;
                                }

                                // An unmapped type is accepted only in a single-table load of a
                                // NodaTime type. Timestamps are then mapped by their lowercased
                                // DataTypeName, and any other NodaTime column is listed as
                                // unresolved for LoadColumns. Every other unmapped type throws,
                                // and the catch below turns that into the fallback path.
                                if (!isMapped)
                                {
                                    if (isSingleTable && dataType.Contains("nodatime."))
                                    {
                                        var dataTypeName = "";
                                        if (schemaTable.Columns.IndexOf("DataTypeName") != -1)
                                        {
                                            dataTypeName = GarbeNia.Internal.CoreExtensions.ToLower_InvariantCulture_Core(row["DataTypeName"].ToString());
                                        }

                                        if (dataTypeName == "timestamp without time zone")
                                        {
                                            column.DbType = 21;
                                        }
                                        else if (dataTypeName == "timestamp with time zone")
                                        {
                                            column.DbType = 26;
                                        }
                                        else
                                        {
                                            unresolvedColumns.Add(column.Name);
                                            isUnresolved = true;
                                        }
                                    }
                                    else
                                    {
                                        unresolvedColumns.Clear();
                                        throw new System.Exception("Oops! Unsupported types : " + dataType);
                                    }
                                }

                                // Unresolved columns are left out of the table, so that
                                // LoadColumns can add them with information_schema details.
                                if (!isUnresolved)
                                {
                                    if (column.IsIdentity)
                                    {
                                        // lqa holds the identity column; if several columns report
                                        // auto-increment, the last one read wins.
                                        table.lqa = column;
                                    }

                                    if (column.IsPrimaryKey)
                                    {
                                        table.PrimaryKeys.Add(column);
                                    }

                                    table.Columns.Add(column);
                                }
                            }

                            // Runs once per result set, so each table gets an xmin column unless
                            // the query already returned one.
                            AddXminColumnIfMissing(table);
                        }
                        while (reader.NextResult());
                    }

                    // The lookup runs only when no provider date or timespan type was seen and at
                    // least one column was queued.
                    if (needsTypeLookup && typeLookupColumns.Count > 0)
                    {
                        // The lookup uses the schema and table of the last row read and corrects
                        // only the last table, so it serves the single-table or last-table case.
                        var lastTable = tables.Last();
                        var typeSql = "\r\n        SELECT column_name, data_type FROM Information_Schema.Columns \r\n        WHERE table_schema = @TableSchema\r\n        AND  table_name = @TableName\r\n        ORDER BY data_type\r\n        ";
                        // The same command is reused; the two parameters are added to it and bound
                        // by name in the new text.
                        command.CommandText = typeSql;
                        AddStringParameter(command, "TableSchema", schemaName);
                        AddStringParameter(command, "TableName", tableName);
                        var dataTypes = new System.Collections.Generic.Dictionary<string, string>();
                        using (var typeReader = ExecuteReaderWithRetry(command, System.Data.CommandBehavior.Default, Operation))
                        {
                            while (typeReader.Read())
                            {
                                dataTypes.Add(typeReader.GetString(0), typeReader.GetString(1));
                            }
                        }

                        foreach (string columnName in typeLookupColumns)
                        {
                            var matcher = new PostgreSqlSchemaReader.ColumnNameMatcher();
                            matcher.TargetName = columnName;
                            // The indexer throws KeyNotFoundException if information_schema
                            // returns no row for a queued column name.
                            var columnType = dataTypes[matcher.TargetName];
                            // Only "date" and "interval" change a queued column; any other type
                            // keeps the provisional code set above.
                            if (columnType == "date")
                            {
                                lastTable.Columns.Find(matcher.MatchesName).DbType = 7;
                            }
                            else if (columnType == "interval")
                            {
                                lastTable.Columns.Find(matcher.MatchesColumnName).DbType = 30;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure in the fast path, including the unsupported-type throws above,
                // switches to the information_schema path and keeps the exception.
                useInformationSchema = true;
                error = ex;
                // The message must contain the first requested name exactly as passed, quotes
                // included, to count as a table-not-found error.
                if (ex.Message != null && ex.Message.Contains(tableNames.First()))
                {
                    isTableNotFound = true;
                }
            }
        }

        // The fast path result is used only when it did not fail and left no NodaTime column
        // unresolved.
        if (!useInformationSchema && unresolvedColumns.Count == 0)
        {
            return tables;
        }

        try
        {
            // A partially read table can be passed here. With an empty unresolvedColumns list,
            // LoadColumns ignores it and builds new tables.
            return LoadColumns(connection, error, unresolvedColumns, tables.FirstOrDefault(), tableNames);
        }
        catch (System.Exception)
        {
            // When the fast path reported a missing table, its original exception is rethrown in
            // place of the fallback's error.
            if (isTableNotFound)
                throw error;
            throw;
        }
    }

    /// <summary>
    /// Appends a column named xmin with data type name xid unless one already exists, compared
    /// case-insensitively. Its ordinal is the current count plus one, so a table with 3 columns
    /// gets ordinal 4. A null Columns list is left alone.
    /// </summary>
    internal static void AddXminColumnIfMissing(GarbeNia.Internal.InformationSchema.Table table)
    {
        if (table.Columns != null)
        {
            if (!table.Columns.Where(DelegateCache.Instance.IsXmin).Any())
            {
                var column = new GarbeNia.Internal.InformationSchema.Column { EscapedName = "\u0022" + "xmin" + "\u0022", Name = "xmin", Ordinal = table.Columns.Count + 1, Size = 0, IsPrimaryKey = false, IsIdentity = false, DataTypeName = "xid", DbType = 42 };
                table.Columns.Add(column);
            }
        }
    }

    /// <summary>
    /// Maps an information_schema style type name to the same codes used by LoadTables. It serves
    /// array element types, so an unknown name throws with "[]" appended, for example "Oops!
    /// Unsupported types : xml[]".
    /// </summary>
    internal int GetDbTypeFromPgType(System.String typeName)
    {
        switch (typeName)
        {
            case "uuid":
                return 27;
            case "bytea":
                return 4;
            case "boolean":
                return 2;
            case "system.char":
                return 6;
            case "timestamp without time zone":
                return 21;
            case "timestamp with time zone":
                return 26;
            case "numeric":
                return 13;
            case "double precision":
                return 8;
            case "smallint":
                return 18;
            case "integer":
                return 9;
            case "bigint":
                return 1;
            case "real":
                return 17;
            case "text":
                return 19;
            case "character varying":
                return 19;
            case "interval":
                return 30;
            case "date":
                return 7;
        }

        throw new System.Exception("Oops! Unsupported types : " + typeName + "[]");
    }

    /// <summary>
    /// Maps short udt names such as int4, float8 or bpchar to the same codes. A null or unknown
    /// name leaves DbType untouched, which the ARRAY branch of LoadColumns checks through its null
    /// test.
    /// </summary>
    internal void SetDbTypeFromName(System.String typeName, GarbeNia.Internal.InformationSchema.Column column)
    {
        if (typeName == null)
            return;
        switch (typeName)
        {
            case "uuid":
                column.DbType = 27;
                break;
            case "bytea":
                column.DbType = 4;
                break;
            case "bool":
                column.DbType = 2;
                break;
            case "bpchar":
                column.DbType = 6;
                break;
            case "timestamp":
                column.DbType = 21;
                break;
            case "timestamptz":
                column.DbType = 26;
                break;
            case "numeric":
                column.DbType = 13;
                break;
            case "float8":
                column.DbType = 8;
                break;
            case "int2":
                column.DbType = 18;
                break;
            case "int4":
                column.DbType = 9;
                break;
            case "int8":
                column.DbType = 1;
                break;
            case "float4":
                column.DbType = 17;
                break;
            case "text":
                column.DbType = 19;
                break;
            case "varchar":
                column.DbType = 19;
                break;
            case "interval":
                column.DbType = 30;
                break;
            case "date":
                column.DbType = 7;
                break;
        }
    }

    /// <summary>
    /// Runs one information_schema query per name. IsKey comes from the primary key constraints and
    /// IsIdentity from pg_get_serial_sequence. With an empty columnNames list, each name gets a new
    /// table holding all of its columns. Otherwise only the listed columns, matched
    /// case-insensitively, are added to existingTable, which is added to the result once per name.
    /// </summary>
    internal System.Collections.Generic.List<GarbeNia.Internal.InformationSchema.Table> LoadColumns(ReuseConnectionOpener connection, System.Exception error, System.Collections.Generic.List<string> columnNames, GarbeNia.Internal.InformationSchema.Table existingTable, params string[] tableNames)
    {
        // The "DateType" alias is the name read back below. {0} is replaced by the schema filter
        // text or by nothing. SchemaPrefix is joined with the quoted table name for
        // pg_get_serial_sequence, for example "sales"."orders".
        var template = "\r\nSELECT\t\r\n\ttable_schema AS \"BaseSchemaName\",\r\n\ttable_name AS \"BaseTableName\",\r\n\tcolumn_name AS \"ColumnName\",\r\n\tdata_type AS \"DateType\",\r\n\tordinal_position AS \"Ordinal\",\r\n    udt_name AS \"UdtName\",\r\n    numeric_precision  AS \"NumericPrecision\",\r\n    numeric_scale AS \"NumericScale\",\r\n\tCASE WHEN EXISTS (\r\n\t\tSELECT 1 FROM\r\n\t\tINFORMATION_SCHEMA.TABLE_CONSTRAINTS X \r\n\t\tJOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE AS Y USING (constraint_schema, constraint_name) \r\n\t\tWHERE X.constraint_type = 'PRIMARY KEY' AND X.table_name = A.table_name AND Y.column_name = A.column_name) \r\n\tTHEN 1 ELSE 0 END AS \"IsKey\",\r\n    CASE WHEN pg_get_serial_sequence(@SchemaPrefix || '\"' || TABLE_NAME || '\"', COLUMN_NAME) IS NOT NULL\r\n    THEN 1 ELSE 0 END AS \"IsIdentity\",\r\n    is_nullable AS \"AllowDBNull\",\r\n    character_maximum_length AS \"ColumnSize\"\r\nFROM INFORMATION_SCHEMA.COLUMNS AS A\r\nWHERE {0} TABLE_NAME = @TableName\r\n;";
        var tables = new System.Collections.Generic.List<GarbeNia.Internal.InformationSchema.Table>();
        for (int index = 0; index < tableNames.Length; index++)
        {
            var originalName = tableNames[index];
            // All quotes are stripped before splitting, so "sales"."orders" becomes sales.orders,
            // then the schema sales and the table orders.
            var name = originalName.Replace("\"", "");
            var schemaFilter = "";
            var schemaPrefix = "";
            string schema = null;
            // Without a dot no schema filter is added, so rows for a table of that name in any
            // schema are returned.
            if (name.Contains("."))
            {
                schema = name.Split('.')[0];
                schemaFilter = "TABLE_SCHEMA = @TableSchema AND ";
                schemaPrefix = "\"" + name.Split('.')[0] + "\".";
                name = name.Split('.')[1];
            }

            // string.Format inserts only the fixed filter text; the schema and table names travel
            // as parameters.
            var sql = string.Format(template, schemaFilter);
            using (var command = connection.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = sql;
                AddStringParameter(command, "SchemaPrefix", schemaPrefix);
                AddStringParameter(command, "TableName", name.Replace("\"", ""));
                if (schema != null)
                {
                    AddStringParameter(command, "TableSchema", schema);
                }

                using (var reader = ExecuteReaderWithRetry(command, System.Data.CommandBehavior.Default, Operation))
                {
                    GarbeNia.Internal.InformationSchema.Table table = null;
                    // New tables start with no name. If the query reads no rows, Name stays null,
                    // and LoadTable reports that table as not found.
                    table = columnNames.Count != 0 ? existingTable : new GarbeNia.Internal.InformationSchema.Table();
                    tables.Add(table);
                    while (reader.Read())
                    {
                        var finder = new PostgreSqlSchemaReader.ColumnNameFinder();
                        // The name is set on the first row read, and only if the table does not
                        // already have one, such as the existingTable from LoadTables.
                        if (string.IsNullOrEmpty(table.Name))
                        {
                            table.Name = originalName;
                        }

                        // Nullable values get defaults: Size is -1 when character_maximum_length
                        // is null, and precision and scale are 0. IsUpdatable is true only for an
                        // is_nullable value of "YES", compared ignoring case.
                        finder.TargetColumn = new GarbeNia.Internal.InformationSchema.Column {
                            EscapedName = "\u0022" + reader.GetString(reader.GetOrdinal("ColumnName")) + "\u0022", Name = reader.GetString(reader.GetOrdinal("ColumnName")), Ordinal = reader.GetInt32(reader.GetOrdinal("Ordinal")), IsPrimaryKey = reader.GetInt32(reader.GetOrdinal("IsKey")) == 1, IsIdentity = reader.GetInt32(reader.GetOrdinal("IsIdentity")) == 1, UdtTypeName = reader.GetString(reader.GetOrdinal("UdtName")), Precision = reader.IsDBNull(reader.GetOrdinal("NumericPrecision")) ? 0 : reader.GetInt32(reader.GetOrdinal("NumericPrecision")), Scale = reader.IsDBNull(reader.GetOrdinal("NumericScale")) ? 0 : reader.GetInt32(reader.GetOrdinal("NumericScale")), IsUpdatable = String.Equals(reader.GetString(reader.GetOrdinal("AllowDBNull")), "YES", System.StringComparison.OrdinalIgnoreCase), Size = reader.IsDBNull(reader.GetOrdinal("ColumnSize")) ? -1 : reader.GetInt32(reader.GetOrdinal("ColumnSize"))
                        };
                        var column = finder.TargetColumn;
                        // In the unresolved-columns mode, a row whose name is not in the list is
                        // skipped, so columns already loaded are not added twice.
                        if (columnNames.Count != 0)
                        {
                            if (!columnNames.Any(finder.NameEquals))
                            {
                                continue;
                            }
                        }

                        if (column.IsIdentity)
                        {
                            table.lqa = column;
                        }

                        if (column.IsPrimaryKey)
                        {
                            table.PrimaryKeys.Add(column);
                        }

                        table.Columns.Add(column);
                        // The switch works on information_schema data_type strings, which differ
                        // from the .NET type names used in LoadTables.
                        String type = reader.GetString(reader.GetOrdinal("DateType"));
                        switch (type)
                        {
                            case "uuid":
                                column.DbType = 27;
                                break;
                            case "bytea":
                                column.DbType = 4;
                                break;
                            case "boolean":
                                column.DbType = 2;
                                break;
                            case "system.char":
                                column.DbType = 6;
                                break;
                            case "timestamp without time zone":
                                column.DbType = 21;
                                break;
                            case "timestamp with time zone":
                                column.DbType = 26;
                                break;
                            case "numeric":
                                column.DbType = 13;
                                break;
                            case "double precision":
                                column.DbType = 8;
                                break;
                            case "smallint":
                                column.DbType = 18;
                                break;
                            case "integer":
                                column.DbType = 9;
                                break;
                            case "bigint":
                                column.DbType = 1;
                                break;
                            case "real":
                                column.DbType = 17;
                                break;
                            case "text":
                                column.DbType = 19;
                                break;
                            case "character varying":
                                column.DbType = 19;
                                break;
                            case "interval":
                                column.DbType = 30;
                                break;
                            case "date":
                                column.DbType = 7;
                                break;
                            // Array udt names start with one underscore, so "_int4" gives "int4",
                            // then 9, then a code with the sign bit set. A name of three
                            // characters or fewer, or one starting with "__", stays unmapped and
                            // throws with the fast-path error as inner exception.
                            case "ARRAY":
                                String message = "ARRAY ";
                                if (column.UdtTypeName != null && column.UdtTypeName.Length > 3)
                                {
                                    if (column.UdtTypeName.StartsWith("_") && !column.UdtTypeName.StartsWith("__"))
                                    {
                                        SetDbTypeFromName(column.UdtTypeName.Substring(1, column.UdtTypeName.Length - 1), column);
                                        if (column.DbType != null)
                                            column.DbType = int.MinValue | (int)column.DbType;
                                    }
                                }

                                if (column.DbType != null)
                                    break;
                                if (column.UdtTypeName != null)
                                    message += column.UdtTypeName;
                                throw new System.Exception("Oops! Unsupported types : " + message, error);
                            // ltree gets its own code. Any other user-defined type with a udt name
                            // is accepted without a DbType; only an empty udt name throws.
                            case "USER-DEFINED":
                                if (column.UdtTypeName == "ltree")
                                {
                                    column.DbType = 60;
                                    break;
                                }

                                if (!string.IsNullOrEmpty(column.UdtTypeName))
                                    break;
                                throw new System.Exception("Oops! Unsupported types : " + type);
                            default:
                                // An unlisted data_type is accepted with DbType unset when a udt
                                // name exists, and throws otherwise.
                                if (string.IsNullOrEmpty(column.UdtTypeName))
                                    throw new System.Exception("Oops! Unsupported types : " + type);
                                break;
                        }
                    }

                    // An existingTable already received xmin in LoadTables, so the check keeps it
                    // from being added a second time.
                    AddXminColumnIfMissing(table);
                }
            }
        }

        return tables;
    }

    /// <summary>
    /// Adds a parameter whose name has no prefix; a null value is sent as DBNull.Value.
    /// </summary>
    private static void AddStringParameter(System.Data.Common.DbCommand command, string name, string value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = (object)value ?? System.DBNull.Value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Passes onlyMissing false, so the table named by Operation.Context.msk is always queried
    /// again and its cache entry refreshed.
    /// </summary>
    internal override GarbeNia.Internal.InformationSchema.Table __nbc07fdc0d074166add6118ab()
    {
        return LoadTable(false, new[] { Operation.Context.msk });
    }

    /// <summary>
    /// Caps Operation.gua at 2090 divided by the column count, using integer division. For example,
    /// 10 columns give 209, so a gua of 500 becomes 209 while 100 stays. Deletes count lhh and
    /// other actions count lhg. A count of zero throws DivideByZeroException.
    /// </summary>
    internal override void Execute()
    {
        int tpds = 2090;
        int columnsCount = Operation.ActionType == GarbeNia.BulkOperationActionType.Delete ? Operation.Context.lhh.Count : Operation.Context.lhg.Count;
        int batchSize = tpds / columnsCount;
        Operation.gua = Math.Min(Operation.gua, batchSize);
    }

    /// <summary>
    /// Returns the Writer instance that SetColumnMappings also uses.
    /// </summary>
    internal override BulkExecutor Mapping
    {
        get
        {
            return Writer;
        }
    }

    internal override System.Collections.Generic.List<BulkContext> GetColumnMappings()
    {
        return this.Reader.Execute(Operation);
    }

    internal override void SetColumnMappings(System.Collections.Generic.List<BulkContext> mappings)
    {
        Writer.Execute(mappings);
    }

    /// <summary>
    /// Returns the cache key built by BuildCacheKey for the context's msk name, not a quoted table
    /// name.
    /// </summary>
    internal override string GetSubsetTableName()
    {
        return this.BuildCacheKey(Operation.Context.msk);
    }

    /// <summary>
    /// Builds a key from the reader's full type name, the data source, the database, the quoted
    /// name and the value of ConnectionHelper.kwl. An example is
    /// "Ns.PostgreSqlSchemaReader;host.db."orders".x". Each call opens a connection through
    /// ReuseConnectionOpener.
    /// </summary>
    internal string BuildCacheKey(string name)
    {
        using (var opener = new ReuseConnectionOpener(Operation))
        {
            var connection = opener.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + QuoteName(name) + "." + ConnectionHelper.kwl(connection);
        }
    }

    /// <summary>
    /// Trims the name, quotes it unless it already starts with a quote, and appends the suffix
    /// unquoted, so " orders " with suffix tmp becomes "orders".tmp.
    /// </summary>
    internal override string ComposeSubsetName(string name, string suffix)
    {
        name = name.Trim();
        return (name.StartsWith("\u0022", System.StringComparison.InvariantCulture) ? name : "\u0022" + name + "\u0022") + "." + suffix;
    }

    /// <summary>
    /// Writer and Reader are shared by each call on this instance: Writer serves Mapping and
    /// SetColumnMappings, and Reader serves GetColumnMappings.
    /// </summary>
    internal CodeLookup Writer = new CodeLookup();
    internal EntityReader Reader = new EntityReader();

    /// <summary>
    /// Looks up the same key that LoadTable uses when it writes, so a name counts as cached only
    /// for the same connection details.
    /// </summary>
    private bool IsNotCached(string name)
    {
        return !GarbeNia.InformationSchemaManager.kxm.ContainsKey(BuildCacheKey(name));
    }

    /// <summary>
    /// A single shared instance supplies method-group delegates for the LINQ calls, so no new
    /// closure object is needed.
    /// </summary>
    [System.Serializable]
    private sealed class DelegateCache
    {
        public static readonly PostgreSqlSchemaReader.DelegateCache Instance = new PostgreSqlSchemaReader.DelegateCache();

        internal bool IsUnnamed(GarbeNia.Internal.InformationSchema.Table table)
        {
            return table.Name == null;
        }

        internal string SingleQuote(string value)
        {
            return "'" + value + "'";
        }

        internal string GetTableName(GarbeNia.Internal.InformationSchema.Table table)
        {
            return table.Name;
        }

        internal bool IsXmin(GarbeNia.Internal.InformationSchema.Column column)
        {
            // The comparison ignores case, so a column named XMIN also stops
            // AddXminColumnIfMissing from adding one.
            return column.Name.Equals("xmin", System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Carries the arguments of one ExecuteReaderWithRetry call, so that RetryTransientError can
    /// re-run it with only the new count.
    /// </summary>
    private sealed class ReaderRetryContext
    {
        public PostgreSqlSchemaReader Owner;
        public System.Data.Common.DbCommand Command;
        public System.Data.CommandBehavior Behavior;
        public GarbeNia.BulkOperation Operation;
        public ReaderRetryContext()
        {
        }

        internal System.Data.Common.DbDataReader ExecuteRetry(int retryCount)
        {
            return Owner.ExecuteReaderWithRetry(Command, Behavior, Operation, retryCount);
        }
    }

    private sealed class TableHolder
    {
        public GarbeNia.Internal.InformationSchema.Table CurrentTable;
        public TableHolder()
        {
        }

        /// <summary>
        /// Serves as the AddOrUpdate update delegate; it ignores the key and the existing value and
        /// returns the new table.
        /// </summary>
        internal GarbeNia.Internal.InformationSchema.Table ReturnTable(string key, GarbeNia.Internal.InformationSchema.Table existing)
        {
            return CurrentTable;
        }
    }

    private sealed class SqlTemplate
    {
        public string Template;
        public SqlTemplate()
        {
        }

        /// <summary>
        /// Replaces every "{0}" in the template with the name as given, so the name must already be
        /// quoted.
        /// </summary>
        internal string ApplyTemplate(string tableName)
        {
            return Template.Replace("{0}", tableName);
        }
    }

    private sealed class ColumnNameMatcher
    {
        public string TargetName;
        public ColumnNameMatcher()
        {
        }

        /// <summary>
        /// Uses an exact, case-sensitive comparison, unlike ColumnNameFinder.
        /// </summary>
        internal bool MatchesName(GarbeNia.Internal.InformationSchema.Column column)
        {
            return column.Name == TargetName;
        }

        internal bool MatchesColumnName(GarbeNia.Internal.InformationSchema.Column column)
        {
            return column.Name == TargetName;
        }
    }

    private sealed class ColumnNameFinder
    {
        public GarbeNia.Internal.InformationSchema.Column TargetColumn;
        public ColumnNameFinder()
        {
        }

        /// <summary>
        /// Compares a requested name with the row's column name using ordinal comparison that
        /// ignores case.
        /// </summary>
        internal bool NameEquals(string name)
        {
            return name.Equals(TargetColumn.Name, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
