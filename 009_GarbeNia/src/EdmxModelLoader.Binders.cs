/*
 * Resolves name references in a loaded EDMX-style model into direct object links between
 * conceptual types, storage types, entity sets, association sets and their mappings. Each binder
 * is a small class whose fields hold context, such as a schema, an owner binder or the item being
 * matched. Its methods are handed to ForEach, Single, Where or Exists as delegates, so those
 * fields must be assigned before the method is passed. Qualified names go through
 * CollectionHelpers.ParseValue with "." before index lookup. Lookups through GetValueOrDefault
 * skip binding when nothing is found. EntitySetMappingBinder also classifies set mappings with
 * several fragment-bearing types as TPH, TPC or TPT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using Schema = Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema;

internal partial class EdmxModelLoader
{
    private sealed partial class EntityTypeFinalizer
    {
        /// <summary>
        /// Finds the association named by the navigation's Relationship, then uses Single to pick
        /// the one end whose role equals FromRole and the one whose role equals ToRole. Single
        /// throws if no end or more than one end matches. Both ends are pointed back at the
        /// association, so the navigation and its two ends share one parent.
        /// </summary>
        internal void BindNavigationProperty(NavigationProperty i)
        {
            // A fresh matcher per call carries the navigation, so the role predicates can be
            // passed to Single as method groups.
            var matcher = new NavigationRoleMatcher();
            matcher.Navigation = i;

            var relationshipName = CollectionHelpers.ParseValue(matcher.Navigation.Relationship, ".");
            var association = Model.Index_Associations_Name[relationshipName];

            var fromRoleEnd = association.Ends.Single(matcher.MatchesFromRole);
            var toRoleEnd = association.Ends.Single(matcher.MatchesToRole);

            matcher.Navigation.Association = association;
            fromRoleEnd.ParentRelationship = association;
            toRoleEnd.ParentRelationship = association;
            matcher.Navigation.FromRoleEnd = fromRoleEnd;
            matcher.Navigation.ToRoleEnd = toRoleEnd;
        }
    }

    /// <summary>
    /// EntityType must be set before any of these methods run; each one attaches an item to, or
    /// resolves it within, that single type.
    /// </summary>
    private sealed class EntityTypeBinder
    {
        public SchemaEntityType EntityType;

        internal void BindProperty(Property i)
        {
            i.ParentEntity = EntityType;
        }

        internal void BindNavigationProperty(NavigationProperty i)
        {
            i.ParentEntity = EntityType;
        }

        internal void BindPropertyRef(PropertyRefElement i)
        {
            // Resolves a key reference by name against the type's own property index, so the key
            // must name a property of the same entity type.
            i.Property = EntityType.Index_Properties_Name[i.Name];
        }
    }

    /// <summary>
    /// Holds the navigation being bound so both role tests can compare with plain string equality
    /// against its FromRole and ToRole.
    /// </summary>
    private sealed class NavigationRoleMatcher
    {
        public NavigationProperty Navigation;

        internal bool MatchesFromRole(RelationshipEnd i)
        {
            return i.Role == Navigation.FromRole;
        }

        internal bool MatchesToRole(RelationshipEnd i)
        {
            return i.Role == Navigation.ToRole;
        }
    }

    /// <summary>
    /// Binds association ends to storage entity types and resolves the referential constraint's two
    /// roles to those types; StorageSchema must be set first.
    /// </summary>
    private sealed class AssociationConstraintBinder
    {
        public Schema StorageSchema;
        public bool ValidateConstraints;
        public Action<RelationshipEnd> EndBinderAction;

        internal void BindAssociation(Relationship i)
        {
            // The method-group delegate is created once and kept in EndBinderAction, so later
            // associations reuse it; a preset action replaces the default end binding entirely.
            if (EndBinderAction == null)
            {
                EndBinderAction = BindAssociationEnd;
            }
            i.Ends.ForEach(EndBinderAction);

            // Reads exactly the first two ends, so an association with fewer than two ends fails
            // here.
            var firstEnd = i.Ends[0];
            var secondEnd = i.Ends[1];

            // With ValidateConstraints on, every association must carry a referential constraint
            // or loading stops with an exception.
            if (ValidateConstraints && i.ReferentialConstraint == null)
            {
                throw new Exception(string.Format("Invalid storage model. No referential constaint has been found for association: {0}", i.Name));
            }

            if (i.ReferentialConstraint != null)
            {
                // Only the first end's role is tested; any mismatch falls to the second end. For
                // example, with ends "Order" and "Customer" and dependent role "Order", the first
                // end is chosen; a dependent role matching neither end would still take the
                // second.
                var dependentEnd = i.ReferentialConstraint.Dependent.Role == firstEnd.Role ? firstEnd : secondEnd;
                var principalEnd = i.ReferentialConstraint.Principal.Role == firstEnd.Role ? firstEnd : secondEnd;
                i.ReferentialConstraint.Dependent.EntityType = dependentEnd.EntityType;
                i.ReferentialConstraint.Principal.EntityType = principalEnd.EntityType;
            }
        }

        /// <summary>
        /// Resolves the end's Type name in the storage schema index and stores the resulting entity
        /// type on the end.
        /// </summary>
        internal void BindAssociationEnd(RelationshipEnd i)
        {
            var entityTypeName = CollectionHelpers.ParseValue(i.Type, ".");
            var entityType = StorageSchema.Index_EntityTypes_Name[entityTypeName];
            i.EntityType = entityType;
        }
    }

    private sealed class EntitySetMappingBinder
    {
        public Schema ConceptualSchema;
        public Schema StoreSchema;
        public Action<ComplexPropertyMapping> ComplexPropertyAction;

        /// <summary>
        /// Links the mapping and its conceptual entity set in both directions, binds each type
        /// mapping, then decides the inheritance strategy.
        /// </summary>
        internal void BindEntitySetMapping(EntitySetMapping i)
        {
            var binder = new EntityTypeMappingBinder();
            binder.Owner = this;
            binder.EntitySetMapping = i;

            var conceptualSet = ConceptualSchema.EntityContainer.EntitySetLookup[binder.EntitySetMapping.Name];
            binder.EntitySetMapping.ConceptualSet = conceptualSet;
            conceptualSet.EntitySetMapping = binder.EntitySetMapping;

            binder.EntitySetMapping.EntityTypeMappings.ForEach(binder.BindEntityTypeMapping);

            // Only type mappings that have a mapping fragment count; with zero or one such mapping
            // no inheritance flag is set.
            var mappings = binder.EntitySetMapping.EntityTypeMappings.Where(DelegateCache.Instance.HasMappingFragment).ToList();
            if (mappings.Count > 1)
            {
                // If every fragment maps to the same store entity set, e.g. two types both in
                // store set "People", the set is treated as TPH and the other strategies are not
                // checked.
                if (mappings.Select(m => DelegateCache.Instance.GetStoreEntitySetName(m)).Distinct().Count() == 1)
                {
                    mappings.ForEach(DelegateCache.Instance.MarkTphInheritance);
                    binder.EntitySetMapping.ConceptualSet.IsTPH = true;
                    return;
                }

                // Distinct store sets with no mapping passing IsTypeOfMapping give TPC, which is
                // flagged on both the set and its entity type.
                if (!mappings.Exists(DelegateCache.Instance.IsTypeOfMapping))
                {
                    mappings.ForEach(DelegateCache.Instance.MarkTpcInheritance);
                    binder.EntitySetMapping.ConceptualSet.IsTPC = true;
                    binder.EntitySetMapping.ConceptualSet.EntityType.IsTPC = true;
                    return;
                }

                // Any other mix of distinct store sets, with at least one IsTypeOfMapping mapping,
                // is treated as TPT.
                mappings.ForEach(DelegateCache.Instance.MarkTptInheritance);
                binder.EntitySetMapping.ConceptualSet.IsTPT = true;
            }
        }

        internal void BindComplexProperty(ComplexPropertyMapping i)
        {
            EdmxModelLoader.ResolveComplexProperty(ConceptualSchema, i);
        }
    }

    private sealed class EntityTypeMappingBinder
    {
        public EntitySetMapping EntitySetMapping;
        public EntitySetMappingBinder Owner;

        /// <summary>
        /// Type mappings with a fragment are linked to their conceptual type and store entity set;
        /// those without a fragment only hand their modification function mapping to the conceptual
        /// type.
        /// </summary>
        internal void BindEntityTypeMapping(EntityTypeMapping i)
        {
            if (i.MappingFragment != null)
            {
                // An "IsTypeOf(" prefix is matched culture-invariantly, and after parsing every
                // ")" is removed, so the wrapped name can be found in the type index.
                var isTypeOf = i.TypeName.StartsWith("IsTypeOf(", StringComparison.InvariantCulture);
                var item = isTypeOf
                                    ? CollectionHelpers.ParseValue(i.TypeName, ".").Replace(")", "")
                                    : CollectionHelpers.ParseValue(i.TypeName, ".");
                var conceptualEntityType = Owner.ConceptualSchema.Index_EntityTypes_Name[item];

                i.EntityType = conceptualEntityType;
                conceptualEntityType.EntityTypeMapping = i;
                if (isTypeOf)
                {
                    // An IsTypeOf mapping is also recorded as the type's generic mapping,
                    // alongside EntityTypeMapping set just above.
                    conceptualEntityType.GenericEntitySetMapping = i;
                }

                var storageEntitySet = Owner.StoreSchema.EntityContainer.EntitySetLookup[i.MappingFragment.StoreEntitySetName];
                // The store set points to the whole set mapping, not to this one type mapping.
                storageEntitySet.EntitySetMapping = EntitySetMapping;
                i.MappingFragment.StoreEntitySet = storageEntitySet;

                // The complex-property delegate is cached on the owner, so all type mappings bound
                // through that owner share one instance.
                if (Owner.ComplexPropertyAction == null)
                {
                    Owner.ComplexPropertyAction = Owner.BindComplexProperty;
                }
                i.MappingFragment.ComplexProperties.ForEach(Owner.ComplexPropertyAction);
                return;
            }

            //need to perform this lookup, considering the item can be defined
            //like this: Model.SampleDataModel.Model.Customers
            //or, it can also be defined like this: Model.Customers.
            var name = i.TypeName.StartsWith("IsTypeOf(", StringComparison.InvariantCulture)
                          ? CollectionHelpers.ParseValue(i.TypeName, ".").Replace(")", "")
                          : CollectionHelpers.ParseValue(i.TypeName, ".");

            Owner.ConceptualSchema.Index_EntityTypes_Name[name].FunctionMapping = i.ModificationFunctionMapping;
        }
    }

    /// <summary>
    /// Links each container entity set to its entity type and back; when several sets use one type,
    /// the last bound set wins on entityType.EntitySet.
    /// </summary>
    private sealed class EntitySetBinder
    {
        public Schema Schema;

        internal void BindEntitySet(EntityContainerEntitySet i)
        {
            //1. Get a reference to the cdm type
            var entityTypeName = CollectionHelpers.ParseValue(i.EntityTypeName, ".");
            var entityType = Schema.Index_EntityTypes_Name[entityTypeName];

            //2. Inject the resoached entity type object into the entity container entity set.
            i.EntityType = entityType;

            //3. Inject the entity container entity set object into the entity type
            entityType.EntitySet = i;
        }
    }

    private sealed class AssociationSetBinder
    {
        public Schema ContainerSchema;

        /// <summary>
        /// An association set whose association name is not in the index is silently left unbound,
        /// and its ends are skipped too.
        /// </summary>
        internal void BindAssociationSet(EntityContainerAssociationSet i)
        {
            var binder = new AssociationSetEndBinder();
            binder.Owner = this;

            var associationName = CollectionHelpers.ParseValue(i.AssociationName, ".");
            binder.Relationship = CollectionHelpers.GetValueOrDefault<string, Relationship>(ContainerSchema.Index_Associations_Name, associationName);

            if (binder.Relationship != null)
            {
                i.Association = binder.Relationship;
                binder.Relationship.AssociationSet = i;
                i.Ends.ForEach(binder.BindAssociationSetEnd);
            }
        }
    }

    private sealed class AssociationSetEndBinder
    {
        public Relationship Relationship;
        public AssociationSetBinder Owner;

        internal void BindAssociationSetEnd(EntityContainerAssociationSetEnd i)
        {
            var matcher = new AssociationSetEndRoleMatcher();
            matcher.AssociationSetEnd = i;

            // Single requires exactly one relationship end with the set end's role; none or
            // several throws.
            var relationshipEnd = Relationship.Ends.Single(matcher.MatchesRole);
            matcher.AssociationSetEnd.AssociationEnd = relationshipEnd;
            relationshipEnd.AssociationSetEnd = matcher.AssociationSetEnd;

            var entitySet = Owner.ContainerSchema.EntityContainer.EntitySetLookup[matcher.AssociationSetEnd.EntitySetName];
            matcher.AssociationSetEnd.EntitySet = entitySet;
            // The entity set collects its association set ends, so binding the same set twice adds
            // duplicate entries.
            entitySet.AssociationSetEnds.Add(matcher.AssociationSetEnd);
        }
    }

    private sealed class AssociationSetEndRoleMatcher
    {
        public EntityContainerAssociationSetEnd AssociationSetEnd;

        internal bool MatchesRole(RelationshipEnd i)
        {
            return i.Role == AssociationSetEnd.Role;
        }
    }

    private sealed class AssociationSetMappingBinder
    {
        public Schema ConceptualSchema;
        public Schema StoreSchema;

        /// <summary>
        /// Looks the set up first by the parsed TypeName and falls back to the role lookup keyed by
        /// the full TypeName. If both miss, nothing is bound, including the store entity set.
        /// </summary>
        internal void BindAssociationSetMapping(AssociationSetMapping i)
        {
            var binder = new EndPropertyMappingBinder();

            var relationship = CollectionHelpers.ParseValue(i.TypeName, ".");
            binder.AssociationSet = CollectionHelpers.GetValueOrDefault<string, EntityContainerAssociationSet>(ConceptualSchema.EntityContainer.AssociationSetLookup, relationship);

            if (binder.AssociationSet == null)
            {
                binder.AssociationSet = CollectionHelpers.GetValueOrDefault<string, EntityContainerAssociationSet>(ConceptualSchema.EntityContainer.AssociationSetRoleLookup, i.TypeName);
            }

            if (binder.AssociationSet != null)
            {
                i.ConceptualAssociationSet = binder.AssociationSet;
                binder.AssociationSet.AssociationSetMapping = i;

                i.EndProperties.ForEach(binder.BindEndProperty);

                var storeEntitySet = StoreSchema.EntityContainer.EntitySetLookup[i.StoreEntitySetName];
                i.StoreEntitySet = storeEntitySet;
            }
        }
    }

    private sealed class EndPropertyMappingBinder
    {
        public EntityContainerAssociationSet AssociationSet;

        internal void BindEndProperty(EndPropertyMapping i)
        {
            var matcher = new EndPropertyRoleMatcher();
            matcher.EndPropertyMapping = i;

            // Each end property must match exactly one association set end by role, or Single
            // throws.
            var associationEnd = AssociationSet.Ends.Single(matcher.MatchesEndRole);
            matcher.EndPropertyMapping.ConceptualAssociationSetEnd = associationEnd;
            associationEnd.AssociationEndMapping = matcher.EndPropertyMapping;
        }
    }

    private sealed class EndPropertyRoleMatcher
    {
        public EndPropertyMapping EndPropertyMapping;

        /// <summary>
        /// The mapping's Name is compared with the set end's Role, so the end property must be
        /// named after a role.
        /// </summary>
        internal bool MatchesEndRole(EntityContainerAssociationSetEnd i)
        {
            return i.Role == EndPropertyMapping.Name;
        }
    }

    /// <summary>
    /// EntityTypeMapping and MappingFragment must be set before these methods run; every accessor
    /// built here is appended to that fragment.
    /// </summary>
    private sealed class FragmentMappingState
    {
        public EntityTypeMapping EntityTypeMapping;
        public MappingFragment MappingFragment;

        internal void BindScalarProperty(ScalarPropertyMapping i)
        {
            // The property type stays null when the mapping has no resolved entity type.
            Type propertyType = null;
            if (EntityTypeMapping.EntityType != null)
            {
                propertyType = EdmxModelLoader.GetPropertyType(EntityTypeMapping.EntityType, i.Name);
            }

            var property = EdmxModelLoader.FindProperty(EntityTypeMapping.EntityType, i.Name);
            MappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping
            {
                IsStorageMapped = true,
                Type = propertyType,
                AccessorPath = i.Name,
                ColumnName = i.ColumnName,
                IsComputed = property.IsComputed,
                IsPartOfConcurrency = property.IsConcurrency,
                IsIdentity = property.StoreGeneratedPattern == "Identity"
            });
        }

        internal void BindComplexProperty(ComplexPropertyMapping i)
        {
            // Starts complex-property path building with an empty prefix, so top-level paths begin
            // at the property name.
            EdmxModelLoader.BuildComplexPropertyPath(MappingFragment, i, "");
        }

        internal void BindConditionProperty(ConditionPropertyMapping i)
        {
            // A condition becomes a storage-mapped accessor with a constant value, keyed by its
            // column name and typed as string whatever the column's type.
            MappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping
            {
                IsStorageMapped = true,
                Type = typeof(string),
                AccessorPath = i.ColumnName,
                ConstantValue = i.Value,
                ColumnName = i.ColumnName
            });
        }
    }
}
