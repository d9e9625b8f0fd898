/*
 * Holds the small callbacks that the EDM mapping rules pass to LINQ and List.ForEach while
 * building the schema model: flag setters on properties and entity types, tests on association end
 * multiplicities, and name selectors that index members into dictionaries. Each static delegate
 * field of DelegateCache starts out null and is filled by the `??` assignment at its first use, so
 * later calls reuse that delegate. EntitySetFilter keeps the lookup and lists that its predicates
 * test against and change. ComplexTypeBinder and EntityTypeBinder walk one type at a time in a set
 * order: parents first, then flags and keys, then type resolution. In that last step an
 * unqualified type name goes to TypeResolver and a dotted one must match a complex or enum type,
 * or an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using Z.EntityFramework.Extensions.Core.Mapping;

#region Class

internal partial class EdmMappingRules
{
	#region Nested Types

	private sealed partial class DelegateCache
	{
		// One shared instance serves every delegate below; each delegate is made on first use
		// and kept.
		internal static readonly DelegateCache SharedInstance = new DelegateCache();

		/// <summary>
		/// ComplexTypeBinder uses the plain filter fields and EntityTypeBinder uses the fields
		/// ending in 2, so the two binders never share a cache field even when the fields hold the
		/// same method.
		/// </summary>
		internal static Action<Property> ComputedFlagAction;
		internal static Action<Property> ConcurrencyFlagAction;
		internal static Action<PropertyRefElement> PrimaryKeyAction;
		internal static Action<Property> PropertyTypeAction;
		internal static Action<Property> ResolveTypeAction;
		internal static Func<Property, bool> QualifiedTypeFilter;
		internal static Func<Property, bool> QualifiedTypeFilter2;
		internal static Func<Property, bool> UnqualifiedTypeFilter;
		internal static Func<Property, bool> UnqualifiedTypeFilter2;
		internal static Func<Property, string> DictionaryPropertyNameSelector;
		internal static Func<NavigationProperty, string> DictionaryNavigationNameSelector;
		internal static Func<Property, string> OrderedPropertyNameSelector;
		internal static Func<NavigationProperty, string> OrderedNavigationNameSelector;
		internal static Func<Property, string> ComplexTypePropertyNameSelector;
		internal static Func<NavigationProperty, string> ComplexTypeNavigationNameSelector;
		internal static Func<Property, string> EntityTypePropertyNameSelector;
		internal static Func<NavigationProperty, string> EntityTypeNavigationNameSelector;

		/// <summary>
		/// The test is an exact, case-sensitive match: a pattern of "Computed" gives true, while
		/// "Identity", "computed" or null gives false, and an earlier value is always overwritten.
		/// </summary>
		internal void SetIsComputed(Property i)
		{
			// Only a computed value is left out of the columns written; an identity is written
			// back through IsIdentity instead.
			i.IsComputed = i.StoreGeneratedPattern == "Computed";
		}

		/// <summary>
		/// Reads the flag that MarkPrimaryKeyProperty sets, so it only has meaning after
		/// LinkEntityType has processed the type's key.
		/// </summary>
		internal bool IsPrimaryKeyProperty(Property i)
		{
			return i.IsPrimaryKey;
		}

		internal bool HasMappingFragment(EntityTypeMapping i)
		{
			return i.MappingFragment != null;
		}

		internal string GetStoreEntitySetName(EntityTypeMapping i)
		{
			// Dereferences MappingFragment without a check, so callers first filter with
			// HasMappingFragment.
			return i.MappingFragment.StoreEntitySetName;
		}

		internal bool IsTypeOfCondition(EntityTypeMapping i)
		{
			// A type name such as "IsTypeOf(Model.Person)" matches, while "Model.Person" or a
			// lower-case "istypeof(" does not; a null TypeName throws.
			return i.TypeName.StartsWith("IsTypeOf(", StringComparison.InvariantCulture);
		}

		internal void MarkTph(EntityTypeMapping i)
		{
			// These three setters only ever set their flag to true and never clear the others, so
			// one type can carry more than one of them.
			i.EntityType.IsTPH = true;
		}

		internal void MarkTpc(EntityTypeMapping i)
		{
			i.EntityType.IsTPC = true;
		}

		internal void MarkTpt(EntityTypeMapping i)
		{
			i.EntityType.IsTPT = true;
		}

		/// <summary>Records the scalar, complex and condition columns of each fragment of the set.</summary>
		internal void ApplyFragmentRules(EntitySetMapping i)
		{
			// Mappings without a fragment are skipped rather than failing inside the loop body.
			foreach (var entityTypeMapping in i.EntityTypeMappings.Where(HasMappingFragment))
			{
				// A new FragmentState is made for each mapping, so entries from one fragment never
				// reach another fragment's state; scalar, complex and condition entries are passed
				// to it in that order.
				var state = new FragmentState();
				state.entityTypeMapping = entityTypeMapping;
				state.mappingFragment = entityTypeMapping.MappingFragment;
				state.mappingFragment.ScalarProperties.ForEach(state.AddScalarAccessor);
				state.mappingFragment.ComplexProperties.ForEach(state.AddComplexAccessor);
				state.mappingFragment.Conditions.ForEach(state.AddConditionAccessor);
			}
		}

		/// <summary>
		/// Records the key columns of both ends, then the foreign key column that the first end's
		/// table holds for the second end.
		/// </summary>
		internal void ProcessAssociationSet(AssociationSetMapping i)
		{
			// Indexes ends 0 and 1 directly, so the set needs at least two end mappings; any
			// further ends are not read.
			var state = new AssociationState();
			state.AssociationSet = i;
			i.EndProperties[0].ScalarProperties.ForEach(state.AddFirstEndScalar);
			i.EndProperties[1].ScalarProperties.ForEach(state.AddSecondEndScalar);
			// The second end's scalars are visited twice, and this configuring pass starts only
			// after both ends have been fully added to the state.
			i.EndProperties[1].ScalarProperties.ForEach(state.ConfigureScalarAccessor);
		}

		internal bool IsRootTphType(SchemaEntityType i)
		{
			// Matches a root of a TPH hierarchy that has no mapping of its own;
			// ProcessScalarAccessors fills that mapping, after which this test no longer matches
			// the type.
			return i.IsTPH && i.BaseType == null && i.EntityTypeMapping == null;
		}

		/// <summary>A root mapped only through IsTypeOf takes that mapping as its own.</summary>
		internal void ProcessScalarAccessors(SchemaEntityType i)
		{
			i.EntityTypeMapping = i.GenericEntitySetMapping;
		}

		internal bool IsTph(SchemaEntityType i)
		{
			// Matches the derived TPH types that do have their own mapping, the opposite case from
			// IsRootTphType on both BaseType and mapping.
			return i.IsTPH && i.BaseType != null && i.EntityTypeMapping != null;
		}

		private static bool HasEnds(Relationship i, string first, string second)
		{
			// The comparison is ordered and exact: ends "*" and "0..1" match HasEnds(i, "*",
			// "0..1") but not HasEnds(i, "0..1", "*"). The relationship needs at least two ends.
			return i.Ends[0].Multiplicity == first && i.Ends[1].Multiplicity == second;
		}

		internal bool IsManyToMany(Relationship i)
		{
			return HasEnds(i, "*", "*");
		}

		internal bool IsZeroOrOneToManyB(Relationship i)
		{
			return HasEnds(i, "0..1", "*");
		}

		internal bool IsOneToMany(Relationship i)
		{
			// Matches only the reverse order of IsZeroOrOneToManyB: first end "*", second end
			// "0..1".
			return HasEnds(i, "*", "0..1");
		}

		internal bool IsOneToOneExact(Relationship i)
		{
			// Covers every pair with at least one "1" and no "*"; a "0..1" to "0..1" pair is left
			// to IsZeroOrOneToZeroOrOne.
			return HasEnds(i, "1", "0..1") || HasEnds(i, "0..1", "1") || HasEnds(i, "1", "1");
		}

		internal bool IsOneToManyRequired(Relationship i)
		{
			// Unlike the single-direction tests above, either order of "1" and "*" matches.
			return HasEnds(i, "1", "*") || HasEnds(i, "*", "1");
		}

		internal bool IsZeroOrOneToZeroOrOne(Relationship i)
		{
			return HasEnds(i, "0..1", "0..1");
		}

		// The store sets are ordered so that a principal table comes before the tables that hold
		// a foreign key to it.
		internal EntityContainerEntitySet KeepEntitySet(EntityContainerEntitySet i)
		{
			return i;
		}

		internal EntityContainerEntitySet GetDependentEntitySet(Relationship i)
		{
			// Needs a ReferentialConstraint; a relationship without one throws here.
			return i.ReferentialConstraint.Dependent.EntityType.EntitySet;
		}

		// A relationship of a table with itself never orders that table.
		internal bool HasDifferentEndTypes(Relationship i)
		{
			return i.Ends[0].Type != i.Ends[1].Type;
		}

		// An optional foreign key is the one a cycle is broken at.
		internal bool IsZeroOrOneToMany(Relationship i)
		{
			// Matches both orders, so it covers what IsZeroOrOneToManyB and IsOneToMany each match
			// on their own.
			return HasEnds(i, "0..1", "*") || HasEnds(i, "*", "0..1");
		}

		internal int GetAssociationSetEndCount(EntityContainerEntitySet i)
		{
			return i.AssociationSetEnds.Count;
		}

		internal bool HasEntitySetMapping(EntityContainerEntitySet i)
		{
			return i.EntitySetMapping != null;
		}

		internal EntityContainerEntitySet GetConceptualSet(EntityContainerEntitySet i)
		{
			// Dereferences EntitySetMapping, so it is paired with the HasEntitySetMapping filter.
			return i.EntitySetMapping.ConceptualSet;
		}

		internal void ApplyConcurrencyFlag(Property i)
		{
			// Only an exact "Fixed" sets the flag; "None", a missing mode or a different case
			// gives false.
			i.IsConcurrency = i.ConcurrencyMode == "Fixed";
		}

		internal void MarkPrimaryKeyProperty(PropertyRefElement i)
		{
			// Sets the flag on the property the ref points to, never clears it, and needs that
			// ref's Property to be bound already.
			i.Property.IsPrimaryKey = true;
		}

		internal bool IsUnqualifiedTypeName(Property i)
		{
			// IsUnqualifiedTypeName and IsQualifiedTypeName are exact complements, so every
			// property goes to exactly one resolution path: "Int32" is unqualified and
			// "Model.Address" is qualified. A null TypeName throws in both.
			return !i.TypeName.Contains(".");
		}

		internal void ResolvePropertyType(Property i)
		{
			i.Type = TypeResolver.GetTypeFromName(i.TypeName, null);
		}

		internal bool IsQualifiedTypeName(Property i)
		{
			return i.TypeName.Contains(".");
		}

		internal void ResolveEnumUnderlyingType(SchemaEnumType i)
		{
			// An empty or missing underlying type name falls back to Int32.
			if (!string.IsNullOrEmpty(i.UnderlyingTypeName))
			{
				i.Type = TypeResolver.GetTypeFromName(i.UnderlyingTypeName, null);
				return;
			}
			i.Type = typeof(Int32);
		}

		internal void DefaultEntitySetTable(EntityContainerEntitySet i)
		{
			// A set named "Orders" with a null or empty Table gets Table "Orders"; a set that
			// already has a Table keeps it.
			i.Table = string.IsNullOrEmpty(i.Table) ? i.Name : i.Table;
		}

		internal IEnumerable<EntityContainerEntitySet> SelectEntitySets(EntityContainer i)
		{
			return i.EntitySets;
		}

		internal IEnumerable<EntityContainerEntitySet> ListEntitySets(EntityContainer i)
		{
			return i.EntitySets;
		}

		internal IEnumerable<EntitySetMapping> GetEntitySetMappings(EntityContainerMapping i)
		{
			return i.EntitySetMappings;
		}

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

		internal string GetEntityTypeIdentifier(SchemaEntityType i)
		{
			return i.Name;
		}

		internal string GetAssociationSetName(EntityContainerAssociationSet i)
		{
			return i.Name;
		}

		internal string GetAssociationName(EntityContainerAssociationSet i)
		{
			// Returns the name of the association the set refers to, not the set's own Name that
			// GetAssociationSetName returns.
			return i.AssociationName;
		}

		internal string GetEntitySetName(EntityContainerEntitySet i)
		{
			return i.Name;
		}

		internal void IndexMemberNames(SchemaEntityType i)
		{
			// Enumerable.ToDictionary throws ArgumentException when two members share a name, and
			// its keys are compared ordinally and case-sensitively, so "Id" and "ID" both fit.
			i.PropertiesByName = i.Properties.ToDictionary(DictionaryPropertyNameSelector ?? (DictionaryPropertyNameSelector = SharedInstance.GetPropertyName));
			i.NavigationPropertiesByName = i.NavigationProperties.ToDictionary(DictionaryNavigationNameSelector ?? (DictionaryNavigationNameSelector = SharedInstance.GetNavigationPropertyName));
		}

		internal string GetPropertyName(Property i)
		{
			return i.Name;
		}

		internal string GetNavigationPropertyName(NavigationProperty i)
		{
			return i.Name;
		}

		internal void IndexMemberNamesOrdinal(SchemaEntityType i)
		{
			// Builds the same two indexes as IndexMemberNames, but fills separate cache fields.
			i.PropertiesByName = i.Properties.ToDictionary(OrderedPropertyNameSelector ?? (OrderedPropertyNameSelector = SharedInstance.GetPropertyNameValue));
			i.NavigationPropertiesByName = i.NavigationProperties.ToDictionary(OrderedNavigationNameSelector ?? (OrderedNavigationNameSelector = SharedInstance.GetNavigationNameValue));
		}

		internal string GetPropertyNameValue(Property i)
		{
			return i.Name;
		}

		internal string GetNavigationNameValue(NavigationProperty i)
		{
			return i.Name;
		}

		internal string GetRelationshipNameValue(Relationship i)
		{
			return i.Name;
		}

		internal string GetEntityTypeNameValue(SchemaEntityType i)
		{
			return i.Name;
		}

		internal string GetEnumTypeNameValue(SchemaEnumType i)
		{
			return i.Name;
		}

		internal string GetEntityTypeKey(SchemaEntityType i)
		{
			return i.Name;
		}

		internal string GetAssocSetNameValue(EntityContainerAssociationSet i)
		{
			return i.Name;
		}

		internal string GetAssocSetAssociationValue(EntityContainerAssociationSet i)
		{
			return i.AssociationName;
		}

		internal string GetEntitySetNameValue(EntityContainerEntitySet i)
		{
			return i.Name;
		}

		internal void IndexComplexTypeMembers(SchemaEntityType i)
		{
			// Indexes through CollectionExtensions.ToDictionaryUnique, which is also given a label
			// string naming the index being built.
			i.PropertiesByName = CollectionExtensions.ToDictionaryUnique(i.Properties, ComplexTypePropertyNameSelector ?? (ComplexTypePropertyNameSelector = SharedInstance.GetComplexPropertyName), "ComplexTypes_Index_Properties_Name");
			i.NavigationPropertiesByName = CollectionExtensions.ToDictionaryUnique(i.NavigationProperties, ComplexTypeNavigationNameSelector ?? (ComplexTypeNavigationNameSelector = SharedInstance.GetComplexNavigationName), "ComplexTypes_Index_NavigationProperties_Name");
		}

		internal string GetComplexPropertyName(Property i)
		{
			return i.Name;
		}

		internal string GetComplexNavigationName(NavigationProperty i)
		{
			return i.Name;
		}

		internal void IndexEntityTypeMembers(SchemaEntityType i)
		{
			i.PropertiesByName = CollectionExtensions.ToDictionaryUnique(i.Properties, EntityTypePropertyNameSelector ?? (EntityTypePropertyNameSelector = SharedInstance.GetEntityPropertyName), "EntityTypes_Index_Properties_Name");
			i.NavigationPropertiesByName = CollectionExtensions.ToDictionaryUnique(i.NavigationProperties, EntityTypeNavigationNameSelector ?? (EntityTypeNavigationNameSelector = SharedInstance.GetEntityNavigationName), "EntityTypes_Index_NavigationProperties_Name");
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
	/// The predicates read SetLookup and IncludedSets, and RemovePendingSet changes PendingSets, so
	/// these collections must be assigned before any delegate is used.
	/// </summary>
	private sealed class EntitySetFilter
	{
		public Dictionary<EntityContainerEntitySet, EntityContainerEntitySet> SetLookup;
		public List<EntityContainerEntitySet> IncludedSets;
		public List<EntityContainerEntitySet> PendingSets;
		public Func<EntityContainerEntitySet, bool> UnmappedSetFilter;
		public Func<Relationship, bool> RelationshipFilter;
		public Func<EntityContainerEntitySet, bool> UnmappedSetPredicate;
		public Func<Relationship, bool> RelationshipPredicate;
		public Func<EntityContainerEntitySet, bool> SetPredicate;
		public Action<EntityContainerEntitySet> SetAction;
		public Func<Relationship, bool> RelationshipCheck;

		internal bool IsSetUnmapped(EntityContainerEntitySet i)
		{
			// IsSetUnmapped, IsSetNotInLookup and IsSetNotMapped all perform the same test: the
			// set is not a key of SetLookup.
			return !this.SetLookup.ContainsKey(i);
		}

		internal bool IsRelationshipOutsideSets(Relationship i)
		{
			// A relationship counts as outside only when neither its principal's set nor its
			// dependent's set is included; one included end is enough to keep it. The
			// ReferentialConstraint must be present.
			return !this.IncludedSets.Contains(i.ReferentialConstraint.Principal.EntityType.EntitySet) && !this.IncludedSets.Contains(i.ReferentialConstraint.Dependent.EntityType.EntitySet);
		}

		internal bool IsSetNotInLookup(EntityContainerEntitySet i)
		{
			return !this.SetLookup.ContainsKey(i);
		}

		internal bool IsRelationshipBetweenExcludedSets(Relationship i)
		{
			return !this.IncludedSets.Contains(i.ReferentialConstraint.Principal.EntityType.EntitySet) && !this.IncludedSets.Contains(i.ReferentialConstraint.Dependent.EntityType.EntitySet);
		}

		internal bool IsSetNotMapped(EntityContainerEntitySet i)
		{
			return !this.SetLookup.ContainsKey(i);
		}

		internal void RemovePendingSet(EntityContainerEntitySet i)
		{
			// List.Remove drops only the first matching entry and does nothing when the set is
			// absent.
			this.PendingSets.Remove(i);
		}

		internal bool IsRelationshipOutsideIncludedSets(Relationship i)
		{
			return !this.IncludedSets.Contains(i.ReferentialConstraint.Principal.EntityType.EntitySet) && !this.IncludedSets.Contains(i.ReferentialConstraint.Dependent.EntityType.EntitySet);
		}
	}

	private sealed class ComplexTypeBinder
	{
		public Schema SchemaRef;
		public Action<Property> ComplexPropertyAction;

		/// <summary>
		/// Parents are assigned first, then unqualified names are resolved through TypeResolver,
		/// then dotted names through the schema; each filter is copied with ToList because ForEach
		/// is a List method.
		/// </summary>
		internal void BindComplexProperties(SchemaEntityType i)
		{
			var assigner = new ParentEntityAssigner();
			assigner.ParentEntityType = i;
			assigner.ParentEntityType.Properties.ForEach(assigner.SetParentEntity);
			assigner.ParentEntityType.Properties.Where(DelegateCache.UnqualifiedTypeFilter ?? (DelegateCache.UnqualifiedTypeFilter = DelegateCache.SharedInstance.IsUnqualifiedTypeName)).ToList().ForEach(DelegateCache.ResolveTypeAction ?? (DelegateCache.ResolveTypeAction = DelegateCache.SharedInstance.ResolvePropertyType));
			// ResolveColumnType is cached on this binder rather than in DelegateCache because it
			// reads this binder's SchemaRef.
			assigner.ParentEntityType.Properties.Where(DelegateCache.QualifiedTypeFilter ?? (DelegateCache.QualifiedTypeFilter = DelegateCache.SharedInstance.IsQualifiedTypeName)).ToList().ForEach(this.ComplexPropertyAction ?? (this.ComplexPropertyAction = this.ResolveColumnType));
		}

		internal void ResolveColumnType(Property prop)
		{
			var typeName = TypeResolver.GetLastPart(prop.TypeName, ".");
			var complexType = TypeResolver.GetValueOrDefault<string, SchemaEntityType>(this.SchemaRef.ComplexTypesDictionary, typeName);
			var enumType = TypeResolver.GetValueOrDefault<string, SchemaEnumType>(this.SchemaRef.EnumTypesDictionary, typeName);
			// The complex type wins when the name is in both dictionaries, so a name listed as
			// both a complex type and an enum marks the property complex and leaves IsEnum unset.
			if (complexType != null)
			{
				prop.IsComplex = true;
				prop.ComplexType = complexType;
			}
			else if (enumType != null)
			{
				prop.IsEnum = true;
				prop.EnumType = enumType;
			}
			else
			{
				// When neither dictionary has the name, the exception ends the ForEach, and the
				// remaining qualified properties of this type stay unresolved.
				throw new Exception($"Cannot find Entity Type or Enum Type for column {prop.Name} with Type: {prop.TypeName}");
			}
		}
	}

	private sealed class ParentEntityAssigner
	{
		/// <summary>
		/// Holds the entity for SetParentEntity, so that method can be passed to ForEach as an
		/// Action&lt;Property&gt;.
		/// </summary>
		public SchemaEntityType ParentEntityType;

		internal void SetParentEntity(Property i)
		{
			i.ParentEntity = this.ParentEntityType;
		}
	}

	private sealed partial class EntityTypeBinder
	{
		public Schema ModelSchema;
		public Action<Property> PropertyAction;
		public Action<NavigationProperty> NavigationPropertyAction;

		internal void LinkEntityType(SchemaEntityType i)
		{
			// Each call gets its own EntityTypeLinker for the type being linked, and the linker's
			// methods are passed to ForEach below.
			var linker = new EntityTypeLinker();
			linker.entityType = i;
			var et = linker.entityType;
			et.Properties.ForEach(linker.SetPropertyParent);
			et.Properties.ForEach(DelegateCache.ComputedFlagAction ?? (DelegateCache.ComputedFlagAction = DelegateCache.SharedInstance.SetIsComputed));
			et.Properties.ForEach(DelegateCache.ConcurrencyFlagAction ?? (DelegateCache.ConcurrencyFlagAction = DelegateCache.SharedInstance.ApplyConcurrencyFlag));
			et.NavigationProperties.ForEach(linker.SetNavigationParent);
			// A type without a Key skips both key passes, so none of its properties gets
			// IsPrimaryKey.
			if (et.Key != null)
			{
				// The binding pass runs over all refs before the marking pass, because
				// MarkPrimaryKeyProperty dereferences each ref's Property.
				et.Key.PropertyRefs.ForEach(linker.BindPropertyRef);
				et.Key.PropertyRefs.ForEach(DelegateCache.PrimaryKeyAction ?? (DelegateCache.PrimaryKeyAction = DelegateCache.SharedInstance.MarkPrimaryKeyProperty));
			}
			et.Properties.Where(DelegateCache.UnqualifiedTypeFilter2 ?? (DelegateCache.UnqualifiedTypeFilter2 = DelegateCache.SharedInstance.IsUnqualifiedTypeName)).ToList().ForEach(DelegateCache.PropertyTypeAction ?? (DelegateCache.PropertyTypeAction = DelegateCache.SharedInstance.ResolvePropertyType));
			et.Properties.Where(DelegateCache.QualifiedTypeFilter2 ?? (DelegateCache.QualifiedTypeFilter2 = DelegateCache.SharedInstance.IsQualifiedTypeName)).ToList().ForEach(this.PropertyAction ?? (this.PropertyAction = this.ResolveFieldType));
			// The navigation-binding delegate is cached on this binder, like PropertyAction,
			// rather than in DelegateCache.
			et.NavigationProperties.ForEach(this.NavigationPropertyAction ?? (this.NavigationPropertyAction = this.BindNavigation));
			if (!string.IsNullOrEmpty(et.BaseTypeName))
			{
				// The indexer throws KeyNotFoundException when the base name reduced by
				// GetLastPart is not in EntityTypesDictionary; BaseType is set last, and
				// IsRootTphType and IsTph read it.
				et.BaseType = this.ModelSchema.EntityTypesDictionary[TypeResolver.GetLastPart(et.BaseTypeName, ".")];
			}
		}

		/// <summary>
		/// Follows the same steps as ComplexTypeBinder.ResolveColumnType, including complex winning
		/// over enum and the throw when neither is found, but looks names up in ModelSchema.
		/// </summary>
		internal void ResolveFieldType(Property prop)
		{
			var typeName = TypeResolver.GetLastPart(prop.TypeName, ".");
			var complexType = TypeResolver.GetValueOrDefault<string, SchemaEntityType>(this.ModelSchema.ComplexTypesDictionary, typeName);
			var enumType = TypeResolver.GetValueOrDefault<string, SchemaEnumType>(this.ModelSchema.EnumTypesDictionary, typeName);
			if (complexType != null)
			{
				prop.IsComplex = true;
				prop.ComplexType = complexType;
			}
			else if (enumType != null)
			{
				prop.IsEnum = true;
				prop.EnumType = enumType;
			}
			else
			{
				throw new Exception($"Cannot find Entity Type or Enum Type for column {prop.Name} with Type: {prop.TypeName}");
			}
		}
	}

	#endregion
}

#endregion
