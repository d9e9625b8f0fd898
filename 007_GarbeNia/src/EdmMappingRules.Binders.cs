/*
 * Links parsed schema and mapping objects to each other by name. Small binder classes each hold
 * the schema or parent object they need in public fields and expose an instance method whose
 * delegate is handed to ForEach, Single or Exists over a child collection. Names are reduced with
 * TypeResolver.GetLastPart before dictionary lookups. Relationship ends must be resolved to entity
 * types before navigations or referential constraints use them, and conceptual and store entity
 * sets must already sit in their containers' dictionaries before set mappings are bound.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.Caching;
using System.Transactions;

internal partial class EdmMappingRules
{
    private sealed partial class EntityTypeBinder
    {
        internal void BindNavigation(Z.EntityFramework.Extensions.Core.SchemaObjectModel.NavigationProperty i)
        {
            // The matcher carries the navigation so that its role predicates can be passed to
            // Single as plain delegates.
            var matcher = new EdmMappingRules.NavigationRoleMatcher();
            matcher.navigation = i;
            // The relationship name is resolved the same way as other type names before it is used
            // as a key in AssociationsDictionary.
            var relationshipName = TypeResolver.GetLastPart(matcher.navigation.Relationship, ".");
            var relationship = ModelSchema.AssociationsDictionary[relationshipName];
            // Single throws when no end, or more than one end, carries the navigation's FromRole,
            // so each role must name exactly one end of the relationship.
            var fromEnd = System.Linq.Enumerable.Single<Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd>(relationship.Ends, matcher.MatchesFromRole);
            var toEnd = System.Linq.Enumerable.Single<Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd>(relationship.Ends, matcher.MatchesToRole);
            // The navigation, both ends and the relationship are linked in both directions, so a
            // navigation can later reach its association and each end can reach its parent.
            matcher.navigation.Association = relationship;
            fromEnd.ParentRelationship = relationship;
            toEnd.ParentRelationship = relationship;
            matcher.navigation.FromRoleEnd = fromEnd;
            matcher.navigation.ToRoleEnd = toEnd;
        }
    }

    /// <summary>
    /// Its entityType field must be set before any method runs, because each method copies that one
    /// instance into the element it is given.
    /// </summary>
    private sealed class EntityTypeLinker
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType entityType;

        internal void SetPropertyParent(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            i.ParentEntity = entityType;
        }

        internal void SetNavigationParent(Z.EntityFramework.Extensions.Core.SchemaObjectModel.NavigationProperty i)
        {
            i.ParentEntity = entityType;
        }

        /// <summary>
        /// Unlike the parent setters, this one needs the entity's properties to be collected
        /// already, since it looks the name up rather than assigning a value.
        /// </summary>
        internal void BindPropertyRef(Z.EntityFramework.Extensions.Core.SchemaObjectModel.PropertyRefElement i)
        {
            // The referenced name must exist in PropertiesByName, otherwise the indexer throws.
            i.Property = entityType.PropertiesByName[i.Name];
        }
    }

    /// <summary>
    /// The relationship ends are compared by Role alone, so two ends with the same role make the
    /// Single calls in BindNavigation throw.
    /// </summary>
    private sealed class NavigationRoleMatcher
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.NavigationProperty navigation;

        internal bool MatchesFromRole(Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd i)
        {
            return i.Role == navigation.FromRole;
        }

        internal bool MatchesToRole(Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd i)
        {
            return i.Role == navigation.ToRole;
        }
    }

    private sealed class AssociationResolver
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema;
        public bool skipChecks;
        /// <summary>
        /// Caches the ResolveEndType delegate on first use, so later calls to ResolveAssociation on
        /// the same resolver reuse one delegate.
        /// </summary>
        public System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd> endHandler;

        /// <summary>
        /// Every end gets its EntityType before the constraint is read, because the dependent and
        /// principal entity types below are copied from those ends.
        /// </summary>
        internal void ResolveAssociation(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship i)
        {
            i.Ends.ForEach(endHandler ?? (endHandler = ResolveEndType));

            // Only the first two ends are read, so a relationship with fewer than two entries in
            // Ends fails at the indexer.
            var firstEnd = i.Ends[0];
            var secondEnd = i.Ends[1];

            // When skipChecks is set, every association must carry a referential constraint; the
            // exception message names the association.
            if (skipChecks && i.ReferentialConstraint == null)
            {
                throw new System.Exception(string.Format("Invalid storage model. No referential constaint has been found for association: {0}", i.Name));
            }

            if (i.ReferentialConstraint != null)
            {
                // An end is picked by comparing roles with the first end only: with ends "A" and
                // "B" and a dependent role of "B", the test fails and secondEnd is chosen; any
                // role other than "A" also falls to secondEnd.
                var dependentEnd = i.ReferentialConstraint.Dependent.Role == firstEnd.Role ? firstEnd : secondEnd;
                var principalEnd = i.ReferentialConstraint.Principal.Role == firstEnd.Role ? firstEnd : secondEnd;
                i.ReferentialConstraint.Dependent.EntityType = dependentEnd.EntityType;
                i.ReferentialConstraint.Principal.EntityType = principalEnd.EntityType;
            }
        }

        internal void ResolveEndType(Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd i)
        {
            var typeName = TypeResolver.GetLastPart(i.Type, ".");
            var entityType = conceptualSchema.EntityTypesDictionary[typeName];
            i.EntityType = entityType;
        }
    }

    private sealed class EntitySetMappingBinder
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema;
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema;
        public System.Action<Z.EntityFramework.Extensions.Core.Mapping.ComplexPropertyMapping> complexPropertyAction;

        /// <summary>
        /// A fresh EntityTypeMappingBinder per set lets each type mapping write back to this set
        /// mapping while sharing this binder's schemas and cached delegate.
        /// </summary>
        internal void MapEntitySet(Z.EntityFramework.Extensions.Core.Mapping.EntitySetMapping i)
        {
            var binder = new EdmMappingRules.EntityTypeMappingBinder();
            binder.owner = this;
            binder.entitySetMapping = i;
            var conceptualSet = conceptualSchema.EntityContainer.EntitySetsDictionary[binder.entitySetMapping.Name];
            binder.entitySetMapping.ConceptualSet = conceptualSet;
            conceptualSet.EntitySetMapping = binder.entitySetMapping;
            // Every type mapping is bound before the inheritance style is worked out, because the
            // checks below read state that binding sets.
            binder.entitySetMapping.EntityTypeMappings.ForEach(binder.MapEntityTypeMapping);

            var mappings = binder.entitySetMapping.EntityTypeMappings.Where(DelegateCache.SharedInstance.HasMappingFragment).ToList();
            // With zero or one fragment-backed type mapping the set gets no inheritance flag.
            if (mappings.Count <= 1)
            {
                return;
            }

            // If all fragments name one store set, say three mappings all to "T", the distinct
            // count is 1 and the set is flagged IsTPH.
            var storeSetCount = mappings.Select(DelegateCache.SharedInstance.GetStoreEntitySetName).Distinct().Count();
            if (storeSetCount == 1)
            {
                mappings.ForEach(DelegateCache.SharedInstance.MarkTph);
                binder.entitySetMapping.ConceptualSet.IsTPH = true;
                return;
            }

            // Several store sets and no mapping matching IsTypeOfCondition flag the set and its
            // entity type as IsTPC; otherwise, for example two mappings to "A" and "B" where one
            // passes IsTypeOfCondition, the set is flagged IsTPT.
            if (!mappings.Exists(DelegateCache.SharedInstance.IsTypeOfCondition))
            {
                mappings.ForEach(DelegateCache.SharedInstance.MarkTpc);
                binder.entitySetMapping.ConceptualSet.IsTPC = true;
                binder.entitySetMapping.ConceptualSet.EntityType.IsTPC = true;
                return;
            }

            mappings.ForEach(DelegateCache.SharedInstance.MarkTpt);
            binder.entitySetMapping.ConceptualSet.IsTPT = true;
        }

        internal void MapComplexProperty(Z.EntityFramework.Extensions.Core.Mapping.ComplexPropertyMapping i)
        {
            EdmMappingRules.BindComplexProperty(conceptualSchema, i);
        }
    }

    private sealed class EntityTypeMappingBinder
    {
        public Z.EntityFramework.Extensions.Core.Mapping.EntitySetMapping entitySetMapping;
        public EdmMappingRules.EntitySetMappingBinder owner;

        /// <summary>
        /// A type mapping with a fragment is bound to its entity type and store set; one without a
        /// fragment only hands its ModificationFunctionMapping to the entity type.
        /// </summary>
        internal void MapEntityTypeMapping(Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping i)
        {
            if (i.MappingFragment != null)
            {
                // The prefix test uses InvariantCulture, so the marker must appear with exactly
                // this spelling and casing at the start of TypeName.
                var isTypeOf = i.TypeName.StartsWith("IsTypeOf(", System.StringComparison.InvariantCulture);
                // For the IsTypeOf form every ")" is removed from the reduced name, so the
                // wrapper's closing parenthesis does not reach the EntityTypesDictionary lookup.
                var typeName = isTypeOf ? TypeResolver.GetLastPart(i.TypeName, ".").Replace(")", "") : TypeResolver.GetLastPart(i.TypeName, ".");
                var entityType = owner.conceptualSchema.EntityTypesDictionary[typeName];
                i.EntityType = entityType;
                // Each entity type keeps one EntityTypeMapping, so a later mapping for the same
                // type replaces an earlier one; an IsTypeOf mapping is also stored as
                // GenericEntitySetMapping.
                entityType.EntityTypeMapping = i;
                if (isTypeOf)
                {
                    entityType.GenericEntitySetMapping = i;
                }

                var storeSet = owner.storeSchema.EntityContainer.EntitySetsDictionary[i.MappingFragment.StoreEntitySetName];
                storeSet.EntitySetMapping = entitySetMapping;
                i.MappingFragment.StoreEntitySet = storeSet;
                // The complex-property delegate is cached on the owner, so all type mappings of
                // every set bound by that owner share one delegate.
                i.MappingFragment.ComplexProperties.ForEach(owner.complexPropertyAction ?? (owner.complexPropertyAction = owner.MapComplexProperty));
                return;
            }

            // The name is reduced the same way as for fragment mappings, but here the entity
            // type's EntityTypeMapping is left unchanged.
            var functionTypeName = i.TypeName.StartsWith("IsTypeOf(", System.StringComparison.InvariantCulture) ? TypeResolver.GetLastPart(i.TypeName, ".").Replace(")", "") : TypeResolver.GetLastPart(i.TypeName, ".");
            owner.conceptualSchema.EntityTypesDictionary[functionTypeName].FunctionMapping = i.ModificationFunctionMapping;
        }
    }

    private sealed class EntitySetBinder
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema;

        /// <summary>
        /// Binds both ways: the set records its entity type and the entity type records the set, so
        /// each entity type keeps the last set bound to it.
        /// </summary>
        internal void BindEntitySet(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet i)
        {
            var typeName = TypeResolver.GetLastPart(i.EntityTypeName, ".");
            var entityType = conceptualSchema.EntityTypesDictionary[typeName];
            i.EntityType = entityType;
            entityType.EntitySet = i;
        }
    }

    private sealed class AssociationSetBinder
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema schema;

        internal void BindAssociationSet(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSet i)
        {
            var endBinder = new EdmMappingRules.AssociationSetEndBinder();
            endBinder.owner = this;
            var associationName = TypeResolver.GetLastPart(i.AssociationName, ".");
            // GetValueOrDefault lets an association set whose association is not in
            // AssociationsDictionary be skipped, leaving its ends unbound instead of failing.
            endBinder.relationship = TypeResolver.GetValueOrDefault<string, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship>(schema.AssociationsDictionary, associationName);
            if (endBinder.relationship != null)
            {
                i.Association = endBinder.relationship;
                endBinder.relationship.AssociationSet = i;
                i.Ends.ForEach(endBinder.BindAssociationSetEnd);
            }
        }
    }

    private sealed class AssociationSetEndBinder
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship;
        public EdmMappingRules.AssociationSetBinder owner;

        /// <summary>
        /// The set end is matched to the relationship end with the same Role, and Single requires
        /// exactly one match.
        /// </summary>
        internal void BindAssociationSetEnd(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSetEnd i)
        {
            var matcher = new EdmMappingRules.SetEndRoleMatcher();
            matcher.setEnd = i;
            var relationshipEnd = relationship.Ends.Single(matcher.MatchesSetEndRole);
            matcher.setEnd.AssociationEnd = relationshipEnd;
            relationshipEnd.AssociationSetEnd = matcher.setEnd;
            var entitySet = owner.schema.EntityContainer.EntitySetsDictionary[matcher.setEnd.EntitySetName];
            matcher.setEnd.EntitySet = entitySet;
            // Each call appends, so binding the same set end twice lists it twice in the entity
            // set's AssociationSetEnds.
            entitySet.AssociationSetEnds.Add(matcher.setEnd);
        }
    }

    private sealed class SetEndRoleMatcher
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSetEnd setEnd;

        internal bool MatchesSetEndRole(Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd i)
        {
            return i.Role == setEnd.Role;
        }
    }

    private sealed class AssociationBindingState
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema;
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema;

        /// <summary>
        /// The conceptual association set is first looked up by the reduced TypeName and then by
        /// the full TypeName in the association-keyed dictionary; if neither finds it, the mapping
        /// stays unbound and its store set is not resolved.
        /// </summary>
        internal void MapAssociationSet(Z.EntityFramework.Extensions.Core.Mapping.AssociationSetMapping i)
        {
            var mapper = new EdmMappingRules.EndPropertyMapper();
            var typeName = TypeResolver.GetLastPart(i.TypeName, ".");
            mapper.associationSet = TypeResolver.GetValueOrDefault<string, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSet>(conceptualSchema.EntityContainer.AssociationSetsDictionary, typeName);
            if (mapper.associationSet == null)
            {
                mapper.associationSet = TypeResolver.GetValueOrDefault<string, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSet>(conceptualSchema.EntityContainer.AssociationSetsAssociationDictionary, i.TypeName);
            }

            if (mapper.associationSet != null)
            {
                i.ConceptualAssociationSet = mapper.associationSet;
                mapper.associationSet.AssociationSetMapping = i;
                i.EndProperties.ForEach(mapper.MapEndProperty);
                // The store set is looked up only after the end properties are bound, and only for
                // mappings that found a conceptual set.
                var storeSet = storeSchema.EntityContainer.EntitySetsDictionary[i.StoreEntitySetName];
                i.StoreEntitySet = storeSet;
            }
        }
    }

    private sealed class EndPropertyMapper
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSet associationSet;

        internal void MapEndProperty(Z.EntityFramework.Extensions.Core.Mapping.EndPropertyMapping i)
        {
            var matcher = new EdmMappingRules.EndNameMatcher();
            matcher.endProperty = i;
            // Each end property's Name must equal the Role of exactly one end of the association
            // set, or Single throws.
            var setEnd = System.Linq.Enumerable.Single<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSetEnd>(associationSet.Ends, matcher.MatchesEndName);
            matcher.endProperty.ConceptualAssociationSetEnd = setEnd;
            // Links both ways, so the conceptual set end can reach the mapping that targets it.
            setEnd.AssociationEndMapping = matcher.endProperty;
        }
    }

    private sealed class EndNameMatcher
    {
        public Z.EntityFramework.Extensions.Core.Mapping.EndPropertyMapping endProperty;

        internal bool MatchesEndName(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSetEnd i)
        {
            // The end mapping's Name is compared to the set end's Role, not to an entity set name.
            return i.Role == endProperty.Name;
        }
    }

    private sealed partial class FragmentState
    {
        public Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping entityTypeMapping;
        public Z.EntityFramework.Extensions.Core.Mapping.MappingFragment mappingFragment;
    }
}
