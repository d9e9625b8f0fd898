/*
 * Builds column metadata for a bulk operation's destination table by querying the connection at
 * run time, and supplies name quoting and subset load and save for the base bulk operation.
 * GetInformationTable splits the destination name, asks the connection for the table's descriptor
 * and table object, and turns the descriptor's properties into columns, primary keys and an
 * optional identity column, then fills the name lookups. Loading and saving subsets go to the two
 * private fields. GetTableName builds a key from the type, connection string and destination name,
 * and BuildSubsetQuery always throws.
 */
using GarbeNia;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;
using InformationSchema = GarbeNia.Internal.InformationSchema;

internal class EffortOperation : SubsetBulkOperation
{
    internal override InformationSchema.Table GetInformationTable()
    {
        InformationSchema.Column identityColumn = null;
        InformationSchema.Column primaryKeyColumn = null;
        var tableName = Operation.Context.DestinationTableName;
        var schemaName = "";
        var objectName = tableName;
        // Only the first dot splits the name: "dbo.Orders" gives schema "dbo" and object "Orders",
        // while a name without a dot keeps an empty schema and the whole name as object.
        if (Operation.Context.DestinationTableName.Contains("."))
        {
            schemaName = Operation.Context.DestinationTableName.Split('.')[0];
            objectName = tableName.Substring(schemaName.Length + 1);
        }
        var resultTable = new InformationSchema.Table { Name = tableName };
        using (var connectionInitializer = new ThrowingConnectionInitializer(Operation))
        {
            // The connection is dynamic, so GetTableInfo and GetTable are resolved at run time on
            // whatever type it holds.
            dynamic db = connectionInitializer.Connection;
            dynamic tableInfo = db.GetTableInfo(schemaName, objectName);
            dynamic table = db.GetTable(tableInfo);
            // Starts as true, so the identity column is still marked when the table is null or has
            // no such field.
            bool identityEnabled = true;
            if (table != null)
            {
                // identityEnabled is a non-public instance field, so only reflection can read it.
                var identityEnabledField = table.GetType().GetField("identityEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                if (identityEnabledField != null)
                {
                    identityEnabled = identityEnabledField.GetValue(table);
                }
            }
            // Tag keeps the descriptor on the result for code that reads it later.
            resultTable.Tag = tableInfo;
            foreach (PropertyInfo propertyInfo in tableInfo.Properties)
            {
                resultTable.Columns.Add(new InformationSchema.Column { Name = propertyInfo.Name, ClrType = propertyInfo.PropertyType });
            }

            //primary keys
            foreach (PropertyInfo primaryKeyProperty in tableInfo.PrimaryKeyInfo.EntityKeyMembers)
            {
                // Single needs exactly one column with the key member's name, and throws
                // otherwise.
                primaryKeyColumn = resultTable.Columns.Single(x => x.Name == primaryKeyProperty.Name);
                primaryKeyColumn.IsPrimaryKey = true;
                resultTable.PrimaryKeys.Add(primaryKeyColumn);
            }

            //identity
            if (tableInfo.IdentityField != null && identityEnabled)
            {
                var identityProperty = (PropertyInfo)tableInfo.IdentityField;
                identityColumn = resultTable.Columns.Single(x => x.Name == identityProperty.Name);
                identityColumn.IsIdentity = true;
                resultTable.IdentityColumn = identityColumn;
            }
        }

        foreach (var column in resultTable.Columns)
        {
            // Add throws on an exact duplicate name. A name already in ColumnsByNameIgnoreCase
            // goes to CaseDuplicateNames instead, so that map keeps the first column.
            resultTable.ColumnsByName.Add(column.Name, column);
            if (resultTable.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
            {
                resultTable.CaseDuplicateNames.Add(column.Name);
            }
            else
            {
                resultTable.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }
        }

        return resultTable;
    }

    internal override string BuildSubsetName(string name)
    {
        // For example, "Orders" becomes "[Orders]".
        return '[' + name + ']';
    }

    internal override string GetSubsetName(string name)
    {
        return name;
    }

    internal static string QuoteSchemaAndTable(string name)
    {
        // Names starting with "[" are returned unchanged. "dbo.Orders" becomes "[dbo].[Orders]",
        // and only the first two dot parts are used.
        if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "["))
            return name;
        else if (name.Contains("."))
        {
            var names = name.Split('.');
            var schemaName = names[0];
            var objectName = names[1];
            return '[' + schemaName + ']' + '.' + '[' + objectName + ']';
        }
        else
        {
            return '[' + name + ']';
        }
    }

    internal override void Prepare()
    {
    }

    internal override BulkOperationProcessor Dialect => bulkProvider;

    internal override List<BulkOperationContext> GetSubsetItems()
    {
        return subsetLoader.Execute(this.Operation);
    }

    internal override void SetSubsetItems(List<BulkOperationContext> subsetItems)
    {
        bulkProvider.Execute(subsetItems);
    }

    internal override string GetTableName()
    {
        // The result has the form "<type full name>;<connection string>.<destination name>", so
        // the same table on different connections gives different keys.
        using (var connectionInitializer = new LazyConnectionInitializer(Operation))
        {
            DbConnection connection = connectionInitializer.Connection;
            return GetType().FullName + ";" + connection.ConnectionString + "." + Operation.Context.DestinationTableName;
        }
    }

    internal override string BuildSubsetQuery(string schemaName, string tableName)
    {
        // Schema-qualified subset queries are refused here in every case.
        throw new Exception("Oops! Effort/NMemory do not support 'DestinationSchemaName'.");
    }

    private readonly EntityBulkProvider bulkProvider = new EntityBulkProvider();

    private readonly DefaultExecutor subsetLoader = new DefaultExecutor();
}
