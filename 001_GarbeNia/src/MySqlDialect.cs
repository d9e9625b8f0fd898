/*
 * Reads a MySQL table's column layout into a Table model and supplies the MySQL-specific pieces of
 * a bulk operation: backtick quoting, type-name-to-code lookup, a schema cache key and batch
 * planning and running. GetTable opens a connection and fills the table through PopulateColumns,
 * which either queries INFORMATION_SCHEMA.COLUMNS or reads a driver schema table, depending on a
 * flag. Column type names pass through GetMySqlTypeCode, so a type missing from TypeCodes stops
 * the load with an exception. Batches are planned by ReadExecutor and then handed to
 * WriteExecutor, the same object that BatchExecutor exposes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;
using Z.EntityFramework.Extensions;

internal class MySqlDialect : BulkOperationBase
{
    #region

    internal override string QuoteIdentifier(string name)
    {
        return '`' + name + '`';
    }

    /// <summary>
    /// A name already starting with a backtick is returned unchanged. Otherwise "db.tbl" becomes
    /// "`db`.`tbl`" and "tbl" becomes "`tbl`". When DisableDotCheckForEscapeTableName is set,
    /// "db.tbl" is wrapped whole as "`db.tbl`".
    /// </summary>
    internal override string EscapeValue(string name)
    {
        if (name.StartsWith("`")) return name;

        if (Operation.DisableDotCheckForEscapeTableName || !name.Contains("."))
            return '`' + name + '`';

        var part1 = name.Split('.')[0];
        var part2 = name.Split('.')[1];

        return '`' + part1 + "`.`" + part2 + '`';
    }

    /// <summary>
    /// Several names share one code: "int32", "int" and "mediumint" all map to 3, and "string" and
    /// "char" both map to 254. Keys are lowercase, so lookups must lowercase their input first.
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

    /// <summary>
    /// Lowercases with the invariant culture so that "VARCHAR" matches "varchar" and returns 253,
    /// whatever the current culture. Any name not in TypeCodes throws rather than returning a
    /// default code.
    /// </summary>
    public static int GetMySqlTypeCode(string sqlType)
    {
        sqlType = sqlType.ToLower(CultureInfo.InvariantCulture);
        if (TypeCodes.ContainsKey(sqlType)) return TypeCodes[sqlType];
        throw new Exception(string.Format(ExceptionMessage.Type_NotSupported, sqlType, "MySQL"));
    }

    internal override Table GetTable()
    {
        var table = new Table { Name = Operation.Context.TableName };

        using (var context = new ConnectionInitializer03(Operation))
        {
            // Fixed at false, so GetTable always takes the INFORMATION_SCHEMA path in
            // PopulateColumns.
            var loadSchemaInfo = false;

            PopulateColumns(context, table, loadSchemaInfo);
        }

        return table;
    }

    /// <summary>
    /// Appends columns, primary keys and the identity column to the given table, then builds the
    /// name indexes from every column collected. It runs inside the caller's connection and
    /// attaches the operation's transaction to the command.
    /// </summary>
    internal void PopulateColumns(ConnectionHolder context, Table table, bool loadSchemaInfo)
    {
        if (!loadSchemaInfo)
        {
            using (var command = context.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;

                // A two-part name such as "`shop`.`orders`" gives schema "shop" and table "orders"
                // once backticks are stripped. A one-part name is looked up in the connection's
                // current database instead.
                var parts = Operation.Context.TableName.Split('.');

                if (parts.Length == 2)
                {
                    var commandText = @"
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
                    command.CommandText = commandText;
                    // Values are bound as parameters, so names are matched by value and are not
                    // spliced into the SQL text.
                    AddParameter(command, "@tableName", parts[1].Replace("`", ""));
                    AddParameter(command, "@schemaName", parts[0].Replace("`", ""));
                }
                else
                {
                    var commandText = @"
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
                    command.CommandText = commandText;
                    AddParameter(command, "@tableName", Operation.Context.TableName.Replace("`", ""));
                    AddParameter(command, "@schemaName", context.Connection.Database.Replace("`", ""));
                }

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var name = reader.GetString(reader.GetOrdinal("ColumnName"));
                        var ordinal = reader.GetInt32(reader.GetOrdinal("Ordinal"));
                        // The flags come from MySQL's text columns: COLUMN_KEY "PRI" marks a
                        // primary key, EXTRA "auto_increment" marks identity and IS_NULLABLE "YES"
                        // marks nullable.
                        var isPrimaryKey = reader.GetString(reader.GetOrdinal("IsKey")) == "PRI";
                        var isIdentity = reader.GetString(reader.GetOrdinal("IsIdentity")) == "auto_increment";
                        var dataType = reader.GetString(reader.GetOrdinal("DataType"));
                        var allowDBNull = reader.GetString(reader.GetOrdinal("AllowDBNull")) == "YES";

                        var ordinalPrecision = reader.GetOrdinal("NUMERIC_PRECISION");
                        // Non-numeric columns report NULL precision and scale, which are stored as
                        // 0.
                        var precision = reader.IsDBNull(ordinalPrecision) ? 0 : reader.GetInt32(ordinalPrecision);

                        var ordinalScale = reader.GetOrdinal("NUMERIC_SCALE");
                        var scale = reader.IsDBNull(ordinalScale) ? 0 : reader.GetInt32(ordinalScale);

                        var column = new Column
                        {
                            EscapedName = '`' + name + '`',
                            Name = name,
                            Ordinal = ordinal,
                            IsPrimaryKey = isPrimaryKey,
                            IsIdentity = isIdentity,
                            DbType = GetMySqlTypeCode(dataType),
                            Precision = precision,
                            Scale = scale,
                            IsNullable = allowDBNull
                        };

                        // Assigned once per identity row, so if more than one column qualified,
                        // the last one read would be kept.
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
            using (var command = context.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;

                // LIMIT 0 returns no rows, but with KeyInfo the schema table still describes every
                // column, including key and auto-increment flags.
                command.CommandText = "SELECT * FROM " + Operation.Context.TableName + " LIMIT 0";
                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow row in reader.GetSchemaTable().Rows)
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
                            IsNullable = Convert.ToBoolean(row["AllowDBNull"])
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

        // Runs after either branch. A name already present in ColumnsByNameInsensitive is recorded
        // in DuplicateInsensitiveColumnNames, and the first column with that name keeps the slot.
        foreach (var column in table.Columns)
        {
            table.ColumnsByName.Add(column.Name, column);

            if (!table.ColumnsByNameInsensitive.ContainsKey(column.Name))
            {
                table.ColumnsByNameInsensitive.Add(column.Name, column);
            }
            else
            {
                table.DuplicateInsensitiveColumnNames.Add(column.Name);
            }
        }
    }

    /// <summary>
    /// Creates the parameter through the command, so its type matches whatever provider the
    /// connection uses.
    /// </summary>
    private static void AddParameter(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Opens its own connection just to read DataSource and Database. For data source "localhost",
    /// database "shop" and table "orders", the key is the type's full name followed by
    /// ";localhost.shop.orders".
    /// </summary>
    internal override string GetSchemaCacheKey()
    {
        using (var context = new ConnectionInitializer03(Operation))
        {
            var connection = context.Connection;

            var args = new[]
            {
                GetType().FullName,
                ";",
                connection.DataSource,
                ".",
                connection.Database,
                ".",
                Operation.Context.TableName
            };

            return string.Concat(args);
        }
    }

    internal override void Refresh()
    {

    }

    internal override BulkExecutor4 BatchExecutor
    {
        get
        {
            return WriteExecutor;
        }
    }

    /// <summary>
    /// The returned list is the type RunBatches accepts, which links the read-side planner to the
    /// write-side provider.
    /// </summary>
    internal override List<BulkBatch> PlanBatches()
    {
        return ReadExecutor.Execute(Operation);
    }

    internal override void RunBatches(List<BulkBatch> storePropertyList)
    {
        WriteExecutor.Execute(storePropertyList);
    }

    /// <summary>
    /// Trims the name and wraps it in backticks unless it already starts with one; databaseName is
    /// appended unescaped. For example, " tmp " with "db" gives "`tmp`.db".
    /// </summary>
    internal override string BuildSubsetName(string tempTableName, string databaseName)
    {
        tempTableName = tempTableName.Trim();
        var escapedTableName = tempTableName.StartsWith("`") ? tempTableName : '`' + tempTableName + '`';
        return escapedTableName + "." + databaseName;
    }

    #endregion

    #region Initialize

    /// <summary>
    /// Created once for each dialect instance and shared by BatchExecutor and RunBatches.
    /// </summary>
    internal MySqlBulkProvider WriteExecutor = new MySqlBulkProvider();

    internal BulkInvoker ReadExecutor = new BulkInvoker();

    #endregion
}
