/*
 * Reads the layout of SQL Server destination tables (columns, types, keys, identity, triggers,
 * synonyms) and caches it per server, database and table. ReadTableSchema drives the work: it runs
 * one catalog query built by BuildTableInfoQuery and parses each column row through
 * ReadColumnInfo. Tables the catalog query misses are loaded by LoadTableColumns, which copies
 * them into temp tables. If the catalog query fails with a DbException that is not a SQL error, or
 * with SQL error 229, ReadTablesFromSchema reads each table's reader schema instead and the
 * connection string is recorded so later calls go straight to that path. Every query goes through
 * ExecuteReaderWithRetry, which retries transient errors up to the operation's RetryCount.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Schema provider for SQL Server. RowWriter and ActionPlanner are created per instance and carry
/// out the planned bulk actions.
/// </summary>
internal class SchemaLoader : BulkTableProvider
{
    /// <summary>
    /// The result is computed once and stored in HasUdtColumns. Later calls return the stored value even if
    /// mappings change.
    /// </summary>
    internal static bool MarkGeographyColumns(BulkOperation operation, List<ColumnMapping2> mappings)
    {
        if (!operation.HasUdtColumns.HasValue)
        {
            // Only columns that have a destination and whose DbType is Udt count. If there are
            // none, the flag is stored as false and no accessor is touched.
            if (mappings.Any((ColumnMapping2 f) => f.DestinationColumn != null && ((SqlDbType)f.DestinationColumn.DbType == SqlDbType.Udt)))
            {
                foreach (ColumnPair<Column, Accessor> pair in mappings.Where((ColumnMapping2 f) => f.DestinationColumn != null && ((SqlDbType)f.DestinationColumn.DbType == SqlDbType.Udt)).Select((ColumnMapping2 f) => new ColumnPair<Column, Accessor>(f.DestinationColumn, f.Accessor)))
                {
                    // Among the Udt columns, only those whose hnw flag is set get their accessor
                    // marked as geography. ReadColumnInfo and ReadTablesFromSchema clear hnw for
                    // geometry columns.
                    if (pair.Column.hnw)
                        pair.Accessor.IsGeography = true;
                }

                // Caching the flag on the operation means the mappings are scanned only on the
                // first call for that operation.
                operation.HasUdtColumns = true;
            }
            else
                operation.HasUdtColumns = false;
        }

        return operation.HasUdtColumns.Value;
    }

    /// <summary>
    /// attempt counts the retries made so far; callers start at 0. Each retry re-enters this method
    /// through RetryOnTransientError with attempt raised by one. The same command, behavior and
    /// operation are reused.
    /// </summary>
    public DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior behavior, BulkOperation operation, int attempt = 0)
    {
        DbDataReader dr;
        try
        {
            // The "executing" log entry is written only when stopwatch timing is on, and likewise
            // the "executed" entry after the reader opens.
            if (operation.ShouldUseStopwatchTiming())
            {
                operation.Log_AddLogExecutingSqlCommand(command);
            }
            DbDataReader reader = command.ExecuteReader(behavior);
            if (operation.ShouldUseStopwatchTiming())
            {
                operation.Log_AddLogExecutedSqlCommand(command, "SqlDataReader");
            }
            dr = reader;
        }
        catch (DbException ex)
        {
            // A retry happens only for transient errors and only when RetryCount is above zero.
            // Any other DbException is logged when timing is on and then rethrown unchanged.
            if (DbExceptionExtensions.IsTransientError(ex) && operation.RetryCount > 0)
            {
                dr = RetryOnTransientError<DbDataReader>(operation, attempt, ex, (int nextAttempt) => { return this.ExecuteReaderWithRetry(command, behavior, operation, nextAttempt); });
            }
            else
            {
                if (operation.ShouldUseStopwatchTiming())
                {
                    operation.Log_AddLogExecutedSqlCommandException(ex);
                }
                throw;
            }
        }
        return dr;
    }

    /// <summary>
    /// With RetryCount 3, calls with attempt 0, 1 and 2 retry, so the command runs at most four
    /// times. A failure at attempt 3 throws a plain Exception that wraps the last DbException.
    /// Because that exception is not a DbException, the outer ExecuteReaderWithRetry frames do not
    /// catch it and it passes straight out.
    /// </summary>
    public static T0 RetryOnTransientError<T0>(BulkOperation operation, int attempt, DbException exception, Func<int, T0> retry)
    {
        if (attempt < operation.RetryCount)
        {
            // A zero RetryInterval (TimeSpan default) means the retry goes out immediately with no
            // sleep, but it is still logged when timing is on.
            if (operation.RetryInterval != default(TimeSpan))
            {
                if (operation.ShouldUseStopwatchTiming())
                {
                    operation.LogTransientRetry(exception, operation.RetryInterval);
                }
                // Thread.Sleep blocks the calling thread for the whole interval.
                Thread.Sleep(operation.RetryInterval);
            }
            else if (operation.ShouldUseStopwatchTiming())
            {
                operation.LogTransientRetry(exception, operation.RetryInterval);
            }
            attempt++;
            return retry(attempt);
        }
        // The message reports the configured RetryCount, not the number of attempts actually made.
        Exception error = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", operation.RetryCount), exception);
        if (operation.ShouldUseStopwatchTiming())
        {
            operation.Log_AddLogExecutedSqlCommandException(error);
        }
        throw error;
    }

    /// <summary>
    /// Wraps the name in square brackets as given. No dot splitting is done and no check for
    /// existing brackets.
    /// </summary>
    internal override string QualifyName(string name)
    {
        return '[' + name + ']';
    }

    /// <summary>
    /// Static helper that brackets a name exactly like QualifyName does.
    /// </summary>
    internal static string Bracket(string name)
    {
        return '[' + name + ']';
    }

    /// <summary>
    /// Names that already start with '[' pass through unchanged. "dbo.Customer" becomes
    /// "[dbo].[Customer]". Each dot-separated part is bracketed, so "a.b.c" becomes
    /// "[a].[b].[c]".
    /// </summary>
    internal override string NormalizeName(string name)
    {
        if (name.StartsWith_InvariantCulture_Core("["))
            return name;

        // When DisableDotCheckForEscapeTableName is set, a dotted name is not split.
        // "dbo.Customer" then becomes "[dbo.Customer]", a single identifier.
        if (name.Contains("."))
        {
            if (!Operation.DisableDotCheckForEscapeTableName)
            {
                // [Schema].[TableName]
                return string.Concat('[', string.Join("].[", name.Split('.')), ']');
            }
        }

        return '[' + name + ']';
    }

    /// <summary>
    /// Returns the Table for the first dictionary entry; with a single name, that is that table.
    /// Returns null when onlyMissing filters every name out. All requested tables are cached as a
    /// side effect.
    /// </summary>
    internal Table ReadTableSchema(bool onlyMissing, params string[] tableNames)
    {
        // Names are normalized first. Every later lookup, cache key and missing-table check uses
        // the bracketed form, e.g. "[dbo].[Customer]".
        tableNames = tableNames.Select(NormalizeName).ToArray();

        if (onlyMissing)
        {
            // With onlyMissing, names already present in the shared InformationSchemaManager cache
            // are dropped, so only uncached tables are queried.
            tableNames = tableNames.Where((string f) => !InformationSchemaManager.Current.ContainsKey(BuildQualifiedName(f))).ToArray();
        }

        if (tableNames.Length == 0)
        {
            return null;
        }

        Dictionary<string, Table> dictionary = new Dictionary<string, Table>();

        // Stays null if the catalog query fails before the version row is read. In that case
        // LoadTableColumns is not attempted.
        string version = null;

        using (RetryingConnectionOpener opener = new RetryingConnectionOpener(Operation))
        {
            // Connection strings that already hit the fallback skip the catalog query entirely and
            // read column layouts from SELECT TOP 0 result schemas.
            if (BulkOperationManager.SchemaFallbackConnectionStrings.Contains(opener.Connection.ConnectionString))
            {
                dictionary = ReadTablesFromSchema(opener, tableNames).ToDictionary((Table f) => f.Name);

                // Every requested name must come back. Any name without an entry is listed in the
                // exception message.
                if (dictionary.Count != tableNames.Length)
                {
                    string missingNames = string.Join(", ", tableNames.Where((string f) => !dictionary.ContainsKey(f)));
                    throw new Exception($"One or more table could not be found in the database: {missingNames}");
                }
            }
            else
            {
                try
                {
                    using (DbCommand dbCommand = opener.Connection.CreateCommand())
                    {
                        dbCommand.Transaction = Operation.Transaction;
                        if (Operation.BatchTimeout > 0)
                        {
                            dbCommand.CommandTimeout = Operation.BatchTimeout;
                        }

                        // BuildTableInfoQuery also adds the @Table_n parameters to dbCommand, so
                        // it must run on this command before it executes.
                        dbCommand.CommandText = BuildTableInfoQuery(dbCommand, tableNames);

                        using (DbDataReader dbDataReader = ExecuteReaderWithRetry(dbCommand, CommandBehavior.Default, Operation, 0))
                        {
                            // First result set: a single row holding @@VERSION. It is stored on
                            // each Table as ServerVersion.
                            dbDataReader.Read();
                            version = dbDataReader.GetString(0);
                            dbDataReader.NextResult();
                            // Second result set: one row per table found through sys.tables,
                            // directly or through a same-server, same-database synonym. The
                            // trigger columns are 1 when an enabled trigger of that kind exists,
                            // otherwise NULL.
                            while (dbDataReader.Read())
                            {
                                Table table = new Table
                                {
                                    Name = dbDataReader.GetString(0),
                                    ServerVersion = version
                                };
                                object value = dbDataReader.GetValue(1);
                                // NULL maps to false, so a table without an insert trigger gets
                                // HasInsertTrigger = false.
                                table.HasInsertTrigger = value != DBNull.Value && Convert.ToBoolean(value);
                                value = dbDataReader.GetValue(2);
                                table.HasUpdateTrigger = value != DBNull.Value && Convert.ToBoolean(value);
                                value = dbDataReader.GetValue(3);
                                table.HasDeleteTrigger = value != DBNull.Value && Convert.ToBoolean(value);
                                dictionary.Add(table.Name, table);
                            }

                            // Third result set: one row per column, ordered by table name and then
                            // column_id. ReadColumnInfo therefore appends columns in ordinal
                            // order.
                            dbDataReader.NextResult();
                            while (dbDataReader.Read())
                            {
                                string key = dbDataReader.GetString(0);
                                Table table = dictionary[key];
                                // Column 11 of the row (IsSynonym) is 1 when the name resolved
                                // through sys.synonyms. It is set again for every column row of
                                // the table.
                                table.IsSynonym = (dbDataReader.GetInt32(11) == 1);
                                ReadColumnInfo(table, dbDataReader);
                            }
                        }
                    }

                    // Names missing from the catalog results get a second chance through temp
                    // table copies.
                    if (dictionary.Count != tableNames.Length)
                    {
                        if (version != null)
                        {
                            string[] missingTables = tableNames.Where((string f) => !dictionary.ContainsKey(f)).ToArray();
                            // The version string is passed on only if it contains " Azure ";
                            // otherwise the label "SQL Server" is used. Tables created there are
                            // tagged with that value as ServerVersion.
                            LoadTableColumns(version.Contains(" Azure ") ? version : "SQL Server", dictionary, missingTables);
                        }

                        if (dictionary.Count != tableNames.Length)
                        {
                            string missingNames = string.Join(", ", tableNames.Where((string f) => !dictionary.ContainsKey(f)));
                            throw new Exception($"One or more table could not be found in the database: {missingNames}");
                        }
                    }
                }
                catch (DbException exception)
                {
                    // Any SQL error other than number 229 is rethrown. Error 229, and DbExceptions
                    // that are not SQL errors, switch to the fallback.
                    if (CoreExtensions.IsSqlException(exception) && CoreExtensions.GetSqlErrorNumber(exception) != 229)
                    {
                        throw;
                    }

                    // Recording the connection string makes every later call on this connection
                    // string take the fallback branch at the top.
                    BulkOperationManager.SchemaFallbackConnectionStrings.Add(opener.Connection.ConnectionString);
                    // Any tables read before the error are discarded; the dictionary is rebuilt
                    // from the fallback results.
                    dictionary = ReadTablesFromSchema(opener, tableNames).ToDictionary((Table f) => f.Name);
                    if (dictionary.Count != tableNames.Length)
                    {
                        string missingNames = string.Join(", ", tableNames.Where((string f) => !dictionary.ContainsKey(f)));
                        throw new Exception($"One or more table could not be found in the database: {missingNames}");
                    }
                }
            }
        }

        // ForceTriggerResolution marks every loaded table as having insert, update and delete
        // triggers, whatever the server reported.
        if (BulkOperationManager.ForceTriggerResolution)
        {
            foreach (Table value in dictionary.Values)
            {
                value.HasDeleteTrigger = (value.HasInsertTrigger = (value.HasUpdateTrigger = true));
            }
        }

        foreach (KeyValuePair<string, Table> item in dictionary)
        {
            Table table = item.Value;

            // ColumnsByName takes every column and throws on a duplicate name. ColumnsByNameIgnoreCase keeps the first column of
            // each name, and later duplicates are recorded in DuplicateColumnNames.
            foreach (Column column in table.Columns)
            {
                // ColumnsByName and the other lookups are filled only here, after all columns are
                // read. Tables returned by ReadTableSchema therefore have them populated.
                table.ColumnsByName.Add(column.Name, column);

                if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                    table.DuplicateColumnNames.Add(column.Name);
                else
                    table.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }

            // Names are bracketed, so a temp table "#T" arrives as "[#T]" with '#' at index 1.
            // Such tables skip the shared cache and get SkipCache set. "[dbo].[Customer]" has no
            // '#' (IndexOf is -1) and is cached.
            if (table.Name.IndexOf('#') != 1)
            {
                // With DisableInformationSchemaCache set, nothing is stored in the shared cache,
                // but SkipCache is left unchanged.
                if (!Operation.DisableInformationSchemaCache)
                {
                    string cacheKey = BuildQualifiedName(table.Name);
                    // AddOrUpdate always replaces an existing entry with the freshly read table.
                    InformationSchemaManager.Current.AddOrUpdate(cacheKey, table, (string existingKey, Table existingTable) => table);
                }
            }
            else
                table.SkipCache = true;
        }

        KeyValuePair<string, Table> keyValuePair = dictionary.First();
        return keyValuePair.Value;
    }

    /// <summary>
    /// Reads one row in the shared layout produced by both BuildTableInfoQuery and
    /// BuildTempTableQuery: 0 table name, 1 column name, 2 column_id, 3 precision, 4 scale, 5
    /// max_length, 6 collation, 7 is_identity, 8 IsPrimaryKey, 9 system_type_id, 10 type name, 11
    /// IsSynonym, 12 is_user_defined, 13 type schema, 14 default, 15 is_nullable. It appends a
    /// Column to table.Columns.
    /// </summary>
    internal void ReadColumnInfo(Table table, DbDataReader reader)
    {
        Column column = new Column();
        table.Columns.Add(column);
        column.Name = reader.GetString(1);
        // Brackets are added without escaping, e.g. Name "Total" gives "[Total]".
        column.EscapedName = "[" + column.Name + "]";
        column.Ordinal = reader.GetInt32(2);
        int precision = Convert.ToInt32(reader.GetValue(3));
        int scale = Convert.ToInt32(reader.GetValue(4));
        column.Precision = precision;
        column.Scale = scale;
        // Size is max_length from sys.columns, a byte count where -1 stands for (max). For
        // nchar/nvarchar, 100 bytes means 50 characters, hence the halving below.
        int size = Convert.ToInt32(reader.GetValue(5));
        column.Size = size;
        object collationValue = reader.GetValue(6);
        // A NULL collation becomes "". An empty collation later selects the branch without a
        // COLLATE clause and sets hnu.
        string collation = (collationValue != DBNull.Value) ? Convert.ToString(collationValue) : "";
        column.IsIdentity = reader.GetBoolean(7);
        // The query yields 1 or 0 here, so the comparison is done on the string form of the value.
        column.IsPrimaryKey = (reader.GetValue(8).ToString() == "1");
        int systemTypeId = Convert.ToInt32(reader.GetByte(9));
        column.DbType = DataExtensions.ToSqlDbTypeFromCode(systemTypeId);
        string typeName = reader.GetString(10);
        string lowerTypeName = typeName.ToLowerInvariant();
        string typeSchema = reader.GetString(13);
        bool isUserDefined = false;
        // The query returns 'ZZZ_NO_DEFAULT' for columns with no default and
        // 'ZZZ_ERROR_DEFAULT_ZZZ' when the definition cannot be read. Both markers are stored
        // as-is.
        object defaultValue = reader.GetValue(14);
        column.DefaultValueSql = (defaultValue != DBNull.Value) ? Convert.ToString(defaultValue) : "";
        column.IsNullable = reader.GetBoolean(15);
        // UdtTypeName is chosen by substring, so any type name containing "geography" gets
        // "sqlgeography". Other Udt types keep the lowercase type name.
        if ((SqlDbType)column.DbType == SqlDbType.Udt)
        {
            if (lowerTypeName.Contains("geometry"))
            {
                // Geometry columns clear hnw, which keeps MarkGeographyColumns from marking their
                // accessor as geography.
                column.hnw = false;
                column.UdtTypeName = "sqlgeometry";
            }
            else if (lowerTypeName.Contains("geography"))
            {
                column.UdtTypeName = "sqlgeography";
            }
            else if (lowerTypeName.Contains("hierarchyid"))
            {
                column.UdtTypeName = "hierarchyid";
            }
            else
            {
                column.UdtTypeName = lowerTypeName;
            }
        }

        // Column 12 (sys.types.is_user_defined) flags both the column and the whole table. It also
        // selects the schema-qualified original-case name further down.
        if (reader.GetBoolean(12))
        {
            isUserDefined = true;
            table.HasUserDefinedType = true;
        }

        // DataTypeName is a column definition ending in NULL, always nullable whatever is_nullable
        // says. Example: varchar, size 50, collation Latin1_General_CI_AS gives "varchar(50)
        // COLLATE Latin1_General_CI_AS NULL". Size -1 gives the "(max)" form.
        if (lowerTypeName == "varchar" || lowerTypeName == "char" || lowerTypeName == "varbinary" || lowerTypeName == "binary")
        {
            if (collation != "")
            {
                if (size == -1)
                {
                    column.DataTypeName = lowerTypeName + " (max)  COLLATE " + collation + " NULL";
                }
                else
                {
                    column.DataTypeName = lowerTypeName + "(" + size + ") COLLATE " + collation + " NULL";
                }
            }
            else
            {
                // hnu is set only for these string/binary types when no collation came back, as
                // for varbinary and binary.
                column.hnu = true;
                if (size == -1)
                {
                    column.DataTypeName = lowerTypeName + "(max) NULL";
                }
                else
                {
                    column.DataTypeName = lowerTypeName + "(" + size + ") NULL";
                }
            }
        }
        else if (lowerTypeName == "nvarchar" || lowerTypeName == "nchar")
        {
            if (collation != "")
            {
                if (size == -1)
                {
                    column.DataTypeName = lowerTypeName + " (max)  COLLATE " + collation + " NULL";
                }
                else
                {
                    // nvarchar with max_length 200 becomes "nvarchar(100) COLLATE ... NULL", and
                    // Size is stored as 100 characters.
                    column.DataTypeName = lowerTypeName + "(" + size / 2 + ") COLLATE " + collation + " NULL";
                    column.Size = size / 2;
                }
            }
            else
            {
                column.hnu = true;
                if (size == -1)
                {
                    column.DataTypeName = lowerTypeName + "(max) NULL";
                }
                else
                {
                    // In this branch the definition uses size / 2 while column.Size keeps the byte
                    // count from sys.columns.
                    column.DataTypeName = lowerTypeName + "(" + size / 2 + ") NULL";
                }
            }
        }
        else if (lowerTypeName == "datetime")
        {
            column.DataTypeName = "datetime NULL";
        }
        else if (lowerTypeName == "datetime2" || lowerTypeName == "datetimeoffset")
        {
            // For datetime2 and datetimeoffset the scale is the fractional-second digits, e.g.
            // scale 7 gives "datetime2(7) NULL".
            column.DataTypeName = lowerTypeName + "(" + scale + ") NULL";
        }
        else if (lowerTypeName == "decimal" || lowerTypeName == "numeric")
        {
            // Example: precision 18, scale 2 gives "decimal(18, 2) NULL".
            column.DataTypeName = lowerTypeName + "(" + precision + ", " + scale + ") NULL";
        }
        else if (lowerTypeName.Contains("geometry"))
        {
            column.DataTypeName = "geometry NULL";
        }
        else if (lowerTypeName.Contains("geography"))
        {
            column.DataTypeName = "geography NULL";
        }
        else if (lowerTypeName.Contains("hierarchyid"))
        {
            column.DataTypeName = "hierarchyid NULL";
        }
        else if (lowerTypeName == "timestamp")
        {
            // timestamp (rowversion) columns are declared as varbinary(8), eight bytes.
            column.DataTypeName = "varbinary(8) NULL";
        }
        else if (isUserDefined)
        {
            // User-defined types keep their original case, e.g. "[dbo].[Phone] NULL". All other
            // types fall through to the schema plus the lowercase name, e.g. "[sys].[int] NULL".
            column.DataTypeName = "[" + typeSchema + "].[" + typeName + "] NULL";
        }
        else
        {
            column.DataTypeName = "[" + typeSchema + "].[" + lowerTypeName + "] NULL";
        }

        // Legacy large types get Size -1, the same value used for (max) columns.
        if (lowerTypeName == "text" || lowerTypeName == "ntext" || lowerTypeName == "image")
        {
            column.Size = -1;
        }
        if (column.IsIdentity)
        {
            // If several columns report identity, the last one read is kept.
            table.IdentityColumn = column;
        }
        if (column.IsPrimaryKey)
        {
            table.PrimaryKeys.Add(column);
        }
    }

    internal string BuildTableInfoQuery(DbCommand command, params string[] tableNames)
    {
        string text = "\r\n-- SELECT server information\r\nSELECT  @@VERSION\r\n\r\n-- SELECT table information\r\nSELECT  DestinationTable.Name AS DestinationName ,\r\n        ( SELECT    1\r\n          WHERE     EXISTS ( SELECT 1\r\n                             FROM   sys.triggers AS X\r\n                             WHERE  X.parent_id = A.object_id\r\n                                    AND X.is_disabled = 0\r\n                                    AND OBJECTPROPERTY(X.object_id,\r\n                                                       'ExecIsInsertTrigger') = 1 )\r\n        ) AS HasInsertTrigger ,\r\n        ( SELECT    1\r\n          WHERE     EXISTS ( SELECT 1\r\n                             FROM   sys.triggers AS X\r\n                             WHERE  X.parent_id = A.object_id\r\n                                    AND X.is_disabled = 0\r\n                                    AND OBJECTPROPERTY(X.object_id,\r\n                                                       'ExecIsUpdateTrigger') = 1 )\r\n        ) AS HasUpdateTrigger ,\r\n        ( SELECT    1\r\n          WHERE     EXISTS ( SELECT 1\r\n                             FROM   sys.triggers AS X\r\n                             WHERE  X.parent_id = A.object_id\r\n                                    AND X.is_disabled = 0\r\n                                    AND OBJECTPROPERTY(X.object_id,\r\n                                                       'ExecIsDeleteTrigger') = 1 )\r\n        ) AS HasDeleteTrigger\r\nFROM    (@(Model.SelectDestination)) AS DestinationTable  \r\n        LEFT JOIN sys.synonyms  AS B ON B.object_id = OBJECT_ID(DestinationTable.Name)\r\n\t\t\t\t\t\t\t\t\t\tAND COALESCE(PARSENAME(base_object_name,4), @@SERVERNAME) = @@SERVERNAME\r\n\t\t\t\t\t\t\t\t\t\tAND COALESCE(PARSENAME(base_object_name,3), DB_NAME(DB_ID())) = DB_NAME(DB_ID())\r\n        INNER JOIN sys.tables   AS A ON A.object_id = OBJECT_ID(DestinationTable.Name)\r\n                                        OR A.object_id = OBJECT_ID(B.base_object_name)\r\nORDER BY DestinationName\r\n\r\n-- SELECT column information\r\nSELECT  DestinationTable.Name AS DestinationName ,\r\n        C.name AS ColumnName ,\r\n        C.column_id AS ColumnOrder ,\r\n        C.precision AS Precision ,\r\n        C.scale AS Scale ,\r\n        C.max_length AS MaxLength ,\r\n        C.collation_name AS Collation ,\r\n        C.Is_Identity AS IsIdentity ,\r\n        ( CASE WHEN EXISTS ( SELECT 1\r\n                             FROM   sys.index_columns AS X\r\n                             WHERE  X.index_id = B.index_id\r\n                                    AND X.object_id = B.object_id\r\n                                    AND X.column_id = C.column_id ) THEN 1\r\n               ELSE 0\r\n          END ) AS IsPrimaryKey ,\r\n        C.system_type_id AS System_Type_Id ,\r\n        D.Name AS TypeName,\r\n        (CASE WHEN E.base_object_name IS NOT NULL THEN 1 ELSE 0 END) AS IsSynonym,\r\n        D.is_user_defined,\r\n        F.name,\r\n\t\tCASE WHEN C.default_object_id  = 0 THEN 'ZZZ_NO_DEFAULT' ELSE ISNULL(OBJECT_DEFINITION(C.default_object_id), 'ZZZ_ERROR_DEFAULT_ZZZ') END AS DefaultValueSql,\r\n        C.is_nullable\r\nFROM    (@(Model.SelectDestination)) AS DestinationTable\r\n        LEFT JOIN sys.synonyms  AS E ON E.object_id = OBJECT_ID(DestinationTable.Name)\r\n\t\t\t\t\t\t\t\t\t\tAND COALESCE(PARSENAME(base_object_name,4), @@SERVERNAME) = @@SERVERNAME\r\n\t\t\t\t\t\t\t\t\t\tAND COALESCE(PARSENAME(base_object_name,3), DB_NAME(DB_ID())) = DB_NAME(DB_ID())\r\n        INNER JOIN sys.tables   AS A ON A.object_id = OBJECT_ID(DestinationTable.Name)\r\n                                        OR A.object_id = OBJECT_ID(E.base_object_name)\r\n        LEFT JOIN sys.indexes   AS B ON B.object_id = A.object_id\r\n                                        AND B.is_primary_key = 1\r\n        INNER JOIN sys.columns  AS C ON C.object_id = A.object_id\r\n        INNER JOIN sys.types    AS D ON D.system_type_id = C.system_type_id\r\n                                     AND D.user_type_id = C.user_type_id\r\n        INNER JOIN sys.schemas AS F ON D.schema_id = F.schema_id\r\nORDER BY DestinationName ,\r\n        ColumnOrder\r\n";
        List<string> list = new List<string>();
        for (int j = 0; j < tableNames.Length; j++)
        {
            DbParameter dbParameter = command.CreateParameter();
            string parameterName = "@Table_" + j;
            dbParameter.ParameterName = parameterName;
            dbParameter.Value = tableNames[j];
            command.Parameters.Add(dbParameter);
            // Each name becomes a one-row SELECT. Two names give "SELECT @Table_0 AS Name UNION
            // ALL SELECT @Table_1 AS Name", which stands in for the DestinationTable derived
            // table.
            list.Add("SELECT " + parameterName + " AS Name");
        }

        string selectDestination = string.Join(" UNION ALL ", list);
        // The placeholder occurs twice in the template, and Replace substitutes both, so both
        // result sets share the same parameters.
        return text.Replace("@(Model.SelectDestination)", selectDestination);
    }

    /// <summary>
    /// Builds a batch that copies each table's structure into a new temp table with SELECT TOP 0 *
    /// INTO. It then reads the copies' columns from tempdb catalogs in the ReadColumnInfo row
    /// layout and drops the copies. IsSynonym is always 0 and is_nullable always 1 in this form.
    /// </summary>
    internal string BuildTempTableQuery(DbCommand command, params string[] tableNames)
    {
        string text = "\r\n-- CREATE TEMPORARY TABLE\r\n@(Model.CreateTemporaryTable)\r\n\r\n-- SELECT column information\r\nSELECT  DestinationTable.Name AS DestinationName ,\r\n        C.name AS ColumnName ,\r\n        C.column_id AS ColumnOrder ,\r\n        C.precision AS Precision ,\r\n        C.scale AS Scale ,\r\n        C.max_length AS MaxLength ,\r\n        C.collation_name AS Collation ,\r\n        C.Is_Identity AS IsIdentity ,\r\n        ( CASE WHEN EXISTS ( SELECT 1\r\n                             FROM   tempdb.sys.index_columns AS X WITH (NOLOCK)\r\n                             WHERE  X.index_id = B.index_id\r\n                                    AND X.object_id = B.object_id\r\n                                    AND X.column_id = C.column_id ) THEN 1\r\n               ELSE 0\r\n          END ) AS IsPrimaryKey ,\r\n        C.system_type_id AS System_Type_Id ,\r\n        D.Name AS TypeName,\r\n        0 AS IsSynonym,\r\n        D.is_user_defined,\r\n        F.name,\r\n        CASE WHEN C.default_object_id  = 0 THEN 'ZZZ_NO_DEFAULT' ELSE ISNULL(OBJECT_DEFINITION(C.default_object_id), 'ZZZ_ERROR_DEFAULT_ZZZ') END AS DefaultValueSql,\r\n        CAST(1 AS bit) AS is_nullable\r\nFROM    (@(Model.SelectDestination)) AS DestinationTable\r\n        INNER JOIN tempdb.sys.tables   AS A WITH (NOLOCK) ON A.object_id = OBJECT_ID('tempdb..' + DestinationTable.TempName)\r\n        LEFT JOIN tempdb.sys.indexes   AS B WITH (NOLOCK) ON B.object_id = A.object_id\r\n                                        AND B.is_primary_key = 1\r\n        INNER JOIN tempdb.sys.columns  AS C WITH (NOLOCK) ON C.object_id = A.object_id\r\n        INNER JOIN tempdb.sys.types    AS D WITH (NOLOCK) ON D.system_type_id = C.system_type_id\r\n                                     AND D.user_type_id = C.user_type_id\r\n        INNER JOIN sys.schemas AS F WITH (NOLOCK) ON D.schema_id = F.schema_id\r\nORDER BY DestinationName ,\r\n        ColumnOrder\r\n\r\n-- DROP TEMPORARY TABLE\r\n@(Model.DropTemporaryTable)\r\n";
        StringBuilder createBuilder = new StringBuilder();
        StringBuilder dropBuilder = new StringBuilder();
        List<string> list = new List<string>();
        for (int j = 0; j < tableNames.Length; j++)
        {
            string name = tableNames[j];
            // A GUID without dashes gives a name like "#" followed by 32 hex digits, unique per
            // table and call.
            string tempName = "#" + Guid.NewGuid().ToString().Replace("-", "");

            // Here the table name is written into the SQL text as given, so it must already be a
            // valid (normalized) object name. ReadTableSchema passes bracketed names.
            createBuilder.AppendFormat("SELECT TOP 0 * INTO {1} FROM {0}" + Environment.NewLine, tableNames[j], tempName);
            dropBuilder.AppendFormat("DROP TABLE {0}" + Environment.NewLine, tempName);

            string value = "@Table_" + j;
            DbParameter dbParameter = command.CreateParameter();
            dbParameter.ParameterName = value;
            dbParameter.Value = name;
            command.Parameters.Add(dbParameter);

            // The temp name is bound as @Table_Temp_n. The query looks it up through
            // OBJECT_ID('tempdb..' + TempName).
            string tempParameterName = "@Table_Temp_" + j;
            DbParameter dbParameter2 = command.CreateParameter();
            dbParameter2.ParameterName = tempParameterName;
            dbParameter2.Value = tempName;
            command.Parameters.Add(dbParameter2);

            list.Add("SELECT " + value + " AS Name, " + dbParameter2 + " AS TempName");
        }
        string selectDestination = string.Join(" UNION ALL ", list);
        // All three placeholders are filled in: creates before the column SELECT and drops after
        // it.
        return text.Replace("@(Model.SelectDestination)", selectDestination).Replace("@(Model.CreateTemporaryTable)", createBuilder.ToString()).Replace("@(Model.DropTemporaryTable)", dropBuilder.ToString());
    }

    /// <summary>
    /// Opens its own connection through RetryingConnectionOpener and reads column rows for the temp
    /// copies of tableNames. Tables not yet present in tables are added, with every trigger flag
    /// and IsSynonym set to true and with how and hoz set. Rows for an existing entry append
    /// columns to it.
    /// </summary>
    internal void LoadTableColumns(string version, Dictionary<string, Table> tables, params string[] tableNames)
    {
        using RetryingConnectionOpener opener = new RetryingConnectionOpener(Operation);
        using DbCommand dbCommand = opener.Connection.CreateCommand();
        dbCommand.Transaction = Operation.Transaction;
        if (Operation.BatchTimeout > 0)
        {
            dbCommand.CommandTimeout = Operation.BatchTimeout;
        }

        // The command text and its parameters are built on this command, so the build must come
        // before the reader is executed.
        dbCommand.CommandText = BuildTempTableQuery(dbCommand, tableNames);

        using DbDataReader dbDataReader = ExecuteReaderWithRetry(dbCommand, CommandBehavior.Default, Operation, 0);
        // Rows arrive ordered by table name and column order, so columns are added in ordinal
        // order.
        while (dbDataReader.Read())
        {
            string name = dbDataReader.GetString(0);
            if (!tables.ContainsKey(name))
            {
                tables.Add(name, new Table
                {
                    Name = name,
                    ServerVersion = version,
                    IsSynonym = true,
                    HasInsertTrigger = true,
                    HasUpdateTrigger = true,
                    HasDeleteTrigger = true,
                    how = true,
                    hoz = true
                });
            }

            Table table = tables[name];
            ReadColumnInfo(table, dbDataReader);
        }
    }

    internal List<Table> ReadTablesFromSchema(RetryingConnectionOpener opener, params string[] tableNames)
    {
        List<Table> result = new List<Table>();

        string text = "SELECT @@VERSION;" + Environment.NewLine;

        string template = "SELECT TOP 0 * FROM {0};" + Environment.NewLine;

        string commandText = text + string.Join(Environment.NewLine, tableNames.Select((string f) => template.Replace("{0}", f)));

        using DbCommand dbCommand = opener.Connection.CreateCommand();

        dbCommand.Transaction = Operation.Transaction;
        if (Operation.BatchTimeout > 0)
        {
            dbCommand.CommandTimeout = Operation.BatchTimeout;
        }

        dbCommand.CommandText = commandText;

        // KeyInfo makes the provider fill key and identity details in the schema table. IsKey,
        // IsIdentity and related columns are read from it.
        using (DbDataReader dbDataReader = ExecuteReaderWithRetry(dbCommand, CommandBehavior.KeyInfo, Operation, 0))
        {
            dbDataReader.Read();

            string version = dbDataReader.GetString(0);
            // The loop runs once per result set after the version row. The index result.Count
            // equals the number of tables already built, which ties each set to its name.
            while (dbDataReader.NextResult())
            {
                DataTable schemaTable = dbDataReader.GetSchemaTable_Core();

                Table item = new Table
                {
                    Name = tableNames[result.Count],
                    ServerVersion = version,
                    hoz = true
                };
                result.Add(item);

                foreach (DataRow dataRow in schemaTable.Rows)
                {
                    Column column = new Column
                    {
                        EscapedName = "[" + dataRow["ColumnName"] + "]",
                        Name = dataRow["ColumnName"].ToString(),
                        Ordinal = Convert.ToInt32(dataRow["ColumnOrdinal"]),
                        Size = Convert.ToInt32(dataRow["ColumnSize"]),
                        IsPrimaryKey = Convert.ToBoolean(dataRow["IsKey"]),
                        IsIdentity = Convert.ToBoolean(dataRow["IsIdentity"]),
                        DbType = (SqlDbType)(int)dataRow["ProviderType"],
                        UdtTypeName = dataRow["UdtAssemblyQualifiedName"].ToString(),
                        IsNullable = Convert.ToBoolean(dataRow["AllowDBNull"])
                    };

                    string typeName = dataRow["DataTypeName"].ToString().ToLower_InvariantCulture_Core();
                    int size = Convert.ToInt32(dataRow["ColumnSize"]);
                    int precision = Convert.ToInt32(dataRow["NumericPrecision"]);
                    int scale = Convert.ToInt32(dataRow["NumericScale"]);

                    column.Precision = precision;
                    column.Scale = scale;
                    // No default information is available from a reader schema, so every column
                    // gets this fixed marker.
                    column.DefaultValueSql = "ZZZ_ERROR_DEFAULT_UNKNOWN_ZZZ";

                    if (typeName == "varchar" || typeName == "char" || typeName == "varbinary" || typeName == "binary")
                    {
                        column.hnu = true;
                        // Here the provider reports a (max) column with ColumnSize int.MaxValue,
                        // not -1 as sys.columns does. Any other size is used as reported.
                        if (size == int.MaxValue)
                        {
                            column.DataTypeName = typeName + "(max) NULL";
                        }
                        else
                        {
                            column.DataTypeName = typeName + "(" + size + ") NULL";
                        }
                    }
                    else if (typeName == "nvarchar" || typeName == "nchar")
                    {
                        column.hnu = true;
                        if (size == int.MaxValue)
                        {
                            column.DataTypeName = typeName + "(max) NULL";
                        }
                        else
                        {
                            column.DataTypeName = typeName + "(" + size + ") NULL";
                        }
                    }
                    else if (typeName == "datetime")
                    {
                        column.DataTypeName = "datetime NULL";
                    }
                    else if (typeName == "datetime2" || typeName == "datetimeoffset")
                    {
                        column.DataTypeName = typeName + "(" + scale + ") NULL";
                    }
                    else if (typeName == "decimal" || typeName == "numeric")
                    {
                        column.DataTypeName = typeName + "(" + precision + ", " + scale + ") NULL";
                    }
                    else if (typeName == "timestamp")
                    {
                        column.DataTypeName = "varbinary(8) NULL";
                    }
                    else if (typeName.Contains("sys.geometry"))
                    {
                        column.hnw = false;
                        column.DataTypeName = "geometry NULL";
                        column.UdtTypeName = "sqlgeometry";
                    }
                    else if (typeName.Contains("sys.geography"))
                    {
                        column.DataTypeName = "geography NULL";
                        column.UdtTypeName = "sqlgeography";
                    }
                    else if (typeName.Contains("sys.hierarchyid"))
                    {
                        column.DataTypeName = "hierarchyid NULL";
                        column.UdtTypeName = "hierarchyid";
                    }
                    else if ((SqlDbType)column.DbType == SqlDbType.Udt)
                    {
                        // Other Udt columns keep only the text after the last dot, e.g.
                        // "db.dbo.MyType" gives "MyType NULL" and UdtTypeName "MyType".
                        column.DataTypeName = dataRow["DataTypeName"].ToString().Split('.').Last() + " NULL";
                        column.UdtTypeName = dataRow["DataTypeName"].ToString().Split('.').Last();
                    }
                    else
                    {
                        // Any remaining type uses the provider's DataTypeName in its original
                        // case, e.g. "int NULL".
                        column.DataTypeName = dataRow["DataTypeName"] + " NULL";
                    }

                    if (typeName == "text" || typeName == "ntext" || typeName == "image")
                    {
                        column.Size = -1;
                    }
                    if (column.IsIdentity)
                    {
                        item.IdentityColumn = column;
                    }
                    if (column.IsPrimaryKey)
                    {
                        item.PrimaryKeys.Add(column);
                    }
                    item.Columns.Add(column);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Always queries the server (onlyMissing is false) for the operation's destination table, and
    /// refreshes the cache entry as a side effect.
    /// </summary>
    internal override Table GetInformationSchemaTable()
    {
        return ReadTableSchema(false, new string[1]
        {
            Operation.context.DestinationTableName
        });
    }

    internal override void Prepare()
    {
        // The batch size limit is derived from this parameter budget. Example: 10 columns give
        // 2090 / 10 = 209 records, so TempMinRecord is lowered to 209 if it was higher. count must
        // be above zero, since it is a divisor.
        int maxParameters = 2090;
        // Deletes use DeleteKeyColumns when it has entries, otherwise PrimaryKeyColumns. Every other action uses StagingColumns.
        int count = (Operation.ActionType == BulkOperationActionType.Delete) ? ((Operation.context.DeleteKeyColumns.Count > 0) ? Operation.context.DeleteKeyColumns.Count : Operation.context.PrimaryKeyColumns.Count) : Operation.context.StagingColumns.Count;
        int maxRecords = maxParameters / count;
        Operation.TempMinRecord = Math.Min(Operation.TempMinRecord, maxRecords);
    }

    /// <summary>
    /// Execution is delegated to the RowWriter field, the same instance that RunActions uses.
    /// </summary>
    internal override BulkOperationExecutor2 Executor
    {
        get
        {
            return RowWriter;
        }
    }

    /// <summary>
    /// ActionPlanner turns the operation into the list of OperationContext steps that RunActions
    /// later hands to RowWriter.
    /// </summary>
    internal override List<OperationContext> PlanActions()
    {
        return ActionPlanner.Execute(Operation);
    }

    internal override void RunActions(List<OperationContext> actions)
    {
        RowWriter.Execute(actions);
    }

    /// <summary>
    /// The key has the same form under which ReadTableSchema stores the destination table, so it
    /// can be used to look that table up in the shared cache.
    /// </summary>
    internal override string GetSchemaCacheKey()
    {
        return BuildQualifiedName(Operation.context.DestinationTableName);
    }

    /// <summary>
    /// Key format: runtime type full name, ";", DataSource, ".", Database, ".", normalized name.
    /// For this class on server "srv", database "db" and "dbo.Customer", it gives
    /// "SchemaLoader;srv.db.[dbo].[Customer]". It uses its own RetryingConnectionOpener for the
    /// connection properties.
    /// </summary>
    internal string BuildQualifiedName(string name)
    {
        using RetryingConnectionOpener opener = new RetryingConnectionOpener(Operation);
        DbConnection connection = opener.Connection;

        return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + NormalizeName(name);
    }

    /// <summary>
    /// Trims the name, brackets it unless it already starts with '[', and appends the suffix after
    /// a dot. " Orders " with "Id" gives "[Orders].Id". The suffix is not bracketed.
    /// </summary>
    internal override string BuildSubsetName(string name, string suffix)
    {
        name = name.Trim();
        return (name.StartsWith_InvariantCulture_Core("[") ? name : ('[' + name + ']')) + '.' + suffix;
    }

    /// <summary>
    /// Runs the actions; it is also exposed through Executor.
    /// </summary>
    internal BulkOperationProvider RowWriter = new BulkOperationProvider();

    /// <summary>
    /// Plans the actions in PlanActions.
    /// </summary>
    internal BulkOperationExecutor ActionPlanner = new BulkOperationExecutor();
}
