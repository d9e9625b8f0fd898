/*
 * Supplies the SQL Server parts of a bulk operation. It reads a destination table's columns and
 * indexes into a Table, bracket-quotes table and column names, and forms a schema cache key from
 * the connection's data source and the table name. Batch planning goes to a ResultCollector. Batch
 * running goes to one ChangeTrackingCommandHandler, the same object exposed as BatchExecutor.
 * GetTable and GetSchemaCacheKey each take their connection from a ConnectionInitializer10 built
 * on Operation and dispose it before returning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using GarbeNia;
using GarbeNia.Internal;
using Z.EntityFramework.Extensions; // Not required, added for support the auto-use of extensions.
using GarbeNia.Internal.InformationSchema;

internal class SqlServerSchemaProvider : BulkOperationBase
{
    #region AppendColumnName

    internal override void Refresh()
    {
    }

    #endregion

    #region BulkCopy

    /// <summary>
    /// Joins the provider type's full name, the connection's DataSource and the table name. For
    /// example, data source srv01 and table Orders give "SqlServerSchemaProvider;srv01.Orders". The
    /// connection is only read for its DataSource.
    /// </summary>
    internal override string GetSchemaCacheKey()
    {
        string sqlCopyTable;

        using (ConnectionInitializer10 connectionDatabaseInformation = new(Operation))
        {
            DbConnection connection = connectionDatabaseInformation.Connection;

            sqlCopyTable = GetType().FullName + ";" + connection.DataSource + "." + Operation.Context.TableName;
        }

        return sqlCopyTable;
    }

    #endregion

    #region BulkOperationDelegateFactory

    /// <summary>
    /// Returns the same handler instance that RunBatches uses.
    /// </summary>
    internal override BulkExecutor4 BatchExecutor
    {
        get { return _commandHandler; }
    }

    #endregion

    #region BulkOperationGetAllMatchingEntities

    /// <summary>
    /// Delegates to the ResultCollector field, so planning runs a BatchActionPlanner with none of
    /// its disable or skip flags set.
    /// </summary>
    internal override System.Collections.Generic.List<BulkBatch> PlanBatches()
    {
        return _resultCollector.Execute(Operation);
    }

    #endregion

    #region BulkOperationHandleMatchedEntities

    /// <summary>
    /// Passes the batch list, such as the one PlanBatches returns, straight to the shared command
    /// handler.
    /// </summary>
    internal override void RunBatches(System.Collections.Generic.List<BulkBatch> i)
    {
        _commandHandler.Execute(i);
    }

    #endregion

    #region CreateSchema

    /// <summary>
    /// Reads the columns from the result schema of an empty query, then the indexes from
    /// INFORMATION_SCHEMA, and finally fills the by-name lookups from the columns it has read.
    /// </summary>
    internal override Table GetTable()
    {
        string columnName, key;
        bool isPrimaryKey, isUnique;

        Table table = new() { Name = Operation.Context.TableName };

        using (var connectionDatabaseInformation = new ConnectionInitializer10(Operation))
        {
            using (DbCommand command = connectionDatabaseInformation.Connection.CreateCommand())
            {
                #region Columns

                // Both queries reuse this command, so setting Transaction once makes both run
                // under Operation.Transaction.
                command.Transaction = Operation.Transaction;
                // TOP 0 returns no rows, only the result schema; KeyInfo asks the provider to
                // include key and identity details such as IsKey.
                command.CommandText = "SELECT TOP 0 * FROM " + QuoteTableName(Operation.Context.TableName) + ";";

                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow rowschema in reader.GetSchemaTable_Core().Rows)
                    {
                        Column tableColumn = new() { EscapedName = "[" + rowschema["ColumnName"] + "]", Name = rowschema["ColumnName"].ToString(), Ordinal = Convert.ToInt32(rowschema["ColumnOrdinal"]), Size = Convert.ToInt32(rowschema["ColumnSize"]), IsPrimaryKey = Convert.ToBoolean(rowschema["IsKey"]), IsIdentity = Convert.ToBoolean(rowschema["IsIdentity"]), DbType = rowschema["ProviderType"] };

                        // If more than one column reports identity, the last one read is kept.
                        if (tableColumn.IsIdentity)
                        {
                            table.IdentityColumn = tableColumn;
                        }

                        if (tableColumn.IsPrimaryKey)
                        {
                            table.PrimaryKeys.Add(tableColumn);
                        }

                        table.Columns.Add(tableColumn);
                    }
                }

                #endregion

                #region Indexes

                key = """

                    SELECT A.INDEX_NAME, B.COLUMN_NAME, B.ORDINAL_POSITION, PRIMARY_KEY AS IsPrimaryKey, [UNIQUE] AS IsUnique
                    FROM INFORMATION_SCHEMA.INDEXES AS A
                    INNER JOIN INFORMATION_SCHEMA.COLUMNS AS B ON  A.COLUMN_NAME = B.COLUMN_NAME  and A.TABLE_NAME = B.TABLE_NAME 
                    WHERE A.TABLE_NAME = '@(Model.DestinationTableName)'
                    ORDER BY INDEX_NAME, ORDINAL_POSITION
                    
                    """;

                // Single quotes are doubled because the name sits inside a quoted string literal,
                // so O'Brien becomes O''Brien.
                key = key.Replace("@(Model.DestinationTableName)", Operation.Context.TableName?.Replace("'", "''"));
                command.CommandText = key;

                using (var reader = command.ExecuteReader())
                {
                    // Indexes is replaced with a new empty list even when the query returns no
                    // rows.
                    table.Indexes = [];

                    // Starts null so that the first row always creates an index.
                    IndexInfo index = null!;
                    while (reader.Read())
                    {
                        var indexName = reader.GetString(reader.GetOrdinal("INDEX_NAME"));

                        columnName = reader.GetString(reader.GetOrdinal("COLUMN_NAME"));
                        isPrimaryKey = reader.GetBoolean(reader.GetOrdinal("IsPrimaryKey"));
                        isUnique = reader.GetBoolean(reader.GetOrdinal("IsUnique"));

                        // Rows come ordered by INDEX_NAME then ORDINAL_POSITION, so each index's
                        // columns arrive together, and a new IndexInfo starts when the name
                        // changes. For example, rows (PK_O, Id), (IX_A, X), (IX_A, Y) give PK_O
                        // with [Id] and IX_A with [X, Y].
                        if (index is null || index.Name != indexName)
                        {
                            index = new IndexInfo() { Name = indexName, IsPrimaryKey = isPrimaryKey, IsUnique = isUnique, ColumnNames = [] };
                            table.Indexes.Add(index);

                            if (index.IsPrimaryKey)
                            {
                                // When several indexes report a primary key, the last one read is
                                // kept.
                                table.PrimaryKeyIndex = index;
                            }
                        }

                        index.ColumnNames.Add(columnName);
                    }
                }

                #endregion
            }
        }
        #region Cache Not Insensitive Column

        // Caching
        foreach (Column column in table.Columns)
        {
            // Runs after the connection is disposed and uses only the columns gathered above; each
            // column goes into ColumnsByName under its Name.
            table.ColumnsByName.Add(column.Name, column);
            // A name already in ColumnsByNameInsensitive is recorded in DuplicateInsensitiveColumnNames instead of replacing the first column.
            if (table.ColumnsByNameInsensitive.ContainsKey(column.Name))
            {
                table.DuplicateInsensitiveColumnNames.Add(column.Name);
            }
            else
            {
                table.ColumnsByNameInsensitive.Add(column.Name, column);
            }
        }

        #endregion

        return table;
    }

    #endregion

    #region EscapeName

    /// <summary>
    /// Wraps the name in brackets as given, so Id becomes [Id].
    /// </summary>
    internal override string QuoteIdentifier(string value)
    {
        return "[" + value + "]";
    }

    /// <summary>
    /// Returns the value unchanged.
    /// </summary>
    internal override string EscapeValue(string value)
    {
        return value;
    }

    #endregion

    #region DestinationTableName

    /// <summary>
    /// A name that starts with [ is taken as already quoted and returned unchanged, for example
    /// [dbo].[Orders].
    /// </summary>
    internal static string QuoteTableName(string destinationTableName)
    {
        if (!destinationTableName.StartsWith_InvariantCulture_Core("["))
        {
            if (destinationTableName.Contains("."))
            {
                // Each dot-separated part is bracketed, so "a.b.c" becomes "[a].[b].[c]"; "]" is
                // doubled in each part.
                return "[" + string.Join("].[", destinationTableName.Split('.').Select(x => x.Replace("]", "]]"))) + "]";
            }
            else
            {
                // A single-part name such as Ord]ers becomes [Ord]]ers].
                return "[" + destinationTableName.Replace("]", "]]") + "]";
            }
        }

        return destinationTableName;
    }

    #endregion

    #region GetTableSchemaColumnName

    internal override string BuildSubsetName(string columnWithTable, string columnName)
    {
        columnWithTable = columnWithTable.Trim();
        // The table part is trimmed and bracketed unless it already starts with [, and the column
        // part is appended as given. Both (" t ", "Id") and ("[t]", "Id") give [t].Id.
        return (columnWithTable.StartsWith_InvariantCulture_Core("[") ? columnWithTable : "[" + columnWithTable + "]") + "." + columnName;
    }

    #endregion

    /// <summary>
    /// One handler per provider instance, shared by BatchExecutor and RunBatches.
    /// </summary>
    private readonly ChangeTrackingCommandHandler _commandHandler = new ChangeTrackingCommandHandler();
    private readonly ResultCollector _resultCollector = new ResultCollector();
}
