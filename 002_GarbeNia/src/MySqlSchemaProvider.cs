/*
 * Reads a MySQL table's column layout into a Table with its columns, primary keys, identity column
 * and name lookups, and supplies backtick quoting for names used in generated SQL.
 * GetInformationSchemaTable opens a connection through Operation and hands it to LoadColumns. On
 * that path LoadColumns queries INFORMATION_SCHEMA.COLUMNS using the schema and table split from
 * the destination name, and maps each data type string to an integer code through TypeCodes.
 * Planning and running bulk actions are delegated to two fields: PlanActions passes Operation to
 * ActionPlanner, and RunActions passes the resulting list to EntityWriter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class MySqlSchemaProvider : BulkTableProvider
{
    /// <summary>
    /// Maps lowercase type names to the integer codes returned by GetMySqlTypeCode; several names
    /// share a code, so "int", "int32" and "mediumint" all give 3. The field is public and static,
    /// so every instance reads the same dictionary.
    /// </summary>
    public static Dictionary<string, int> TypeCodes = new Dictionary<string, int>
    {
        { "decimal", 0 }, { "byte", 1 }, { "int16", 2 },
        { "smallint", 2 }, { "tinyint", 2 }, { "int32", 3 },
        { "int", 3 }, { "mediumint", 3 }, { "float", 4 },
        { "double", 5 }, { "timestamp", 7 }, { "int64", 8 },
        { "bigint", 8 }, { "int24", 9 }, { "date", 10 }, { "time", 11 },
        { "datetime", 12 }, { "year", 13 }, { "newdate", 14 }, { "varstring", 15 },
        { "bit", 16 }, { "json", 245 }, { "newdecimal", 246 }, { "enum", 247 }, { "set", 248 }, { "tinyblob", 249 },
        { "mediumblob", 250 }, { "longblob", 251 }, { "blob", 252 }, { "varchar", 253 },
        { "string", 254 }, { "char", 254 }, { "geometry", 255 }, { "ubyte", 501 },
        { "uint16", 502 }, { "uint32", 503 }, { "uint64", 508 },
        { "uint24", 509 }, { "binary", 600 }, { "varbinary", 601 },
        { "tinytext", 749 }, { "mediumtext", 750 }, { "longtext", 751 }, { "text", 752 }, { "guid", 800 }
    };

    /// <summary>
    /// The same EntityWriter instance is returned by Executor and used by RunActions.
    /// </summary>
    internal MySqlBulkProcessor EntityWriter = new MySqlBulkProcessor();
    internal MappingBulkExecutor ActionPlanner = new MappingBulkExecutor();

    /// <summary>
    /// Wraps the name in backticks exactly as given; unlike NormalizeName it neither checks for an
    /// existing backtick nor splits on a dot.
    /// </summary>
    internal override string QualifyName(string name)
    {
        return "`" + name + "`";
    }

    internal override string NormalizeName(string columnName)
    {
        // A name that already starts with a backtick is treated as quoted and returned unchanged,
        // so calling this twice does not double-quote.
        if (CoreExtensions.StartsWith_InvariantCulture_Core(columnName, "`")) return columnName;
        // A dotted name is split and each part is quoted separately, so "db.orders" becomes
        // "`db`.`orders`". With DisableDotCheckForEscapeTableName set, the whole name becomes a
        // single identifier, "`db.orders`".
        if (columnName.Contains(".") && !Operation.DisableDotCheckForEscapeTableName)
        {
            string first = columnName.Split(new[] { '.' })[0];
            string second = columnName.Split(new[] { '.' })[1];

            return "`" + first + "`" + "." + "`" + second + "`";
        }
        return "`" + columnName + "`";
    }

    public static int GetMySqlTypeCode(string name)
    {
        // Lowercasing with the invariant culture makes the lookup ignore case whatever the
        // thread's culture, so "BIGINT" resolves to 8.
        name = name.ToLower(System.Globalization.CultureInfo.InvariantCulture);
        // An unknown name throws instead of returning a default, so a single unsupported column
        // type fails the whole schema load.
        if (TypeCodes.ContainsKey(name))
            return TypeCodes[name];
        else
            throw new Exception(string.Format(ExceptionMessage.Type_NotSupported, name, "MySQL"));
    }

    internal override Table GetInformationSchemaTable()
    {
        Table table = new Table { Name = Operation.context.DestinationTableName };

        // The connection is disposed when this block ends, which is after LoadColumns has filled
        // table.
        using (ProviderConnectionOpener manager = new ProviderConnectionOpener(Operation))
        {
            // Fixed to false, so this path always reads from INFORMATION_SCHEMA rather than the
            // reader's schema table.
            bool useSchemaTable = false;
            LoadColumns(manager, table, useSchemaTable);
        }

        return table;
    }

    internal void LoadColumns(DisposableConnectionBase manager, Table table, bool useSchemaTable)
    {
        // Schema-table path: a query limited to zero rows, run with KeyInfo behavior, still
        // returns column metadata. Each Column's size, key flag, identity flag, nullability and
        // provider type are read straight from that metadata.
        if (useSchemaTable)
        {
            using (var command = manager.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = "SELECT * FROM " + Operation.context.DestinationTableName + " LIMIT 0";

                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                using (var tableSchema = reader.GetSchemaTable_Core())
                {
                    foreach (DataRow row in tableSchema.Rows)
                    {
                        var column = new Column
                        {
                            EscapedName = "`" + row["ColumnName"] + "`",
                            Name = row["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                            Size = Convert.ToInt32(row["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                            IsIdentity = Convert.ToBoolean(row["IsAutoIncrement"]),
                            DbType = (int)row["ProviderType"],
                            IsNullable = Convert.ToBoolean(row["AllowDBNull"]),
                        };

                        // If more than one column reports auto-increment, the last one read
                        // becomes IdentityColumn.
                        if (column.IsIdentity) table.IdentityColumn = column;
                        if (column.IsPrimaryKey) table.PrimaryKeys.Add(column);

                        table.Columns.Add(column);
                    }
                }
            }
        }
        else
        {
            using (var command = manager.Connection.CreateCommand())
            {
                string sql = @"
SELECT 
table_schema as BaseSchemaName,
table_name as BaseTableName,
column_name as ColumnName,
DATA_TYPE as DataType,
Ordinal_Position as Ordinal,
Column_Key as IsKey,
Extra as IsIdentity,
NUMERIC_PRECISION,
NUMERIC_SCALE,
IS_NULLABLE as AllowDBNull
FROM
INFORMATION_SCHEMA.COLUMNS
WHERE table_schema = @schemaName
AND table_name = @tableName
";
                string tableName;
                string schemaName;
                // Splitting the destination name gives the schema and table. Backticks are
                // stripped because the WHERE clause compares plain strings, so "`shop`.`orders`"
                // gives schema "shop" and table "orders". A name with no dot uses the connection's
                // current database as the schema.
                string[] splits = Operation.context.DestinationTableName.Split('.');
                if (splits.Length == 2)
                {
                    tableName = splits[1].Replace("`", "");
                    schemaName = splits[0].Replace("`", "");
                }
                else
                {
                    tableName = Operation.context.DestinationTableName.Replace("`", "");
                    schemaName = manager.Connection.Database.Replace("`", "");
                }
                command.CommandText = sql;

                // The table and schema names are sent as command parameters, not concatenated into
                // the SQL text.
                var tableParameter = command.CreateParameter();
                tableParameter.ParameterName = "@tableName";
                tableParameter.Value = tableName;
                command.Parameters.Add(tableParameter);

                var schemaParameter = command.CreateParameter();
                schemaParameter.ParameterName = "@schemaName";
                schemaParameter.Value = schemaName;
                command.Parameters.Add(schemaParameter);

                command.Transaction = Operation.Transaction;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string cName = reader.GetString(reader.GetOrdinal("ColumnName"));
                        int ordinal = reader.GetInt32(reader.GetOrdinal("Ordinal"));
                        // COLUMN_KEY, EXTRA and IS_NULLABLE come back as text, so each flag is set
                        // only when the whole value exactly matches "PRI", "auto_increment" or
                        // "YES".
                        bool isPrimaryKey = reader.GetString(reader.GetOrdinal("IsKey")) == "PRI";
                        bool isIdentity = reader.GetString(reader.GetOrdinal("IsIdentity")) == "auto_increment";
                        string dataType = reader.GetString(reader.GetOrdinal("DataType"));
                        bool isNullable = reader.GetString(reader.GetOrdinal("AllowDBNull")) == "YES";
                        var ordinalPrecision = reader.GetOrdinal("NUMERIC_PRECISION");
                        var ordinalScale = reader.GetOrdinal("NUMERIC_SCALE");
                        // NUMERIC_PRECISION and NUMERIC_SCALE are null for non-numeric columns
                        // such as varchar; those columns get 0.
                        var precision = reader.IsDBNull(ordinalPrecision) ? 0 : reader.GetInt32(ordinalPrecision);
                        var scale = reader.IsDBNull(ordinalScale) ? 0 : reader.GetInt32(ordinalScale);

                        // DbType comes from GetMySqlTypeCode, so a DATA_TYPE missing from
                        // TypeCodes throws here while the reader is still open.
                        var column = new Column
                        {
                            EscapedName = "`" + cName + "`",
                            Name = cName,
                            Ordinal = ordinal,
                            IsPrimaryKey = isPrimaryKey,
                            IsIdentity = isIdentity,
                            DbType = GetMySqlTypeCode(dataType),
                            Precision = precision,
                            Scale = scale,
                            IsNullable = isNullable
                        };

                        if (column.IsIdentity) table.IdentityColumn = column;
                        if (column.IsPrimaryKey) table.PrimaryKeys.Add(column);

                        table.Columns.Add(column);
                    }
                }
            }
        }

        // The case-sensitive dictionary throws on an exact duplicate name. Names that differ only
        // by case are kept once in the insensitive map, and each later one is recorded in
        // DuplicateColumnNames.
        foreach (var item in table.Columns)
        {
            table.ColumnsByName.Add(item.Name, item);

            if (table.ColumnsByNameIgnoreCase.ContainsKey(item.Name))
                table.DuplicateColumnNames.Add(item.Name);
            else
                table.ColumnsByNameIgnoreCase.Add(item.Name, item);
        }
    }

    /// <summary>
    /// This returns a cache key of type name, server, database and table. Two
    /// servers holding the same table name therefore get distinct keys.
    /// </summary>
    internal override string GetSchemaCacheKey()
    {
        // A connection is opened only to read DataSource and Database for the key, and it is
        // disposed before the key is returned.
        string? cacheKey;
        using (var manager = new ProviderConnectionOpener(Operation))
        {
            DbConnection c = manager.Connection;
            cacheKey = GetType().FullName + ";" + c.DataSource + "." + c.Database + "." + Operation.context.DestinationTableName;
        }
        return cacheKey;
    }

    /// <summary>
    /// This provider needs no preparation step, so the body is empty.
    /// </summary>
    internal override void Prepare()
    {
    }

    internal override BulkOperationExecutor2 Executor { get { return EntityWriter; } }

    /// <summary>
    /// Returns the list of per-action contexts that RunActions takes as its input.
    /// </summary>
    internal override List<OperationContext> PlanActions()
    {
        return ActionPlanner.Execute(Operation);
    }
    internal override void RunActions(List<OperationContext> actions)
    {
        EntityWriter.Execute(actions);
    }
    /// <summary>
    /// schemaName is trimmed, then quoted unless it already starts with a backtick.
    /// destinationTableName is appended unchanged, so (" sales ", "orders") gives "`sales`.orders".
    /// </summary>
    internal override string BuildSubsetName(string schemaName, string destinationTableName)
    {
        schemaName = schemaName.Trim();
        return (CoreExtensions.StartsWith_InvariantCulture_Core(schemaName, "`") ? schemaName : "`" + schemaName + "`") + "." + destinationTableName;

    }
}
