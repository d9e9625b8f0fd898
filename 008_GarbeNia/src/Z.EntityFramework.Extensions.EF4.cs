internal partial class EdmxModelLoader {
    [System.Serializable]
    private sealed partial class DelegateCache {
        /// <summary>
        /// Every field in this block is a static delegate slot with no initializer, so each one
        /// starts as null. The methods shown fill a slot lazily with the `??` pattern: the first
        /// time a slot is needed, a method of the shared Instance is bound into it, and later calls
        /// reuse that same delegate. That pattern never replaces a slot that is already set.
        /// Because the fields are public and static, any code can assign them, and one value is
        /// shared by every caller in the process.
        /// </summary>
        public static System.Func<Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping, bool> EntityMappingPredicate;
        public static System.Func<Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping, string> EntityMappingStoreName;
        public static System.Action<Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping> EntityMappingTphAction;
        public static System.Predicate<Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping> EntityMappingMatcher;
        public static System.Action<Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping> EntityMappingTpcAction;
        public static System.Action<Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping> EntityMappingTptAction;
        /// <summary>
        /// PropagateTypeMappings fills FragmentMappedFilter, FragmentRuleAction and
        /// FragmentFilterSecond. It binds them to HasFragmentMapping, ApplyFragmentRules and
        /// HasMappingFragment, in that order, on its first run.
        /// </summary>
        public static System.Func<Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping, bool> FragmentMappedFilter;
        public static System.Action<Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping> FragmentRuleAction;
        public static System.Func<Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping, bool> FragmentFilterSecond;
        public static System.Action<Z.EntityFramework.Extensions.Core.Mapping.EntitySetMapping> EntitySetMappingAction;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool> PropertyKeyFilter;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool> PropertyKeyFilterSecond;
        public static System.Action<Z.EntityFramework.Extensions.Core.Mapping.AssociationSetMapping> AssociationSetMappingAction;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType, bool> SchemaEntityTypeFilter;
        public static System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType> SchemaEntityTypeAction;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType, bool> SchemaEntityTypeFilterSecond;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> EntitySetSelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> RelationshipDependentSetSelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> EntitySetSelectorSecond;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, bool> RelationshipFilter;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> RelationshipDependentSetSelectorSecond;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> EntitySetSelectorThird;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, bool> RelationshipDistinctEndsFilter;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, bool> RelationshipFilterSecond;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> RelationshipDependentSetSelectorThird;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> EntitySetSelectorFourth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, int> EntitySetEndCounter;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, bool> RelationshipFilterThird;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> RelationshipDependentSetSelectorFourth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> EntitySetSelectorFifth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, bool> EntitySetFilter;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> EntitySetSelectorSixth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, bool> EntitySetFilterSecond;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> EntitySetSelectorSeventh;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, bool> EntitySetFilterThird;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> EntitySetSelectorEighth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, bool> EntitySetFilterFourth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> EntitySetSelectorNinth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, bool> RelationshipFilterFourth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, bool> RelationshipFilterFifth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, bool> RelationshipFilterSixth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, bool> RelationshipFilterSeventh;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, bool> RelationshipFilterEighth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, bool> RelationshipFilterNinth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool> PropertyFilter;
        public static System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property> PropertyAction;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool> PropertyFilterSecond;
        public static System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property> PropertyActionSecond;
        public static System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property> PropertyActionThird;
        public static System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.PropertyRefElement> PropertyRefAction;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool> PropertyFilterThird;
        public static System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property> PropertyActionFourth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool> PropertyFilterFourth;
        public static System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEnumType> SchemaEnumTypeAction;
        public static System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet> EntitySetAction;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainer, System.Collections.Generic.IEnumerable<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet>> ContainerEntitySetsSelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainer, System.Collections.Generic.IEnumerable<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet>> ContainerEntitySetsSelectorSecond;
        public static System.Func<Z.EntityFramework.Extensions.Core.Mapping.EntityContainerMapping, System.Collections.Generic.IEnumerable<Z.EntityFramework.Extensions.Core.Mapping.EntitySetMapping>> ContainerSetMappingsSelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, string> RelationshipNameSelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType, string> SchemaEntityTypeNameSelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEnumType, string> SchemaEnumTypeNameSelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType, string> SchemaEntityTypeNameSelectorSecond;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSet, string> AssociationSetNameSelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSet, string> AssociationSetNameSelectorSecond;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, string> EntitySetNameSelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, string> PropertyNameKeySelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.NavigationProperty, string> NavigationPropertyNameKeySelector;
        public static System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType> SchemaEntityTypeActionSecond;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, string> PropertyNameIndexSelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.NavigationProperty, string> NavigationPropertyNameIndexSelector;
        public static System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType> SchemaEntityTypeActionThird;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship, string> RelationshipNameSelectorSecond;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType, string> SchemaEntityTypeNameSelectorThird;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEnumType, string> SchemaEnumTypeNameSelectorSecond;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType, string> SchemaEntityTypeNameSelectorFourth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSet, string> AssociationSetNameSelectorThird;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSet, string> AssociationSetNameSelectorFourth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet, string> EntitySetNameSelectorSecond;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, string> ComplexTypePropertyNameSelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.NavigationProperty, string> ComplexTypeNavigationNameSelector;
        public static System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType> SchemaEntityTypeActionFourth;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, string> EntityTypePropertyNameSelector;
        public static System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.NavigationProperty, string> EntityTypeNavigationNameSelector;
        public static System.Action<Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType> SchemaEntityTypeActionFifth;
        /// <summary>
        /// The single shared instance is created when the type is initialized. Delegates for the
        /// instance methods below are bound through it, so every cached delegate points at this one
        /// object.
        /// </summary>
        public static readonly EdmxModelLoader.DelegateCache Instance = new EdmxModelLoader.DelegateCache();
        /// <summary>
        /// The constructor has an empty body, and every field declared here is static, so any extra
        /// instance created with it carries no state of its own.
        /// </summary>
        public DelegateCache() {
        }
        /// <summary>
        /// Returns true when the type mapping carries a MappingFragment. Callers must check this
        /// before calling GetStoreEntitySetName, which dereferences the fragment without a null
        /// check.
        /// </summary>
        internal bool IsFragmentMapped(Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping typeMapping) {
            return typeMapping.MappingFragment != null;
        }
        /// <summary>
        /// Reads the store entity set name directly from MappingFragment, so a mapping whose
        /// fragment is null throws NullReferenceException here.
        /// </summary>
        internal string GetStoreEntitySetName(Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping typeMapping) {
            return typeMapping.MappingFragment.StoreEntitySetName;
        }
        /// <summary>
        /// Sets IsTPH on the mapped entity type and never clears it, so repeated calls leave the
        /// flag true. MarkAsTpc and MarkAsTpt below work the same way for IsTPC and IsTPT. None of
        /// the three resets the other flags, and each needs a non-null EntityType.
        /// </summary>
        internal void MarkAsTph(Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping typeMapping) {
            typeMapping.EntityType.IsTPH = true;
        }
        /// <summary>
        /// The comparison is case-sensitive and uses the invariant culture. For example,
        /// "IsTypeOf(Model.Person)" returns true, while "Model.Person" and "istypeof(Model.Person)"
        /// return false. A null TypeName throws.
        /// </summary>
        internal bool IsTypeOfCondition(Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping typeMapping) {
            return typeMapping.TypeName.StartsWith("IsTypeOf(", System.StringComparison.InvariantCulture);
        }
        internal void MarkAsTpc(Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping typeMapping) {
            typeMapping.EntityType.IsTPC = true;
        }
        internal void MarkAsTpt(Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping typeMapping) {
            typeMapping.EntityType.IsTPT = true;
        }
        /// <summary>
        /// Collects the distinct entity types of the set's fragment-mapped type mappings into
        /// setMapping.mov. It filters the type mappings, runs the cached fragment-rule action on
        /// each match, filters again and then appends the types. On its first run it also fills the
        /// three fragment delegate slots. If there are no type mappings, or none has a fragment,
        /// the rule action never runs and mov is left unchanged.
        /// </summary>
        internal void PropagateTypeMappings(Z.EntityFramework.Extensions.Core.Mapping.EntitySetMapping setMapping) {
            // ToList materializes the filtered sequence so that List.ForEach can be used. It also
            // means the rule action runs only after the whole filter pass has finished, not while
            // the sequence is still being enumerated.
            System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping> fragmentMappings = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(setMapping.EntityTypeMappings, FragmentMappedFilter ?? (FragmentMappedFilter = Instance.HasFragmentMapping)));
            // The rule action runs once per fragment-mapped entry, in the order the entries appear
            // in EntityTypeMappings.
            fragmentMappings.ForEach(FragmentRuleAction ?? (FragmentRuleAction = Instance.ApplyFragmentRules));
            // This second filter runs after the rule action, so its result reflects any
            // MappingFragment that the action set or cleared on these mappings.
            System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping> mappedTypes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(setMapping.EntityTypeMappings, FragmentFilterSecond ?? (FragmentFilterSecond = Instance.HasMappingFragment)));
            // With exactly one mapped entry, its entity type is added only if mov does not hold it
            // yet, and the method returns without reaching the loop. The result is the same as the
            // loop would give for a single entry.
            if (mappedTypes.Count == 1) {
                if (!setMapping.mov.Contains(mappedTypes[0].EntityType)) {
                    setMapping.mov.Add(mappedTypes[0].EntityType);
                }
                return;
            }
            // The Contains check keeps mov free of duplicates and keeps types in first-seen order,
            // including types that were already in mov. For example, mappings A and C with
            // fragments share type T1, and mapping B with a fragment has type T2. If mov starts
            // empty, it ends as [T1, T2], because C's T1 is skipped.
            foreach (Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping typeMapping in mappedTypes) {
                if (!setMapping.mov.Contains(typeMapping.EntityType)) {
                    setMapping.mov.Add(typeMapping.EntityType);
                }
            }
        }
        /// <summary>
        /// Has the same null check as IsFragmentMapped. PropagateTypeMappings binds it to
        /// FragmentMappedFilter for the first pass.
        /// </summary>
        internal bool HasFragmentMapping(Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping typeMapping) {
            return typeMapping.MappingFragment != null;
        }
        /// <summary>
        /// Has the same null check again. It is bound to FragmentFilterSecond for the pass that
        /// runs after the rule action.
        /// </summary>
        internal bool HasMappingFragment(Z.EntityFramework.Extensions.Core.Mapping.EntityTypeMapping typeMapping) {
            return typeMapping.MappingFragment != null;
        }
        /// <summary>
        /// Returns the property's IsPrimaryKey flag as it stands. IsPrimaryKeyProperty has the same
        /// body, so either one works as a key filter.
        /// </summary>
        internal bool IsKeyProperty(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property property) {
            return property.IsPrimaryKey;
        }
        internal bool IsPrimaryKeyProperty(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property property) {
            return property.IsPrimaryKey;
        }
        /// <summary>
        /// Matches only the root of a TPH hierarchy: the TPH flag must be set and BaseType must be
        /// null. For example, Animal with IsTPH set and no base returns true, while Dog with IsTPH
        /// set and base Animal returns false. This relies on the IsTPH flags having been set
        /// earlier, such as through MarkAsTph.
        /// </summary>
        internal bool IsRootTphType(Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType entityType) {
            return entityType.IsTPH && entityType.BaseType == null;
        }
        /// <summary>
        /// Matches every type flagged as TPH, whether it is a root or a derived type, unlike
        /// IsRootTphType.
        /// </summary>
        internal bool IsTphType(Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType entityType) {
            return entityType.IsTPH;
        }
        /// <summary>
        /// Returns its argument unchanged, so it can serve as an identity projection wherever a
        /// Func from entity set to entity set is needed. SelectTargetSet, SelectDependentSet,
        /// SelectPrincipalSet and SelectAssociationSet have the same body.
        /// </summary>
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet SelectSourceSet(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet;
        }
        /// <summary>
        /// Follows ReferentialConstraint, then Dependent, then EntityType, then EntitySet. The
        /// relationship must therefore have a referential constraint whose dependent type is
        /// attached to an entity set, or a null along that chain throws.
        /// GetDependentEntitySetOfPair, GetDependentSetForRelation and GetDependentSetOfRelation
        /// have the same body.
        /// </summary>
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet GetDependentEntitySet(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return relationship.ReferentialConstraint.Dependent.EntityType.EntitySet;
        }
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet SelectTargetSet(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet;
        }
        /// <summary>
        /// Compares the Type of the first two ends with !=. The relationship must have at least two
        /// ends. A self-referencing relationship, such as Employee to its Manager when both ends
        /// are Employee, returns false. AreEndTypesDifferent and AreEndTypesUnequal have the same
        /// body.
        /// </summary>
        internal bool HasDistinctEndTypes(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return relationship.Ends[0].Type != relationship.Ends[1].Type;
        }
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet GetDependentEntitySetOfPair(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return relationship.ReferentialConstraint.Dependent.EntityType.EntitySet;
        }
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet SelectDependentSet(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet;
        }
        internal bool AreEndTypesDifferent(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return relationship.Ends[0].Type != relationship.Ends[1].Type;
        }
        internal bool IsManyToZeroOrOne(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            if (relationship.Ends[0].Multiplicity == "0..1" && relationship.Ends[1].Multiplicity == "*") {
                return relationship.Ends[0].Multiplicity == "*" && relationship.Ends[1].Multiplicity == "0..1";
            }
            return true;
        }
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet GetDependentSetForRelation(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return relationship.ReferentialConstraint.Dependent.EntityType.EntitySet;
        }
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet SelectPrincipalSet(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet;
        }
        /// <summary>
        /// Returns the number of entries in AssociationSetEnds, which is zero when that collection
        /// is empty. The collection itself must not be null.
        /// </summary>
        internal int CountAssociationSetEnds(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet.AssociationSetEnds.Count;
        }
        internal bool AreEndTypesUnequal(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return relationship.Ends[0].Type != relationship.Ends[1].Type;
        }
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet GetDependentSetOfRelation(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return relationship.ReferentialConstraint.Dependent.EntityType.EntitySet;
        }
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet SelectAssociationSet(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet;
        }
        /// <summary>
        /// Acts as a guard for ResolveConceptualSet, which reads EntitySetMapping without checking
        /// it. HasMappedEntitySet, HasSetMapping and HasSetMappingLink are identical guards. Each
        /// pairs with the resolver that follows it.
        /// </summary>
        internal bool HasEntitySetMapping(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet.EntitySetMapping != null;
        }
        /// <summary>
        /// Returns the ConceptualSet held by the set's EntitySetMapping. It throws if
        /// EntitySetMapping is null, so call it only for sets that pass the preceding guard.
        /// </summary>
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet ResolveConceptualSet(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet.EntitySetMapping.ConceptualSet;
        }
        internal bool HasMappedEntitySet(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet.EntitySetMapping != null;
        }
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet ResolveConceptualSetLink(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet.EntitySetMapping.ConceptualSet;
        }
        internal bool HasSetMapping(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet.EntitySetMapping != null;
        }
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet ResolveConceptualSetRef(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet.EntitySetMapping.ConceptualSet;
        }
        internal bool HasSetMappingLink(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet.EntitySetMapping != null;
        }
        internal Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet ResolveConceptualSetTarget(Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet entitySet) {
            return entitySet.EntitySetMapping.ConceptualSet;
        }
        /// <summary>
        /// The multiplicity checks from here on compare strings with ==. That comparison is ordinal
        /// and case-sensitive, and it matches only the exact values "1", "0..1" and "*". A null
        /// Multiplicity makes a check return false rather than throw. This check is true only when
        /// both ends are "*".
        /// </summary>
        internal bool IsManyToMany(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return relationship.Ends[0].Multiplicity == "*" && relationship.Ends[1].Multiplicity == "*";
        }
        /// <summary>
        /// Accepts either order. "0..1" with "*" and "*" with "0..1" both return true, while "1"
        /// with "*" returns false and is left to IsOneToMany.
        /// </summary>
        internal bool IsZeroOneToMany(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return (relationship.Ends[0].Multiplicity == "0..1" && relationship.Ends[1].Multiplicity == "*")
                || (relationship.Ends[0].Multiplicity == "*" && relationship.Ends[1].Multiplicity == "0..1");
        }
        /// <summary>
        /// Accepts "0..1" with "1" in either order. "1" with "1" returns false here and is matched
        /// by IsOneToOne instead.
        /// </summary>
        internal bool IsZeroOneToOne(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return (relationship.Ends[0].Multiplicity == "0..1" && relationship.Ends[1].Multiplicity == "1")
                || (relationship.Ends[0].Multiplicity == "1" && relationship.Ends[1].Multiplicity == "0..1");
        }
        /// <summary>
        /// Returns true only when both ends are exactly "1". A mix with "0..1" on either side
        /// returns false.
        /// </summary>
        internal bool IsOneToOne(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return relationship.Ends[0].Multiplicity == "1" && relationship.Ends[1].Multiplicity == "1";
        }
        /// <summary>
        /// Accepts "1" with "*" in either order. For example, Ends[0] "*" and Ends[1] "1" returns
        /// true.
        /// </summary>
        internal bool IsOneToMany(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return (relationship.Ends[0].Multiplicity == "1" && relationship.Ends[1].Multiplicity == "*")
                || (relationship.Ends[0].Multiplicity == "*" && relationship.Ends[1].Multiplicity == "1");
        }
        /// <summary>
        /// Returns true only when both ends are exactly "0..1", the optional-to-optional case.
        /// </summary>
        internal bool IsZeroOneToZeroOne(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship) {
            return relationship.Ends[0].Multiplicity == "0..1" && relationship.Ends[1].Multiplicity == "0..1";
        }
        /// <summary>
        /// Returns true when TypeName contains no dot. For example, "Int32" returns true and
        /// "Model.Address" returns false. For any non-null TypeName this is the exact complement of
        /// IsQualifiedType, and a null TypeName makes both throw.
        /// </summary>
        internal bool IsUnqualifiedType(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property property) {
            return !property.TypeName.Contains(".");
        }
        /// <summary>
        /// Passes TypeName and null to ColumnNameBuilder.ccs and stores the result in Type,
        /// replacing whatever Type held before.
        /// </summary>
        internal void ResolvePropertyType(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property property) {
            property.Type = ColumnNameBuilder.ccs(property.TypeName, null);
        }
        internal bool IsQualifiedType(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property property) {
            return property.TypeName.Contains(".");
        }
        /// <summary>
        /// Matches the exact, case-sensitive value "Computed". Any other value, including null or
        /// "computed", stores false, so this also clears a flag that was true before.
        /// </summary>
        internal void ApplyComputedFlag(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property property) {
            property.IsComputed = property.StoreGeneratedPattern == "Computed";
        }
        /// <summary>
        /// Sets IsConcurrency only for the exact, case-sensitive value "Fixed". Null, "None" or any
        /// other value stores false and overwrites any earlier true.
        /// </summary>
        internal void ApplyConcurrencyFlag(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property property) {
            property.IsConcurrency = property.ConcurrencyMode == "Fixed";
        }
    }
}
