/*
 * Reads Oracle table metadata for the current bulk operation and runs its bulk commands. GetTable
 * quotes the requested names and skips names already cached when asked to. It then runs a query
 * that returns no rows for each name with CommandBehavior.KeyInfo and turns each result set's
 * schema table into a Table with its Columns. Column indexes and duplicate names are filled in,
 * and each table is stored in InformationSchemaManager.TableCache. The key joins this type's name,
 * the connection's DataSource and Database, and the quoted name. On the write side,
 * ExecuteBulkCommand runs one array-bound ExecuteArray call when Context.ColumnCount is nonzero
 * and a plain ExecuteNonQuery otherwise.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Runs a bulk operation through a BulkExecution with bulk copy and the resolution check turned off
/// and parallel execution turned on, and returns the contexts it produces.
/// </summary>
internal class BulkOperationRunner2
{
    public virtual List<BulkContext> Execute(BulkOperation bulkOperation)
    {
        return new BulkExecution { Operation = bulkOperation, BulkCopyAllowed = false, ParallelEnabled = true, ResolutionCheckEnabled = false }.Execute();
    }
}

internal class BulkCommandExecutor2 : OracleBulkProvider
{
    public BulkCommandExecutor2()
    {
        // Helper carries the parameter binding settings used when commands are built for this
        // writer.
        Helper = new ParameterBinder3();
    }

    /// <summary>
    /// Returns the row count reported by the provider, with logging before and after when it is
    /// enabled; tryCount is not read here.
    /// </summary>
    public override int ExecuteBulkCommand(DbCommand oracleCommand, BulkOperation bulkOperation, int tryCount = 0)
    {
        DbCommand oracleCommandTemp=null;

        if(bulkOperation.IsLoggingEnabled())
            bulkOperation.LogCommandExecuting(oracleCommand);

        int executeResult = 0;
        // A nonzero ColumnCount is passed as the array count, so one ExecuteArray call runs all
        // bound rows; zero falls back to a single ExecuteNonQuery.
        if(bulkOperation.Context.ColumnCount != 0)
        {
            // A custom ExecuteArray delegate takes precedence over every provider-specific path.
            if(bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.ExecuteArray != null)
                executeResult = bulkOperation.CustomProvider.ExecuteArray(oracleCommand, bulkOperation.Context.ColumnCount);
            else if(bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle)
            {
                // For the appender provider types the wrapper is unwrapped first, so that
                // reflection looks up ExecuteArray(int) on the inner provider command.
                oracleCommandTemp = CommandCloner.GetInnerCommand(oracleCommand);
            
                executeResult = (int)oracleCommandTemp.GetType().GetMethodCore("ExecuteArray", new Type[] { typeof(int) }).Invoke(oracleCommandTemp, new object[] { bulkOperation.Context.ColumnCount });
            }
            else if(bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                oracleCommandTemp = CommandCloner.GetInnerCommand(oracleCommand);

                executeResult = (int)oracleCommandTemp.GetType().GetMethodCore("ExecuteArray", new Type[] { typeof(int) }).Invoke(oracleCommandTemp, new object[] { bulkOperation.Context.ColumnCount });
            }
            else if(bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                oracleCommandTemp = CommandCloner.GetInnerCommand(oracleCommand);
                
                executeResult = (int)oracleCommandTemp.GetType().GetMethodCore("ExecuteArray", new Type[] { typeof(int) }).Invoke(oracleCommandTemp, new object[] { bulkOperation.Context.ColumnCount });
            }
            else
            {
                // Every other provider must expose ExecuteArray(int) on the command itself, found
                // by reflection.
                executeResult = (int)oracleCommand.GetType().GetMethodCore("ExecuteArray", new Type[] { typeof(int) }).Invoke(oracleCommand, new object[] { bulkOperation.Context.ColumnCount });
            }
        }
        else
            executeResult = oracleCommand.ExecuteNonQuery();
        
        if (bulkOperation.IsLoggingEnabled())
            bulkOperation.LogCommandExecuted(oracleCommand, executeResult.ToString());
        
        return executeResult;
    }

    /// <summary>
    /// Each bulk context gets its own connection holder built from its operation.
    /// </summary>
    public override ConnectionHolder CreateConnectionHandle(BulkContext context)
    {
        return new ManagedConnectionOpener(context.Operation);
    }
}

/// <summary>
/// Supplies Oracle schema information; the constructor pairs it with BulkCommandExecutor2 as Writer
/// and PlainBulkOperationRunner as Reader.
/// </summary>
internal class InformationSchemaProvider : OracleSchemaReader
{
    public InformationSchemaProvider()
    {
        Writer = new BulkCommandExecutor2();
        Reader = new PlainBulkOperationRunner();
    }

    /// <summary>
    /// Opens a reader with logging around the call; a DbException is logged and rethrown unchanged,
    /// and other exceptions pass through unlogged.
    /// </summary>
    public override DbDataReader ExecuteTrackedReader(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int tryCount = 0)
    {
        try
        {
            if(bulkOperation.IsLoggingEnabled())
                bulkOperation.LogCommandExecuting(command);
            
            DbDataReader dataReader = command.ExecuteReader(commandBehavior);
            
            if(bulkOperation.IsLoggingEnabled())
                bulkOperation.LogCommandExecuted(command, "SqlDataReader");
            
            return dataReader;
        }
        catch (DbException ex)
        {
            if(bulkOperation.IsLoggingEnabled())
                bulkOperation.LogError(ex);
            throw;
        }
    }

    /// <summary>
    /// For "HR.EMP" on data source DS and database DB the key is
    /// InformationSchemaProvider;DS.DB."HR"."EMP". Each call builds a ManagedConnectionOpener only
    /// to read those two properties.
    /// </summary>
    internal override string BuildCacheKey(string name)
    {
        using (var connection = new ManagedConnectionOpener(CurrentOperation))
        {
            var connectionNoUser = connection.Connection;

            return GetType().FullName + ";" + connectionNoUser.DataSource + "." + connectionNoUser.Database + "." + UnwrapSubsetName(name);
        }
    }


    /// <summary>
    /// Returns the name unchanged when quoting is disabled or it is already quoted. Otherwise "EMP"
    /// becomes "EMP" in double quotes and "HR.EMP" becomes "HR"."EMP". Only the first two
    /// dot-separated parts are kept, so "A.B.C" gives "A"."B".
    /// </summary>
    internal override string UnwrapSubsetName(string name)
    {
        if (CommandPreparer.IsNameQuotingDisabled())
            return name;

        // A leading double quote alone counts as already quoted, so the rest of the name is left
        // as it is.
        if (name.StartsWith_InvariantCulture_Core("\""))
            return name;

        if(name.Contains("."))
        {
            string objectSchemaName = name.Split('.')[0];
            string objectName = name.Split('.')[1];
            return '"' + objectSchemaName + '"' + '.' + '"' + objectName + '"';
        }

        return '"' + name + '"';
    }

    /// <summary>
    /// Quotes a single identifier without splitting on dots, unless quoting is disabled.
    /// </summary>
    internal override string FormatSubsetValue(string name)
    {
        if (CommandPreparer.IsNameQuotingDisabled())
            return name;

        return '"' + name + '"';
    }

    /// <summary>
    /// Returns the schema of one freshly loaded table. It returns null when no names are given, or
    /// when allowCache is set and every name is already cached; cached tables are not read back
    /// here.
    /// </summary>
    internal GarbeNia.Internal.InformationSchema.Table GetTable(bool allowCache, params string[] names)
    {
        // fix name
        names = names.Select(UnwrapSubsetName).ToArray();

        // with cache (we remove already known tables in the cached supported information schema)
        if(allowCache)
            names = names.Where(name => !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(name))).ToArray();

        // Nothing is left to load, so nothing is queried and null is returned.
        if(names.Length == 0)
            return null;

        // fill information
        var tableSchemaDictionary = new Dictionary<string, GarbeNia.Internal.InformationSchema.Table>();
        using(var connection = new ManagedConnectionOpener(CurrentOperation))
        {
            var tableSchemas = LoadSchemaTables(connection, names);
            // Tables are keyed by their quoted input name, so two tables with the same Name make
            // ToDictionary throw.
            tableSchemaDictionary = tableSchemas.ToDictionary(x => x.Name);
        }

        foreach (var tableSchemaAssociation in tableSchemaDictionary)
        {
            var tableSchema = tableSchemaAssociation.Value;

            foreach (var column in tableSchema.Columns)
            {
                tableSchema.ColumnsByName.Add(column.Name, column);

                // When a column name is already in ColumnsByNameInsensitive, the first column is
                // kept there and the name is recorded in DuplicateNames.
                bool isDuplicate = tableSchema.ColumnsByNameInsensitive.ContainsKey(column.Name);
                if (isDuplicate)
                    tableSchema.DuplicateNames.Add(column.Name);
                else
                    tableSchema.ColumnsByNameInsensitive.Add(column.Name, column);
            }

            // AddOrUpdate replaces any cached entry with the freshly loaded schema unless caching
            // is disabled for the operation.
            if (!CurrentOperation.DisableInformationSchemaCache)
            {
                // Name is already quoted and UnwrapSubsetName leaves quoted names alone, so this
                // key matches the one used by the allowCache filter.
                var cacheKey = BuildCacheKey(tableSchema.Name);
                InformationSchemaManager.TableCache.AddOrUpdate(cacheKey, tableSchema, (key, value) => tableSchema);
            }
        }

        // Only one table is returned; any other loaded tables are reachable only through the
        // cache.
        var tableSchemaAssociationReturn = tableSchemaDictionary.First();
        return tableSchemaAssociationReturn.Value;
    }

    /// <summary>
    /// This method must query the database to determine the column attribute and schema information of the table.
    /// </summary>
    internal List<GarbeNia.Internal.InformationSchema.Table> LoadSchemaTables(ManagedConnectionOpener connection, params string[] names)
    {
        // Each name gets a query that returns no rows; KeyInfo makes the provider's schema table
        // carry key details, which IsKey is read from below.
        var listResult = new List<GarbeNia.Internal.InformationSchema.Table>();
        foreach(var name in names)
        {
            // fill from query
            string query = String.Format("SELECT * FROM {0} WHERE 1 = 0", name);
            using (DbCommand dbCommand = connection.Connection.CreateCommand())
            {
                // The command joins the operation's transaction so the metadata query runs inside
                // the same transaction as the bulk work.
                dbCommand.Transaction = CurrentOperation.Transaction;
                dbCommand.CommandText = query;

                using (DbDataReader dbDataReader = ExecuteTrackedReader(dbCommand,  CommandBehavior.KeyInfo, CurrentOperation))
                {
                    // Every result set of the reader becomes its own Table under the same name.
                    do
                    {
                        // get table schema (using standard method)
                        DataTable schemaTable = dbDataReader.GetSchemaTable_Core();

                        // add table
                        var table = new GarbeNia.Internal.InformationSchema.Table { Name = name};
                        listResult.Add(table);

                        foreach (DataRow row in schemaTable.Rows)
                        {
                            // Ordinal 3 gives Alias "COL_3"; EscapedName puts double quotes around
                            // the raw column name; IdentityType 1, 2 or 3 marks an identity
                            // column; DbType starts as ProviderType and may be replaced below.
                            var column = new GarbeNia.Internal.InformationSchema.Column
                            {
                                Alias = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]),
                                EscapedName = "\"" + row["ColumnName"] + "\"",
                                Name = row["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                Size = Convert.ToInt32(row["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                IsIdentity = Convert.ToInt32(row["IdentityType"]) == 3 || Convert.ToInt32(row["IdentityType"]) == 2 || Convert.ToInt32(row["IdentityType"]) == 1,
                                DbType = (int)row["ProviderType"],
                            };

                            // A DBNull precision or scale is stored as 0.
                            int? precision = row["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(row["NumericPrecision"]) : null;
                            int? scale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : null;

                            var databaseTypeToTypeProp = row["TypeName"].ToString();  
                            column.Precision = precision ?? 0;
                            column.Scale = scale ?? 0;

                            // Listed type names replace the provider type code with a fixed code;
                            // any other type name keeps ProviderType.
                            if (databaseTypeToTypeProp == "NUMBER")
                            {
                                column.DbType = 19; 
                            }
                            else if (databaseTypeToTypeProp == "BLOB")
                            {
                                column.DbType = 3;
                            }
                            else if (databaseTypeToTypeProp == "NCLOB")
                            {
                                column.DbType = 17;
                            }
                            else if (databaseTypeToTypeProp == "TIMESTAMP")
                            {
                                column.DbType = 25;
                            }
                            else if (databaseTypeToTypeProp == "BINARY_DOUBLE")
                            {
                                column.DbType = 9;
                            }
                            else if (databaseTypeToTypeProp == "BINARY_FLOAT")
                            {
                                column.DbType = 10;
                            }
                            else if (databaseTypeToTypeProp == "RAW")
                            {
                                column.DbType = 22;
                            }

                            // With several identity columns the last one read becomes
                            // IdentityColumn.
                            if (column.IsIdentity)
                                table.IdentityColumn = column;

                            if (column.IsPrimaryKey)
                                table.PrimaryKeys.Add(column);

                            table.Columns.Add(column);
                        } 

                        // AddRowScnColumn runs once per table, after all of that table's schema
                        // rows have been read.
                        AddRowScnColumn(table);

                    } while (dbDataReader.NextResult());
                }
            }
        }

        return listResult;
    }

    /// <summary>
    /// Loads the operation's target table with cache filtering off, so it always queries and then
    /// refreshes the cache entry.
    /// </summary>
    internal override GarbeNia.Internal.InformationSchema.Table GetSubsetTable()
    {
        return GetTable(false, CurrentOperation.Context.TargetName);
    }
}

/// <summary>
/// Inherits the runner unchanged and serves as the provider's Reader.
/// </summary>
internal class PlainBulkOperationRunner : BulkOperationRunner2
{
}
