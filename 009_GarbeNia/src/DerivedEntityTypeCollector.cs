/*
 * Collects an entity type with every type that descends from it through BaseType links in the
 * conceptual model. The result is ordered so that each type comes after all of its own
 * descendants.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal static class DerivedEntityTypeCollector
{
    /// <summary>
    /// Appends all direct subtypes first and then recurses into each one, so every type lands after
    /// its base. For example, root P with children A and B and grandchild A1 gives A, B, A1.
    /// </summary>
    public static void AddDerivedEntityTypes(List<SchemaEntityType> derivedTypes, DbModel model, SchemaEntityType baseEntityType)
    {
        List<SchemaEntityType> directSubtypes = model.ConceptualModel.EntityTypes
            .Where(x => x.BaseType == baseEntityType)
            .ToList();

        derivedTypes.AddRange(directSubtypes);
        directSubtypes.ForEach(x => AddDerivedEntityTypes(derivedTypes, model, x));
    }

    public static List<SchemaEntityType> GetDerivedEntityTypes(Assembly assembly, DbModel model, SchemaEntityType entityType, bool excludeEntitySetType)
    {
        List<SchemaEntityType> entityTypes = new List<SchemaEntityType>();

        entityTypes.Add(entityType);
        AddDerivedEntityTypes(entityTypes, model, entityType);
        // Reversing puts descendants first: P, A, B, A1 becomes A1, B, A, P.
        entityTypes.Reverse();

        // The entity set's type is dropped only when subtypes were found and the flag is set, so a
        // type with no subtypes is returned on its own.
        if (entityTypes.Count > 1 && entityTypes.Contains(entityType.EntitySet.EntityType) && excludeEntitySetType)
        {
            entityTypes.Remove(entityType.EntitySet.EntityType);
        }

        return entityTypes;
    }
}
