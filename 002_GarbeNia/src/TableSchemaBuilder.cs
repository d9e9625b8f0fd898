using System;
using System.Data;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Schema reader for SQLite providers whose schema table has no ProviderType column
/// (Microsoft.Data.Sqlite, and Devart's through ConnectionProvider): the column layout is read
/// with PRAGMA table_info and the DbType comes from the declared type's affinity. Rows are
/// written as for ConnectionProvider, through plain data readers.
/// </summary>
internal class TableSchemaBuilder : ConnectionProvider
{
    /// <summary>
    /// With discoverIdentity, a table already in the cache is returned from it without a query.
    /// </summary>
    internal static Table GetSchema(bool discoverIdentity, BulkOperation operation)
    {
        var builder = new TableSchemaBuilder { Operation = operation };
        var tableName = builder.NormalizeName(operation.context.DestinationTableName);
        var cacheKey = builder.BuildCacheKey(tableName);

        if (discoverIdentity && InformationSchemaManager.Current.TryGetValue(cacheKey, out var cachedTable))
            return cachedTable;

        var table = new Table { Name = tableName };

        using (var connectionHolder = new ConnectionHolder(operation))
        using (var cmd = connectionHolder.Connection.CreateCommand())
        {
            cmd.Transaction = operation.Transaction;
            cmd.CommandText = "PRAGMA table_info(" + tableName + ");";

            // Columns: cid, name, type, notnull, dflt_value, pk.
            using (var reader = builder.ExecuteReaderTracked(cmd, CommandBehavior.Default, operation))
            {
                while (reader.Read())
                {
                    var name = reader.GetString(1);
                    var declaredType = reader.IsDBNull(2) ? "" : reader.GetString(2);

                    var column = new Column
                    {
                        Name = name,
                        EscapedName = "\"" + name + "\"",
                        Ordinal = reader.GetInt32(0),
                        DataTypeName = declaredType,
                        DbType = GetDbType(declaredType),
                        IsNullable = reader.GetInt64(3) == 0,
                        IsPrimaryKey = reader.GetInt64(5) > 0,
                        Size = -1
                    };

                    table.Columns.Add(column);

                    if (column.IsPrimaryKey)
                        table.PrimaryKeys.Add(column);
                }
            }
        }

        if (table.Columns.Count == 0)
            throw new Exception($"One or more table could not be found in the database: {tableName}");

        // A single INTEGER primary key column is the rowid, so it is treated as the identity.
        if (table.PrimaryKeys.Count == 1 && table.PrimaryKeys[0].DataTypeName.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
        {
            table.PrimaryKeys[0].IsIdentity = true;
            table.IdentityColumn = table.PrimaryKeys[0];
        }

        foreach (var column in table.Columns)
        {
            table.ColumnsByName.Add(column.Name, column);

            if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                table.DuplicateColumnNames.Add(column.Name);
            else
                table.ColumnsByNameIgnoreCase.Add(column.Name, column);
        }

        if (!operation.DisableInformationSchemaCache)
            InformationSchemaManager.Current.AddOrUpdate(cacheKey, table, (key, value) => table);

        return table;
    }

    /// <summary>SQLite's type affinity rules, in their order.</summary>
    private static DbType GetDbType(string declaredType)
    {
        var type = declaredType.ToUpperInvariant();

        if (type.Contains("INT"))
            return DbType.Int64;
        if (type.Contains("CHAR") || type.Contains("CLOB") || type.Contains("TEXT"))
            return DbType.String;
        if (type.Contains("BLOB") || type.Length == 0)
            return DbType.Binary;
        if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB"))
            return DbType.Double;

        return DbType.Decimal;
    }
}
