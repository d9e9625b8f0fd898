/*
 * Reads column metadata for Oracle tables and caches it for bulk operations, while planning and
 * running the bulk actions is handed to a planner and an executor object. For each normalized
 * table name it runs a zero-row SELECT with KeyInfo behavior, turns each schema-table row into a
 * Column with an Oracle type name, and appends an ORA_ROWSCN column when absent. LoadTables then
 * indexes columns by name and stores each table in InformationSchemaManager.Current. The cache key
 * is built from the provider type, the connection's DataSource and Database, and the quoted table
 * name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class OracleSchemaProvider : BulkTableProvider
{
    /// <summary>
    /// These values are compared with the integer ProviderType of each schema-table row, so they
    /// must match the codes the provider reports; a code not listed here leaves the column's
    /// DataTypeName unset.
    /// </summary>
    private enum OracleDbType
    {
        BFile = 101,
        Blob = 102,
        Byte = 103,
        Char = 104,
        Clob = 105,
        Date = 106,
        Decimal = 107,
        Long = 109,
        LongRaw = 110,
        Int16 = 111,
        Int32 = 112,
        Int64 = 113,
        IntervalDS = 114,
        IntervalYM = 115,
        NClob = 116,
        NChar = 117,
        NVarchar2 = 119,
        Raw = 120,
        TimeStamp = 123,
        Varchar2 = 126,
        BinaryDouble = 132,
        BinaryFloat = 133
    }

    /// <summary>
    /// The same instance is exposed through Executor and used by RunActions, so both see one
    /// executor.
    /// </summary>
    internal OracleBulkOperationProvider2 ActionExecutor = new OracleBulkOperationProvider2();
    internal BulkOperationExecutor4 ActionPlanner = new BulkOperationExecutor4();

    internal override BulkOperationExecutor2 Executor
    {
        get { return ActionExecutor; }
    }

    internal override List<OperationContext> PlanActions()
    {
        return ActionPlanner.Execute(Operation);
    }

    internal override void RunActions(List<OperationContext> actions)
    {
        ActionExecutor.Execute(actions);
    }

    internal override void Prepare()
    {
    }

    /// <summary>
    /// Logging before and after the call happens only when ShouldUseStopwatchTiming returns true.
    /// The reader is returned open, and the caller must dispose it, as ReadTableSchemas does with
    /// its using declaration.
    /// </summary>
    public virtual DbDataReader ExecuteDataReader(DbCommand command, CommandBehavior behavior, BulkOperation bulkOperation, int retryCount = 0)
    {
        if (bulkOperation.ShouldUseStopwatchTiming())
        {
            bulkOperation.Log_AddLogExecutingSqlCommand(command);
        }

        var reader = command.ExecuteReader(behavior);

        if (bulkOperation.ShouldUseStopwatchTiming())
        {
            bulkOperation.Log_AddLogExecutedSqlCommand(command, "SqlDataReader");
        }

        return reader;
    }

    /// <summary>
    /// The whole name becomes one quoted identifier, even a dotted one: HR.EMP becomes "HR.EMP",
    /// unlike QuoteQualifiedName.
    /// </summary>
    internal override string QualifyName(string name)
    {
        return "\"" + name + "\"";
    }

    internal override string NormalizeName(string name)
    {
        return QuoteQualifiedName(name);
    }

    /// <summary>
    /// A name already starting with a quote is returned unchanged. A dotted name is split and each
    /// part quoted: HR.EMP becomes "HR"."EMP". Only the first two parts are used, so A.B.C gives
    /// "A"."B". Letter case is kept as written.
    /// </summary>
    internal static string QuoteQualifiedName(string name)
    {
        if (name.StartsWith_InvariantCulture_Core("\""))
        {
            return name;
        }

        if (name.Contains("."))
        {
            var schemaName = name.Split('.')[0];
            var tableName = name.Split('.')[1];
            return "\"" + schemaName + "\".\"" + tableName + "\"";
        }

        return "\"" + name + "\"";
    }

    internal override Table GetInformationSchemaTable()
    {
        return LoadTables(false, Operation.context.DestinationTableName);
    }

    /// <summary>
    /// All quotes are stripped before splitting, so "HR"."EMP" and HR.EMP both give EMP, and a name
    /// without a dot is returned bare.
    /// </summary>
    internal string ExtractTableName(string name)
    {
        name = name.Replace("\"", "");
        if (!name.Contains("."))
        {
            return name;
        }

        return name.Split('.')[1];
    }

    internal override string GetSchemaCacheKey()
    {
        return BuildTableCacheKey(Operation.context.DestinationTableName);
    }

    /// <summary>
    /// Each call creates a DefaultConnectionOpener only to read DataSource and Database, and
    /// disposes it once the key is built. Because the name is normalized, HR.EMP and "HR"."EMP"
    /// share a key, while hr.emp gets a different one.
    /// </summary>
    internal virtual string BuildTableCacheKey(string tableName)
    {
        using (var connection = new DefaultConnectionOpener(Operation))
        {
            var dbConnection = connection.Connection;
            return		GetType().FullName + ";"
                + dbConnection.DataSource + "."
                + dbConnection.Database + "."
                + NormalizeName(tableName);
        }
    }

    /// <summary>
    /// The schema is trimmed and quoted unless it already starts with a quote; the table name is
    /// appended untouched, so " HR " and EMP give "HR".EMP.
    /// </summary>
    internal override string BuildSubsetName(string schemaName, string tableName)
    {
        schemaName = schemaName.Trim();
        return
            (schemaName.StartsWith_InvariantCulture_Core("\"")
                ? schemaName
                : "\"" + schemaName + "\"") + "." + tableName;
    }

    /// <summary>
    /// The column is added only if no column has exactly this name. Its ordinal of int.MaxValue - 1
    /// sorts it after every real column.
    /// </summary>
    public void AddRowScnColumn(Table table)
    {
        const string missingColumn = "ORA_ROWSCN";
        if (table.Columns.All(x => x.Name != missingColumn))
        {
            table.Columns.Add(new Column
            {
                guid = "COL_" + missingColumn,
                EscapedName = "\"" + missingColumn + "\"",
                Name = missingColumn,
                Ordinal = int.MaxValue - 1,
                DbType = (int)OracleDbType.Int64
            });
        }
    }

    /// <summary>
    /// Returns the table built for the first entry of the result dictionary.
    /// GetInformationSchemaTable passes a single name, so that table is the one loaded.
    /// </summary>
    internal Table LoadTables(bool refreshCache, params string[] tableNames)
    {
        // Make sure that tables are all properly escaped
        tableNames = tableNames
            .Select(NormalizeName)
            .ToArray();

        // With refreshCache set, names whose cache key is already present are dropped, so only
        // uncached tables are read.
        if (refreshCache)
            tableNames = tableNames.Where(HasNotBeenCached).ToArray();

        // Null is returned when no names were given or every name was already cached.
        if (tableNames.Length == 0)
            return null;

        var result = new Dictionary<string, Table>();

        using (var connection = new DefaultConnectionOpener(Operation))
        {
            var tables = ReadTableSchemas(connection, tableNames);
            // ToDictionary throws if two loaded tables share a Name, for example when the same
            // table is passed twice.
            result = tables.ToDictionary(x => x.Name);
        }

        foreach (var table in result)
        {
            foreach (var column in table.Value.Columns)
            {
                table.Value.ColumnsByName.Add(column.Name, column);
                // When two columns share a name, the first one stays in ColumnsByNameIgnoreCase and
                // the name is recorded as a duplicate. ColumnsByName.Add above throws on a
                // duplicate name before this point is reached.
                if (table.Value.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    table.Value.DuplicateColumnNames.Add(column.Name);
                }
                else
                {
                    table.Value.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            // AddOrUpdate replaces any existing entry, so a reload overwrites the cached table.
            // The name is already quoted, so BuildTableCacheKey leaves it as is.
            if (!Operation.DisableInformationSchemaCache)
            {
                var key = BuildTableCacheKey(table.Value.Name);
                InformationSchemaManager.Current.AddOrUpdate(key, table.Value, (_, _) => table.Value);
            }
        }

        return result.First().Value;
    }

    /// <summary>
    /// The WHERE 1 = 0 query returns no rows but still exposes column metadata. KeyInfo is what
    /// fills the IsKey values used for primary keys. The command runs inside Operation.Transaction,
    /// so it works on a connection holding an open transaction.
    /// </summary>
    internal List<Table> ReadTableSchemas(DefaultConnectionOpener wrapperDbConnection, params string[] tableNames)
    {
        var result = new List<Table>();

        for (var i = 0; i < tableNames.Length; i++)
        {
            var tableName = tableNames[i];
            var sql = $"SELECT * FROM {tableName} WHERE 1 = 0";
            using var command = wrapperDbConnection.Connection.CreateCommand();
            command.Transaction = Operation.Transaction;
            command.CommandText = sql;

            using var reader = ExecuteDataReader(command, CommandBehavior.KeyInfo, Operation);
            // Each result set of the reader adds its own Table under the same name, so a single
            // SELECT normally yields exactly one table per name.
            do
            {
                var schemaTable = reader.GetSchemaTable_Core();

                var table = new Table { Name = tableName };
                result.Add(table);

                foreach (DataRow row in schemaTable.Rows)
                {
                    // The guid comes from the ordinal, so the column at ordinal 3 gets COL_3. The
                    // (int) cast on ProviderType requires that value to be a boxed int, or it
                    // throws.
                    var column = new Column
                    {
                        guid = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]),
                        EscapedName = "\"" + row["ColumnName"] + "\"",
                        Name = row["ColumnName"].ToString(),
                        Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                        Size = Convert.ToInt32(row["ColumnSize"]),
                        IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                        IsIdentity = Convert.ToBoolean(row["IsIdentity"]),
                        DbType = (int)row["ProviderType"]
                    };

                    var oracleType = (int)row["ProviderType"];
                    var size = Convert.ToInt32(row["ColumnSize"]);

                    // DBNull becomes null, which decides the NUMBER branch below and what the
                    // interval and timestamp names show.
                    var precision = (row["NumericPrecision"] != DBNull.Value) ? (int?)Convert.ToInt32(row["NumericPrecision"]) : null;
                    var scale = (row["NumericScale"] != DBNull.Value) ? (int?)Convert.ToInt32(row["NumericScale"]) : null;

                    if (oracleType == (int)OracleDbType.BFile)
                    {
                        column.DataTypeName = "BFILE";
                    }
                    else if (oracleType == (int)OracleDbType.Blob)
                    {
                        column.DataTypeName = "BLOB";
                    }
                    else if (oracleType == (int)OracleDbType.Byte)
                    {
                        column.DataTypeName = "BYTE";
                    }
                    else if (oracleType == (int)OracleDbType.Char)
                    {
                        column.DataTypeName = "CHAR(" + size + ")";
                    }
                    else if (oracleType == (int)OracleDbType.Clob)
                    {
                        column.DataTypeName = "CLOB";
                    }
                    else if (oracleType == (int)OracleDbType.Date)
                    {
                        column.DataTypeName = "DATE";
                    }
                    else if (oracleType == (int)OracleDbType.Decimal ||
                        oracleType == (int)OracleDbType.Int16 ||
                        oracleType == (int)OracleDbType.Int32 ||
                        oracleType == (int)OracleDbType.Int64)
                    {
                        // Bare NUMBER is chosen when precision is missing and scale is 0 or
                        // missing, and also for precision 38 with scale 127. Otherwise both values
                        // are written out, so precision 10 and scale 2 give NUMBER(10,2).
                        if (!precision.HasValue && scale == 0)
                        {
                            column.DataTypeName = "NUMBER";
                        }
                        else if (!precision.HasValue && !scale.HasValue)
                        {
                            column.DataTypeName = "NUMBER";
                        }
                        else if (precision == 38 && scale == 127)
                        {
                            column.DataTypeName = "NUMBER";
                        }
                        else
                        {
                            column.DataTypeName = "NUMBER(" + precision + "," + scale + ")";
                        }
                    }
                    else if (oracleType == (int)OracleDbType.Long)
                    {
                        column.DataTypeName = "LONG";
                    }
                    else if (oracleType == (int)OracleDbType.LongRaw)
                    {
                        column.DataTypeName = "LONGRAW";
                    }
                    else if (oracleType == (int)OracleDbType.IntervalDS)
                    {
                        // Precision and scale fill the two parts, so 2 and 6 give INTERVAL DAY(2)
                        // TO SECOND(6).
                        column.DataTypeName = $"INTERVAL DAY({precision}) TO SECOND({scale})";
                    }
                    else if (oracleType == (int)OracleDbType.IntervalYM)
                    {
                        column.DataTypeName = $"INTERVAL YEAR({precision}) TO MONTH";
                    }
                    else if (oracleType == (int)OracleDbType.NClob)
                    {
                        column.DataTypeName = "NCLOB";
                    }
                    else if (oracleType == (int)OracleDbType.NChar)
                    {
                        column.DataTypeName = "NCHAR(" + size + ")";
                    }
                    else if (oracleType == (int)OracleDbType.NVarchar2)
                    {
                        column.DataTypeName = "NVARCHAR2(" + size + ")";
                    }
                    else if (oracleType == (int)OracleDbType.Raw)
                    {
                        column.DataTypeName = "RAW(" + size + ")";
                    }
                    else if (oracleType == (int)OracleDbType.TimeStamp)
                    {
                        // The fractional-seconds digits come from NumericScale, so a scale of 6
                        // gives TIMESTAMP(6).
                        column.DataTypeName = "TIMESTAMP(" + scale + ")";
                    }
                    else if (oracleType == (int)OracleDbType.Varchar2)
                    {
                        column.DataTypeName = "VARCHAR2(" + size + ")";
                    }
                    else if (oracleType == (int)OracleDbType.BinaryDouble)
                    {
                        column.DataTypeName = "BINARY_DOUBLE";
                    }
                    else if (oracleType == (int)OracleDbType.BinaryFloat)
                    {
                        column.DataTypeName = "BINARY_FLOAT";
                    }


                    // To load identity column once detected.
                    if (column.IsIdentity)
                    {
                        // If several columns report identity, each overwrites the last, so the
                        // final one is kept.
                        table.IdentityColumn = column;
                    }

                    // To load PrimaryKeys only.
                    if (column.IsPrimaryKey)
                    {
                        // Every key column is added in schema order, so a composite key keeps its
                        // column order.
                        table.PrimaryKeys.Add(column);
                    }

                    // Columns are stored in schema-table row order; LoadTables later builds its
                    // name lookups from this list.
                    table.Columns.Add(column);
                }

                // This runs after the real columns are added, so a real ORA_ROWSCN column returned
                // by the query stops a second one from being appended.
                AddRowScnColumn(table);
            }
            while (reader.NextResult());
        }
        return result;
    }

    /// <summary>
    /// Builds the same key that LoadTables stores under, so a table cached with its cache enabled
    /// is found here. Each check creates a DefaultConnectionOpener through BuildTableCacheKey.
    /// </summary>
    private bool HasNotBeenCached(string tableName)
    {
        var key = BuildTableCacheKey(tableName);
        return !InformationSchemaManager.Current.ContainsKey(key);
    }
}
