/*
 * Reads SQL Server table metadata for a bulk operation's destination tables and caches it:
 * columns, keys, identity, trigger flags and column type declarations. It also supplies the SQL
 * Server-specific naming, batch sizing and execution hooks for the base operation. LoadTables is
 * the main path. It first runs one catalog query built by BuildTableInfoQuery and turns each
 * column row into a Column through ReadColumnInfo. Names it cannot resolve are copied into
 * temporary tables and read from tempdb. When the catalog query fails with SQL error 229 or a
 * non-SQL DbException, it reads the schema of empty TOP 0 result sets instead. Every reader goes
 * through ExecuteReaderWithRetry, which repeats transient failures through HandleTransientRetry.
 * Shared state is the static connection-string list in BulkOperationManager and the table cache
 * keyed by BuildCacheKey.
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

internal class SqlServerMetadataProvider : SubsetBulkOperation {
    /// <summary>Determines whether the mapped columns contain user-defined (spatial) types and flags them.</summary>
    /// <param name="type">The type.</param>
    /// <param name="columnMappings">The column mappings.</param>
    /// <returns><c>true</c> if the mappings contain a user-defined type column; otherwise, <c>false</c>.</returns>
    internal static bool TryMarkGeographyColumns(BulkOperation type, List<ColumnMapping2> columnMappings) {
        // The answer is computed once per BulkOperation and kept in hasSpatial, so later calls
        // return the cached flag and ignore whatever mappings they receive.
        if (type.hasSpatial == null) {
            // Only mappings with a destination column of DbType Udt count; mappings with no
            // destination column are skipped, so an empty list stores false.
            if (columnMappings.Any(x => x.DestinationColumn != null && (SqlDbType)x.DestinationColumn.DbType == SqlDbType.Udt)) {
                foreach (var pair in columnMappings.Where(x => x.DestinationColumn != null && (SqlDbType)x.DestinationColumn.DbType == SqlDbType.Udt).Select(x => new DestinationSourcePair<Column, IAccessor>(x.DestinationColumn, x.Accessor))) {
                    // ReadColumnInfo and LoadTableSchemas set IsUpdatable to false only for
                    // geometry-typed UDT columns, so among UDT columns only those have their
                    // accessor flagged.
                    if (!pair.Destination.IsUpdatable) {
                        pair.Source.IsGeography = true;
                    }
                }
                // True is stored whenever any UDT column exists, even if no accessor was flagged
                // in the loop above.
                type.hasSpatial = true;
            } else {
                type.hasSpatial = false;
            }
        }
        return type.hasSpatial.Value;
    }

    /// <summary>Executes the reader.</summary>
    /// <param name="command">The command.</param>
    /// <param name="behavior">The behavior.</param>
    /// <param name="type">The type.</param>
    /// <param name="retryCount">The retry count.</param>
    /// <returns>DbDataReader.</returns>
    public DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior behavior, BulkOperation type, int retryCount = 0) {

        DbDataReader result;
        // retryCount is the number of attempts already made: 0 on the first call, then 1, 2 and so
        // on as HandleTransientRetry calls back into this method.
        var retry = retryCount;
        try {

            // The executing, executed and failed log entries are written only when the operation
            // asks for timing.
            if (type.IsStopwatchRequired()) {
                type.LogExecutingCommand(command);
            }

            result = command.ExecuteReader(behavior);

            if (type.IsStopwatchRequired()) {
                type.LogExecutedCommand(command, "SqlDataReader");
            }

        } catch (DbException ex) {
            // Retries happen only for errors that DbExceptionExtensions classifies as transient
            // and only when RetryCount is positive. With RetryCount 0, a transient error is logged
            // and rethrown like any other error.
            if (DbExceptionExtensions.IsTransientError(ex) && type.RetryCount > 0) {
                // The lambda calls this method again with the incremented attempt number, so each
                // retry is a recursive call that reuses the same command and behavior.
                result = HandleTransientRetry(type, retry, ex, r => ExecuteReaderWithRetry(command, behavior, type, r));
            } else {
                if (type.IsStopwatchRequired()) {
                    type.LogFailedCommand(ex);
                }
                // A bare throw rethrows the original DbException with its stack trace intact.
                throw;
            }
        }

        return result;
    }

    /// <summary>Executes the SQL retry logic.</summary>
    /// <typeparam name="T0">the type return.</typeparam>
    /// <param name="type">The type.</param>
    /// <param name="retry">The retry.</param>
    /// <param name="ex">The ex.</param>
    /// <param name="func">The function.</param>
    /// <returns>The type of return object.</returns>
    /// <exception cref="System.Exception">Throws a new exception.</exception>
    public static T0 HandleTransientRetry<T0>(BulkOperation type, int retry, DbException ex, Func<int, T0> func) {

        // Worked example with RetryCount 3: attempts run with retry 0, 1 and 2, and each failure
        // here passes 1, 2 and 3 to func. The failure at retry 3 fails this test, so four
        // executions take place before the wrapping exception is thrown.
        if (retry < type.RetryCount) {

            // A zero RetryInterval skips the sleep but still writes the retry log entry, so
            // retries run back to back.
            if (type.RetryInterval != default(TimeSpan)) {
                if (type.IsStopwatchRequired()) {
                    type.LogRetryingAfterError(ex, type.RetryInterval);
                }
                // Thread.Sleep blocks the calling thread for the whole interval.
                Thread.Sleep(type.RetryInterval);
            } else {
                if (type.IsStopwatchRequired()) {
                    type.LogRetryingAfterError(ex, type.RetryInterval);
                }
            }

            retry++;
            return func.Invoke(retry);
        }

        // The transient DbException becomes the InnerException, and the message reports the
        // configured RetryCount rather than the attempt number.
        var exception = new Exception(String.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", type.RetryCount), ex);
        if (type.IsStopwatchRequired()) {
            type.LogException(exception);
        }
        throw exception;
        
    }

    /// <summary>Escape the object name by adding characters.</summary>
    /// <param name="escapeName"></param>
    /// <returns></returns>
    internal override string BuildSubsetName(string escapeName) {
        // The name is wrapped as given, so "Orders" becomes "[Orders]". A name that already has
        // brackets gets a second pair.
        return '[' + escapeName + ']';
    }

    /// <summary>
    /// Static twin of BuildSubsetName for callers without an instance.
    /// </summary>
    internal static string WrapInBrackets(string escapeName) {
        return '[' + escapeName + ']';
    }

    internal override string GetSubsetName(string escapeName) {
        // A leading '[' is taken to mean the whole name is already escaped, so "[dbo].Orders" is
        // returned unchanged.
        if (escapeName.StartsWith_InvariantCulture_Core("[")) {
            return escapeName;
        }
        
        if (escapeName.Contains(".")) {
            // When Operation.DisableDotCheckForEscapeTableName is set, a dotted name falls through
            // and is bracketed as a single identifier: "a.b" becomes "[a.b]".
            if (!Operation.DisableDotCheckForEscapeTableName) {
                // Each dot-separated part is bracketed, so "a.b.c" becomes "[a].[b].[c]", as
                // SqlServerDialect.QuoteTableName does it. Names that already start with '[' are
                // returned unchanged.
                return SqlServerDialect.QuoteTableName(escapeName);
            }
        }

        return '[' + escapeName + ']';
    }

    #region Methods - Other

    /// <summary>Executes the SQL table full information.</summary>
    /// <param name="tableName">Whether the names must be escaped and the cached tables skipped.</param>
    /// <param name="schemas">The schemas.</param>
    /// <returns>InformationSchemaTable.</returns>
    internal Table LoadTables(bool tableName, params string[] schemas) {
        // With the flag set, names are escaped and any name already in TableCache is dropped. A
        // call where every name is cached therefore returns null at the next check. With the flag
        // off, names are used exactly as passed.
        if (tableName) {
            schemas = schemas.Select(GetSubsetName).ToArray();
            schemas = schemas.Where(x => !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(x))).ToArray();
        }

        if (schemas.Length == 0) {
            // Null is the result for an empty request or a fully cached one; callers must read
            // TableCache in that case.
            return null;
        }

        var tables = new Dictionary<string, Table>();
        // Stays null if the catalog query never returns its @@VERSION row. The temp-table lookup
        // below is then skipped.
        string version = null;

        // Read schema information

        using (var connection = new RetryingConnectionInitializer(Operation)) {

            // A connection string in this static list had the catalog query fail earlier. Such
            // connections go straight to the TOP 0 schema read and never retry the catalog query.
            if (BulkOperationManager.columnNameList.Contains(connection.Connection.ConnectionString)) {
                tables = LoadTableSchemas(connection, schemas).ToDictionary(x => x.Name);

                // A count mismatch means some names produced no result set. The names listed in
                // the message are the requested names that are not keys of the result.
                if (tables.Count != schemas.Length) {
                    var unresolved = String.Join(", ", schemas.Where(x => !tables.ContainsKey(x)));
                    throw new Exception(string.Format("One or more table could not be found in the database: {0}", unresolved));
                }
            } else {
                try {
                    using (var command = connection.Connection.CreateCommand()) {

                        command.Transaction = Operation.Transaction;

                        if (Operation.BatchTimeout > 0) {
                            command.CommandTimeout = Operation.BatchTimeout;
                        }

                        // Names are bound as @Table_0, @Table_1 and so on, so the query text holds
                        // no table names.
                        command.CommandText = BuildTableInfoQuery(command, schemas);

                        using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation)) {

                            // The first result set is the single @@VERSION row. Its text is stored
                            // on each table and later checked for " Azure ".
                            reader.Read();
                            version = reader.GetString(0);

                            reader.NextResult();

                            // The Name column echoes the bound parameter value, so the dictionary
                            // keys are exactly the requested strings. A name that is not a user
                            // table (through a local synonym or directly) yields no row here.
                            while (reader.Read()) {
                                var table = new Table {
                                    Name = reader.GetString(0),
                                    ServerVersion = version,
                                };
                                var value = reader.GetValue(1);
                                table.HasInsertTrigger = value != DBNull.Value && Convert.ToBoolean(value);
                                value = reader.GetValue(2);
                                table.HasUpdateTrigger = value != DBNull.Value && Convert.ToBoolean(value);
                                value = reader.GetValue(3);
                                table.HasDeleteTrigger = value != DBNull.Value && Convert.ToBoolean(value);
                                tables.Add(table.Name, table);
                            }

                            reader.NextResult();

                            while (reader.Read()) {
                                var name = reader.GetString(0);
                                // Column rows use the same joins as the table rows, so every name
                                // seen here was added in the previous loop.
                                var table = tables[name];
                                // Index 11 is the IsSynonym column. A table reached through a
                                // local synonym is therefore marked as a view.
                                table.IsView = reader.GetInt32(11) == 1;

                                ReadColumnInfo(table, reader);
                            }
                        }
                    }

                    // Names missing from the catalog result are retried as temporary tables, which
                    // do not appear in the current database's sys.tables.
                    if (tables.Count != schemas.Length) {

                        // create temporary table
                        if (version != null) {
                            var unresolvedSchemas = schemas.Where(x => !tables.ContainsKey(x)).ToArray();

                            // The version string is kept only for Azure servers; any other server
                            // is recorded as the plain text "SQL Server".
                            LoadTempTableMetadata(version.Contains(" Azure ") ? version : "SQL Server", tables, unresolvedSchemas);
                        }

                        if (tables.Count != schemas.Length) {

                            var unresolved = String.Join(", ", schemas.Where(x => !tables.ContainsKey(x)));
                            throw new Exception(string.Format("One or more table could not be found in the database: {0}", unresolved));
                        }
                    }
                } catch (DbException ex) {
                    // Only SQL error 229 or a DbException that is not a SqlException leads to the
                    // fallback; any other SQL error is rethrown. The connection string is recorded
                    // first, so every later call on this connection skips the catalog query.
                    if (CoreExtensions.IsSqlException(ex) && CoreExtensions.GetSqlErrorNumber(ex) != 229) {
                        throw;
                    }

                    BulkOperationManager.columnNameList.Add(connection.Connection.ConnectionString);
                    tables = LoadTableSchemas(connection, schemas).ToDictionary(x => x.Name);

                    if (tables.Count != schemas.Length) {
                        var unresolved = String.Join(", ", schemas.Where(x => !tables.ContainsKey(x)));
                        throw new Exception(string.Format("One or more table could not be found in the database: {0}", unresolved));
                    }
                }
            }
        }

        // With the global override on, every table is treated as having all three trigger kinds,
        // whatever the catalog reported.
        if (BulkOperationManager.ForceTriggerResolution) {
            foreach (var table in tables.Values) {
                table.HasDeleteTrigger = true;
                table.HasInsertTrigger = true;
                table.HasUpdateTrigger = true;
            }
        }

        foreach (var pair in tables) {
            var table = pair.Value;

            foreach (var column in table.Columns) {
                // ColumnsByName uses Add, so a second column with exactly the same name would
                // throw.
                table.ColumnsByName.Add(column.Name, column);

                // Column names that differ only by case are recorded in CaseDuplicateNames, and only the
                // first one stays reachable through the case-insensitive lookup.
                if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name)) {
                    table.CaseDuplicateNames.Add(column.Name);
                } else {
                    table.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            // A bracketed temporary table name such as "[#Temp]" has '#' at index 1. Such tables
            // are flagged IsAutoGenerated and are never cached.
            if (table.Name.IndexOf('#') != 1) { // <> Temporary tables have the hash in position 1 e.g. [#TableName]

                // Cached entries are replaced by AddOrUpdate, so a reload overwrites the stale
                // Table under the same key.
                if (!Operation.DisableInformationSchemaCache) {

                    // Add to cache
                    var informationSchemaTableName = BuildCacheKey(table.Name);

                    InformationSchemaManager.TableCache.AddOrUpdate(informationSchemaTableName, table, (k, v) => table);
                }
            } else {
                table.IsAutoGenerated = true;
            }
        }

        // The result is the first entry the dictionary enumerates; the other loaded tables reach
        // callers only through the cache. First throws if tables is empty.
        var first = tables.First();
        return first.Value;
    }

    internal void ReadColumnInfo(Table table, DbDataReader reader) {
        // Column positions follow the SELECT list of the column query: 0 name of the table, 1
        // column name, and so on up to 15 is_nullable. The temp-table query keeps the same order.
        var column = new Column();
        table.Columns.Add(column);

        column.Name = reader.GetString(1);
        // The column name is bracketed as-is for later SQL text.
        column.EscapedName = "[" + column.Name + "]";
        column.Ordinal = reader.GetInt32(2);

        // Decimal Precision 
        var precision = Convert.ToInt32(reader.GetValue(3));

        // Decimal Scale
        var scale = Convert.ToInt32(reader.GetValue(4));
        column.Precision = precision;
        column.Scale = scale;

        // Size (MaxLength)
        var size = Convert.ToInt32(reader.GetValue(5));
        // max_length is in bytes, and -1 means (max). It is stored raw here and adjusted below for
        // nchar, nvarchar, text, ntext and image.
        column.Size = size;

        // Collation
        var collationValue = reader.GetValue(6);
        // A null collation becomes an empty string. Non-character types have no collation, so the
        // empty string sends string types to the branches without COLLATE.
        var collation = collationValue != DBNull.Value ? Convert.ToString(collationValue) : "";

        column.IsIdentity = reader.GetBoolean(7);

        // Primary Key
        column.IsPrimaryKey = reader.GetValue(8).ToString() == "1";

        // ColumnSystemTypeId
        var columnType = Convert.ToInt32(reader.GetByte(9));
        // system_type_id is a byte in sys.columns. The SqlTypeMapper result is stored as DbType
        // and cast back to SqlDbType in the checks below.
        column.DbType = SqlTypeMapper.ToSqlDbType(columnType);

        var typeName = reader.GetString(10);
        var typeNameLower = typeName.ToLowerInvariant();
        var schema = reader.GetString(13);
        var isUserDefined = false;
        // Reads the DefaultValueSql column. That column holds 'ZZZ_NO_DEFAULT' when the column has
        // no default and 'ZZZ_ERROR_DEFAULT_ZZZ' when OBJECT_DEFINITION returns null.
        var defaultValueSql = reader.GetValue(14);

        // Default value
        column.DefaultValueSql = defaultValueSql != DBNull.Value ? Convert.ToString(defaultValueSql) : "";

        // Index 15 is is_nullable, so IsSearchable holds the column's nullability.
        column.IsSearchable = reader.GetBoolean(15);

        // UDT names are matched by substring, so a schema-qualified type name containing
        // "geometry" still maps to "sqlgeometry". Unknown UDTs keep their lowercased type name.
        if ((SqlDbType)column.DbType == SqlDbType.Udt) {
            if (typeNameLower.Contains("geometry")) {
                // Only geometry is made non-updatable, which is what TryMarkGeographyColumns later
                // keys on.
                column.IsUpdatable = false;
                column.UdtTypeName = "sqlgeometry";

            } else if (typeNameLower.Contains("geography")) {
                column.UdtTypeName = "sqlgeography";
                
            } else if (typeNameLower.Contains("hierarchyid")) {
                column.UdtTypeName = "hierarchyid";

            } else {
                column.UdtTypeName = typeNameLower;
            }
        }

        // Is user-defined type ?
        if (reader.GetBoolean(12)) {
            isUserDefined = true;
            // One column of a user-defined type marks the whole table read-only.
            table.IsReadOnly = true;
        }

        // ClientName is the column declaration text, always ending in NULL. Example: varchar with
        // max_length 50 and no collation gives "varchar(50) NULL", and -1 gives "varchar(max)
        // NULL".
        if (typeNameLower == "varchar" || typeNameLower == "char" || typeNameLower == "varbinary" || typeNameLower == "binary") {
            if (collation != "") {
                if (size == -1) {
                    column.ClientName = typeNameLower + " (max) " + " COLLATE " + collation + (" NULL");
                } else {
                    column.ClientName = typeNameLower + "(" + size + ") COLLATE " + collation + (" NULL");
                }
            } else {
                // IsNullable is set only on the branches without a collation; the COLLATE branches
                // leave it unchanged.
                column.IsNullable = true;

                if (size == -1) {
                    column.ClientName = typeNameLower + "(max) NULL";
                } else {
                    column.ClientName = typeNameLower + "(" + size + ") NULL";
                }
            }
        } else if (typeNameLower == "nvarchar" || typeNameLower == "nchar") {
            if (collation != "") {
                if (size == -1) {
                    column.ClientName = typeNameLower + " (max) " + " COLLATE " + collation + (" NULL");
                } else {
                    // nchar and nvarchar lengths are in bytes with two bytes per character.
                    // Example: max_length 100 gives "nvarchar(50) COLLATE ... NULL", and Size is
                    // set to 50.
                    column.ClientName = typeNameLower + "(" + (size / 2) + ") COLLATE " + collation + (" NULL");
                    column.Size = size / 2;
                }
            } else {
                column.IsNullable = true;

                if (size == -1) {
                    column.ClientName = typeNameLower + "(max) NULL";
                } else {
                    // On this branch the declaration is halved but Size keeps the byte count.
                    // Example: 100 gives "nchar(50) NULL" while Size stays 100.
                    column.ClientName = typeNameLower + "(" + (size / 2) + ") NULL";
                }
            }
        } else if (typeNameLower == "datetime") {
            column.ClientName = "datetime NULL";
        } else if (typeNameLower == "datetime2" || typeNameLower == "datetimeoffset") {
            // For datetime2 and datetimeoffset the scale is the fractional-second precision.
            // Example: scale 7 gives "datetime2(7) NULL".
            column.ClientName = typeNameLower + "(" + scale + ") NULL";
        } else if (typeNameLower == "decimal" || typeNameLower == "numeric") {
            column.ClientName = typeNameLower + "(" + precision + ", " + scale + ") NULL";
        } else if (typeNameLower.Contains("geometry")) {
            column.ClientName = "geometry NULL";

        } else if (typeNameLower.Contains("geography")) {
            column.ClientName = "geography NULL";
            
        } else if (typeNameLower.Contains("hierarchyid")) {
            column.ClientName = "hierarchyid NULL";
                        
        } else if (typeNameLower == "timestamp") {
            // timestamp/rowversion values are declared as varbinary(8), so they can be held as
            // plain binary.
            column.ClientName = "varbinary(8) NULL";

        } else {
            
            if (isUserDefined) {
                // User-defined types keep the catalog's casing; other types are lowercased. Both
                // are schema-qualified, e.g. "[sys].[int] NULL".
                column.ClientName = "[" + schema + "].[" + typeName + "] NULL";
            } else {
                
                column.ClientName = "[" + schema + "].[" + typeNameLower + "] NULL";
            }
        }

        if (typeNameLower == "text" || typeNameLower == "ntext" || typeNameLower == "image") {
            // Legacy large types report a fixed max_length, so Size is forced to -1 so they are
            // handled like (max).
            column.Size = -1;
        }

        // Is identity ?
        if (column.IsIdentity) {
            // Each identity column replaces the previous one, so the last identity row read is the
            // one kept.
            table.IdentityColumn = column;
        }

        // Primary keys
        if (column.IsPrimaryKey) {
            table.PrimaryKeys.Add(column);
        }
    }


    internal string BuildTableInfoQuery(DbCommand command, params string[] values) {

        // Holds one "SELECT @Table_i AS Name" fragment per requested name.
        var results = new List<string> { };


        // The query returns three result sets in the order LoadTables reads them: the @@VERSION
        // row, then one trigger-flag row per resolved table, then column rows ordered by table and
        // column_id. Synonyms are followed only when their base object is on this server and in
        // this database.
        const string queryServer = @"
-- SELECT server information
SELECT  @@VERSION

-- SELECT table information
SELECT  DestinationTable.Name AS DestinationName ,
        ( SELECT    1
          WHERE     EXISTS ( SELECT 1
                             FROM   sys.triggers AS X
                             WHERE  X.parent_id = A.object_id
                                    AND X.is_disabled = 0
                                    AND OBJECTPROPERTY(X.object_id,
                                                       'ExecIsInsertTrigger') = 1 )
        ) AS HasInsertTrigger ,
        ( SELECT    1
          WHERE     EXISTS ( SELECT 1
                             FROM   sys.triggers AS X
                             WHERE  X.parent_id = A.object_id
                                    AND X.is_disabled = 0
                                    AND OBJECTPROPERTY(X.object_id,
                                                       'ExecIsUpdateTrigger') = 1 )
        ) AS HasUpdateTrigger ,
        ( SELECT    1
          WHERE     EXISTS ( SELECT 1
                             FROM   sys.triggers AS X
                             WHERE  X.parent_id = A.object_id
                                    AND X.is_disabled = 0
                                    AND OBJECTPROPERTY(X.object_id,
                                                       'ExecIsDeleteTrigger') = 1 )
        ) AS HasDeleteTrigger
FROM    (@(Model.SelectDestination)) AS DestinationTable  
        LEFT JOIN sys.synonyms  AS B ON B.object_id = OBJECT_ID(DestinationTable.Name)
										AND COALESCE(PARSENAME(base_object_name,4), @@SERVERNAME) = @@SERVERNAME
										AND COALESCE(PARSENAME(base_object_name,3), DB_NAME(DB_ID())) = DB_NAME(DB_ID())
        INNER JOIN sys.tables   AS A ON A.object_id = OBJECT_ID(DestinationTable.Name)
                                        OR A.object_id = OBJECT_ID(B.base_object_name)
ORDER BY DestinationName

-- SELECT column information
SELECT  DestinationTable.Name AS DestinationName ,
        C.name AS ColumnName ,
        C.column_id AS ColumnOrder ,
        C.precision AS Precision ,
        C.scale AS Scale ,
        C.max_length AS MaxLength ,
        C.collation_name AS Collation ,
        C.Is_Identity AS IsIdentity ,
        ( CASE WHEN EXISTS ( SELECT 1
                             FROM   sys.index_columns AS X
                             WHERE  X.index_id = B.index_id
                                    AND X.object_id = B.object_id
                                    AND X.column_id = C.column_id ) THEN 1
               ELSE 0
          END ) AS IsPrimaryKey ,
        C.system_type_id AS System_Type_Id ,
        D.Name AS TypeName,
        (CASE WHEN E.base_object_name IS NOT NULL THEN 1 ELSE 0 END) AS IsSynonym,
        D.is_user_defined,
        F.name,
		CASE WHEN C.default_object_id  = 0 THEN 'ZZZ_NO_DEFAULT' ELSE ISNULL(OBJECT_DEFINITION(C.default_object_id), 'ZZZ_ERROR_DEFAULT_ZZZ') END AS DefaultValueSql,
        C.is_nullable
FROM    (@(Model.SelectDestination)) AS DestinationTable
        LEFT JOIN sys.synonyms  AS E ON E.object_id = OBJECT_ID(DestinationTable.Name)
										AND COALESCE(PARSENAME(base_object_name,4), @@SERVERNAME) = @@SERVERNAME
										AND COALESCE(PARSENAME(base_object_name,3), DB_NAME(DB_ID())) = DB_NAME(DB_ID())
        INNER JOIN sys.tables   AS A ON A.object_id = OBJECT_ID(DestinationTable.Name)
                                        OR A.object_id = OBJECT_ID(E.base_object_name)
        LEFT JOIN sys.indexes   AS B ON B.object_id = A.object_id
                                        AND B.is_primary_key = 1
        INNER JOIN sys.columns  AS C ON C.object_id = A.object_id
        INNER JOIN sys.types    AS D ON D.system_type_id = C.system_type_id
                                     AND D.user_type_id = C.user_type_id
        INNER JOIN sys.schemas AS F ON D.schema_id = F.schema_id
ORDER BY DestinationName ,
        ColumnOrder
";

        // Each name becomes a separate parameter. Example: two names give "SELECT @Table_0 AS Name
        // UNION ALL SELECT @Table_1 AS Name" as the derived table.
        for (var i = 0; i < values.Length; i++) {
            var parameter = command.CreateParameter();

            var value = "@Table_" + i;
            parameter.ParameterName = value;
            parameter.Value = values[i];

            results.Add("SELECT " + value + " AS Name");

            command.Parameters.Add(parameter);
        }

        var resultsText = string.Join(" UNION ALL ", results);

        // Both SELECTs contain the placeholder, and Replace substitutes every occurrence, so the
        // table and column result sets use the same name list.
        return queryServer.Replace("@(Model.SelectDestination)", resultsText);
    }


    internal string BuildTempTableQuery(DbCommand command, params string[] values) {

        var results = new List<string>();
        var parameterValue = default(DbParameter);
        var parameterTempName = default(DbParameter);
        var command1 = new StringBuilder();
        var command2 = new StringBuilder();

        // The batch first creates an empty copy of each source table as a temp table and reads its
        // columns from tempdb. It then drops the copies in the same batch, so the reader sees only
        // the column result set.
        const string queryServer = @"
-- CREATE TEMPORARY TABLE
@(Model.CreateTemporaryTable)

-- SELECT column information
SELECT  DestinationTable.Name AS DestinationName ,
        C.name AS ColumnName ,
        C.column_id AS ColumnOrder ,
        C.precision AS Precision ,
        C.scale AS Scale ,
        C.max_length AS MaxLength ,
        C.collation_name AS Collation ,
        C.Is_Identity AS IsIdentity ,
        ( CASE WHEN EXISTS ( SELECT 1
                             FROM   tempdb.sys.index_columns AS X WITH (NOLOCK)
                             WHERE  X.index_id = B.index_id
                                    AND X.object_id = B.object_id
                                    AND X.column_id = C.column_id ) THEN 1
               ELSE 0
          END ) AS IsPrimaryKey ,
        C.system_type_id AS System_Type_Id ,
        D.Name AS TypeName,
        0 AS IsSynonym,
        D.is_user_defined,
        F.name,
        CASE WHEN C.default_object_id  = 0 THEN 'ZZZ_NO_DEFAULT' ELSE ISNULL(OBJECT_DEFINITION(C.default_object_id), 'ZZZ_ERROR_DEFAULT_ZZZ') END AS DefaultValueSql,
        CAST(1 AS bit) AS is_nullable
FROM    (@(Model.SelectDestination)) AS DestinationTable
        INNER JOIN tempdb.sys.tables   AS A WITH (NOLOCK) ON A.object_id = OBJECT_ID('tempdb..' + DestinationTable.TempName)
        LEFT JOIN tempdb.sys.indexes   AS B WITH (NOLOCK) ON B.object_id = A.object_id
                                        AND B.is_primary_key = 1
        INNER JOIN tempdb.sys.columns  AS C WITH (NOLOCK) ON C.object_id = A.object_id
        INNER JOIN tempdb.sys.types    AS D WITH (NOLOCK) ON D.system_type_id = C.system_type_id
                                     AND D.user_type_id = C.user_type_id
        INNER JOIN sys.schemas AS F WITH (NOLOCK) ON D.schema_id = F.schema_id
ORDER BY DestinationName ,
        ColumnOrder

-- DROP TEMPORARY TABLE
@(Model.DropTemporaryTable)
";

        for (var i = 0; i < values.Length; i++) {
            var value = values[i];
            // "#" plus a GUID without dashes gives a unique 33-character temp name per source
            // table and per call.
            var tempName = "#" + Guid.NewGuid().ToString().Replace("-", "");
            var tempTableName = string.Concat("@Table_", i.ToString());

            parameterValue = command.CreateParameter();
            parameterValue.ParameterName = tempTableName;
            parameterValue.Value = value;

            command.Parameters.Add(parameterValue);

            parameterTempName = command.CreateParameter();
            var parameterNameTempName = "@Table_Temp_" + i;
            parameterTempName.ParameterName = parameterNameTempName;
            parameterTempName.Value = tempName;

            command.Parameters.Add(parameterTempName);

            // The source name goes into the SELECT INTO text exactly as passed. Only the Name and
            // TempName columns of the lookup are bound as parameters.
            command1.AppendFormat("SELECT TOP 0 * INTO {1} FROM {0}" + Environment.NewLine, values[i], tempName);
            command2.AppendFormat("DROP TABLE {0}" + Environment.NewLine, tempName);

            // The derived table pairs each requested name with its temp name, so
            // OBJECT_ID('tempdb..' + TempName) finds the copy.
            results.Add("SELECT " + tempTableName + " AS Name, " + parameterTempName + " AS TempName");
        }
        var resultsText = string.Join(" UNION ALL ", results);

        // The three placeholders are replaced independently, which puts the CREATE statements
        // before the column SELECT and the DROP statements after it.
        return queryServer.Replace("@(Model.SelectDestination)", resultsText).Replace("@(Model.CreateTemporaryTable)", command1.ToString()).Replace("@(Model.DropTemporaryTable)", command2.ToString());
    }


    /// <summary>
    /// Callers pass the names the catalog query could not resolve. Tables are added to the caller's
    /// dictionary in place, so LoadTables can recount afterwards.
    /// </summary>
    internal void LoadTempTableMetadata(string version, Dictionary<string, Table> tables, params string[] unresolvedSchemas) {

        // A separate connection from RetryingConnectionInitializer runs this batch; the command
        // joins Operation.Transaction.
        using (var sqlconnection = new RetryingConnectionInitializer(Operation))
        using (var command = sqlconnection.Connection.CreateCommand()) {

            command.Transaction = Operation.Transaction;

            if (Operation.BatchTimeout > 0) {
                command.CommandTimeout = Operation.BatchTimeout;
            }

            command.CommandText = BuildTempTableQuery(command, unresolvedSchemas);

            using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation)) {

                // Rows come ordered by table name and column order, one per column. A Table is
                // created the first time its name appears.
                while (reader.Read()) {
                    var name = reader.GetString(0);

                    if (!tables.ContainsKey(name)) {
                        tables.Add(name, new Table { Name = name, ServerVersion = version, IsView = true, HasInsertTrigger = true, HasUpdateTrigger = true, HasDeleteTrigger = true, IsSystemTable = true, IsMemoryOptimized = true }); // temp table has always nullable type whatever the schema
                    }

                    var table = tables[name];

                    // ReadColumnInfo reads the same column positions as for the catalog query.
                    // Here is_nullable is always 1, so every column gets IsSearchable set.
                    ReadColumnInfo(table, reader);
                }
            }
        }
    }


    /// <summary>Reads the table information from the schema of empty result sets.</summary>
    /// <param name="sqlconnection">The connection.</param>
    /// <param name="unresolvedSchemas">The unresolved schemas.</param>
    /// <returns>The tables.</returns>
    internal List<Table> LoadTableSchemas(RetryingConnectionInitializer sqlconnection, params string[] unresolvedSchemas) {
        var tables = new List<Table>();
        var templateFormatCommand = @"SELECT TOP 0 * FROM {0};" + Environment.NewLine;
        // The batch is "SELECT @@VERSION;" followed by one "SELECT TOP 0 * FROM name;" per name.
        // The names are inserted into the text as given, so they must already be valid SQL Server
        // names.
        var createCommand = @"SELECT @@VERSION;" + Environment.NewLine + string.Join(Environment.NewLine, unresolvedSchemas.Select(x=>templateFormatCommand.Replace("{0}", x)));

        using (var command = sqlconnection.Connection.CreateCommand()) {

            command.Transaction = Operation.Transaction;

            if (Operation.BatchTimeout > 0) {
                command.CommandTimeout = Operation.BatchTimeout;
            }

            command.CommandText = createCommand;

            // KeyInfo makes the provider fill key and identity columns of the schema table, such
            // as IsKey and IsIdentity, which are read below.
            using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation)) {
                reader.Read();
                var version2 = reader.GetString(0);
                // Each later result set belongs to the next requested name in order. tables.Count
                // is the index of the name being read, so a failed SELECT throws rather than
                // shifting names.
                while (reader.NextResult()) {
                    var schemaTable = reader.GetSchemaTable_Core();
                    // Tables read this way carry no trigger flags and get IsMemoryOptimized set.
                    var table = new Table { Name = unresolvedSchemas[tables.Count], ServerVersion = version2, IsMemoryOptimized = true };
                    tables.Add(table);

                    foreach (DataRow row in schemaTable.Rows) {

                        var column = new Column { 
                            EscapedName = '[' + row["ColumnName"].ToString() + ']',
                            Name = row["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                            Size = Convert.ToInt32(row["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                            IsIdentity = Convert.ToBoolean(row["IsIdentity"]),
                            DbType = (SqlDbType)Convert.ToInt32(row["ProviderType"]),
                            UdtTypeName = row["UdtAssemblyQualifiedName"].ToString(),
                            IsSearchable = Convert.ToBoolean(row["AllowDBNull"])
                        };

                        var typeName = CoreExtensions.ToLower_InvariantCulture_Core(row["DataTypeName"].ToString());
                        var columnSize = Convert.ToInt32(row["ColumnSize"]);
                        var precision = Convert.ToInt32(row["NumericPrecision"]);
                        var scale = Convert.ToInt32(row["NumericScale"]);

                        column.Precision = precision;
                        column.Scale = scale;
                        // The schema table does not expose defaults, so every column gets this
                        // marker instead of a definition.
                        column.DefaultValueSql = "ZZZ_ERROR_DEFAULT_UNKNOWN_ZZZ";

                        // create table information
                        if (typeName == "varchar" || typeName == "char" || typeName == "varbinary" || typeName == "binary") {
                            column.IsNullable = true;
                            // Here ColumnSize is in characters, and (max) columns report
                            // int.MaxValue instead of -1, so nvarchar is not halved on this path.
                            if (columnSize == int.MaxValue) {
                                column.ClientName = typeName + "(max) NULL";
                            } else {
                                column.ClientName = typeName + "(" + columnSize + ") NULL";
                            }
                        } else if (typeName == "nvarchar" || typeName == "nchar") {
                            column.IsNullable = true;
                            if (columnSize == int.MaxValue) {
                                column.ClientName = typeName + "(max) NULL";
                            } else {
                                column.ClientName = typeName + "(" + columnSize + ") NULL";
                            }
                        } else if (typeName == "datetime") {
                            column.ClientName = "datetime NULL";
                        } else if (typeName == "datetime2" || typeName == "datetimeoffset") {
                            column.ClientName = typeName + "(" + scale + ") NULL";
                        } else if (typeName == "decimal" || typeName == "numeric") {
                            column.ClientName = typeName + "(" + precision + ", " + scale + ") NULL";
                        } else if (typeName == "timestamp") {
                            column.ClientName = "varbinary(8) NULL";
                        } else if (typeName.Contains("sys.geometry")) {
                            column.IsUpdatable = false;
                            column.ClientName = "geometry NULL";
                            column.UdtTypeName = "sqlgeometry";
                        } else if (typeName.Contains("sys.geography")) {
                            column.ClientName = "geography NULL";
                            column.UdtTypeName = "sqlgeography";
                        } else if (typeName.Contains("sys.hierarchyid")) {
                            column.ClientName = "hierarchyid NULL";
                            column.UdtTypeName = "hierarchyid";
                        } else {
                            if ((SqlDbType)column.DbType == SqlDbType.Udt) {
                                // Other UDTs are declared with the last dot-separated part of
                                // DataTypeName, and that part is also stored as UdtTypeName.
                                column.ClientName = row["DataTypeName"].ToString().Split('.').Last() + " NULL";
                                column.UdtTypeName = row["DataTypeName"].ToString().Split('.').Last();
                            } else {
                                // Any other type is declared by its DataTypeName in its original
                                // casing, without length or schema.
                                column.ClientName = row["DataTypeName"] + " NULL";
                            }
                        }

                        if (typeName == "text" || typeName == "ntext" || typeName == "image") {
                            column.Size = -1;
                        }

                        if (column.IsIdentity) {
                            table.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey) {
                            table.PrimaryKeys.Add(column);
                        }

                        // Columns are added in schema-table order, which follows ColumnOrdinal.
                        table.Columns.Add(column);
                    }
                }
            }
        }

        return tables;
    }


    /// <summary>Executes the SQL table information.</summary>
    /// <returns>InformationSchemaTable</returns>
    internal override Table GetInformationTable() {
        // Passing false skips escaping and the cache check, so the destination name is always
        // loaded and its Table returned.
        return LoadTables(false, Operation.Context.DestinationTableName);
    }


    /// <summary>Limits the batch capacity to the maximum number of parameters.</summary>
    internal override void Prepare() {

        // With 2090 as the parameter budget, the row limit is 2090 divided by the number of key
        // columns used per row.
        int maxParameters = 2090;
        // Deletes use DeleteKeyMappings when there are any and otherwise the primary key mappings,
        // as every other action does. The count must be non-zero for the division below.
        int columnCount = Operation.Action == BulkOperationActionType.Delete ? Operation.Context.DeleteKeyMappings.Count > 0 ? Operation.Context.DeleteKeyMappings.Count : Operation.Context.PrimaryKeyMappings.Count : Operation.Context.PrimaryKeyMappings.Count;
        // Integer division rounds down. Example: 3 key columns give 2090 / 3 = 696 rows.
        int minBoundaryValue = maxParameters / columnCount;

        // Update with new minimum
        Operation.TemporaryTableMinRecord = Math.Min(Operation.TemporaryTableMinRecord, minBoundaryValue);
    }


    /// <summary>
    /// One executor and one planner per provider instance. Dialect hands out the executor, and the
    /// two subset hooks route through these same instances.
    /// </summary>
    internal SqlServerBulkProvider ExecutorInstance = new SqlServerBulkProvider();
    internal ExecutionPlanner PlannerInstance = new ExecutionPlanner();

    internal override BulkOperationProcessor Dialect {
        get { return ExecutorInstance; }
    }

    internal override List<BulkOperationContext> GetSubsetItems() {
        // The planner turns the operation into the list of contexts that SetSubsetItems later
        // passes to the executor.
        return PlannerInstance.Execute(Operation);
    }


    internal override void SetSubsetItems(List<BulkOperationContext> execute) {
        ExecutorInstance.Execute(execute);
    }


    internal override string GetTableName() {
        // The cache key is built for the destination name, so callers can look up the Table that
        // LoadTables stored.
        return BuildCacheKey(Operation.Context.DestinationTableName);
    }


    internal string BuildCacheKey(string destinationTableName) {
        // A connection is opened only to read DataSource and Database, so each key build costs a
        // connection.
        using (var sqlConnectionIntern = new RetryingConnectionInitializer(Operation)) {
            var connection = sqlConnectionIntern.Connection;
            // Example: destination "dbo.Orders" gives "<provider type
            // name>;server.db.[dbo].[Orders]". The key therefore differs per server, per database
            // and per provider class.
            var informationSchemaTableName = GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + GetSubsetName(destinationTableName);
            return informationSchemaTableName;
        }
    }


    internal override string BuildSubsetQuery(string schema, string name) {
        // Only the schema is trimmed and bracketed; the name is appended unchanged. Example: " dbo
        // " and "[Orders]" give "[dbo].[Orders]".
        schema = schema.Trim();
        return (schema.StartsWith_InvariantCulture_Core("[") ? schema : "[" + schema + "]") + "." + name;
    }

    #endregion
}
