/*
 * Reads MySQL table metadata and routes bulk work for a backtick-quoting dialect.
 * `BacktickDialect` quotes identifiers with backticks and maps MySQL type names to integer codes.
 * It fills a `Table` with columns, keys and lookup dictionaries, either from a reader's schema
 * table or from an INFORMATION_SCHEMA.COLUMNS query. `GetColumns` runs a fresh `BulkActionBuilder`
 * through `SchemaFetcher`, and `SetColumns` passes the resulting batches to the
 * `MySqlBulkProvider` that `Context` exposes. Every method that reads `Operation` needs it
 * assigned before the call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class SchemaFetcher
{
    /// <summary>
    /// Builds a new `BulkActionBuilder` on each call, with bulk copy allowed, parallel execution on
    /// and resolution checks off, runs it, and returns its list of batches.
    /// </summary>
    public List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        return new BulkActionBuilder
        {
            Operation = bulkOperation,
            IsBulkCopyDisabled = false,
            ParallelEnabled = true,
            UseResolutionCheck = false
        }.Execute();
    }
}

internal class BacktickDialect : BulkSubsetOperationBase
{
    #region MySql types

    /// <summary>
    /// Maps lower-case type names to integer codes. Several aliases share a code: "smallint" and
    /// "tinyint" both give 2, and "char" and "string" both give 254.
    /// </summary>
    public static Dictionary<string, int> typeCodes = new Dictionary<string, int>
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
        {"guid", 800},
    };

    /// <summary>
    /// Lower-cases the name with the invariant culture before the lookup, so "VARCHAR" becomes
    /// "varchar" and returns 253. A name not in the table throws, with the `Type_NotSupported`
    /// message formatted with the name and "MySQL".
    /// </summary>
    public static int ResolveTypeCode(string typeName)
    {
        typeName = typeName.ToLower(CultureInfo.InvariantCulture);
        if (typeCodes.ContainsKey(typeName))
            return typeCodes[typeName];
        else
            throw new Exception(string.Format(ExceptionMessage.Type_NotSupported, typeName, "MySQL"));
    }

    #endregion

    internal MySqlBulkProvider Writer = new MySqlBulkProvider();
    internal SchemaFetcher Reader = new SchemaFetcher();

    /// <summary>
    /// Wraps the name in backticks as given, so a name that already holds backticks gets a second
    /// pair.
    /// </summary>
    internal override string QuoteName(string i)
    {
        return "`" + i + "`";
    }

    /// <summary>
    /// A name that already starts with a backtick comes back unchanged. A dotted name such as
    /// "shop.orders" becomes "`shop`.`orders`" unless `DisableDotCheckForEscapeTableName` is set.
    /// In that case, and for any name without a dot, the whole name is wrapped once.
    /// </summary>
    internal override string ToSubsetTableName(string i)
    {
        if (i.StartsWith_InvariantCulture_Core("`"))
            return i;

        if (i.Contains("."))
        {
            if (!Operation.DisableDotCheckForEscapeTableName)
            {
                var b = i.Split('.')[0];
                var a = i.Split('.')[1];
                return "`" + b + "`" + "." + "`" + a + "`";
            }
        }

        return "`" + i + "`";
    }

    /// <summary>
    /// Doubles backslashes first and then single quotes, so the value can sit inside a quoted SQL
    /// literal. For example, O'Brien becomes O''Brien.
    /// </summary>
    private static string ToSqlLiteral(string value)
    {
        return value.Replace("\\", "\\\\").Replace("'", "''");
    }

    /// <summary>
    /// Appends the columns of the mapped table to `destinationTable`, records its identity column
    /// and primary keys, and then builds its name dictionaries. When `usesMySQLConnector` is true
    /// it queries INFORMATION_SCHEMA, otherwise it reads the schema table of an empty result set.
    /// </summary>
    internal void LoadColumns(OwnedConnection connection, Table destinationTable, bool usesMySQLConnector)
    {
        if (!usesMySQLConnector)
        {
            using (var cmd = connection.Connection.CreateCommand())
            {
                cmd.Transaction = Operation.Transaction;
                // LIMIT 0 returns no rows, so only column metadata is read. `KeyInfo` asks the
                // provider to include key and auto-increment flags in that schema table.
                cmd.CommandText = "SELECT * FROM " + Operation.Context.MappedName + " LIMIT 0";

                using (var sqlDataReader = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow dr in CoreExtensions.GetSchemaTable_Core(sqlDataReader).Rows)
                    {
                        var column = new Column
                        {
                            EscapedName = "`" + dr["ColumnName"] + "`",
                            Name = dr["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(dr["ColumnOrdinal"]),
                            Size = Convert.ToInt32(dr["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(dr["IsKey"]),
                            IsIdentity = Convert.ToBoolean(dr["IsAutoIncrement"]),
                            DbType = (int)dr["ProviderType"],
                            isUpdatable = Convert.ToBoolean(dr["AllowDBNull"])
                        };

                        // If more than one column is flagged, the last one read becomes the
                        // identity column.
                        if (column.IsIdentity)
                            destinationTable.IdentityColumn = column;

                        if (column.IsPrimaryKey)
                            destinationTable.PrimaryKeys.Add(column);

                        destinationTable.Columns.Add(column);
                    }
                }
            }
        }
        else
        {
            using (var cmd = connection.Connection.CreateCommand())
            {
                cmd.Transaction = Operation.Transaction;
                // {0} is filled with the table name and {1} with the schema. Both are escaped
                // through `ToSqlLiteral` before `string.Format` inserts them.
                cmd.CommandText = @"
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
WHERE table_schema = '{1}'
AND table_name = '{0}'
";

                // For "`shop`.`orders`", the backticks are stripped, giving schema 'shop' and
                // table 'orders'. A name without exactly one dot is used whole as the table, with
                // the connection's current database as the schema.
                var tableParts = Operation.Context.MappedName.Split('.');
                if (tableParts.Length == 2)
                {
                    // support schema.table
                    cmd.CommandText = string.Format(cmd.CommandText, ToSqlLiteral(tableParts[1].Replace("`", "")), ToSqlLiteral(tableParts[0].Replace("`", "")));
                }
                else
                {
                    // default use connection db/catalog
                    cmd.CommandText = string.Format(cmd.CommandText, ToSqlLiteral(Operation.Context.MappedName.Replace("`", "")),
                    ToSqlLiteral(connection.Connection.Database.Replace("`", "")));
                }

                using (var sqlDataReader = cmd.ExecuteReader())
                {
                    while (sqlDataReader.Read())
                    {
                        var name = sqlDataReader.GetString(sqlDataReader.GetOrdinal("ColumnName"));
                        var ordinal = sqlDataReader.GetInt32(sqlDataReader.GetOrdinal("Ordinal"));
                        // Only a `Column_Key` of exactly "PRI" marks a primary key, and only an
                        // `Extra` of exactly "auto_increment" marks identity.
                        var isPrimaryKey = sqlDataReader.GetString(sqlDataReader.GetOrdinal("IsKey")) == "PRI";
                        var isIdentity = sqlDataReader.GetString(sqlDataReader.GetOrdinal("IsIdentity")) ==
                                         "auto_increment";
                        var key = sqlDataReader.GetString(sqlDataReader.GetOrdinal("DataType"));
                        // Throws for any `DATA_TYPE` missing from `typeCodes`, so one unknown
                        // column type stops the whole load.
                        int dbType = ResolveTypeCode(key);

                        // Non-numeric columns have NULL precision and scale, and these are stored
                        // as 0.
                        int precision =
                            sqlDataReader.IsDBNull(sqlDataReader.GetOrdinal("NUMERIC_PRECISION"))
                                ? 0
                                : sqlDataReader.GetInt32(sqlDataReader.GetOrdinal("NUMERIC_PRECISION"));
                        int scale = sqlDataReader.IsDBNull(sqlDataReader.GetOrdinal("NUMERIC_SCALE"))
                            ? 0
                            : sqlDataReader.GetInt32(sqlDataReader.GetOrdinal("NUMERIC_SCALE"));

                        var allowDBNull = sqlDataReader.GetString(sqlDataReader.GetOrdinal("AllowDBNull")) == "YES";

                        var column = new Column
                        {
                            EscapedName = "`" + name + "`",
                            Name = name,
                            Ordinal = ordinal,
                            IsPrimaryKey = isPrimaryKey,
                            IsIdentity = isIdentity,
                            DbType = dbType,
                            Precision = precision,
                            Scale = scale,
                            isUpdatable = allowDBNull
                        };

                        if (column.IsIdentity)
                            destinationTable.IdentityColumn = column;

                        if (column.IsPrimaryKey)
                            destinationTable.PrimaryKeys.Add(column);

                        destinationTable.Columns.Add(column);
                    }
                }
            }
        }

        // Runs after either branch. When a later name already exists as a key in
        // `ColumnsDictionaryInsensitive`, that name is added to `DuplicateColumnNames` and the
        // earlier column stays mapped there.
        foreach (var column in destinationTable.Columns)
        {
            destinationTable.ColumnsDictionary.Add(column.Name, column);
            if (destinationTable.ColumnsDictionaryInsensitive.ContainsKey(column.Name))
                destinationTable.DuplicateColumnNames.Add(column.Name);
            else
                destinationTable.ColumnsDictionaryInsensitive.Add(column.Name, column);
        }
    }

    /// <summary>
    /// Opens a connection to build a key from the concrete type name, server, database and mapped
    /// table name, for example "…;host.shop.orders".
    /// </summary>
    internal override string GetSchemaName()
    {
        using (var c = new ConfigConnectionSetup(Operation))
        {
            var sqlConnection = c.Connection;

            return GetType().FullName + ";" + sqlConnection.DataSource + "." + sqlConnection.Database + "." +
                   Operation.Context.MappedName;
        }
    }

    /// <summary>
    /// Always passes true, so the columns come from the INFORMATION_SCHEMA query. The connection is
    /// disposed once loading ends.
    /// </summary>
    internal override Table GetTable()
    {
        var destinationTable = new Table {Name = Operation.Context.MappedName};

        using (var c = new ConfigConnectionSetup(Operation))
        {
            var usesMySqlConnector = true;

            LoadColumns(c, destinationTable, usesMySqlConnector);
        }

        return destinationTable;
    }

    internal override void Initialize()
    {
    }

    /// <summary>
    /// Exposes the same `MySqlBulkProvider` instance that `SetColumns` runs batches on.
    /// </summary>
    internal override BulkOperationExecutor Context
    {
        get { return Writer; }
    }

    internal override List<BulkBatch> GetColumns()
    {
        return Reader.Execute(Operation);
    }

    internal override void SetColumns(List<BulkBatch> batches)
    {
        Writer.Execute(batches);
    }

    /// <summary>
    /// Trims the schema and quotes it unless it already starts with a backtick. The table name is
    /// appended untouched, so callers pass it already escaped: " shop " with "`orders`" gives
    /// "`shop`.`orders`".
    /// </summary>
    internal override string BuildQualifiedName(string schemaName, string tableName)
    {
        schemaName = schemaName.Trim();

        var part1 = schemaName;
        if (!part1.StartsWith_InvariantCulture_Core("`"))
            part1 = QuoteName(part1);

        var part2 = tableName;

        var mergedName = part1 + "." + part2;

        return mergedName;
    }
}
