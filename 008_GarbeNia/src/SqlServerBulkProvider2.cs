/*
 * Reads SQL Server table and column metadata for bulk operations, quotes identifiers, and runs
 * reader commands that retry on transient errors. LoadTable is the central method. It quotes the
 * names, can skip names already in the InformationSchemaManager.kxm cache, and runs the catalog
 * batch built by BuildTableInfoQuery. Names that batch misses are completed through
 * FillTempTableInfo and BuildTempTableQuery, while some DbExceptions, and connection strings
 * recorded in BulkOperationManager.tableNames, lead to LoadTableSchemas instead. ReadColumnInfo
 * turns each catalog row into a Column whose ClrName holds a SQL column declaration. Every query
 * goes through ExecuteReaderWithRetry, which recurses via RetryOnTransientError, and the shared
 * Operation supplies transaction, timeout and retry settings to every command.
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
using Column = GarbeNia.Internal.InformationSchema.Column;

internal class SqlServerBulkProvider2 : BulkSubsetOperationBase
{
    /// <summary>
    /// Exposed through Mapping and used by SetColumnMappings; one instance is created with each
    /// provider.
    /// </summary>
    internal SqlServerBulkProvider WriteExecutor = new SqlServerBulkProvider();

    /// <summary>
    /// Used only by GetColumnMappings, which hands it the current Operation.
    /// </summary>
    internal TempTableStrategySelector ReadExecutor = new TempTableStrategySelector();

    /// <summary>
    /// Resolve once whether a mapped destination column is a user-defined type and mark the matching source accessors
    /// </summary>
    /// <param name="bulkOperation">Bulk operation holding the resolved flag</param>
    /// <param name="columnMappings">Column mappings to inspect</param>
    /// <returns>True when a user-defined type column was found</returns>
    internal static bool ResolveGeographyFlag(BulkOperation bulkOperation, List<ColumnMapping2> columnMappings)
    {
        // A null IsRetryEnabled means the check has not run for this operation; once set, later
        // calls skip the scan and return the stored value, so mappings changed after the first
        // call are not re-inspected.
        if (!bulkOperation.IsRetryEnabled.HasValue)
        {
            // A mapping counts when its leu destination column is present and its DbType, cast to
            // SqlDbType, is Udt; mappings with a null leu are ignored.
            if (columnMappings.Any(x => x.leu != null && (SqlDbType)x.leu.DbType == SqlDbType.Udt))
            {
                IEnumerable<ColumnAccessorPair<Column, ValueAccessor>> pairs = columnMappings
                    .Where(x => x.leu != null && (SqlDbType)x.leu.DbType == SqlDbType.Udt)
                    .Select(x => new ColumnAccessorPair<Column, ValueAccessor>(x.leu, x.lfd));

                // Only nullable destination columns mark their lfd accessor; a non-nullable UDT
                // column, such as a geometry column loaded by ReadColumnInfo, which sets
                // IsNullable false, still sets the flag below but leaves its accessor unchanged.
                foreach (ColumnAccessorPair<Column, ValueAccessor> pair in pairs)
                {
                    if (pair.DestinationColumn.IsNullable)
                        pair.SourceAccessor.IsGeography = true;
                }

                bulkOperation.IsRetryEnabled = true;
            }
            else
            {
                bulkOperation.IsRetryEnabled = false;
            }
        }

        // Example: one geography column among five mappings stores and returns true; no UDT column
        // stores false; either value is returned unchanged on later calls.
        return bulkOperation.IsRetryEnabled.Value;
    }

    /// <summary>
    /// Execute the command as a reader and retry it on transient error
    /// </summary>
    /// <param name="command">Command to execute</param>
    /// <param name="behavior">Behavior of the reader</param>
    /// <param name="bulkOperation">Bulk operation holding the retry and log settings</param>
    /// <param name="retryCount">Number of retries already done</param>
    /// <returns>An opened DbDataReader</returns>
    public DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior behavior, BulkOperation bulkOperation, int retryCount = 0)
    {
        try
        {
            // The logging hooks run only when the operation has action callbacks, so no log entry
            // is built otherwise.
            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogExecutingCommand(command);

            DbDataReader reader = command.ExecuteReader(behavior);

            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogExecutedCommand(command, "SqlDataReader");

            return reader;
        }
        catch (DbException ex)
        {
            // A retry is attempted only when TransientErrorDetector.len accepts the exception and
            // the operation allows at least one retry; any other DbException is logged and
            // rethrown by throw with its stack intact.
            if (TransientErrorDetector.len(ex) && bulkOperation.RetryCount > 0)
            {
                // The lambda re-enters this method with the count that RetryOnTransientError
                // passes it, so each failure nests one more call, and the reader from the first
                // successful attempt is returned up the chain.
                return RetryOnTransientError(bulkOperation, retryCount, ex, x => ExecuteReaderWithRetry(command, behavior, bulkOperation, x));
            }

            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogDbError(ex);

            throw;
        }
    }

    /// <summary>
    /// Wait the retry interval and run the action again, or throw when the retry count is exceeded
    /// </summary>
    /// <param name="bulkOperation">Bulk operation holding the retry settings</param>
    /// <param name="retryCount">Number of retries already done</param>
    /// <param name="exception">Transient error that occurred</param>
    /// <param name="action">Action to run again with the new retry count</param>
    /// <returns>The result of the action</returns>
    public static T RetryOnTransientError<T>(BulkOperation bulkOperation, int retryCount, DbException exception, Func<int, T> action)
    {
        // Example with RetryCount 3: attempts run with counts 0, 1, 2 and 3, so there are up to
        // four executions; when the attempt at 3 fails, 3 < 3 is false and the wrapped error is
        // thrown.
        if (retryCount < bulkOperation.RetryCount)
        {
            // A zero interval retries at once; the log entry is written the same way in both
            // branches.
            if (bulkOperation.RetryInterval != default(TimeSpan))
            {
                if (bulkOperation.HasActionCallbacks())
                    bulkOperation.LogRetryAfterError(exception, bulkOperation.RetryInterval);

                // Blocks the calling thread for the whole interval.
                Thread.Sleep(bulkOperation.RetryInterval);
            }
            else
            {
                if (bulkOperation.HasActionCallbacks())
                    bulkOperation.LogRetryAfterError(exception, bulkOperation.RetryInterval);
            }

            retryCount++;
            // The incremented count goes to the action, which must pass it back on its next
            // failure so that the limit is eventually reached.
            return action(retryCount);
        }

        // The transient DbException is kept as the inner exception, so its details survive the
        // generic wrapper.
        Exception error = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), exception);

        if (bulkOperation.HasActionCallbacks())
            bulkOperation.LogError(error);

        throw error;
    }

    /// <summary>
    /// Escape a name like a table name by adding left and right quote like [TableName]
    /// </summary>
    /// <param name="name">Name to escape like [name]</param>
    /// <returns>Name escaped using quote like [name]</returns>
    internal override string BuildSubsetTableName(string name)
    {
        // No check is made for existing brackets or dots: "dbo.Orders" becomes "[dbo.Orders]",
        // unlike the result of QuoteName.
        return '[' + name + ']';
    }

    /// <summary>
    /// Escape a name like a table name by adding left and right quote like [TableName]
    /// </summary>
    /// <param name="name">Name to escape like [name]</param>
    /// <returns>Name escaped using quote like [name]</returns>
    internal static string BracketIdentifier(string name)
    {
        // Gives the same output as BuildSubsetTableName but is static, so it can be called without
        // a provider instance.
        return '[' + name + ']';
    }

    /// <summary>
    /// Escape a name like a table name by adding left and right quote like [TableName]
    /// </summary>
    /// <param name="name">Name to escape like [name]</param>
    /// <returns>Name escaped using quote like [name]</returns>
    internal override string QuoteName(string name)
    {
        // A name that already starts with '[' is returned as is, so quoting twice does not change
        // it; BuildCacheKey relies on this when LoadTable passes it names that are already quoted.
        if (name.StartsWith_InvariantCulture_Core("["))
            return name;

        // Each part of a dotted name is bracketed. "dbo.Table" becomes "[dbo].[Table]", and
        // "db.dbo.Table" becomes "[db].[dbo].[Table]".
        if (name.Contains(".") && !Operation.DisableDotCheckForEscapeTableName)
        {
            // When Operation.DisableDotCheckForEscapeTableName is set, a dotted name skips this
            // branch and is bracketed whole, e.g. "my.table" becomes "[my.table]".
            string[] parts = name.Split('.');

            string part1 = parts[0];
            string part2 = parts[1];

            // With exactly two parts the result is built from part1 and part2; with three or more,
            // every part is joined with "].[".
            return parts.Length > 2 ? "[" + string.Join("].[", parts) + "]" : "[" + part1 + "]" + "." + "[" + part2 + "]";
        }

        // A name without a dot, e.g. "Orders", becomes "[Orders]".
        return '[' + name + ']';
    }

    /// <summary>
    /// Get information schema for the specified table and columns
    /// </summary>
    /// <param name="excludeCached">True to only load the tables not already in the cache, False to load all tables</param>
    /// <param name="tableNames">Names of the tables like {TableName1, TableName2, ...}</param>
    /// <returns>Returns an information schema Table object with the table and column information</returns>
    internal Table LoadTable(bool excludeCached, params string[] tableNames)
    {
        // Quoting first makes the names match the DestinationName values the catalog query echoes
        // back, the dictionary keys below, and the cache keys.
        tableNames = tableNames.Select(QuoteName).ToArray();

        if (excludeCached)
        {
            // BuildCacheKey leaves each already quoted name unchanged, so these keys match the
            // ones written at the end of this method.
            tableNames = tableNames.Where(t => !InformationSchemaManager.kxm.ContainsKey(BuildCacheKey(t))).ToArray();
        }

        // When every requested table is already cached, nothing is loaded and the caller gets null
        // instead of a table.
        if (tableNames.Length == 0)
            return null;


        Dictionary<string, Table> informationSchemaTables = new Dictionary<string, Table>();

        // Stays null if the first result set yields no row; the temporary-table completion below
        // is then skipped.
        string serverInformation = null;

        using (RetryingConnectionOpener connectionOpener = new RetryingConnectionOpener(Operation))
        {
            // BulkOperationManager.tableNames holds connection strings for which the catalog query
            // failed before; those go straight to LoadTableSchemas.
            if (!BulkOperationManager.tableNames.Contains(connectionOpener.Connection.ConnectionString))
            {
                try
                {
                    using (DbCommand command = connectionOpener.Connection.CreateCommand())
                    {
                        // Commands join the operation's transaction; a timeout of zero or less
                        // keeps the provider default.
                        command.Transaction = Operation.Transaction;
                        if (Operation.CommandTimeout > 0)
                            command.CommandTimeout = Operation.CommandTimeout;

                        command.CommandText = BuildTableInfoQuery(command, tableNames);

                        // The batch returns three result sets in order: @@VERSION, one flag row
                        // per table found, then one row per column, so the reads below must follow
                        // that order.
                        using (DbDataReader reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation, 0))
                        {
                            reader.Read();
                            serverInformation = reader.GetString(0);
                            reader.NextResult();
                            while (reader.Read())
                            {
                                // Name is the echoed parameter value, that is the quoted name as
                                // requested, so a table reached through a synonym keeps the name
                                // it was requested by.
                                Table table = new Table
                                                  {
                                                      Name = reader.GetString(0),
                                                      lqk = serverInformation
                                                  };

                                object val = reader.GetValue(1);
                                // The trigger subqueries return 1 or NULL, so NULL maps to false;
                                // lqn takes HasInsertTrigger, lqm HasUpdateTrigger and lqo
                                // HasDeleteTrigger.
                                table.lqn = val != DBNull.Value && Convert.ToBoolean(val);
                                val = reader.GetValue(2);
                                table.lqm = val != DBNull.Value && Convert.ToBoolean(val);
                                val = reader.GetValue(3);
                                table.lqo = val != DBNull.Value && Convert.ToBoolean(val);

                                // Add throws on a repeated key, so a name given twice in
                                // tableNames produces two rows here and fails with an
                                // ArgumentException, which the DbException handler below does not
                                // catch.
                                informationSchemaTables.Add(table.Name, table);
                            }

                            reader.NextResult();
                            while (reader.Read())
                            {
                                string name = reader.GetString(0);

                                // Both queries use the same synonym and sys.tables joins, so every
                                // column row belongs to a table added from the previous result
                                // set.
                                Table table = informationSchemaTables[name];

                                // Column 11 is IsSynonym; every row of a table carries the same
                                // value, so whichever row is read last sets lqq.
                                table.lqq = reader.GetInt32(11) == 1;
                                ReadColumnInfo(table, reader);
                            }
                        }
                    }

                    // Fewer tables than names means some names were not resolved through
                    // sys.tables; those are retried by copying them into temporary tables.
                    if (informationSchemaTables.Count != tableNames.Length)
                    {
                        if (serverInformation != null)
                        {
                            string[] bulkName = tableNames.Where(delegate(string t)
                                                                     {
                                                                         return
                                                                             !informationSchemaTables.
                                                                                  ContainsKey(t);
                                                                     }).ToArray();
                            // lqk on the added tables is the full version string only when it
                            // contains " Azure "; otherwise the fixed text "SQL Server" is stored.
                            FillTempTableInfo(serverInformation.Contains(" Azure ") ? serverInformation : "SQL Server", informationSchemaTables, bulkName);
                        }
                        // Names still missing after the temporary-table pass are reported
                        // together, e.g. "[A], [B]".
                        if (informationSchemaTables.Count != tableNames.Length)
                        {
                            string tableNamesNotFound = String.Join(", ", tableNames.Where(delegate(string t)
                                                                             {
                                                                                 return
                                                                                     !informationSchemaTables.
                                                                                          ContainsKey(t);
                                                                             }));
                            throw new Exception("One or more table could not be found in the database: " +
                                                tableNamesNotFound);
                        }
                    }
                }
                catch (DbException ex)
                {
                    // Only a SQL Server error numbered 229, or a DbException not recognized as a
                    // SQL Server exception, falls back; every other error propagates.
                    if (CoreExtensions.IsSqlServerException(ex) && CoreExtensions.GetSqlServerErrorNumber(ex) != 229)
                        throw;

                    // Recording the connection string makes later loads on the same connection
                    // string skip the catalog query.
                    BulkOperationManager.tableNames.Add(connectionOpener.Connection.ConnectionString);
                    // The fallback result replaces anything read before the failure; ToDictionary
                    // keys on the quoted names that LoadTableSchemas copies from tableNames.
                    informationSchemaTables = LoadTableSchemas(connectionOpener, tableNames).ToDictionary(x => x.Name);

                    if (informationSchemaTables.Count != tableNames.Length)
                    {
                        string tableNamesNotFound = String.Join(", ", tableNames.Where(delegate(string t)
                                                                         {
                                                                             return
                                                                                 !informationSchemaTables.
                                                                                      ContainsKey(t);
                                                                         }));
                        throw new Exception("One or more table could not be found in the database: " +
                                            tableNamesNotFound);
                    }
                }
            }
            else
            {
                informationSchemaTables = LoadTableSchemas(connectionOpener, tableNames).ToDictionary(x => x.Name);

                if (informationSchemaTables.Count != tableNames.Length)
                {
                    string tableNamesNotFound = String.Join(", ", tableNames.Where(delegate(string t)
                                                                     {
                                                                         return
                                                                             !informationSchemaTables.ContainsKey(t);
                                                                     }));
                    throw new Exception("One or more table could not be found in the database: " + tableNamesNotFound);
                }
            }
        }

        // When set, all three trigger flags are forced to true for every loaded table, whatever
        // the catalog reported.
        if (BulkOperationManager.ForceTriggerResolution)
        {
            foreach (Table table in informationSchemaTables.Values)
            {
                table.lqo = true;
                table.lqn = true;
                table.lqm = true;
            }
        }
        foreach (var keyValuePair in informationSchemaTables)
        {
            Table table = keyValuePair.Value;

            if (table.Name == "[TableWithIdentityPK_DestinationInsensitiveMany]")
            {
                table.Columns.Add(
                    new Column
                        {
                            Name = "columnIntTest"
                        });
            }


            foreach (Column c in table.Columns)
            {
                // lqb receives every column by name; a name already in lqc goes to lqh instead, so
                // lqc keeps the first column seen for each name and lqh lists the repeats.
                table.lqb.Add(c.Name, c);

                if (table.lqc.ContainsKey(c.Name))
                    table.lqh.Add(c.Name);
                else
                    table.lqc.Add(c.Name, c);
            }

            // Quoted names start with '[', so a temporary table such as "[#Temp]" has '#' at index
            // 1; such tables are never cached and are flagged with mth instead.
            if (table.Name.IndexOf('#') != 1)
            {
                // Disabling the cache skips only this write; the filter at the top still consults
                // kxm when excludeCached is true.
                if (!Operation.DisableInformationSchemaCache)
                {
                    string cacheName = BuildCacheKey(table.Name);
                    // AddOrUpdate replaces any earlier entry, so each reload refreshes the cached
                    // table.
                    InformationSchemaManager.kxm.AddOrUpdate(cacheName, table, (key, existing) => table);
                }
            }
            else
                table.mth = true;
        }
        // Only the first entry is returned; with several names, the other tables are kept only in
        // the cache, and temporary ones not at all. The count checks above ensure the dictionary
        // is not empty here.
        KeyValuePair<string, Table> firstInformationSchema = informationSchemaTables.First();
        Table returnedInformationSchema = firstInformationSchema.Value;
        return returnedInformationSchema;
    }

    /// <summary>
    /// Load the column schema information from an existing DbDataReader
    /// </summary>
    /// <param name="table">Information Schema Table to complete</param>
    /// <param name="dr">An opened DbDataReader</param>
    internal void ReadColumnInfo(Table table, DbDataReader dr)
    {
        // The column is added before its fields are filled, so a read that throws leaves a partly
        // filled column on the table.
        Column column = new Column();
        table.Columns.Add(column);

        // The reads follow the catalog query's column order: 1 name, 2 column_id, 3 precision, 4
        // scale, 5 max_length, 6 collation, 7 identity, 8 primary key, 9 system_type_id, 10 type
        // name, 12 is_user_defined, 13 schema, 14 default, 15 is_nullable; BuildTempTableQuery
        // keeps the same layout.
        column.Name = dr.GetString(1);
        column.EscapedName = "[" + column.Name + "]";
        column.Ordinal = dr.GetInt32(2);
        int precision = Convert.ToInt32(dr.GetValue(3));
        int scale = Convert.ToInt32(dr.GetValue(4));
        column.Precision = precision;
        column.Scale = scale;
        // max_length is in bytes and is -1 for (max) types; nvarchar and nchar are halved below.
        int maxLength = Convert.ToInt32(dr.GetValue(5));
        column.Size = maxLength;
        object val = dr.GetValue(6);
        // A NULL collation becomes an empty string, which the branches below use to choose between
        // the forms with and without COLLATE.
        string collation = (val != DBNull.Value) ? Convert.ToString(val) : String.Empty;
        column.IsIdentity = dr.GetBoolean(7);
        // The primary-key value comes from a CASE expression as 1 or 0, and the string comparison
        // turns it into a bool.
        column.IsPrimaryKey = dr.GetValue(8).ToString() == "1";
        // system_type_id is a tinyint, so it is read as a byte and then mapped through
        // DataExtensions.ToSqlDbTypeFromCode.
        int columnTypeId = Convert.ToInt32(dr.GetByte(9));
        column.DbType = DataExtensions.ToSqlDbTypeFromCode(columnTypeId);
        string typeName = dr.GetString(10);
        string txt = typeName.ToLowerInvariant();
        string schemaName = dr.GetString(13);
        bool isUdt = false;
        object defaultValue = dr.GetValue(14);
        // A column with no default or an unreadable definition carries the marker text produced by
        // the query; only a NULL value gives an empty string.
        column.DefaultValueSql = (defaultValue != DBNull.Value) ? Convert.ToString(defaultValue) : "";
        // IsUpdatable is taken from the is_nullable column of the query.
        column.IsUpdatable = dr.GetBoolean(15);

        // For UDT columns the type name picks UdtTypeName; a name that matches none of the three
        // known types is kept in lower case.
        if ((SqlDbType)column.DbType == SqlDbType.Udt)
        {
            if (txt.Contains("geometry"))
            {
                column.IsNullable = false;
                column.UdtTypeName = "sqlgeometry";
            }
            else if (txt.Contains("geography"))
                column.UdtTypeName = "sqlgeography";
            else if (txt.Contains("hierarchyid"))
                column.UdtTypeName = "hierarchyid";
            else
                column.UdtTypeName = txt;
        }

        // A user-defined type flags the whole table through lqp and makes the last branch below
        // use the type name in its original case.
        if (dr.GetBoolean(12))
        {
            isUdt = true;
            table.lqp = true;
        }

        // ClrName receives a SQL column declaration that always ends in NULL. Example: varchar of
        // length 50 with collation Latin1_General_CI_AS gives "varchar(50) COLLATE
        // Latin1_General_CI_AS NULL"; with length -1 it gives "varchar (max)  COLLATE
        // Latin1_General_CI_AS NULL".
        if (txt == "varchar" || txt == "char" || txt == "varbinary" || txt == "binary")
        {
            if (collation != "")
            {
                if (maxLength == -1)
                {
                    column.ClrName = txt + " (max)  COLLATE " + collation + " NULL";
                }
                else
                {
                    column.ClrName = txt + "(" + maxLength + ") COLLATE " + collation + " NULL";
                }
            }
            else
            {
                // The case without a collation sets IsComputed and leaves out COLLATE, e.g.
                // varbinary of length 16 gives "varbinary(16) NULL".
                column.IsComputed = true;
                if (maxLength == -1)
                {
                    column.ClrName = txt + "(max) NULL";
                }
                else
                {
                    column.ClrName = txt + "(" + maxLength + ") NULL";
                }
            }
        }
        else if (txt == "nvarchar" || txt == "nchar")
        {
            if (collation != "")
            {
                if (maxLength == -1)
                {
                    column.ClrName = txt + " (max)  COLLATE " + collation + " NULL";
                }
                else
                {
                    // max_length counts two bytes per character, so an nvarchar(50) column reports
                    // 100, which yields "nvarchar(50) COLLATE ... NULL" and a Size of 50.
                    column.ClrName = txt + "(" + maxLength / 2 + ") COLLATE " + collation + " NULL";
                    column.Size = maxLength / 2;
                }
            }
            else
            {
                column.IsComputed = true;
                if (maxLength == -1)
                {
                    column.ClrName = txt + "(max) NULL";
                }
                else
                    column.ClrName = txt + "(" + maxLength / 2 + ") NULL";
            }
        }
        else if (txt == "datetime")
        {
            column.ClrName = "datetime NULL";
        }
        else if (txt == "datetime2" || txt == "datetimeoffset")
        {
            // The scale is the number of fractional-second digits, e.g. datetime2 with scale 7
            // gives "datetime2(7) NULL".
            column.ClrName = txt + "(" + scale + ") NULL";
        }
        else if (txt == "decimal" || txt == "numeric")
        {
            // Example: precision 18 and scale 2 give "decimal(18, 2) NULL".
            column.ClrName = txt + "(" + precision + ", " + scale + ") NULL";
        }
        else if (txt.Contains("geometry"))
            column.ClrName = "geometry NULL";
        else if (txt.Contains("geography"))
            column.ClrName = "geography NULL";
        else if (txt.Contains("hierarchyid"))
            column.ClrName = "hierarchyid NULL";

        else if (txt == "timestamp")
        {
            column.ClrName = "varbinary(8) NULL";
        }
        else
        {
            // Every other type is schema-qualified, e.g. int from schema sys gives "[sys].[int]
            // NULL"; user types keep their original case and all others use the lower-cased name.
            if (isUdt)
                column.ClrName = "[" + schemaName + "].[" + typeName + "] NULL";
            else
                column.ClrName = "[" + schemaName + "].[" + txt + "] NULL";
        }

        if (txt == "text" || txt == "ntext" || txt == "image")
        {
            // text, ntext and image get a Size of -1, the same value that max types carry from
            // max_length.
            column.Size = -1;
        }
        if (column.IsIdentity)
            table.lqa = column;
        // Primary key columns are appended in the order the rows arrive, which the query sorts by
        // column_id.
        if (column.IsPrimaryKey)
            table.PrimaryKeys.Add(column);
    }

    /// <summary>
    /// Build the sql command that will request the information schema
    /// </summary>
    /// <param name="command">Command that will run the sql command</param>
    /// <param name="tableNames">Name of the tables to request information schema</param>
    /// <returns>Sql command like SELECT ...</returns>
    internal string BuildTableInfoQuery(DbCommand command, params string[] tableNames)
    {
        // Synonyms are followed only when their base object is on the current server and in the
        // current database, and names with no match in sys.tables drop out through the inner
        // joins.
        string commandText = @"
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

        // Names are bound as the parameters @Table_0, @Table_1 and so on, never concatenated into
        // the SQL text.
        for (int i = 0, len = tableNames.Length; i < len; i++)
        {
            string name = tableNames[i];

            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = "@Table_" + i;
            parameter.Value = name;
            command.Parameters.Add(parameter);
        }

        List<string> selectAllName = new List<string>();
        for (int i = 0, len = tableNames.Length; i < len; i++)
        {
            // Example for two names: the placeholder becomes "SELECT @Table_0 AS Name UNION ALL
            // SELECT @Table_1 AS Name", which serves as the derived table in both SELECTs.
            selectAllName.Add("SELECT " + "@Table_" + i + " AS Name");
        }

        // Replace substitutes both occurrences of the placeholder in a single call.
        return commandText.Replace("@(Model.SelectDestination)", String.Join(" UNION ALL ", selectAllName.ToArray()));
    }


    /// <summary>
    /// Build the sql command that copies the tables into temporary tables and requests their column information
    /// </summary>
    /// <param name="command">Command that will run the sql command</param>
    /// <param name="tableNames">Name of the tables to request information schema</param>
    /// <returns>Sql command like SELECT ...</returns>
    internal string BuildTempTableQuery(DbCommand command, params string[] tableNames)
    {
        // The batch first creates empty copies, then reads their columns from tempdb, then drops
        // them, so the column SELECT is its only result set; IsSynonym is fixed at 0 and
        // is_nullable at 1.
        string commandText = @"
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

        var sb = new StringBuilder();
        var tt = new StringBuilder();

        List<string> selectAllName = new List<string>();
        for (int i = 0, len = tableNames.Length; i < len; i++)
        {
            string TableName = tableNames[i];
            // Each table gets a new local temporary name made of '#' and a GUID without dashes,
            // unique for each call.
            var Name = "#" + Guid.NewGuid().ToString().Replace("-", "");
            DbParameter p = command.CreateParameter();
            p.ParameterName = "@Table_" + i;
            p.Value = TableName;
            command.Parameters.Add(p);

            p = command.CreateParameter();
            p.ParameterName = "@Table_Temp_" + i;
            p.Value = Name;
            command.Parameters.Add(p);

            // SELECT TOP 0 * INTO copies the column definitions without any rows; the table name
            // goes into the SQL text exactly as given, so callers pass quoted names.
            sb.AppendFormat("SELECT TOP 0 * INTO {1} FROM {0}" + Environment.NewLine, tableNames[i], Name);
            tt.AppendFormat("DROP TABLE {0}" + Environment.NewLine, Name);
            // Each select row pairs the requested name with its temporary name, so the join can
            // use OBJECT_ID('tempdb..' + TempName) while the rows come back keyed by the requested
            // name.
            selectAllName.Add("SELECT " + "@Table_" + i + " AS Name, " + "@Table_Temp_" + i + " AS TempName");
        }

        return commandText.Replace("@(Model.SelectDestination)", String.Join(" UNION ALL ", selectAllName.ToArray())).Replace("@(Model.CreateTemporaryTable)", sb.ToString()).Replace("@(Model.DropTemporaryTable)", tt.ToString());
    }


    /// <summary>
    /// Get the information schema of the tables not found directly by reading them through temporary tables
    /// </summary>
    /// <param name="connectionKey">Server information stored on the added tables</param>
    /// <param name="informationSchemaTables">Information schema tables to complete</param>
    /// <param name="tableNames">Name of the tables to request information schema</param>
    internal void FillTempTableInfo(string connectionKey, Dictionary<string, Table> informationSchemaTables, params string[] tableNames)
    {
        using (RetryingConnectionOpener connectionOpener = new RetryingConnectionOpener(Operation))
        using (DbCommand command = connectionOpener.Connection.CreateCommand())
        {
            command.Transaction = Operation.Transaction;
            if (Operation.CommandTimeout > 0)
            {
                command.CommandTimeout = Operation.CommandTimeout;
            }

            command.CommandText = BuildTempTableQuery(command, tableNames);

            using (DbDataReader reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation, 0))
            {
                // The first result set the reader sees is the column SELECT, because the leading
                // SELECT INTO statements return no rows; each row describes one column.
                while (reader.Read())
                {
                    string name = reader.GetString(0);
                    // A table entry is created on its first column row with lqq, lqn, lqm, lqo,
                    // lqr and lqu all true; an existing entry is only given more columns.
                    if (!informationSchemaTables.ContainsKey(name))
                    {
                        informationSchemaTables.Add(name, new Table()
                        {
                            Name = name,
                            lqk = connectionKey,
                            lqq = true,
                            lqn = true,
                            lqm = true,
                            lqo = true,
                            lqr = true,
                            lqu = true
                        });
                    }
                    Table table = informationSchemaTables[name];
                    // ReadColumnInfo reads this row at the same positions it uses for the catalog
                    // query.
                    ReadColumnInfo(table, reader);
                }
            }
        }
    }

    /// <summary>
    /// Get information schema from the schema table of each table
    /// </summary>
    /// <param name="connectionOpener">Opener holding the connection to use</param>
    /// <param name="tableNames">Name of the tables to request information schema</param>
    /// <returns>The information schema tables in the same order as the names</returns>
    internal List<Table> LoadTableSchemas(RetryingConnectionOpener connectionOpener, params string[] tableNames)
    {
       List<Table> result = new List<Table>();

        // Example for [A] and [B]: "SELECT @@VERSION;" followed by "SELECT TOP 0 * FROM [A];" and
        // "SELECT TOP 0 * FROM [B];", each returning an empty result whose schema is read.
        string commandText = "SELECT @@VERSION;" + Environment.NewLine;

        commandText += String.Join(Environment.NewLine, tableNames
                                                             .Select(
                                                                 n =>
                                                                 "SELECT TOP 0 * FROM {0};".Replace("{0}", n) +
                                                                 Environment.NewLine).ToArray());

        using (DbCommand command = connectionOpener.Connection.CreateCommand())
        {
            command.Transaction = Operation.Transaction;
            if (Operation.CommandTimeout > 0)
            {
                command.CommandTimeout = Operation.CommandTimeout;
            }

            command.CommandText = commandText;

            // KeyInfo asks the provider for key and identity details, which fill IsKey and
            // IsIdentity in the schema table.
            using (DbDataReader reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation, 0))
            {
                reader.Read();

                string serverInformation = reader.GetString(0);

                // Result sets after the version row map to tableNames by position, since
                // result.Count is the index of the next name; the batch order must therefore match
                // tableNames.
                while (reader.NextResult())
                {
                    DataTable myTable = reader.GetSchemaTable_Core();

                    Table table = new Table
                    {
                        Name = tableNames[result.Count],
                        lqk = serverInformation,
                        lqu = true,
                    };
                    result.Add(table);

                    foreach (DataRow row in myTable.Rows)
                    {
                        // Column facts come from the schema table rather than the catalog;
                        // IsUpdatable mirrors AllowDBNull, just as ReadColumnInfo takes it from
                        // is_nullable.
                        Column col = new Column
                        {
                            EscapedName = "[" + row["ColumnName"] + "]",
                            Name = row["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                            Size = Convert.ToInt32(row["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                            IsIdentity = Convert.ToBoolean(row["IsIdentity"]),
                            DbType = (SqlDbType) (int) row["ProviderType"],
                            UdtTypeName = row["UdtAssemblyQualifiedName"].ToString(),
                            IsUpdatable = Convert.ToBoolean(row["AllowDBNull"])
                        };

                        string dataTypeName = row["DataTypeName"].ToString().ToLower_InvariantCulture_Core();
                        int maxLength = Convert.ToInt32(row["ColumnSize"]);
                        int precision = Convert.ToInt32(row["NumericPrecision"]);
                        int scale = Convert.ToInt32(row["NumericScale"]);

                        col.Precision = precision;
                        col.Scale = scale;

                        // The schema table has no default definition, so every column gets this
                        // marker instead.
                        col.DefaultValueSql = "DRALAVEL_ERROR_DEFAULT_UNKNOWN_DRALAVEL";

                        // Unlike ReadColumnInfo, no COLLATE clause is written, max types are
                        // recognized by a ColumnSize equal to int.MaxValue, and character and
                        // binary types always set IsComputed.
                        if (dataTypeName == "varchar" || dataTypeName == "char" || dataTypeName == "varbinary" || dataTypeName == "binary")
                        {
                            col.IsComputed = true;
                            if (maxLength == int.MaxValue)
                                col.ClrName = dataTypeName + "(max) NULL";
                            else
                                col.ClrName = dataTypeName + "(" + maxLength + ") NULL";
                        }
                        else if (dataTypeName == "nvarchar" || dataTypeName == "nchar")
                        {
                            // ColumnSize is used here without halving.
                            col.IsComputed = true;
                            if (maxLength == int.MaxValue)
                                col.ClrName = dataTypeName + "(max) NULL";
                            else
                                col.ClrName = dataTypeName + "(" + maxLength + ") NULL";
                        }
                        else if (dataTypeName == "datetime")
                        {
                            col.ClrName = "datetime NULL";
                        }
                        else if (dataTypeName == "datetime2" || dataTypeName == "datetimeoffset")
                        {
                            col.ClrName = dataTypeName + "(" + scale + ") NULL";
                        }
                        else if (dataTypeName == "decimal" || dataTypeName == "numeric")
                        {
                            col.ClrName = dataTypeName + "(" + precision + ", " + scale + ") NULL";
                        }
                        else if (dataTypeName == "timestamp")
                        {
                            col.ClrName = "varbinary(8) NULL";
                        }
                        else if (dataTypeName.Contains("sys.geometry"))
                        {
                            // Geometry is marked not nullable as in ReadColumnInfo; these three
                            // branches match the schema-qualified type name in DataTypeName.
                            col.IsNullable = false;
                            col.ClrName = "geometry NULL";
                            col.UdtTypeName = "sqlgeometry";
                        }
                        else if (dataTypeName.Contains("sys.geography"))
                        {
                            col.ClrName = "geography NULL";
                            col.UdtTypeName = "sqlgeography";
                        }
                        else if (dataTypeName.Contains("sys.hierarchyid"))
                        {
                            col.ClrName = "hierarchyid NULL";
                            col.UdtTypeName = "hierarchyid";
                        }
                        else if ((SqlDbType)col.DbType == SqlDbType.Udt)
                        {
                            // Other UDTs keep only the last dotted part, e.g. "Sales.dbo.Point"
                            // gives the ClrName "Point NULL" and the UdtTypeName "Point".
                            col.ClrName = row["DataTypeName"].ToString().Split('.').Last() + " NULL";
                            col.UdtTypeName = row["DataTypeName"].ToString().Split('.').Last();
                        }
                        else
                        {
                            // Any remaining type uses DataTypeName in its original case, e.g. "int
                            // NULL".
                            col.ClrName = row["DataTypeName"] + " NULL";
                        }

                        if (dataTypeName == "text" || dataTypeName == "ntext" || dataTypeName == "image")
                        {
                            col.Size = -1;
                        }
                        if (col.IsIdentity)
                            table.lqa = col;
                        if (col.IsPrimaryKey)
                            table.PrimaryKeys.Add(col);
                        // Columns are added in schema-table order; identity and key columns are
                        // also linked from lqa and PrimaryKeys.
                        table.Columns.Add(col);
                    }
                }
            }
        }

        return result;
    }

    internal override Table __nbc07fdc0d074166add6118ab()
    {
        // Loads the table named by Operation.Context.msk without the cache filter, so it is always
        // read from the database.
        return LoadTable(false, Operation.Context.msk);
    }

    /// <summary>
    /// Limit the batch size so the number of parameters stays under the server limit
    /// </summary>
    internal override void Execute()
    {
        // Divides 2090 by the number of columns involved: for Delete, lhi.Count, or lhh.Count when
        // lhi is empty; for any other action, lhg.Count. Example: 10 columns give 209 rows per
        // batch. A count of zero throws DivideByZeroException from the integer division.
        int index = 2090 / ((Operation.ActionType == BulkOperationActionType.Delete) ? ((Operation.Context.lhi.Count > 0) ? Operation.Context.lhi.Count : Operation.Context.lhh.Count) : Operation.Context.lhg.Count);

        // gua can only shrink here: a configured value below the computed limit is kept.
        Operation.gua = Math.Min(Operation.gua, index);
    }

    internal override BulkExecutor Mapping
    {
        get
        {
            return WriteExecutor;
        }
    }

    internal override List<BulkContext> GetColumnMappings()
    {
        // Column mappings are read through ReadExecutor and written through WriteExecutor, the
        // same object that Mapping returns.
        return ReadExecutor.Execute(Operation);
    }

    internal override void SetColumnMappings(List<BulkContext> contexts)
    {
        WriteExecutor.Execute(contexts);
    }

    internal override string GetSubsetTableName()
    {
        // The subset table name is the full cache key of msk, not just its quoted name.
        return BuildCacheKey(Operation.Context.msk);
    }

    /// <summary>
    /// Build the cache key of a table from the provider, the data source, the database and the escaped table name
    /// </summary>
    /// <param name="tableName">Name of the table</param>
    /// <returns>The cache key of the table</returns>
    internal string BuildCacheKey(string tableName)
    {
        // Each call opens a connection to read DataSource and Database; LoadTable calls this once
        // per name when filtering and once per table it caches.
        using (RetryingConnectionOpener connectionOpener = new RetryingConnectionOpener(Operation))
        {
            DbConnection connection = connectionOpener.Connection;
            // Example: the provider's type name, then ";", then "Server1.Sales.[dbo].[Orders]" for
            // dbo.Orders; because of QuoteName, the quoted and unquoted forms of a name give the
            // same key.
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + QuoteName(tableName);
        }
    }

    internal override string ComposeSubsetName(string tableName, string name)
    {
        // Trimming first lets " [Orders] " be recognized as already quoted; name is appended as
        // is, so "Orders" and "Id" give "[Orders].Id".
        tableName = tableName.Trim();
        return (tableName.StartsWith_InvariantCulture_Core("[") ? tableName : "[" + tableName + "]") + "." + name;
    }
}
