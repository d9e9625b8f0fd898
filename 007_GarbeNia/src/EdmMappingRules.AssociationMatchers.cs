/*
 * Builds scalar accessor mappings on entity mapping fragments for association foreign keys and
 * complex type properties, and copies accessors between fragments. ConfigureScalarAccessor
 * resolves both association ends by role and, from their multiplicities and whether a navigation
 * property exists, picks the type that supplies the key property. It then replaces any accessor on
 * the same column with a new one. The smaller classes hold state in public fields whose methods
 * serve as predicates or callbacks, so those fields must be set before the methods are passed on.
 */
using System;
using System.Linq;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

// ReSharper disable once CheckNamespace

internal partial class EdmMappingRules
{
    private sealed partial class AssociationState
    {
        /// <summary>
        /// Adds the external key accessor of an association set scalar property to the entity type of the first end
        /// </summary>
        internal void ConfigureScalarAccessor(ScalarPropertyMapping i)
        {
            // The matcher's predicates dereference all three fields, so Relationship, TargetEnd
            // and ForeignKeyMapping must be set before any predicate runs.
            var matcher = new ForeignKeyMatcher();
            matcher.ForeignKeyMapping = i;
            matcher.Relationship = AssociationSet.ConceptualAssociationSet.Association;

            // The role filters are assigned only when null, so later calls reuse whatever filter
            // is already stored.
            if (FirstEndFilter == null)
            {
                FirstEndFilter = MatchesFirstEndRole;
            }

            // Single throws unless exactly one end has the role named by the first end property.
            var firstEnd = AssociationSet.ConceptualAssociationSet.Association.Ends.Single(FirstEndFilter);

            if (SecondEndFilter == null)
            {
                SecondEndFilter = MatchesSecondEndRole;
            }

            matcher.TargetEnd = AssociationSet.ConceptualAssociationSet.Association.Ends.Single(SecondEndFilter);

            // A many-to-many association gets no accessor here.
            if (matcher.TargetEnd.Multiplicity == "*" && firstEnd.Multiplicity == "*")
            {
                return;
            }

            // Null when no navigation property on the first end's type targets the second end's
            // role; SingleOrDefault throws if two match.
            var navProp = firstEnd.EntityType.NavigationProperties.SingleOrDefault(matcher.MatchesRelationshipNavigation);
            // Walks to the root base type, which is the default type searched for the key
            // property.
            var thisType = firstEnd.EntityType;
            while (thisType.BaseType != null)
            {
                thisType = thisType.BaseType;
            }

            // Accessors are added to the first end's own type if it has a mapping, otherwise to
            // its root type's mapping.
            var fkEntityType = firstEnd.EntityType != null && firstEnd.EntityType.EntityTypeMapping != null ? firstEnd.EntityType : thisType;
            var scalarAccessors = fkEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors;

            var targetMultiplicity = matcher.TargetEnd.Multiplicity;
            var firstMultiplicity = firstEnd.Multiplicity;

            if (navProp == null)
            {
                // Without a navigation property only one-to-many pairs continue; for example
                // target "1" with first "1" returns with nothing changed.
                if (!((targetMultiplicity == "0..1" && firstMultiplicity == "*") ||
                      (targetMultiplicity == "*" && firstMultiplicity == "0..1") ||
                      (targetMultiplicity == "1" && firstMultiplicity == "*") ||
                      (targetMultiplicity == "*" && firstMultiplicity == "1")))
                {
                    return;
                }

                // When the first end is the many side, the key property is read from the target
                // end's root type instead. For example, with target "0..1" and first "*", thisType
                // becomes the target's root type.
                if ((targetMultiplicity == "0..1" && firstMultiplicity == "*") || (targetMultiplicity == "1" && firstMultiplicity == "*"))
                {
                    thisType = matcher.TargetEnd.EntityType;
                    while (thisType.BaseType != null)
                    {
                        thisType = thisType.BaseType;
                    }
                }

                // Any accessor already on this column is replaced; only the first such entry is
                // removed.
                if (scalarAccessors.Any(matcher.MatchesColumnName))
                {
                    scalarAccessors.Remove(scalarAccessors.First(matcher.MatchesColumnNameForRemoval));
                }

                // The path is the bare mapping name, and the accessor is marked as an association
                // key and an external key, tagged with the association set name and the first
                // end's name. First throws if no primary key property matches the mapping name.
                scalarAccessors.Add(new ScalarAccessorMapping { UseIsNullColumn = true, IsStorageMapped = true, Type = thisType.Properties.First(matcher.MatchesForeignKeyProperty).Type, AccessorPath = matcher.ForeignKeyMapping.Name, IsAssociationKey = true, Marker = AssociationSet.Name, FromProperty = AssociationSet.EndProperties[0].Name, ColumnName = matcher.ForeignKeyMapping.ColumnName, IsExternalKey = true });
                return;
            }

            // Compared with the no-navigation case, this set also admits target "1" with first
            // "0..1".
            if ((targetMultiplicity == "0..1" && firstMultiplicity == "*") ||
                (targetMultiplicity == "*" && firstMultiplicity == "0..1") ||
                (targetMultiplicity == "1" && firstMultiplicity == "*") ||
                (targetMultiplicity == "1" && firstMultiplicity == "0..1") ||
                (targetMultiplicity == "*" && firstMultiplicity == "1"))
            {
                // As above, a many-side first end takes the key property from the target's root
                // type.
                if ((targetMultiplicity == "0..1" && firstMultiplicity == "*") || (targetMultiplicity == "1" && firstMultiplicity == "*"))
                {
                    thisType = matcher.TargetEnd.EntityType;
                    while (thisType.BaseType != null)
                    {
                        thisType = thisType.BaseType;
                    }
                }

                if (scalarAccessors.Any(matcher.MatchesColumnNameForAdd))
                {
                    scalarAccessors.Remove(scalarAccessors.First(matcher.MatchesColumnNameForReplace));
                }

                // The path is the navigation name plus the key name. For example, navigation
                // "Customer" and mapping name "Id" give "Customer.Id". No association key or
                // marker is set here.
                scalarAccessors.Add(new ScalarAccessorMapping { UseIsNullColumn = true, IsStorageMapped = true, Type = thisType.Properties.First(matcher.MatchesForeignKeyName).Type, AccessorPath = navProp.Name + "." + matcher.ForeignKeyMapping.Name, ColumnName = matcher.ForeignKeyMapping.ColumnName, IsExternalKey = true });
                return;
            }

            // The remaining pairs are target "1" with first "1", target "0..1" with first "0..1"
            // or "1", and target "*" with first "0..1" when a navigation property exists. Here the
            // key is first sought on the first end's root type.
            var property = thisType.Properties.FirstOrDefault(matcher.MatchesFirstKeyName);
            if (property == null)
            {
                // If that type has no matching primary key, the target end's root type is
                // searched; First throws if it has none either.
                thisType = matcher.TargetEnd.EntityType;
                while (thisType.BaseType != null)
                {
                    thisType = thisType.BaseType;
                }

                property = thisType.Properties.First(matcher.MatchesTargetKeyName);
            }

            if (scalarAccessors.Any(matcher.MatchesColumnNameForCheck))
            {
                scalarAccessors.Remove(scalarAccessors.First(matcher.MatchesColumnNameForDelete));
            }

            // Unlike the earlier branches, this accessor is not flagged as an external key.
            scalarAccessors.Add(new ScalarAccessorMapping { UseIsNullColumn = true, IsStorageMapped = true, Type = property.Type, AccessorPath = navProp.Name + "." + matcher.ForeignKeyMapping.Name, ColumnName = matcher.ForeignKeyMapping.ColumnName });
        }

        /// <summary>
        /// Requires EndProperties to hold at least one entry; the role string must equal its name
        /// exactly.
        /// </summary>
        internal bool MatchesFirstEndRole(RelationshipEnd i)
        {
            return i.Role == AssociationSet.EndProperties[0].Name;
        }

        /// <summary>
        /// Requires at least two end properties.
        /// </summary>
        internal bool MatchesSecondEndRole(RelationshipEnd i)
        {
            return i.Role == AssociationSet.EndProperties[1].Name;
        }
    }

    /// <summary>
    /// Both predicates match a primary key property whose name equals ScalarMapping.Name;
    /// ScalarMapping must be set first.
    /// </summary>
    private sealed class FirstEndContext
    {
        public ScalarPropertyMapping ScalarMapping;

        internal bool MatchesPrimaryKeyName(Property i)
        {
            return i.IsPrimaryKey && i.Name == ScalarMapping.Name;
        }

        internal bool MatchesPrimaryKeyNameCheck(Property i)
        {
            return i.IsPrimaryKey && i.Name == ScalarMapping.Name;
        }
    }

    /// <summary>
    /// All Property predicates here test the same condition: a primary key whose name equals
    /// PropertyMapping.Name.
    /// </summary>
    private sealed class AssociationContext
    {
        public Relationship Relationship;
        public RelationshipEnd TargetRole;
        public ScalarPropertyMapping PropertyMapping;

        internal bool MatchesNavigationRelationship(NavigationProperty i)
        {
            // The relationship string must end with "." plus the relationship name, so a
            // namespace-qualified name matches. The navigation must also point to the target role.
            return i.Relationship.EndsWith("." + Relationship.Name, StringComparison.InvariantCulture) && i.ToRole == TargetRole.Role;
        }

        internal bool MatchesMappedProperty(Property i)
        {
            return i.IsPrimaryKey && i.Name == PropertyMapping.Name;
        }

        internal bool MatchesMappedKey(Property i)
        {
            return i.IsPrimaryKey && i.Name == PropertyMapping.Name;
        }

        internal bool MatchesMappedColumn(Property i)
        {
            return i.IsPrimaryKey && i.Name == PropertyMapping.Name;
        }

        internal bool MatchesMappedField(Property i)
        {
            return i.IsPrimaryKey && i.Name == PropertyMapping.Name;
        }
    }

    private sealed class KeyPropertyMatcher
    {
        public ScalarPropertyMapping PropertyMapping;

        /// <summary>
        /// Both predicates match a primary key named like PropertyMapping.Name.
        /// </summary>
        internal bool MatchesKeyByName(Property i)
        {
            return i.IsPrimaryKey && i.Name == PropertyMapping.Name;
        }

        internal bool MatchesKeyByNameAlt(Property i)
        {
            return i.IsPrimaryKey && i.Name == PropertyMapping.Name;
        }
    }

    private sealed class ForeignKeyMatcher
    {
        public Relationship Relationship;
        public RelationshipEnd TargetEnd;
        public ScalarPropertyMapping ForeignKeyMapping;

        /// <summary>
        /// Uses the same suffix-and-role test as AssociationContext, against TargetEnd.
        /// </summary>
        internal bool MatchesRelationshipNavigation(NavigationProperty i)
        {
            return i.Relationship.EndsWith("." + Relationship.Name, StringComparison.InvariantCulture) && i.ToRole == TargetEnd.Role;
        }

        /// <summary>
        /// The column-name predicates are identical; each compares against
        /// ForeignKeyMapping.ColumnName.
        /// </summary>
        internal bool MatchesColumnName(ScalarAccessorMapping i)
        {
            return i.ColumnName == ForeignKeyMapping.ColumnName;
        }

        internal bool MatchesColumnNameForRemoval(ScalarAccessorMapping i)
        {
            return i.ColumnName == ForeignKeyMapping.ColumnName;
        }

        /// <summary>
        /// The Property predicates are identical: a primary key whose name equals
        /// ForeignKeyMapping.Name.
        /// </summary>
        internal bool MatchesForeignKeyProperty(Property i)
        {
            return i.IsPrimaryKey && i.Name == ForeignKeyMapping.Name;
        }

        internal bool MatchesColumnNameForAdd(ScalarAccessorMapping i)
        {
            return i.ColumnName == ForeignKeyMapping.ColumnName;
        }

        internal bool MatchesColumnNameForReplace(ScalarAccessorMapping i)
        {
            return i.ColumnName == ForeignKeyMapping.ColumnName;
        }

        internal bool MatchesForeignKeyName(Property i)
        {
            return i.IsPrimaryKey && i.Name == ForeignKeyMapping.Name;
        }

        internal bool MatchesFirstKeyName(Property i)
        {
            return i.IsPrimaryKey && i.Name == ForeignKeyMapping.Name;
        }

        internal bool MatchesTargetKeyName(Property i)
        {
            return i.IsPrimaryKey && i.Name == ForeignKeyMapping.Name;
        }

        internal bool MatchesColumnNameForCheck(ScalarAccessorMapping i)
        {
            return i.ColumnName == ForeignKeyMapping.ColumnName;
        }

        internal bool MatchesColumnNameForDelete(ScalarAccessorMapping i)
        {
            return i.ColumnName == ForeignKeyMapping.ColumnName;
        }
    }

    private sealed class AccessorState
    {
        public SchemaEntityType EntityType;

        /// <summary>
        /// Returns true when EntityType's fragment has no accessor with the same path. A fresh path
        /// matcher is built for each call.
        /// </summary>
        internal bool IsMissingAccessor(ScalarAccessorMapping i)
        {
            var matcher = new AccessorPathMatcher();
            matcher.Accessor = i;
            return !EntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Exists(matcher.MatchesAccessorPath);
        }

        internal void AddAccessor(ScalarAccessorMapping i)
        {
            // The copy carries only type, path, column and computed flag, marked storage-mapped.
            // Association and external-key flags are not copied.
            EntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping { IsStorageMapped = true, Type = i.Type, AccessorPath = i.AccessorPath, ColumnName = i.ColumnName, IsComputed = i.IsComputed });
        }
    }

    private sealed class AccessorPathMatcher
    {
        public ScalarAccessorMapping Accessor;

        internal bool MatchesAccessorPath(ScalarAccessorMapping i)
        {
            // Paths are compared with ordinal string equality, so differing case counts as a
            // different path.
            return i.AccessorPath == Accessor.AccessorPath;
        }
    }

    private sealed class ScalarAccessorCopier
    {
        public ScalarAccessorMapping Accessor;

        internal bool MatchesColumn(ScalarAccessorMapping i)
        {
            // Accessors match on column name alone.
            return i.ColumnName == Accessor.ColumnName;
        }
    }

    private sealed class ComplexTypeBinder2
    {
        public Schema Schema;

        /// <summary>
        /// Forwards each complex property mapping, with the stored schema, to BindComplexProperty.
        /// </summary>
        internal void VisitComplexProperty(ComplexPropertyMapping i)
        {
            BindComplexProperty(Schema, i);
        }
    }

    private sealed class ComplexPathState
    {
        public ComplexPropertyMapping ComplexProperty;
        public MappingFragment MappingFragment;
        public string PathPrefix;

        /// <summary>
        /// Complex Type, scalar property mapping
        /// </summary>
        internal void AddScalarAccessor(ScalarPropertyMapping i)
        {
            // Enum properties are mapped with their enum type's Type rather than the property's
            // own Type.
            var prop = ComplexProperty.ComplexEntityType.PropertiesByName[i.Name];
            var mappingType = prop.IsEnum ? prop.EnumType.Type : prop.Type;
            // The prefix is concatenated directly with the name, so any separator must already end
            // PathPrefix.
            MappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping { IsStorageMapped = true, Type = mappingType, AccessorPath = PathPrefix + i.Name, ColumnName = i.ColumnName });
        }

        internal void AddComplexAccessors(ComplexPropertyMapping i)
        {
            // Nested complex properties recurse through BuildComplexPropertyPath into the same
            // fragment, under the same prefix.
            BuildComplexPropertyPath(MappingFragment, i, PathPrefix);
        }
    }

    private sealed class InsertFunctionBinder
    {
        public string FunctionName;

        internal bool MatchesFunctionName(Function i)
        {
            // Function names match by exact ordinal equality.
            return i.Name == FunctionName;
        }
    }

    private sealed class UpdateFunctionBinder
    {
        public string TargetFunctionName;

        internal bool MatchesTargetFunctionName(Function i)
        {
            // Exact name match against TargetFunctionName.
            return i.Name == TargetFunctionName;
        }
    }

    private sealed class DeleteFunctionBinder
    {
        public string LookupFunctionName;

        internal bool MatchesLookupFunctionName(Function i)
        {
            // Exact name match against LookupFunctionName.
            return i.Name == LookupFunctionName;
        }
    }
}
