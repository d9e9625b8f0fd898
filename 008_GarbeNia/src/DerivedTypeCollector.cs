/*
 * Collects the entity types that inherit from a given entity type in a model's conceptual schema,
 * following the inheritance tree down through every level. CollectDerivedTypes scans the model's
 * entity types for direct subtypes and appends them to the caller's list. It then recurses into
 * each subtype through the nested state object. GetDerivedEntityTypes seeds the list with the
 * starting type, reverses the collected order and can drop the entity set's own type.
 */
using System.Linq;

internal static class DerivedTypeCollector
{
    /// <summary>
    /// Holds the arguments of one CollectDerivedTypes call, so that its instance methods can be
    /// passed as delegates to Where and ForEach.
    /// </summary>
    private sealed class CollectorState
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType BaseEntityType;
        public System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType> Results;
        public Z.EntityFramework.Extensions.Core.Infrastructure.DbModel Model;
        internal bool IsDirectSubtypeOf(Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType entityType)
        {
            // Compares by reference, so it matches only the exact base type object and not
            // grandchildren.
            return (object)entityType.BaseType == (object)BaseEntityType;
        }
        internal void CollectSubtypesOf(Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType entityType)
        {
            CollectDerivedTypes(Results, Model, entityType);
        }
    }
    public static void CollectDerivedTypes(System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType> results, Z.EntityFramework.Extensions.Core.Infrastructure.DbModel model, Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType baseType)
    {
        System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType> subtypes = default;
        var state = new CollectorState();
        state.BaseEntityType = baseType;
        state.Results = results;
        state.Model = model;
        subtypes = state.Model.ConceptualModel.EntityTypes.Where(state.IsDirectSubtypeOf).ToList();
        // Each type is appended before its own descendants. For example, with B and C deriving
        // from A and D from B, collecting from A gives [B, C, D].
        state.Results.AddRange(subtypes);
        subtypes.ForEach(state.CollectSubtypesOf);
    }
    public static System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType> GetDerivedEntityTypes(System.Reflection.Assembly assembly, Z.EntityFramework.Extensions.Core.Infrastructure.DbModel model, Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType entityType, System.Boolean includeSetType)
    {
        var entityTypes = new System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType>();
        entityTypes.Add(entityType);
        CollectDerivedTypes(entityTypes, model, entityType);
        // After the reversal every type comes after all of its descendants, and the starting type
        // comes last. For example, [A, B, C, D] becomes [D, C, B, A].
        entityTypes.Reverse();
        // When no derived types were found, the single starting type is returned even if it is the
        // set type and includeSetType is false.
        if (entityTypes.Count > 1)
        {
            if (entityTypes.Contains(entityType.EntitySet.EntityType))
            {
                if (includeSetType == false)
                {
                    entityTypes.Remove(entityType.EntitySet.EntityType);
                }
            }
        }

        return entityTypes;
    }
}
