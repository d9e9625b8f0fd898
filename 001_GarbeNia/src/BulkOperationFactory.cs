using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Z.EntityFramework.Extensions;

/// <summary>
/// Splits the entities of one bulk call into saving selectors: one selector for the entities of
/// each entity type (a hierarchy mapped to one table holds several types), all in group 0.
/// </summary>
internal static class BulkOperationFactory
{
    internal static SavingSelectorSet Create<T>(DbContext context, EntityTypeZInfo entityType, IEqualityComparer<object> equalityComparer, List<object> entities, BulkOperationActionType actionType, BulkOperation<T> bulkOperation, bool isIncludeGraph, bool usesModificationCommands, bool isOutput) where T : class
    {
        if (isIncludeGraph)
        {
            throw new NotSupportedException("Oops! The `IncludeGraph` option is not supported by this build: the graph of related entities is not split into saving selectors. Save each entity type with its own call, principals first.");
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
