/*
 * Builds a Table description of the mapped entity set from the connection opened by
 * EffortConnectionSetup, then overrides the other subset-operation hooks. GetTable reads the table
 * info and the live table object, adds a column for each entity property, and marks primary key
 * and identity columns. It then indexes the columns by name. Column reading goes through
 * columnReader and column writing through writer, and writer is also exposed as Context.
 * GetSchemaName composes a key from the type, the connection string and the mapped name, and any
 * destination schema name is rejected.
 */
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using Z.EntityFramework.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;

internal class SchemaProvider2 : BulkSubsetOperationBase
{
    internal override Table GetTable()
    {
        Column identityColumn = null, column;

        // A MappedName such as "dbo.Orders" splits into tempSchemaName "dbo" and tableName
        // "Orders". A name without a dot keeps an empty schema and uses the whole name as the
        // table.
        string schemaName = Operation.Context.MappedName;
        var tempSchemaName = "";
        var tableName = schemaName;

        if (Operation.Context.MappedName.Contains("."))
        {
            tempSchemaName = Operation.Context.MappedName.Split('.')[0];
            tableName = schemaName.Substring(tempSchemaName.Length + 1);
        }

        var databaseSchema = new Table { Name = schemaName };

        using (var connectionSetup = new EffortConnectionSetup(Operation))
        {
            dynamic connection = connectionSetup.Connection;

            dynamic entityType = connection.GetTableInfo(tempSchemaName, tableName);

            dynamic entitySetBase = connection.GetTable(entityType);
            bool identityEnabled = true;
            if (entitySetBase != null)
            {
                // Reads the non-public instance field "identityEnabled" by reflection. If there is
                // no table object or no such field, identity stays enabled.
                dynamic identityEnabledField = entitySetBase.GetType().GetField("identityEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                if (identityEnabledField != null)
                {
                    identityEnabled = identityEnabledField.GetValue(entitySetBase);
                }
            }

            databaseSchema.EffortTableInfo = entityType;

            foreach (PropertyInfo property in entityType.Properties)
            {
                databaseSchema.Columns.Add(new Column { Name = property.Name, clrType = property.PropertyType });
            }

            foreach (PropertyInfo keymember in entityType.PrimaryKeyInfo.EntityKeyMembers)
            {
                // Single throws if no column, or more than one column, matches the key member's
                // name.
                column = databaseSchema.Columns.Single(i => i.Name == keymember.Name);
                column.IsPrimaryKey = true;
                databaseSchema.PrimaryKeys.Add(column);
            }

            // A column is only marked as identity when the table info has an identity field and
            // identity insertion is enabled on the live table.
            if (entityType.IdentityField != null && identityEnabled)
            {
                PropertyInfo identityField = (PropertyInfo)entityType.IdentityField;
                identityColumn = databaseSchema.Columns.Single(i => i.Name == identityField.Name);
                identityColumn.IsIdentity = true;
                databaseSchema.IdentityColumn = identityColumn;
            }
        }

        foreach (Column item in databaseSchema.Columns)
        {
            databaseSchema.ColumnsDictionary.Add(item.Name, item);
            // The first column with a given name goes into ColumnsDictionaryInsensitive. Later
            // columns whose name already has an entry there are only recorded in
            // DuplicateColumnNames.
            if (databaseSchema.ColumnsDictionaryInsensitive.ContainsKey(item.Name))
            {
                databaseSchema.DuplicateColumnNames.Add(item.Name);
            }
            else
            {
                databaseSchema.ColumnsDictionaryInsensitive.Add(item.Name, item);
            }
        }

        return databaseSchema;
    }

    internal override string QuoteName(string name)
    {
        return "[" + name + "]";
    }

    internal override string ToSubsetTableName(string name)
    {
        return name;
    }

    internal static string FormatQualifiedName(string name)
    {
        var tempSchemName = "";
        string namespaceName = "";

        // Names that already start with "[" are returned unchanged. "dbo.Orders" becomes
        // "[dbo].[Orders]", and "Orders" becomes "[Orders]".
        if (name.StartsWith("[", StringComparison.InvariantCulture)) return name;

        if (name.Contains("."))
        {
            tempSchemName = name.Split('.')[0];
            namespaceName = name.Split('.')[1];

            return "[" + tempSchemName + "]." + "[" + namespaceName + "]";
        }

        return "[" + name + "]";
    }

    internal override void Initialize()
    {
    }

    internal override BulkOperationExecutor Context
    {
        get { return writer; }
    }

    internal override List<BulkBatch> GetColumns()
    {
        return columnReader.Execute(Operation);
    }

    internal override void SetColumns(List<BulkBatch> sourceColumns)
    {
        writer.Execute(sourceColumns);
    }

    internal override string GetSchemaName()
    {
        using (var connectionContext = new ServerConnectionSetup(Operation))
        {
            DbConnection conn = connectionContext.Connection;

            // The key combines the provider type, the connection string and the mapped name. The
            // result differs per connection as well as per table.
            return GetType().FullName
                + ";"
                + conn.ConnectionString
                + "."
                + Operation.Context.MappedName;
        }
    }

    internal override string BuildQualifiedName(string tableName, string schemaName)
    {
        // Always throws, so this provider cannot build a name qualified with a separate schema.
        throw new Exception("Oops! Effort/NMemory do not support 'DestinationSchemaName'.");
    }

    /// <summary>
    /// This single writer instance serves both SetColumns and the Context property.
    /// </summary>
    private readonly BulkOperationWriter writer = new BulkOperationWriter();
    private readonly BasicOperationRunner columnReader = new BasicOperationRunner();
}
