/*
 * Reads SQL Server table and column metadata for bulk operations and turns catalog rows into Table
 * and Column objects, each column carrying a nullable type definition. It caches the result per
 * server, database and table. LoadTables is the entry point: it queries the system catalogs
 * through BuildTableInfoQuery and ReadColumnInfo, then tries names still missing as temporary
 * tables through BuildTempTableQuery and LoadTempTableColumns. It falls back to ReadTableSchemas,
 * which reads driver schema from empty SELECTs, when the catalog query is refused or the
 * connection string is already recorded for that path. Every reader here goes through
 * ExecuteReaderWithRetry, which re-runs the command through InvokeWithRetry on transient errors up
 * to the operation's RetryCount.
 */
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace GarbeNia
{
    /// <summary>
    /// Many members work against CurrentOperation from the base class, reading its connection
    /// settings, transaction, batch timeout and flags, so they expect an operation to be set before
    /// they run.
    /// </summary>
    internal class SqlBulkProvider : SubsetOperationBase
    {
        /// <summary>
        /// The decision is made once per bulk operation and stored in bulk.IsGeography, and later
        /// calls return the stored value and ignore columnMatches. The flag becomes true when any
        /// matched schema column is a UDT, including geometry or hierarchyid columns, not only
        /// geography ones.
        /// </summary>
        internal static bool MarkGeographyColumns(BulkOperation bulk, List<ColumnMappingState> columnMatches)
        {
            if (!bulk.IsGeography.HasValue)
            {
                // Entries with a null SchemaColumn are filtered out before the DbType cast, so
                // unmatched columns never reach the property access.
                if (columnMatches.Any(m => m.SchemaColumn != null && (SqlDbType)m.SchemaColumn.DbType == SqlDbType.Udt))
                {
                    foreach (var d in columnMatches.Where(m => m.SchemaColumn != null && (SqlDbType)m.SchemaColumn.DbType == SqlDbType.Udt).Select(m => new AccessorPair<Column, ColumnValue>(m.SchemaColumn, m.Reference)))
                    {
                        // Only source accessors whose destination column has IsGeographyColumn set
                        // are marked; other UDT columns leave their accessor unchanged.
                        if (d.DestinationColumn.IsGeographyColumn)
                            d.SourceAccessor.IsGeography = true;
                    }
                    bulk.IsGeography = true;
                }
                else
                {
                    bulk.IsGeography = false;
                }
            }

            return bulk.IsGeography.Value;
        }

        /// <summary>
        /// Returns the reader open, and the caller owns and disposes it. On a DbException that
        /// DbExceptionExtensions classes as transient, and only when RetryCount is positive, the
        /// same command is re-executed through InvokeWithRetry. That call comes back into this
        /// method with the next attempt number, so retries nest recursively. Any other DbException
        /// is logged and rethrown unchanged.
        /// </summary>
        public DbDataReader ExecuteReaderWithRetry(
            DbCommand command,
            CommandBehavior commandBehaviour,
            BulkOperation bulk, 
            int retryAttempt = 0)
        {
            try
            {
                if (bulk.IsLoggingEnabled())
                    bulk.LogCommandExecuting(command);

                var reader = command.ExecuteReader(commandBehaviour);

                if (bulk.IsLoggingEnabled())
                    bulk.LogCommandExecuted(command, "SqlDataReader");

                return reader;
            }
            catch (DbException ex)
            {
                // When retries run out, InvokeWithRetry throws a plain Exception rather than a
                // DbException, so a caller catching DbException, as LoadTables does, does not
                // receive it.
                if (DbExceptionExtensions.IsTransientDbError(ex) && bulk.RetryCount > 0)
                {
                    return SqlBulkProvider.InvokeWithRetry(bulk, retryAttempt, ex, (attempt) =>
                    {
                        return ExecuteReaderWithRetry(command, commandBehaviour, bulk, attempt);
                    });
                }

                if(bulk.IsLoggingEnabled())
                    bulk.LogError(ex);

                throw;
            }
        }

        /// <summary>
        /// attempt counts the retries already made, starting from 0. Example with RetryCount 3: the
        /// first failure arrives with attempt 0 and retries with 1, then 2, then 3. When the run
        /// with attempt 3 fails, 3 &lt; 3 is false and the wrapped exception is thrown, so the
        /// command ran four times in all.
        /// </summary>
        public static T InvokeWithRetry<T>(BulkOperation bulk, int attempt, DbException ex, Func<int, T> callback)
        {
            if (attempt < bulk.RetryCount)
            {
                // A zero RetryInterval retries immediately. The retry is logged in both branches,
                // with the interval that applied.
                if (bulk.RetryInterval != default(TimeSpan))
                {
                    if (bulk.IsLoggingEnabled())
                        bulk.LogRetry(ex, bulk.RetryInterval);

                    // Blocks the calling thread for the whole interval.
                    Thread.Sleep(bulk.RetryInterval);
                }
                else
                {
                    if (bulk.IsLoggingEnabled())
                        bulk.LogRetry(ex, bulk.RetryInterval);
                }

                attempt++;
                return callback(attempt);
            }

            // The original DbException is kept as the inner exception so its error number and
            // message stay available to callers.
            var exRetry = new Exception(
                $"The number of retry (RetryCount property) allowed for transient error is exceeded: {bulk.RetryCount}. See the inner exception for details.", ex);
            
            if (bulk.IsLoggingEnabled())
                bulk.LogError(exRetry);

            throw exRetry;
        }

        /// <summary>
        /// Wraps the value in square brackets with no other change, e.g. "Name" becomes "[Name]".
        /// </summary>
        internal override string FormatSubsetValue(string value)
        {
            return "[" + value + "]";
        }

        /// <summary>
        /// Same bracketing as FormatSubsetValue, callable without an instance.
        /// </summary>
        internal static string BracketQuote(string value)
        {
            return "[" + value + "]";
        }

        /// <summary>
        /// The result is used both in SQL text and in cache keys, so applying it twice must give
        /// the same string.
        /// </summary>
        internal override string UnwrapSubsetName(string value)
        {
            // A name already starting with a bracket counts as quoted and is returned unchanged,
            // e.g. "[dbo].Orders" stays as is. This also makes a second call on this method's own
            // output a no-op.
            if(value.StartsWith_InvariantCulture_Core("["))
                return value;

            if (value.Contains("."))
            {
                // Each dot-separated part is wrapped in its own brackets. For example, "a.b.c"
                // becomes "[a].[b].[c]". When the dot check is disabled, the
                // whole name is wrapped in a single pair of brackets.
                if (!CurrentOperation.DisableDotCheckForEscapeTableName)
                {
                    return "[" + string.Join("].[", value.Split('.')) + "]";
                }
            }

            // A name without dots gets one pair of brackets, e.g. "Orders" becomes "[Orders]".
            return "[" + value + "]"; ;
        }

        /// <summary>
        /// Queries all names together and returns only the first table loaded; the others stay
        /// reachable through InformationSchemaManager.TableCache unless caching is disabled.
        /// Returns null when skipCachedTables filtered out every name. Throws a plain Exception
        /// listing the names that could be resolved neither as tables, synonyms nor temporary
        /// tables.
        /// </summary>
        internal Table LoadTables(bool skipCachedTables, params string[] names)
        {
            // Names are normalised first so that the dictionary keys read back from the query,
            // which are the parameter values, match the entries of names exactly. The later count
            // and ContainsKey checks depend on that match.
            names = names.Select(UnwrapSubsetName).ToArray();

            if (skipCachedTables)
                names = names.Where(name => !InformationSchemaManager.TableCache.ContainsKey(BuildServerQualifiedName(name))).ToArray();

            // Empty input, or input where every name is already cached, ends here before any
            // metadata query runs.
            if (names.Length == 0)
                return null;

            var tablesInformation = new Dictionary<string, Table>();
            string serverInformation = null;
            
            using (var manager = new RetryingConnectionOpener(CurrentOperation))
            {
                // A connection string recorded here, by the catch below on an earlier call, goes
                // straight to the driver-schema path without trying the catalog query first.
                if (BulkOperationManager.IsAzureSqlServer.Contains(manager.Connection.ConnectionString))
                {
                    // ReadTableSchemas names each table after the name that produced its result
                    // set, so these keys also match names.
                    tablesInformation = this.ReadTableSchemas(manager, names).ToDictionary(t => t.Name);

                    // Unlike the catalog path, no temporary-table lookup is attempted here before
                    // failing.
                    if (tablesInformation.Count != names.Length)
                    {
                        var tableNames = string.Join(", ", names.Where(name => !tablesInformation.ContainsKey(name)));
                        throw new Exception($"One or more table could not be found in the database: {tableNames}");
                    }
                }
                else
                {
                    try
                    {
                        using (var command = manager.Connection.CreateCommand())
                        {
                            // The command runs inside the operation's transaction and takes the
                            // operation's batch timeout only when it is positive; otherwise the
                            // provider's default timeout stays.
                            command.Transaction = CurrentOperation.Transaction;
                            if (this.CurrentOperation.BatchTimeoutValue > 0)
                                command.CommandTimeout = CurrentOperation.BatchTimeoutValue;
                            command.CommandText = BuildTableInfoQuery(command, names);
                            using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, CurrentOperation, 0))
                            {
                                // The first result set holds only the @@VERSION string, which is
                                // stored on every Table built below.
                                reader.Read();
                                serverInformation = reader.GetString(0);

                                // The second result set has one row per table found, either
                                // directly in sys.tables or through a synonym whose base object is
                                // on the same server and database. Its trigger columns hold 1 or
                                // NULL, hence the DBNull checks.
                                reader.NextResult();
                                while (reader.Read())
                                {
                                    var table = new Table()
                                    {
                                        Name = reader.GetString(0),
                                        ServerInformation = serverInformation,
                                    };

                                    var hasInsertTrigger = reader.GetValue(1);
                                    table.HasInsertTrigger = hasInsertTrigger != DBNull.Value && Convert.ToBoolean(hasInsertTrigger);

                                    var hasUpdateTrigger = reader.GetValue(2);
                                    table.HasUpdateTrigger = hasUpdateTrigger != DBNull.Value && Convert.ToBoolean(hasUpdateTrigger);

                                    var hasDeleteTrigger = reader.GetValue(3);
                                    table.HasDeleteTrigger = hasDeleteTrigger != DBNull.Value && Convert.ToBoolean(hasDeleteTrigger);

                                    tablesInformation.Add(table.Name, table);
                                }

                                // The third result set has one row per column, ordered by table
                                // and then column_id. It uses the same sys.tables and synonym
                                // joins as the table rows, so its table is already in the
                                // dictionary.
                                reader.NextResult();
                                while (reader.Read())
                                {
                                    var tableName = reader.GetString(0);
                                    Table table = tablesInformation[tableName];

                                    // Ordinal 11 is the IsSynonym column of the query, so this
                                    // flag is set when the table was reached through a synonym.
                                    table.HasUserDefineMapping = reader.GetInt32(11) == 1;

                                    this.ReadColumnInfo(table, reader);
                                }
                            }
                        }

                        // Names still missing may be temporary tables, which the current
                        // database's sys.tables does not list. They are looked up through tempdb,
                        // but only when the version row was read.
                        if (tablesInformation.Count != names.Length)
                        {
                            if (serverInformation != null)
                            {
                                var notFoundNames = names.Where(name => !tablesInformation.ContainsKey(name)).ToArray();
                                // The server label passed on is the full @@VERSION text when it
                                // contains " Azure ", and otherwise the fixed string "SQL Server".
                                this.LoadTempTableColumns(
                                    serverInformation.Contains(" Azure ") ? serverInformation : "SQL Server",
                                    tablesInformation, 
                                    notFoundNames);
                            }

                            if (tablesInformation.Count != names.Length)
                            {
                                var tableNames = string.Join(", ", names.Where(name => !tablesInformation.ContainsKey(name)));
                                throw new Exception($"One or more table could not be found in the database: {tableNames}");
                            }
                        }
                    }
                    catch (DbException ex)
                    {
                        // A SqlException with any error number other than 229 is rethrown. Error
                        // 229, or a DbException that is not a SqlException, records this
                        // connection string so that this and later calls use the driver-schema
                        // path. The "table could not be found" exceptions above are not
                        // DbExceptions, so they pass through this catch.
                        if (ex.IsSqlException() && ex.GetSqlErrorNumber() != 229)
                        {
                            throw;
                        }

                        BulkOperationManager.IsAzureSqlServer.Add(manager.Connection.ConnectionString);
                        tablesInformation = this.ReadTableSchemas(manager, names).ToDictionary(t => t.Name);

                        if (tablesInformation.Count != names.Length)
                        {
                            var tableNames = string.Join(", ", names.Where(name => !tablesInformation.ContainsKey(name)));
                            throw new Exception($"One or more table could not be found in the database: {tableNames}");
                        }
                    }
                }
            }

            // ForceTriggerResolution overrides what the catalog reported and marks every loaded
            // table as having all three trigger kinds.
            if (BulkOperationManager.ForceTriggerResolution)
            {
                foreach (var table in tablesInformation.Values)
                {
                    table.HasDeleteTrigger = true;
                    table.HasInsertTrigger = true;
                    table.HasUpdateTrigger = true;
                }
            }

            // Columns are indexed only here, after whichever path ran has filled table.Columns.
            foreach (var keyValue in tablesInformation)
            {
                var table = keyValue.Value;
                            
                foreach (var column in table.Columns)
                {
                    table.ColumnsByName.Add(column.Name, column);
                    // When a name already has an entry in ColumnsByNameInsensitive, the first
                    // column keeps that entry and the name is added to DuplicateNames instead.
                    if (table.ColumnsByNameInsensitive.ContainsKey(column.Name))
                    {
                        table.DuplicateNames.Add(column.Name);
                    }
                    else
                    {
                        table.ColumnsByNameInsensitive.Add(column.Name, column);
                    }
                }

                // UnwrapSubsetName brackets names, so a local temporary table such as "#t" arrives
                // as "[#t]", with '#' at index 1. Those tables get HasTemporaryTable and skip the
                // shared cache.
                if (table.Name.IndexOf('#') != 1)
                {
                    // No caching for Temporary Table
                    if (!CurrentOperation.DisableInformationSchemaCache)
                    {
                        var keyInformationSchemaCache = BuildServerQualifiedName(table.Name);
                        // AddOrUpdate replaces an existing entry, so a reload with
                        // skipCachedTables false refreshes the cached table.
                        InformationSchemaManager.TableCache.AddOrUpdate(keyInformationSchemaCache, table, (key, t) => table);
                    }
                }
                else
                {
                    // Has Temporary Table
                    table.HasTemporaryTable = true;
                }
            }

            // With a single name, as GetSubsetTable passes, this is that table.
            var valuesInformation = tablesInformation.First();
            return valuesInformation.Value;
        }

        /// <summary>
        /// Reads the current row of a column result set laid out as in BuildTableInfoQuery or
        /// BuildTempTableQuery. The ordinals are: 1 name, 2 column_id, 3 precision, 4 scale, 5
        /// max_length in bytes, 6 collation, 7 identity, 8 primary-key flag, 9 system type id, 10
        /// type name, 12 is_user_defined, 13 type schema, 14 default definition, 15 nullability.
        /// The column is added to table.Columns first and filled in afterwards.
        /// </summary>
        internal void ReadColumnInfo(Table table, DbDataReader reader)
        {
            int precision = 0, size = 0, scale = 0;
            object collationValue = null;
            object defaultValueSql = null;

            var column = new Column();

            table.Columns.Add(column);

            column.Name = reader.GetString(1);
            column.EscapedName = "[" + column.Name + "]";
            column.Ordinal = reader.GetInt32(2);
            precision = Convert.ToInt32(reader.GetValue(3));
            scale = Convert.ToInt32(reader.GetValue(4));
            column.Precision = precision;
            column.Scale = scale;
            size = Convert.ToInt32(reader.GetValue(5));
            column.Size = size;
            collationValue = reader.GetValue(6);
            // A NULL collation becomes "", which selects the HasEmptyCollation branches below.
            string collation = collationValue != DBNull.Value ? Convert.ToString(collationValue) : "";
            column.IsIdentity = reader.GetBoolean(7);
            // The primary-key flag comes from a CASE expression as the integer 1 or 0, and it is
            // compared as text.
            column.IsPrimaryKey = reader.GetValue(8).ToString() == "1";

            // system_type_id is a tinyint in the catalog, so it is read as a byte before being
            // mapped to a SqlDbType code.
            var dbType = Convert.ToInt32(reader.GetByte(9));
            column.DbType = SqlTypeExtensions.ToSqlDbTypeFromCode(dbType);
            string rawTypeName = reader.GetString(10);
            // typeName is lowercased for matching, while rawTypeName keeps the catalog's casing
            // for user-defined types.
            string typeName = rawTypeName.ToLowerInvariant();
            string schemaName = reader.GetString(13);

            bool isUserDefined = false;
            defaultValueSql = reader.GetValue(14);
            // The query sends 'ZZZ_NO_DEFAULT' when the column has no default and
            // 'ZZZ_ERROR_DEFAULT_ZZZ' when the definition cannot be read. Only a NULL value
            // becomes "".
            column.DefaultValueSql = defaultValueSql != DBNull.Value ? Convert.ToString(defaultValueSql) : "";

            column.IsNullableTypeDefined = reader.GetBoolean(15);
            // UDT columns get a lowercase UdtTypeName. Only the geometry branch assigns
            // IsGeographyColumn, setting it to false; the other branches leave it as it was.
            if ((SqlDbType)column.DbType == SqlDbType.Udt)
            {
                if (typeName.Contains("geometry"))
                {
                    column.IsGeographyColumn = false;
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

            // A user-defined type sets isUserDefined, which selects the raw-case type name in the
            // fallback definition below, and it also sets table.HasNullableColumn.
            if (reader.GetBoolean(12))
            {
                isUserDefined = true;
                table.HasNullableColumn = true;
            }

            // Builds a nullable definition where max_length is -1 for (max) types. For example,
            // varchar with size -1 and collation Latin1_General_CI_AS gives "varchar (max)
            // COLLATE Latin1_General_CI_AS NULL", and size 50 with no collation gives "varchar(50)
            // NULL".
            if (typeName == "varchar" || typeName == "char" || typeName == "varbinary" || typeName == "binary")
            {
                if (collation != "")
                {
                    if (size == -1)
                    {
                        column.TypeDefinition = typeName + " (max) " + " COLLATE " + collation + " NULL";
                    }
                    else
                    {
                        column.TypeDefinition = typeName + "(" + size.ToString() + ") COLLATE " + collation + " NULL";
                    }
                }
                else
                {
                    column.HasEmptyCollation = true;
                    if (size == -1)
                    {
                        column.TypeDefinition = typeName + "(max) NULL";
                    }
                    else
                    {
                        column.TypeDefinition = typeName + "(" + size.ToString() + ") NULL";
                    }
                }
            }
            else if (typeName == "nvarchar" || typeName == "nchar")
            {
                // max_length counts bytes, and these types use two bytes per character, so the
                // size is halved: nvarchar(50) has max_length 100 and yields "nvarchar(50)".
                // Column.Size is overwritten with the character count only in the branch with a
                // collation.
                if (collation != "")
                {
                    if (size == -1)
                    {
                        column.TypeDefinition = typeName + " (max) " + " COLLATE " + collation + " NULL";
                    }
                    else
                    {
                        column.TypeDefinition = typeName + "(" + (size / 2).ToString() + ") COLLATE " + collation + " NULL";
                        column.Size = size / 2;
                    }
                }
                else
                {
                    column.HasEmptyCollation = true;
                    if (size == -1)
                    {
                        column.TypeDefinition = typeName + "(max) NULL";
                    }
                    else
                    {
                        column.TypeDefinition = typeName + "(" + (size / 2).ToString() + ") NULL";
                    }
                }
            }
            else if (typeName == "datetime")
            {
                column.TypeDefinition = "datetime NULL";
            }
            else if (typeName == "datetime2" || typeName == ("datetimeoffset"))
            {
                // For these types the scale holds the fractional-seconds precision, e.g. datetime2
                // with scale 7 gives "datetime2(7) NULL".
                column.TypeDefinition = typeName + "(" + scale.ToString() + ") NULL";
            }
            else if (typeName == "decimal" || typeName == "numeric")
            {
                // For example, precision 18 and scale 2 give "decimal(18, 2) NULL".
                column.TypeDefinition = typeName + "(" + precision.ToString() + ", " + scale.ToString() + ") NULL";
            }
            else
            {
                // Spatial and hierarchyid types are matched by substring and written without a
                // schema. Any other type becomes "[schema].[type] NULL", e.g. "[sys].[int] NULL"
                // for int.
                if (typeName.Contains("geometry"))
                {
                    column.TypeDefinition = "geometry NULL";
                }
                else if (typeName.Contains("geography"))
                {
                    column.TypeDefinition = "geography NULL";
                }
                else if (typeName.Contains("hierarchyid"))
                {
                    column.TypeDefinition = "hierarchyid NULL";
                }
                else if (typeName == "timestamp")
                {
                    // A timestamp column is defined as varbinary(8), which holds its 8-byte value.
                    column.TypeDefinition = "varbinary(8) NULL";
                }
                else
                {
                    if (isUserDefined)
                    {
                        column.TypeDefinition = "[" + schemaName + "].[" + rawTypeName + "] NULL";
                    }
                    else
                    {
                        column.TypeDefinition = "[" + schemaName + "].[" + typeName + "] NULL";
                    }
                }
            }

            // Legacy large types report Size -1 like the (max) types, whatever byte length was
            // read above.
            if (typeName == "text" || typeName == "ntext" || typeName == "image")
            {
                column.Size = -1;
            }

            // If more than one column is flagged as identity, the last one read wins. Primary-key
            // columns accumulate in column order.
            if (column.IsIdentity)
            {
                table.IdentityColumn = column;
            }

            if (column.IsPrimaryKey)
            {
                table.PrimaryKeys.Add(column);
            }
        }

        internal string BuildTableInfoQuery(DbCommand command, params string[] names)
        {
            string query = @"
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

            int i = 0;
            var names2 = new List<string>();
            foreach (var name in names)
            {
                var parameterName = "@Table_" + i.ToString();
                var parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.Value = name;
                command.Parameters.Add(parameter);
                names2.Add($@"SELECT {parameterName} AS Name");
                i++;
            }
            var fullName = string.Join(" UNION ALL ", names2);

            // string.Replace substitutes every occurrence, so the same parameters serve both the
            // table SELECT and the column SELECT.
            return query.Replace("@(Model.SelectDestination)", fullName);
        }

        /// <summary>
        /// For each name, the batch copies the table's column structure into a fresh empty local
        /// temporary table with SELECT TOP 0 * INTO. It then reads that copy's columns from
        /// tempdb's catalog in the layout ReadColumnInfo expects, and finally drops every copy.
        /// Every column's nullability is reported as 1, and the batch produces no trigger
        /// information.
        /// </summary>
        internal string BuildTempTableQuery(DbCommand command, params string[] names)
        {
            string query = @"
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

/* DROP TEMPORARY TABLE */
@(Model.DropTemporaryTable)
";
            var creationTemporaryTableStringBuilder = new StringBuilder();
            var deleteTemporaryTableStringBuilder = new StringBuilder();

            int i = 0;
            var names2 = new List<string>();
            foreach (var name in names)
            {
                // A dashless GUID gives each copy its own name, "#" followed by 32 hex digits, so
                // several names in one batch cannot collide.
                var tempName = "#" + Guid.NewGuid().ToString().Replace("-", "");
                var parameterName = "@Table_" + i.ToString();

                // The name goes into the SQL text itself because a FROM clause cannot take a
                // parameter; LoadTables passes it already bracketed.
                creationTemporaryTableStringBuilder.AppendFormat("SELECT TOP 0 * INTO {1} FROM {0}" + Environment.NewLine, name, tempName);
                deleteTemporaryTableStringBuilder.AppendFormat("DROP TABLE {0}" + Environment.NewLine, tempName);

                var parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.Value = name;
                command.Parameters.Add(parameter);

                var parameterNameTemp = "@Table_Temp_" + i.ToString();
                var parameterTemp = command.CreateParameter();
                parameterTemp.ParameterName = parameterNameTemp;
                parameterTemp.Value = tempName;
                command.Parameters.Add(parameterTemp);

                names2.Add($@"SELECT {parameterName} AS Name, {parameterTemp} AS TempName");

                i++;
            }
            
            var fullName = string.Join(" UNION ALL ", names2);

            return query
                .Replace("@(Model.SelectDestination)", fullName)
                .Replace("@(Model.CreateTemporaryTable)", creationTemporaryTableStringBuilder.ToString())
                .Replace("@(Model.DropTemporaryTable)", deleteTemporaryTableStringBuilder.ToString());
        }

        /// <summary>
        /// Adds to tablesInformation the tables resolved from tempdb. Because the trigger state
        /// cannot be read from the copy, each table added here has every trigger flag and
        /// HasUserDefineMapping set to true. Each is also marked IsResolvedFromTemporaryTable and
        /// IsInformationIncomplete.
        /// </summary>
        internal void LoadTempTableColumns(string serverInformation, Dictionary<string, GarbeNia.Internal.InformationSchema.Table> tablesInformation, params string[] tableNames)
        {
            using (var manager = new RetryingConnectionOpener(CurrentOperation))
            {
                using (var command = manager.Connection.CreateCommand())
                {
                    command.Transaction = CurrentOperation.Transaction;
                    if (this.CurrentOperation.BatchTimeoutValue > 0)
                        command.CommandTimeout = CurrentOperation.BatchTimeoutValue;
                    command.CommandText = BuildTempTableQuery(command, tableNames);
                    using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, CurrentOperation))
                    {
                        while(reader.Read())
                        {
                            var tableName = reader.GetString(0);

                            // The result set has one row per column, so a table entry is created
                            // on its first row and reused for its later rows.
                            if (!tablesInformation.ContainsKey(tableName))
                            {
                                tablesInformation.Add(tableName, new Table() { Name = tableName, ServerInformation = serverInformation, HasUserDefineMapping = true, HasInsertTrigger = true, HasUpdateTrigger = true, HasDeleteTrigger = true, IsResolvedFromTemporaryTable = true, IsInformationIncomplete = true });
                            }

                            var table = tablesInformation[tableName];

                            ReadColumnInfo(table, reader);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs "SELECT TOP 0 * FROM name" for each name with CommandBehavior.KeyInfo, so each
        /// result set has no rows but a schema table that includes key and identity information.
        /// After the version row, the nth result set belongs to tableNames[n]. Every table is
        /// marked IsInformationIncomplete, and neither trigger nor collation data is read.
        /// </summary>
        internal List<GarbeNia.Internal.InformationSchema.Table> ReadTableSchemas(RetryingConnectionOpener manager, params string[] tableNames)
        {
            var tables = new List<GarbeNia.Internal.InformationSchema.Table>();

            using (var command = manager.Connection.CreateCommand())
            {
                command.Transaction = CurrentOperation.Transaction;
                if (this.CurrentOperation.BatchTimeoutValue > 0)
                    command.CommandTimeout = CurrentOperation.BatchTimeoutValue;

                string informationSchemaSqlTableTemplate =
                    "SELECT TOP 0 * FROM {0};" + Environment.NewLine;

                // For one name, the text is "SELECT @@VERSION;" followed by "SELECT TOP 0 * FROM
                // [dbo].[Orders];" on the next line.
                var informationQuery =
                    "SELECT @@VERSION;" + Environment.NewLine +
                    string.Join(Environment.NewLine, tableNames.Select(name => informationSchemaSqlTableTemplate.Replace("{0}", name)));

                command.CommandText = informationQuery;

                using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, CurrentOperation))
                {
                    reader.Read();
                    var serverInformation = reader.GetString(0);

                    // NextResult first moves past the version row and then through one set per
                    // name, returning false after the last.
                    while (reader.NextResult())
                    {
                        var schema = reader.GetSchemaTable_Core();

                        // tables.Count equals the number of table result sets already read, so it
                        // indexes the matching name.
                        var table = new Table() { Name = tableNames[tables.Count], ServerInformation = serverInformation, IsInformationIncomplete = true };
                        tables.Add(table);

                        foreach (System.Data.DataRow info in schema.Rows)
                        {
                            var column = new GarbeNia.Internal.InformationSchema.Column()
                            {
                                EscapedName = "[" + info["ColumnName"] + "]",
                                Name = info["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(info["ColumnOrdinal"]),
                                Size = Convert.ToInt32(info["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(info["IsKey"]),
                                IsIdentity = Convert.ToBoolean(info["IsIdentity"]),
                                DbType = (SqlDbType)(int)info["ProviderType"],
                                UdtTypeName = info["UdtAssemblyQualifiedName"].ToString(),
                                IsNullableTypeDefined = Convert.ToBoolean(info["AllowDBNull"]),
                            };

                            int precision = 0, size = 0, scale = 0;

                            string typeName = info["DataTypeName"].ToString().ToLower_InvariantCulture_Core();
                            size = Convert.ToInt32(info["ColumnSize"]);
                            precision = Convert.ToInt32(info["NumericPrecision"]);
                            scale = Convert.ToInt32(info["NumericScale"]);
                            column.Precision = precision;
                            column.Scale = scale;
                            // A schema table has no default definitions, so a fixed marker is
                            // stored in place of the default.
                            column.DefaultValueSql = @"ZZZ_ERROR_DEFAULT_UNKNOWN_ZZZ";

                            // SqlClient reports int.MaxValue as ColumnSize for (max) types, and
                            // for nvarchar and nchar ColumnSize is already in characters, so no
                            // halving happens here. Collation is not read, so every character or
                            // binary column is flagged HasEmptyCollation.
                            if (typeName == "varchar" || typeName == "char" || typeName == "varbinary" || typeName == "binary")
                            {
                                column.HasEmptyCollation = true;
                                if (size == int.MaxValue)
                                {
                                    column.TypeDefinition = typeName + "(max) NULL";
                                }
                                else
                                {
                                    column.TypeDefinition = typeName + "(" + size.ToString() + ") NULL";
                                }
                            }
                            else if (typeName == "nvarchar" || typeName == "nchar")
                            {
                                column.HasEmptyCollation = true;
                                if (size == int.MaxValue)
                                {
                                    column.TypeDefinition = typeName + "(max) NULL";
                                }
                                else
                                {
                                    column.TypeDefinition = typeName + "(" + size.ToString() + ") NULL";
                                }
                            }
                            else if (typeName == "datetime")
                            {
                                column.TypeDefinition = "datetime NULL";
                            }
                            else if (typeName == "datetime2" || typeName == ("datetimeoffset"))
                            {
                                column.TypeDefinition = typeName + "(" + scale.ToString() + ") NULL";
                            }
                            else if (typeName == "decimal" || typeName == "numeric")
                            {
                                column.TypeDefinition = typeName + "(" + precision.ToString() + ", " + scale.ToString() + ") NULL";
                            }
                            else
                            {
                                // The spatial and hierarchyid checks look for the "sys."-qualified
                                // form of the name inside DataTypeName.
                                if (typeName.Contains("sys.geometry"))
                                {
                                    column.IsGeographyColumn = false;
                                    column.TypeDefinition = "geometry NULL";
                                    column.UdtTypeName = "sqlgeometry";
                                }
                                else if (typeName.Contains("sys.geography"))
                                {
                                    column.TypeDefinition = "geography NULL";
                                    column.UdtTypeName = "sqlgeography";
                                }
                                else if (typeName.Contains("sys.hierarchyid"))
                                {
                                    column.TypeDefinition = "hierarchyid NULL";
                                    column.UdtTypeName = "hierarchyid";
                                }
                                else if (typeName == "timestamp")
                                {
                                    column.TypeDefinition = "varbinary(8) NULL";
                                }
                                else if ((SqlDbType)column.DbType == SqlDbType.Udt)
                                {
                                    // For other UDTs only the last dot-separated part of
                                    // DataTypeName is kept, e.g. "a.b.mytype" gives "mytype NULL"
                                    // and UdtTypeName "mytype".
                                    column.TypeDefinition = info["DataTypeName"].ToString().Split('.').Last() + " NULL";
                                    column.UdtTypeName = info["DataTypeName"].ToString().Split('.').Last();
                                }
                                else
                                {
                                    // Any other type uses DataTypeName as reported, e.g. "int
                                    // NULL".
                                    column.TypeDefinition = info["DataTypeName"] + " NULL";
                                }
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

                            // Unlike ReadColumnInfo, this adds the column only after all its
                            // fields are set.
                            table.Columns.Add(column);
                        }
                    }
                }
            }

            return tables;
        }

        /// <summary>
        /// Loads the operation's target table without first checking the cache, so its metadata is
        /// queried on each call. With caching enabled, the result replaces the cached entry.
        /// </summary>
        internal override Table GetSubsetTable()
        {
            return LoadTables(false, new string[] { CurrentOperation.Context.TargetName });
        }

        /// <summary>
        /// Caps the batch size so that the batch size times the field count stays at or below 2090.
        /// Non-delete actions count AddedColumns, while deletes count AliasedColumns when there are
        /// any and otherwise ReorderedColumns. With 7 fields, 2090 / 7 = 298 by integer division,
        /// so a requested batch of 1000 becomes 298 and one of 100 stays 100. A field count of zero
        /// throws DivideByZeroException.
        /// </summary>
        internal override void Run()
        {
            var maxParameters = 2090;
            int numFields = CurrentOperation.ActionType != BulkOperationActionType.Delete ? CurrentOperation.Context.AddedColumns.Count : CurrentOperation.Context.AliasedColumns.Count > 0 ? CurrentOperation.Context.AliasedColumns.Count : CurrentOperation.Context.ReorderedColumns.Count;
            var max = maxParameters / numFields;

            CurrentOperation.Context.BatchSize = Math.Min(CurrentOperation.Context.BatchSize, max);
        }
        internal override BulkExecutor TargetContext { get { return BulkWriter; } }
        /// <summary>
        /// Column work is delegated: BulkReader produces the contexts for the current operation,
        /// and BulkWriter receives the list passed back in.
        /// </summary>
        internal override List<BulkContext> GetSubsetColumns() { return BulkReader.Execute(CurrentOperation); }
        internal override void SetSubsetColumns(List<BulkContext> matches) { BulkWriter.Execute(matches); }

        /// <summary>
        /// Each provider instance creates its own writer and reader.
        /// </summary>
        internal BulkCopyProvider BulkWriter = new BulkCopyProvider();
        internal TempTableBulkExecutor BulkReader = new TempTableBulkExecutor();

        /// <summary>
        /// Returns the same server-qualified key that LoadTables uses for
        /// InformationSchemaManager.TableCache.
        /// </summary>
        internal override string GetSubsetName()
        {
            return BuildServerQualifiedName(CurrentOperation.Context.TargetName);
        }

        /// <summary>
        /// Builds the key from the provider's type name, data source, database and bracketed table
        /// name, e.g. "GarbeNia.SqlBulkProvider;srv.Sales.[dbo].[Orders]". A connection is opened
        /// only to read DataSource and Database, and it is disposed before returning.
        /// </summary>
        internal string BuildServerQualifiedName(string destinationTableName)
        {
            using (var manager = new RetryingConnectionOpener(CurrentOperation))
            {
                var connection = manager.Connection;
                return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + UnwrapSubsetName(destinationTableName);
            }
        }

        /// <summary>
        /// Trims the schema and brackets it unless it already starts with '[', then appends
        /// tableName unchanged. For example, " dbo " and "[Orders]" give "[dbo].[Orders]".
        /// </summary>
        internal override string ComposeSubsetName(string schema, string tableName)
        {
            schema = schema.Trim();
            return (schema.StartsWith_InvariantCulture_Core("[") ? schema : "[" + schema + "]") + "." + tableName;
        }
    }
}
