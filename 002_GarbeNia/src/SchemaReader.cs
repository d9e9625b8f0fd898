/*
 * Reads Oracle table metadata by running a zero-row SELECT for each table and turning the reader's
 * schema table into Table and Column objects, which are then cached. GetTable quotes the names,
 * can skip those already cached, loads the rest through LoadTables on one connection, fills each
 * table's name lookups and duplicate list, and stores each table under a key from
 * BuildTableCacheKey unless the operation disables the cache. ExecuteDataReader wraps reader
 * execution with optional logging. The constructor sets NonQueryExecutor and SimpleBulkExecutor as
 * the action executor and planner.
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
/// Oracle database schema reader.
/// </summary>
internal class SchemaReader : OracleSchemaProvider
{
    public SchemaReader()
    {
        ActionExecutor = new NonQueryExecutor();
        ActionPlanner = new SimpleBulkExecutor();
    }

    #region Methods

    /// <summary>
    /// Execute a command and return the DbDataReader.
    /// </summary>
    /// <param name="command">The command to execute.</param>
    /// <param name="commandBehavior">The command behavior.</param>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <param name="commandTimeout">The SQL command timeout.</param>
    /// <returns>The object to manage data.</returns>
    public override DbDataReader ExecuteDataReader(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int commandTimeout = 0)
    {
        // On a DbException the failure is logged when timing is on, then rethrown with throw so
        // the original stack trace is kept.
        try
        {
            if (bulkOperation.ShouldUseStopwatchTiming()) {
                bulkOperation.Log_AddLogExecutingSqlCommand(command);
            }

            var dataReader = command.ExecuteReader(commandBehavior);

            if (bulkOperation.ShouldUseStopwatchTiming()) {
                bulkOperation.Log_AddLogExecutedSqlCommand(command, "SqlDataReader");
            }

            return dataReader;
        }
        catch (DbException exception)
        {
            if (bulkOperation.ShouldUseStopwatchTiming()) {
                bulkOperation.Log_AddLogExecutedSqlCommandException(exception);
            }
            throw;
        }
    }

    internal override string BuildTableCacheKey(string tableName)
    {
        // A connection is opened only to read its DataSource and Database, and the opener is
        // disposed before the key is returned.
        using (var connectionOpener = new ReadyConnectionOpener(Operation))
        {
            var connection = connectionOpener.Connection;
            // Example: a table named orders gives <type full
            // name>;<DataSource>.<Database>."orders", so the same table on another server or
            // database gets its own cache entry.
            var key = GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + NormalizeName(tableName);

            return key;
        }
    }

    internal override string NormalizeName(string name)
    {
        // When the feature flag disables quoting, names pass through unchanged.
        if (FeatureFlags.QuotationColumnDisable()) {
            return name;
        }

        // A name starting with a double quote is taken as already quoted and returned as is.
        if (name.StartsWith_InvariantCulture_Core("\"")) {
            return name;
        }

        // Handle complete table name with schema: "schema"."table"
        if (name.Contains("."))
        {
            // Example: HR.EMPLOYEES is split at the dot into HR and EMPLOYEES and becomes
            // "HR"."EMPLOYEES".
            var schemaName = name.Split('.')[0];
            var tableName = name.Split('.')[1];
            return "\"" + schemaName + "\".\"" + tableName + '"';
        }

        // Example: EMPLOYEES becomes "EMPLOYEES", so Oracle matches the name with its exact case.
        return '"' + name + '"';
    }

    internal override string QualifyName(string name)
    {
        if (FeatureFlags.QuotationColumnDisable()) {
            return name;
        }

        // Unlike NormalizeName, this wraps the name in quotes even when it contains a dot or
        // already starts with a quote, unless quoting is disabled.
        return '"' + name + '"';
    }

    internal override Table GetInformationSchemaTable()
    {
        // Passing false means the destination table is queried again even when a cached entry for
        // it exists.
        return GetTable(false, Operation.context.DestinationTableName);
    }

    internal Table GetTable(bool withInformationSchema, params string[] tableNames)
    {
        // Escape table names
        tableNames = tableNames.Select(NormalizeName).ToArray();

        // When true, names whose cache key already exists are dropped; each check builds a key,
        // and so opens a connection.
        if (withInformationSchema)
        {
            // Don't execute when the cache exists and when we are asking explicitly for information schema
            tableNames = tableNames.Where(n => !InformationSchemaManager.Current.ContainsKey(BuildTableCacheKey(n))).ToArray();
        }

        // Returns null when no names were given or every one was already cached.
        if (tableNames.Length == 0) {
            return null;
        }

        var result = new Dictionary<string, Table>();
        using (var connectionOpener = new ReadyConnectionOpener(Operation))
        {
            var tables = LoadTables(connectionOpener, tableNames);
            // Tables are keyed by their quoted name, so two tables with the same name make
            // ToDictionary throw.
            result = tables.ToDictionary(t => t.Name);
        }

        foreach (var info in result)
        {
            Table tableColumnInfo = null;

            tableColumnInfo = info.Value;

            foreach (var column in tableColumnInfo.Columns)
            {
                // All columns
                tableColumnInfo.ColumnsByName.Add(column.Name, column);

                // Track duplicated column names, needed for schema with the same column name
                if (tableColumnInfo.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    // A column whose name is already in ColumnsByNameIgnoreCase is recorded as a
                    // duplicate instead of being added there, so the first such column stays
                    // mapped.
                    tableColumnInfo.DuplicateColumnNames.Add(column.Name);
                }
                else
                {
                    tableColumnInfo.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            if (!Operation.DisableInformationSchemaCache)
            {
                var key = BuildTableCacheKey(tableColumnInfo.Name);
                // AddOrUpdate replaces any existing cache entry for the key with the table just
                // loaded.
                InformationSchemaManager.Current.AddOrUpdate(key, tableColumnInfo, (k, v) => tableColumnInfo);
            }
        }

        // Only one table is returned, the first entry the dictionary enumerates, even when several
        // names were loaded.
        return result.First().Value;
    }

    internal List<Table> LoadTables(ReadyConnectionOpener connectionOpener, params string[] tableNames)
    {
        var tableNamesArray = tableNames;

        var tables = new List<Table>();
        int i = 0;
        for (; i < tableNamesArray.Length; i++)
        {
            var tableName = tableNamesArray[i];
            // WHERE 1 = 0 returns no rows, but the reader still describes every column of the
            // table.
            var sql = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);

            using var dbCommand = connectionOpener.Connection.CreateCommand();
            var command = dbCommand;
            // The command joins the operation's transaction, if one is set, so the metadata query
            // runs inside it.
            command.Transaction = Operation.Transaction;
            command.CommandText = sql;

            // Get table info with a query that returns no rows
            using var dataReader = ExecuteDataReader(command,
                                                     CommandBehavior.KeyInfo,
                                                     Operation,
                                                     0);
            // Each result set of the reader yields its own Table, all named after the same queried
            // table; the loop ends when NextResult returns false.
            do
            {
                // Get the SchemaTable Column name, data type, etc
                var schemaTable = dataReader.GetSchemaTable_Core();

                // Get self-descriptive table
                var table = new Table
                {
                    Name = tableName
                };
                tables.Add(table);

                // Each schema row describes one column: for example, ColumnOrdinal 2 gives the
                // alias COL_2, and the column name in quotes becomes EscapedName. IsIdentity is
                // true when IdentityType is 1, 2 or 3.
                foreach (DataRow row in schemaTable.Rows)
                {
                    // Get the details of each Column
                    var column = new Column
                    {
                        Alias = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]).ToString(),
                        EscapedName = '"' + row["ColumnName"].ToString() + '"',
                        Name = row["ColumnName"].ToString(),
                        Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                        Size = Convert.ToInt32(row["ColumnSize"]),
                        IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                        IsIdentity = Convert.ToInt32(row["IdentityType"]) == 3 || Convert.ToInt32(row["IdentityType"]) == 2 || Convert.ToInt32(row["IdentityType"]) == 1,
                        DbType = (int)row["ProviderType"]
                    };

                    // A null precision or scale in the schema becomes 0 on the column.
                    var precision = row["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(row["NumericPrecision"]) : (int?)null;
                    var scale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : (int?)null;
                    var typeName = row["TypeName"].ToString();

                    column.Precision = precision.HasValue ? precision.Value : 0;
                    column.Scale = scale.HasValue ? scale.Value : 0;

                    // For the type names below, the DbType taken from ProviderType is replaced
                    // with a fixed code; any other type name keeps its ProviderType value.
                    if (typeName == "NUMBER")
                    {
                        column.DbType = 19;
                    }
                    else if (typeName == "BLOB")
                    {
                        column.DbType = 3;
                    }
                    else if (typeName == "NCLOB")
                    {
                        column.DbType = 17;
                    }
                    else if (typeName == "TIMESTAMP")
                    {
                        column.DbType = 25;
                    }
                    else if (typeName == "BINARY_DOUBLE")
                    {
                        column.DbType = 9;
                    }
                    else if (typeName == "BINARY_FLOAT")
                    {
                        column.DbType = 10;
                    }
                    else if (typeName == "RAW")
                    {
                        column.DbType = 22;
                    }

                    if (column.IsIdentity)
                    {
                        // If several columns are identity columns, the last one read becomes the
                        // table's IdentityColumn.
                        table.IdentityColumn = column;
                    }

                    if (column.IsPrimaryKey)
                    {
                        table.PrimaryKeys.Add(column);
                    }

                    table.Columns.Add(column);
                }

                // Runs once per Table, after every column of this result set has been added.
                AddRowScnColumn(table);
            } while (dataReader.NextResult());
        }

        return tables;
    }

    #endregion
}
