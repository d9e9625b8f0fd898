/*
 * Finishes a loaded mapping against its conceptual and store schemas, working on the mapping and
 * schema objects in place. ApplySchemaFixups runs the passes in a fixed order: bind entity-set and
 * association-set mappings, apply per-mapping rules, copy column accessors down
 * table-per-hierarchy chains, record the relationships of each entity set, and resolve insert,
 * update and delete functions to store functions by name. Each pass that needs both schemas gets
 * them from a small state object whose method is handed to ForEach, Where or Find as a callback.
 * Helpers resolve properties through base types, extend complex-property paths and start model
 * building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using Function = Z.EntityFramework.Extensions.Core.SchemaObjectModel.Function;

internal partial class EdmxModelLoader
{
    /// <summary>
    /// Every pass gets the same three objects and changes them in place; no pass returns a value.
    /// </summary>
    internal static void ApplySchemaFixups(SchemaMapping mapping, Schema cSchema, Schema sSchema)
    {
        PrepareEntitySetMappings(mapping, cSchema, sSchema);
        PrepareAssociationSetMappings(mapping, cSchema, sSchema);
        ForEachEntitySetMapping(mapping, cSchema, sSchema);
        ForEachAssociationSetMapping(mapping, cSchema, sSchema);
        CopyInheritedScalarAccessors(mapping, cSchema, sSchema);
        CollectEntitySetRelationships(mapping, cSchema, sSchema);
        BindFunctionMappings(mapping, cSchema, sSchema);
    }

    internal static void PrepareEntitySetMappings(SchemaMapping map, Schema cSchema, Schema sSchema)
    {
        // ForEach passes only each mapping to the callback, so the binder holds both schemas as
        // fields for BindEntitySetMapping to read.
        var binder = new EntitySetMappingBinder();
        binder.conceptualSchema = cSchema;
        binder.storeSchema = sSchema;
        map.EntityContainerMapping.EntitySetMappings.ForEach(binder.BindEntitySetMapping);
    }

    internal static void PrepareAssociationSetMappings(SchemaMapping map, Schema cSchema, Schema sSchema)
    {
        var state = new AssociationFixupState();
        state.conceptualSchema = cSchema;
        state.storeSchema = sSchema;
        map.EntityContainerMapping.AssociationSetMappings.ForEach(state.BindAssociationSetMapping);
    }

    internal static void ForEachEntitySetMapping(SchemaMapping map, Schema cSchema, Schema sSchema)
    {
        // These callbacks come from the shared DelegateCache instance and receive only each
        // mapping, with no schemas.
        map.EntityContainerMapping.EntitySetMappings.ForEach(DelegateCache.Instance.PropagateTypeMappings);
    }

    internal static void ForEachAssociationSetMapping(SchemaMapping map, Schema cSchema, Schema sSchema)
    {
        map.EntityContainerMapping.AssociationSetMappings.ForEach(DelegateCache.Instance.ApplyAssociationSetRules);
    }

    internal static void CopyInheritedScalarAccessors(SchemaMapping map, Schema cSchema, Schema sSchema)
    {
        // The root types are materialized with ToList before ApplyAccessorRules runs on each of
        // them.
        var rootEntityTypes = cSchema.EntityTypes.Where(DelegateCache.Instance.IsRootTphType).ToList();

        rootEntityTypes.ForEach(DelegateCache.Instance.ApplyAccessorRules);

        // For each type matched by IsTphType, walk from the nearest base up to the root and add
        // each base accessor whose column the type does not already map.
        foreach (var et in cSchema.EntityTypes.Where(DelegateCache.Instance.IsTphType))
        {
            for (var baseEntityType = et.BaseType; baseEntityType != null; baseEntityType = baseEntityType.BaseType)
            {
                // A base type with no mapping adds nothing, but the walk still goes on to its own
                // base.
                if (baseEntityType.EntityTypeMapping == null)
                {
                    continue;
                }

                foreach (var scalarPropertyMapping in baseEntityType.EntityTypeMapping.MappingFragment
                             .ScalarAccessors)
                {
                    var matcher = new ColumnNameMatcher();
                    matcher.Accessor = scalarPropertyMapping;

                    // This needs each type matched by IsTphType to have an EntityTypeMapping with
                    // a MappingFragment, or it throws a NullReferenceException.
                    if (et.EntityTypeMapping.MappingFragment.ScalarAccessors.Exists(matcher.HasSameColumnName))
                    {
                        continue;
                    }

                    // Once added, an accessor blocks the same column from higher ancestors. If the
                    // type maps only Name, its parent maps Id and Name, and the root maps Id, then
                    // the parent's Id is added and the root's Id is skipped.
                    et.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(matcher.Accessor);
                }
            }
        }
    }

    internal static void CollectEntitySetRelationships(SchemaMapping map, Schema cSchema, Schema sSchema)
    {
        // Builds, for each entity set, the list of relationships reached through its association
        // set ends.
        foreach (var esm in cSchema.mos.EntitySets)
        {
            var relationships = new List<Relationship>();
            foreach (var ascset in esm.AssociationSetEnds)
            {
                var elations = ascset.AssociationEnd.ParentRelationship;

                if (elations != null)
                {
                    // Ends of different types are kept only when both climb to the same root.
                    // Manager to Employee is kept when both derive from Person; Order to Customer
                    // is dropped. Ends of the same type are always kept.
                    if (elations.Ends[0].Type != elations.Ends[1].Type)
                    {
                        var sourceEntityType = elations.Ends[0].EntityType;
                        var targetEntityType = elations.Ends[1].EntityType;
                        // Climb each end to the root of its hierarchy so the two roots can be
                        // compared.
                        while (sourceEntityType.BaseType != null)
                        {
                            sourceEntityType = sourceEntityType.BaseType;
                        }

                        while (targetEntityType.BaseType != null)
                        {
                            targetEntityType = targetEntityType.BaseType;
                        }

                        if (sourceEntityType == targetEntityType)
                        {
                            relationships.Add(elations);
                        }
                    }
                    else
                    {
                        relationships.Add(elations);
                    }
                }
            }

            // Distinct removes a relationship reached through more than one end of this set. Sets
            // with no relationships keep their earlier value.
            if (relationships.Count > 0)
            {
                esm.mon = relationships.Distinct().ToList();
            }
        }
    }

    internal static void MapComplexProperty(Schema cSchema, ComplexPropertyMapping complexMapping)
    {
        SchemaEntityType entityType;
        var visitor = new ComplexPropertyVisitor();
        visitor.SourceSchema = cSchema;
        // An empty or null TypeName falls back to the mapping's own Name as the lookup key.
        var name = string.IsNullOrEmpty(complexMapping.TypeName)
            ? complexMapping.Name
            : ColumnNameBuilder.ccr(complexMapping.TypeName, ".");
        entityType = visitor.SourceSchema.mop[name];

        complexMapping.ComplexEntityType = entityType;

        // Nested complex properties go through the same visitor, so they resolve against the same
        // SourceSchema.
        complexMapping.ComplexProperties.ForEach(visitor.ApplyComplexPropertyMapping);
    }

    internal static void BuildComplexPropertyPath(MappingFragment entityTypeMapping, ComplexPropertyMapping complexProperty,
        string perfix)
    {
        var context = new ComplexPropertyContext();
        context.ComplexMapping = complexProperty;
        context.Fragment = entityTypeMapping;
        context.PathPrefix = perfix;
        // The prefix grows one level per call. A prefix of "Customer." and a property named
        // "Address" give "Customer.Address.".
        context.PathPrefix += context.ComplexMapping.Name + ".";

        // Scalar accessors for this level are added before the nested complex mappings are
        // handled.
        context.ComplexMapping.ScalarProperties.ForEach(context.AddScalarAccessor);

        context.ComplexMapping.ComplexProperties.ForEach(context.ApplyComplexMapping);
    }

    internal static void BindFunctionMappings(SchemaMapping map, Schema cSchema, Schema sSchema)
    {
        foreach (var entityMapping in cSchema.EntityTypes)
        {
            if (entityMapping.FunctionMapping == null)
            {
                continue;
            }

            // Only the last dot-separated part of the name is matched. "Store.InsertOrder" looks
            // up "InsertOrder", and a name with no dot is used whole.
            if (entityMapping.FunctionMapping.InsertFunction != null)
            {
                var insertBinder = new FunctionInsertBinder();
                var getAllValue = entityMapping.FunctionMapping.InsertFunction.FunctionName.Split('.');
                insertBinder.FunctionName = getAllValue.Last();
                var selectFunction = sSchema.Functions.Find(insertBinder.MatchesFunctionNameA);
                entityMapping.FunctionMapping.Insert = selectFunction;
            }

            if (entityMapping.FunctionMapping.UpdateFunction != null)
            {
                // Update uses the same split-and-match rule with its own matcher.
                var updateMatcher = new FunctionNameMatcherB();
                var getAllValue = entityMapping.FunctionMapping.UpdateFunction.FunctionName.Split('.');
                updateMatcher.FunctionName = getAllValue.Last();
                var selectFunction = sSchema.Functions.Find(updateMatcher.MatchesFunctionNameB);
                entityMapping.FunctionMapping.Update = selectFunction;
            }

            if (entityMapping.FunctionMapping.DeleteFunction != null)
            {
                // Delete uses the same rule. Each of the three slots is filled only when its
                // function element is present.
                var deleteBinder = new FunctionDeleteBinder();
                var getAllValue = entityMapping.FunctionMapping.DeleteFunction.FunctionName.Split('.');
                deleteBinder.FunctionName = getAllValue.Last();
                var selectFunction = sSchema.Functions.Find(deleteBinder.MatchesFunctionNameC);
                entityMapping.FunctionMapping.Delete = selectFunction;
            }
        }
    }

    internal static Type GetPropertyType(SchemaEntityType dbModelEntityType, string propertyName)
    {
        // The type's own properties are checked first, then each base in turn. For enums the
        // underlying EnumType.Type is returned instead of the property type.
        var property = ColumnNameBuilder.ccp<string, Property>(dbModelEntityType.mou, propertyName);
        if (property != null)
        {
            if (!property.IsEnum)
            {
                return property.Type;
            }

            return property.EnumType.Type;
        }

        if (dbModelEntityType.BaseType != null)
        {
            return GetPropertyType(dbModelEntityType.BaseType, propertyName);
        }

        // This is reached only after the whole base chain has been searched without a match.
        throw new Exception("Could not found the property.");
    }

    internal static Property FindProperty(SchemaEntityType dbModelEntityType, string propertyName)
    {
        // Same base-chain walk as GetPropertyType, but it returns the Property itself.
        var property = ColumnNameBuilder.ccp<string, Property>(dbModelEntityType.mou, propertyName);
        if (property != null)
        {
            return property;
        }

        if (dbModelEntityType.BaseType != null)
        {
            return FindProperty(dbModelEntityType.BaseType, propertyName);
        }

        throw new Exception("Could not found the property.");
    }

    internal static void BuildModel(DbModel model, SchemaMapping map, Schema cSchema, Schema sSchema)
    {
        // The table is replaced with a new one before dwi and PopulateAssociationSets run on the
        // model.
        model.mpb = new CodeTable();
        dwi(model, map, cSchema, sSchema);
        PopulateAssociationSets(model, map, cSchema, sSchema);
    }
}
