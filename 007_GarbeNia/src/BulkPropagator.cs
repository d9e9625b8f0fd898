using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// Writes the pending changes of a context with bulk operations, type by type, when Entity
/// Framework's own propagation is not used: inserts with principal tables first, updates, then
/// deletes with dependent tables first.
/// </summary>
internal static class BulkPropagator
{
    internal static void PropagateAddedRelationships(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> prepare)
    {
        UpdateRelatedEntities(context, entries, x => x.CurrentValues, prepare);
    }

    internal static void PropagateDeletedRelationships(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> prepare, bool skip)
    {
        UpdateRelatedEntities(context, entries, x => x.OriginalValues, prepare);
        AcceptEntries(entries, skip);
    }

    /// <summary>A key entry stands for a row it does not hold, so a deleted one only leaves the state manager.</summary>
    internal static void PropagateDeletedKeys(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> prepare, bool skip)
    {
        AcceptEntries(entries, skip);
    }

    internal static void PropagateInserts(DbContext context, List<ObjectStateEntry> keyEntries, List<ObjectStateEntry> pendingEntries, Action<BulkOperation> prepare, bool skip)
    {
        pendingEntries.AddRange(keyEntries.Where(x => x.State == System.Data.Entity.EntityState.Added));
    }

    /// <summary>An added key entry has no row of its own to insert; it is accepted as it is.</summary>
    internal static void PropagatePendingInserts(DbContext context, List<ObjectStateEntry> pendingEntries, Action<BulkOperation> prepare)
    {
        pendingEntries.ForEach(x => x.AcceptChanges());
    }

    internal static void PropagateInsertsByType(DbContext context, Dictionary<string, IGrouping<string, ObjectStateEntry>> entriesByType, List<ObjectStateEntry> addedEntries, Action<BulkOperation> prepare, bool skip)
    {
        foreach (var group in OrderByEntitySet(context, entriesByType.Values, false))
        {
            var entities = group.Select(x => x.Entity).ToList();
            // The keys the database gave the principals inserted before are copied first.
            entities.ForEach(x => CopyPrincipalKeys(context, x));
            Run(context, prepare, operation => BulkExecutor3.BulkInsert(context, operation, entities));
        }
    }

    internal static void PropagateUpdates(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> prepare, bool skip)
    {
        foreach (var group in OrderByEntitySet(context, entries.GroupBy(x => x.Entity.GetType().FullName), false))
        {
            var entities = group.Select(x => x.Entity).ToList();
            entities.ForEach(x => CopyPrincipalKeys(context, x));
            Run(context, prepare, operation => BulkExecutor3.BulkUpdate(context, operation, entities));
        }
    }

    internal static void PropagateDeletes(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> prepare, bool skip)
    {
        foreach (var group in OrderByEntitySet(context, entries.GroupBy(x => x.Entity.GetType().FullName), true))
        {
            var entities = group.Select(x => x.Entity).ToList();
            Run(context, prepare, operation => BulkExecutor3.BulkDelete(context, operation, entities));
        }

        AcceptEntries(entries, skip);
    }

    /// <summary>Deleted entries without an entity (relationships and keys) only leave the state manager.</summary>
    internal static void PropagateDeletedEntries(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> prepare, bool skip)
    {
        AcceptEntries(entries.Where(x => x.State == System.Data.Entity.EntityState.Deleted).ToList(), skip);
    }

    private static void AcceptEntries(List<ObjectStateEntry> entries, bool skip)
    {
        if (!skip)
        {
            entries.ForEach(x => x.AcceptChanges());
        }
    }

    private static void Run(DbContext context, Action<BulkOperation> prepare, Action<EntityBulkOperation<object>> action)
    {
        using (var operation = new EntityBulkOperation<object>(context, x => prepare?.Invoke(x)))
        {
            action(operation);
        }
    }

    /// <summary>
    /// The entities of both ends of changed independent associations that keep their own state are
    /// updated, so the foreign key column follows the navigation property.
    /// </summary>
    private static void UpdateRelatedEntities(DbContext context, List<ObjectStateEntry> entries, Func<ObjectStateEntry, System.Data.Common.DbDataRecord> values, Action<BulkOperation> prepare)
    {
        var stateManager = context.GetObjectContext().ObjectStateManager;
        var entities = new List<object>();

        foreach (var entry in entries)
        {
            var record = values(entry);
            for (var i = 0; i < record.FieldCount; i++)
            {
                if (record.GetValue(i) is EntityKey key && stateManager.TryGetObjectStateEntry(key, out var end) && end.Entity != null
                    && (end.State == System.Data.Entity.EntityState.Unchanged || end.State == System.Data.Entity.EntityState.Modified) && !entities.Contains(end.Entity))
                {
                    entities.Add(end.Entity);
                }
            }
        }

        foreach (var group in entities.GroupBy(x => x.GetType()))
        {
            var list = group.ToList();
            Run(context, prepare, operation => BulkExecutor3.BulkUpdate(context, operation, list));
        }
    }

    /// <summary>Orders groups of one entity type by their entity set: principal sets first, or last.</summary>
    private static IEnumerable<IGrouping<string, ObjectStateEntry>> OrderByEntitySet(DbContext context, IEnumerable<IGrouping<string, ObjectStateEntry>> groups, bool dependentFirst)
    {
        var sets = context.GetModel().DatabaseMapping.EntitySets;
        var ordered = groups.OrderBy(x => IndexOfEntitySet(context, sets, x.First().Entity)).ToList();

        if (dependentFirst)
        {
            ordered.Reverse();
        }

        return ordered;
    }

    private static int IndexOfEntitySet(DbContext context, List<EntityContainerEntitySet> sets, object entity)
    {
        var entityType = GetEntityType(context, entity);
        while (entityType != null && entityType.EntitySet == null)
        {
            entityType = entityType.BaseType;
        }

        var index = entityType == null ? -1 : sets.IndexOf(entityType.EntitySet);
        return index == -1 ? int.MaxValue : index;
    }

    private static SchemaEntityType GetEntityType(DbContext context, object entity)
    {
        var name = ObjectContext.GetObjectType(entity.GetType()).Name;
        return context.GetModel().ConceptualModel.EntityTypes.Find(x => x.Name == name);
    }

    /// <summary>
    /// For each foreign key of the entity whose principal it references through a navigation
    /// property, the principal's key values are copied into the foreign key properties.
    /// </summary>
    private static void CopyPrincipalKeys(DbContext context, object entity)
    {
        var type = GetEntityType(context, entity);
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        for (var current = type; current != null; current = current.BaseType)
        {
            foreach (var navigation in current.NavigationProperties)
            {
                var constraint = navigation.Association?.ReferentialConstraint;
                if (constraint == null || constraint.Dependent.Role != navigation.FromRole)
                {
                    continue;
                }

                var principal = entity.GetType().GetProperty(navigation.Name, flags)?.GetValue(entity, null);
                if (principal == null)
                {
                    continue;
                }

                for (var i = 0; i < constraint.Dependent.PropertyRefs.Count; i++)
                {
                    var value = principal.GetType().GetProperty(constraint.Principal.PropertyRefs[i].Name, flags).GetValue(principal, null);
                    entity.GetType().GetProperty(constraint.Dependent.PropertyRefs[i].Name, flags).SetValue(entity, value, null);
                }
            }
        }
    }
}
