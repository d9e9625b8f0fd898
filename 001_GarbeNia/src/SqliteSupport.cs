/*
 * Reads SQLite table schemas for a bulk-operation pipeline and decides batch sizes and batch
 * execution. For each requested table it runs a zero-row SELECT and turns each result set's schema
 * table into Table and Column objects. It stores them in a shared cache under a key made from the
 * provider type, the connection's data source and database, and the escaped table name. Table
 * names pass through EscapeValue before any cache lookup or key is built, so keys match across
 * calls. Refresh caps the batch size from a parameter budget; PlanBatches and RunBatches hand the
 * operation to a planner and then to the shared handler.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using Z.EntityFramework.Extensions;

internal class BulkSchemaProvider : BulkOperationBase
{
    #region Methods

    /// <summary>
    /// Logs the command before and after execution only when the operation asks for logging; the
    /// reader is returned open and the caller owns its disposal.
    /// </summary>
    public DbDataReader ExecuteReaderTracked(DbCommand command, CommandBehavior commandBehavior, BulkOperation sqlBulkOperation, int timeout = 0)
    {
        if (sqlBulkOperation.IsLoggingRequired())
            sqlBulkOperation.LogCommandExecuting(command);
        var dr = command.ExecuteReader(commandBehavior);
        if (sqlBulkOperation.IsLoggingRequired())
            sqlBulkOperation.LogCommandCompleted(command, "SqlDataReader");
        return dr;
    }

    internal override string QuoteIdentifier(string name)
    {
        // Always wraps the name in double quotes, SQLite's identifier quoting, using the name as
        // given.
        return "\"" + name + "\"";
    }

    internal override string EscapeValue(string name)
    {
        // A name that already starts with a double quote, backtick or bracket comes back
        // unchanged, so passing EscapeValue's own output through it again gives the same string.
        if (name.StartsWith_InvariantCulture_Core("\"") || name.StartsWith_InvariantCulture_Core("`") || name.StartsWith_InvariantCulture_Core("["))
            return name;

        // For main.Orders the second dot-separated segment is kept, giving "Orders" in quotes;
        // with the dot check disabled the whole main.Orders is quoted.
        if (name.Contains("."))
        {
            if (!this.Operation.DisableDotCheckForEscapeTableName)
                name = name.Split('.')[1];
        }

        return "\"" + name + "\"";
    }

    internal Table GetTableSchema(bool excludeCached, params string[] tableNames)
    {
        // Uses the same qualified key that is written after loading, so with excludeCached a table
        // loaded earlier is not queried again.
        Func<string, bool> whereNotCached = e =>
            {
                return InformationSchemaManager.TableCache.ContainsKey(this.BuildQualifiedTableName(e)) == false;
            };

        // Escaping first means result keys, cache keys and the error message all use the quoted
        // names.
        tableNames = tableNames.Select(this.EscapeValue).ToArray();

        if (excludeCached)
            tableNames = tableNames.Where(whereNotCached).ToArray();

        // When every requested table is already cached, or none was passed, no query runs and null
        // is returned.
        if (tableNames.Length == 0)
            return null;

        var tables = new Dictionary<string, Table>();
        // Holds the type name of the key column most recently seen; the INTEGER check below reads
        // it.
        string primaryKeyType = string.Empty;

        using (ConnectionHolder connectionResolver = BulkOperationHandler.CreateConnectionContext(this.Operation))
        {
            using (DbCommand command = connectionResolver.Connection.CreateCommand())
            {
                command.Transaction = this.Operation.Transaction;
                // One SELECT per table, sent as a single batch; result sets arrive in tableNames
                // order, which indexTableName relies on.
                command.CommandText = this.BuildSchemaQuery(tableNames);

                // KeyInfo asks the provider for key and column metadata, which fills IsKey and
                // IsAutoIncrement.
                using (DbDataReader schema = this.ExecuteReaderTracked(command, CommandBehavior.KeyInfo, this.Operation))
                {
                    int indexTableName = 0;
                    // The first result set is read before NextResult is called, so a single-table
                    // query still yields one Table.
                    do
                    {
                        DataTable dt = schema.GetSchemaTable_Core();

                        var tableInfo = new Table();
                        // Adding a name twice to the dictionary throws, so a table listed twice in
                        // one request fails here.
                        tables.Add(tableNames[indexTableName], tableInfo);
                        tableInfo.Name = tableNames[indexTableName];

                        foreach (DataRow row in dt.Rows)
                        {
                            var column = new Column();
                            column.Name = row["ColumnName"].ToString();
                            column.EscapedName = "\"" + column.Name + "\"";
                            // The schema flags are compared through their string form "True".
                            column.IsPrimaryKey = row["IsKey"].ToString() == "True";
                            // System.Data.SQLite reports the DbType as ProviderType; Microsoft.Data.Sqlite
                            // has no such column and leaves the type to the value.
                            if (dt.Columns.Contains("ProviderType"))
                                column.DbType = (DbType)row["ProviderType"];
                            column.IsNullable = row["AllowDBNull"].ToString() == "True";
                            column.IsIdentity = row["IsAutoIncrement"].ToString() == "True";
                            column.Size = Convert.ToInt32(row["ColumnSize"]);

                            tableInfo.Columns.Add(column);

                            if (column.IsIdentity)
                                tableInfo.IdentityColumn = column;

                            if (column.IsPrimaryKey)
                            {
                                primaryKeyType = row["DataTypeName"].ToString();
                                tableInfo.PrimaryKeys.Add(column);
                            }
                        }

                        //SQLite fallback
                        if (tableInfo.IdentityColumn == null && tableInfo.PrimaryKeys.Count == 1)
                        {
                            // A single INTEGER primary key is the rowid alias in SQLite, so it
                            // becomes the identity column even if the provider did not report it
                            // as auto-increment.
                            if (primaryKeyType.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
                            {
                                tableInfo.PrimaryKeys[0].IsIdentity = true;
                                tableInfo.IdentityColumn = tableInfo.PrimaryKeys[0];
                            }
                        }

                        indexTableName++;
                    } while (schema.NextResult());
                }
            }
        }

        // If fewer result sets came back than names were requested, the names with no Table are
        // reported.
        if (tables.Count != tableNames.Length)
        {
            string missingTables = string.Join(", ", tableNames.Where(e => !tables.ContainsKey(e)));
            throw new Exception(string.Format("One or more table could not be found in the database: {0}", missingTables));
        }

        foreach (var tableInfo in tables)
        {
            foreach (var column in tableInfo.Value.Columns)
            {
                tableInfo.Value.ColumnsByName.Add(column.Name, column);

                // Names that differ only by case go into DuplicateInsensitiveColumnNames; the first column
                // keeps the case-insensitive slot.
                if (tableInfo.Value.ColumnsByNameInsensitive.ContainsKey(column.Name))
                {
                    tableInfo.Value.DuplicateInsensitiveColumnNames.Add(column.Name);
                }
                else
                {
                    tableInfo.Value.ColumnsByNameInsensitive.Add(column.Name, column);
                }
            }

            if (this.Operation.DisableInformationSchemaCache == false)
            {
                string tableName = this.BuildQualifiedTableName(tableInfo.Value.Name);
                Table temp = tableInfo.Value;
                // Replaces any earlier cached Table for this key with the one just loaded.
                InformationSchemaManager.TableCache.AddOrUpdate(tableName, tableInfo.Value, (k, v) => temp);
            }
        }

        // Only one Table is returned; the other loaded tables reach callers through the cache when
        // caching is enabled.
        return tables.First().Value;
    }

    internal string BuildSchemaQuery(params string[] tableNames)
    {
        List<string> sqlList = new List<string>();

        // LIMIT 0 returns no rows but still exposes the column schema. Two names give two such
        // statements joined by newlines.
        string sql = "SELECT  * FROM  @(Model.Destination) LIMIT 0;";
        string tableName;

        int lastIndex = 0;

        while (lastIndex < tableNames.Length)
        {
            tableName = tableNames[lastIndex];

            sqlList.Add(sql.Replace("@(Model.Destination)", tableName));

            lastIndex++;
        }

        return string.Join(Environment.NewLine, sqlList);
    }

    internal override Table GetTable()
    {
        return GetTableSchema(false, this.Operation.Context.TableName);
    }

    internal override void Refresh()
    {
        // Parameter budget per batch; each row uses one parameter per column. Example: 10 columns
        // gives 998 / 10 = 99 rows at most.
        int batchParameterLimit = 998;

        int columnsLength = 0;

        // Delete counts the identity column as well, so the per-row parameter count is larger.
        if (Operation.ActionType == BulkOperationActionType.Delete)
        {
            columnsLength = Operation.Context.InsertColumnsWithIdentity.Count;
        }
        else
        {
            columnsLength = Operation.Context.InsertColumns.Count;
        }
        int paramLimit = batchParameterLimit / columnsLength;

        // Only lowers the configured batch size, never raises it.
        Operation.BatchSize = Math.Min(Operation.BatchSize, paramLimit);
    }

    internal override BulkExecutor4 BatchExecutor
    {
        get
        {
            return this.BulkWriter;
        }
    }

    internal override List<BulkBatch> PlanBatches()
    {
        return this.Executor.Execute(this.Operation);
    }

    internal override void RunBatches(List<BulkBatch> list)
    {
        this.BulkWriter.Execute(list);
    }

    /// <summary>
    /// Gets a cache key for the table.
    /// </summary>
    /// <returns>The cache key.</returns>
    internal override string GetSchemaCacheKey()
    {
        return this.BuildQualifiedTableName(Operation.Context.TableName);
    }

    internal string BuildQualifiedTableName(string tableName)
    {
        using (ConnectionHolder connectionResolver = BulkOperationHandler.CreateConnectionContext(this.Operation))
        {
            DbConnection connection = connectionResolver.Connection;

            // Opens a connection context on each call to read DataSource and Database. The key
            // joins the provider's full type name, ";", the data source, ".", the database, "."
            // and the escaped table name.
            return this.GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + this.EscapeValue(tableName);
        }
    }

    internal override string BuildSubsetName(string schema, string table)
    {
        // Example: " main " and "\"Orders\"" give "\"main\".\"Orders\""; the table part is
        // appended as passed, without escaping.
        schema = schema.Trim();

        return ((schema.StartsWith_InvariantCulture_Core("\"") ? schema : "\"" + schema + "\"") + "." + table);
    }

    #endregion

    #region Private

    /// <summary>
    /// Shared by BatchExecutor and RunBatches, so both use the same handler instance.
    /// </summary>
    internal BulkOperationHandler BulkWriter = new BulkOperationHandler();
    internal BulkOperationExecutor Executor = new BulkOperationExecutor();

    #endregion
}

internal class BulkOperationExecutor
{
    #region Methods

    public virtual List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        // Builds the planner with direct copy, parallel work and the temporary table all left
        // enabled.
        return new BatchActionPlanner { Operation = bulkOperation, DisableDirectCopy = false, DisableParallel = false, SkipTemporaryTable = false }.Execute();
    }

    #endregion
}

internal class BulkOperationRunner
{
    #region Methods

    public List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        // Same planner setup as BulkOperationExecutor.Execute, through a non-virtual method.
        return new BatchActionPlanner { Operation = bulkOperation, DisableDirectCopy = false, DisableParallel = false, SkipTemporaryTable = false }.Execute();
    }

    #endregion
}
