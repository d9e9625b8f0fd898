/*
 * Builds and prepares one bulk operation for each table-mapped entity type in the given list so
 * that their mappings are converted ahead of use. Each entity type is converted to its extended
 * metadata and skipped if conversion fails; TPT types also pull in their base types. A shared
 * processing state collects the operations and remembers which types were already handled. Every
 * collected operation then receives the in-memory flag and the context, and runs its mapping
 * preparation inside an opened connection scope, with failures ignored per operation.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal class BulkOperationPreparer
{
    internal static void RunBulkOperations(DbContext context, List<IEntityType> entityTypes)
    {
        var state = new ProcessingState();
        state.Context = context;
        state.Operations = new List<BulkOperation>();
        // Holds the types already handled, so a type reached both directly and as a TPT base type
        // yields only one operation.
        state.VisitedTypes = new HashSet<EntityTypeZInfo>();

        foreach (var entityType in entityTypes)
        {
            EntityTypeZInfo entityTypeZInfo = null;
            try
            {
                entityTypeZInfo = entityType.ToZInfo();
            }
            catch
            {
                // If we cannot convert this entity type, we ignore it.
                entityTypeZInfo = null;
            }

            if (entityTypeZInfo == null)
            {
                continue;
            }

            state.VisitEntityType(entityTypeZInfo);

            // Add base types for TPT
            if (entityTypeZInfo.IsTPT)
            {
                // Under TPT each base type maps to its own table, so it needs its own operation.
                entityTypeZInfo.AllBaseTypeInfosAscending.ForEach(baseEntityTypeInfo =>
                {
                    state.VisitEntityType(baseEntityTypeInfo);
                });
            }
        }

        state.IsInMemory = BulkOperationExtensions2.IsInMemoryProvider(state.Context);
        // The flag is applied only after every operation exists, because the connection choice
        // below depends on it.
        state.Operations.ForEach(state.ApplyInMemoryFlag);

        foreach (var bop in state.Operations)
        {
            try
            {
                BulkOperationExtensions2.AssignContext(bop, state.Context);
                // In-memory providers get a connection wrapped around the operation's in-memory
                // context; other providers reopen the operation's own connection.
                using (var connectionScope = bop.IsEFCoreInMemory ? new OpenedConnectionScope(new ContextDbConnection(bop.InMemoryContext), false) : new OpenedConnectionScope(bop.Connection, false))
                {
                    bop.Connection = connectionScope.connection;
                    bop.BulkOperationPrepareMappingConvertion();
                }
            }
            catch
            {
            }
        }
    }

    private sealed class ProcessingState
    {
        public HashSet<EntityTypeZInfo> VisitedTypes;
        public DbContext Context;
        public List<BulkOperation> Operations;
        public bool IsInMemory;

        internal void VisitEntityType(EntityTypeZInfo entityTypeZInfo)
        {
            if (VisitedTypes.Contains(entityTypeZInfo))
            {
                return;
            }

            // Owned types stored in their owner's table get no operation of their own and are
            // never added to the visited set.
            if (entityTypeZInfo.IsOwnedSameTable)
            {
                return;
            }

            var bop = new BulkOperation();
            BulkOperationExtensions2.SetDestinationTableName(bop, entityTypeZInfo.InnerEntityType, Context);
            // A type whose destination table name comes back null or empty adds no operation but
            // is still marked visited.
            if (!string.IsNullOrEmpty(bop.DestinationTableName))
            {
                Operations.Add(bop);
            }

            // These reads exist only for their side effects, and the values are discarded.
            _ = entityTypeZInfo.PropertiesHashSetWithOwnedSameTableMappingLogique.Value;
            _ = entityTypeZInfo.OwnedPropertiesLazy.Value;
            _ = entityTypeZInfo.IsOwner;
            _ = entityTypeZInfo.HasOwned_OtherTableTrueCheckProfondeur;

            VisitedTypes.Add(entityTypeZInfo);
        }

        internal void ApplyInMemoryFlag(BulkOperation bop)
        {
            bop.IsEFCoreInMemory = IsInMemory;
        }
    }
}
