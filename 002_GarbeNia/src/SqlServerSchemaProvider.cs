/*
 * Reads the destination table's column and index metadata from SQL Server and wires planning and
 * execution for a bulk operation. GetInformationSchemaTable opens a connection and reads an empty
 * result with key info to build the columns, the identity column and the primary keys. It then
 * reuses the same command to query INFORMATION_SCHEMA for indexes, and finally builds the name
 * lookups. Planning is delegated to a MetadataQueryRunner field, and execution to an
 * AuditingBulkWriter field, which Executor also returns.
 */
using InformationSchema = GarbeNia.Internal.InformationSchema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia.Internal;

internal class SqlServerSchemaProvider : BulkTableProvider
{
    internal override InformationSchema.Table GetInformationSchemaTable()
    {
        string columnName = default;
        bool isPrimaryKey = default, isUnique = default;

        InformationSchema.Table metaData = new InformationSchema.Table { Name = Operation.context.DestinationTableName };
        using StringConnectionOpener connectionFactory = new StringConnectionOpener(Operation);
        using (DbCommand command = connectionFactory.Connection.CreateCommand())
        {
            // Enlists the command in the operation's transaction so that both queries below run
            // inside it.
            command.Transaction = Operation.Transaction;
            // TOP 0 returns no rows but still yields the full column schema, and KeyInfo makes the
            // reader report key columns through IsKey.
            command.CommandText = "SELECT TOP 0 * FROM " + QuoteMultiPartName(Operation.context.DestinationTableName) + ";";

            using (DbDataReader reader = command.ExecuteReader(CommandBehavior.KeyInfo))
            {
                foreach (DataRow row in reader.GetSchemaTable_Core().Rows)
                {
                    InformationSchema.Column column = new InformationSchema.Column
                    {
                        EscapedName = "[" + row["ColumnName"] + "]",
                        Name = row["ColumnName"].ToString(),
                        Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                        Size = Convert.ToInt32(row["ColumnSize"]),
                        IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                        IsIdentity = Convert.ToBoolean(row["IsIdentity"]),
                        DbType = row["ProviderType"]
                    };

                    // Only one column is kept as IdentityColumn; a later flagged column would
                    // replace an earlier one.
                    if (column.IsIdentity)
                    {
                        metaData.IdentityColumn = column;
                    }

                    if (column.IsPrimaryKey)
                    {
                        metaData.PrimaryKeys.Add(column);
                    }

                    metaData.Columns.Add(column);
                }
            }

            // indexes
            string sql = @"
                    SELECT A.INDEX_NAME, B.COLUMN_NAME, B.ORDINAL_POSITION, PRIMARY_KEY AS IsPrimaryKey, [UNIQUE] AS IsUnique
                    FROM INFORMATION_SCHEMA.INDEXES AS A
                    INNER JOIN INFORMATION_SCHEMA.COLUMNS AS B ON  A.COLUMN_NAME = B.COLUMN_NAME  and A.TABLE_NAME = B.TABLE_NAME 
                    WHERE A.TABLE_NAME = '@(Model.DestinationTableName)'
                    ORDER BY INDEX_NAME, ORDINAL_POSITION
                    ";

            // Single quotes are doubled so the name stays inside the string literal, for example
            // a'b becomes a''b; a null name gives an empty literal.
            sql = sql.Replace("@(Model.DestinationTableName)", (Operation.context.DestinationTableName ?? string.Empty).Replace("'", "''"));
            command.CommandText = sql;

            // The first reader is already disposed here, so the same command can run the index
            // query.
            using (DbDataReader? reader2 = command.ExecuteReader())
            {
                // indexes
                metaData.Indexes = new List<ColumnOptions>();

                // Rows arrive ordered by index name, then ordinal, so a change of INDEX_NAME
                // starts a new entry. For example, (IX_A,c1), (IX_A,c2), (PK,id) produce two
                // entries, and IX_A gets Labels c1, c2.
                ColumnOptions? metaDataIndex = null;
                while (reader2.Read())
                {
                    string indexName = reader2.GetString(reader2.GetOrdinal("INDEX_NAME"));

                    columnName = reader2.GetString(reader2.GetOrdinal("COLUMN_NAME"));
                    isPrimaryKey = reader2.GetBoolean(reader2.GetOrdinal("IsPrimaryKey"));
                    isUnique = reader2.GetBoolean(reader2.GetOrdinal("IsUnique"));

                    if (metaDataIndex is null || metaDataIndex.Title != indexName)
                    {
                        // Title holds the index name, Enabled the primary-key flag, Visible the
                        // unique flag, and Labels the columns in ordinal order.
                        metaDataIndex = new ColumnOptions
                        {
                            Title = indexName,
                            Enabled = isPrimaryKey,
                            Visible = isUnique,
                            Labels = new List<string>()
                        };

                        metaData.Indexes.Add(metaDataIndex);

                        // If several groups are flagged as primary key, the last one read becomes
                        // PrimaryKeyIndex.
                        if (metaDataIndex.Enabled)
                        {
                            metaData.PrimaryKeyIndex = metaDataIndex;
                        }
                    }

                    metaDataIndex.Labels.Add(columnName);
                }

            }
        }

        // The lookups are built only after both readers have finished, from the columns in ordinal
        // order.
        foreach (InformationSchema.Column column in metaData.Columns)
        {
            metaData.ColumnsByName.Add(column.Name, column);

            // Names that differ only by case are recorded in DuplicateColumnNames; the insensitive map
            // keeps the first column seen.
            if (metaData.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
            {
                metaData.DuplicateColumnNames.Add(column.Name);
            }
            else
            {
                metaData.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }
        }

        return metaData;
    }

    /// <summary>
    /// Wraps a column name in square brackets; for example, Total becomes [Total].
    /// </summary>
    internal override string QualifyName(string columnName)
    {
        return "[" + columnName + "]";
    }

    /// <summary>
    /// Table names are returned unchanged for this provider.
    /// </summary>
    internal override string NormalizeName(string tableName)
    {
        return tableName;
    }

    /// <summary>
    /// For example, dbo.Orders becomes [dbo].[Orders], Orders becomes [Orders], and [dbo].[Orders]
    /// is returned unchanged.
    /// </summary>
    internal static string QuoteMultiPartName(string name)
    {
        // A leading bracket is taken to mean the name is already quoted.
        if (name.StartsWith_InvariantCulture_Core("["))
        {
            return name;
        }

        if (name.Contains("."))
        {
            // Splits on the dot into schema and table and brackets each part separately.
            string schema = name.Split('.')[0];
            string table = name.Split('.')[1];
            return "[" + schema + "].[" + table + "]";
        }

        return "[" + name + "]";
    }

    /// <summary>
    /// This provider has no preparation step.
    /// </summary>
    internal override void Prepare()
    {
    }

    internal override BulkOperationExecutor2 Executor
    {
        get { return auditingWriter; }
    }

    internal override List<OperationContext> PlanActions()
    {
        // Planning runs the operation through the planner with bulk copy and parallelism enabled.
        return metadataRunner.Execute(Operation);
    }

    internal override void RunActions(List<OperationContext> actions)
    {
        auditingWriter.Execute(actions);
    }

    private readonly AuditingBulkWriter auditingWriter = new AuditingBulkWriter();
    private readonly MetadataQueryRunner metadataRunner = new MetadataQueryRunner();

    /// <summary>
    /// The key joins the runtime type's full name, the connection's data source and the table name,
    /// for example SqlServerSchemaProvider;srv.dbo.Orders. The opener is disposed once the key is
    /// built.
    /// </summary>
    internal override string GetSchemaCacheKey()
    {
        DbConnection connection;
        using (StringConnectionOpener connectionFactory = new StringConnectionOpener(Operation))
        {
            connection = connectionFactory.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + Operation.context.DestinationTableName;
        }
    }

    /// <summary>
    /// Trims the property name and brackets it unless it already starts with a bracket, then
    /// appends the schema name; for example, " Amount " with x becomes [Amount].x.
    /// </summary>
    internal override string BuildSubsetName(string propertyName, string schemaName)
    {
        propertyName = propertyName.Trim();
        string propertyEscaped = propertyName.StartsWith_InvariantCulture_Core("[") ? propertyName : "[" + propertyName + "]";
        return propertyEscaped + "." + schemaName;
    }
}
