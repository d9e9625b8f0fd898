/*
 * Reads table metadata for bulk operations by running a query that returns no rows and reading the
 * reader's schema table. GetTable resolves the operation's MappedName through GetTableByName,
 * which quotes names, can skip already cached ones, loads columns through LoadTables, fills the
 * column dictionaries and stores each table in the shared InformationSchemaManager.TableCache.
 * Cache keys combine this type's name with the connection's DataSource and Database, so building a
 * key opens a ConnectionStringSetup. The class also supplies identifier quoting, which
 * ProviderCompatibility can switch off, and installs ArrayCommandWriter and DefaultBulkRunner as
 * its writer and runner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

internal class SchemaProvider : OracleSchemaReader {
    /// <summary>
    /// Logs before and after opening the reader when timing is on; a DbException is logged and
    /// rethrown with no retry, and the open reader is returned for the caller to dispose.
    /// </summary>
    public override DbDataReader ExecuteTrackedReader(DbCommand command, CommandBehavior behavior, BulkOperation bulkOperation, int timeout = 0) {
        try {
            if (bulkOperation.IsSqlTimingEnabled()) {
                bulkOperation.LogExecutingCommand(command);
            }

            DbDataReader reader = command.ExecuteReader(behavior);

            if (bulkOperation.IsSqlTimingEnabled()) {
                bulkOperation.LogExecutedCommand(command, "SqlDataReader");
            }
            return reader;
        } catch (DbException ex) {
            if (bulkOperation.IsSqlTimingEnabled()) {
                bulkOperation.LogFailedCommand(ex);
            }
            throw;
        }
    }

    public SchemaProvider() {
        recordWriter = new ArrayCommandWriter();
        recordReader = new DefaultBulkRunner();
    }

    internal override string GetCacheKey(string name) {
        // A fresh connection setup is opened only to read DataSource and Database; for example,
        // name ORDERS with DataSource DB1 and Database APP gives this type's full name followed by
        // ";DB1.APP.\"ORDERS\"".
        using (ConnectionStringSetup connectionSetup = new ConnectionStringSetup(Operation)) {
            DbConnection oConnection = connectionSetup.Connection;
            return this.GetType().FullName + ";" + oConnection.DataSource + "." + oConnection.Database + "." + this.ToSubsetTableName(name);
        }
    }

    internal override string ToSubsetTableName(string name) {
        // With quoting disabled, the name is returned unchanged, so cache keys and SQL use the raw
        // name.
        if (ProviderCompatibility.ResolveDisableQuoting()) return name;
        // A name that already starts with a quote is returned as is, which keeps repeated calls on
        // a quoted name stable.
        if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "\"")) return name;
        // A dotted name is quoted part by part, so hr.emp becomes "hr"."emp".
        if (name.Contains(".")) {
            string schema = name.Split('.')[0];
            string table = name.Split('.')[1];
            return "\"" + schema + "\".\"" + table + "\"";
        }
        return "\"" + name + "\"";
    }

    internal override string QuoteName(string columnName) {
        if (ProviderCompatibility.ResolveDisableQuoting()) {
            return columnName;
        }
        return "\"" + columnName + "\"";
    }

    internal GarbeNia.Internal.InformationSchema.Table GetTableByName(bool onlyOnce, params string[] fieldNameList) {
        // Names are quoted before the cache check, because cache keys are built from quoted names.
        fieldNameList = fieldNameList.Select(i => ToSubsetTableName(i)).ToArray();
        if (onlyOnce) fieldNameList = fieldNameList.Where(IsNotCached).ToArray();
        // Returns null when no names remain, including when onlyOnce filtered out every cached
        // one.
        if (!fieldNameList.Any()) {
            return null;
        }
        Dictionary<string, GarbeNia.Internal.InformationSchema.Table> dataReaderSchema = new Dictionary<string, GarbeNia.Internal.InformationSchema.Table>();
        using (var connectionSetup = new ConnectionStringSetup(Operation)) {
            List<GarbeNia.Internal.InformationSchema.Table> tableList = LoadTables(connectionSetup, fieldNameList);
            // Tables are keyed by their quoted name; if the same name appears twice in the list,
            // ToDictionary throws ArgumentException.
            dataReaderSchema = tableList.ToDictionary(i => i.Name);
        }

        foreach (var pair in dataReaderSchema) {
            GarbeNia.Internal.InformationSchema.Table table = pair.Value;
            foreach (var column in table.Columns) {
                table.ColumnsDictionary.Add(column.Name, column);
                // A column whose name already has an entry in ColumnsDictionaryInsensitive is
                // listed in DuplicateColumnNames, and the first column under that key stays in
                // that dictionary.
                if (table.ColumnsDictionaryInsensitive.ContainsKey(column.Name)) {
                    table.DuplicateColumnNames.Add(column.Name);
                } else {
                    table.ColumnsDictionaryInsensitive.Add(column.Name, column);
                }
            }
            // Each table is added to, or replaces its entry in, the shared cache unless the
            // operation disables the information schema cache.
            if (!Operation.DisableInformationSchemaCache) {
                string key = GetCacheKey(table.Name);
                GarbeNia.InformationSchemaManager.TableCache.AddOrUpdate(key, table, (i, s) => table);
            }
        }

        // Only the first dictionary entry is returned, although every loaded table was cached
        // above.
        var result = dataReaderSchema.First();
        return result.Value;
    }

    internal List<GarbeNia.Internal.InformationSchema.Table> LoadTables(ConnectionStringSetup internalAdapter, params string[] fieldNameList) {
        List<GarbeNia.Internal.InformationSchema.Table> tableList = new List<GarbeNia.Internal.InformationSchema.Table>();

        for (int tableIndex = 0; tableIndex < fieldNameList.Length; tableIndex++) {
            string fieldName = fieldNameList[tableIndex];
            // The condition 1 = 0 returns no rows, so the query yields only column metadata; the
            // name is inserted into the SQL text exactly as passed.
            string commandText = string.Format("SELECT * FROM {0} WHERE 1 = 0", fieldName);

            using (var command = internalAdapter.Connection.CreateCommand()) {
                command.Transaction = Operation.Transaction;
                command.CommandText = commandText;

                // KeyInfo asks the reader to include key details in the schema table, which feeds
                // IsKey below.
                using (var dataReader = this.ExecuteTrackedReader(command, System.Data.CommandBehavior.KeyInfo, Operation, 0)) {
                    // Every result set produces its own Table entry carrying the same input name.
                    do {
                        var dataTableSchema = CoreExtensions.GetSchemaTable_Core(dataReader);

                        var table = new GarbeNia.Internal.InformationSchema.Table {
                            Name = fieldName
                        };
                        tableList.Add(table);

                        foreach (DataRow dataRow in dataTableSchema.Rows) {
                            // clrTypeName is "COL_" plus the ordinal, so ordinal 3 gives "COL_3";
                            // IsIdentity is true for IdentityType values 1, 2 or 3.
                            var column = new GarbeNia.Internal.InformationSchema.Column {
                                clrTypeName = "COL_" + System.Convert.ToInt32(dataRow["ColumnOrdinal"]).ToString(),
                                EscapedName = "\"" + dataRow["ColumnName"] + "\"",
                                Name = dataRow["ColumnName"].ToString(),
                                Ordinal = System.Convert.ToInt32(dataRow["ColumnOrdinal"]),
                                Size = System.Convert.ToInt32(dataRow["ColumnSize"]),
                                IsPrimaryKey = System.Convert.ToBoolean(dataRow["IsKey"]),
                                IsIdentity = System.Convert.ToInt32(dataRow["IdentityType"]) == 3 || System.Convert.ToInt32(dataRow["IdentityType"]) == 2 || System.Convert.ToInt32(dataRow["IdentityType"]) == 1,
                                DbType = (int) dataRow["ProviderType"]
                            };
                            // DBNull precision or scale is stored on the column as 0.
                            int? precision = dataRow["NumericPrecision"] != DBNull.Value ? System.Convert.ToInt32(dataRow["NumericPrecision"]) : null;
                            int? scale = dataRow["NumericScale"] != DBNull.Value ? System.Convert.ToInt32(dataRow["NumericScale"]) : null;
                            string dataType = dataRow["TypeName"].ToString();
                            column.Precision = precision != null ? precision.Value : 0;
                            column.Scale = scale != null ? scale.Value : 0;

                            // For these TypeName values, DbType is replaced with a fixed code; any
                            // other type keeps the ProviderType value read above.
                            if (dataType == "NUMBER") {
                                column.DbType = 19;
                            } else if (dataType == "BLOB") {
                                column.DbType = 3;
                            } else if (dataType == "NCLOB") {
                                column.DbType = 17;
                            } else if (dataType == "TIMESTAMP") {
                                column.DbType = 25;
                            } else if (dataType == "BINARY_DOUBLE") {
                                column.DbType = 9;
                            } else if (dataType == "BINARY_FLOAT") {
                                column.DbType = 10;
                            } else if (dataType == "RAW") {
                                column.DbType = 22;
                            }

                            // If several columns are marked as identity, IdentityColumn ends up
                            // holding the last one read.
                            if (column.IsIdentity) {
                                table.IdentityColumn = column;
                            }

                            if (column.IsPrimaryKey) {
                                table.PrimaryKeys.Add(column);
                            }

                            table.Columns.Add(column);
                        }

                        // Runs once per table, after all of that table's schema rows have been
                        // added.
                        this.AddRowScnColumn(table);

                    } while (dataReader.NextResult());
                }
            }
        }
        return tableList;
    }

    internal override GarbeNia.Internal.InformationSchema.Table GetTable() {
        // Passes onlyOnce as false, so the table is always reloaded and its cache entry refreshed.
        return GetTableByName(false, Operation.Context.MappedName);
    }

    private bool IsNotCached(string name) {
        // Each check builds a cache key, which opens a connection setup for every name tested.
        return !GarbeNia.InformationSchemaManager.TableCache.ContainsKey(GetCacheKey(name));
    }
}
