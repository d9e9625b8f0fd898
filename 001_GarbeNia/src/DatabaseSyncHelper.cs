/*
 * Copies current database values back into the given entities by running a read-only BulkMerge,
 * and accepts SQL Server only. It finds the entity's metadata, then picks the columns to sync and
 * the key to match on. When the options name no sync properties, it takes the column of each
 * non-shadow property in PropertiesWithDerivedFalse and rejects duplicate column names. A keyless
 * entity needs explicit key columns. The chosen columns and any remaining options are then handed
 * to the merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Plus;
using GarbeNia;

// ReSharper disable once CheckNamespace
internal class DatabaseSyncHelper
{
    public static void
        Execute<TEntity>(DbContext context, IEnumerable<object> entities,
            SyncPropertiesFromDatabaseValuesOptions<TEntity> syncOptions, Type Entity) where TEntity : class
    {
        // The provider is recognised by the assembly name of the registered IDatabaseCreator
        // service, so any other provider throws before any metadata is read.
        if (context.Database.GetService<IDatabaseCreator>().GetType().GetTypeInfo().Assembly.GetName().Name !=
            "Microsoft.EntityFrameworkCore.SqlServer")
        {
            throw new Exception("Oops! Only SQL Server is supported at this moment for the method `SyncPropertiesFromDatabaseValues`.");
        }

        // Metadata is looked up by the runtime type passed as Entity, not by TEntity. A type that
        // is not in the model throws.
        var entityType = context.Model.ToZInfo().FindEntityType(Entity);
        if (entityType == null)
            throw new Exception("Oops! The entity type for the type '" + Entity.FullName + " has not been found.");

        var entityTypeZInfo = entityType.ToZInfo();

        // This list stays null when the caller supplied sync names or a sync expression. The merge
        // callback relies on that null to use the caller's choice instead.
        List<string> syncPropertyNames = null;
        if(syncOptions == null || (syncOptions.SyncPropertyNames == null &&
                  syncOptions.SyncPropertyExpression == null))
        {
            syncPropertyNames = new List<string>();
            foreach (var prop in entityTypeZInfo.PropertiesWithDerivedFalse.Select(i => i.ToZInfo()).Where(i => i.IsShadowProperty == false))
            {
                syncPropertyNames.Add(prop.GetColumnName(entityTypeZInfo));
            }

            // BulkMerge doesn't allow duplicate properties for Sync/Update/Excluded column
            // This is very unlikely, should only happens for entity partially mapped that intersec with another entity
            var syncColumnNamesWithDuplicateProperties = syncPropertyNames.GroupBy(i => i).Where(i => i.Count() > 1).ToList();
            // For example, if two properties both map to a column "Name", that group has a count
            // of 2 and the exception lists "Name".
            if (syncColumnNamesWithDuplicateProperties.Any())
            {
                var duplicatedColumnNames = string.Join(", ", syncPropertyNames.GroupBy(i => i).Where(i => i.Count() > 1).Select(i => i.Key));
                throw new Exception("Oops! The method 'SyncPropertiesFromDatabaseValues' doesn't support scenario when a property names can be found more than once. The entity type: '" + entityType.Name + "' has those following property found more than once '" + duplicatedColumnNames + "'.");
            }
        }

        // Keyless entities are rejected only when the caller gave no key columns. Supplying
        // ColumnPrimaryKeyNames or ColumnPrimaryKeyExpression allows them.
        if (syncOptions == null || (syncOptions.ColumnPrimaryKeyExpression == null && syncOptions.ColumnPrimaryKeyNames == null))
        {
            if (entityTypeZInfo.IsKeyless)
            {
                throw new Exception("Oops! No key has been found in the entity type '" + entityType.Name + "'. Keyless entity is not supported if you don't specify a 'ColumnPrimaryKeyExpression' or 'ColumnPrimaryKeyNames'.");
            }
        }

        context.BulkMerge<TEntity>(entities, op =>
        {
            if (syncPropertyNames == null)
            {
                // Reaching here means syncOptions is not null, because the list is left null only
                // when the options carry names or an expression.
                op.ColumnInputOutputNames = syncOptions.SyncPropertyNames;
                op.ColumnInputOutputExpression = syncOptions.SyncPropertyExpression;
            }
            else
            {
                op.ColumnInputOutputNames = syncPropertyNames;
            }

            // With null options the merge keeps its default key and ignores no output columns.
            if (syncOptions != null)
            {
                op.ColumnPrimaryKeyExpression = syncOptions.ColumnPrimaryKeyExpression;
                op.ColumnPrimaryKeyNames = syncOptions.ColumnPrimaryKeyNames;
                op.MergePrimaryKeyAndFormula = syncOptions.PrimaryKeyAndFormula;
                op.IgnoreColumnOutputExpression = syncOptions.IgnorePropertyExpression;
                op.IgnoreColumnOutputNames = syncOptions.IgnorePropertyNames;
                op.OutputValuesOnly = syncOptions.OutputValuesOnly;
                op.InputValuesOnly = syncOptions.InputValuesOnly;
            }

            // These three settings come after the options are copied, so no option can override
            // them. Batches hold up to one million entities.
            op.BatchSize = 1000000;
            op.IsReadOnly = true;
            op.IsSyncFromDatabaseValues = true;
        });
    }
}
