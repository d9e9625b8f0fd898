/*
 * Builds table metadata for bulk operations against an in-memory database by reading table info
 * through a dynamically typed connection, and supplies the naming, cache-key and execution hooks
 * the base provider calls. GetInformationSchemaTable splits the destination name, loads columns,
 * primary keys and the identity column, then indexes the columns by name. Planning goes to
 * legacyRunner and running goes to contextExecutor, which is the same instance that Executor
 * exposes.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class MemoryDatabaseSchemaProvider : BulkTableProvider
{
    private readonly BulkOperationExecutor3 contextExecutor = new BulkOperationExecutor3();
    private readonly LegacyOperationRunner legacyRunner = new LegacyOperationRunner();

    internal override Table GetInformationSchemaTable()
    {
        Column column = default, primaryKeyColumn = default;

        var destinationTableName = this.Operation.context.DestinationTableName;
        var destinationSchemaName = "";
        var destinationSchemaOrTableName = destinationTableName;

        // Splits at the first dot, so "dbo.Orders" gives schema "dbo" and table "Orders". Without
        // a dot, the whole destination name is used as the table name.
        if (this.Operation.context.DestinationTableName.Contains("."))
        {
            destinationSchemaName = this.Operation.context.DestinationTableName.Split('.')[0];
            destinationSchemaOrTableName = destinationTableName.Substring(destinationSchemaName.Length + 1);
        }

        var table = new Table { Name = destinationTableName };

        using (var opener = new EffortConnectionOpener(this.Operation))
        {
            dynamic connection = opener.Connection;

            var tableInfoDynamic = connection.GetTableInfo(destinationSchemaName, destinationSchemaOrTableName);
            var tableDynamic = connection.GetTable(tableInfoDynamic);
            // Identity is treated as enabled unless the table object has a non-public
            // identityEnabled field that says otherwise. It stays true when the table is not found
            // or the field is absent.
            bool identityEnabled = true;

            if (tableDynamic != null)
            {
                var identityEnabledField = tableDynamic.GetType().GetField("identityEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                if (identityEnabledField != null)
                {
                    identityEnabled = (bool)identityEnabledField.GetValue(tableDynamic);
                }
            }

            table.DbObject = tableInfoDynamic;

            foreach (var item in tableInfoDynamic.Properties)
            {
                var c = (PropertyInfo)item;
                table.Columns.Add(new Column { Name = c.Name, ClrType = c.PropertyType });
            }

            // Single throws if a key member has no column with its name or matches more than one
            // column.
            foreach (var item in tableInfoDynamic.PrimaryKeyInfo.EntityKeyMembers)
            {
                var c = (PropertyInfo)item;
                column = table.Columns.Single(col => col.Name == c.Name);
                column.IsPrimaryKey = true;
                table.PrimaryKeys.Add(column);
            }

            // A column is marked as identity only when the table info names an identity field and
            // identity is enabled.
            if (tableInfoDynamic.IdentityField != null && identityEnabled)
            {
                var identityPropertyInfo = (PropertyInfo)tableInfoDynamic.IdentityField;
                primaryKeyColumn = table.Columns.Single(col => col.Name == identityPropertyInfo.Name);
                primaryKeyColumn.IsIdentity = true;

                table.IdentityColumn = primaryKeyColumn;
            }
        }

        // ColumnsByName.Add throws on a repeated name before the duplicate check below runs,
        // so DuplicateColumnNames is filled only if that add succeeds.
        foreach (var c in table.Columns)
        {
            table.ColumnsByName.Add(c.Name, c);
            // When a name is already a key in ColumnsByNameIgnoreCase, the first column keeps the
            // entry and the name is recorded in DuplicateColumnNames.
            if (table.ColumnsByNameIgnoreCase.ContainsKey(c.Name))
            {
                table.DuplicateColumnNames.Add(c.Name);
            }
            else
            {
                table.ColumnsByNameIgnoreCase.Add(c.Name, c);
            }
        }

        return table;
    }

    /// <summary>
    /// Always adds brackets, so "Id" becomes "[Id]", even if the name is already bracketed.
    /// </summary>
    internal override string QualifyName(string columnName)
    {
        return "[" + columnName + "]";
    }

    internal override string NormalizeName(string columnName)
    {
        return columnName;
    }

    /// <summary>
    /// A name that is already bracketed is returned unchanged. "dbo.Orders" becomes
    /// "[dbo].[Orders]", and "Id" becomes "[Id]".
    /// </summary>
    internal static string BracketQualifyName(string columnName)
    {
        if (columnName.StartsWith_InvariantCulture_Core("["))
        {
            return columnName;
        }

        if (columnName.Contains("."))
        {
            var schema = columnName.Split('.')[0];
            var name = columnName.Split('.')[1];
            return "[" + schema + "].[" + name + "]";
        }
        else
        {
            return "[" + columnName + "]";
        }
    }

    internal override void Prepare()
    {
    }

    /// <summary>
    /// Returns the same executor that RunActions uses, so both work on one instance.
    /// </summary>
    internal override BulkOperationExecutor2 Executor
    {
        get
        {
            return contextExecutor;
        }
    }

    internal override List<OperationContext> PlanActions()
    {
        return legacyRunner.Execute(this.Operation);
    }

    internal override void RunActions(List<OperationContext> actions)
    {
        contextExecutor.Execute(actions);
    }

    /// <summary>
    /// The key joins the provider type name, the connection string and the destination table name.
    /// Different tables or connections therefore get separate cache entries.
    /// </summary>
    internal override string GetSchemaCacheKey()
    {
        using (var opener = new StringConnectionOpener(this.Operation))
        {
            DbConnection connection = opener.Connection;
            return GetType().FullName + ";" + connection.ConnectionString + "." + this.Operation.context.DestinationTableName;
        }
    }

    /// <summary>
    /// Always throws, so this provider cannot build subset names.
    /// </summary>
    internal override string BuildSubsetName(string columnName, string basedNameOn)
    {
        throw new Exception("Oops! Effort/NMemory do not support 'DestinationSchemaName'.");
    }
}
