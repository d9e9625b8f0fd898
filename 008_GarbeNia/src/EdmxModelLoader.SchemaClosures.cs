/*
 * Links a parsed conceptual schema into a usable model. Entity and complex types get parent links,
 * key flags, resolved scalar types and name dictionaries, and dotted type names are resolved to
 * complex or enum types found in the schema. DelegateCache supplies small instance methods that
 * are cached lazily into delegate fields through the `x ?? (x = ...)` pattern, so each delegate is
 * created once and then reused. ComplexTypeContext and EntityTypeContext each carry the current
 * Schema in a field, so their cached per-instance delegates resolve names against that schema.
 * EntitySetPruner shares its map and lists between predicates that test entity sets and
 * relationships against them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal partial class EdmxModelLoader
{
    private sealed partial class DelegateCache
    {
        internal void MarkPrimaryKey(PropertyRefElement i)
        {
            // Sets the flag through the ref's Property, so the ref must already be bound to a
            // Property; LinkEntityType binds every ref before calling this.
            i.Property.IsPrimaryKey = true;
        }

        internal bool IsUnqualifiedTypeName(Property i)
        {
            // A name without a dot, such as "Int32", takes the scalar path; "Model.Address" does
            // not. This is the exact complement of IsQualifiedTypeName, so every property falls
            // into exactly one of the two lists built from them.
            return !i.TypeName.Contains("."); // is not complex type
        }

        internal void ResolveScalarType(Property i)
        {
            i.Type = ColumnNameBuilder.ccs(i.TypeName, null);
        }

        internal bool IsQualifiedTypeName(Property i)
        {
            return i.TypeName.Contains("."); // is a complex/enum type
        }

        internal void ResolveEnumUnderlyingType(SchemaEnumType i)
        {
            // A null or empty UnderlyingTypeName falls back to int; any other value is resolved
            // through ColumnNameBuilder.ccs like scalar properties are.
            if (!string.IsNullOrEmpty(i.UnderlyingTypeName))
            {
                i.Type = ColumnNameBuilder.ccs(i.UnderlyingTypeName, null);
            }
            else
            {
                // The default scalar type for enumeration is Int32.
                i.Type = typeof(int);
            }
        }

        internal void EnsureTableName(EntityContainerEntitySet i)
        {
            // Only fills a missing table name: Name "Orders" with Table null or "" gives Table
            // "Orders", while an existing Table value is kept.
            i.Table = string.IsNullOrEmpty(i.Table) ? i.Name : i.Table;
        }

        /// <summary>
        /// GetContainerEntitySets and GetContainerEntitySetsAlt return the same sequence and are
        /// interchangeable as selectors.
        /// </summary>
        internal IEnumerable<EntityContainerEntitySet> GetContainerEntitySets(EntityContainer i)
        {
            return i.EntitySets;
        }

        internal IEnumerable<EntityContainerEntitySet> GetContainerEntitySetsAlt(EntityContainer i)
        {
            return i.EntitySets;
        }

        internal IEnumerable<EntitySetMapping> GetEntitySetMappings(EntityContainerMapping i)
        {
            return i.EntitySetMappings;
        }

        /// <summary>
        /// This getter and the ones below each return a single name field, for use as a key or
        /// label selector.
        /// </summary>
        internal string GetRelationshipName(Relationship i)
        {
            return i.Name;
        }

        internal string GetEntityTypeName(SchemaEntityType i)
        {
            return i.Name;
        }

        internal string GetEnumTypeName(SchemaEnumType i)
        {
            return i.Name;
        }

        internal string GetEntityTypeDisplayName(SchemaEntityType i)
        {
            return i.Name;
        }

        internal string GetAssociationSetName(EntityContainerAssociationSet i)
        {
            return i.Name;
        }

        internal string GetAssociationSetTarget(EntityContainerAssociationSet i)
        {
            return i.AssociationName;
        }

        internal string GetEntitySetName(EntityContainerEntitySet i)
        {
            return i.Name;
        }

        internal void BuildPropertyAndNavigationIndexes(SchemaEntityType i)
        {
            // The selector is stored on first use and reused after that, and it is bound to
            // Instance rather than to this object; Enumerable.ToDictionary throws
            // ArgumentException if two properties share a Name.
            i.mou = i.Properties.ToDictionary(PropertyNameKeySelector ?? (PropertyNameKeySelector = Instance.GetPropertyName));
            // Navigation properties get their own dictionary in mot, keyed the same way; a
            // duplicate navigation name throws here too.
            i.mot = i.NavigationProperties.ToDictionary(NavigationPropertyNameKeySelector ?? (NavigationPropertyNameKeySelector = Instance.GetNavigationName));
        }

        internal string GetPropertyName(Property i)
        {
            return i.Name;
        }

        internal string GetNavigationName(NavigationProperty i)
        {
            return i.Name;
        }

        internal void BuildPropertyAndNavigationKeys(SchemaEntityType i)
        {
            // Builds the same two name-keyed dictionaries as BuildPropertyAndNavigationIndexes,
            // using a separately cached pair of selectors.
            i.mou = i.Properties.ToDictionary(PropertyNameIndexSelector ?? (PropertyNameIndexSelector = Instance.GetSchemaPropertyName));
            i.mot = i.NavigationProperties.ToDictionary(NavigationPropertyNameIndexSelector ?? (NavigationPropertyNameIndexSelector = Instance.GetSchemaNavigationName));
        }

        internal string GetSchemaPropertyName(Property i)
        {
            return i.Name;
        }

        internal string GetSchemaNavigationName(NavigationProperty i)
        {
            return i.Name;
        }

        internal string GetRelationshipLabel(Relationship i)
        {
            return i.Name;
        }

        internal string GetEntityTypeIdentity(SchemaEntityType i)
        {
            return i.Name;
        }

        internal string GetEnumTypeLabel(SchemaEnumType i)
        {
            return i.Name;
        }

        internal string GetEntityTypeLabel(SchemaEntityType i)
        {
            return i.Name;
        }

        internal string GetAssociationSetLabel(EntityContainerAssociationSet i)
        {
            return i.Name;
        }

        internal string GetAssociationSetTargetLabel(EntityContainerAssociationSet i)
        {
            return i.AssociationName;
        }

        internal string GetEntitySetLabel(EntityContainerEntitySet i)
        {
            return i.Name;
        }

        internal void BuildComplexTypeNameIndex(SchemaEntityType i)
        {
            // Uses DictionaryExtensions.ToDictionaryUnique and passes a label string naming this
            // index alongside the source and key selector.
            i.mou = DictionaryExtensions.ToDictionaryUnique(i.Properties, ComplexTypePropertyNameSelector ?? (ComplexTypePropertyNameSelector = Instance.GetComplexPropertyName), "ComplexTypes_Index_Properties_Name");
            i.mot = DictionaryExtensions.ToDictionaryUnique(i.NavigationProperties, ComplexTypeNavigationNameSelector ?? (ComplexTypeNavigationNameSelector = Instance.GetComplexNavigationName), "ComplexTypes_Index_NavigationProperties_Name");
        }

        internal string GetComplexPropertyName(Property i)
        {
            return i.Name;
        }

        internal string GetComplexNavigationName(NavigationProperty i)
        {
            return i.Name;
        }

        internal void BuildEntityTypeNameIndex(SchemaEntityType i)
        {
            // Same construction as the complex-type index, with labels that name the entity-type
            // index instead.
            i.mou = DictionaryExtensions.ToDictionaryUnique(i.Properties, EntityTypePropertyNameSelector ?? (EntityTypePropertyNameSelector = Instance.GetEntityPropertyName), "EntityTypes_Index_Properties_Name");
            i.mot = DictionaryExtensions.ToDictionaryUnique(i.NavigationProperties, EntityTypeNavigationNameSelector ?? (EntityTypeNavigationNameSelector = Instance.GetEntityNavigationName), "EntityTypes_Index_NavigationProperties_Name");
        }

        internal string GetEntityPropertyName(Property i)
        {
            return i.Name;
        }

        internal string GetEntityNavigationName(NavigationProperty i)
        {
            return i.Name;
        }
    }

    /// <summary>
    /// Holds the shared state that the entity-set and relationship predicates below test against.
    /// </summary>
    private sealed class EntitySetPruner
    {
        /// <summary>
        /// An entity set counts as unmapped exactly when it is not a key of this map; the value
        /// side is not read here.
        /// </summary>
        public Dictionary<EntityContainerEntitySet, EntityContainerEntitySet> ExistingEntitySetMap;
        public List<EntityContainerEntitySet> ReferencedEntitySets;
        public List<EntityContainerEntitySet> PendingEntitySets;
        public Func<EntityContainerEntitySet, bool> UnmappedEntitySetSelector;
        public Func<Relationship, bool> RelationshipSelector;
        public Func<EntityContainerEntitySet, bool> UnmappedEntitySetSelectorAlt;
        public Func<Relationship, bool> RelationshipSelectorAlt;
        public Func<EntityContainerEntitySet, bool> UnmappedEntitySetSelectorLast;
        public Action<EntityContainerEntitySet> RemoveEntitySetAction;
        public Func<Relationship, bool> RelationshipSelectorLast;

        internal bool IsEntitySetUnmapped(EntityContainerEntitySet i)
        {
            // IsEntitySetUnmapped, IsEntitySetAbsentFromMap and IsEntitySetMissingFromMap apply
            // the same test.
            return !ExistingEntitySetMap.ContainsKey(i);
        }

        internal bool IsRelationshipWithoutReferencedSets(Relationship i)
        {
            // True only when neither the principal's nor the dependent's entity set appears in
            // ReferencedEntitySets; if either end is referenced, the relationship is kept out.
            return !ReferencedEntitySets.Contains(i.ReferentialConstraint.Principal.EntityType.EntitySet) && !ReferencedEntitySets.Contains(i.ReferentialConstraint.Dependent.EntityType.EntitySet);
        }

        internal bool IsEntitySetAbsentFromMap(EntityContainerEntitySet i)
        {
            return !ExistingEntitySetMap.ContainsKey(i);
        }

        internal bool IsRelationshipNotInReferencedSets(Relationship i)
        {
            return !ReferencedEntitySets.Contains(i.ReferentialConstraint.Principal.EntityType.EntitySet) && !ReferencedEntitySets.Contains(i.ReferentialConstraint.Dependent.EntityType.EntitySet);
        }

        internal bool IsEntitySetMissingFromMap(EntityContainerEntitySet i)
        {
            return !ExistingEntitySetMap.ContainsKey(i);
        }

        internal void RemovePendingEntitySet(EntityContainerEntitySet i)
        {
            // List.Remove removes only the first matching entry and does nothing if the set is not
            // present.
            PendingEntitySets.Remove(i);
        }

        internal bool IsRelationshipUnreferenced(Relationship i)
        {
            return !ReferencedEntitySets.Contains(i.ReferentialConstraint.Principal.EntityType.EntitySet) && !ReferencedEntitySets.Contains(i.ReferentialConstraint.Dependent.EntityType.EntitySet);
        }
    }

    private sealed class ComplexTypeContext
    {
        public Schema CurrentSchema;
        public Action<Property> ResolvePropertyAction;

        /// <summary>
        /// The steps run in order: parents first, then scalar types, then dotted types, with the
        /// lookup step using this instance's CurrentSchema.
        /// </summary>
        internal void ResolvePropertyTypes(SchemaEntityType i)
        {
            ParentEntityBinder binder = new ParentEntityBinder();
            binder.OwningEntityType = i;
            // Assigns ParentEntity on every property before any type is resolved.
            binder.OwningEntityType.Properties.ForEach(binder.AssignParentEntity);

            List<Property> scalarProperties = binder.OwningEntityType.Properties.Where(DelegateCache.PropertyFilter ?? (DelegateCache.PropertyFilter = DelegateCache.Instance.IsUnqualifiedType)).ToList(); // is not complex type
            scalarProperties.ForEach(DelegateCache.PropertyAction ?? (DelegateCache.PropertyAction = DelegateCache.Instance.ResolvePropertyType));

            List<Property> qualifiedProperties = binder.OwningEntityType.Properties.Where(DelegateCache.PropertyFilterSecond ?? (DelegateCache.PropertyFilterSecond = DelegateCache.Instance.IsQualifiedType)).ToList(); // is a complex/enum type
            // The cached delegate is bound to this instance, so later calls through it keep using
            // the CurrentSchema stored here.
            qualifiedProperties.ForEach(ResolvePropertyAction ?? (ResolvePropertyAction = ResolvePropertyType));
        }

        internal void ResolvePropertyType(Property i)
        {
            // The qualified type name is reduced with ColumnNameBuilder.ccr using "." and the
            // result is looked up among both entity types (mop) and enum types (mor).
            string typeName = ColumnNameBuilder.ccr(i.TypeName, ".");
            SchemaEntityType entity = ColumnNameBuilder.ccp<string, SchemaEntityType>(CurrentSchema.mop, typeName);
            SchemaEnumType enumType = ColumnNameBuilder.ccp<string, SchemaEnumType>(CurrentSchema.mor, typeName);

            // A null result counts as not found; if a name appears in both maps, the entity type
            // wins and the property is marked complex.
            if (entity != null)
            {
                i.IsComplex = true;
                i.ComplexType = entity;
            }
            else if (enumType != null)
            {
                i.IsEnum = true;
                i.EnumType = enumType;
            }
            else
                throw new Exception(string.Format("Cannot find Entity Type or Enum Type for column {0} with Type: {1}", i.Name, i.TypeName));
        }
    }

    private sealed class ParentEntityBinder
    {
        public SchemaEntityType OwningEntityType;

        /// <summary>
        /// Set through a fresh binder per entity type, so each property points at the type that
        /// declares it.
        /// </summary>
        internal void AssignParentEntity(Property i)
        {
            i.ParentEntity = OwningEntityType;
        }
    }

    private sealed partial class EntityTypeContext
    {
        public Schema CurrentSchemaLookup;
        public Action<Property> ValidatePropertyAction;
        public Action<NavigationProperty> ValidateNavigationAction;

        /// <summary>
        /// The steps run in order: parent links, flag passes, navigation parents, key binding,
        /// scalar types, dotted types, navigation binding, then base type.
        /// </summary>
        internal void LinkEntityType(SchemaEntityType i)
        {
            ParentEntityAssigner assigner = new ParentEntityAssigner();
            assigner.parentEntity = i;
            assigner.parentEntity.Properties.ForEach(assigner.SetPropertyParent);
            assigner.parentEntity.Properties.ForEach(DelegateCache.PropertyActionSecond ?? (DelegateCache.PropertyActionSecond = DelegateCache.Instance.ApplyComputedFlag));
            assigner.parentEntity.Properties.ForEach(DelegateCache.PropertyActionThird ?? (DelegateCache.PropertyActionThird = DelegateCache.Instance.ApplyConcurrencyFlag));
            assigner.parentEntity.NavigationProperties.ForEach(assigner.SetNavigationParent);

            // An entity type without a Key gets no primary-key flags; key refs are all bound
            // before any is marked, because marking reads each ref's Property.
            if (assigner.parentEntity.Key != null)
            {
                assigner.parentEntity.Key.PropertyRefs.ForEach(assigner.BindPropertyRef);
                assigner.parentEntity.Key.PropertyRefs.ForEach(DelegateCache.PropertyRefAction ?? (DelegateCache.PropertyRefAction = DelegateCache.Instance.MarkPrimaryKey));
            }

            List<Property> scalarProperties = assigner.parentEntity.Properties.Where(DelegateCache.PropertyFilterThird ?? (DelegateCache.PropertyFilterThird = DelegateCache.Instance.IsUnqualifiedTypeName)).ToList(); // is not complex type
            // Scalar properties get their Type from ColumnNameBuilder.ccs with a null second
            // argument, the same call the enum underlying type uses.
            scalarProperties.ForEach(DelegateCache.PropertyActionFourth ?? (DelegateCache.PropertyActionFourth = DelegateCache.Instance.ResolveScalarType));

            List<Property> qualifiedProperties = assigner.parentEntity.Properties.Where(DelegateCache.PropertyFilterFourth ?? (DelegateCache.PropertyFilterFourth = DelegateCache.Instance.IsQualifiedTypeName)).ToList(); // is a complex/enum type
            qualifiedProperties.ForEach(ValidatePropertyAction ?? (ValidatePropertyAction = LinkPropertyType));

            // Navigation properties are bound after every property type is set.
            assigner.parentEntity.NavigationProperties.ForEach(ValidateNavigationAction ?? (ValidateNavigationAction = BindNavigationProperty));

            if (!string.IsNullOrEmpty(assigner.parentEntity.BaseTypeName))
            {
                string baseTypeName = ColumnNameBuilder.ccr(assigner.parentEntity.BaseTypeName, ".");
                // Unlike the property lookups, the base type is read with the moq indexer directly
                // instead of through ccp.
                SchemaEntityType baseType = CurrentSchemaLookup.moq[baseTypeName];
                assigner.parentEntity.BaseType = baseType;
            }
        }

        internal void LinkPropertyType(Property i)
        {
            // Matches ComplexTypeContext.ResolvePropertyType but resolves against
            // CurrentSchemaLookup.
            string typeName = ColumnNameBuilder.ccr(i.TypeName, ".");
            SchemaEntityType entity = ColumnNameBuilder.ccp<string, SchemaEntityType>(CurrentSchemaLookup.mop, typeName);
            SchemaEnumType enumType = ColumnNameBuilder.ccp<string, SchemaEnumType>(CurrentSchemaLookup.mor, typeName);

            // As with complex types, a name found among both entity types and enum types is
            // treated as complex.
            if (entity != null)
            {
                i.IsComplex = true;
                i.ComplexType = entity;
            }
            else if (enumType != null)
            {
                i.IsEnum = true;
                i.EnumType = enumType;
            }
            else
                throw new Exception(string.Format("Cannot find Entity Type or Enum Type for column {0} with Type: {1}", i.Name, i.TypeName));
        }
    }
}
