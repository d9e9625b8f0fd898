/*
 * Supplies a SQL builder, a batch executor and a schema loader for bulk operations. SchemaLoader
 * creates a BulkCommandExecutor2, which uses a ColumnTypeMapper for its operations. ExecuteBatch
 * sets an array-bind count on the command when the context asks for one, then runs ExecuteNonQuery
 * with logging before and after. Table schemas are read by running an empty SELECT for each table.
 * Each schema row becomes a Column with a SQL type name, and each resulting table is stored in
 * InformationSchemaManager.TableCache under a key built from the loader type, data source,
 * database and quoted table name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Binds parameters by DbType, adds no prefix to parameter names, and starts parameter numbering
/// from 19.
/// </summary>
internal class ProviderSqlBuilder : BulkOperationSqlBuilder
{
    public ProviderSqlBuilder()
    {
        ParameterValueSetter = ParameterBinding.SetDbType;
        ParameterPrefix = "";
        ParameterIndexSeed = 19;
    }
}

internal class BulkCommandExecutor2 : OracleBulkProvider
{
    public BulkCommandExecutor2()
    {
        Operations = new ColumnTypeMapper();
    }

    #region Method

    /// <summary>
    /// Each batch gets its own connection scope, built from the batch's operation.
    /// </summary>
    public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
    {
        return new ConnectionInitializer06(batch.Operation);
    }

    /// <summary>
    /// An ArrayBindCount of zero skips array binding. Any other value is pushed onto the command in
    /// one of three ways: a custom provider's SetArrayBindCount delegate if one is set; reflection
    /// on the unwrapped inner command for the three listed provider types; or reflection on the
    /// command itself.
    /// </summary>
    public override int ExecuteBatch(DbCommand cmd, BulkOperation bulkOperation, int dbParametersIndex = 0)
    {
        if (bulkOperation.Context.ArrayBindCount != 0)
        {
            if (bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.SetArrayBindCount != null)
            {
                bulkOperation.CustomProvider.SetArrayBindCount.Invoke(cmd, bulkOperation.Context.ArrayBindCount);
            }
            else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle
                || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged
                || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                var innerCommand = CommandUnwrapper.UnwrapCommand(cmd);
                // DbCommand has no ArrayBindCount member, so the property is looked up by name on
                // the command's runtime type and set through reflection.
                CoreExtensions.GetPropertyCore(innerCommand.GetType(), "ArrayBindCount").SetValue(innerCommand, bulkOperation.Context.ArrayBindCount, null);
            }
            else
            {
                CoreExtensions.GetPropertyCore(cmd.GetType(), "ArrayBindCount").SetValue(cmd, bulkOperation.Context.ArrayBindCount, null);
            }
        }

        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandExecuting(cmd);
        var result = cmd.ExecuteNonQuery();
        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandCompleted(cmd, result.ToString());
        return result;
    }

    #endregion
}

internal class SchemaLoader : SchemaLoaderBase
{
    public SchemaLoader()
    {
        Executor = new BulkCommandExecutor2();
        Planner = new DefaultTableSchemaLoader();
    }

    #region Method

    #region DbDataReader
    /// <summary>
    /// Logs the command before and after it runs. A DbException is logged and then rethrown with
    /// "throw;", so the caller still sees the original stack trace.
    /// </summary>
    public override DbDataReader ExecuteReader(DbCommand cmd, CommandBehavior commandBehavior, BulkOperation bulkOperation, int dbParametersIndex = 0)
    {
        try
        {
            if (bulkOperation.IsLoggingRequired())
                bulkOperation.LogCommandExecuting(cmd);
            var result = cmd.ExecuteReader(commandBehavior);
            if (bulkOperation.IsLoggingRequired())
                bulkOperation.LogCommandCompleted(cmd, "SqlDataReader");

            return result;
        }
        catch (DbException exception)
        {
            if (bulkOperation.IsLoggingRequired())
                bulkOperation.LogCommandError(exception);
            throw;
        }
    }
    #endregion

    internal override string BuildCacheKey(string tableName)
    {
        // A connection scope is opened here only to read DataSource and Database, and it is
        // disposed before the key is returned. For a table t, the key is the loader's full type
        // name, ";", the data source, ".", the database, ".", and the quoted name of t.
        using (var scope = new ConnectionInitializer06(Operation))
        {
            var connection = scope.Connection;

            var x = new[]
                {
                    GetType().FullName,
                    ";",
                    connection.DataSource,
                    ".",
                    connection.Database,
                    ".",
                    QuoteQualifiedName(tableName)
                };

            return string.Concat(x);
        }
    }

    internal Table LoadTable(bool excludeCacheTable, params string[] pTables)
    {
        // Names are quoted first, so the cache lookup below, the SQL text and the stored cache key
        // all use the same form.
        pTables = pTables.Select(QuoteQualifiedName).ToArray();
        if(excludeCacheTable)
            pTables = pTables.Where(o => !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(o))).ToArray();
        if (!pTables.Any())
            return null;

        var dic = new Dictionary<string, Table>();

        using (var scope = new ConnectionInitializer06(Operation))
        {
            var tables = LoadTables(scope, pTables);

            // Tables are keyed by the quoted name they were queried with.
            dic = tables.ToDictionary(o => o.Name);
        }

        foreach (var dicItem in dic)
        {
            var table = dicItem.Value;
            foreach (var column in table.Columns)
            {
                table.ColumnsByName.Add(column.Name, column);
                // The first column under a given key in ColumnsByNameInsensitive keeps its place.
                // Any later column with the same key is only recorded in
                // DuplicateInsensitiveColumnNames.
                if (table.ColumnsByNameInsensitive.ContainsKey(column.Name))
                    table.DuplicateInsensitiveColumnNames.Add(column.Name);
                else
                    table.ColumnsByNameInsensitive.Add(column.Name, column);
            }
            if(!Operation.DisableInformationSchemaCache)
            {
                var cacheKey = BuildCacheKey(table.Name);
                // AddOrUpdate replaces any existing entry with the newly loaded table, so a reload
                // refreshes the cache.
                InformationSchemaManager.TableCache.AddOrUpdate(cacheKey, table, (key, oldValue) => table);
            }
        }

        // Only one table is returned, even when several were loaded. GetTable passes a single
        // name, so for that path the result is that name's table.
        return dic.First().Value;
    }

    internal List<Table> LoadTables(ConnectionInitializer06 scope, params string[] pTables)
    {
        var tables = new List<Table>();

        foreach (var tableName in pTables)
        {
            // The GUID is placed into the string before string.Format runs, because string.Format
            // would reject "{Guid.NewGuid}" as a format item. Every call therefore gets a
            // different leading SQL comment. Because of "WHERE 1 = 0", the query returns no rows
            // and only its schema is read.
            var commandText = string.Format("-- {Guid.NewGuid}\r\nSELECT * FROM {0} WHERE 1 = 0".Replace("{Guid.NewGuid}", Guid.NewGuid().ToString()), tableName);

            using (var command = scope.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = commandText;

                // CommandBehavior.KeyInfo makes the schema table include key information, which
                // fills the IsKey column read below.
                using (var reader = ExecuteReader(command, CommandBehavior.KeyInfo, Operation, 0))
                {
                    // Each result set from the reader produces a Table with the same tableName.
                    do
                    {
                        var schemaTable = CoreExtensions.GetSchemaTable_Core(reader);
                        var table = new Table { Name = tableName };
                        tables.Add(table);

                        foreach (DataRow row in schemaTable.Rows)
                        {
                            var providerType = (int)row["ProviderType"];
                            var columnSize = Convert.ToInt32(row["ColumnSize"]);

                            var column = new Column();
                            // The alias comes from the ordinal: ordinal 3 gives "COL_3".
                            column.Alias = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]).ToString();
                            column.EscapedName = "\"" + row["ColumnName"] + "\"";
                            column.Name = row["ColumnName"].ToString();
                            column.Ordinal = Convert.ToInt32(row["ColumnOrdinal"]);
                            column.Size = Convert.ToInt32(row["ColumnSize"]);
                            column.IsPrimaryKey = Convert.ToBoolean(row["IsKey"]);
                            column.DbType = (int)row["ProviderType"];
                            // Any AllowDBNull value other than the text "False" counts as
                            // nullable, including a missing value.
                            column.IsNullable = row["AllowDBNull"].ToString() != "False";

                            int? precision = row["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(row["NumericPrecision"]) : null;
                            int? scale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : null;

                            // Each provider type code maps to a SQL type name. A code not listed
                            // here leaves SqlType at its default.
                            switch (providerType)
                            {
                                case 101:
                                    column.SqlType = "BFILE";
                                    break;
                                case 102:
                                    column.SqlType = "BLOB";
                                    break;
                                case 103:
                                    column.SqlType = "BYTE";
                                    break;
                                case 104:
                                    column.SqlType = "CHAR(" + columnSize.ToString() + ")";
                                    break;
                                case 105:
                                    column.SqlType = "CLOB";
                                    break;
                                case 106:
                                    column.SqlType = "DATE";
                                    break;
                                case 107:
                                case 108:
                                case 111:
                                case 112:
                                case 113:
                                    // Example: precision null and scale 0 gives "NUMBER";
                                    // precision 38 and scale 127 also gives "NUMBER"; precision 10
                                    // and scale 2 gives "NUMBER(10,2)".
                                    if (!precision.HasValue && (scale == 0 || !scale.HasValue))
                                        column.SqlType = "NUMBER";
                                    else if (precision.GetValueOrDefault() == 38 && scale.GetValueOrDefault() == 127)
                                        column.SqlType = "NUMBER";
                                    else
                                        column.SqlType = "NUMBER(" + precision + "," + scale + ")";
                                    break;
                                case 109:
                                    column.SqlType = "LONG";
                                    break;
                                case 110:
                                    column.SqlType = "LONGRAW";
                                    break;
                                case 114:
                                    // A null precision or scale is formatted as empty text:
                                    // precision 2 with a null scale gives "INTERVAL DAY(2) TO
                                    // SECOND()".
                                    column.SqlType = string.Format("INTERVAL DAY({0}) TO SECOND({1})", precision, scale);
                                    break;
                                case 115:
                                    column.SqlType = string.Format("INTERVAL YEAR({0}) TO MONTH", precision);
                                    break;
                                case 116:
                                    column.SqlType = "NCLOB";
                                    break;
                                case 117:
                                    column.SqlType = "NCHAR(" + columnSize.ToString() + ")";
                                    break;
                                case 119:
                                    column.SqlType = "NVARCHAR2(" + columnSize.ToString() + ")";
                                    break;
                                case 120:
                                    column.SqlType = "RAW(" + columnSize.ToString() + ")";
                                    break;
                                case 123:
                                    // Scale is used as the fractional-seconds digits: scale 6
                                    // gives "TIMESTAMP(6)".
                                    column.SqlType = "TIMESTAMP(" + scale + ")";
                                    break;
                                case 125:
                                    column.SqlType = "TIMESTAMP(" + scale + ") with time zone";
                                    break;
                                case 126:
                                    column.SqlType = "VARCHAR2(" + columnSize.ToString() + ")";
                                    break;
                                case 132:
                                    column.SqlType = "BINARY_DOUBLE";
                                    break;
                                case 133:
                                    column.SqlType = "BINARY_FLOAT";
                                    break;
                            }

                            if (column.IsIdentity)
                                table.IdentityColumn = column;
                            if (column.IsPrimaryKey)
                                table.PrimaryKeys.Add(column);
                            table.Columns.Add(column);
                        }

                        tables.Add(table);
                    } while (reader.NextResult());
                }
            }
        }

        return tables;
    }

    /// <summary>
    /// Passes false for excludeCacheTable, so the context's table is always queried from the
    /// database. Unless DisableInformationSchemaCache is set, the cache entry for that table is
    /// refreshed as well.
    /// </summary>
    internal override Table GetTable()
    {
        return LoadTable(false, Operation.Context.TableName);
    }
    
    #endregion
}

/// <summary>
/// Has an empty constructor and adds nothing to its base type.
/// </summary>
internal class DefaultTableSchemaLoader : BulkExecutor3
{
    public DefaultTableSchemaLoader()
    {
    }
}
