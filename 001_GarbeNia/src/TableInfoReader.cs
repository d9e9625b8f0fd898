/*
 * Builds a Table description for the operation's target table from entity metadata that the
 * connection returns through dynamic calls: its columns, primary keys, identity column and name
 * lookups. It also supplies bracket quoting and a schema cache key, and passes batch planning and
 * execution to a runner and a provider it owns. GetTable opens its own connection and disposes it
 * before the name maps are filled.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using GarbeNia.Internal.InformationSchema;

internal class TableInfoReader : BulkOperationBase
{
    /// <summary>
    /// The same provider instance is exposed as BatchExecutor and receives the plans in RunBatches.
    /// </summary>
    private readonly BulkOperationProvider bulkOperationProvider = new BulkOperationProvider();
    private readonly BulkOperationRunner bulkOperationRunner = new BulkOperationRunner();

    internal override Table GetTable()
    {
        Column column = null;
        // The name is split at the first dot, so "dbo.Orders" gives schema "dbo" and table
        // "Orders", and "a.b.c" gives schema "a" and table "b.c". Without a dot the schema stays
        // empty and the full name is used as the table name.
        var tableFullName = Operation.Context.TableName;
        var schemaName = "";
        var tableName = tableFullName;
        if (Operation.Context.TableName.Contains("."))
        {
            schemaName = Operation.Context.TableName.Split('.')[0];
            tableName = tableFullName.Substring(schemaName.Length + 1);
        }
        // The Table keeps the unsplit name, although the lookup below uses the split parts.
        var table = new Table() { Name = tableFullName };

        using (var conn = new ConnectionInitializer09(Operation))
        {
            // The connection is typed dynamic, so GetTableInfo and GetTable are bound at run time
            // on whatever connection the initializer provides.
            dynamic dbConnection = conn.Connection;
            var dbType = dbConnection.GetTableInfo(schemaName, tableName);
            var clrType = dbConnection.GetTable(dbType);

            // Identity stays enabled unless the table object has a non-public instance field named
            // identityEnabled, read by reflection, whose value then decides.
            bool identityEnabled = true;
            if (clrType != null)
            {
                var identityEnabledField = clrType.GetType().GetField("identityEnabled", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.FlattenHierarchy);
                if (identityEnabledField != null)
                    identityEnabled = identityEnabledField.GetValue(clrType);
            }

            table.EntityTable = dbType;

            foreach (var item in dbType.Properties)
            {
                // Each property entry is cast to PropertyInfo, so an entry of any other type
                // throws InvalidCastException.
                var propertyInfo = (System.Reflection.PropertyInfo)item;

                table.Columns.Add(new Column()
                {
                    Name = propertyInfo.Name,
                    ClrType = propertyInfo.PropertyType
                });
            }

            foreach (var item in dbType.PrimaryKeyInfo.EntityKeyMembers)
            {
                var keyMember = (System.Reflection.PropertyInfo)item;
                // Single throws unless exactly one collected column has the key member's name.
                column = table.Columns.Single(x => x.Name == keyMember.Name);
                column.IsPrimaryKey = true;
                table.PrimaryKeys.Add(column);
            }

            // An identity column is set only when the metadata names one and the flag read above
            // is true.
            if (dbType.IdentityField != null && identityEnabled)
            {
                var identityField = (System.Reflection.PropertyInfo)dbType.IdentityField;
                table.IdentityColumn = table.Columns.Single(x => x.Name == identityField.Name);
                table.IdentityColumn.IsIdentity = true;
            }
        }

        // The name maps are filled after the connection is disposed, from the columns collected
        // above, in property order.
        foreach (Column column1 in table.Columns)
        {
            table.ColumnsByName.Add(column1.Name, column1);
            // The first column with a given name is kept in ColumnsByNameInsensitive; every later one with that name is
            // listed in DuplicateInsensitiveColumnNames. ColumnsByName.Add throws on the duplicate, though.
            if (table.ColumnsByNameInsensitive.ContainsKey(column1.Name))
                table.DuplicateInsensitiveColumnNames.Add(column1.Name);
            else
                table.ColumnsByNameInsensitive.Add(column1.Name, column1);
        }

        return table;
    }

    internal override string QuoteIdentifier(string column)
    {
        return "[" + column + "]";
    }

    internal override string EscapeValue(string schema)
    {
        return schema;
    }

    /// <summary>
    /// A name that already starts with a bracket is returned unchanged, "dbo.Orders" becomes
    /// "[dbo].[Orders]" and "Orders" becomes "[Orders]".
    /// </summary>
    internal static string QuoteQualifiedName(string s)
    {
        if (s.StartsWith("["))
            return s;

        if (s.Contains("."))
        {
            var schema = s.Split('.')[0];
            var field = s.Split('.')[1];

            return string.Concat(new object[] { '[', schema, ']', '.', '[', field, ']' });
        }

        return "[" + s + "]";
    }

    internal override void Refresh()
    {
    }

    internal override BulkExecutor4 BatchExecutor => bulkOperationProvider;

    internal override List<BulkBatch> PlanBatches()
    {
        return bulkOperationRunner.Execute(Operation);
    }

    internal override void RunBatches(List<BulkBatch> commandToTableDefined)
    {
        bulkOperationProvider.Execute(commandToTableDefined);
    }

    internal override string GetSchemaCacheKey()
    {
        using (var conn = new ConnectionInitializer10(Operation))
        {
            // A separate connection is opened just to read its connection string. For "dbo.Orders"
            // the key is the type's full name, ";", the connection string, "." and "dbo.Orders".
            var dbConnection = conn.Connection;

            return string.Concat(new[] { GetType().FullName, ";", dbConnection.ConnectionString, ".", Operation.Context.TableName });
        }
    }

    internal override string BuildSubsetName(string destinationTableName, string destinationSchemaName)
    {
        // Every call throws, so any destination schema name is rejected by this reader.
        throw new Exception("Oops! Effort/NMemory do not support 'DestinationSchemaName'.");
    }
}
