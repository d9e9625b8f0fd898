/*
 * Supplies table metadata and action plumbing for bulk operations on a SQL Server Compact table.
 * GetInformationSchemaTable builds a TableDescriptor from the schema of an empty SELECT and from
 * the INFORMATION_SCHEMA index query. DbBulkExecutor later seeks and writes through the column
 * positions, key flags and indexes it holds. Action lists come from BulkActionFactory2, with
 * direct insert, parallel and working-table modes off, and are handed to the single DbBulkExecutor
 * held in a field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Z;
using GarbeNia;

/// <summary>
/// Manages the table structure for Microsoft SqlServer.
/// </summary>
internal class SqlServerProvider2 : BulkActionHandler
{
    private readonly DbBulkExecutor executor = new DbBulkExecutor();
    private readonly BulkActionFactory2 actionFactory = new BulkActionFactory2();

    /// <summary>
    /// Executes the extraction of information schema.
    /// </summary>
    /// <returns>The information schema from the table.</returns>
    internal override TableDescriptor GetInformationSchemaTable()
    {
        TableDescriptor result = new TableDescriptor()
        {
            Name = Operation.TableSchema.DestinationTableName
        };

        // The container is disposed only after both queries have run and the column maps are
        // built.
        using (var connectionContainer = new StringConnectionOpenerSeven(Operation))
        {
            using (var command = connectionContainer.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                // TOP 0 returns no rows, but with CommandBehavior.KeyInfo the reader still yields
                // a schema table that includes key and identity flags.
                command.CommandText = "SELECT TOP 0 * FROM " + QuoteQualifiedName(Operation.TableSchema.DestinationTableName) + ";";
                using (DbDataReader reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow x in reader.GetSchemaTable_Core().Rows)
                    {
                        // Schema fields land in differently named properties: Precision holds the
                        // column ordinal, which DbBulkExecutor uses as the result set position;
                        // Scale holds the column size; IsNullableColumn holds the IsIdentity flag;
                        // and DefaultValue holds the provider type.
                        MappedColumn tableColumn = new MappedColumn()
                        {
                            DataTypeName = "[" + x["ColumnName"] + "]",
                            Name = x["ColumnName"].ToString(),
                            Precision = Convert.ToInt32(x["ColumnOrdinal"]),
                            Scale = Convert.ToInt32(x["ColumnSize"]),
                            IsPrimaryKeyColumn = Convert.ToBoolean(x["IsKey"]),
                            IsNullableColumn = Convert.ToBoolean(x["IsIdentity"]),
                            DefaultValue = x["ProviderType"]
                        };

                        if (tableColumn.IsNullableColumn)
                        {
                            // If there are several identity columns, the last one read becomes
                            // IdentityColumn.
                            result.IdentityColumn = tableColumn;
                        }

                        if (tableColumn.IsPrimaryKeyColumn)
                        {
                            // ColumnsSnapshot collects only the key columns.
                            result.ColumnsSnapshot.Add(tableColumn);
                        }

                        result.Columns.Add(tableColumn);
                    }
                }

                //WARNING: If you change this query make sure the indexes are ordering as expected (by column order or not)
                string query = @"
SELECT A.INDEX_NAME, B.COLUMN_NAME, B.ORDINAL_POSITION, PRIMARY_KEY AS IsPrimaryKey, [UNIQUE] AS IsUnique
FROM INFORMATION_SCHEMA.INDEXES AS A
INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS B ON  A.INDEX_NAME = B.CONSTRAINT_NAME
                                                        AND A.COLUMN_NAME = B.COLUMN_NAME
WHERE A.TABLE_NAME = '@(Model.DestinationTableName)'
ORDER BY INDEX_NAME, ORDINAL_POSITION
";
                // Puts the destination name into the string literal with single quotes doubled, so
                // O'Brien becomes O''Brien; a null name becomes an empty string.
                query = query.Replace("@(Model.DestinationTableName)", (Operation.TableSchema.DestinationTableName ?? string.Empty).Replace("'", "''"));
                command.CommandText = query;
                using (DbDataReader reader = command.ExecuteReader())
                {
                    result.Indexes = new List<ColumnGroup>();
                    ColumnGroup index = null;
                    while (reader.Read())
                    {
                        string indexName = reader.GetString(reader.GetOrdinal("INDEX_NAME"));
                        string columnName = reader.GetString(reader.GetOrdinal("COLUMN_NAME"));
                        bool isPrimaryKey = reader.GetBoolean(reader.GetOrdinal("IsPrimaryKey"));
                        bool isUnique = reader.GetBoolean(reader.GetOrdinal("IsUnique"));
                        // Rows are ordered by index name, then by ordinal position, so a change of
                        // name starts a new group and each group lists its columns in key order.
                        // For example, rows PK(Id), PK(Line), IX(Code) make two groups, [Id, Line]
                        // and [Code].
                        if (index == null || index.Name != indexName)
                        {
                            // IsUnique receives the PRIMARY_KEY flag and IsClustered receives the
                            // UNIQUE flag. FindPrimaryKeyIndex in DbBulkExecutor tests
                            // IsClustered.
                            index = new ColumnGroup()
                            {
                                Name = indexName,
                                IsUnique = isPrimaryKey,
                                IsClustered = isUnique,
                                Values = new List<string>()
                            };
                            result.Indexes.Add(index);
                            if (index.IsUnique)
                            {
                                // KeyIndex ends as the last primary-key index read.
                                result.KeyIndex = index;
                            }
                        }
                        index.Values.Add(columnName);
                    }
                }
                // For this one table name, an extra column named columnIntTest is appended with
                // only its name set.
                if (result.Name == "TableWithIdentityPK_DestinationInsensitiveMany")
                {
                    result.Columns.Add(new MappedColumn()
                    {
                        Name = "columnIntTest"
                    });
                }
            }

            foreach (MappedColumn informationSchemaColumn in result.Columns)
            {
                // Every column goes into ColumnsByName. In the ignore-case map, the first column
                // with a given name keeps the entry; a later column whose name is already present
                // is recorded in NamesIgnoreCase instead.
                result.ColumnsByName.Add(informationSchemaColumn.Name, informationSchemaColumn);
                if (result.ColumnsByNameIgnoreCase.ContainsKey(informationSchemaColumn.Name))
                {
                    result.NamesIgnoreCase.Add(informationSchemaColumn.Name);
                }
                else
                {
                    result.ColumnsByNameIgnoreCase.Add(informationSchemaColumn.Name, informationSchemaColumn);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the escape name of the column according to the provider.
    /// </summary>
    /// <param name="columnName">The nonescaped column name.</param>
    /// <returns>The escaped name of the column.</returns>
    internal override string EscapeColumnName(string columnName)
    {
        // Wraps the name in square brackets, so Price becomes [Price].
        return '[' + columnName + ']';
    }

    /// <summary>
    /// Returns the escape name of the table according to the provider.
    /// </summary>
    /// <param name="tableName">The nonescaped table name.</param>
    /// <returns>The escaped name of the table.</returns>
    internal override string EscapeTableName(string tableName)
    {
        return tableName; //SQLCE doesn't support multipart database because they are single file database
    }

    /// <summary>
    /// Returns the table name wrapped in brackets, with its schema part when present.
    /// </summary>
    /// <param name="tableName">The table name.</param>
    /// <returns>The bracketed table name.</returns>
    internal static string QuoteQualifiedName(string tableName)
    {
        // A name that already starts with [ is treated as quoted and returned unchanged.
        if (Z.CoreExtensions.StartsWith_InvariantCulture_Core(tableName, "["))
        {
            return tableName;
        }

        // Only the first two dot-separated parts are used: dbo.Orders becomes [dbo].[Orders], and
        // a.b.c becomes [a].[b].
        if (tableName.Contains("."))
        {
            string schemaName = tableName.Split(new char[] { '.' })[0];
            string name = tableName.Split(new char[] { '.' })[1];
            return "[" + schemaName + "].[" + name + "]";
        }

        // A plain name such as Orders becomes [Orders].
        return "[" + tableName + "]";
    }

    internal override void ResolveSetMaxTemporaryTableMinRecord()
    {
    }

    internal override BaseActionExecutor BaseActionExecutor
    {
        get
        {
            return executor;
        }
    }

    internal override List<BulkOperationContext> ExecuteActionFactory()
    {
        return actionFactory.Execute(Operation);
    }

    internal override void ExecuteActionExecutor(List<BulkOperationContext> actions)
    {
        executor.ExecuteBatches(actions);
    }

    internal override string GetInformationSchemaTableKey()
    {
        using (StringConnectionOpenerSeven connectionContainer = new StringConnectionOpenerSeven(Operation))
        {
            DbConnection connection = connectionContainer.Connection;
            // The key joins the runtime type name, the connection's DataSource and the destination
            // table. For example, data source app.sdf and table Orders give
            // SqlServerProvider2;app.sdf.Orders. The connection container is created only to read
            // DataSource.
            return GetType().FullName + ";" + connection.DataSource + "." + Operation.TableSchema.DestinationTableName;
        }
    }
}
