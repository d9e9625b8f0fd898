/*
 * Reads Oracle table metadata by running a zero-row SELECT per table and turning the reader's
 * schema table into Table and Column objects. Names are quoted first, and the same quoted form
 * feeds both the query and the cache key. GetTableSchema builds the per-table name lookups and
 * stores each table in the shared InformationSchemaManager.TableCache unless the operation
 * disables it. The cache key is made from reader type, data source, database and quoted name. The
 * constructor pairs this reader with OracleArrayExecutor for writing and DefaultBulkExecutor for
 * planning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class OracleSchemaReader : OracleSchemaProvider
{
    public OracleSchemaReader()
    {
        this.Writer = new OracleArrayExecutor();
        this.Planner = new DefaultBulkExecutor();
    }

    public override DbDataReader ExecuteReaderWithHooks(
        DbCommand command,
        CommandBehavior defaultCommandBehavior,
        BulkOperation bulkOperation,
        int retryCount = 0)
    {
        try
        {
            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogExecutingCommand(command);
            }

            // Failures here are logged and rethrown, with no transient retry.
            DbDataReader result = command.ExecuteReader(defaultCommandBehavior);

            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogExecutedCommand(command, "SqlDataReader");
            }

            return result;
        }
        catch (DbException ex)
        {
            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogFailedCommand(ex);
            }

            throw;
        }
    }

    internal override string BuildCacheKey(string name)
    {
        // Opens a connection scope on every call just to read DataSource and Database. For this
        // class, name HR.EMP on data source db1 and database orcl gives the key
        // OracleSchemaReader;db1.orcl."HR"."EMP".
        using (ResilientConnectionInitializer scope = new ResilientConnectionInitializer(this.Operation))
        {
            DbConnection connection = scope.Connection;
            return this.GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + this.GetSubsetName(name);
        }
    }

    internal override string GetSubsetName(string name)
    {
        if (OracleProviderCompat.ReadDisableQuoting())
        {
            return name;
        }

        // An already quoted name is returned as is, which makes the method idempotent.
        // GetTableSchema relies on this, because BuildCacheKey quotes its input a second time.
        if (name.StartsWith_InvariantCulture_Core("\""))
        {
            return name;
        }

        // A dotted name is quoted per part, so HR.EMP becomes "HR"."EMP" and schema and table stay
        // separate identifiers.
        if (name.Contains("."))
        {
            string schemaName = name.Split('.')[0];
            string tableName = name.Split('.')[1];
            return "\"" + schemaName + "\".\"" + tableName + "\"";
        }

        // Quoted identifiers are case-sensitive in Oracle, so emp matches only a table created
        // with that exact lowercase name.
        return "\"" + name + "\"";
    }

    internal override string BuildSubsetName(string name)
    {
        if (OracleProviderCompat.ReadDisableQuoting())
        {
            return name;
        }

        // Unlike GetSubsetName, this wraps the whole name without splitting on dots, so HR.EMP
        // becomes "HR.EMP".
        return "\"" + name + "\"";
    }

    internal Table GetTableSchema(bool skipCached, params string[] tableNames)
    {
        tableNames = tableNames.Select(this.GetSubsetName).ToArray();

        if (skipCached)
        {
            // With skipCached set, names whose cache key already exists are dropped, and each of
            // these checks opens a connection through BuildCacheKey.
            tableNames = tableNames.Where(ResultNotInCache).ToArray();
        }

        // When no names are left, default(Table) is returned without querying the database or
        // touching the cache.
        if (tableNames.Length == 0)
        {
            return default(Table);
        }

        Dictionary<string, Table> tables = new Dictionary<string, Table>();
        using (ResilientConnectionInitializer connection = new ResilientConnectionInitializer(this.Operation))
        {
            List<Table> listTables = this.ReadTables(connection, tableNames);
            // ToDictionary throws on a repeated name. For example, EMP and "EMP" both normalize to
            // "EMP".
            tables = listTables.ToDictionary(t => t.Name);
        }

        foreach (KeyValuePair<string, Table> t in tables)
        {
            foreach (Column column in t.Value.Columns)
            {
                // Add throws on a duplicate exact column name; names differing only in case go to
                // CaseDuplicateNames instead of the case-insensitive map.
                t.Value.ColumnsByName.Add(column.Name, column);

                if (t.Value.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    t.Value.CaseDuplicateNames.Add(column.Name);
                }
                else
                {
                    t.Value.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            if (!this.Operation.DisableInformationSchemaCache)
            {
                string tableName = this.BuildCacheKey(t.Value.Name);
                // AddOrUpdate replaces any existing entry, so a fresh read overwrites older cached
                // metadata.
                InformationSchemaManager.TableCache.AddOrUpdate(tableName, t.Value, (x, table) => t.Value);
            }
        }

        // Only the first table the dictionary yields is returned. When several names are passed,
        // the rest are kept only in the cache, and only if caching is on.
        return tables.First().Value;
    }

    internal List<Table> ReadTables(ResilientConnectionInitializer connection, params string[] tableNames)
    {
        string[] tables = tableNames;
        int index;
        string tableName;
        var tablesDefinitions = new List<Table>();
        for (index = 0; index < tables.Length; index++)
        {
            tableName = tables[index];

            // WHERE 1 = 0 returns no rows but still yields the column schema. The name arrives
            // already quoted by GetSubsetName.
            var getTableDefinitionQuery = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);

            using (DbCommand cmd = connection.Connection.CreateCommand())
            {
                cmd.Transaction = this.Operation.Transaction;
                cmd.CommandText = getTableDefinitionQuery;
                // KeyInfo asks the provider to include key information, which the IsKey read below
                // depends on.
                using (DbDataReader reader = this.ExecuteReaderWithHooks(cmd, CommandBehavior.KeyInfo, this.Operation))
                {
                    // Each result set gets its own Table with the same name, and a single SELECT
                    // yields one result set.
                    do
                    {
                        var schemaTable = reader.GetSchemaTable_Core();

                        var tableDefinition = new Table() { Name = tableName };
                        tablesDefinitions.Add(tableDefinition);

                        foreach (DataRow row in schemaTable.Rows)
                        {
                            // Collation holds a positional tag, so ordinal 3 gives COL_3.
                            // EscapedName wraps the raw column name in quotes.
                            var column = new Column
                            {
                                Collation = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]),
                                EscapedName = $"\"{row["ColumnName"]}\"",
                                Name = row["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                Size = Convert.ToInt32(row["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                IsIdentity = Convert.ToInt32(row["IdentityType"]) == 3 || Convert.ToInt32(row["IdentityType"]) == 2 || Convert.ToInt32(row["IdentityType"]) == 1,
                                DbType = (int)row["ProviderType"],
                            };

                            // A DBNull precision or scale becomes 0.
                            int? precision = (row["NumericPrecision"] != DBNull.Value) ? Convert.ToInt32(row["NumericPrecision"]) : null;
                            int? scale = (row["NumericScale"] != DBNull.Value) ? Convert.ToInt32(row["NumericScale"]) : null;
                            string typeName = row["TypeName"].ToString();

                            column.Precision = precision.HasValue ? precision.Value : 0;
                            column.Scale = scale.HasValue ? scale.Value : 0;

                            // For these type names, the TypeName match overrides the ProviderType
                            // value assigned above. All other types keep ProviderType.
                            if (typeName == "NUMBER") column.DbType = 19;
                            else if (typeName == "BLOB") column.DbType = 3;
                            else if (typeName == "NCLOB") column.DbType = 17;
                            else if (typeName == "TIMESTAMP") column.DbType = 25;
                            else if (typeName == "BINARY_DOUBLE") column.DbType = 9;
                            else if (typeName == "BINARY_FLOAT") column.DbType = 10;
                            else if (typeName == "RAW") column.DbType = 22;

                            // If several columns are identity columns, the last one read becomes
                            // IdentityColumn.
                            if (column.IsIdentity) tableDefinition.IdentityColumn = column;
                            if (column.IsPrimaryKey) tableDefinition.PrimaryKeys.Add(column);
                            tableDefinition.Columns.Add(column);
                        }

                        this.AddRowScnColumn(tableDefinition);
                    } while (reader.NextResult());
                }
            }
        }

        return tablesDefinitions;
    }

    internal override Table GetInformationTable()
    {
        // With skipCached false, the destination table is always read from the database and its
        // cache entry refreshed.
        return this.GetTableSchema(false, this.Operation.Context.DestinationTableName);
    }

    private bool ResultNotInCache(string name)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(this.BuildCacheKey(name));
    }
}
