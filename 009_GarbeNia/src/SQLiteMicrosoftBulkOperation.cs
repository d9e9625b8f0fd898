using System;
using System.Collections.Generic;
using System.Data;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// The SQLite dialect for Microsoft.Data.Sqlite, which has no data adapter: its commands run
/// through readers. It also reads the table schema for every SQLite dialect.
/// </summary>
internal class SQLiteMicrosoftBulkOperation : SQLiteBulkOperation
{
    private readonly CommandExecutor executor = new CommandExecutor();

    internal override BulkOperationExecutor Context
    {
        get { return executor; }
    }

    internal override void SetColumns(List<BulkBatch> value)
    {
        executor.Execute(value);
    }

    /// <summary>
    /// Reads the destination table from pragma_table_info. A single INTEGER primary key is the
    /// rowid alias, so SQLite generates it: it is the identity column. With checkCache, a table
    /// already cached for the operation's dialect and connection is returned as is.
    /// </summary>
    internal static Table GetTable(bool checkCache, BulkOperation operation)
    {
        Table cachedTable;
        if (checkCache && InformationSchemaManager.TableCache.TryGetValue(operation.Compiler.GetSchemaName(), out cachedTable))
            return cachedTable;

        var tableName = operation.Compiler.ToSubsetTableName(operation.Context.MappedName);
        var table = new Table { Name = tableName };

        using (var connection = operation.Compiler.Context.CreateContext(new BulkBatch { Operation = operation }))
        using (var command = connection.Connection.CreateCommand())
        {
            command.Transaction = operation.Transaction;
            command.CommandText = "SELECT cid, name, type, \"notnull\", pk FROM pragma_table_info(@TableName) ORDER BY cid";
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@TableName";
            parameter.Value = tableName.Trim('"');
            command.Parameters.Add(parameter);

            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var name = reader.GetString(1);
                    var typeName = reader.IsDBNull(2) ? "" : reader.GetString(2);
                    var column = new Column
                    {
                        Name = name,
                        EscapedName = "\"" + name + "\"",
                        Ordinal = Convert.ToInt32(reader.GetValue(0)),
                        DataTypeName = typeName,
                        DbType = ToDbType(typeName),
                        isNullable = Convert.ToInt64(reader.GetValue(3)) == 0,
                        IsPrimaryKey = Convert.ToInt64(reader.GetValue(4)) > 0
                    };

                    if (column.IsPrimaryKey)
                        table.PrimaryKeys.Add(column);

                    table.Columns.Add(column);
                }
            }
        }

        if (table.Columns.Count == 0)
            throw new Exception("One or more table could not be found in the database: " + tableName);

        if (table.PrimaryKeys.Count == 1 && string.Equals(table.PrimaryKeys[0].DataTypeName, "INTEGER", StringComparison.OrdinalIgnoreCase))
        {
            table.PrimaryKeys[0].IsIdentity = true;
            table.IdentityColumn = table.PrimaryKeys[0];
        }

        foreach (var column in table.Columns)
        {
            table.ColumnsDictionary.Add(column.Name, column);
            if (table.ColumnsDictionaryInsensitive.ContainsKey(column.Name))
                table.DuplicateColumnNames.Add(column.Name);
            else
                table.ColumnsDictionaryInsensitive.Add(column.Name, column);
        }

        return table;
    }

    /// <summary>
    /// The DbType that binds values of a declared column type, by SQLite's affinity rules
    /// (INT gives integer, CHAR/CLOB/TEXT text, BLOB or no type blob, REAL/FLOA/DOUB real), with
    /// the date, time, boolean, decimal and guid names the providers map on their own.
    /// </summary>
    internal static DbType ToDbType(string typeName)
    {
        var type = typeName.ToUpperInvariant();

        if (type.Contains("GUID") || type.Contains("UNIQUEIDENTIFIER")) return DbType.Guid;
        if (type.Contains("BOOL") || type == "BIT") return DbType.Boolean;
        if (type.Contains("DATE") || type.Contains("TIME")) return DbType.DateTime;
        if (type.Contains("INT")) return DbType.Int64;
        if (type.Contains("CHAR") || type.Contains("CLOB") || type.Contains("TEXT")) return DbType.String;
        if (type.Contains("BLOB") || type.Length == 0) return DbType.Binary;
        if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB")) return DbType.Double;
        if (type.Contains("DEC") || type.Contains("NUM") || type.Contains("MONEY")) return DbType.Decimal;

        return DbType.String;
    }
}
