using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// The SQLite dialect for Microsoft.Data.Sqlite, and the SQLite schema reader every SQLite dialect
/// uses (PRAGMA table_info, which all three clients understand).
/// </summary>
internal class InformationSchemaBuilder : ContextBase
{
    internal override BulkOperationProcessor Dialect
    {
        get { return executor; }
    }

    internal override string GetTableName()
    {
        using (var scope = new ConnectionInitializer2(Operation))
        {
            DbConnection connection = scope.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + Operation.Context.DestinationTableName;
        }
    }

    /// <summary>
    /// Reads the destination table of the operation. An INTEGER PRIMARY KEY column (the rowid) is
    /// the identity. With tableMustExist, a table PRAGMA reports no column for throws.
    /// </summary>
    internal static Table GetTable(bool tableMustExist, BulkOperation operation)
    {
        var tableName = operation.Context.DestinationTableName;
        var table = new Table { Name = tableName };

        using (var scope = CreateConnectionScope(operation))
        using (var command = scope.Connection.CreateCommand())
        {
            command.Transaction = operation.Transaction;
            command.CommandText = "PRAGMA table_info(" + tableName + ")";

            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var name = Convert.ToString(reader["name"]);
                    var typeName = Convert.ToString(reader["type"]);
                    var defaultValue = reader["dflt_value"];

                    var column = new Column
                    {
                        Name = name,
                        EscapedName = '"' + name + '"',
                        Ordinal = Convert.ToInt32(reader["cid"]),
                        DataTypeName = typeName,
                        DbType = ToDbType(typeName),
                        IsNullable = Convert.ToInt32(reader["notnull"]) == 0,
                        IsPrimaryKey = Convert.ToInt32(reader["pk"]) > 0,
                        DefaultValueSql = defaultValue == DBNull.Value ? null : Convert.ToString(defaultValue)
                    };

                    if (column.IsPrimaryKey)
                        table.PrimaryKeys.Add(column);

                    table.Columns.Add(column);
                }
            }
        }

        if (tableMustExist && table.Columns.Count == 0)
        {
            throw new Exception("Oops! The destination table '" + tableName + "' has not been found, or has no column.");
        }

        // A single INTEGER PRIMARY KEY column is an alias of the rowid, which SQLite fills itself.
        if (table.PrimaryKeys.Count == 1 && string.Equals(table.PrimaryKeys[0].DataTypeName, "INTEGER", StringComparison.OrdinalIgnoreCase))
        {
            table.PrimaryKeys[0].IsIdentity = true;
            table.IdentityColumn = table.PrimaryKeys[0];
        }

        // Names that differ only by case go into CaseDuplicateNames; the ignore-case lookup keeps the first.
        foreach (var column in table.Columns)
        {
            table.ColumnsByName.Add(column.Name, column);
            if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
            {
                table.CaseDuplicateNames.Add(column.Name);
            }
            else
            {
                table.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }
        }

        return table;
    }

    /// <summary>The connection scope of the operation's SQLite client.</summary>
    private static DisposableConnection CreateConnectionScope(BulkOperation operation)
    {
        switch (operation.Provider)
        {
            case ProviderType.SQLiteMicrosoft:
                return new ConnectionInitializer2(operation);
            case ProviderType.SQLiteDevArt:
                return new ConnectionInitializerAlt(operation);
            default:
                return new ConnectionInitializerAlt2(operation);
        }
    }

    /// <summary>The DbType of a column from its declared type, by SQLite's type affinity rules.</summary>
    private static DbType ToDbType(string typeName)
    {
        var type = (typeName ?? "").ToUpperInvariant();

        if (type.Contains("BOOL")) return DbType.Boolean;
        if (type.Contains("INT")) return DbType.Int64;
        if (type.Contains("CHAR") || type.Contains("CLOB") || type.Contains("TEXT")) return DbType.String;
        if (type.Contains("BLOB") || type.Length == 0) return DbType.Binary;
        if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB")) return DbType.Double;
        if (type.Contains("GUID") || type.Contains("UNIQUEIDENTIFIER")) return DbType.Guid;
        if (type.Contains("DATE") || type.Contains("TIME")) return DbType.DateTime;
        return DbType.Decimal;
    }

    private readonly MicrosoftSqliteExecutor executor = new MicrosoftSqliteExecutor();
}
