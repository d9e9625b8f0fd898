/*
 * Connects a loaded mapping to its conceptual and store schemas, then offers property lookups and
 * the start of model building. FixUpMappings runs seven passes in a fixed order, and each pass
 * changes the mapping and schema objects in place. The passes bind entity and association set
 * mappings to both schemas, run cached delegates over the set mappings, copy inherited scalar
 * accessors down type hierarchies, collect self-referencing relationships per entity set, and
 * attach store functions by name. Property lookups walk the base type chain and throw when nothing
 * matches. BuildDbModel gives the model a new ModelContext before running two further passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal partial class EdmxModelLoader {
    /// <summary>
    /// Every pass gets the same three arguments, but ProcessEntitySetMappings and
    /// ProcessAssociationSetMappings use only the mapping.
    /// </summary>
    internal static void FixUpMappings(Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping mapping, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema) {
        AssignEntitySetSchemas(mapping, conceptualSchema, storeSchema);
        AssignAssociationSetSchemas(mapping, conceptualSchema, storeSchema);
        ProcessEntitySetMappings(mapping, conceptualSchema, storeSchema);
        ProcessAssociationSetMappings(mapping, conceptualSchema, storeSchema);
        CopyInheritedScalarAccessors(mapping, conceptualSchema, storeSchema);
        CollectSetRelationships(mapping, conceptualSchema, storeSchema);
        BindFunctionMappings(mapping, conceptualSchema, storeSchema);
    }

    internal static void AssignEntitySetSchemas(Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping mapping, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema) {
        // One binder holds both schemas before ForEach starts, so every entity set mapping is
        // bound against the same schema pair.
        var binder = new EntitySetMappingBinder();
        binder.StoreSchema = storeSchema;
        binder.ConceptualSchema = conceptualSchema;
        mapping.EntityContainerMapping.EntitySetMappings.ForEach(binder.BindEntitySetMapping);
    }

    internal static void AssignAssociationSetSchemas(Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping mapping, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema) {
        // Sets up the binder the same way as AssignEntitySetSchemas, but for association set
        // mappings.
        var binder = new AssociationSetMappingBinder();
        binder.ConceptualSchema = conceptualSchema;
        binder.StoreSchema = storeSchema;
        mapping.EntityContainerMapping.AssociationSetMappings.ForEach(binder.BindAssociationSetMapping);
    }

    internal static void ProcessEntitySetMappings(Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping mapping, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema) => mapping.EntityContainerMapping.EntitySetMappings.ForEach(DelegateCache.Instance.ApplyEntitySetTypeMappings);

    internal static void ProcessAssociationSetMappings(Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping mapping, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema) => mapping.EntityContainerMapping.AssociationSetMappings.ForEach(DelegateCache.Instance.ApplyAssociationEndKeys);

    internal static void CopyInheritedScalarAccessors(Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping mapping, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema)
    {
        // The filtered types are copied with ToList because List.ForEach needs a list. The loop
        // below then copies inherited accessors for each type that passes the IsTphType filter.
        conceptualSchema.EntityTypes.Where(DelegateCache.Instance.IsRootTphType).ToList().ForEach(DelegateCache.Instance.ApplyScalarAccessors);
        foreach (var entityType in conceptualSchema.EntityTypes.Where(DelegateCache.Instance.IsTphType))
        {
            // Walks every ancestor, nearest first. For Dog : Animal : Base, where Dog maps Name,
            // Animal maps Name and Age, and Base maps Id, Dog ends up with its own Name plus Age
            // and Id, so a nearer mapping for a path wins over a farther one.
            var bt = entityType.BaseType;
            while (bt is { })
            {
                // Ancestors without an EntityTypeMapping add nothing, but the walk still goes on
                // to their own base types.
                if (bt.EntityTypeMapping is { })
                {
                    foreach (var sa in bt.EntityTypeMapping.MappingFragment.ScalarAccessors)
                    {
                        if (!entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Exists(s => s.AccessorPath == sa.AccessorPath))
                            entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(sa);
                    }
                }
                bt = bt.BaseType;
            }
        }
    }

    internal static void CollectSetRelationships(Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping mapping, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema)
    {
        // For each entity set, keeps only relationships whose two ends have the same Type or the
        // same root base type. An Employee–Manager link where both ends are Employee is kept,
        // while Order–Customer with different roots is skipped.
        foreach (var entitySet in conceptualSchema.EntityContainer.EntitySets)
        {
            var relationships = new List<Relationship>();

            foreach (var ase in entitySet.AssociationSetEnds)
            {
                var rel = ase.AssociationEnd.ParentRelationship;
                if (rel != null)
                {
                    if (rel.Ends[0].Type == rel.Ends[1].Type)
                    {
                        relationships.Add(rel);
                    }
                    else
                    {
                        // The ends' Type values differ here, so each EntityType is walked up to
                        // its root. A relationship between two subtypes of one hierarchy then
                        // still counts.
                        var end1 = rel.Ends[0].EntityType;
                        var end2 = rel.Ends[1].EntityType;
                        while (end1.BaseType is { }) end1 = end1.BaseType;
                        while (end2.BaseType is { }) end2 = end2.BaseType;
                        if (end1 == end2)
                        {
                            relationships.Add(rel);
                        }
                    }
                }
            }

            // A self-association reaches the same set through both of its ends, so Distinct
            // removes the duplicate. Sets with no matches keep whatever Relationships value they
            // already had.
            if (relationships.Count > 0)
                entitySet.Relationships = relationships.Distinct().ToList();
        }
    }

    internal static void ResolveComplexProperty(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema schema, Z.EntityFramework.Extensions.Core.Mapping.ComplexPropertyMapping complexProperty)
    {
        // An empty TypeName falls back to the property's own Name. Otherwise the TypeName is
        // parsed with "." before the complex type is looked up by name.
        string typeName = string.IsNullOrEmpty(complexProperty.TypeName) ? complexProperty.Name : CollectionHelpers.ParseValue(complexProperty.TypeName, ".");
        complexProperty.ComplexEntityType = schema.Index_ComplexTypes_Name[typeName];

        // Recursion resolves nested complex properties at every depth, not just the first level.
        complexProperty.ComplexProperties.ForEach(e => ResolveComplexProperty(schema, e));
    }

    internal static void BuildComplexPropertyPath(Z.EntityFramework.Extensions.Core.Mapping.MappingFragment fragment, Z.EntityFramework.Extensions.Core.Mapping.ComplexPropertyMapping complexProperty, string prefix)
    {
        // The accessor prefix grows by one dotted segment per level. For example, prefix
        // "Customer." and name "Address" give "Customer.Address.". Scalar properties at this level
        // are added before any nested complex properties are applied.
        var builder = new ComplexPathBuilder { complexMapping = complexProperty, mappingFragment = fragment, accessorPrefix = prefix + complexProperty.Name + "." };
        complexProperty.ScalarProperties.ForEach(builder.AddScalarAccessor);
        complexProperty.ComplexProperties.ForEach(builder.ApplyComplexProperty);
    }

    internal static void BindFunctionMappings(Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping mapping, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema)
    {
        foreach (var entityType in conceptualSchema.EntityTypes)
        {
            if (entityType.FunctionMapping is { })
            {
                if (entityType.FunctionMapping.InsertFunction is { })
                {
                    // Only the last dot-separated segment is matched against store function names,
                    // so "Store.InsertOrder" matches a function named InsertOrder. When two
                    // functions share that short name, the first in Functions wins.
                    var parts = entityType.FunctionMapping.InsertFunction.FunctionName.Split('.');
                    var function = storeSchema.Functions.Find(f => f.Name == parts.Last());
                    entityType.FunctionMapping.Insert = function;
                }

                if (entityType.FunctionMapping.UpdateFunction is { })
                {
                    var parts = entityType.FunctionMapping.UpdateFunction.FunctionName.Split('.');
                    var function = storeSchema.Functions.Find(f => f.Name == parts.Last());
                    entityType.FunctionMapping.Update = function;
                }

                if (entityType.FunctionMapping.DeleteFunction is { })
                {
                    var parts = entityType.FunctionMapping.DeleteFunction.FunctionName.Split('.');
                    var function = storeSchema.Functions.Find(f => f.Name == parts.Last());
                    entityType.FunctionMapping.Delete = function;
                }
            }
        }
    }

    /// <summary>
    /// Searches this type's name index first, then recurses into base types, so a derived
    /// declaration shadows a base one. Enum properties return EnumType.Type instead of Type. When
    /// the chain ends with no match, a plain Exception is thrown.
    /// </summary>
    internal static Type GetPropertyType(SchemaEntityType entityType, string propertyName)
    {
        Property p = CollectionHelpers.GetValueOrDefault(entityType.Index_Properties_Name, propertyName);
        if (p != null)
        {
            return p.IsEnum ? p.EnumType.Type : p.Type;
        }

        if (entityType.BaseType is { })
            return GetPropertyType(entityType.BaseType, propertyName);

        throw new Exception("Could not found the property.");
    }

    /// <summary>
    /// Walks the same chain as GetPropertyType but returns the Property itself.
    /// </summary>
    internal static Property FindProperty(SchemaEntityType entityType, string propertyName)
    {
        Property p = CollectionHelpers.GetValueOrDefault(entityType.Index_Properties_Name, propertyName);
        if (p != null)
        {
            return p;
        }

        if (entityType.BaseType is { })
            return FindProperty(entityType.BaseType, propertyName);

        throw new Exception("Could not found the property.");
    }

    internal static void BuildDbModel(Z.EntityFramework.Extensions.Core.Infrastructure.DbModel model, Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping mapping, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema)
    {
        // SaveOrder is replaced with a new ModelContext before the entity set pass, which then
        // runs before the association set pass.
        model.SaveOrder = new Z.EntityFramework.Extensions.Core.Infrastructure.ModelContext();

        MapEntitySets(model, mapping, conceptualSchema, storeSchema);

        RegisterAssociationSets(model, mapping, conceptualSchema, storeSchema);
    }
}
