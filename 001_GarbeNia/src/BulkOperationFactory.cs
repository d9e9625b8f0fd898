using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Z.EntityFramework.Extensions;

/// <summary>
/// Splits the entities of one bulk call into saving selectors: one selector for the entities of
/// each entity type (a hierarchy mapped to one table holds several types), all in group 0. With
/// IncludeGraph the entities reachable through navigations join too, and each entity type gets the
/// group of its depth in the foreign keys: principals in group 0, their dependents after them.
/// </summary>
internal static class BulkOperationFactory
{
    internal static SavingSelectorSet Create<T>(DbContext context, EntityTypeZInfo entityType, IEqualityComparer<object> equalityComparer, List<object> entities, BulkOperationActionType actionType, BulkOperation<T> bulkOperation, bool isIncludeGraph, bool usesModificationCommands, bool isOutput) where T : class
    {
        if (isIncludeGraph)
        {
            return CreateGraph(context, entities, actionType, isOutput);
        }

        var set = new SavingSelectorSet();
        set.SelectorGroups = new Dictionary<int, List<SavingSelector>>();

        // Entities of a type the model does not know (a proxy or a subclass that is not mapped)
        // stay with the entity type the call resolved.
        var model = context.Model;
        var groups = entities.GroupBy(x => FindEntityType(model, x.GetType()) ?? entityType.InnerEntityType);

        var selectors = new List<SavingSelector>();
        foreach (var group in groups)
        {
            var selector = new SavingSelector
            {
                EntityType = group.Key,
                entityTypeZ = group.Key.ToZInfo(),
                Entities = group.ToList(),
                ActionType = actionType,
                IsOutput = isOutput,
                SelectorSet = set
            };

            selectors.Add(selector);
        }

        set.Selectors = selectors;
        set.SelectorGroups.Add(0, selectors);
        set.Threshold = 1;

        return set;
    }

    /// <summary>
    /// Walks the graph from the entities through every navigation that is not an ownership (owned
    /// types are saved as columns of their owner). Each dependent reached from its principal's
    /// collection or reference remembers that principal, by foreign key, in the selector's PrincipalEntities.
    /// </summary>
    private static SavingSelectorSet CreateGraph(DbContext context, List<object> entities, BulkOperationActionType actionType, bool isOutput)
    {
        var model = context.Model;
        var set = new SavingSelectorSet { IsEnabled = true, SelectorGroups = new Dictionary<int, List<SavingSelector>>() };
        var selectors = new Dictionary<IEntityType, SavingSelector>();
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var pending = new Queue<object>(entities.Where(x => x != null));

        SavingSelector GetSelector(IEntityType entityType)
        {
            if (!selectors.TryGetValue(entityType, out var selector))
            {
                selector = new SavingSelector { EntityType = entityType, entityTypeZ = entityType.ToZInfo(), ActionType = actionType, IsOutput = isOutput, SelectorSet = set };
                selectors.Add(entityType, selector);
            }

            return selector;
        }

        while (pending.Count > 0)
        {
            var entity = pending.Dequeue();
            if (!visited.Add(entity))
            {
                continue;
            }

            var entityType = FindEntityType(model, entity.GetType()) ?? throw new Exception("Oops! The entity type '" + entity.GetType().Name + "' could not be found in the current DbContext model.");
            GetSelector(entityType).Entities.Add(entity);

            foreach (var navigation in entityType.GetNavigations().Where(x => !x.ForeignKey.IsOwnership))
            {
                var value = navigation.GetGetter().GetClrValue(entity);
                if (value == null)
                {
                    continue;
                }

                var targets = navigation.IsCollection ? ((System.Collections.IEnumerable)value).Cast<object>().Where(x => x != null).ToList() : new List<object> { value };
                foreach (var target in targets)
                {
                    // From a principal to its dependent: the dependent remembers its principal.
                    if (!navigation.IsOnDependent)
                    {
                        var dependentType = FindEntityType(model, target.GetType());
                        if (dependentType != null)
                        {
                            var key = navigation.ForeignKey.Properties[0].ToZInfo();
                            var principals = GetSelector(dependentType).PrincipalEntities;
                            if (!principals.TryGetValue(key, out var byEntity))
                            {
                                byEntity = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                                principals.Add(key, byEntity);
                            }

                            byEntity[target] = entity;
                        }
                    }

                    pending.Enqueue(target);
                }
            }
        }

        // The depth of a type is one more than the deepest principal type present in the graph;
        // a foreign key to the type itself or to a type outside the graph adds nothing.
        var depths = new Dictionary<IEntityType, int>();
        int Depth(IEntityType entityType, int guard)
        {
            if (depths.TryGetValue(entityType, out var known))
            {
                return known;
            }

            var depth = 0;
            if (guard < selectors.Count)
            {
                foreach (var foreignKey in entityType.GetForeignKeys().Where(x => !x.IsOwnership))
                {
                    var principal = selectors.Keys.FirstOrDefault(x => x != entityType && foreignKey.PrincipalEntityType.IsAssignableFrom(x));
                    if (principal != null)
                    {
                        depth = Math.Max(depth, Depth(principal, guard + 1) + 1);
                    }
                }
            }

            depths[entityType] = depth;
            return depth;
        }

        foreach (var selector in selectors.Values)
        {
            var depth = Depth(selector.EntityType, 0);
            if (!set.SelectorGroups.TryGetValue(depth, out var group))
            {
                group = new List<SavingSelector>();
                set.SelectorGroups.Add(depth, group);
            }

            group.Add(selector);
        }

        // Depths with no type (a gap) get an empty group, so every group from 0 is there.
        set.Threshold = set.SelectorGroups.Keys.Max() + 1;
        for (var i = 0; i < set.Threshold; i++)
        {
            if (!set.SelectorGroups.ContainsKey(i))
            {
                set.SelectorGroups.Add(i, new List<SavingSelector>());
            }
        }

        set.Selectors = selectors.Values.ToList();
        return set;
    }

    /// <summary>
    /// Before a group of a graph is saved, each entity's foreign keys take the key values of its
    /// principal, now saved (identity values included): the principal its reference navigation
    /// holds, else the one that reached it through a collection.
    /// </summary>
    internal static void ApplyForeignKeys(SavingSelector selector)
    {
        foreach (var foreignKey in selector.EntityType.GetForeignKeys().Where(x => !x.IsOwnership))
        {
            selector.PrincipalEntities.TryGetValue(foreignKey.Properties[0].ToZInfo(), out var byEntity);

            foreach (var entity in selector.Entities)
            {
                var principal = foreignKey.DependentToPrincipal?.GetGetter().GetClrValue(entity);
                if (principal == null && byEntity != null)
                {
                    byEntity.TryGetValue(entity, out principal);
                }

                if (principal == null)
                {
                    continue;
                }

                for (var i = 0; i < foreignKey.Properties.Count; i++)
                {
                    var value = foreignKey.PrincipalKey.Properties[i].GetGetter().GetClrValue(principal);
                    foreignKey.Properties[i].PropertyInfo?.SetValue(entity, value);
                }
            }
        }
    }

    /// <summary>The entity type of a CLR type, or of its nearest mapped base type.</summary>
    private static IEntityType FindEntityType(IModel model, Type type)
    {
        for (var current = type; current != null && current != typeof(object); current = current.BaseType)
        {
            var entityType = model.FindEntityType(current);
            if (entityType != null)
            {
                return entityType;
            }
        }

        return null;
    }
}
