/*
 * Reads SQL Server table metadata (columns, types, keys, identity, triggers, synonyms) and turns
 * it into Table and Column objects for the bulk operation. LoadTables is the entry point: it
 * bracket-quotes the names, runs one catalog query built by BuildTableInfoQuery, and parses each
 * row with ReadColumnDefinition. Names the catalog misses are retried through
 * LoadTempTableColumns. Connections whose catalog query fails are recorded in
 * BulkOperationManager.IgnoredNames, and those use GetTableSchemas from then on. Every query runs
 * through ExecuteReaderWithRetry and InvokeWithRetry, and results go into
 * InformationSchemaManager.TableCache under keys from BuildCacheKey.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;
using GarbeNia.Internal;
using System.Text;

// ReSharper disable once CheckNamespace
internal class SqlServerBulkProvider2 : BulkSubsetOperationBase
{
    /// <summary>
    /// Works out the flag once and keeps it in the nullable EnlistTransaction, so later calls only
    /// return the stored value. It becomes true when any schema-backed column is a Udt, and false
    /// otherwise. On the way, each nullable Udt column gets IsGeography set on its converter.
    /// </summary>
    internal static bool ApplyGeographyFlag(BulkOperation bulkOperation, List<BulkColumnInfo> columns)
    {
        // Only a null value means the check has not run yet. An explicit true or false set earlier
        // is returned unchanged.
        if (bulkOperation.EnlistTransaction == null)
        {
            if (columns.Any(x => x.SchemaColumn != null && (SqlDbType)x.SchemaColumn.DbType == SqlDbType.Udt))
            {
                foreach (var pair in columns.Where(x => x.SchemaColumn != null && (SqlDbType)x.SchemaColumn.DbType == SqlDbType.Udt).Select(x => new { DestinationColumn = x.SchemaColumn, SourceAccessor = x.Converter }))
                {
                    if (pair.DestinationColumn.isNullable)
                    {
                        pair.SourceAccessor.IsGeography = true;
                    }
                }
                bulkOperation.EnlistTransaction = true;
            }
            else
            {
                bulkOperation.EnlistTransaction = false;
            }
        }

        // Safe to read .Value here because both branches above assign a value whenever it was
        // null.
        return bulkOperation.EnlistTransaction.Value;
    }
    /// <summary>
    /// Runs the command and returns its reader. numberOfTry counts retries already made, starting
    /// at 0 for the first call. A transient DbException goes to InvokeWithRetry, which calls this
    /// method again with the next count, so the retries chain by recursion.
    /// </summary>
    public DbDataReader ExecuteReaderWithRetry(DbCommand dbCommand, CommandBehavior commandBehavior, BulkOperation bulkOperation, int numberOfTry = 0)
    {
        DbDataReader dbDataReader;

        try
        {
            if (bulkOperation.IsSqlTimingEnabled())
            {
                bulkOperation.LogExecutingCommand(dbCommand);
            }

            dbDataReader = dbCommand.ExecuteReader(commandBehavior);

            if (bulkOperation.IsSqlTimingEnabled())
            {
                bulkOperation.LogExecutedCommand(dbCommand, "SqlDataReader");
            }
        }
        catch (DbException ex)
        {
            // Retries happen only for transient errors and only when RetryCount is positive. Any
            // other failure is logged (when timing is on) and rethrown with its original stack.
            if (ex.IsTransientError() && (bulkOperation.RetryCount > 0))
            {
                dbDataReader = InvokeWithRetry(bulkOperation, numberOfTry, ex, n => ExecuteReaderWithRetry(dbCommand, commandBehavior, bulkOperation, n));
            }
            else
            {
                if (bulkOperation.IsSqlTimingEnabled())
                {
                    bulkOperation.LogFailedCommand(ex);
                }
                throw;
            }
        }

        return dbDataReader;
    }
    /// <summary>
    /// Shared retry step: sleeps for RetryInterval, then calls action with numberOfTry + 1. Example
    /// with RetryCount 3: the first failure passes 0 and retries with 1, then 2, then 3. A fourth
    /// failure passes 3, which is not below 3, so the wrapped exception is thrown. That is one
    /// initial attempt plus three retries.
    /// </summary>
    public static T0 InvokeWithRetry<T0>(BulkOperation bulkOperation, int numberOfTry, DbException ex, Func<int, T0> action)
    {
        if (numberOfTry < bulkOperation.RetryCount)
        {
            // A zero interval skips the sleep but still logs the retry, so retries go back to
            // back.
            if (bulkOperation.RetryInterval != TimeSpan.Zero)
            {

                if (bulkOperation.IsSqlTimingEnabled())
                {
                    bulkOperation.LogRetry(ex, bulkOperation.RetryInterval);
                }
                Thread.Sleep(bulkOperation.RetryInterval);
            }
            else
            {
                if (bulkOperation.IsSqlTimingEnabled())
                {
                    bulkOperation.LogRetry(ex, bulkOperation.RetryInterval);
                }
            }
            numberOfTry++;
            return action(numberOfTry);
        }

        // The last DbException becomes the inner exception, so the real server error is kept.
        var exa = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), ex);

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogException(exa);
        }

        throw exa;
    }
    /// <summary>
    /// The name is wrapped as given; no bracket inside it is changed.
    /// </summary>
    internal override string QuoteName(string name)
    {
        return "[" + name + "]";
    }

    /// <summary>
    /// Static twin of QuoteName, for callers that have no instance.
    /// </summary>
    internal static string BracketIdentifier(string name)
    {
        return "[" + name + "]";
    }

    /// <summary>
    /// Turns a user table name into the bracketed form used in the queries and in cache keys.
    /// Because LoadTables and BuildCacheKey both pass names through here, "dbo.T" and "[dbo].[T]"
    /// lead to the same key.
    /// </summary>
    internal override string ToSubsetTableName(string table)
    {
        // ReSharper disable once ConvertIfStatementToReturnStatement
        if (table.StartsWith_InvariantCulture_Core("["))
        {
            return table;
        }

        // Each dot part is bracketed. Example: "a.b.c" becomes "[a].[b].[c]". A name already
        // starting with "[" is returned unchanged.
        if (table.Contains("."))
        {
            // With the dot check off, the whole text is one identifier, so "a.b" becomes "[a.b]"
            // and is not split into a schema and a table.
            if (Operation.DisableDotCheckForEscapeTableName)
            {
                return "[" + table + "]";
            }

            return "[" + string.Join("].[", table.Split('.')) + "]";
        }

        return "[" + table + "]";
    }
    /// <summary>
    /// Loads metadata for one or more destinations and returns one Table from the loaded set. With
    /// withoutClose, names already in TableCache are skipped, and null is returned when every name
    /// is cached. Any name that still cannot be found raises an exception listing the missing
    /// names.
    /// </summary>
    internal Table LoadTables(bool withoutClose, params string[] destinations)
    {
        destinations = destinations.Select(ToSubsetTableName).ToArray();

        if (withoutClose)
        {
            // The names were normalised just above, so cache keys line up with those that
            // BuildCacheKey writes further down.
            destinations = destinations.Where(x => !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(x))).ToArray();
        }

        if (destinations.Length == 0)
        {
            return null;
        }

        var tables = new Dictionary<string, Table>();
        string serverVersion = null;

        using (var dbConnection = new RetryingConnectionSetup(Operation))
        {
            // This connection string failed the catalog query before, so the fallback schema read
            // is used right away without retrying the catalog query.
            if (BulkOperationManager.IgnoredNames.Contains(dbConnection.Connection.ConnectionString))
            {
                tables = GetTableSchemas(dbConnection, destinations).ToDictionary(x => x.Name);

                // GetTableSchemas names its results by position, so a count mismatch is the only
                // sign that a name was not resolved.
                if (tables.Count != destinations.Length)
                {
                    var notFoundDestinations = string.Join(", ", destinations.Where(x => !tables.ContainsKey(x)));

                    throw new Exception(string.Format("One or more table could not be found in the database: {0}", notFoundDestinations));
                }
            }
            else
            {
                try
                {
                    using (var dbCommand = dbConnection.Connection.CreateCommand())
                    {
                        // The command joins the operation's transaction, so metadata reads can see
                        // tables created inside that transaction.
                        dbCommand.Transaction = Operation.Transaction;

                        if (Operation.BatchTimeoutValue > 0)
                        {
                            dbCommand.CommandTimeout = Operation.BatchTimeoutValue;
                        }

                        dbCommand.CommandText = BuildTableInfoQuery(dbCommand, destinations);
                        using (var dbDataReader = ExecuteReaderWithRetry(dbCommand, CommandBehavior.Default, Operation))
                        {
                            // First result set: a single row holding @@VERSION. It is stored on
                            // every Table and picks the server label for temp-table loading.
                            dbDataReader.Read();
                            serverVersion = dbDataReader.GetString(0);
                            dbDataReader.NextResult();

                            // Second result set: one row per resolved table, with its three
                            // trigger flags.
                            while (dbDataReader.Read())
                            {
                                var table = new Table()
                                    {
                                        Name = dbDataReader.GetString(0),
                                        ServerVersion = serverVersion,
                                    };

                                // The trigger subqueries yield 1 when an enabled trigger exists
                                // and NULL when none does, so DBNull is read as false.
                                var hasInsertTrigger = dbDataReader.GetValue(1);
                                table.HasInsertTrigger = hasInsertTrigger != DBNull.Value && Convert.ToBoolean(hasInsertTrigger);

                                var hasUpdateTrigger = dbDataReader.GetValue(2);
                                table.HasUpdateTrigger = hasUpdateTrigger != DBNull.Value && Convert.ToBoolean(hasUpdateTrigger);

                                var hasDeleteTrigger = dbDataReader.GetValue(3);
                                table.HasDeleteTrigger = hasDeleteTrigger != DBNull.Value && Convert.ToBoolean(hasDeleteTrigger);

                                tables.Add(table.Name, table);
                            }
                            dbDataReader.NextResult();

                            // Third result set: one row per column, sorted by table and then
                            // column order. Every table name here was already added from the
                            // second set, so the indexer lookup finds it.
                            while (dbDataReader.Read())
                            {
                                string tablename = dbDataReader.GetString(0);
                                Table table = tables[tablename];
                                // Ordinal 11 is the query's IsSynonym, 1 when the destination name
                                // is a synonym for a base table.
                                table.IsSynonym = dbDataReader.GetInt32(11) == 1;

                                ReadColumnDefinition(table, dbDataReader);
                            };
                        }
                    }

                    // Names missing from sys.tables, such as temp tables, are tried again through
                    // tempdb. This only happens when the first result set was read, since
                    // serverVersion is needed as the label.
                    if (tables.Count != destinations.Length)
                    {
                        if (serverVersion != null)
                        {
                            var newDestinations = destinations.Where(x => !tables.ContainsKey(x)).ToArray();

                            // ReSharper disable once ConvertIfStatementToConditionalTernaryExpression
                            if (serverVersion.Contains(" Azure "))
                            {
                                LoadTempTableColumns(serverVersion, tables, newDestinations);
                            }
                            else
                            {
                                LoadTempTableColumns("SQL Server", tables, newDestinations);
                            }
                        }
                        if (tables.Count != destinations.Length)
                        {
                            var notFoundDestinations = string.Join(", ", destinations.Where(x => !tables.ContainsKey(x)));

                            throw new Exception(string.Format("One or more table could not be found in the database: {0}", notFoundDestinations));
                        }
                    }
                }
                catch (DbException ex)
                {
                    // A failure that is not a SqlException, or SQL error number 229, marks this
                    // connection string as ignored and switches to the schema-table fallback.
                    // Every other SQL error is rethrown.
                    if (!ex.IsSqlException() || ex.GetSqlErrorNumber() == 229)
                    {
                        // Recording the connection string means later calls on this connection
                        // skip the catalog query and go straight to the fallback.
                        BulkOperationManager.IgnoredNames.Add(dbConnection.Connection.ConnectionString);

                        tables = GetTableSchemas(dbConnection, destinations).ToDictionary(x => x.Name);

                        if (tables.Count != destinations.Length)
                        {
                            var notFoundDestinations = string.Join(", ", destinations.Where(x => !tables.ContainsKey(x)));

                            throw new Exception(string.Format("One or more table could not be found in the database: {0}", notFoundDestinations));
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        // This global switch makes every table report all three trigger kinds, whatever the
        // catalog said.
        if (BulkOperationManager.ForceTriggerResolution)
        {
            foreach (var table in tables.Values)
            {
                table.HasDeleteTrigger = true;
                table.HasInsertTrigger = true;
                table.HasUpdateTrigger = true;
            }
        }

        // Builds the name lookups for each table and decides whether to cache it.
        foreach (var kvp in tables)
        {
            var tempTable = new
                                {
                                    table = kvp.Value,
                                };

            foreach (var column in tempTable.table.Columns)
            {
                // The case-sensitive dictionary takes every name. In the case-insensitive one, a
                // second name that differs only by case is kept out and put in
                // DuplicateColumnNames instead. For example, "Id" and "ID" put "ID" on the
                // duplicate list.
                tempTable.table.ColumnsDictionary.Add(column.Name, column);
                // This check comes after the Add on the line above. Names equal under an exact
                // match would already have thrown there, so only case variants reach this branch.
                if (tempTable.table.ColumnsDictionaryInsensitive.ContainsKey(column.Name))
                {
                    tempTable.table.DuplicateColumnNames.Add(column.Name);
                }
                else
                {
                    tempTable.table.ColumnsDictionaryInsensitive.Add(column.Name, column);
                }
            }

            // Names are bracketed at this point, so a temp table looks like "[#tmp]" with '#' at
            // index 1. Such tables are flagged and never cached.
            if (tempTable.table.Name.IndexOf('#') == 1)
            {
                tempTable.table.IsTempTable = true;
            }
            else
            {
                if (!Operation.DisableInformationSchemaCache)
                {
                    var cacheKey = BuildCacheKey(tempTable.table.Name);

                    // If the key is already present, the entry is replaced, so the cache always
                    // holds the latest read.
                    InformationSchemaManager.TableCache.AddOrUpdate(cacheKey, tempTable.table, (key, existing) => tempTable.table);
                }
            }
        }

        // When several destinations are loaded, the rest only reach callers through the cache. The
        // returned value is the first entry of the dictionary.
        var firstTable = tables.First();

        return firstTable.Value;
    }

    /// <summary>
    /// Builds one Column from the current reader row and adds it to the table. It also updates the
    /// table's identity column, primary keys and Udt flag. The column ordinals follow the third
    /// result set of BuildTableInfoQuery and the one result set of BuildTempTableQuery, which list
    /// the same columns in the same order.
    /// </summary>
    internal void ReadColumnDefinition(Table table, DbDataReader dr)
    {
        int precision = 0;
        int scale = 0;
        int size;

        var column = new Column();
        // The column is added before its fields are filled. Later steps that throw leave a partly
        // filled column in the list.
        table.Columns.Add(column);
        column.Name = dr.GetString(1);
        // max_length is in bytes, and -1 marks a (max) type. The nchar and nvarchar branches below
        // convert this to characters.
        column.Size = size = Convert.ToInt32(dr.GetValue(5));
        var collation = dr.GetValue(6);
        column.Precision = precision = Convert.ToInt32(dr.GetValue(3));
        column.Scale = scale = Convert.ToInt32(dr.GetValue(4));
        column.Ordinal = dr.GetInt32(2);
        column.IsIdentity = dr.GetBoolean(7);
        column.IsPrimaryKey = (dr.GetValue(8).ToString() == "1");
        // The catalog system_type_id arrives as a tinyint byte and is mapped to SqlDbType by the
        // helper.
        column.DbType = SqlTypeExtensions.ToSqlDbTypeFromCode(Convert.ToInt32(dr.GetByte(9)));
        var originalTypeName = dr.GetString(10);
        var typeName = originalTypeName.ToLowerInvariant();
        var typeSchemaName = dr.GetString(13);
        string collationName = collation != DBNull.Value ? Convert.ToString(collation) : "";

        bool isUdt = false;
        // Brackets are added here, so later SQL uses the escaped form and the raw name stays
        // available for lookups.
        column.EscapedName = "[" + column.Name + "]";
        var defaultValue = dr.GetValue(14);
        column.DefaultValueSql = defaultValue != DBNull.Value ? Convert.ToString(defaultValue) : "";
        column.isUpdatable = dr.GetBoolean(15);
        // Spatial and hierarchyid Udt columns get fixed lowercase UdtTypeName values. Any other
        // Udt keeps its lowercased catalog type name.
        if ((SqlDbType)column.DbType == SqlDbType.Udt)
        {
            if (typeName.Contains("geometry"))
            {
                // Geometry columns are flagged not nullable, while geography columns keep their
                // current nullability. ApplyGeographyFlag marks only nullable Udt columns.
                column.isNullable = false;
                column.UdtTypeName = "sqlgeometry";
            }
            else if (typeName.Contains("geography"))
            {
                column.UdtTypeName = "sqlgeography";
            }
            else if (typeName.Contains("hierarchyid"))
            {
                column.UdtTypeName = "hierarchyid";
            }
            else
            {
                column.UdtTypeName = typeName;
            }
        }

        // Ordinal 12 is sys.types.is_user_defined. This is separate from the Udt check above and
        // chooses the schema-qualified declaration further down.
        if (dr.GetBoolean(12))
        {
            isUdt = true;
            table.IsUdtPresent = true;
        }

        // tableSchema becomes a column type declaration that always ends in NULL. The branches
        // below are tested in order, and the first match wins.
        if ((typeName == "varchar") ||
            (typeName == "char") ||
            (typeName == "varbinary") ||
            (typeName == "binary"))
        {
            if (collationName != "")
            {
                if (size == -1)
                {
                    column.tableSchema = typeName + " (max)  COLLATE " + collationName + " NULL";

                }
                else
                {
                    column.tableSchema = typeName + "(" + size.ToString() + ") COLLATE " + collationName + " NULL";
                }
            }
            else
            {
                // Types with no collation (binary and varbinary here) are flagged isComputed and
                // declared without a COLLATE clause.
                column.isComputed = true;

                if (size == -1)
                {
                    column.tableSchema = typeName + "(max) NULL";
                }
                else
                {
                    column.tableSchema = typeName + "(" + size.ToString() + ") NULL";
                }
            }
        }
        else if ((typeName == "nvarchar") ||
            (typeName == "nchar"))
        {
            if (collationName != "")
            {
                if (size == -1)
                {
                    column.tableSchema = typeName + " (max)  COLLATE " + collationName + " NULL";
                }
                else
                {
                    // Halving turns bytes into characters. For example, nvarchar(50) has
                    // max_length 100 and gives "nvarchar(50)"; Size is set to 50 as well.
                    column.tableSchema = typeName + "(" + (size / sizeof(char)) + ") COLLATE " + collationName + " NULL";
                    column.Size = size / sizeof(char);
                }
            }
            else
            {
                column.isComputed = true;

                if (size == -1)
                {
                    column.tableSchema = typeName + "(max) NULL";
                }
                else
                {
                    // Unlike the collation branch, this one leaves Size in bytes.
                    column.tableSchema = typeName + "(" + (size / sizeof(char)) + ") NULL";
                }
            }
        }
        else if (typeName == "datetime")
        {
            column.tableSchema = "datetime NULL";
        }
        else if ((typeName == "datetime2") || (typeName == "datetimeoffset"))
        {
            // Scale holds the fractional-seconds precision, so datetime2(7) becomes "datetime2(7)
            // NULL".
            column.tableSchema = typeName + "(" + scale + ") NULL";
        }
        else if ((typeName == "decimal") || (typeName == "numeric"))
        {
            column.tableSchema = typeName + "(" + precision + ", " + scale + ") NULL";
        }
        else if (typeName.Contains("geometry"))
        {
            column.tableSchema = "geometry NULL";
        }
        else if (typeName.Contains("geography"))
        {
            column.tableSchema = "geography NULL";
        }
        else if (typeName.Contains("hierarchyid"))
        {
            column.tableSchema = "hierarchyid NULL";
        }
        else if (typeName == "timestamp")
        {
            // The timestamp (rowversion) type is declared as its 8-byte binary form.
            column.tableSchema = "varbinary(8) NULL";
        }
        else if (isUdt)
        {
            // User-defined types keep their original casing and are qualified by their schema, for
            // example "[dbo].[MyType] NULL".
            column.tableSchema = "[" + typeSchemaName + "].[" + originalTypeName + "] NULL";
        }
        else
        {
            column.tableSchema = "[" + typeSchemaName + "].[" + typeName + "] NULL";

        }

        // Legacy large-object types are given Size -1, the same marker used for (max) types.
        if (typeName == "text" || typeName == "ntext" || typeName == "image")
        {
            column.Size = -1;
        }

        if (column.IsIdentity)
        {
            table.IdentityColumn = column;
        }

        if (column.IsPrimaryKey)
        {
            table.PrimaryKeys.Add(column);
        }
    }

    internal string BuildTableInfoQuery(DbCommand dbCommand, params string[] tableNames)
    {
        var commandText = @"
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
        D.Name AS TypeName,
        (CASE WHEN E.base_object_name IS NOT NULL THEN 1 ELSE 0 END) AS IsSynonym,
        D.is_user_defined,
        F.name,
		CASE WHEN C.default_object_id  = 0 THEN 'DRALAVEL_NO_DEFAULT' ELSE ISNULL(OBJECT_DEFINITION(C.default_object_id), 'DRALAVEL_ERROR_DEFAULT_DRALAVEL') END AS DefaultValueSql,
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

        // The parameters are added to the command passed in, so that command must be the one that
        // runs the returned text.
        var list = new List<string>();

        for (var i = 0; i < tableNames.Length; i++)
        {
            var destinationName = tableNames[i];

            var startParameterName = "@Table_" + i;

            list.Add("SELECT " + startParameterName + " AS Name");
            var parameter = dbCommand.CreateParameter();
            dbCommand.Parameters.Add(parameter);
            parameter.ParameterName = startParameterName;
            parameter.Value = destinationName;

        }

        var selectDestination = string.Join(" UNION ALL ", list);

        // The placeholder appears in both the table and the column query, and Replace fills every
        // occurrence. Both queries therefore see the same parameters.
        return commandText.Replace("@(Model.SelectDestination)", selectDestination);
    }

    /// <summary>
    /// Builds a batch that copies each destination's column layout into a new temp table, reads
    /// that copy's columns from tempdb's catalog, and then drops it. The column list matches the
    /// one ReadColumnDefinition expects, with IsSynonym fixed at 0 and is_nullable fixed at 1.
    /// </summary>
    internal string BuildTempTableQuery(DbCommand dbCommand, params string[] tableNames)
    {
        var commandText = @"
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
        CASE WHEN C.default_object_id  = 0 THEN 'DRALAVEL_NO_DEFAULT' ELSE ISNULL(OBJECT_DEFINITION(C.default_object_id), 'DRALAVEL_ERROR_DEFAULT_DRALAVEL') END AS DefaultValueSql,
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

/* DROP TEMPORARY TABLE */
@(Model.DropTemporaryTable)
";


        var list = new List<string>();
        var createTemporaryTable = new StringBuilder();
        var dropTemporaryTable = new StringBuilder();

        for (var i = 0; i < tableNames.Length; i++)
        {
            var destinationName = tableNames[i];
            // The Guid's dashes are removed so the text forms one valid temp-table name. It is
            // unique for each call, so batches do not collide.
            var temporaryDestinationName = "#" + Guid.NewGuid().ToString().Replace("-", "");
            var startParameterName = "@Table_" + i.ToString();
            var startParameterTempName = "@Table_Temp_" + i.ToString();

            dropTemporaryTable.AppendFormat("DROP TABLE {0}" + Environment.NewLine, temporaryDestinationName);
            // SELECT TOP 0 INTO copies the columns and their types but no rows. This lets temp
            // tables from the session, which sys.tables does not list, be read through tempdb.
            createTemporaryTable.AppendFormat("SELECT TOP 0 * INTO {1} FROM {0}" + Environment.NewLine, tableNames[i], temporaryDestinationName);

            var parameter = dbCommand.CreateParameter();
            dbCommand.Parameters.Add(parameter);
            parameter.ParameterName = startParameterName;
            parameter.Value = destinationName;

            var parameterTemp = dbCommand.CreateParameter();
            dbCommand.Parameters.Add(parameterTemp);
            parameterTemp.ParameterName = startParameterTempName;
            parameterTemp.Value = temporaryDestinationName;

            // Each name gets two parameters, one for the original name and one for its temp copy,
            // so result rows are reported under the caller's name.
            list.Add("SELECT " + startParameterName + " AS Name, " + parameterTemp + " AS TempName");
        }


        var selectDestination = string.Join(" UNION ALL ", list);

        // All three placeholders are filled, so the batch creates, reads and drops in a single
        // round trip.
        return commandText.Replace("@(Model.SelectDestination)", selectDestination).Replace("@(Model.CreateTemporaryTable)", createTemporaryTable.ToString()).Replace("@(Model.DropTemporaryTable)", dropTemporaryTable.ToString());
    }

    /// <summary>
    /// Adds columns for names that the main catalog query did not resolve, using
    /// BuildTempTableQuery on a separate connection. A table seen for the first time is created
    /// with every trigger flag set and marked as a temp, synonym and transaction-unsafe table. It
    /// is then filled row by row through ReadColumnDefinition.
    /// </summary>
    internal void LoadTempTableColumns(string serverVersion, Dictionary<string, Table> tables, params string[] tableNames)
    {
        using (var dbConnection = new RetryingConnectionSetup(Operation))
        {
            using (var dbCommand = dbConnection.Connection.CreateCommand())
            {
                dbCommand.Transaction = Operation.Transaction;

                if (Operation.BatchTimeoutValue > 0)
                {
                    dbCommand.CommandTimeout = Operation.BatchTimeoutValue;
                }

                dbCommand.CommandText = BuildTempTableQuery(dbCommand, tableNames);

                using (var dr = ExecuteReaderWithRetry(dbCommand, CommandBehavior.Default, Operation))
                {
                    while (dr.Read())
                    {
                        var tableName = dr.GetString(0);

                        // Each row is one column, so only the first row of each table creates its
                        // entry.
                        if (!tables.ContainsKey(tableName))
                        {
                            tables.Add(tableName,
                                       new Table
                                       {
                                           Name = tableName,
                                           ServerVersion = serverVersion,
                                           IsSynonym = true,
                                           HasInsertTrigger = true,
                                           HasUpdateTrigger = true,
                                           HasDeleteTrigger = true,
                                           IsTempTable = true,
                                           IsTransactionUnsafe = true
                                       });
                        }

                        var table = tables[tableName];

                        ReadColumnDefinition(table, dr);
                    }
                }
            }
        }
    }

    internal List<Table> GetTableSchemas(RetryingConnectionSetup dbConnectionProvided, params string[] tableNames)
    {
        var tables = new List<Table>();
        var select = "SELECT TOP 0 * FROM {0};" + Environment.NewLine;
        // Names are put into the SQL text as they are, so they must already be in bracketed form,
        // as LoadTables supplies them.
        var commandText = "SELECT @@VERSION;" + Environment.NewLine + string.Join(Environment.NewLine, tableNames.Select(x => select.Replace("{0}", x)));

        using (var dbCommand = dbConnectionProvided.Connection.CreateCommand())
        {
            dbCommand.Transaction = Operation.Transaction;

            if (Operation.BatchTimeoutValue > 0)
            {
                dbCommand.CommandTimeout = Operation.BatchTimeoutValue;
            }

            dbCommand.CommandText = commandText;

            using (var dbDataReader = ExecuteReaderWithRetry(dbCommand, CommandBehavior.KeyInfo, Operation))
            {
                dbDataReader.Read();
                var serverVersion2 = dbDataReader.GetString(0);

                // Result sets come back in the order of tableNames. The running count of tables
                // therefore gives the name for each set, so the first schema set is named
                // tableNames[0].
                while (dbDataReader.NextResult())
                {
                    var schema = dbDataReader.GetSchemaTable_Core();
                    var table = new Table()
                                    {
                                        Name = tableNames[tables.Count],
                                        ServerVersion = serverVersion2,
                                        IsTransactionUnsafe = true,
                                    };
                    tables.Add(table);

                    foreach (DataRow row in schema.Rows)
                    {
                        var column = new Column
                        {
                            EscapedName = "[" + row["ColumnName"] + "]",
                            Name = row["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                            Size = Convert.ToInt32(row["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                            IsIdentity = Convert.ToBoolean(row["IsIdentity"]),
                            DbType = (SqlDbType)(int)row["ProviderType"],
                            UdtTypeName = row["UdtAssemblyQualifiedName"].ToString(),
                            isUpdatable = Convert.ToBoolean(row["AllowDBNull"]),
                        };

                        int precision = Convert.ToInt32(row["NumericPrecision"]);
                        int scale = Convert.ToInt32(row["NumericScale"]);
                        column.Precision = precision;
                        column.Scale = scale;
                        var typeName = row["DataTypeName"].ToString();

                        typeName = typeName.ToLower_InvariantCulture_Core();

                        int maxLength = Convert.ToInt32(row["ColumnSize"]);
                        column.DefaultValueSql = "DRALAVEL_ERROR_DEFAULT_UNKNOWN_DRALAVEL";


                        if ((typeName == "varchar") ||
                            (typeName == "char") ||
                            (typeName == "varbinary") ||
                            (typeName == "binary"))
                        {
                            column.isComputed = true;
                            // Schema tables report (max) types with a ColumnSize of int.MaxValue,
                            // which is mapped to "(max)".
                            if (maxLength == int.MaxValue)
                            {
                                column.tableSchema = typeName + "(max) NULL";
                            }
                            else
                            {
                                column.tableSchema = typeName + "(" + maxLength.ToString() + ") NULL";
                            }
                        }
                        else if ((typeName == "nvarchar") ||
                            (typeName == "nchar"))
                        {
                            column.isComputed = true;
                            if (maxLength == int.MaxValue)
                            {
                                column.tableSchema = typeName + "(max) NULL";
                            }
                            else
                            {
                                column.tableSchema = typeName + "(" + maxLength.ToString() + ") NULL";
                            }
                        }
                        else if (typeName == "datetime")
                        {
                            column.tableSchema = "datetime NULL";
                        }
                        else if ((typeName == "datetime2") || (typeName == "datetimeoffset"))
                        {
                            column.tableSchema = typeName + "(" + scale + ") NULL";
                        }
                        else if ((typeName == "decimal") || (typeName == "numeric"))
                        {
                            column.tableSchema = typeName + "(" + precision + ", " + scale + ") NULL";
                        }
                        else if (typeName == "timestamp")
                        {
                            column.tableSchema = "varbinary(8) NULL";
                        }
                        else if (typeName.Contains("sys.geometry"))
                        {
                            column.isNullable = false;
                            column.tableSchema = "geometry NULL";
                            column.UdtTypeName = "sqlgeometry";
                        }
                        else if (typeName.Contains("sys.geography"))
                        {
                            column.tableSchema = "geography NULL";
                            column.UdtTypeName = "sqlgeography";
                        }
                        else if (typeName.Contains("sys.hierarchyid"))
                        {
                            column.tableSchema = "hierarchyid NULL";
                            column.UdtTypeName = "hierarchyid";
                        }
                        else if ((SqlDbType)column.DbType == SqlDbType.Udt)
                        {
                            // Only the last dotted part of the provider type name is kept, for
                            // both the declaration and UdtTypeName.
                            column.tableSchema = row["DataTypeName"].ToString().Split('.').Last() + " NULL";
                            column.UdtTypeName = row["DataTypeName"].ToString().Split('.').Last();
                        }
                        else
                        {
                            column.tableSchema = row["DataTypeName"] + " NULL";
                        }

                        if (typeName == "text" || typeName == "ntext" || typeName == "image")
                        {
                            column.Size = -1;
                        }

                        if (column.IsIdentity)
                        {
                            table.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                        {
                            table.PrimaryKeys.Add(column);
                        }

                        // Columns are added after they are fully filled. ReadColumnDefinition, by
                        // contrast, adds the column first.
                        table.Columns.Add(column);
                    }
                }
            }
        }
        return tables;
    }

    /// <summary>
    /// Always queries the server for the mapped table, because withoutClose is false and no cache
    /// entries are skipped.
    /// </summary>
    internal override Table GetTable()
    {
        return LoadTables(false, new[] { Operation.Context.MappedName });
    }

    /// <summary>
    /// Caps BatchSize so that one batch stays within a fixed budget of 2090 parameters. For a
    /// delete, the per-row count is the Sequences count when that is non-zero, otherwise the
    /// Fallbacks count; other actions use the Overrides count. For example, 10 per row allows 209
    /// rows, so a BatchSize of 1000 becomes 209, while a BatchSize of 100 stays 100.
    /// </summary>
    internal override void Initialize()
    {
        var maxParameterInSql = 2090;
        int nbProp = (Operation.ActionType == BulkOperationActionType.Delete) ? (Operation.Context.Sequences.Count > 0) ? Operation.Context.Sequences.Count : Operation.Context.Fallbacks.Count : Operation.Context.Overrides.Count;
        var allowedNbIds = maxParameterInSql / nbProp; 
        Operation.BatchSize = Math.Min(Operation.BatchSize, allowedNbIds);
    }

    /// <summary>
    /// Exposes the Writer instance as the operation's executor, so Context and SetColumns work on
    /// the same object.
    /// </summary>
    internal override BulkOperationExecutor Context
    {
        get
        {
            return Writer;
        }
    }

    /// <summary>
    /// Delegates to Reader, which runs the operation and returns its batches.
    /// </summary>
    internal override List<BulkBatch> GetColumns()
    {
        return Reader.Execute(Operation);
    }
    internal override void SetColumns(List<BulkBatch> list)
    {
        Writer.Execute(list);
    }
    internal override string GetSchemaName()
    {
        return BuildCacheKey(Operation.Context.MappedName);
    }
    /// <summary>
    /// Key format: the provider's full type name, a semicolon, then
    /// "DataSource.Database.[schema].[table]". Keys are therefore per provider, server and
    /// database. A new RetryingConnectionSetup is created on every call just to read these two
    /// values.
    /// </summary>
    internal string BuildCacheKey(string tableName)
    {
        using (var connection = new RetryingConnectionSetup(Operation))
        {
            var server = connection.Connection;
            return GetType().FullName + ";" + server.DataSource + "." + server.Database + "." + ToSubsetTableName(tableName);
        }
    }
    /// <summary>
    /// Trims the name and brackets it unless it already starts with "[". The schema is appended
    /// after a dot as given, so ("Orders", "dbo") becomes "[Orders].dbo".
    /// </summary>
    internal override string BuildQualifiedName(string name, string schema)
    {
        name = name.Trim();
        return (name.StartsWith_InvariantCulture_Core("[") ? name : "[" + name + "]") + "." + schema;
    }

    /// <summary>
    /// Created once per instance and shared by Context and SetColumns.
    /// </summary>
    internal SqlServerBulkProvider Writer = new SqlServerBulkProvider();
    /// <summary>
    /// Runs the read side, used only by GetColumns.
    /// </summary>
    internal TempTableOperationRunner Reader = new TempTableOperationRunner();
}
