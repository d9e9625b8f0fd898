using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Z.EntityFramework.Extensions;

internal class InMemoryDialect : BulkOperationBase
{
    private readonly InMemoryBulkStrategy ExecuteProviderMemory = new InMemoryBulkStrategy();
    private readonly BulkExecutor BatchDeleteProvider = new BulkExecutor();

    #region Methods

    /// <summary>Gets the schema table information.</summary>
    /// <returns>The schema information of the table.</returns>
    internal override Table GetTable()
    {
        // The entity type is matched by comparing its full table name with the operation's table
        // name, and the first match wins.
        var entityType = Operation.OriginalContext.Model.GetEntityTypes().FirstOrDefault(x => BulkOperationExtensions2.GetFullTableName(x, false) == Operation.Context.TableName);

        // An unknown table stops the operation here, before any column is built.
        if (entityType == null)
            throw new Exception("Oops! The entity type cannot be found: " + Operation.Context.TableName);

        var tableName = Operation.Context.TableName;
        var schemaTable = new Table { Name = tableName };

        var entityTypeZInfo = entityType.ToZInfo();


        // Only the declared properties are read here; owned child types are added after this loop.
        foreach (var property in entityTypeZInfo.PropertiesWithDerivedFalse)
        {
            var propertyZInfo = property.ToZInfo();
            var column = new GarbeNia.Internal.InformationSchema.Column
            {
                Name = propertyZInfo.GetColumnName(entityTypeZInfo),
                ClrType = property.ClrType,
                IsPrimaryKey = propertyZInfo.IsKey
            };

            schemaTable.Columns.Add(column);

            // A table holds at most one identity column, so once one is set, later properties are
            // never checked.
            if (schemaTable.IdentityColumn == null)
            {
                if (property.ValueGenerated == ValueGenerated.OnAdd)
                {
                    if (propertyZInfo.IsKey)
                    {
                        // The key is marked as identity unless the insert sends the key column.
                        if (!Operation.ShouldUseKeyColumn(BulkOperationActionType.Insert, propertyZInfo))
                        {
                            column.IsIdentity = true;
                            schemaTable.IdentityColumn = column;
                        }
                    }
                }
            }
        }

        // Owned types keep their columns in the owner's table, so each one that refers to this
        // entity adds its columns to the same schema.
        var foreignKeyList = entityType.GetReferencingForeignKeys().Where(x => x.DeclaringEntityType.ToZInfo().IsOwned).ToList();

        if (foreignKeyList.Count > 0)
        {
            AddForeignKeyColumns(foreignKeyList, schemaTable);
        }

        // The column dictionaries are filled only after owned columns are added, so they include
        // them.
        foreach (var column in schemaTable.Columns)
        {
            schemaTable.ColumnsByName.Add(column.Name, column);
            // A name already seen in another case goes into DuplicateInsensitiveColumnNames
            // instead of being added twice; a column shared by an owner and an owned type is in
            // Columns once (AddForeignKeyColumns), so ColumnsByName.Add meets no duplicate.
            if (schemaTable.ColumnsByNameInsensitive.ContainsKey(column.Name))
            {
                schemaTable.DuplicateInsensitiveColumnNames.Add(column.Name);
            }
            else
            {
                schemaTable.ColumnsByNameInsensitive.Add(column.Name, column);
            }
        }

        return schemaTable;
    }

    public static void AddForeignKeyColumns(List<IForeignKey> foreignKeyList, Table schemaTable)
    {
        foreach (var foreignKey in foreignKeyList)
        {
            var properties = foreignKey.DeclaringEntityType.GetProperties();
            var entityTypeZInfo = foreignKey.DeclaringEntityType.ToZInfo();

            foreach (var property in properties)
            {
                var propertyZInfo = property.ToZInfo();
                var column = new GarbeNia.Internal.InformationSchema.Column
                {
                    Name = propertyZInfo.GetColumnName(entityTypeZInfo),
                    ClrType = property.ClrType,
                    IsPrimaryKey = propertyZInfo.IsKey,
                };

                // An owned type's key is the owner's key column, which the table already holds.
                if (schemaTable.Columns.Any(x => x.Name == column.Name))
                    continue;

                schemaTable.Columns.Add(column);

                // Owned columns can supply the identity only if the owner's properties left none.
                if (schemaTable.IdentityColumn == null)
                {
                    if (property.ValueGenerated == ValueGenerated.OnAdd)
                    {
                        if (propertyZInfo.IsKey)
                        {
                            column.IsIdentity = true;
                            schemaTable.IdentityColumn = column;
                        }
                    }
                }
            }

            // Owned types can own further types, so the walk recurses until no owned type refers
            // back.
            var ownedForeignKeyList = foreignKey.DeclaringEntityType.GetReferencingForeignKeys().Where(x => x.DeclaringEntityType.ToZInfo().IsOwned).ToList();

            if (ownedForeignKeyList.Count > 0)
            {
                AddForeignKeyColumns(ownedForeignKeyList, schemaTable);
            }
        }
    }

    /// <summary>
    /// Quotes the table or column with brackets.
    /// </summary>
    /// <param name="tableOrColumn">The text.</param>
    /// <returns>The quote name.</returns>
    internal override string QuoteIdentifier(string tableOrColumn)
    {
        return $"[{tableOrColumn}]";
    }

    /// <summary>
    /// Returns the value unchanged.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>The same value.</returns>
    internal override string EscapeValue(string value)
    {
        return value;
    }

    /// <summary>
    /// Quotes the table name using separator and brackets.
    /// </summary>
    /// <param name="tableOrColumn">The text.</param>
    /// <returns>The quote name.</returns>
    internal static string QuoteTableName(string tableOrColumn)
    {
        // A name that already starts with a bracket is taken as quoted and returned unchanged.
        if (GarbeNia.Internal.CoreExtensions.StartsWith_InvariantCulture_Core(tableOrColumn, "["))
            return tableOrColumn;

        if (tableOrColumn.Contains("."))
        {
            // Only the first two dot-separated parts are used: "dbo.Orders" gives
            // "[dbo].[Orders]", and any third part is dropped.
            var schema = tableOrColumn.Split('.')[0];
            var table = tableOrColumn.Split('.')[1];
            return $"[{schema}].[{table}]";
        }
        else
        {
            return $"[{tableOrColumn}]";
        }
    }

    /// <summary>
    /// Called after the bulk operation is done.
    /// </summary>
    internal override void Refresh()
    {
    }

    /// <summary>
    /// Gets the execute provider.
    /// </summary>
    /// <value> The type of the provider.</value>
    internal override BulkExecutor4 BatchExecutor
    {
        get
        {
            return ExecuteProviderMemory;
        }
    }

    /// <summary>
    /// Plans the batches of the bulk operation.
    /// </summary>
    /// <returns>
    /// Returns the batches to execute.
    /// </returns>
    internal override List<BulkBatch> PlanBatches()
    {
        return BatchDeleteProvider.Execute(Operation);
    }

    /// <summary>Executes with the right-provider the specified batches.</summary>
    /// <param name="bulkOperations">The batches.</param>
    internal override void RunBatches(List<BulkBatch> bulkOperations)
    {
        ExecuteProviderMemory.Execute(bulkOperations);
    }

    /// <summary>Gets the connection string with information like database name, server, etc..</summary>
    /// <returns>The connection string.</returns>
    internal override string GetSchemaCacheKey()
    {
        // The key joins the dialect type, the connection string and the table name, for example
        // "Type;conn.dbo.Orders".
        using (var connectionInitializer = new ConnectionInitializer10(Operation))
        {
            var values = new string[]
            {
                GetType().FullName,
                ";",
                connectionInitializer.Connection.ConnectionString,
                ".",
                Operation.Context.TableName
            };

            return string.Concat(values);
        }
    }

    /// <summary>Set the destination schema name.</summary>
    /// <param name="schemaName">The source schema name.</param>
    /// <param name="destinationSchema">The destination schema name.</param>
    /// <returns>Destination schema name.</returns>
    internal override string BuildSubsetName(string schemaName, string destinationSchema)
    {
        // The in-memory provider has no schemas, so any destination schema name is refused.
        throw new Exception("Oops! EF InMemory Provider do not support 'DestinationSchemaName'.");
    }

    #endregion Methods
}
