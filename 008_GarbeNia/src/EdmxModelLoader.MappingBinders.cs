/*
 * Links the named pieces of a loaded EDMX model into object references, usually in both
 * directions: navigation properties to relationships and their ends, ends to entity types, entity
 * sets and association sets to their types and ends, and mapping fragments to conceptual types and
 * store sets. Each class carries the schema or entity it searches in public fields, and these must
 * be filled before its methods run. Most methods take one argument so they can be passed straight
 * to ForEach. Association set binding uses GetValueOrDefault and skips names it cannot find.
 * Entity set mapping also marks the inheritance layout as TPH, TPT or TPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal partial class EdmxModelLoader
{
	private sealed partial class EntityTypeContext
	{
		internal void BindNavigationProperty(NavigationProperty navigationProperty)
		{
			string relationshipName = ColumnNameBuilder.GetParentName(navigationProperty.Relationship, ".");
			Relationship relationship = CurrentSchemaLookup.Relationships[relationshipName];

			// Single needs exactly one end with the role; a missing or repeated role throws
			// InvalidOperationException, so the two ends must carry distinct role names.
			RelationshipEnd fromEnd = relationship.Ends.Single(i => i.Role == navigationProperty.FromRole);
			RelationshipEnd toEnd = relationship.Ends.Single(i => i.Role == navigationProperty.ToRole);

			navigationProperty.Association = relationship;

			// Both ends get the back-link, so later code can reach the association from either
			// end.
			fromEnd.ParentRelationship = relationship;
			toEnd.ParentRelationship = relationship;

			navigationProperty.FromRoleEnd = fromEnd;
			navigationProperty.ToRoleEnd = toEnd;
		}
	}

	/// <summary>
	/// parentEntity must be assigned before any callback runs. Each callback writes that same
	/// entity onto every item it is given.
	/// </summary>
	private sealed class ParentEntityAssigner
	{
		public SchemaEntityType parentEntity;

		internal void SetPropertyParent(Property i)
		{
			i.ParentEntity = parentEntity;
		}

		internal void SetNavigationParent(NavigationProperty i)
		{
			i.ParentEntity = parentEntity;
		}

		internal void BindPropertyRef(PropertyRefElement i)
		{
			// A key reference is resolved by its Name against the parent's Properties, so the
			// property must already be loaded there.
			i.Property = parentEntity.Properties[i.Name];
		}
	}

	private sealed class AssociationConstraintResolver
	{
		public Schema schema;
		public bool skipConstraintCheck;

		internal void ResolveEnds(Relationship relationship)
		{
			// End types are resolved first, because the constraint branch below copies EntityType
			// from the ends.
			relationship.Ends.ForEach(ResolveEndType);

			// Only the first two ends are read, so the relationship needs at least two.
			var end1 = relationship.Ends[0];
			var end2 = relationship.Ends[1];

			// If we cannot find a referential constraint, we're stuck
			// because we cannot determine which table (end 1 or end 2) contains the foreign key
			if (skipConstraintCheck && relationship.ReferentialConstraint is null)
			{
				// Reached only when skipConstraintCheck is true. When it is false, a relationship
				// with no constraint just keeps its resolved end types.
				throw new Exception("Invalid storage model. No referential constaint has been found for association: " + relationship.Name);
			}

			if (relationship.ReferentialConstraint is object)
			{
				// An end is chosen by role, with end2 as the fallback. Example: Dependent.Role
				// "Order" with ends "Customer" and "Order" gives dependent end2; Principal.Role
				// "Customer" gives principal end1.
				var dependent = relationship.ReferentialConstraint.Dependent.Role == end1.Role ? end1 : end2;
				var principal = relationship.ReferentialConstraint.Principal.Role == end1.Role ? end1 : end2;

				relationship.ReferentialConstraint.Dependent.EntityType = dependent.EntityType;
				relationship.ReferentialConstraint.Principal.EntityType = principal.EntityType;
			}
		}

		internal void ResolveEndType(RelationshipEnd end)
		{
			var typeFullName = ColumnNameBuilder.GetParentName(end.Type, ".");
			SchemaEntityType typeInstance = schema.EntityTypes[typeFullName];

			end.EntityType = typeInstance;
		}
	}

	private sealed class EntitySetMappingBinder
	{
		public Schema conceptualSchema;
		public Schema storeSchema;

		internal void BindEntitySetMapping(EntitySetMapping entityMapping)
		{
			// The conceptual set and the mapping point at each other, so either can be reached
			// from the other.
			EntityContainerEntitySet conceptualSet = conceptualSchema.EntityContainer.EntitySets[entityMapping.Name];
			entityMapping.ConceptualSet = conceptualSet;
			conceptualSet.EntitySetMapping = entityMapping;

			// Every type mapping is bound before classification, so each fragment already holds
			// its store entity set.
			entityMapping.EntityTypeMappings.ForEach(t => BindEntityTypeMapping(entityMapping, t));

			var mappingFragments = entityMapping.EntityTypeMappings.Where(DelegateCache.Instance.IsFragmentMapped).ToList();
			// With zero or one mapped fragment, no inheritance flag is set.
			if (mappingFragments.Count > 1)
			{
				// All fragments sharing one store set name means TPH. Example: three fragments
				// that all map to "People" give one distinct name, so TPH.
				if (mappingFragments.Select<EntityTypeMapping, string>(DelegateCache.Instance.GetStoreEntitySetName).Distinct().Count() == 1)
				{
					mappingFragments.ForEach(DelegateCache.Instance.MarkAsTph);
					entityMapping.ConceptualSet.IsTPH = true;
				}
				else
				{
					// The fragments use different store sets. If none meets IsTypeOfCondition the
					// layout is TPC, which is also flagged on the entity type; otherwise it is
					// TPT.
					if (!mappingFragments.Exists(DelegateCache.Instance.IsTypeOfCondition))
					{
						mappingFragments.ForEach(DelegateCache.Instance.MarkAsTpc);
						entityMapping.ConceptualSet.IsTPC = true;
						entityMapping.ConceptualSet.EntityType.IsTPC = true;
					}
					else
					{
						mappingFragments.ForEach(DelegateCache.Instance.MarkAsTpt);
						entityMapping.ConceptualSet.IsTPT = true;
					}
				}
			}
		}

		private void BindEntityTypeMapping(EntitySetMapping entitySetMapping, EntityTypeMapping i)
		{
			if (i.MappingFragment != null)
			{
				SchemaEntityType entityType;
				var isTypeOf = i.TypeName.StartsWith("IsTypeOf(", StringComparison.InvariantCulture);
				// For an IsTypeOf(...) name, Replace strips every ")" left after GetParentName,
				// and the rest is used as the lookup key.
				var fullName = isTypeOf ? ColumnNameBuilder.GetParentName(i.TypeName, ".").Replace(")", "") : ColumnNameBuilder.GetParentName(i.TypeName, ".");

				entityType = conceptualSchema.EntityTypes[fullName];

				// Set the entity type mapping reference
				i.EntityType = entityType;
				// When several mappings name one type, the last one bound wins here.
				entityType.EntityTypeMapping = i;

				if (isTypeOf)
				{
					// Set the generic mapping reference
					entityType.GenericEntitySetMapping = i;
				}

				// The store set's back-link is overwritten by every fragment on it; since all of
				// them belong to the same entitySetMapping, the value stays the same.
				EntityContainerEntitySet entitySet = storeSchema.EntityContainer.EntitySets[i.MappingFragment.StoreEntitySetName];
				entitySet.EntitySetMapping = entitySetMapping;
				i.MappingFragment.StoreEntitySet = entitySet;

				i.MappingFragment.ComplexProperties.ForEach(BindComplexProperty);
			}
			else
			{
				// A mapping without a fragment only contributes its modification function mapping.
				// Its type name is normalized the same way.
				var fullName = i.TypeName.StartsWith("IsTypeOf(", StringComparison.InvariantCulture) ? ColumnNameBuilder.GetParentName(i.TypeName, ".").Replace(")", "") : ColumnNameBuilder.GetParentName(i.TypeName, ".");
				var entityType = conceptualSchema.EntityTypes[fullName];
				entityType.FunctionMapping = i.ModificationFunctionMapping;
			}
		}

		internal void BindComplexProperty(ComplexPropertyMapping i)
		{
			MapComplexProperty(conceptualSchema, i);
		}
	}

	private sealed class EntitySetContext
	{
		public Schema schema;

		internal void BindEntitySet(EntityContainerEntitySet entitySet)
		{
			string typeFullName = ColumnNameBuilder.GetParentName(entitySet.EntityTypeName, ".");
			SchemaEntityType entityType = schema.EntityTypes[typeFullName];

			entitySet.EntityType = entityType;
			// Each entity type keeps a single EntitySet, so a second set of the same type replaces
			// the first.
			entityType.EntitySet = entitySet;
		}
	}

	private sealed class AssociationSetBinder
	{
		public Schema schema;

		internal void BindAssociationSet(EntityContainerAssociationSet associationSet)
		{
			string associationName = ColumnNameBuilder.GetParentName(associationSet.AssociationName, ".");
			// If the relationship is unknown, the association set stays unbound and no exception
			// is raised.
			Relationship relationship = ColumnNameBuilder.GetValueOrDefault<string, Relationship>(schema.Relationships, associationName);

			if (relationship != null)
			{
				associationSet.Association = relationship;
				relationship.AssociationSet = associationSet;

				associationSet.Ends.ForEach(end =>
				{
					RelationshipEnd relationshipEnd = relationship.Ends.Single(i => i.Role == end.Role);
					end.AssociationEnd = relationshipEnd;
					relationshipEnd.AssociationSetEnd = end;

					EntityContainerEntitySet entitySet = schema.EntityContainer.EntitySets[end.EntitySetName];
					end.EntitySet = entitySet;
					// The entity set collects every association end that refers to it.
					entitySet.AssociationSetEnds.Add(end);
				});
			}
		}
	}

	private sealed class AssociationFixupState
	{
		public Schema conceptualSchema;
		public Schema storeSchema;

		internal void BindAssociationSetMapping(AssociationSetMapping mapping)
		{
			string typeName = ColumnNameBuilder.GetParentName(mapping.TypeName, ".");
			EntityContainerAssociationSet associationSet = ColumnNameBuilder.GetValueOrDefault<string, EntityContainerAssociationSet>(conceptualSchema.EntityContainer.AssociationSets, typeName);

			if (associationSet == null)
			{
				// This falls back to the unreduced TypeName in the full-name index when the short
				// name is not found.
				associationSet = ColumnNameBuilder.GetValueOrDefault<string, EntityContainerAssociationSet>(conceptualSchema.EntityContainer.AssociationSetsByFullName, mapping.TypeName);
			}

			if (associationSet != null)
			{
				mapping.ConceptualAssociationSet = associationSet;
				associationSet.AssociationSetMapping = mapping;

				mapping.EndProperties.ForEach(endProperty =>
				{
					// A mapping end is matched to the association set end whose Role equals its
					// Name.
					EntityContainerAssociationSetEnd associationSetEnd = associationSet.Ends.Single(i => i.Role == endProperty.Name);
					endProperty.ConceptualAssociationSetEnd = associationSetEnd;
					associationSetEnd.AssociationEndMapping = endProperty;
				});

				EntityContainerEntitySet storeEntitySet = storeSchema.EntityContainer.EntitySets[mapping.StoreEntitySetName];
				mapping.StoreEntitySet = storeEntitySet;
			}
		}
	}

	private sealed partial class FragmentScope
	{
		public EntityTypeMapping entityTypeMapping;
		public MappingFragment mappingFragment;

		internal void AddScalarAccessor(ScalarPropertyMapping i)
		{
			// Type stays null when the mapping has no bound entity type.
			Type type = null;
			if (entityTypeMapping.EntityType != null)
			{
				type = GetPropertyType(entityTypeMapping.EntityType, i.Name);
			}

			Property property = FindProperty(entityTypeMapping.EntityType, i.Name);

			// IsIdentity holds only for the exact, case-sensitive pattern "Identity"; "Computed"
			// or other values leave it false.
			mappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping
			{
				IsStorageMapped = true,
				Type = type,
				AccessorPath = i.Name,
				ColumnName = i.ColumnName,
				IsComputed = property.IsComputed,
				IsConcurrency = property.IsConcurrency,
				IsIdentity = property.StoreGeneratedPattern == "Identity",
			});
		}

		internal void AddComplexAccessor(ComplexPropertyMapping i)
		{
			// An empty prefix starts the complex property's accessor path at the entity root.
			BuildComplexPropertyPath(mappingFragment, i, "");
		}
	}
}
