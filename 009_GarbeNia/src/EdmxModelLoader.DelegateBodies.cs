/*
 * Supplies the small callbacks that the EDMX model loader passes to List.ForEach, LINQ Where and
 * ToDictionary while it builds and links schema objects. DelegateCache methods read names, fill
 * defaults and build name-keyed member indexes. Each indexing method first reads a shared delegate
 * field and, if it is still null, creates the delegate over DelegateCache.Instance and stores it
 * for reuse. EntitySetFilterState holds the map and lists that its predicates test against, so
 * those fields must be set before any predicate runs. ComplexTypeLoader and EntityTypeFinalizer
 * walk one type's properties in stages: they attach or bind each property first, then resolve type
 * names, looking dotted names up in the complex and enum indexes of Model, which must already be
 * filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

#pragma warning disable 414, 3021

internal partial class EdmxModelLoader
{
    private sealed partial class DelegateCache
    {
        internal void ResolvePropertyType2(Property property)
        {
            // Any property that reaches this resolver gets Type set from the result of ResolveType,
            // replacing any value it already held; qualified names are resolved separately against
            // the model's complex and enum lookups.
            property.Type = CollectionHelpers.ResolveType(property.TypeName, null);
        }

        /// <summary>
        /// True when the type name holds a dot anywhere, e.g. "Model.Address" gives true and
        /// "Int32" gives false. Contains is called on TypeName itself, so a property with a null
        /// TypeName throws here.
        /// </summary>
        internal bool HasQualifiedTypeName(Property property)
        {
            return property.TypeName.Contains(".");
        }

        internal void ResolveEnumUnderlyingType(SchemaEnumType enumType)
        {
            // A null or empty underlying type name falls back to int, so every enum type leaves
            // this method with a non-null Type as long as ResolveType returns one.
            if (!string.IsNullOrEmpty(enumType.UnderlyingTypeName))
            {
                enumType.Type = CollectionHelpers.ResolveType(enumType.UnderlyingTypeName, null);
            }
            else
            {
                enumType.Type = typeof(int);
            }
        }

        /// <summary>
        /// A non-empty Table is kept; a null or empty Table takes the set's Name, e.g. Name
        /// "Orders" with an empty Table gives Table "Orders". Once Table is filled, further calls
        /// change nothing.
        /// </summary>
        internal void DefaultTableName(EntityContainerEntitySet entitySet)
        {
            entitySet.Table = string.IsNullOrEmpty(entitySet.Table) ? entitySet.Name : entitySet.Table;
        }

        /// <summary>
        /// Same body as GetEntitySetList: both hand back container.EntitySets itself, with no
        /// filtering or copying done here.
        /// </summary>
        internal IEnumerable<EntityContainerEntitySet> GetContainerEntitySets(EntityContainer container)
        {
            return container.EntitySets;
        }

        internal IEnumerable<EntityContainerEntitySet> GetEntitySetList(EntityContainer container)
        {
            return container.EntitySets;
        }

        internal IEnumerable<EntitySetMapping> GetEntitySetMappings(EntityContainerMapping containerMapping)
        {
            return containerMapping.EntitySetMappings;
        }

        internal string GetRelationshipName(Relationship relationship)
        {
            return relationship.Name;
        }

        internal string GetEntityTypeName(SchemaEntityType entityType)
        {
            return entityType.Name;
        }

        internal string GetEnumTypeName(SchemaEnumType enumType)
        {
            return enumType.Name;
        }

        internal string GetEntityTypeDisplayName(SchemaEntityType entityType)
        {
            return entityType.Name;
        }

        internal string GetAssociationSetName(EntityContainerAssociationSet associationSet)
        {
            return associationSet.Name;
        }

        internal string GetAssociationName(EntityContainerAssociationSet associationSet)
        {
            return associationSet.AssociationName;
        }

        internal string GetEntitySetName(EntityContainerEntitySet entitySet)
        {
            return entitySet.Name;
        }

        /// <summary>
        /// Replaces whatever Index_Properties_Name and Index_NavigationProperties_Name held with
        /// fresh name-keyed dictionaries. ToDictionary throws ArgumentException when two
        /// properties, or two navigation properties, share a name, and ArgumentNullException for a
        /// null name. Names must therefore be unique and non-null within each list.
        /// </summary>
        internal void IndexMembersByName(SchemaEntityType entityType)
        {
            List<Property> properties = entityType.Properties;
            // The selector lives in a shared field: the null check builds it over
            // DelegateCache.Instance on first use, and every later call reuses that one delegate
            // instead of allocating another.
            Func<Property, string> propertySelector = PropertyNameSelector;

            if (propertySelector == null)
            {
                PropertyNameSelector = propertySelector = new Func<Property, string>(Instance.GetPropertyName);
            }

            entityType.Index_Properties_Name = properties.ToDictionary(propertySelector);
            List<NavigationProperty> navigationProperties = entityType.NavigationProperties;
            Func<NavigationProperty, string> navigationSelector = NavigationNameSelector;

            if (navigationSelector == null)
            {
                NavigationNameSelector = navigationSelector = new Func<NavigationProperty, string>(Instance.GetNavigationPropertyName);
            }

            entityType.Index_NavigationProperties_Name = navigationProperties.ToDictionary(navigationSelector);
        }

        internal string GetPropertyName(Property property)
        {
            return property.Name;
        }

        internal string GetNavigationPropertyName(NavigationProperty navigationProperty)
        {
            return navigationProperty.Name;
        }

        /// <summary>
        /// Follows the same steps as IndexMembersByName through its own pair of cached selector
        /// fields. GetPropertyKey and GetNavigationPropertyKey also return Name, so the resulting
        /// indexes are identical and fail on the same duplicates.
        /// </summary>
        internal void IndexMembersByKey(SchemaEntityType entityType)
        {
            List<Property> properties = entityType.Properties;
            Func<Property, string> propertySelector = PropertyNameSelector02;

            if (propertySelector == null)
            {
                PropertyNameSelector02 = propertySelector = new Func<Property, string>(Instance.GetPropertyKey);
            }

            entityType.Index_Properties_Name = properties.ToDictionary(propertySelector);
            List<NavigationProperty> navigationProperties = entityType.NavigationProperties;
            Func<NavigationProperty, string> navigationSelector = NavigationNameSelectorIndexed;

            if (navigationSelector == null)
            {
                NavigationNameSelectorIndexed = navigationSelector = new Func<NavigationProperty, string>(Instance.GetNavigationPropertyKey);
            }

            entityType.Index_NavigationProperties_Name = navigationProperties.ToDictionary(navigationSelector);
        }

        internal string GetPropertyKey(Property property)
        {
            return property.Name;
        }

        internal string GetNavigationPropertyKey(NavigationProperty navigationProperty)
        {
            return navigationProperty.Name;
        }

        internal string GetRelationshipLabel(Relationship relationship)
        {
            return relationship.Name;
        }

        internal string GetEntityTypeLabel(SchemaEntityType entityType)
        {
            return entityType.Name;
        }

        internal string GetEnumTypeLabel(SchemaEnumType enumType)
        {
            return enumType.Name;
        }

        internal string GetEntityTypeTitle(SchemaEntityType entityType)
        {
            return entityType.Name;
        }

        internal string GetAssociationSetLabel(EntityContainerAssociationSet associationSet)
        {
            return associationSet.Name;
        }

        internal string GetAssociationSetTitle(EntityContainerAssociationSet associationSet)
        {
            return associationSet.AssociationName;
        }

        internal string GetEntitySetLabel(EntityContainerEntitySet entitySet)
        {
            return entitySet.Name;
        }

        /// <summary>
        /// Indexes a complex type's members through ToUniqueDictionary instead of ToDictionary. It
        /// passes a label naming the index being built, and it caches its selectors the same way
        /// IndexMembersByName does.
        /// </summary>
        internal void IndexComplexTypeMembers(SchemaEntityType entityType)
        {
            List<Property> properties = entityType.Properties;
            Func<Property, string> propertySelector = ComplexTypePropertySelector;

            if (propertySelector == null)
            {
                ComplexTypePropertySelector = propertySelector = new Func<Property, string>(Instance.GetComplexPropertyName);
            }

            entityType.Index_Properties_Name = DictionaryExtensions.ToUniqueDictionary(properties, propertySelector, "ComplexTypes_Index_Properties_Name");
            List<NavigationProperty> navigationProperties = entityType.NavigationProperties;
            Func<NavigationProperty, string> navigationSelector = ComplexTypeNavigationSelector;

            if (navigationSelector == null)
            {
                ComplexTypeNavigationSelector = navigationSelector = new Func<NavigationProperty, string>(Instance.GetComplexNavigationName);
            }

            entityType.Index_NavigationProperties_Name = DictionaryExtensions.ToUniqueDictionary(navigationProperties, navigationSelector, "ComplexTypes_Index_NavigationProperties_Name");
        }

        internal string GetComplexPropertyName(Property property)
        {
            return property.Name;
        }

        internal string GetComplexNavigationName(NavigationProperty navigationProperty)
        {
            return navigationProperty.Name;
        }

        /// <summary>
        /// Counterpart of IndexComplexTypeMembers for entity types. It differs only in its cached
        /// selector fields and in the EntityTypes_ labels handed to ToUniqueDictionary.
        /// </summary>
        internal void IndexEntityTypeMembers(SchemaEntityType entityType)
        {
            List<Property> properties = entityType.Properties;
            Func<Property, string> propertySelector = EntityTypePropertySelector;

            if (propertySelector == null)
            {
                EntityTypePropertySelector = propertySelector = new Func<Property, string>(Instance.GetEntityPropertyName);
            }

            entityType.Index_Properties_Name = DictionaryExtensions.ToUniqueDictionary(properties, propertySelector, "EntityTypes_Index_Properties_Name");
            List<NavigationProperty> navigationProperties = entityType.NavigationProperties;
            Func<NavigationProperty, string> navigationSelector = EntityTypeNavigationSelector;

            if (navigationSelector == null)
            {
                EntityTypeNavigationSelector = navigationSelector = new Func<NavigationProperty, string>(Instance.GetEntityNavigationName);
            }

            entityType.Index_NavigationProperties_Name = DictionaryExtensions.ToUniqueDictionary(navigationProperties, navigationSelector, "EntityTypes_Index_NavigationProperties_Name");
        }

        internal string GetEntityPropertyName(Property property)
        {
            return property.Name;
        }

        internal string GetEntityNavigationName(NavigationProperty navigationProperty)
        {
            return navigationProperty.Name;
        }
    }

    /// <summary>
    /// Shared state for the entity set filter callbacks. The predicates read ExistingSetMap or
    /// AllowedEntitySets, and RemoveFromRemovableSets edits RemovableEntitySets, so each of those
    /// fields has to be assigned before its callback runs.
    /// </summary>
    private sealed class EntitySetFilterState
    {
        /// <summary>
        /// Only the keys are consulted by the methods below; whether a set is a key decides if it
        /// counts as already present.
        /// </summary>
        public Dictionary<EntityContainerEntitySet, EntityContainerEntitySet> ExistingSetMap;
        public List<EntityContainerEntitySet> AllowedEntitySets;
        public List<EntityContainerEntitySet> RemovableEntitySets;
        public Func<EntityContainerEntitySet, bool> EntitySetFilter;
        public Func<Relationship, bool> RelationshipFilter;
        public Func<EntityContainerEntitySet, bool> EntitySetFilterAlt;
        public Func<Relationship, bool> RelationshipFilterAlt;
        public Func<EntityContainerEntitySet, bool> EntitySetFilterSecond;
        public Action<EntityContainerEntitySet> EntitySetAction;
        public Func<Relationship, bool> RelationshipFilterThird;

        /// <summary>
        /// True for any set that is not a key of ExistingSetMap. IsNotInExistingMapAlt and
        /// IsNotInExistingMapSecond have exactly this body.
        /// </summary>
        internal bool IsNotInExistingMap(EntityContainerEntitySet entitySet)
        {
            return !ExistingSetMap.ContainsKey(entitySet);
        }

        /// <summary>
        /// Returns true only when neither the principal's nor the dependent's entity set is in
        /// AllowedEntitySets; if either end is in the list, the result is false. Both ends are
        /// reached through ReferentialConstraint, so the relationship must have one. The Alt and
        /// Second variants have the same body.
        /// </summary>
        internal bool IsRelationshipInAllowedSets(Relationship relationship)
        {
            return AllowedEntitySets.Contains(relationship.ReferentialConstraint.Principal.EntityType.EntitySet) == false && AllowedEntitySets.Contains(relationship.ReferentialConstraint.Dependent.EntityType.EntitySet) == false;
        }

        internal bool IsNotInExistingMapAlt(EntityContainerEntitySet entitySet)
        {
            return !ExistingSetMap.ContainsKey(entitySet);
        }

        internal bool IsRelationshipInAllowedSetsAlt(Relationship relationship)
        {
            return AllowedEntitySets.Contains(relationship.ReferentialConstraint.Principal.EntityType.EntitySet) == false && AllowedEntitySets.Contains(relationship.ReferentialConstraint.Dependent.EntityType.EntitySet) == false;
        }

        internal bool IsNotInExistingMapSecond(EntityContainerEntitySet entitySet)
        {
            return !ExistingSetMap.ContainsKey(entitySet);
        }

        /// <summary>
        /// List.Remove drops only the first matching entry and does nothing when the set is absent,
        /// so calling it twice for one set leaves the list as after the first call.
        /// </summary>
        internal void RemoveFromRemovableSets(EntityContainerEntitySet entitySet)
        {
            RemovableEntitySets.Remove(entitySet);
        }

        internal bool IsRelationshipInAllowedSetsSecond(Relationship relationship)
        {
            return AllowedEntitySets.Contains(relationship.ReferentialConstraint.Principal.EntityType.EntitySet) == false && AllowedEntitySets.Contains(relationship.ReferentialConstraint.Dependent.EntityType.EntitySet) == false;
        }
    }

    /// <summary>
    /// Resolves the member types of one complex type. Model supplies the complex and enum indexes
    /// for the lookups, and ResolvePropertyTypeAction holds this instance's delegate to
    /// ResolvePropertyTarget once it has been created.
    /// </summary>
    private sealed class ComplexTypeLoader
    {
        public Schema Model;
        public Action<Property> ResolvePropertyTypeAction;

        internal void ResolvePropertyTypes(SchemaEntityType entityType)
        {
            // ForEach takes a one-argument callback, so the entity is held in a ParentEntityHolder
            // whose SetParentEntity points every property's ParentEntity at it. This happens
            // before any type is resolved.
            ParentEntityHolder holder = new ParentEntityHolder();
            holder.Entity = entityType;
            holder.Entity.Properties.ForEach(new Action<Property>(holder.SetParentEntity));
            List<Property> properties = holder.Entity.Properties;
            Func<Property, bool> scalarFilter = DelegateCache.IsScalarTypeUnqualifiedDelegate;

            if (scalarFilter == null)
            {
                DelegateCache.IsScalarTypeUnqualifiedDelegate = scalarFilter = new Func<Property, bool>(DelegateCache.Instance.IsScalarTypeUnqualified);
            }

            // ToList finishes running the filter over every property before ForEach starts calling
            // ResolvePropertyType on the selected ones.
            List<Property> scalarProperties = properties.Where(scalarFilter).ToList();
            Action<Property> resolveType = DelegateCache.ResolvePropertyTypeDelegate;

            if (resolveType == null)
            {
                DelegateCache.ResolvePropertyTypeDelegate = resolveType = new Action<Property>(DelegateCache.Instance.ResolvePropertyType);
            }

            scalarProperties.ForEach(resolveType);
            List<Property> allProperties = holder.Entity.Properties;
            Func<Property, bool> qualifiedFilter = DelegateCache.IsQualifiedTypeDelegate;

            if (qualifiedFilter == null)
            {
                DelegateCache.IsQualifiedTypeDelegate = qualifiedFilter = new Func<Property, bool>(DelegateCache.Instance.IsQualifiedType);
            }

            // Properties chosen by IsQualifiedType go to ResolvePropertyTarget. For the first
            // property whose name matches neither index, that method throws, and the ForEach stops
            // at that property.
            List<Property> qualifiedProperties = allProperties.Where(qualifiedFilter).ToList();
            Action<Property> resolveTarget = ResolvePropertyTypeAction;

            // Created on the first call and kept in the field, so every later type handled by this
            // loader reuses one delegate bound to this instance and its Model.
            if (resolveTarget == null)
            {
                resolveTarget = ResolvePropertyTypeAction = new Action<Property>(ResolvePropertyTarget);
            }

            qualifiedProperties.ForEach(resolveTarget);
        }

        /// <summary>
        /// Strips the name with ParseValue using "." and looks the result up first among the complex
        /// types, then among the enums. When a name is found in both, the complex match wins.
        /// </summary>
        internal void ResolvePropertyTarget(Property property)
        {
            string typeName = CollectionHelpers.ParseValue(property.TypeName, ".");
            // Both lookups run before either result is examined; the checks below test each for
            // null and decide which one applies.
            SchemaEntityType complexType = CollectionHelpers.GetValueOrDefault<string, SchemaEntityType>(Model.Index_ComplexTypes_Name, typeName);
            SchemaEnumType enumType = CollectionHelpers.GetValueOrDefault<string, SchemaEnumType>(Model.Index_EnumTypes_Name, typeName);

            if (complexType != null)
            {
                property.IsComplex = true;
                property.ComplexType = complexType;
                return;
            }

            if (enumType != null)
            {
                property.IsEnum = true;
                property.EnumType = enumType;
                return;
            }

            // Reached only when neither index yielded a match. The message quotes the property's
            // Name and its TypeName as written, before ParseValue.
            throw new Exception(string.Format("Cannot find Entity Type or Enum Type for column {0} with Type: {1}", property.Name, property.TypeName));
        }
    }

    /// <summary>
    /// Carries the owning entity so that SetParentEntity can serve as a one-argument ForEach
    /// callback.
    /// </summary>
    private sealed class ParentEntityHolder
    {
        public SchemaEntityType Entity;

        internal void SetParentEntity(Property property)
        {
            property.ParentEntity = Entity;
        }
    }

    private sealed partial class EntityTypeFinalizer
    {
        /// <summary>
        /// Model supplies the entity, complex and enum indexes used below. The two Action fields
        /// are filled lazily by FinalizeEntityType with delegates to this instance's own methods.
        /// </summary>
        public Schema Model;
        public Action<Property> NormalizePropertyAction;
        public Action<NavigationProperty> NormalizeNavigationAction;

        /// <summary>
        /// Links one entity type into the model in a fixed order. It binds properties, marks
        /// computed and concurrency properties, and binds navigation properties. Then it binds and
        /// marks key references, resolves property types, passes navigation properties through this
        /// class's own BindNavigationProperty, and finally attaches the base type.
        /// </summary>
        internal void FinalizeEntityType(SchemaEntityType entityType)
        {
            // EntityTypeBinder carries the entity type, so its bind methods can be handed to
            // ForEach as one-argument callbacks.
            EntityTypeBinder binder = new EntityTypeBinder();
            binder.EntityType = entityType;
            binder.EntityType.Properties.ForEach(new Action<Property>(binder.BindProperty));
            List<Property> computedProperties = binder.EntityType.Properties;
            Action<Property> markComputed = DelegateCache.MarkComputedDelegate;

            if (markComputed == null)
            {
                DelegateCache.MarkComputedDelegate = markComputed = new Action<Property>(DelegateCache.Instance.MarkComputed);
            }

            // MarkComputed and then MarkConcurrency each run over the full property list, and only
            // after BindProperty has visited every property.
            computedProperties.ForEach(markComputed);
            List<Property> concurrencyProperties = binder.EntityType.Properties;
            Action<Property> markConcurrency = DelegateCache.MarkConcurrencyDelegate;

            if (markConcurrency == null)
            {
                DelegateCache.MarkConcurrencyDelegate = markConcurrency = new Action<Property>(DelegateCache.Instance.MarkConcurrency);
            }

            concurrencyProperties.ForEach(markConcurrency);
            binder.EntityType.NavigationProperties.ForEach(new Action<NavigationProperty>(binder.BindNavigationProperty));

            // An entity type with no Key element skips key binding entirely, so none of its
            // properties pass through MarkPrimaryKey.
            if (binder.EntityType.Key != null)
            {
                binder.EntityType.Key.PropertyRefs.ForEach(new Action<PropertyRefElement>(binder.BindPropertyRef));
                List<PropertyRefElement> propertyRefs = binder.EntityType.Key.PropertyRefs;
                Action<PropertyRefElement> markPrimaryKey = DelegateCache.MarkPrimaryKeyDelegate;

                if (markPrimaryKey == null)
                {
                    DelegateCache.MarkPrimaryKeyDelegate = markPrimaryKey = new Action<PropertyRefElement>(DelegateCache.Instance.MarkPrimaryKey);
                }

                // MarkPrimaryKey starts only after BindPropertyRef has visited every key reference
                // in the list.
                propertyRefs.ForEach(markPrimaryKey);
            }

            List<Property> properties = binder.EntityType.Properties;
            Func<Property, bool> unqualifiedFilter = DelegateCache.IsUnqualifiedTypeDelegate;

            if (unqualifiedFilter == null)
            {
                DelegateCache.IsUnqualifiedTypeDelegate = unqualifiedFilter = new Func<Property, bool>(DelegateCache.Instance.IsUnqualifiedType);
            }

            // ToList fixes which properties are selected before ResolvePropertyType2 starts
            // overwriting any Type value.
            List<Property> unqualifiedProperties = properties.Where(unqualifiedFilter).ToList();
            Action<Property> resolveType = DelegateCache.ResolvePropertyType2Delegate;

            if (resolveType == null)
            {
                DelegateCache.ResolvePropertyType2Delegate = resolveType = new Action<Property>(DelegateCache.Instance.ResolvePropertyType2);
            }

            // Unqualified names are resolved directly by ResolveType; qualified names are left to the
            // model lookup below.
            unqualifiedProperties.ForEach(resolveType);
            List<Property> allProperties = binder.EntityType.Properties;
            Func<Property, bool> qualifiedFilter = DelegateCache.HasQualifiedTypeNameDelegate;

            if (qualifiedFilter == null)
            {
                DelegateCache.HasQualifiedTypeNameDelegate = qualifiedFilter = new Func<Property, bool>(DelegateCache.Instance.HasQualifiedTypeName);
            }

            // Selected by a dot in TypeName, e.g. "Model.Address". Each one goes to
            // ResolvePropertyTypeFromModel, which throws on the first name found in neither the
            // complex nor the enum index.
            List<Property> qualifiedProperties = allProperties.Where(qualifiedFilter).ToList();
            Action<Property> normalizeProperty = NormalizePropertyAction;

            if (normalizeProperty == null)
            {
                normalizeProperty = NormalizePropertyAction = new Action<Property>(ResolvePropertyTypeFromModel);
            }

            qualifiedProperties.ForEach(normalizeProperty);
            List<NavigationProperty> navigationProperties = binder.EntityType.NavigationProperties;
            Action<NavigationProperty> normalizeNavigation = NormalizeNavigationAction;

            if (normalizeNavigation == null)
            {
                // This is the finalizer's own BindNavigationProperty, not the binder's method of
                // the same name that ran earlier. Its delegate is cached for this instance on
                // first use.
                normalizeNavigation = NormalizeNavigationAction = new Action<NavigationProperty>(BindNavigationProperty);
            }

            navigationProperties.ForEach(normalizeNavigation);

            // A null or empty BaseTypeName leaves BaseType as it was.
            if (!string.IsNullOrEmpty(binder.EntityType.BaseTypeName))
            {
                string baseTypeName = CollectionHelpers.ParseValue(binder.EntityType.BaseTypeName, ".");
                // Unlike the property lookups, which use GetValueOrDefault, this reads the index
                // with the plain indexer. The parsed base type name must therefore already be a
                // key of Index_EntityTypes_Name when this runs.
                SchemaEntityType baseType = Model.Index_EntityTypes_Name[baseTypeName];
                binder.EntityType.BaseType = baseType;
            }
        }

        /// <summary>
        /// Performs the same lookup as ComplexTypeLoader.ResolvePropertyTarget. Complex types are
        /// checked first, so a name present in both indexes is marked complex and never enum. Only
        /// the flag and the matching reference are set; Type keeps whatever value it had.
        /// </summary>
        internal void ResolvePropertyTypeFromModel(Property property)
        {
            string typeName = CollectionHelpers.ParseValue(property.TypeName, ".");
            SchemaEntityType complexType = CollectionHelpers.GetValueOrDefault<string, SchemaEntityType>(Model.Index_ComplexTypes_Name, typeName);
            SchemaEnumType enumType = CollectionHelpers.GetValueOrDefault<string, SchemaEnumType>(Model.Index_EnumTypes_Name, typeName);

            if (complexType != null)
            {
                property.IsComplex = true;
                property.ComplexType = complexType;
                return;
            }

            if (enumType != null)
            {
                property.IsEnum = true;
                property.EnumType = enumType;
                return;
            }

            // Thrown when the parsed name is in neither index; the message shows the property's
            // Name and its unparsed TypeName.
            throw new Exception(string.Format("Cannot find Entity Type or Enum Type for column {0} with Type: {1}", property.Name, property.TypeName));
        }
    }
}
