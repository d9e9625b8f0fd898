/*
 * Binds a conceptual schema and a store schema to their parsed mapping through a fixed sequence of
 * passes. ApplyAllMappings binds the entity-set and association-set mappings to both schemas,
 * applies fragment and association-set rules, copies scalar accessors down table-per-hierarchy
 * chains, records relationships whose ends share a root type, and resolves insert, update and
 * delete function names to store functions. Helper methods look up properties and their types by
 * walking up the base-type chain, and build dotted accessor paths for complex properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions;

internal partial class EdmMappingRules
{
    /// <summary>
    /// The passes run in exactly this order; every pass receives the same three arguments, although
    /// several of them ignore some of those arguments.
    /// </summary>
    internal static void ApplyAllMappings(SchemaMapping mapping, Schema schema, Schema storeSchema)
    {
        ApplyEntitySetSchemas(mapping, schema, storeSchema);
        ApplyAssociationSetSchemas(mapping, schema, storeSchema);
        ForEachEntitySet(mapping, schema, storeSchema);
        ForEachAssociationSet(mapping, schema, storeSchema);
        CopyInheritedScalarAccessors(mapping, schema, storeSchema);
        ComputeRelationships(mapping, schema, storeSchema);
        BindFunctionMappings(mapping, schema, storeSchema);
    }

    internal static void ApplyEntitySetSchemas(SchemaMapping mapping, Schema schema, Schema storeSchema)
    {
        // One binder holds both schemas and is reused for every entity-set mapping in the
        // container.
        EntitySetMappingBinder binder = new EntitySetMappingBinder();
        binder.conceptualSchema = schema;
        binder.storeSchema = storeSchema;
        mapping.EntityContainerMapping.EntitySetMappings.ForEach(binder.MapEntitySet);
    }

    internal static void ApplyAssociationSetSchemas(SchemaMapping mapping, Schema schema, Schema storeSchema)
    {
        AssociationBindingState binder = new AssociationBindingState();
        binder.conceptualSchema = schema;
        binder.storeSchema = storeSchema;
        mapping.EntityContainerMapping.AssociationSetMappings.ForEach(binder.MapAssociationSet);
    }

    internal static void ForEachEntitySet(SchemaMapping mapping, Schema schema, Schema storeSchema)
    {
        // The rule itself comes from the shared delegate cache; the schema arguments are not used
        // here.
        mapping.EntityContainerMapping.EntitySetMappings.ForEach(DelegateCache.SharedInstance.ApplyFragmentRules);
    }

    internal static void ForEachAssociationSet(SchemaMapping mapping, Schema schema, Schema storeSchema)
    {
        mapping.EntityContainerMapping.AssociationSetMappings.ForEach(DelegateCache.SharedInstance.ProcessAssociationSet);
    }

    internal static void CopyInheritedScalarAccessors(SchemaMapping mapping, Schema schema, Schema storeSchema)
    {
        // Root table-per-hierarchy types are processed first, before the copy loop below runs.
        List<SchemaEntityType> rootTypes = schema.EntityTypes.Where(DelegateCache.SharedInstance.IsRootTphType).ToList();
        rootTypes.ForEach(DelegateCache.SharedInstance.ProcessScalarAccessors);

        // add inherited dynamic property
        foreach (var entityType in schema.EntityTypes.Where(DelegateCache.SharedInstance.IsTph))
        {
            // The walk visits every ancestor, not only the direct base, so a grandparent's
            // accessors reach a grandchild; an ancestor without an EntityTypeMapping is skipped,
            // but the walk continues past it.
            var baseEntityType = entityType.BaseType;

            while (baseEntityType != null)
            {
                if (baseEntityType.EntityTypeMapping != null)
                {
                    foreach (var scalarAccessor in baseEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors)
                    {
                        // Paths already present are not added again, so the derived type's own
                        // accessor wins, and a nearer ancestor wins over a farther one. For
                        // example, if the derived type has "Name" and the base has "Name" and
                        // "Code", only "Code" is added.
                        if (!entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Exists(p => p.AccessorPath == scalarAccessor.AccessorPath))
                            entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(scalarAccessor);
                    }
                }
                baseEntityType = baseEntityType.BaseType;
            }
        }
    }

    internal static void ComputeRelationships(SchemaMapping mapping, Schema schema, Schema storeSchema)
    {
        foreach (var item in schema.EntityContainer.EntitySets)
        {
            // A fresh list is built for each entity set, so relationships never carry over between
            // sets.
            List<Relationship> relationShipEndMembers = new List<Relationship>();

            foreach (EntityContainerAssociationSetEnd associationSetEnd in item.AssociationSetEnds)
            {
                Relationship parentRelationship = associationSetEnd.AssociationEnd.ParentRelationship;

                if (parentRelationship == null)
                    continue;

                // relation to same entity.
                if (parentRelationship.Ends[0].Type == parentRelationship.Ends[1].Type)
                {
                    // Both ends have the same type, so the relationship is kept; the code reads
                    // indexes 0 and 1, so it expects two ends.
                    relationShipEndMembers.Add(parentRelationship);
                    continue;
                }

                // inheritance relation to same entity.
                SchemaEntityType entityType1 = parentRelationship.Ends[0].EntityType;
                SchemaEntityType entityType2 = parentRelationship.Ends[1].EntityType;

                // Climb to the root type of each end. For example, Employee→Person and
                // Customer→Person share the root Person, so that relationship is kept.
                while (entityType1.BaseType != null)
                    entityType1 = entityType1.BaseType;

                while (entityType2.BaseType != null)
                    entityType2 = entityType2.BaseType;

                if (entityType1 == entityType2)
                    relationShipEndMembers.Add(parentRelationship);
            }

            // Distinct drops a relationship reached through more than one association-set end; a
            // set with no matches keeps its previous RelationShipEndMembers.
            if (relationShipEndMembers.Count > 0)
                item.RelationShipEndMembers = relationShipEndMembers.Distinct().ToList();
        }
    }

    internal static void BindComplexProperty(Schema schema, ComplexPropertyMapping complexEntityType)
    {
        SchemaEntityType eT;
        ComplexTypeBinder2 binder = new ComplexTypeBinder2();
        binder.Schema = schema;

        // A qualified type name such as "Ns.Address" is reduced to its last segment, "Address"; if
        // TypeName is null or empty, the property's Name is used instead.
        string complexType = (string.IsNullOrEmpty(complexEntityType.TypeName)) ? complexEntityType.Name : complexEntityType.TypeName.Split('.')[complexEntityType.TypeName.Split('.').Length - 1];

        // The lookup uses the indexer directly and has no fallback when the name is absent.
        eT = binder.Schema.EntityTypesDictionary[complexType];
        complexEntityType.ComplexEntityType = eT;
        complexEntityType.ComplexProperties.ForEach(binder.VisitComplexProperty);
    }

    internal static void BuildComplexPropertyPath(MappingFragment mapping, ComplexPropertyMapping complexEntityType, string container)
    {
        var state = new ComplexPathState();
        state.ComplexProperty = complexEntityType;
        state.MappingFragment = mapping;
        // With an empty container and the name "Address", the prefix is "Address."; nested complex
        // properties add their own segments after it.
        state.PathPrefix = container + complexEntityType.Name + ".";
        complexEntityType.ScalarProperties.ForEach(state.AddScalarAccessor);
        complexEntityType.ComplexProperties.ForEach(state.AddComplexAccessors);
    }

    internal static void BindFunctionMappings(SchemaMapping mapping, Schema schema, Schema storeSchema)
    {
        foreach (var item in schema.EntityTypes)
        {
            if (item.FunctionMapping == null)
                continue;

            if (item.FunctionMapping.InsertFunction != null)
            {
                // Only the last segment of the function name is matched, so the namespace is
                // ignored and the first store function with that name wins; if none matches,
                // Insert receives the result of Find for no match.
                var container = item.FunctionMapping.InsertFunction.FunctionName.Split('.');
                var name = container.Last();
                var f = storeSchema.Functions.Find(x => x.Name == name);
                item.FunctionMapping.Insert = f;
            }

            if (item.FunctionMapping.UpdateFunction != null)
            {
                var container = item.FunctionMapping.UpdateFunction.FunctionName.Split('.');
                var name = container.Last();
                var f = storeSchema.Functions.Find(x => x.Name == name);
                item.FunctionMapping.Update = f;
            }

            if (item.FunctionMapping.DeleteFunction != null)
            {
                var container = item.FunctionMapping.DeleteFunction.FunctionName.Split('.');
                var name = container.Last();
                var f = storeSchema.Functions.Find(x => x.Name == name);
                item.FunctionMapping.Delete = f;
            }
        }
    }

    /// <summary>
    /// Checks the type's own properties first, then recurses through the base types; an enum
    /// property returns the type of its enum rather than Property.Type, and a name missing from the
    /// whole chain throws.
    /// </summary>
    internal static Type GetPropertyType(SchemaEntityType type, string name)
    {
        Property property = TypeResolver.GetValueOrDefault<string, Property>(type.PropertiesByName, name);

        if (property != null)
        {
            if (property.IsEnum)
                return property.EnumType.Type;
            else
                return property.Type;
        }
        else if (type.BaseType != null)
            return GetPropertyType(type.BaseType, name);
        else
            throw new Exception("Could not found the property.");
    }

    /// <summary>
    /// Uses the same walk up the base types as GetPropertyType, but returns the Property itself; it
    /// also throws when no type in the chain has the name.
    /// </summary>
    internal static Property FindProperty(SchemaEntityType type, string name)
    {
        Property property = TypeResolver.GetValueOrDefault<string, Property>(type.PropertiesByName, name);

        if (property != null)
        {
            return property;
        }
        else if (type.BaseType != null)
            return FindProperty(type.BaseType, name);
        else
            throw new Exception("Could not found the property.");
    }

    internal static void InitializeModelMappings(DbModel dbModel, SchemaMapping mapping, Schema schema, Schema storeSchema)
    {
        // Any existing DatabaseMapping is replaced; entity sets are mapped before association sets
        // are linked.
        dbModel.DatabaseMapping = new DatabaseMapping();

        MapEntitySets(dbModel, mapping, schema, storeSchema);
        LinkAssociationSets(dbModel, mapping, schema, storeSchema);
    }
}
