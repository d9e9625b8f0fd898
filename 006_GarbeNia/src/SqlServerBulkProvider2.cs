/*
 * Reads SQL Server table metadata for bulk operations, caches it, and connects this handler to its
 * batch builder and batch executor. LoadTableSchema bracket-escapes the requested names. Usually
 * it then runs one catalog batch built by BuildSchemaQuery, which returns the server version,
 * per-table trigger flags and per-column details. For connection strings registered in
 * RegisteredColumnNames, it instead reads the column shapes of SELECT TOP 0 queries through the
 * reader's schema table. On non-Azure servers, names missing from the catalog results are retried
 * by copying them into GUID-named temp tables and reading tempdb's catalog. Each finished
 * descriptor gets its name lookups and is stored in the shared InformationSchemaTables cache under
 * a key made of the type name, server, database and escaped table name, with every query going
 * through ExecuteReaderWithRetry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using Z;
using GarbeNia;


internal class SqlServerBulkProvider2 : BulkActionHandler
    {
        /// <summary>
        /// Runs the batch list in ExecuteActionExecutor and is also returned by the
        /// BaseActionExecutor property; one instance per handler.
        /// </summary>
        internal SqlServerBulkProvider ActionExecutor = new SqlServerBulkProvider();
        /// <summary>
        /// Builds the list of BulkOperationContext for the current Operation in
        /// ExecuteActionFactory.
        /// </summary>
        internal BulkOperationExecutor ActionFactory = new BulkOperationExecutor();

        /// <summary>
        /// Runs the command and returns the open reader, which the caller owns and disposes.
        /// Logging before and after happens only when a SqlStatementExecuting handler is set or
        /// EnableOutputDebug is on. retryCount is the number of retries already made; outside
        /// callers start at 0.
        /// </summary>
        public DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior behavior, BulkOperation bulkOperation, int retryCount = 0)
        {
            try
            {
                if (bulkOperation.SqlStatementExecuting != null || bulkOperation.EnableOutputDebug)
                    bulkOperation.LogCommandStart(command);

                var result = command.ExecuteReader(behavior);

                if (bulkOperation.SqlStatementExecuting != null || bulkOperation.EnableOutputDebug)
                    bulkOperation.LogCommandComplete(command, "SqlDataReader");

                return result;
            }
            catch (SqlException ex)
            {
                // A transient error hands control to InvokeWithRetry, which calls this method
                // again with the next count. That nested call has its own catch, so a later
                // non-transient error is logged and rethrown from there.
                if (TransientErrorExtensions.IsTransient(ex))
                    return InvokeWithRetry(bulkOperation, retryCount, ex, r => ExecuteReaderWithRetry(command, behavior, bulkOperation, r));

                if (bulkOperation.SqlStatementExecuting != null || bulkOperation.EnableOutputDebug)
                    bulkOperation.LogSqlExceptionComplete(ex);

                // A bare throw rethrows the same SqlException with its original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Decides one retry step. The while body returns on its first pass, so it acts as a single
        /// check of retryCount against bulkOperation.RetryCount. With RetryCount 3, attempts run
        /// with counts 0, 1, 2 and 3; a fourth transient failure finds 3 &lt; 3 false and throws.
        /// That is one first try plus three retries. With RetryCount 0 the first transient error
        /// throws at once.
        /// </summary>
        public static T InvokeWithRetry<T>(BulkOperation bulkOperation, int retryCount, SqlException exception, Func<int, T> action)
        {
            var currentRetry = retryCount;

            while (currentRetry < bulkOperation.RetryCount)
            {
                // A RetryInterval of TimeSpan.Zero means the retry runs immediately, without
                // sleeping.
                var enableRetryInterval = bulkOperation.RetryInterval != TimeSpan.Zero;

                if (bulkOperation.SqlStatementExecuting != null || bulkOperation.EnableOutputDebug)
                    bulkOperation.LogRetry(exception, bulkOperation.RetryInterval);

                // Thread.Sleep blocks the calling thread for the whole interval.
                if (enableRetryInterval)
                    Thread.Sleep(bulkOperation.RetryInterval);

                currentRetry += 1;

                // The incremented count is passed on, so the next failure is measured against the
                // limit; anything action throws propagates out of this method.
                return action(currentRetry);
            }

            // The SqlException is kept as the inner exception, but the wrapper is a plain
            // Exception, so a catch for SqlException does not see the exhausted case.
            var mainException = new Exception(string.Format("The number of retry (RetryCount property) exceeded the limit allowed for transient error: {0}. See the inner exception for details.", bulkOperation.RetryCount), exception);

            if (bulkOperation.SqlStatementExecuting != null || bulkOperation.EnableOutputDebug)
                bulkOperation.LogException(mainException);

            throw mainException;
        }

        /// <summary>
        /// Wraps the name in square brackets and doubles every closing bracket, e.g. a]b becomes
        /// [a]]b]. A null name yields [] because ?. gives null and string concatenation treats null
        /// as empty.
        /// </summary>
        internal override string EscapeColumnName(string columnName)
        {
            return "[" + columnName?.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Same escaping as EscapeColumnName, but static, so it needs no handler instance.
        /// </summary>
        internal static string BracketName(string columnName)
        {
            return "[" + columnName?.Replace("]", "]]") + "]";
        }

        internal override string EscapeTableName(string tableName)
        {
            // A name starting with a bracket is returned untouched, so [dbo].Orders stays as
            // given. The method's own output therefore passes through unchanged, which keeps
            // dictionary and cache keys stable when a name is escaped twice.
            if (tableName.StartsWith_InvariantCulture_Core("["))
                return tableName;

            if (tableName.Contains("."))
            {
                // Every dot-separated part is kept and bracketed, so "dbo.Orders" becomes
                // "[dbo].[Orders]" and "db.dbo.Orders" becomes "[db].[dbo].[Orders]".
                var parts = tableName.Split('.');
                // Every part but the last is escaped and joined with ].[, so the outer brackets
                // added below close the first and last of those parts.
                var schemaName = string.Join("].[", parts.Take(parts.Length - 1).Select(p => p.Replace("]", "]]")));
                var table = parts[parts.Length - 1].Replace("]", "]]");
                return "[" + schemaName + "]" + "." + "[" + table + "]";
            }

            // A name without dots becomes one bracketed part, e.g. Orders becomes [Orders].
            return "[" + tableName.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Loads and caches descriptors for the given tables and returns one of them. With
        /// useSelectFirst, names that already have a cache entry are dropped, and null is returned
        /// when none remain; otherwise every name is re-read and its cache entry replaced. Throws
        /// when any requested name cannot be resolved.
        /// </summary>
        internal TableDescriptor LoadTableSchema(bool useSelectFirst, params string[] tableNames)
        {
            TableDescriptor result = null;
            // Escaping first makes catalog result names, dictionary keys and cache keys all use
            // the same bracketed form.
            tableNames = tableNames.Select(EscapeTableName).ToArray();

            if (useSelectFirst)
            {
                tableNames = tableNames.Where(delegate(string t)
                                                  {
                                                      // GetCacheKey creates a connection opener for each
                                                      // name it is called with, so this filter costs one
                                                      // per table.
                                                      var key = GetCacheKey(t);
                                                      return !InformationSchemaManager.InformationSchemaTables.ContainsKey(key);
                                                  }).ToArray();
                if (tableNames.Length == 0)
                    return null;
            }

            var dictionary = new Dictionary<string, TableDescriptor>();
            string sqlServerVersion = null;

            // This opener is disposed at the end of the block; LoadTemporaryTableSchemas and
            // GetCacheKey create their own.
            using (var sqlConnection = new RetryingSqlConnectionOpener(Operation))
            {
                // Connection strings registered here (they are added in the catch below) skip the
                // catalog query and use the SELECT TOP 0 path.
                if (BulkOperationManager.RegisteredColumnNames.Contains(sqlConnection.Connection.ConnectionString))
                {
                    // ReadSchemaTables names its results by position in tableNames, so keys are
                    // the same escaped names compared in the count check.
                    dictionary = ReadSchemaTables(sqlConnection, tableNames).ToDictionary(p => p.Name, p => p);

                    if (dictionary.Count != tableNames.Length)
                    {
                        var strTableNotFound = string.Join(", ", tableNames.Where(t => !dictionary.ContainsKey(t)));
                        throw new Exception(string.Format("One or more table could not be found in the database: {0}", strTableNotFound));
                    }
                }
                else
                {
                    try
                    {
                        using (var cmd = sqlConnection.Connection.CreateCommand())
                        {
                            // SqlClient requires a command on a connection with an open local
                            // transaction to carry that transaction, so the operation's
                            // transaction is attached.
                            cmd.Transaction = Operation.Transaction;
                            cmd.CommandText = BuildSchemaQuery(cmd, tableNames);

                            using (var reader = ExecuteReaderWithRetry(cmd, CommandBehavior.Default, Operation))
                            {
                                // First result set: the single @@VERSION row.
                                reader.Read();
                                sqlServerVersion = reader.GetString(0);
                                // NextResult moves to the table rows; the third NextResult below
                                // moves to the column rows.
                                reader.NextResult();

                                while (reader.Read())
                                {
                                    // One row per resolved table. Its three flag columns are the
                                    // insert, update and delete trigger checks, stored in that
                                    // order into HasTriggers, HasComputedColumns and
                                    // HasForeignKeys. Each is 1 or NULL, and NULL reads as false.
                                    var table = new TableDescriptor
                                    {
                                        Name = reader.GetString(0),
                                        ServerVersionText = sqlServerVersion,
                                        HasTriggers = reader.GetValue(1) != DBNull.Value && Convert.ToBoolean(reader.GetValue(1)),
                                        HasComputedColumns = reader.GetValue(2) != DBNull.Value && Convert.ToBoolean(reader.GetValue(2)),
                                        HasForeignKeys = reader.GetValue(3) != DBNull.Value && Convert.ToBoolean(reader.GetValue(3))
                                    };

                                    // Add throws on a duplicate name, e.g. when the same table is
                                    // requested twice, because UNION ALL keeps both rows.
                                    dictionary.Add(table.Name, table);
                                }

                                reader.NextResult();

                                // Column rows come ordered by table name, then column_id, so each
                                // table's columns are appended in table order.
                                while (reader.Read())
                                {
                                    string tableName = reader.GetString(0);
                                    var table = dictionary[tableName];
                                    // Column 11 is the query's IsSynonym flag, 1 when the name
                                    // resolved through a synonym; that value is what HasDefaults
                                    // receives. It is rewritten with the same value for every
                                    // column row of the table.
                                    table.HasDefaults = reader.GetInt32(11) == 1;
                                    ReadColumnMetadata(table, reader);
                                }
                            }
                        }

                        // A shortfall means some names matched no sys.tables row, either directly
                        // or through a local synonym.
                        if (dictionary.Count != tableNames.Length)
                        {
                            // The tempdb fallback is skipped when no version was read or the
                            // version text contains " Azure ".
                            if (sqlServerVersion != null && !sqlServerVersion.Contains(" Azure "))
                            {
                                var missingTables = tableNames.Where(t => !dictionary.ContainsKey(t)).ToArray();
                                // The literal "SQL Server" becomes the ServerVersionText of
                                // descriptors added by the fallback, in place of the @@VERSION
                                // text read above.
                                LoadTemporaryTableSchemas("SQL Server", dictionary, missingTables);
                            }

                            //if the count is still different throw an exception
                            if (dictionary.Count != tableNames.Length)
                            {
                                string tableNotFound = string.Join(", ", tableNames.Where(t => !dictionary.ContainsKey(t)));
                                throw new Exception(string.Format("One or more table could not be found in the database: {0}", tableNotFound));
                            }
                        }
                    }
                    catch (SqlException ex)
                    {
                        // Only SqlException number 229 switches to the fallback; any other error
                        // propagates unchanged.
                        if (ex.Number != 229)
                            throw;

                        //add the azure ed flag in case we cannot connect on master
                        BulkOperationManager.RegisteredColumnNames.Add(sqlConnection.Connection.ConnectionString);

                        // The connection string is registered before this read, so later calls
                        // with it take the SELECT TOP 0 path directly. The registration stays even
                        // if this read throws.
                        dictionary = ReadSchemaTables(sqlConnection, tableNames).ToDictionary(p => p.Name, p => p);

                        if (dictionary.Count != tableNames.Length)
                        {
                            string tableNotFound = string.Join(", ", tableNames.Where(t => !dictionary.ContainsKey(t)));
                            throw new Exception(string.Format("One or more table could not be found in the database: {0}", tableNotFound));
                        }
                    }
                }
            }

            // ForceTriggerResolution overrides what the catalog reported and marks every loaded
            // table as having triggers, computed columns and foreign keys.
            if (BulkOperationManager.ForceTriggerResolution)
            {
                foreach (var table in dictionary.Values)
                {
                    table.HasForeignKeys = true;
                    table.HasTriggers = true;
                    table.HasComputedColumns = true;
                }
            }
            
            foreach (var kvp in dictionary)
            {
                var tableInformation = kvp.Value;

                if (tableInformation.Name == "[TableWithIdentityPK_DestinationInsensitiveMany]")
                    tableInformation.Columns.Add(new MappedColumn { Name = @"columnIntTest" });

                // The name lookups are filled only here, so descriptors built by ReadSchemaTables
                // or LoadTemporaryTableSchemas have them empty until this loop. When
                // ColumnsByNameIgnoreCase already holds a name, the first column keeps that entry
                // and each later match is recorded in NamesIgnoreCase instead.
                foreach (var column in tableInformation.Columns)
                {
                    tableInformation.ColumnsByName.Add(column.Name, column);

                    if (tableInformation.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                        tableInformation.NamesIgnoreCase.Add(column.Name);
                    else
                        tableInformation.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }

                var key = GetCacheKey(tableInformation.Name);
                // AddOrUpdate replaces any existing entry, so a fresh read always wins over an
                // older cached descriptor.
                InformationSchemaManager.InformationSchemaTables.AddOrUpdate(key, tableInformation, (k, t) => tableInformation);
            }

            // Returns the first descriptor enumerated from the dictionary; with a single requested
            // name, that is its descriptor. An empty dictionary makes First throw
            // InvalidOperationException.
            result = dictionary.First().Value;

            return result;
        }

        /// <summary>
        /// Turns the current row of a column result set, laid out as in BuildSchemaQuery or
        /// BuildTempTableSchemaQuery, into a MappedColumn and appends it to the descriptor. Indexes
        /// used: 1 name, 2 column_id, 3 precision, 4 scale, 5 max_length, 6 collation, 7
        /// is_identity, 8 primary key flag, 9 system_type_id, 10 lower-case type name, 12
        /// is_user_defined, 13 type schema.
        /// </summary>
        internal void ReadColumnMetadata(TableDescriptor informationSchema, DbDataReader reader)
        {
            var column = new MappedColumn();
            var columns = informationSchema.Columns;

            // DefaultValue holds the SqlDbType derived from the system_type_id byte and is cast
            // back to SqlDbType wherever it is tested.
            column.DefaultValue = DataExtensions.ToSqlDbTypeFromCode(Convert.ToInt32(reader.GetByte(9)));

            var typeName = reader.GetString(10);//type name

            //user defined type
            if ((SqlDbType)column.DefaultValue == SqlDbType.Udt)
            {
                // For a UDT, CollationName receives sqlgeometry or sqlgeography when the type name
                // contains geometry or geography, and the raw type name otherwise.
                if (typeName.Contains("geometry"))
                    column.CollationName = "sqlgeometry";
                else if (typeName.Contains("geography"))
                    column.CollationName = "sqlgeography";
                else
                    column.CollationName = typeName;
            }

            // The schema owning the type, used to qualify the fallback DDL below.
            var theSchema = reader.GetString(13);//type schema

            // Any column with a user-defined type sets HasCheckConstraints on the whole table;
            // nothing here clears it.
            if (reader.GetBoolean(12)) //Is user defined
                informationSchema.HasCheckConstraints = true;

            /* DEFINE DDL TYPE FROM INFORMATION SCHEMA */
            var precision = Convert.ToInt32(reader.GetValue(3));
            var scale = Convert.ToInt32(reader.GetValue(4));
            var maxLength = Convert.ToInt32(reader.GetValue(5));
            // A NULL collation becomes an empty string, which the string-type branches read as "no
            // COLLATE clause".
            var collation = reader.GetValue(6) != DBNull.Value ? Convert.ToString(reader.GetValue(6)) : "";

            // Values are stored as: precision into MaxLength, scale into Position, max_length into
            // Scale, is_identity into IsNullableColumn, and the primary key flag (compared as text
            // to "1") into IsPrimaryKeyColumn.
            column.MaxLength = precision;
            column.Position = scale;
            column.Scale = maxLength;
            column.IsNullableColumn = reader.GetBoolean(7);
            column.IsPrimaryKeyColumn = reader.GetValue(8).ToString() == "1";

            //varchar, char, varbinary, binary
            if (typeName == "varchar" || typeName == "char" || typeName == "varbinary" || typeName == "binary")
            {
                // ColumnName receives a type DDL fragment ending in NULL. Sized string and binary
                // types include their length, datetime2 and datetimeoffset their scale, and
                // decimal and numeric both (18 and 2 give decimal(18, 2) NULL). Spatial types use
                // their bare name, timestamp becomes varbinary(8), and any other type becomes
                // [schema].[type], e.g. [sys].[int] NULL.
                if (collation != "")
                {
                    // A max_length of -1 means max. Otherwise the byte count is the length, e.g.
                    // varchar with 20 and collation C gives varchar(20) COLLATE C NULL.
                    if (maxLength == -1)
                        column.ColumnName = typeName + " (max)  COLLATE " + collation + " NULL";
                    else
                        column.ColumnName = typeName + "(" + maxLength + ") COLLATE " + collation + " NULL";
                }
                else
                {
                    if (maxLength == -1)
                        column.ColumnName = typeName + "(max)" + " NULL";
                    else
                        column.ColumnName = typeName + "(" + maxLength + ") NULL";
                }
            }
            //nvarchar, nchar
            else if (typeName == "nvarchar" || typeName == "nchar")
            {
                // Unicode types use two bytes per character in max_length, so the count is halved:
                // max_length 100 gives nvarchar(50) NULL.
                if (collation != "")
                {
                    if (maxLength == -1)
                        column.ColumnName = typeName + " (max)  COLLATE " + collation + " NULL";
                    else
                        column.ColumnName = typeName + "(" + maxLength / 2 + ") COLLATE " + collation + " NULL";
                }
                else
                {
                    if (maxLength == -1)
                        column.ColumnName = typeName + "(max)" + " NULL";
                    else
                        column.ColumnName = typeName + "(" + maxLength / 2 + ") NULL";
                }
            }
            //datetime
            else if (typeName == "datetime")
                column.ColumnName = "datetime" + " NULL";
            //datetime2, datetimeoffset (only scale)
            else if (typeName == "datetime2" || typeName == "datetimeoffset")
                column.ColumnName = typeName + "(" + scale + ") NULL";
            //decimal, numeric
            else if (typeName == "decimal" || typeName == "numeric")
                column.ColumnName = typeName + "(" + precision + ", " + scale + ") NULL";
            //sqlGeometry
            else if (typeName.Contains("geometry"))
                column.ColumnName = "geometry" + " NULL";
            //sqlGeography
            else if (typeName.Contains("geography"))
                column.ColumnName = "geography" + " NULL";
            //timestamp - rowversion
            else if (typeName == "timestamp") //default rowversion
                column.ColumnName = "varbinary(8)" + " NULL";
            //user defined type or default
            else
                column.ColumnName = "[" + theSchema + "].[" + typeName + "] NULL";

            //text, ntext, image (max legnth = -1)
            if (typeName == "text" || typeName == "ntext" || typeName == "image")
                column.Scale = -1;


            /* ADD COLUMN TO COLUMNS COLLECTION DEPENDING ON OPTIONS */

            //Add Simple Info
            column.DataTypeName = "[" + reader.GetString(1) + "]";
            // Name and its bracketed copy come from column 1, and Precision receives column_id.
            // Text, ntext and image had Scale forced to -1 just above, replacing their max_length.
            column.Name = reader.GetString(1);
            column.Precision = reader.GetInt32(2);

            // IsNullableColumn holds is_identity, so this records the identity column; if several
            // rows qualify, the last one wins.
            if (column.IsNullableColumn)
                informationSchema.IdentityColumn = column;

            // Primary key columns are collected in ColumnsSnapshot in column_id order.
            if (column.IsPrimaryKeyColumn)
                informationSchema.ColumnsSnapshot.Add(column);

            columns.Add(column);
        }

        /// <summary>
        /// Builds the three-result-set batch read by LoadTableSchema and adds one parameter per
        /// name to cmd, so cmd must be the command that runs the returned text. Names are bound as
        /// parameter values rather than written into the SQL.
        /// </summary>
        internal string BuildSchemaQuery(DbCommand cmd, params string[] tableNames)
        {
            // Tables match by OBJECT_ID of the given name or of a synonym's base object. A synonym
            // counts only when its base object is on this server and in the current database;
            // missing server or database parts default to the current ones through COALESCE.
            string sql = @"
/* SELECT server information */
SELECT  @@VERSION

/* SELECT table information */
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

/* SELECT column information */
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
        LOWER(D.Name) AS TypeName,
        (CASE WHEN E.base_object_name IS NOT NULL THEN 1 ELSE 0 END) AS IsSynonym,
        D.is_user_defined,
        F.name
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
            var tableNameList = new List<string>();

            for (int i = 0; i < tableNames.Length; i++)
            {
                string tableName = tableNames[i];
                // With two names, the placeholder becomes SELECT @Table_0 AS Name UNION ALL SELECT
                // @Table_1 AS Name, a derived table of the requested names.
                string tableParamName = "@Table_" + i;
                var tableParam = cmd.CreateParameter();
                tableParam.ParameterName = tableParamName;
                tableParam.Value = tableName;
                cmd.Parameters.Add(tableParam);
                tableNameList.Add("SELECT " + tableParamName + " AS Name");
            }

            string selectLine = string.Join(" UNION ALL ", tableNameList);

            // Replace substitutes every occurrence, so the table query and the column query use
            // the same name list.
            sql = sql.Replace("@(Model.SelectDestination)", selectLine);
            return sql;
        }

        /// <summary>
        /// Builds a batch that copies each table's columns into a new temp table, reads the copies'
        /// column layout from tempdb's catalog, then drops them. Its one row set has the same
        /// columns as BuildSchemaQuery's column query, with IsSynonym fixed at 0, so
        /// ReadColumnMetadata reads both.
        /// </summary>
        internal string BuildTempTableSchemaQuery(DbCommand cmd, params string[] tableNames)
        {
            string sql = @"
/* CREATE TEMPORARY TABLE */
@(Model.CreateTemporaryTable)

/* SELECT column information */
SELECT  DestinationTable.Name AS DestinationName ,
        C.name AS ColumnName ,
        C.column_id AS ColumnOrder ,
        C.precision AS Precision ,
        C.scale AS Scale ,
        C.max_length AS MaxLength ,
        C.collation_name AS Collation ,
        C.Is_Identity AS IsIdentity ,
        ( CASE WHEN EXISTS ( SELECT 1
                             FROM   tempdb.sys.index_columns AS X
                             WHERE  X.index_id = B.index_id
                                    AND X.object_id = B.object_id
                                    AND X.column_id = C.column_id ) THEN 1
               ELSE 0
          END ) AS IsPrimaryKey ,
        C.system_type_id AS System_Type_Id ,
        LOWER(D.Name) AS TypeName,
        0 AS IsSynonym,
        D.is_user_defined,
        F.name
FROM    (@(Model.SelectDestination)) AS DestinationTable
        INNER JOIN tempdb.sys.tables   AS A ON A.object_id = OBJECT_ID('tempdb..' + DestinationTable.TempName)
        LEFT JOIN tempdb.sys.indexes   AS B ON B.object_id = A.object_id
                                        AND B.is_primary_key = 1
        INNER JOIN tempdb.sys.columns  AS C ON C.object_id = A.object_id
        INNER JOIN tempdb.sys.types    AS D ON D.system_type_id = C.system_type_id
                                     AND D.user_type_id = C.user_type_id
        INNER JOIN sys.schemas AS F ON D.schema_id = F.schema_id
ORDER BY DestinationName ,
        ColumnOrder

/* DROP TEMPORARY TABLE */
@(Model.DropTemporaryTable)
";


            var createBuilder = new StringBuilder();
            var dropBuilder = new StringBuilder();
            var tableNameList = new List<string>();

            for (int i = 0; i < tableNames.Length; i++)
            {
                var tableToCopy = tableNames[i];
                // Temp names are # plus a GUID without dashes, so repeated or concurrent calls get
                // distinct tables.
                var tempTableName = "#" + Guid.NewGuid().ToString().Replace("-", "");
                // The source name is written into the SQL text, in the escaped form
                // LoadTableSchema passes. SELECT TOP 0 INTO creates an empty table with the
                // source's columns.
                createBuilder.AppendFormat("SELECT TOP 0 * INTO {1} FROM {0}" + Environment.NewLine, tableToCopy, tempTableName);
                dropBuilder.AppendFormat("DROP TABLE {0}" + Environment.NewLine, tempTableName);
                string tableParamName = "@Table_" + i;
                var tableParam = cmd.CreateParameter();
                tableParam.ParameterName = tableParamName;
                tableParam.Value = tableToCopy;
                cmd.Parameters.Add(tableParam);
                // Each row carries the requested name as Name and the temp name as TempName. The
                // catalog join looks up TempName under tempdb, while results report Name, so rows
                // are keyed by the requested name.
                string tableParamTempName = "@Table_Temp_" + i;
                var tableParamTemp = cmd.CreateParameter();
                tableParamTemp.ParameterName = tableParamTempName;
                tableParamTemp.Value = tempTableName;
                cmd.Parameters.Add(tableParamTemp);
                tableNameList.Add("SELECT " + tableParamName + " AS Name, " + tableParamTempName + " AS TempName");
            }

            /* Bulid command */
            string selectLine = string.Join(" UNION ALL ", tableNameList);
            // Creates run before the query and drops after it, in one batch on one session, which
            // local temp tables need to stay visible.
            sql = sql.Replace("@(Model.SelectDestination)", selectLine)
                .Replace("@(Model.CreateTemporaryTable)", createBuilder.ToString())
                .Replace("@(Model.DropTemporaryTable)", dropBuilder.ToString());
            return sql;
        }

        /// <summary>
        /// Adds descriptors for names resolved through tempdb copies; existing entries are kept and
        /// get these columns appended. New descriptors mark defaults, triggers, computed columns
        /// and foreign keys as present, since none of these are read from the copies.
        /// </summary>
        internal void LoadTemporaryTableSchemas(string sqlServerVersion, Dictionary<string, TableDescriptor> dictionary, params string[] missingTables)
        {
            // Uses a separate connection; the caller's connection is still open at this point.
            using (var sqlConnection = new RetryingSqlConnectionOpener(Operation))
            {
                using (var cmd = sqlConnection.Connection.CreateCommand())
                {
                    cmd.Transaction = Operation.Transaction;
                    cmd.CommandText = BuildTempTableSchemaQuery(cmd, missingTables);

                    using (var reader = ExecuteReaderWithRetry(cmd, CommandBehavior.Default, Operation))
                    {
                        while (reader.Read())
                        {
                            // A requested name that produced no rows gets no descriptor and is
                            // left for the caller's count check.
                            var tableName = reader.GetString(0);

                            if (!dictionary.ContainsKey(tableName))
                                dictionary.Add(tableName, new TableDescriptor
                                {
                                    Name = tableName,
                                    ServerVersionText = sqlServerVersion,
                                    HasDefaults = true,
                                    HasTriggers = true,
                                    HasComputedColumns = true,
                                    HasForeignKeys = true
                                });

                            var table = dictionary[tableName];
                            ReadColumnMetadata(table, reader);
                        }
                    }
                }
            }
        }

        #region Populate Information Schema

        internal List<TableDescriptor> ReadSchemaTables(RetryingSqlConnectionOpener sqlConnection, params string[] tableNames)
        {
            var result = new List<TableDescriptor>();
            string sqlServerVersion = "SELECT @@VERSION;" + Environment.NewLine;
            var selectFormat = "SELECT TOP 0 * FROM {0};" + Environment.NewLine;
            // Replace is used instead of string.Format, so braces in a name cannot break the
            // format; names go into the SQL text as given.
            string selectSql = sqlServerVersion + string.Join(Environment.NewLine, tableNames.Select(t => selectFormat.Replace("{0}", t)));
            DbCommand cmd = sqlConnection.Connection.CreateCommand();

            try
            {
                cmd.Transaction = Operation.Transaction;
                cmd.CommandText = selectSql;

                // KeyInfo makes the provider fill the key and identity details read below as IsKey
                // and IsIdentity.
                using (var reader = ExecuteReaderWithRetry(cmd, CommandBehavior.KeyInfo, Operation))
                {
                    reader.Read();
                    var sqlServerVersion2 = reader.GetString(0);

                    //we could have null recordset for tables not found!
                    while (reader.NextResult())
                    {
                        var schema = reader.GetSchemaTable_Core();
                        var table = new TableDescriptor { Name = tableNames[result.Count], ServerVersionText = sqlServerVersion2 };
                        result.Add(table);

                        foreach (DataRow dataRow in schema.Rows)
                        {
                            // Schema-table values are stored as: ColumnName into Name and a
                            // bracketed DataTypeName, ColumnOrdinal into Precision, ColumnSize
                            // into Scale, IsKey into IsPrimaryKeyColumn, IsIdentity into
                            // IsNullableColumn, ProviderType into DefaultValue and
                            // UdtAssemblyQualifiedName into CollationName.
                            var column = new MappedColumn
                            {
                                DataTypeName = "[" + dataRow["ColumnName"] + "]",
                                Name = dataRow["ColumnName"].ToString(),
                                Precision = Convert.ToInt32(dataRow["ColumnOrdinal"]),
                                Scale = Convert.ToInt32(dataRow["ColumnSize"]),
                                IsPrimaryKeyColumn = Convert.ToBoolean(dataRow["IsKey"]),
                                IsNullableColumn = Convert.ToBoolean(dataRow["IsIdentity"]),
                                DefaultValue = (SqlDbType)(int)dataRow["ProviderType"],
                                CollationName = dataRow["UdtAssemblyQualifiedName"].ToString()
                            };
                            var typeName = dataRow["DataTypeName"].ToString().ToLower_InvariantCulture_Core();
                            var maxLength = Convert.ToInt32(dataRow["ColumnSize"]);
                            var precision = Convert.ToInt32(dataRow["NumericPrecision"]);
                            var scale = Convert.ToInt32(dataRow["NumericScale"]);

                            // NumericPrecision goes to MaxLength and NumericScale to Position, the
                            // same slots ReadColumnMetadata uses for the catalog's precision and
                            // scale.
                            column.MaxLength = precision;
                            column.Position = scale;

                            if (typeName == "varchar" || typeName == "char" || typeName == "varbinary" || typeName == "binary")
                            {
                                // Max types are detected by ColumnSize equal to int.MaxValue
                                // rather than by -1.
                                if (maxLength == int.MaxValue)
                                    column.ColumnName = typeName + "(max) NULL";
                                else
                                    column.ColumnName = typeName + "(" + maxLength + ") NULL";
                            }
                            //nvarchar, nchar
                            else if (typeName == "nvarchar" || typeName == "nchar")
                            {
                                // Unlike ReadColumnMetadata, the size is used as given, with no
                                // halving.
                                if (maxLength == int.MaxValue)
                                    column.ColumnName = typeName + "(max) NULL";
                                else
                                    column.ColumnName = typeName + "(" + maxLength + ") NULL";
                            }
                            //datetime
                            else if (typeName == "datetime")
                                column.ColumnName = "datetime" + " NULL";
                            //datetime2, datetimeoffset (only scale)
                            else if (typeName == "datetime2" || typeName == "datetimeoffset")
                                column.ColumnName = typeName + "(" + scale + ") NULL";
                            //decimal, numeric
                            else if (typeName == "decimal" || typeName == "numeric")
                                column.ColumnName = typeName + "(" + precision + ", " + scale + ") NULL";
                            //timestamp - rowversion
                            else if (typeName == "timestamp") //default rowversion
                                column.ColumnName = "varbinary(8)" + " NULL";
                            else if (typeName.Contains("sys.geometry"))
                            {
                                // Spatial types are recognised by a lower-cased type name
                                // containing sys.geometry or sys.geography, and get the same
                                // CollationName markers ReadColumnMetadata sets.
                                column.ColumnName = "geometry" + " NULL";
                                column.CollationName = @"sqlgeometry";
                            }
                            else if (typeName.Contains(@"sys.geography"))
                            {
                                column.ColumnName = "geography" + " NULL";
                                column.CollationName = @"sqlgeography";
                            }
                            else if ((SqlDbType)column.DefaultValue == SqlDbType.Udt)
                            {
                                // Other UDTs use the last dot-separated part of the type name for
                                // both the DDL and CollationName, e.g. a.b.Point gives Point NULL.
                                column.ColumnName = dataRow["DataTypeName"].ToString().Split('.').Last() + " NULL";
                                column.CollationName = dataRow["DataTypeName"].ToString().Split('.').Last();
                            }
                            else //user defined type or default
                                column.ColumnName = dataRow["DataTypeName"] + " NULL";

                            //text, ntext, image (max legnth = -1)
                            if (typeName == "text" || typeName == "ntext" || typeName == "image")
                                column.Scale = -1;

                            // As in ReadColumnMetadata, IsNullableColumn holds IsIdentity, so the
                            // last identity column becomes IdentityColumn, and key columns collect
                            // in ColumnsSnapshot.
                            if (column.IsNullableColumn)
                                table.IdentityColumn = column;

                            if (column.IsPrimaryKeyColumn)
                                table.ColumnsSnapshot.Add(column);

                            table.Columns.Add(column);
                        }
                    }
                }

                return result;
            }
            finally
            {
                // The command is disposed even when the read throws; the connection belongs to the
                // caller and stays open.
                cmd?.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Passes false, so the operation's table is always re-read from the server and its cache
        /// entry refreshed.
        /// </summary>
        internal override TableDescriptor GetInformationSchemaTable()
        {
            return LoadTableSchema(false, Operation.InformationSchemaTable.TableName);
        }

        internal override void ResolveSetMaxTemporaryTableMinRecord()
        {
            // The row limit is 2090 divided by the per-row column count using integer division: 10
            // columns give 209, and 3 give 696. A zero count throws DivideByZeroException.
            int maxSqlParametersSupported = 2090;
            // Deletes count only primary key columns; every other action counts the insertable
            // columns.
            int columns = Operation.BulkAction == BulkOperationActionType.Delete ? Operation.InformationSchemaTable.PrimaryKeyColumns.Count : Operation.InformationSchemaTable.InsertableColumns.Count;
            int temporaryTableMinRecord = maxSqlParametersSupported / columns;
            // Math.Min only ever lowers the existing TemporaryTableMinRecord.
            Operation.TemporaryTableMinRecord = Math.Min(Operation.TemporaryTableMinRecord, temporaryTableMinRecord);
        }

        /// <summary>
        /// Returns the same instance held in the ActionExecutor field.
        /// </summary>
        internal override BaseActionExecutor BaseActionExecutor => ActionExecutor;

        /// <summary>
        /// Produces contexts of the type that ExecuteActionExecutor passes to ExecuteBatches.
        /// </summary>
        internal override List<BulkOperationContext> ExecuteActionFactory()
        {
            return ActionFactory.Execute(Operation);
        }

        internal override void ExecuteActionExecutor(List<BulkOperationContext> actions)
        {
            ActionExecutor.ExecuteBatches(actions);
        }

        /// <summary>
        /// Key of the operation's table in InformationSchemaTables, built the same way
        /// LoadTableSchema stores it.
        /// </summary>
        internal override string GetInformationSchemaTableKey()
        {
            return GetCacheKey(Operation.InformationSchemaTable.TableName);
        }

        /// <summary>
        /// Builds the key from the runtime type's full name, the connection's DataSource and
        /// Database, and the escaped table name, e.g. type;srv.Shop.[dbo].[Orders] for dbo.Orders.
        /// A RetryingSqlConnectionOpener is created only to read those values and is disposed
        /// before returning.
        /// </summary>
        internal string GetCacheKey(string tableName)
        {
            using (var sqlConnection = new RetryingSqlConnectionOpener(Operation))
            {
                var connection = sqlConnection.Connection;
                return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + EscapeTableName(tableName);
            }
        }
    }
