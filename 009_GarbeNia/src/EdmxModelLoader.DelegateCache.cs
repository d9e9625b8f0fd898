/*
 * Gathers the small predicates, selectors and actions that EdmxModelLoader hands to LINQ and
 * List.ForEach while it walks conceptual mappings and store schema objects, along with static
 * fields that cache delegates bound to one shared Instance. The mapping methods set inheritance
 * flags on entity types, bind fragment scalar, complex and condition properties through per-call
 * state objects, and attach association end keys. The store methods classify relationships by
 * their end multiplicities and set computed, concurrency and key flags on properties. Shared state
 * lies only in the static delegate fields and in the objects passed in, which several methods
 * change in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal partial class EdmxModelLoader
{
    [Serializable]
    private sealed partial class DelegateCache
    {
        public static Func<EntityTypeMapping, bool> EntityTypeFilter01;
        public static Func<EntityTypeMapping, string> EntityTypeNameSelector01;
        public static Action<EntityTypeMapping> EntityTypeAction01;
        public static Predicate<EntityTypeMapping> EntityTypePredicate01;
        public static Action<EntityTypeMapping> EntityTypeAction02;
        public static Action<EntityTypeMapping> EntityTypeAction03;
        public static Func<EntityTypeMapping, bool> HasMappingFragmentFilter;
        public static Action<EntityTypeMapping> EntityTypeMappingAction01;
        public static Func<EntityTypeMapping, bool> HasMappingFragmentFilterForAssociation;
        public static Action<EntitySetMapping> EntitySetMappingAction01;
        public static Func<Property, bool> PropertyFilter01;
        public static Func<Property, bool> PropertyFilter02;
        public static Action<AssociationSetMapping> AssociationSetMappingAction01;
        public static Func<SchemaEntityType, bool> SchemaEntityTypeFilter01;
        public static Action<SchemaEntityType> SchemaEntityTypeAction01;
        public static Func<SchemaEntityType, bool> SchemaEntityTypeFilter02;
        public static Func<EntityContainerEntitySet, EntityContainerEntitySet> EntitySetSelector01;
        public static Func<Relationship, EntityContainerEntitySet> RelationshipEntitySetSelector01;
        public static Func<EntityContainerEntitySet, EntityContainerEntitySet> EntitySetSelector02;
        public static Func<Relationship, bool> RelationshipFilter01;
        public static Func<Relationship, EntityContainerEntitySet> RelationshipEntitySetSelector02;
        public static Func<EntityContainerEntitySet, EntityContainerEntitySet> EntitySetSelector03;
        public static Func<Relationship, bool> RelationshipFilter02;
        public static Func<Relationship, bool> RelationshipFilter03;
        public static Func<Relationship, EntityContainerEntitySet> RelationshipEntitySetSelector03;
        public static Func<EntityContainerEntitySet, EntityContainerEntitySet> EntitySetSelector04;
        public static Func<EntityContainerEntitySet, int> EntitySetAssociationEndCountSelector;
        public static Func<Relationship, bool> RelationshipFilter04;
        public static Func<Relationship, EntityContainerEntitySet> RelationshipEntitySetSelector04;
        public static Func<EntityContainerEntitySet, EntityContainerEntitySet> EntitySetSelector05;
        public static Func<EntityContainerEntitySet, bool> EntitySetFilter01;
        public static Func<EntityContainerEntitySet, EntityContainerEntitySet> EntitySetSelector06;
        public static Func<EntityContainerEntitySet, bool> EntitySetFilter02;
        public static Func<EntityContainerEntitySet, EntityContainerEntitySet> EntitySetSelector07;
        public static Func<EntityContainerEntitySet, bool> EntitySetFilter03;
        public static Func<EntityContainerEntitySet, EntityContainerEntitySet> EntitySetSelector08;
        public static Func<EntityContainerEntitySet, bool> EntitySetFilter04;
        public static Func<EntityContainerEntitySet, EntityContainerEntitySet> EntitySetSelector09;
        public static Func<Relationship, bool> RelationshipFilter05;
        public static Func<Relationship, bool> RelationshipFilter06;
        public static Func<Relationship, bool> RelationshipFilter07;
        public static Func<Relationship, bool> RelationshipFilter08;
        public static Func<Relationship, bool> RelationshipFilter09;
        public static Func<Relationship, bool> RelationshipFilter10;
        public static Func<Property, bool> IsScalarTypeUnqualifiedDelegate;
        public static Action<Property> ResolvePropertyTypeDelegate;
        public static Func<Property, bool> IsQualifiedTypeDelegate;
        public static Action<Property> MarkComputedDelegate;
        public static Action<Property> MarkConcurrencyDelegate;
        public static Action<PropertyRefElement> MarkPrimaryKeyDelegate;
        public static Func<Property, bool> IsUnqualifiedTypeDelegate;
        public static Action<Property> ResolvePropertyType2Delegate;
        public static Func<Property, bool> HasQualifiedTypeNameDelegate;
        public static Action<SchemaEnumType> SchemaEnumTypeAction01;
        public static Action<EntityContainerEntitySet> EntitySetAction01;
        public static Func<EntityContainer, IEnumerable<EntityContainerEntitySet>> ContainerEntitySetsSelector01;
        public static Func<EntityContainer, IEnumerable<EntityContainerEntitySet>> ContainerEntitySetsSelector02;
        public static Func<EntityContainerMapping, IEnumerable<EntitySetMapping>> ContainerEntitySetMappingsSelector01;
        public static Func<Relationship, string> RelationshipNameSelector01;
        public static Func<SchemaEntityType, string> SchemaEntityTypeNameSelector01;
        public static Func<SchemaEnumType, string> SchemaEnumTypeNameSelector01;
        public static Func<SchemaEntityType, string> SchemaEntityTypeNameSelector02;
        public static Func<EntityContainerAssociationSet, string> AssociationSetNameSelector01;
        public static Func<EntityContainerAssociationSet, string> AssociationSetNameSelector02;
        public static Func<EntityContainerEntitySet, string> EntitySetNameSelector01;
        public static Func<Property, string> PropertyNameSelector;
        public static Func<NavigationProperty, string> NavigationNameSelector;
        public static Action<SchemaEntityType> SchemaEntityTypeAction02;
        public static Func<Property, string> PropertyNameSelector02;
        public static Func<NavigationProperty, string> NavigationNameSelectorIndexed;
        public static Action<SchemaEntityType> SchemaEntityTypeAction03;
        public static Func<Relationship, string> RelationshipNameSelector02;
        public static Func<SchemaEntityType, string> SchemaEntityTypeNameSelector03;
        public static Func<SchemaEnumType, string> SchemaEnumTypeNameSelector02;
        public static Func<SchemaEntityType, string> SchemaEntityTypeNameSelector04;
        public static Func<EntityContainerAssociationSet, string> AssociationSetNameSelector03;
        public static Func<EntityContainerAssociationSet, string> AssociationSetNameSelector04;
        public static Func<EntityContainerEntitySet, string> EntitySetNameSelector02;
        public static Func<Property, string> ComplexTypePropertySelector;
        public static Func<NavigationProperty, string> ComplexTypeNavigationSelector;
        public static Action<SchemaEntityType> SchemaEntityTypeAction04;
        public static Func<Property, string> EntityTypePropertySelector;
        public static Func<NavigationProperty, string> EntityTypeNavigationSelector;
        public static Action<SchemaEntityType> SchemaEntityTypeAction05;

        /// <summary>
        /// The one object that the cached delegates are bound to. Its methods keep no per-object
        /// state, so a single shared instance serves every call.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        #region ProcessTPH ContainerMapping (Mapping)

        /// <summary>
        /// True when the mapping has a fragment. GetStoreEntitySetName reads MappingFragment
        /// without a null check, so it should only receive mappings that pass this test.
        /// </summary>
        internal bool HasMappingFragment(EntityTypeMapping i)
        {
            return i.MappingFragment != null;
        }

        internal string GetStoreEntitySetName(EntityTypeMapping i)
        {
            return i.MappingFragment.StoreEntitySetName;
        }

        /// <summary>
        /// Sets the flag on the mapped conceptual type and never clears it, so a type stays marked
        /// once marked. The TPC and TPT setters below behave the same way.
        /// </summary>
        internal void MarkTphInheritance(EntityTypeMapping i)
        {
            i.EntityType.IsTPH = true;
        }

        /// <summary>
        /// The prefix test is case-sensitive under the invariant culture. "IsTypeOf(Ns.Order)"
        /// matches, while "isTypeOf(Ns.Order)" or a plain type name does not. A null TypeName
        /// throws.
        /// </summary>
        internal bool IsTypeOfMapping(EntityTypeMapping i)
        {
            return i.TypeName.StartsWith("IsTypeOf(", StringComparison.InvariantCulture);
        }

        internal void MarkTpcInheritance(EntityTypeMapping i)
        {
            i.EntityType.IsTPC = true;
        }

        internal void MarkTptInheritance(EntityTypeMapping i)
        {
            i.EntityType.IsTPT = true;
        }

        #endregion

        #region ProcessTPH EntitySetMapping (Mapping)

        /// <summary>
        /// Makes two passes over the same mappings. First, each mapping with a fragment has its
        /// scalar, complex and condition properties bound. Second, each such mapping's entity type
        /// is added to SchemaEntityTypes unless already present. Both passes filter on
        /// MappingFragment != null, so a mapping without a fragment neither binds nor contributes a
        /// type.
        /// </summary>
        internal void ApplyEntitySetTypeMappings(EntitySetMapping i)
        {
            // ToList materializes the filtered mappings, so every filter test runs before the
            // first ApplyFragmentMappings call.
            var mappedEntityTypeMappings = i.EntityTypeMappings.Where(HasMappingFragmentFilter ?? (HasMappingFragmentFilter = Instance.HasMappingFragmentForSet)).ToList();
            mappedEntityTypeMappings.ForEach(EntityTypeMappingAction01 ?? (EntityTypeMappingAction01 = Instance.ApplyFragmentMappings));

            // Process with inheritance
            var entityTypeMappingsInheritance = i.EntityTypeMappings.Where(HasMappingFragmentFilterForAssociation ?? (HasMappingFragmentFilterForAssociation = Instance.HasMappingFragmentForAssociation)).ToList();
            // Both branches add each distinct entity type once. For example, mappings for A, B and
            // A again leave SchemaEntityTypes holding A and B. A is added only if it was not
            // already there before the call.
            if (entityTypeMappingsInheritance.Count == 1)
            {
                if (!i.SchemaEntityTypes.Contains(entityTypeMappingsInheritance[0].EntityType))
                    i.SchemaEntityTypes.Add(entityTypeMappingsInheritance[0].EntityType);
            }
            else
            {
                foreach (var entityTypeMapping in entityTypeMappingsInheritance)
                    if (!i.SchemaEntityTypes.Contains(entityTypeMapping.EntityType))
                        i.SchemaEntityTypes.Add(entityTypeMapping.EntityType);
            }
        }

        internal bool HasMappingFragmentForSet(EntityTypeMapping i)
        {
            return i.MappingFragment != null;
        }

        /// <summary>
        /// A fresh FragmentMappingState per mapping keeps the entity type mapping and its fragment
        /// together for the bind callbacks, so nothing carries over between mappings. Binding runs
        /// in a fixed order: scalar properties, then complex properties, then conditions. The
        /// fragment must be non-null, which the caller's filter ensures.
        /// </summary>
        internal void ApplyFragmentMappings(EntityTypeMapping i)
        {
            var state = new FragmentMappingState();
            state.EntityTypeMapping = i;
            state.MappingFragment = state.EntityTypeMapping.MappingFragment;
            state.MappingFragment.ScalarProperties.ForEach(state.BindScalarProperty);
            state.MappingFragment.ComplexProperties.ForEach(state.BindComplexProperty);
            state.MappingFragment.Conditions.ForEach(state.BindConditionProperty);
        }

        internal bool HasMappingFragmentForAssociation(EntityTypeMapping i)
        {
            return i.MappingFragment != null;
        }

        #endregion

        #region ProcessTPH AssociationSetMapping (Mapping)

        /// <summary>
        /// Binds the first end's scalar properties as principal and the second end's as dependent,
        /// so EndProperties must hold at least two entries. Scalar accessors come from the first
        /// end; only if adding them throws are they added from the second end instead.
        /// </summary>
        internal void ApplyAssociationEndKeys(AssociationSetMapping i)
        {
            var state = new AssociationMappingState();
            state.AssociationSet = i;
            state.AssociationSet.EndProperties[0].ScalarProperties.ForEach(state.BindPrincipalProperty);

            // Any exception from AddFirstEndScalarAccessor is swallowed and only turns this flag
            // off. Accessors added before the throw stay in place.
            var accessorsBound = true;
            try
            {
                state.AssociationSet.EndProperties[0].ScalarProperties.ForEach(state.AddFirstEndScalarAccessor);
            }
            catch
            {
                accessorsBound = false;
            }

            // Dependent binding runs whatever happened above, and before the fallback, so the
            // second end's properties are already bound when AddSecondEndScalarAccessor runs.
            state.AssociationSet.EndProperties[1].ScalarProperties.ForEach(state.BindDependentProperty);
            if (!accessorsBound)
                state.AssociationSet.EndProperties[1].ScalarProperties.ForEach(state.AddSecondEndScalarAccessor);
        }

        internal bool IsPrimaryKeyProperty(Property i)
        {
            return i.IsPrimaryKey;
        }

        internal bool IsPrimaryKeyPropertyRef(Property i)
        {
            return i.IsPrimaryKey;
        }

        #endregion

        #region ProcessTPH EntityType (Store)

        /// <summary>
        /// Matches the root of a table-per-hierarchy tree: flagged TPH and with no BaseType. A
        /// derived TPH type fails this check but passes IsTphType.
        /// </summary>
        internal bool IsRootTphType(SchemaEntityType i)
        {
            return i.IsTPH && i.BaseType == null;
        }

        /// <summary>
        /// Adds to the entity type every scalar accessor from its generic entity set mapping's
        /// fragment that the state reports as missing. GenericEntitySetMapping and its
        /// MappingFragment must both be set.
        /// </summary>
        internal void ApplyScalarAccessors(SchemaEntityType i)
        {
            var state = new ScalarAccessorState();
            state.entityType = i;
            // ToList materializes the Where before AddAccessor runs, so all IsAccessorMissing
            // checks finish before the first AddAccessor call.
            state.entityType.GenericEntitySetMapping.MappingFragment.ScalarAccessors
                .Where(state.IsAccessorMissing)
                .ToList()
                .ForEach(state.AddAccessor);
        }

        internal bool IsTphType(SchemaEntityType i)
        {
            return i.IsTPH;
        }

        #endregion

        #region ProcessAssociation (Store)

        /// <summary>
        /// Returns its argument unchanged. The identity selectors here give a ready delegate where
        /// the entity set itself is the wanted projection or key.
        /// </summary>
        internal EntityContainerEntitySet SelectEntitySetIdentity(EntityContainerEntitySet i)
        {
            return i;
        }

        /// <summary>
        /// Follows the referential constraint to the dependent end's entity set. A relationship
        /// with no ReferentialConstraint throws here, so callers must pass relationships that carry
        /// one.
        /// </summary>
        internal EntityContainerEntitySet GetDependentEntitySet(Relationship i)
        {
            return i.ReferentialConstraint.Dependent.EntityType.EntitySet;
        }

        internal EntityContainerEntitySet SelectEntitySetIdentityForAssociation(EntityContainerEntitySet i)
        {
            return i;
        }

        /// <summary>
        /// Compares the two ends' Type values with !=. A relationship whose ends share one Type
        /// value, such as a self-reference, yields false.
        /// </summary>
        internal bool HasDifferentEndTypes(Relationship i)
        {
            return i.Ends[0].Type != i.Ends[1].Type;
        }

        internal EntityContainerEntitySet GetDependentEntitySetForBinding(Relationship i)
        {
            return i.ReferentialConstraint.Dependent.EntityType.EntitySet;
        }

        internal EntityContainerEntitySet SelectEntitySetIdentityForBinding(EntityContainerEntitySet i)
        {
            return i;
        }

        internal bool HasDifferentEndTypesForBinding(Relationship i)
        {
            return i.Ends[0].Type != i.Ends[1].Type;
        }

        /// <summary>
        /// True for every pair except Ends[0]="0..1" with Ends[1]="*". The second operand can only
        /// be true when Ends[0] is "*", and then the first operand is already true. Traces:
        /// ("0..1","*") gives false, ("*","0..1") gives true, ("1","*") gives true.
        /// </summary>
        internal bool IsZeroOrOneToMany(Relationship i)
        {
            return !(i.Ends[0].Multiplicity == "0..1" && i.Ends[1].Multiplicity == "*") ||
                   i.Ends[0].Multiplicity == "*" && i.Ends[1].Multiplicity == "0..1";
        }

        internal EntityContainerEntitySet GetDependentEntitySetForCheck(Relationship i)
        {
            return i.ReferentialConstraint.Dependent.EntityType.EntitySet;
        }

        internal EntityContainerEntitySet SelectEntitySetIdentityForCheck(EntityContainerEntitySet i)
        {
            return i;
        }

        /// <summary>
        /// The number of association set ends attached to this entity set; zero for a set that
        /// takes part in no association.
        /// </summary>
        internal int GetAssociationSetEndCount(EntityContainerEntitySet i)
        {
            return i.AssociationSetEnds.Count;
        }

        internal bool HasDifferentEndTypesForCheck(Relationship i)
        {
            return i.Ends[0].Type != i.Ends[1].Type;
        }

        internal EntityContainerEntitySet GetDependentEntitySetForScan(Relationship i)
        {
            return i.ReferentialConstraint.Dependent.EntityType.EntitySet;
        }

        internal EntityContainerEntitySet SelectEntitySetIdentityForScan(EntityContainerEntitySet i)
        {
            return i;
        }

        /// <summary>
        /// Every HasEntitySetMapping variant makes the same test. Each pairs with a
        /// GetConceptualSet variant, which reads EntitySetMapping unchecked and so needs this
        /// filter to run first.
        /// </summary>
        internal bool HasEntitySetMapping(EntityContainerEntitySet i)
        {
            return i.EntitySetMapping != null;
        }

        internal EntityContainerEntitySet GetConceptualSet(EntityContainerEntitySet i)
        {
            return i.EntitySetMapping.ConceptualSet;
        }

        internal bool HasEntitySetMappingForCheck(EntityContainerEntitySet i)
        {
            return i.EntitySetMapping != null;
        }

        internal EntityContainerEntitySet GetConceptualSetForCheck(EntityContainerEntitySet i)
        {
            return i.EntitySetMapping.ConceptualSet;
        }

        internal bool HasEntitySetMappingForScan(EntityContainerEntitySet i)
        {
            return i.EntitySetMapping != null;
        }

        internal EntityContainerEntitySet GetConceptualSetForScan(EntityContainerEntitySet i)
        {
            return i.EntitySetMapping.ConceptualSet;
        }

        internal bool HasEntitySetMappingForLookup(EntityContainerEntitySet i)
        {
            return i.EntitySetMapping != null;
        }

        internal EntityContainerEntitySet GetConceptualSetForLookup(EntityContainerEntitySet i)
        {
            return i.EntitySetMapping.ConceptualSet;
        }

        /// <summary>
        /// The multiplicity checks compare the strings with case-sensitive ordinal ==, so only the
        /// exact forms "1", "0..1" and "*" match. Both ends are read, so Ends needs at least two
        /// entries.
        /// </summary>
        internal bool IsManyToMany(Relationship i)
        {
            return i.Ends[0].Multiplicity == "*" && i.Ends[1].Multiplicity == "*";
        }

        /// <summary>
        /// Order-insensitive: ("0..1","*") and ("*","0..1") both give true. IsManyToMany and
        /// IsOneToOne, by contrast, test a single pair whose two ends are the same.
        /// </summary>
        internal bool IsZeroOrOneToManyOptional(Relationship i)
        {
            return i.Ends[0].Multiplicity == "0..1" && i.Ends[1].Multiplicity == "*" ||
                   i.Ends[0].Multiplicity == "*" && i.Ends[1].Multiplicity == "0..1";
        }

        /// <summary>
        /// Matches an optional 0..1 end paired with a required 1 end, in either order.
        /// </summary>
        internal bool IsOneToManyOptional(Relationship i)
        {
            return i.Ends[0].Multiplicity == "0..1" && i.Ends[1].Multiplicity == "1" ||
                   i.Ends[0].Multiplicity == "1" && i.Ends[1].Multiplicity == "0..1";
        }

        internal bool IsOneToOne(Relationship i)
        {
            return i.Ends[0].Multiplicity == "1" && i.Ends[1].Multiplicity == "1";
        }

        internal bool IsOneToMany(Relationship i)
        {
            return i.Ends[0].Multiplicity == "1" && i.Ends[1].Multiplicity == "*" ||
                   i.Ends[0].Multiplicity == "*" && i.Ends[1].Multiplicity == "1";
        }

        /// <summary>
        /// Both ends must be optional. ("0..1","1") fails here and is matched by
        /// IsOneToManyOptional instead.
        /// </summary>
        internal bool IsZeroOrOneToZeroOrOne(Relationship i)
        {
            return i.Ends[0].Multiplicity == "0..1" && i.Ends[1].Multiplicity == "0..1";
        }

        #endregion

        #region Process Property (Store)

        /// <summary>
        /// A type name without a dot, such as "int", counts as unqualified, while "Edm.Int32" does
        /// not. IsUnqualifiedType applies the same test. A null TypeName throws.
        /// </summary>
        internal bool IsScalarTypeUnqualified(Property i)
        {
            return !i.TypeName.Contains(".");
        }

        /// <summary>
        /// Overwrites Type with whatever CollectionHelpers.ResolveType returns for the raw type
        /// name, passing null as the second argument.
        /// </summary>
        internal void ResolvePropertyType(Property i)
        {
            i.Type = CollectionHelpers.ResolveType(i.TypeName, null);
        }

        internal bool IsQualifiedType(Property i)
        {
            return i.TypeName.Contains(".");
        }

        /// <summary>
        /// Assigns on every call, so any pattern other than exactly "Computed", such as "Identity"
        /// or null, resets IsComputed to false.
        /// </summary>
        internal void MarkComputed(Property i)
        {
            i.IsComputed = i.StoreGeneratedPattern == "Computed";
        }

        /// <summary>
        /// IsConcurrency likewise becomes true only for the exact string "Fixed"; "None" or null
        /// leave it false.
        /// </summary>
        internal void MarkConcurrency(Property i)
        {
            i.IsConcurrency = i.ConcurrencyMode == "Fixed";
        }

        /// <summary>
        /// Sets the flag on the property that the key reference points to, so Property must already
        /// be resolved. Nothing here clears the flag, so a property listed in a key stays a key.
        /// </summary>
        internal void MarkPrimaryKey(PropertyRefElement i)
        {
            i.Property.IsPrimaryKey = true;
        }

        internal bool IsUnqualifiedType(Property i)
        {
            return !i.TypeName.Contains(".");
        }

        #endregion
    }
}
