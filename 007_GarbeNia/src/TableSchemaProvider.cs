/*
 * Reads table column metadata by running a zero-row query for each table name and turns each
 * schema row into a Column with a database type text. It caches the resulting Table objects under
 * a key built from the connection's data source, database and table name. GetTable unwraps the
 * names and, for destinations, drops names already cached. It reads the rest through ReadTables on
 * one opened connection, indexes their columns, stores each table in
 * InformationSchemaManager.TableCache unless the current operation disables that, and returns one
 * table. ExecuteTrackedReader wraps each query with the operation's logging, and two small classes
 * set runner and parameter defaults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

class TableSchemaProvider : OracleSchemaReader
{
    /// <summary>
    /// Logs before and after ExecuteReader only when the operation has logging enabled; a
    /// DbException is logged and rethrown with its stack intact, while other exception types pass
    /// through unlogged. The caller owns and must dispose the returned reader.
    /// </summary>
    public override DbDataReader ExecuteTrackedReader(DbCommand command, CommandBehavior behavior, BulkOperation bulkOperation, int timeout = 0)
    {
        try
        {
            if ((bulkOperation.IsLoggingEnabled()))
            {
                bulkOperation.LogCommandExecuting(command);
            }
            DbDataReader result = command.ExecuteReader(behavior);
            if ((bulkOperation.IsLoggingEnabled()))
            {
                bulkOperation.LogCommandExecuted(command, "SqlDataReader");
            }
            return result;
        }
        catch (DbException ex)
        {
            if ((bulkOperation.IsLoggingEnabled()))
            {
                bulkOperation.LogError(ex);
            }
            throw;
        }
    }

    /// <summary>
    /// Sets the writer and the reader used by the base class; the reader is the empty
    /// FallbackSchemaProvider below.
    /// </summary>
    public TableSchemaProvider()
    {
        Writer = new ArrayBindWriter();
        Reader = new FallbackSchemaProvider();
    }

    /// <summary>
    /// Opens a connection only to read DataSource and Database, so each call costs a connection
    /// open; for example, data source "ds", database "db" and name "T" give "&lt;full type
    /// name&gt;;ds.db.T".
    /// </summary>
    internal override string BuildCacheKey(string Name)
    {
        var formattedName = new StringBuilder();
        using (var connectionOpener = new DefaultConnectionOpener(CurrentOperation))
        {
            var conn = connectionOpener.Connection;
            formattedName.Append(GetType().FullName);
            formattedName.Append(";");
            formattedName.Append(conn.DataSource);
            formattedName.Append(".");
            formattedName.Append(conn.Database);
            formattedName.Append(".");
            formattedName.Append(UnwrapSubsetName(Name));
        }
        return formattedName.ToString();
    }

    internal Table GetTable(bool isDestination, params string[] tables)
    {
        // Names are unwrapped here, and BuildCacheKey unwraps them again, so cache keys and table
        // names match.
        tables = tables.Select(UnwrapSubsetName).ToArray();
        if ((isDestination))
        {
            // For a destination, tables already in the cache are not read again; if all are cached
            // the method returns null and the caller must use the cache.
            tables = tables.Where(IsNotCached).ToArray();
        }
        if ((tables.Length == 0))
        {
            return null;
        }
        var existingTables = new Dictionary<string, Table>();
        using (var connectionOpener = new DefaultConnectionOpener(CurrentOperation))
        {
            List<Table> current = ReadTables(connectionOpener, tables);
            // ToDictionary needs distinct table names, so passing the same name twice, or a query
            // that yields two result sets under one name, throws here.
            existingTables = current.ToDictionary(item => item.Name);
        }
        foreach (KeyValuePair<string, Table> entry in existingTables)
        {
            var table = entry.Value;
            foreach (Column column in table.Columns)
            {
                table.ColumnsByName.Add(column.Name, column);
                // ColumnsByName keeps every column by name; a repeated name is recorded once in DuplicateNames and only
                // its first column stays in ColumnsByNameInsensitive.
                if ((table.ColumnsByNameInsensitive.ContainsKey(column.Name)))
                {
                    table.DuplicateNames.Add(column.Name);
                }
                else
                {
                    table.ColumnsByNameInsensitive.Add(column.Name, column);
                }
            }
            if ((!CurrentOperation.DisableInformationSchemaCache))
            {
                string cacheKey = BuildCacheKey(table.Name);
                // AddOrUpdate replaces any earlier entry for the key with the freshly read table.
                InformationSchemaManager.TableCache.AddOrUpdate(cacheKey, table, (key, value) => table);
            }
        }
        // Several tables may be read and cached, but only the first one enumerated from the
        // dictionary is returned; the rest are reachable only through the cache.
        KeyValuePair<string, Table> first = existingTables.First();
        return first.Value;
    }

    internal List<Table> ReadTables(DefaultConnectionOpener connectionOpener, params string[] tableNames)
    {
        var tables = new List<Table>();
        foreach (string tableName in tableNames)
        {
            // The Guid comment is substituted before string.Format runs, giving each command a
            // distinct text; WHERE 1 = 0 returns no rows, so only the schema is read, and the
            // table name is inserted into the SQL verbatim.
            string sql = string.Format("-- {Guid.NewGuid}\r\nSELECT * FROM {0} WHERE 1 = 0".Replace("{Guid.NewGuid}", Guid.NewGuid().ToString()), tableName);
            using (DbCommand command = connectionOpener.Connection.CreateCommand())
            {
                // Runs inside the operation's transaction, if it has one, so the query shares that
                // transaction.
                command.Transaction = CurrentOperation.Transaction;
                command.CommandText = sql;
                // KeyInfo asks the provider to include key information in the schema table, which
                // feeds IsKey and so PrimaryKeys.
                using (DbDataReader reader = ExecuteTrackedReader(command, CommandBehavior.KeyInfo, CurrentOperation, 0))
                {
                    // Each result set becomes its own Table, and every one of them carries the
                    // same tableName.
                    do
                    {
                        DataTable schema = CoreExtensions.GetSchemaTable_Core(reader);
                        var table = new Table() { Name = tableName };
                        tables.Add(table);
                        foreach (DataRow row in schema.Rows)
                        {
                            int providerType = (int)row["ProviderType"];
                            int columnSize = Convert.ToInt32(row["ColumnSize"]);
                            var column = new Column()
                            {
                                Alias = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]).ToString(),
                                EscapedName = "\"" + row["ColumnName"] + "\"",
                                Name = row["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                Size = Convert.ToInt32(row["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                DbType = (int)row["ProviderType"],
                                IsNullable = row["AllowDBNull"].ToString() != "False",
                            };
                            // Precision and scale stay null when the schema gives DBNull, and the
                            // type text below depends on which of them are present.
                            int? precision = row["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(row["NumericPrecision"]) : null;
                            int? scale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : null;

                            // Provider types not listed here leave TypeDefinition unset.
                            switch (providerType)
                            {
                                case 101:
                                    column.TypeDefinition = "BFILE";
                                    break;
                                case 102:
                                    column.TypeDefinition = "BLOB";
                                    break;
                                case 103:
                                    column.TypeDefinition = "BYTE";
                                    break;
                                case 104:
                                    // The size comes from ColumnSize, so a size of 20 gives
                                    // "CHAR(20)"; the NCHAR, NVARCHAR2, RAW and VARCHAR2 cases
                                    // build their text the same way.
                                    column.TypeDefinition = "CHAR(" + columnSize.ToString() + ")";
                                    break;
                                case 105:
                                    column.TypeDefinition = "CLOB";
                                    break;
                                case 106:
                                    column.TypeDefinition = "DATE";
                                    break;
                                case 107:
                                case 108:
                                case 111:
                                case 112:
                                case 113:
                                    // Precision null with scale 0 or null, or precision 38 with
                                    // scale 127, gives plain "NUMBER"; precision 10 with scale 2
                                    // gives "NUMBER(10,2)".
                                    if ((!precision.HasValue && (scale == 0 || !scale.HasValue))
                                        || (precision == 38 && scale == 127))
                                    {
                                        column.TypeDefinition = "NUMBER";
                                    }
                                    else
                                    {
                                        column.TypeDefinition = "NUMBER(" + precision.ToString() + "," + scale.ToString() + ")";
                                    }
                                    break;
                                case 109:
                                    column.TypeDefinition = "LONG";
                                    break;
                                case 110:
                                    column.TypeDefinition = "LONGRAW";
                                    break;
                                case 114:
                                    // A null precision or scale formats as empty text inside the
                                    // parentheses.
                                    column.TypeDefinition = string.Format("INTERVAL DAY({0}) TO SECOND({1})", precision, scale);
                                    break;
                                case 115:
                                    column.TypeDefinition = string.Format("INTERVAL YEAR({0}) TO MONTH", precision);
                                    break;
                                case 116:
                                    column.TypeDefinition = "NCLOB";
                                    break;
                                case 117:
                                    column.TypeDefinition = "NCHAR(" + columnSize.ToString() + ")";
                                    break;
                                case 119:
                                    column.TypeDefinition = "NVARCHAR2(" + columnSize.ToString() + ")";
                                    break;
                                case 120:
                                    column.TypeDefinition = "RAW(" + columnSize.ToString() + ")";
                                    break;
                                case 123:
                                    // Only the scale is used, so scale 6 gives "TIMESTAMP(6)".
                                    column.TypeDefinition = "TIMESTAMP(" + scale.ToString() + ")";
                                    break;
                                case 125:
                                    column.TypeDefinition = "TIMESTAMP(" + scale.ToString() + ") with time zone";
                                    break;
                                case 126:
                                    column.TypeDefinition = "VARCHAR2(" + columnSize.ToString() + ")";
                                    break;
                                case 132:
                                    column.TypeDefinition = "BINARY_DOUBLE";
                                    break;
                                case 133:
                                    column.TypeDefinition = "BINARY_FLOAT";
                                    break;
                            }

                            if (column.IsIdentity)
                            {
                                table.IdentityColumn = column;
                            }
                            if (column.IsPrimaryKey)
                            {
                                // Primary key columns are appended in schema row order.
                                table.PrimaryKeys.Add(column);
                            }
                            table.Columns.Add(column);
                        }
                        // Runs once per result set, after the table's columns from the schema rows
                        // have been added.
                        AddRowScnColumn(table);
                    } while (reader.NextResult());
                }
            }
        }
        return tables;
    }

    /// <summary>
    /// Passes false, so the target table is always read from the database and its cache entry
    /// refreshed, even if one already exists.
    /// </summary>
    internal override Table GetSubsetTable()
    {
        return GetTable(false, CurrentOperation.Context.TargetName);
    }

    /// <summary>
    /// Each check builds a cache key, which opens a connection, so filtering N names opens N
    /// connections.
    /// </summary>
    private bool IsNotCached(string name)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(name));
    }
}

/// <summary>
/// Adds no members of its own; all behavior comes from BulkOperationRunner2.
/// </summary>
class FallbackSchemaProvider : BulkOperationRunner2
{
    public FallbackSchemaProvider()
    {
    }
}

/// <summary>
/// Fixes the parameter settings: values are set through SetOracleManagedDbType, parameter names
/// take a ':' prefix such as ":id", and the default type value is 112.
/// </summary>
class ParameterBinding : CommandSettingsStore
{
    public ParameterBinding()
    {
        ParameterValueSetter = ProviderParameterSetters.SetOracleManagedDbType;
        ParameterPrefix = ":";
        DefaultDbTypeValue = 112;
    }
}
