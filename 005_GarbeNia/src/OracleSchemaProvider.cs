/*
 * Reads column metadata for Oracle tables and turns it into Table and Column objects, caching the
 * result per connection and table name. LoadTables normalizes names to quoted form, skips ones
 * already cached if asked, and runs ReadTableSchemas over one BackupConnectionInitializer.
 * ReadTableSchemas runs a query that returns no rows, maps each schema row to a Column with a type
 * declaration string, and appends an ORA_ROWSCN entry. LoadTables then fills the name lookups and
 * stores each Table under a key from BuildCacheKey. Other overrides hand planning to Planner and
 * writing to Writer.
 */
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

internal class OracleSchemaProvider : SubsetBulkOperation
{
    /// <summary>
    /// Logging happens before and after the call only when the operation needs a stopwatch, so a
    /// failing ExecuteReader skips the "executed" log. The index parameter is not read here.
    /// </summary>
    public virtual DbDataReader ExecuteReaderWithHooks(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int index = 0)
    {
        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutingCommand(command);

        var dr = command.ExecuteReader(commandBehavior);

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutedCommand(command, "SqlDataReader");

        return dr;
    }

    internal override string BuildSubsetName(string name)
    {
        // Wraps the name in double quotes with no check for quotes already present, so "EMP"
        // becomes "\"EMP\"".
        return '"' + name + '"';
    }
    internal override string GetSubsetName(string tableName)
    {
        return QuoteQualifiedIdentifier(tableName);
    }
    internal static string QuoteQualifiedIdentifier(string tableName)
    {
        // A name that already starts with a quote is returned unchanged, so GetSubsetName can be
        // applied again to its own output, as BuildCacheKey does with table names that LoadTables
        // has already quoted.
        if (tableName.StartsWith_InvariantCulture_Core("\"")) return tableName;
        if (tableName.Contains("."))
        {
            // Only the first two dot-separated parts are used, for example HR.EMP gives
            // "HR"."EMP".
            var schema = tableName.Split('.')[0];
            var table = tableName.Split('.')[1];
            return '\"' + schema + '\"' + '.' + '\"' + table + '\"';
        }
        return '\"' + tableName + '\"';
    }
    internal Table LoadTables(bool whereOnTableNames, params string[] tableNames)
    {
        // Names are quoted before the cache check so that NotInCache builds the same keys that are
        // stored below from table.Name.
        tableNames = tableNames.Select(GetSubsetName).ToArray();
        // Each NotInCache call runs BuildCacheKey, which opens its own BackupConnectionInitializer
        // per name.
        if (whereOnTableNames) tableNames = tableNames.Where(NotInCache).ToArray();
        // When every requested table is already cached and filtering is on, nothing is read and
        // null is returned instead of a Table.
        if (tableNames.Length == 0) return null;

        var result = new Dictionary<string, Table>();

        // One connection serves the schema reads for all names; the lookups below are filled after
        // it is disposed.
        using (var connection = new BackupConnectionInitializer(Operation))
        {
            var list = ReadTableSchemas(connection, tableNames);

            result = list.ToDictionary(x => x.Name);
        }

        // The ORA_ROWSCN column added in ReadTableSchemas is already in Columns here, so it is
        // indexed by name like the others.
        foreach (var kv in result)
        {
            var table = kv.Value;

            foreach (var columns in table.Columns)
            {
                table.ColumnsByName.Add(columns.Name, columns);
                // Names differing only by case go to CaseDuplicateNames rather than the case-insensitive
                // map, so the first such column wins there; ColumnsByName.Add throws on an exact
                // duplicate name.
                if (table.ColumnsByNameIgnoreCase.ContainsKey(columns.Name))
                    table.CaseDuplicateNames.Add(columns.Name);
                else
                    table.ColumnsByNameIgnoreCase.Add(columns.Name, columns);
            }

            // save in global cache
            if (!Operation.DisableInformationSchemaCache)
            {
                // The name is already quoted, so BuildCacheKey leaves it as is and the key matches
                // the one NotInCache checks.
                var key = BuildCacheKey(table.Name);
                // An existing entry for the key is replaced by the freshly read table.
                InformationSchemaManager.TableCache.AddOrUpdate(key, table, (name, t) => table);
            }
        }

        // Only one table is returned even when several names were loaded; the rest are reachable
        // only through the cache.
        return result.First().Value;
    }
    internal List<Table> ReadTableSchemas(BackupConnectionInitializer connection, params string[] tableNames)
    {
        var tables = new List<Table>();

        foreach (var tableName in tableNames)
        {
            using (var cmd = connection.Connection.CreateCommand())
            {
                // The command joins the operation's transaction, so the schema read runs on the
                // same transaction as the operation's other commands on that connection.
                cmd.Transaction = Operation.Transaction;

                // The WHERE 1 = 0 filter returns no rows but still gives the result schema;
                // KeyInfo asks the provider to fill key columns such as IsKey.
                cmd.CommandText = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);

                using (var reader = ExecuteReaderWithHooks(cmd, CommandBehavior.KeyInfo, Operation))
                {
                    do
                    {
                        // Each row of this schema describes one column of the result set.
                        var schema = reader.GetSchemaTable_Core();

                        // Every result set gets a Table named after the same tableName.
                        var table = new Table() { Name = tableName };

                        tables.Add(table);

                        foreach (DataRow row in schema.Rows)
                        {
                            var column = new Column()
                            {
                                Collation = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]),
                                EscapedName = '\"' + row["ColumnName"].ToString() + '\"',
                                Name = row["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                Size = Convert.ToInt32(row["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                IsIdentity = Convert.ToBoolean(row["IsIdentity"]),
                                DbType = (int)row["ProviderType"], // only the .net Oracle enum value
                            };

                            // Precision and scale stay null when the schema row holds DBNull,
                            // which the NUMBER branch below relies on.
                            var oracleDbType = (int)row["ProviderType"];
                            var size = Convert.ToInt32(row["ColumnSize"]);
                            var precision = row["NumericPrecision"] != DBNull.Value ? (int?)Convert.ToInt32(row["NumericPrecision"]) : null;
                            var scale = row["NumericScale"] != DBNull.Value ? (int?)Convert.ToInt32(row["NumericScale"]) : null;

                            // This chain builds ClientName, the column's type declaration text; a
                            // ProviderType matching none of the branches leaves ClientName unset.
                            // For example VarChar with size 50 gives "VARCHAR2(50)".
                            if (oracleDbType == OciDataType.BFILE)
                            {
                                column.ClientName = "BFILE";
                            }
                            else if (oracleDbType == OciDataType.BLOB)
                            {
                                column.ClientName = "BLOB";
                            }
                            else if (oracleDbType == OciDataType.BYTE)
                            {
                                column.ClientName = "BYTE";
                            }
                            else if (oracleDbType == OciDataType.CHAR)
                            {
                                column.ClientName = "CHAR(" + size + ")";
                            }
                            else if (oracleDbType == OciDataType.CLOB)
                            {
                                column.ClientName = "CLOB";
                            }
                            else if (oracleDbType == OciDataType.DATE)
                            {
                                column.ClientName = "DATE";
                            }
                            else if (oracleDbType == OciDataType.Decimal
                                || oracleDbType == OciDataType.Int32
                                || oracleDbType == OciDataType.Int16
                                || oracleDbType == OciDataType.Int64
                                )
                            {
                                // Precision 10 with scale 2 reaches the last branch and gives
                                // "NUMBER(10,2)"; the first three cases all produce a bare NUMBER.
                                if (precision == null && scale == 0)
                                    column.ClientName = "NUMBER";
                                else if (precision == null && scale == null)
                                    column.ClientName = "NUMBER";
                                else if (precision == 38 && scale == 127) // unconstraint number
                                    column.ClientName = "NUMBER";
                                else
                                    column.ClientName = "NUMBER(" + precision + "," + scale + ")";
                            }
                            else if (oracleDbType == OciDataType.IntervalDS)
                            {
                                column.ClientName = $"INTERVAL DAY({precision}) TO SECOND({scale})";
                            }
                            else if (oracleDbType == OciDataType.IntervalYM)
                            {
                                column.ClientName = $"INTERVAL YEAR({precision}) TO MONTH";
                            }
                            else if (oracleDbType == OciDataType.LONG)
                            {
                                column.ClientName = "LONG";
                            }
                            else if (oracleDbType == OciDataType.LongRaw)
                            {
                                column.ClientName = "LONGRAW";
                            }
                            else if (oracleDbType == OciDataType.NCHAR)
                            {
                                column.ClientName = "NCHAR(" + size + ")";
                            }
                            else if (oracleDbType == OciDataType.NCLOB)
                            {
                                column.ClientName = "NCLOB";
                            }
                            else if (oracleDbType == OciDataType.NVarChar)
                            {
                                column.ClientName = "NVARCHAR2(" + size + ")";
                            }
                            else if (oracleDbType == OciDataType.Raw)
                            {
                                column.ClientName = "RAW(" + size + ")";
                            }
                            else if (oracleDbType == OciDataType.TimeStamp)
                            {
                                // The scale value is used as the fractional-seconds digit count,
                                // so scale 6 gives "TIMESTAMP(6)".
                                column.ClientName = "TIMESTAMP(" + scale + ")";
                            }
                            else if (oracleDbType == OciDataType.VarChar)
                            {
                                column.ClientName = "VARCHAR2(" + size + ")";
                            }
                            else if (oracleDbType == OciDataType.BinaryDouble)
                            {
                                column.ClientName = "BINARY_DOUBLE";
                            }
                            else if (oracleDbType == OciDataType.BinaryFloat)
                            {
                                column.ClientName = "BINARY_FLOAT";
                            }

                            // If several columns report IsIdentity, the last one read is kept.
                            if (column.IsIdentity)
                                table.IdentityColumn = column;
                            if (column.IsPrimaryKey)
                                table.PrimaryKeys.Add(column);

                            table.Columns.Add(column);
                        }

                        // Added after each result set's real columns, so every Table produced here
                        // ends with ORA_ROWSCN unless a column of that name was read.
                        AddRowScnColumn(table);

                    } while (reader.NextResult());
                }
            }
        }

        return tables;
    }

    internal override Table GetInformationTable()
    {
        // Filtering is off, so this always reads from the database and refreshes the cache entry
        // rather than reusing it.
        return LoadTables(false, Operation.Context.DestinationTableName);
    }
    internal string GetUnqualifiedName(string tableName)
    {
        // Quotes are removed before splitting, so "HR"."EMP" and HR.EMP both give EMP; a name
        // without a dot is returned with only its quotes removed.
        tableName = tableName.Replace("\"", "");
        if (!tableName.Contains(".")) return tableName;
        return tableName.Split('.')[1];
    }
    internal override BulkOperationProcessor Dialect => Writer;
    internal override List<BulkOperationContext> GetSubsetItems()
    {
        return Planner.Execute(Operation);
    }
    internal override void SetSubsetItems(List<BulkOperationContext> bulkOperationErrors)
    {
        Writer.Execute(bulkOperationErrors);
    }
    internal override void Prepare()
    {
    }

    /// <summary>
    /// Returns the full cache key, not the bare table name, and opens a connection to build it.
    /// </summary>
    internal override string GetTableName()
    {
        return BuildCacheKey(Operation.Context.DestinationTableName);
    }

    /// <summary>
    /// The key combines this provider's type name, the connection's DataSource and Database, and
    /// the quoted table name, so the same table seen through different servers or databases gets
    /// separate cache entries.
    /// </summary>
    internal virtual string BuildCacheKey(string tableName)
    {
        using (var connection = new BackupConnectionInitializer(Operation))
        {
            var ce = connection.Connection;

            return GetType().FullName
                   + ";" + ce.DataSource
                   + "." + ce.Database
                   + "." + GetSubsetName(tableName)
                ;
        }
    }

    internal override string BuildSubsetQuery(string left, string right)
    {
        // Left is trimmed and quoted unless it already starts with a quote; right is appended as
        // given, so " t " and COL give "t".COL with quotes around t only.
        left = left.Trim();

        return (left.StartsWith_InvariantCulture_Core("\"") ? left : "\"" + left + "\"") + "." + right;
    }

    public void AddRowScnColumn(Table table)
    {
        const string ora_rowscn = "ORA_ROWSCN";
        // The match is exact and case-sensitive, so a read column named ORA_ROWSCN stops the extra
        // entry from being added.
        if (table.Columns.All(x => x.Name != ora_rowscn))
        {
            table.Columns.Add(new Column
            {
                Collation = "COL_" + ora_rowscn,
                EscapedName = '\"' + ora_rowscn + '\"',
                Name = ora_rowscn,
                Ordinal = int.MaxValue - 1,
                DbType = OciDataType.Int64,
            });
        }
    }

    /// <summary>
    /// The same instance serves both as Dialect and as the target of SetSubsetItems.
    /// </summary>
    internal OracleBulkProvider2 Writer = new OracleBulkProvider2();
    internal BulkOperationExecutor4 Planner = new BulkOperationExecutor4();

    private bool NotInCache(string tableName)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(tableName));
    }

    /// <summary>
    /// Codes compared with the reader's ProviderType value in ReadTableSchemas and used as DbType
    /// for the added ORA_ROWSCN column.
    /// </summary>
    private static class OciDataType
    {
        public const int BFILE = 101;
        public const int BLOB = 102;
        public const int BYTE = 103;
        public const int CHAR = 104;
        public const int CLOB = 105;
        public const int DATE = 106;
        public const int Decimal = 107;
        public const int LONG = 109;
        public const int LongRaw = 110;
        public const int Int16 = 111;
        public const int Int32 = 112;
        public const int Int64 = 113;
        public const int IntervalDS = 114;
        public const int IntervalYM = 115;
        public const int NCLOB = 116;
        public const int NCHAR = 117;
        public const int NVarChar = 119;
        public const int Raw = 120;
        public const int TimeStamp = 123;
        public const int VarChar = 126;
        public const int BinaryDouble = 132;
        public const int BinaryFloat = 133;
    }
}
