/*
 * Reads column metadata for quoted tables by running one zero-row SELECT per table and reading
 * each result set's schema with key info. It builds Table and Column objects, marks identity and
 * primary keys, and fills name lookups. It caches each table under a connection-qualified key
 * unless caching is disabled. It also caps the batch size by a parameter budget and hands
 * sub-steps to a BulkExecutor2 and a BulkSyncHandler held in fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia.Internal;

internal class TableSchemaReader : SubsetOperationBase {
    /// <summary>
    /// Logs before and after execution only when logging is on; the open reader goes back to the
    /// caller, who must dispose it.
    /// </summary>
    public System.Data.Common.DbDataReader ExecuteSchemaReader(System.Data.Common.DbCommand dbCommand, System.Data.CommandBehavior commandBehavior, GarbeNia.BulkOperation bulkOperation, int ordinal = 0) {
        if (bulkOperation.IsLoggingEnabled())
        {
            bulkOperation.LogCommandExecuting(dbCommand);
        }
        System.Data.Common.DbDataReader dr = dbCommand.ExecuteReader(commandBehavior);
        if (bulkOperation.IsLoggingEnabled())
        {
            bulkOperation.LogCommandExecuted(dbCommand, "SqlDataReader");
        }
        return dr;
    }
    internal override string FormatSubsetValue(string str)
    {
        return '"' + str + '"'; 
    }
    /// <summary>
    /// Adds double quotes unless the name already starts with one, so "Orders" becomes "\"Orders\""
    /// and an already quoted name is left unchanged.
    /// </summary>
    internal override string UnwrapSubsetName(string str)
    {
        if (str.StartsWith_InvariantCulture_Core("\""))
        {
            return str;
        }
        else
        {
            return '"' + str + '"';
        }
    }
    internal GarbeNia.Internal.InformationSchema.Table GetTableSchema(bool excludeCached, params string[] tableNames)
    {
        GarbeNia.Internal.InformationSchema.Column column;

        // Names are quoted first, so cache keys, query text and dictionary keys all use the same
        // quoted form.
        tableNames = tableNames.Select(x => this.UnwrapSubsetName(x)).ToArray();

        if (excludeCached)
        {
            //Remove the table already in cache
            tableNames = tableNames.Where(es => !GarbeNia.InformationSchemaManager.TableCache.ContainsKey(this.GetQualifiedName(es))).ToArray();
        }

        // With every table already cached, or no names given, no query runs and null is returned.
        if (tableNames.Length == 0)
        {
            return null;
        }

        Dictionary<string, GarbeNia.Internal.InformationSchema.Table> dicTables = new Dictionary<string, GarbeNia.Internal.InformationSchema.Table>();

        string dataTypeName = "";

        using (var connectionResolver = new ConnectionResolverThird(CurrentOperation))
        using (System.Data.Common.DbCommand dbCommand = connectionResolver.Connection.CreateCommand())
        {
            dbCommand.Transaction = CurrentOperation.Transaction;
            dbCommand.CommandText = this.BuildSchemaQuery(tableNames);

            // KeyInfo makes the schema table carry key and auto-increment flags as well as column
            // types.
            using (System.Data.Common.DbDataReader dr = this.ExecuteSchemaReader(dbCommand, System.Data.CommandBehavior.KeyInfo, CurrentOperation, 0))
            {
                int currentIndex = 0;
                do
                {
                    System.Data.DataTable schemaTable = dr.GetSchemaTable_Core();
                    var tableScehama = new GarbeNia.Internal.InformationSchema.Table();
                    // Result sets come back in query order, so the index maps each one to its
                    // table name; a name given twice makes Add throw.
                    dicTables.Add(tableNames[currentIndex], tableScehama);
                    tableScehama.Name = tableNames[currentIndex];

                    foreach (System.Data.DataRow drRow in schemaTable.Rows)
                    {
                        column = new GarbeNia.Internal.InformationSchema.Column();
                        column.Name = drRow["ColumnName"].ToString();
                        column.IsIdentity = drRow["IsAutoIncrement"].ToString() == "True";
                        column.IsPrimaryKey = drRow["IsKey"].ToString() == "True";
                        column.Size = Convert.ToInt32(drRow["ColumnSize"]);
                        column.DbType = (System.Data.DbType)drRow["ProviderType"];
                        column.IsNullable = drRow["AllowDBNull"].ToString() == "True";
                        column.EscapedName = "\"" + column.Name + "\"";

                        tableScehama.Columns.Add(column);

                        if (column.IsIdentity)
                        {
                            tableScehama.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                        {
                            dataTypeName = drRow["DataTypeName"].ToString();
                            tableScehama.PrimaryKeys.Add(column);
                        }
                    }

                    // A lone primary key reported with DataTypeName INTEGER and no auto-increment
                    // column is treated as the identity column.
                    if (tableScehama.IdentityColumn == null && (tableScehama.PrimaryKeys.Count == 1))
                    {
                        if (dataTypeName.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
                        {
                            tableScehama.PrimaryKeys[0].IsIdentity = true;
                            tableScehama.IdentityColumn = tableScehama.PrimaryKeys[0];
                        }
                    }
                    currentIndex++;
                } while (dr.NextResult());
            }
        }

        // Any requested name that got no result set is listed in the thrown message.
        if (dicTables.Count != tableNames.Length)
        {
            //Some table could not be found, probably not exists
            string strNotFound = string.Join(", ", tableNames.Where(x => !dicTables.ContainsKey(x)));
            throw new Exception(string.Format("One or more table could not be found in the database: {0}", strNotFound));
        }

        foreach (var kv in dicTables)
        {
            var table = kv.Value;
            foreach (var tableColumn in table.Columns)
            {
                table.ColumnsByName.Add(tableColumn.Name, tableColumn);

                // A name already present in the insensitive map is recorded in DuplicateNames
                // rather than added again.
                if (table.ColumnsByNameInsensitive.ContainsKey(tableColumn.Name))
                {
                    table.DuplicateNames.Add(tableColumn.Name);
                }
                else
                {
                    table.ColumnsByNameInsensitive.Add(tableColumn.Name, tableColumn);
                }
            }

            // Cached entries are replaced outright, so a later read of the same table overwrites
            // the earlier schema.
            if (!CurrentOperation.DisableInformationSchemaCache)
            {
                var name = this.GetQualifiedName(table.Name);
                GarbeNia.InformationSchemaManager.TableCache.AddOrUpdate(name, table, (tableName, oldTable) => table);
            }
        }

        // Only one table is returned, the first that dicTables enumerates; the others reach
        // callers only through the cache.
        var schemaTable1 = dicTables.First();

        return schemaTable1.Value;
    }
    internal string BuildSchemaQuery(params string[] tableNames)
    {
        // LIMIT 0 returns no rows, so only the column metadata is read.
        string selectQuery = "SELECT  * FROM  @(Model.Destination) LIMIT 0;";
        List<string> lstQuery = new List<string>();

        for (int i = 0; i < tableNames.Length; i++)
        {
            string tableName = tableNames[i];

            // For "\"A\"" and "\"B\"", this builds two statements joined by a newline, each
            // reading zero rows.
            lstQuery.Add(selectQuery.Replace("@(Model.Destination)", tableName));
        }

        return string.Join(Environment.NewLine, lstQuery);
    }
    internal override GarbeNia.Internal.InformationSchema.Table GetSubsetTable()
    {
        string tableName = this.CurrentOperation.Context.TargetName;
        return this.GetTableSchema(false, tableName);
    }
    internal override void Run()
    {
        var maxParams = 998;

        // Deletes size batches by the reordered columns, while other actions use the added
        // columns; a count of zero makes the division throw.
        int countColumns = CurrentOperation.ActionType == GarbeNia.BulkOperationActionType.Delete ? CurrentOperation.Context.ReorderedColumns.Count : CurrentOperation.Context.AddedColumns.Count;

        var maxBatchSize = maxParams / countColumns;

        // With 7 columns, 998 / 7 = 142, so a batch size of 500 drops to 142, while 100 stays 100.
        CurrentOperation.Context.BatchSize = Math.Min(this.CurrentOperation.Context.BatchSize, maxBatchSize);
    }
    internal override BulkExecutor TargetContext
    {
        get { return this.Applier; }
    }
    /// <summary>
    /// Column contexts come from BulkExecutor2, which runs the current operation without bulk copy,
    /// parallelism or resolution checks.
    /// </summary>
    internal override List<BulkContext> GetSubsetColumns()
    {
        return this.Executor.Execute(CurrentOperation);
    }
    internal override void SetSubsetColumns(List<BulkContext> nats)
    {
        this.Applier.Execute(nats);
    }
    internal override string GetSubsetName()
    {
        return this.GetQualifiedName(this.CurrentOperation.Context.TargetName);
    }
    /// <summary>
    /// The key joins this type's full name, the connection's data source and database, and the
    /// quoted table, e.g. "...;src.db.\"Orders\"".
    /// </summary>
    internal string GetQualifiedName(string tableName)
    {
        using (var connectionResolver = new ConnectionResolverThird(CurrentOperation))
        {
            var conn = connectionResolver.Connection;
            return this.GetType().FullName + ';'
                + conn.DataSource
                + "." + conn.Database + "." +
                this.UnwrapSubsetName(tableName);
        }
    }
    /// <summary>
    /// The schema is trimmed and quoted if it is not already quoted; the table name is appended as
    /// given.
    /// </summary>
    internal override string ComposeSubsetName(string schema, string tableName)
    {
        schema = schema.Trim();
        return (schema.StartsWith_InvariantCulture_Core("\"") ? schema : ('"' + schema + '"')) + "." + tableName;
    }
    /// <summary>
    /// Receives the contexts in SetSubsetColumns and is exposed as TargetContext.
    /// </summary>
    internal BulkSyncHandler Applier = new BulkSyncHandler();
    internal BulkExecutor2 Executor = new BulkExecutor2();
}
