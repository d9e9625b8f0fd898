/*
 * Describes a MySQL destination table for a bulk operation and quotes identifiers with backticks.
 * GetInformationTable opens a checked connection and calls FillColumns. FillColumns reads columns
 * from the schema table of a zero-row query or from INFORMATION_SCHEMA.COLUMNS, then builds the
 * exact and ignore-case name maps. The information-schema path turns each DATA_TYPE string into a
 * numeric code through TypeMap. Subset reads go to a ListExecutor planner, and writes go to the
 * MySqlBulkOperationProvider2 that Dialect returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class MySqlDialect : SubsetBulkOperation
{
    internal override string BuildSubsetName(string name)
    {
        // Adds backticks to every name, even one that is dotted or already quoted; GetSubsetName
        // is the variant that checks.
        return '`' + name + '`';
    }

    internal override string GetSubsetName(string name)
    {
        if (name.StartsWith_InvariantCulture_Core("`"))
        {
            return name;
        }

        // Example: db.t becomes `db`.`t`, or `db.t` when DisableDotCheckForEscapeTableName is set.
        // Only the first two dot-separated parts are kept, so a.b.c yields `a`.`b`.
        if (name.Contains("."))
        {
            if (!Operation.DisableDotCheckForEscapeTableName)
            {
                var db = name.Split('.')[0];
                var table = name.Split('.')[1];
                return '`' + db + '`' + '.' + '`' + table + '`';
            }
        }

        return '`' + name + '`';
    }

    /// <summary>
    /// Maps lower-case type names to numeric codes, and several aliases share one code, such as
    /// smallint and tinyint. The dictionary is public, static and mutable, so a change affects
    /// every lookup in the process.
    /// </summary>
    public static Dictionary<string, int> TypeMap = new Dictionary<string, int>
    {
        { "decimal", 0 },
        { "byte", 1 },
        { "int16", 2 },
        { "smallint", 2 },
        { "tinyint", 2 },
        { "int32", 3 },
        { "int", 3 },
        { "mediumint", 3 },
        { "float", 4 },
        { "double", 5 },
        { "timestamp", 7 },
        { "int64", 8 },
        { "bigint", 8 },
        { "int24", 9 },
        { "date", 10 },
        { "time", 11 },
        { "datetime", 12 },
        { "year", 13 },
        { "newdate", 14 },
        { "varstring", 15 },
        { "bit", 16 },
        { "json", 245 },
        { "newdecimal", 246 },
        { "enum", 247 },
        { "set", 248 },
        { "tinyblob", 249 },
        { "mediumblob", 250 },
        { "longblob", 251 },
        { "blob", 252 },
        { "varchar", 253 },
        { "string", 254 },
        { "char", 254 },
        { "geometry", 255 },
        { "ubyte", 501 },
        { "uint16", 502 },
        { "uint32", 503 },
        { "uint64", 508 },
        { "uint24", 509 },
        { "binary", 600 },
        { "varbinary", 601 },
        { "tinytext", 749 },
        { "mediumtext", 750 },
        { "longtext", 751 },
        { "text", 752 },
        { "guid", 800 }
    };

    public static int GetMySqlTypeCode(string typeName)
    {
        // Lowering with the invariant culture makes the lookup case-insensitive: BIGINT and bigint
        // both give 8.
        typeName = typeName.ToLower(System.Globalization.CultureInfo.InvariantCulture);
        if (TypeMap.ContainsKey(typeName))
        {
            return TypeMap[typeName];
        }
        else
        {
            // Any unmapped name raises a plain Exception whose message is formatted with the type
            // name and MySQL.
            throw new Exception(string.Format(GarbeNia.ExceptionMessage.Type_NotSupported, typeName, "MySQL"));
        }
    }

    internal override Table GetInformationTable()
    {
        var table = new Table { Name = Operation.Context.DestinationTableName };
        using (var initializer = new CheckedConnectionInitializer(Operation))
        {
            bool useSchemaTable = true;
            FillColumns(initializer, table, useSchemaTable);
        }

        return table;
    }

    /// <summary>
    /// Fills table from the open connection inside the current transaction. The schema-table path
    /// sets size but not precision or scale. The information-schema path sets precision and scale,
    /// with 0 for null, but not size. In both paths IsSearchable carries the column's nullability.
    /// </summary>
    internal void FillColumns(DisposableConnection connection, Table table, bool useSchemaTable)
    {
        if (useSchemaTable)
        {
            using (var command = connection.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                // LIMIT 0 returns no data rows, but with KeyInfo the reader still exposes the
                // column schema. The table name is put into the SQL as given, so it must already
                // be quoted.
                command.CommandText = "SELECT * FROM " + Operation.Context.DestinationTableName + " LIMIT 0";
                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow row in reader.GetSchemaTable_Core().Rows)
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
                            IsSearchable = Convert.ToBoolean(row["AllowDBNull"])
                        };
                        // If more than one column is auto-increment, the last one read becomes the
                        // identity column.
                        if (column.IsIdentity)
                        {
                            table.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                        {
                            table.PrimaryKeys.Add(column);
                        }

                        table.Columns.Add(column);
                    }
                }
            }
        }
        else
        {
            using (var command = connection.Connection.CreateCommand())
            {
                var query = @"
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
WHERE table_schema = @TableSchema
AND table_name = @TableName
";
                command.Transaction = Operation.Transaction;
                // Example: `db`.`t` gives schema db and table t once the backticks are removed. A
                // name without a dot uses the connection's current database as the schema. A name
                // with two or more dots goes to the second branch whole.
                var parts = Operation.Context.DestinationTableName.Split('.');
                command.CommandText = query;
                if (parts.Length == 2)
                {
                    AddParameter(command, "@TableName", parts[1].Replace("`", ""));
                    AddParameter(command, "@TableSchema", parts[0].Replace("`", ""));
                }
                else
                {
                    AddParameter(command, "@TableName", Operation.Context.DestinationTableName.Replace("`", ""));
                    AddParameter(command, "@TableSchema", connection.Connection.Database.Replace("`", ""));
                }

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string name = reader.GetString(reader.GetOrdinal("ColumnName"));
                        int ordinal = reader.GetInt32(reader.GetOrdinal("Ordinal"));
                        // Only a Column_Key of PRI marks a primary key, and only an Extra of
                        // exactly auto_increment marks identity.
                        bool isPrimaryKey = reader.GetString(reader.GetOrdinal("IsKey")) == "PRI";
                        bool isIdentity = reader.GetString(reader.GetOrdinal("IsIdentity")) == "auto_increment";
                        string dataType = reader.GetString(reader.GetOrdinal("DataType"));
                        int precisionOrdinal = reader.GetOrdinal("NUMERIC_PRECISION");
                        int precision;
                        if (reader.IsDBNull(precisionOrdinal))
                        {
                            precision = 0;
                        } else
                        {
                            precision = reader.GetInt32(precisionOrdinal);
                        }

                        int scaleOrdinal = reader.GetOrdinal("NUMERIC_SCALE");
                        var scale = (reader.IsDBNull(scaleOrdinal)) ? 0 : reader.GetInt32(scaleOrdinal);
                        bool allowDbNull = reader.GetString(reader.GetOrdinal("AllowDBNull")) == "YES";
                        // GetMySqlTypeCode throws on a DATA_TYPE missing from TypeMap, which stops
                        // the fill before the name maps are built.
                        var column = new Column { EscapedName = "`" + name + "`", Name = name, Ordinal = ordinal, IsPrimaryKey = isPrimaryKey, IsIdentity = isIdentity, DbType = GetMySqlTypeCode(dataType), Precision = precision, Scale = scale, IsSearchable = allowDbNull };
                        if (column.IsIdentity)
                        {
                            table.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                        {
                            table.PrimaryKeys.Add(column);
                        }

                        table.Columns.Add(column);
                    }
                }
            }
        }

        // An exact duplicate name throws. A name differing only by case is recorded in CaseDuplicateNames,
        // and the first spelling stays in the ignore-case map.
        foreach (var item in table.Columns)
        {
            table.ColumnsByName.Add(item.Name, item);
            if (table.ColumnsByNameIgnoreCase.ContainsKey(item.Name))
            {
                table.CaseDuplicateNames.Add(item.Name);
            }
            else
            {
                table.ColumnsByNameIgnoreCase.Add(item.Name, item);
            }
        }
    }

    private static void AddParameter(DbCommand command, string name, object value)
    {
        // Uses the provider-neutral DbCommand API and leaves it to the provider to infer the
        // parameter type from the value.
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    internal override string GetTableName()
    {
        using (var initializer = new CheckedConnectionInitializer(Operation))
        {
            var connection = initializer.Connection;
            // Example: with data source srv, database db and table `t`, the result is
            // MySqlDialect;srv.db.`t`; a subclass puts its own type name first.
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + Operation.Context.DestinationTableName;
        }
    }

    internal override void Prepare()
    {
    }

    internal override BulkOperationProcessor Dialect
    {
        get
        {
            return bulkExecutor;
        }
    }

    internal override List<BulkOperationContext> GetSubsetItems()
    {
        return listExecutor.Execute(Operation);
    }

    internal override void SetSubsetItems(List<BulkOperationContext> items)
    {
        bulkExecutor.Execute(items);
    }

    internal override string BuildSubsetQuery(string name, string column)
    {
        name = name.Trim();
        // Example: name " t " with column c gives `t`.c, while a name that already starts with a
        // backtick is kept as is.
        return (name.StartsWith_InvariantCulture_Core("`") ? name : "`" + name + "`") + "." + column;
    }

    /// <summary>
    /// This one instance is both the processor that Dialect returns and the writer that
    /// SetSubsetItems uses.
    /// </summary>
    internal MySqlBulkOperationProvider2 bulkExecutor = new MySqlBulkOperationProvider2();
    internal ListExecutor listExecutor = new ListExecutor();
}
