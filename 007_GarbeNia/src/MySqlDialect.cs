/*
 * Handles MySQL-specific work for a bulk operation: quoting identifiers with backticks, reading a
 * target table's column metadata into a Table, composing a name from the connection and target,
 * and passing row lists to a reader and a writer. GetSubsetTable opens a pooled connection and
 * hands it to PopulateColumns, which builds Column objects and then fills the table's name
 * lookups. CurrentOperation is shared by every method and supplies the target name, the
 * transaction and the dot-check flag. GetSubsetColumns and SetSubsetColumns only delegate to
 * ItemReader and ItemWriter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Supplies the MySQL behavior for the abstract members of SubsetOperationBase.
/// </summary>
internal class MySqlDialect : SubsetOperationBase
{
    #region Methods

    /// <summary>
    /// Wraps the value in backticks as given, so orders becomes `orders`.
    /// </summary>
    internal override string FormatSubsetValue(string value)
    {
        return "`" + value + "`";
    }

    /// <summary>
    /// A value that already starts with a backtick is returned unchanged. Otherwise, with the dot
    /// check enabled, sales.orders becomes `sales`.`orders`; with the check disabled it becomes
    /// `sales.orders`.
    /// </summary>
    internal override string UnwrapSubsetName(string value)
    {
        if (value.StartsWith_InvariantCulture_Core("`")) return value;

        var tableName = value;
        if (value.Contains(".") && !CurrentOperation.DisableDotCheckForEscapeTableName)
        {
            tableName = value.Split('.')[0];
            var columnName = value.Split('.')[1];
            return "`" + tableName + "`.`" + columnName + "`";
        }
        return "`" + value + "`";
    }

    /// <summary>
    /// Lowercasing first lets "VARCHAR" and "varchar" both find 253. A name not in TypeCodes
    /// throws, and the message is formatted with that name and "MySQL".
    /// </summary>
    public static int GetTypeCode(string typeName)
    {
        typeName = typeName.ToLower(CultureInfo.InvariantCulture);
        if (TypeCodes.ContainsKey(typeName))
        {
            return TypeCodes[typeName];
        }

        throw new Exception(string.Format(ExceptionMessage.Type_NotSupported, typeName, "MySQL"));
    }

    /// <summary>
    /// The table takes the target name as written. The pooled connection is disposed once the
    /// columns are read, and passing false selects the INFORMATION_SCHEMA branch of
    /// PopulateColumns.
    /// </summary>
    internal override Table GetSubsetTable()
    {
        var table = new Table() { Name = CurrentOperation.Context.TargetName };
        using (var connectionOpener = new PooledConnectionOpener(CurrentOperation))
        {
            var connectionWasClosed = false;
            PopulateColumns(connectionOpener, table, connectionWasClosed);
        }


        return table;
    }

    internal void PopulateColumns(ConnectionHolder connectionHolder, Table table, bool connectionWasClosed)
    {
        // LIMIT 0 returns no rows, but with KeyInfo the reader's schema table still has one row
        // per column, and each of those rows becomes a Column.
        if (connectionWasClosed)
        {
            using (var command = connectionHolder.Connection.CreateCommand())
            {
                command.Transaction = CurrentOperation.Transaction;
                command.CommandText = "SELECT * FROM " + CurrentOperation.Context.TargetName + " LIMIT 0";
                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.KeyInfo))
                {
                    foreach (System.Data.DataRow row in reader.GetSchemaTable_Core().Rows)
                    {
                        var column = new Column()
                        {
                            EscapedName = "`" + row["ColumnName"] + "`",
                            Name = row["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                            Size = Convert.ToInt32(row["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                            IsIdentity = Convert.ToBoolean(row["IsAutoIncrement"]),
                            DbType = (int)row["ProviderType"],
                            IsNullable = Convert.ToBoolean(row["AllowDBNull"])
                        };
                        // When several columns are auto-increment, the last one read becomes
                        // IdentityColumn. Key columns are appended in the order they are read.
                        if (column.IsIdentity)
                            table.IdentityColumn = column;

                        if (column.IsPrimaryKey)
                            table.PrimaryKeys.Add(column);

                        table.Columns.Add(column);
                    }
                }
            }
        }
        else
        {
            using (var command = connectionHolder.Connection.CreateCommand())
            {
                // Returns one row per column. Key, extra and nullability come back as text and are
                // turned into booleans below.
                var sql = @"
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
WHERE table_schema = @SchemaName
AND table_name = @TableName
";
                command.Transaction = CurrentOperation.Transaction;
                command.CommandText = sql;

                var tableNameParameter = command.CreateParameter();
                tableNameParameter.ParameterName = "@TableName";
                var schemaNameParameter = command.CreateParameter();
                schemaNameParameter.ParameterName = "@SchemaName";

                // "shop.orders" gives schema shop and table orders. Backticks are stripped because
                // the metadata holds bare names. With any other number of parts, the whole name is
                // the table and the schema is the connection's current database.
                var splitted = CurrentOperation.Context.TargetName.Split('.');
                if (splitted.Length == 2)
                {
                    tableNameParameter.Value = splitted[1].Replace("`", "");
                    schemaNameParameter.Value = splitted[0].Replace("`", "");
                }
                else
                {
                    tableNameParameter.Value = CurrentOperation.Context.TargetName.Replace("`", "");
                    schemaNameParameter.Value = connectionHolder.Connection.Database.Replace("`", "");
                }

                command.Parameters.Add(tableNameParameter);
                command.Parameters.Add(schemaNameParameter);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var columnName = reader.GetString(reader.GetOrdinal("ColumnName"));

                        // Only an Extra value of exactly "auto_increment" marks identity, only
                        // "YES" marks nullable, and only "PRI" marks a primary key, so "UNI" or
                        // "MUL" columns are not keys.
                        var isIdentity = reader.GetString(reader.GetOrdinal("IsIdentity")) == "auto_increment" ? true : false;
                        var precisionOrdinal = reader.GetOrdinal("NUMERIC_PRECISION");
                        var scaleOrdinal = reader.GetOrdinal("NUMERIC_SCALE");
                        var allowDBNull = reader.GetString(reader.GetOrdinal("AllowDBNull")) == "YES" ? true : false;
                        int ordinal = reader.GetInt32(reader.GetOrdinal("Ordinal"));
                        var isKey = reader.GetString(reader.GetOrdinal("IsKey")) == "PRI" ? true : false;
                        // Non-numeric columns have NULL precision and scale, and these become 0.
                        int precision = reader.IsDBNull(precisionOrdinal) ? 0 : reader.GetInt32(precisionOrdinal);
                        int scale = reader.IsDBNull(scaleOrdinal) ? 0 : reader.GetInt32(scaleOrdinal);

                        string dataType = reader.GetString(reader.GetOrdinal("DataType"));

                        // GetTypeCode throws for any DATA_TYPE missing from TypeCodes, which stops
                        // the whole read partway through.
                        var column = new Column()
                        {
                            EscapedName = "`" + columnName + "`",
                            Name = columnName,
                            Ordinal = ordinal,
                            IsPrimaryKey = isKey,
                            IsIdentity = isIdentity,
                            DbType = GetTypeCode(dataType),
                            Precision = precision,
                            Scale = scale,
                            IsNullable = allowDBNull
                        };


                        if (column.IsIdentity)
                            table.IdentityColumn = column;

                        if (column.IsPrimaryKey)
                            table.PrimaryKeys.Add(column);

                        table.Columns.Add(column);
                    }
                }
            }
        }

        // Runs after either branch. When ColumnsByNameInsensitive already holds a key for the
        // name, the name goes into DuplicateNames and the first column stays mapped.
        foreach (var column in table.Columns)
        {
            table.ColumnsByName.Add(column.Name, column);
            if (table.ColumnsByNameInsensitive.ContainsKey(column.Name))
            {
                table.DuplicateNames.Add(column.Name);
            }
            else
            {
                table.ColumnsByNameInsensitive.Add(column.Name, column);
            }
        }
    }

    /// <summary>
    /// Opens a connection only to read DataSource and Database. With target orders, the result
    /// looks like "&lt;full type name&gt;;localhost.shop.orders".
    /// </summary>
    internal override string GetSubsetName()
    {
        using (var connectionOpener = new PooledConnectionOpener(CurrentOperation))
        {
            var connection = connectionOpener.Connection;

            var subsetName = GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + CurrentOperation.Context.TargetName;
            return subsetName;
        }
    }

    internal override void Run()
    {
        // nothing to do

    }

    #endregion Methods

    #region Properties

    /// <summary>
    /// Returns the same ItemWriter instance that SetSubsetColumns writes through.
    /// </summary>
    internal override BulkExecutor TargetContext => ItemWriter;

    /// <summary>
    /// Delegates to ItemReader, using the current operation.
    /// </summary>
    internal override List<BulkContext> GetSubsetColumns()
    {
        return ItemReader.Execute(CurrentOperation);
    }

    /// <summary>
    /// Passes the list unchanged to ItemWriter.
    /// </summary>
    internal override void SetSubsetColumns(List<BulkContext> values)
    {
        ItemWriter.Execute(values);
    }

    /// <summary>
    /// Trims the table name and quotes it unless it already starts with a backtick, then appends a
    /// dot and the database name. For example, " orders " and "shop" give "`orders`.shop".
    /// </summary>
    internal override string ComposeSubsetName(string tableName, string DatabaseName)
    {
        tableName = tableName.Trim();
        return (tableName.StartsWith_InvariantCulture_Core("`") ? tableName : "`" + tableName + "`") + "." + DatabaseName;
    }

    #endregion Properties

    #region Fields

    /// <summary>
    /// Created once per instance, and shared by TargetContext and SetSubsetColumns.
    /// </summary>
    internal BulkSqlProvider ItemWriter = new BulkSqlProvider();
    internal BulkOperationInvoker ItemReader = new BulkOperationInvoker();
    /// <summary>
    /// Keys are lowercase to match GetTypeCode's lowering. Several names share one code, for
    /// example smallint and tinyint give 2, and char and string give 254.
    /// </summary>
    public static Dictionary<string, int> TypeCodes = new Dictionary<string, int>
    {
        {"decimal", 0},
        {"byte", 1},
        {"int16", 2},
        {"smallint", 2},
        {"tinyint", 2},
        {"int32", 3},
        {"int", 3},
        {"mediumint", 3},
        {"float", 4},
        {"double", 5},
        {"timestamp", 7},
        {"int64", 8},
        {"bigint", 8},
        {"int24", 9},
        {"date", 10},
        {"time", 11},
        {"datetime", 12},
        {"year", 13},
        {"newdate", 14},
        {"varstring", 15},
        {"bit", 16},
        {"json", 245},
        {"newdecimal", 246},
        {"enum", 247},
        {"set", 248},
        {"tinyblob", 249},
        {"mediumblob", 250},
        {"longblob", 251},
        {"blob", 252},
        {"varchar", 253},
        {"string", 254},
        {"char", 254},
        {"geometry", 255},
        {"ubyte", 501},
        {"uint16", 502},
        {"uint32", 503},
        {"uint64", 508},
        {"uint24", 509},
        {"binary", 600},
        {"varbinary", 601},
        {"tinytext", 749},
        {"mediumtext", 750},
        {"longtext", 751},
        {"text", 752},
        {"guid", 800}
    };

    #endregion Fields
}
