/*
 * Builds the scalar accessor mappings that link an association set's scalar property mappings to
 * entity columns in an EDMX model. It also supplies small predicate and visitor classes: each
 * holds the state its method compares against, and its method is passed as a delegate to a LINQ or
 * List search. BuildAssociationAccessors finds the two association ends and reads their
 * multiplicities. From these it picks the root key type, the accessor path and the external-key
 * flags. It then changes the chosen entity type's ScalarAccessors list in place, so later calls
 * see the accessors that earlier calls added or replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal partial class EdmxModelLoader
{
    private sealed partial class AssociationMappingContext
    {
        /// <summary>
        /// Adds at most one accessor per call, after removing at most one accessor that uses the
        /// same column. A many-to-many association adds nothing. Any other end pairing that the
        /// branches below don't list also returns without changes.
        /// </summary>
        internal void BuildAssociationAccessors(ScalarPropertyMapping mapping)
        {
            NavigationProperty navigationProperty = null;
            var context = new ScalarAccessorContext();
            context.ScalarMapping = mapping;
            context.ContainingRelationship = AssociationSet.ConceptualAssociationSet.Association;

            List<RelationshipEnd> ends = AssociationSet.ConceptualAssociationSet.Association.Ends;
            // A filter is filled only while it is still null, so one already set on this context
            // is kept and used again by later calls.
            if (FirstEndFilter == null)
            {
                FirstEndFilter = IsFirstEnd;
            }
            // Single throws if no end, or more than one end, matches the filter, so each role must
            // appear exactly once among the association ends.
            RelationshipEnd firstEnd = ends.Single(FirstEndFilter);

            if (SecondEndFilter == null)
            {
                SecondEndFilter = IsSecondEnd;
            }
            context.TargetEnd = ends.Single(SecondEndFilter);

            string targetMultiplicity = context.TargetEnd.Multiplicity;
            string firstMultiplicity = firstEnd.Multiplicity;

            // A navigation property is searched for only when the target end is not many.
            // SingleOrDefault returns null when none points at this relationship and target role,
            // and throws if more than one does.
            if (targetMultiplicity != "*")
            {
                navigationProperty = firstEnd.EntityType.NavigationProperties.SingleOrDefault(context.MatchesNavigationTarget);
            }
            else if (firstMultiplicity == "*")
            {
                // Both ends are "*", which is a many-to-many association, so nothing is added.
                return;
            }

            // Walks to the root of the inheritance chain, where the primary key properties are
            // looked up.
            SchemaEntityType keyType = firstEnd.EntityType;
            while (keyType.BaseType != null)
            {
                keyType = keyType.BaseType;
            }

            // Uses the first end's own type when it has an entity type mapping, otherwise the root
            // type, whose mapping must then exist or the next line throws.
            SchemaEntityType mappedType = firstEnd.EntityType != null && firstEnd.EntityType.EntityTypeMapping != null
                ? firstEnd.EntityType
                : keyType;

            // The accessors list is changed in place below, so the change is seen by every later
            // reader of this mapping fragment.
            List<ScalarAccessorMapping> accessors = mappedType.EntityTypeMapping.MappingFragment.ScalarAccessors;

            if (navigationProperty == null)
            {
                // Only one-to-many or many-to-one pairings are handled without a navigation
                // property. For example, target "0..1" with first "0..1" returns here.
                bool isSupported = (targetMultiplicity == "0..1" && firstMultiplicity == "*")
                                   || (targetMultiplicity == "*" && firstMultiplicity == "0..1")
                                   || (targetMultiplicity == "1" && firstMultiplicity == "*")
                                   || (targetMultiplicity == "*" && firstMultiplicity == "1");
                if (!isSupported)
                {
                    return;
                }

                // When the target end is the one side, the key lives on the target's root type.
                // For example, with target "1" and first "*", the key comes from the target. With
                // target "*" and first "1", it stays on the first end's root type.
                if ((targetMultiplicity == "0..1" && firstMultiplicity == "*")
                    || (targetMultiplicity == "1" && firstMultiplicity == "*"))
                {
                    keyType = context.TargetEnd.EntityType;
                    while (keyType.BaseType != null)
                    {
                        keyType = keyType.BaseType;
                    }
                }

                // Only the first accessor with the same column name is removed, so one existing
                // column accessor is replaced rather than duplicated.
                if (accessors.Any(context.HasSameColumnName))
                {
                    accessors.Remove(accessors.First(context.HasSameColumnNameSecond));
                }

                // The accessor path is the bare scalar name, and the association set and its first
                // end identify the link. First throws if the key type has no primary key property
                // with the scalar's name.
                accessors.Add(new ScalarAccessorMapping
                {
                    UseIsNullColumn = true,
                    IsStorageMapped = true,
                    Type = keyType.Properties.First(context.IsMappedKeyName).Type,
                    AccessorPath = context.ScalarMapping.Name,
                    IsAssociationMapped = true,
                    AssociationSetName = AssociationSet.Name,
                    EndPropertyName = AssociationSet.EndProperties[0].Name,
                    ColumnName = context.ScalarMapping.ColumnName,
                    IsExternalKey = true
                });
            }
            else
            {
                // Of these pairings, only those whose target is "0..1" or "1" can occur here,
                // because the navigation property is looked up only when the target end is not
                // "*".
                bool isExternalKey = (targetMultiplicity == "0..1" && firstMultiplicity == "*")
                                     || (targetMultiplicity == "*" && firstMultiplicity == "0..1")
                                     || (targetMultiplicity == "1" && firstMultiplicity == "*")
                                     || (targetMultiplicity == "1" && firstMultiplicity == "0..1")
                                     || (targetMultiplicity == "*" && firstMultiplicity == "1");
                if (isExternalKey)
                {
                    // With target "1" and first "0..1", the key type stays the first end's root.
                    // It switches to the target's root only when the first end is many.
                    if ((targetMultiplicity == "0..1" && firstMultiplicity == "*")
                        || (targetMultiplicity == "1" && firstMultiplicity == "*"))
                    {
                        keyType = context.TargetEnd.EntityType;
                        while (keyType.BaseType != null)
                        {
                            keyType = keyType.BaseType;
                        }
                    }

                    if (accessors.Any(context.HasSameColumnNameThird))
                    {
                        accessors.Remove(accessors.First(context.HasSameColumnNameFourth));
                    }

                    // The path goes through the navigation property. For example, a navigation
                    // named Customer and a scalar named Id give "Customer.Id".
                    accessors.Add(new ScalarAccessorMapping
                    {
                        UseIsNullColumn = true,
                        IsStorageMapped = true,
                        Type = keyType.Properties.First(context.IsMappedKeyNameSecond).Type,
                        AccessorPath = navigationProperty.Name + "." + context.ScalarMapping.Name,
                        ColumnName = context.ScalarMapping.ColumnName,
                        IsExternalKey = true
                    });
                    // Returning here stops the code from also adding the non-external accessor
                    // below for the same column.
                    return;
                }

                // Covers pairings such as "1" with "1" or "0..1" with "0..1". The key is looked up
                // on the first end's root type, then on the target's root type, and First throws
                // if neither has it.
                Property keyProperty = keyType.Properties.FirstOrDefault(context.IsMappedKeyNameThird);
                if (keyProperty == null)
                {
                    keyType = context.TargetEnd.EntityType;
                    while (keyType.BaseType != null)
                    {
                        keyType = keyType.BaseType;
                    }
                    keyProperty = keyType.Properties.First(context.IsMappedKeyNameFourth);
                }

                if (accessors.Any(context.HasSameColumnNameFifth))
                {
                    accessors.Remove(accessors.First(context.HasSameColumnNameSixth));
                }

                // Same navigation-prefixed path as above, but without IsExternalKey, so this
                // column is mapped only as a key reached through the navigation.
                accessors.Add(new ScalarAccessorMapping
                {
                    UseIsNullColumn = true,
                    IsStorageMapped = true,
                    Type = keyProperty.Type,
                    AccessorPath = navigationProperty.Name + "." + context.ScalarMapping.Name,
                    ColumnName = context.ScalarMapping.ColumnName
                });
            }
        }

        /// <summary>
        /// Matches by role name against the association set's first end property. IsSecondEnd uses
        /// the second one, so EndProperties needs at least two entries.
        /// </summary>
        internal bool IsFirstEnd(RelationshipEnd end)
        {
            return end.Role == AssociationSet.EndProperties[0].Name;
        }

        internal bool IsSecondEnd(RelationshipEnd end)
        {
            return end.Role == AssociationSet.EndProperties[1].Name;
        }
    }

    /// <summary>
    /// Each of these matcher classes holds the state its predicate compares against. That field
    /// must be set before the method is used as a delegate, or the comparison throws on null.
    /// </summary>
    private sealed class ScalarKeyMatcher
    {
        public ScalarPropertyMapping ScalarMapping;

        internal bool MatchesPrimaryKeyName(Property property)
        {
            return property.IsPrimaryKey && property.Name == ScalarMapping.Name;
        }

        internal bool MatchesPrimaryKeyNameSecond(Property property)
        {
            return property.IsPrimaryKey && property.Name == ScalarMapping.Name;
        }
    }

    private sealed class NavigationMatcher
    {
        public Relationship OwnerRelationship;
        public RelationshipEnd TargetEnd;
        public ScalarPropertyMapping ScalarMapping;

        /// <summary>
        /// Navigation relationships are qualified names, so the match is on the "." plus
        /// relationship name suffix. For example, "Model.OrderLines" matches a relationship named
        /// OrderLines, but "Model.BigOrderLines" does not.
        /// </summary>
        internal bool MatchesRelationshipTarget(NavigationProperty navigation)
        {
            return navigation.Relationship.EndsWith("." + OwnerRelationship.Name, StringComparison.InvariantCulture)
                   && navigation.ToRole == TargetEnd.Role;
        }

        internal bool MatchesTargetKey(Property property)
        {
            return property.IsPrimaryKey && property.Name == ScalarMapping.Name;
        }

        internal bool MatchesTargetKeySecond(Property property)
        {
            return property.IsPrimaryKey && property.Name == ScalarMapping.Name;
        }

        internal bool MatchesTargetKeyThird(Property property)
        {
            return property.IsPrimaryKey && property.Name == ScalarMapping.Name;
        }

        internal bool MatchesTargetKeyFourth(Property property)
        {
            return property.IsPrimaryKey && property.Name == ScalarMapping.Name;
        }
    }

    private sealed class PrimaryKeyNameMatcher
    {
        public ScalarPropertyMapping ScalarMapping;

        internal bool MatchesPrimaryKeyNameOwn(Property property)
        {
            return property.IsPrimaryKey && property.Name == ScalarMapping.Name;
        }

        internal bool MatchesPrimaryKeyNameOwnSecond(Property property)
        {
            return property.IsPrimaryKey && property.Name == ScalarMapping.Name;
        }
    }

    /// <summary>
    /// BuildAssociationAccessors fills all three fields before it passes these predicates. Key
    /// predicates require IsPrimaryKey as well as a matching name.
    /// </summary>
    private sealed class ScalarAccessorContext
    {
        public Relationship ContainingRelationship;
        public RelationshipEnd TargetEnd;
        public ScalarPropertyMapping ScalarMapping;

        internal bool MatchesNavigationTarget(NavigationProperty navigation)
        {
            return navigation.Relationship.EndsWith("." + ContainingRelationship.Name, StringComparison.InvariantCulture)
                   && navigation.ToRole == TargetEnd.Role;
        }

        internal bool HasSameColumnName(ScalarAccessorMapping accessor)
        {
            return accessor.ColumnName == ScalarMapping.ColumnName;
        }

        internal bool HasSameColumnNameSecond(ScalarAccessorMapping accessor)
        {
            return accessor.ColumnName == ScalarMapping.ColumnName;
        }

        internal bool IsMappedKeyName(Property property)
        {
            return property.IsPrimaryKey && property.Name == ScalarMapping.Name;
        }

        internal bool HasSameColumnNameThird(ScalarAccessorMapping accessor)
        {
            return accessor.ColumnName == ScalarMapping.ColumnName;
        }

        internal bool HasSameColumnNameFourth(ScalarAccessorMapping accessor)
        {
            return accessor.ColumnName == ScalarMapping.ColumnName;
        }

        internal bool IsMappedKeyNameSecond(Property property)
        {
            return property.IsPrimaryKey && property.Name == ScalarMapping.Name;
        }

        internal bool IsMappedKeyNameThird(Property property)
        {
            return property.IsPrimaryKey && property.Name == ScalarMapping.Name;
        }

        internal bool IsMappedKeyNameFourth(Property property)
        {
            return property.IsPrimaryKey && property.Name == ScalarMapping.Name;
        }

        internal bool HasSameColumnNameFifth(ScalarAccessorMapping accessor)
        {
            return accessor.ColumnName == ScalarMapping.ColumnName;
        }

        internal bool HasSameColumnNameSixth(ScalarAccessorMapping accessor)
        {
            return accessor.ColumnName == ScalarMapping.ColumnName;
        }
    }

    /// <summary>
    /// TargetType must already have an entity type mapping with a fragment, or both methods throw.
    /// </summary>
    private sealed class AccessorSynchronizer
    {
        public SchemaEntityType TargetType;

        internal bool IsAccessorMissing(ScalarAccessorMapping accessor)
        {
            var matcher = new AccessorPathMatcher();
            matcher.Accessor = accessor;
            // Returns true when no accessor on the target has the same path, including when its
            // list is empty.
            return !TargetType.EntityTypeMapping.MappingFragment.ScalarAccessors.Exists(matcher.HasSameAccessorPath);
        }

        internal void AddAccessorMapping(ScalarAccessorMapping accessor)
        {
            // Only storage mapping, type, path, column and IsComputed are copied, so any
            // external-key or association flags on the source accessor are not carried over.
            TargetType.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping
            {
                IsStorageMapped = true,
                Type = accessor.Type,
                AccessorPath = accessor.AccessorPath,
                ColumnName = accessor.ColumnName,
                IsComputed = accessor.IsComputed
            });
        }
    }

    private sealed class AccessorPathMatcher
    {
        public ScalarAccessorMapping Accessor;

        internal bool HasSameAccessorPath(ScalarAccessorMapping accessor)
        {
            return accessor.AccessorPath == Accessor.AccessorPath;
        }
    }

    private sealed class ColumnNameMatcher
    {
        public ScalarAccessorMapping Accessor;

        internal bool HasSameColumnName(ScalarAccessorMapping accessor)
        {
            return accessor.ColumnName == Accessor.ColumnName;
        }
    }

    private sealed class ComplexPropertyVisitor
    {
        public Schema SourceSchema;

        internal void ApplyComplexPropertyMapping(ComplexPropertyMapping mapping)
        {
            EdmxModelLoader.MapComplexProperty(SourceSchema, mapping);
        }
    }

    private sealed class ComplexPropertyContext
    {
        public ComplexPropertyMapping ComplexMapping;
        public MappingFragment Fragment;
        public string PathPrefix;

        internal void AddScalarAccessor(ScalarPropertyMapping mapping)
        {
            // The indexer throws if the complex type has no property with the mapped name.
            Property property = ComplexMapping.ComplexEntityType.PropertiesByName[mapping.Name];
            // Enum properties are stored with their enum's type rather than Property.Type.
            System.Type propertyType = property.IsEnum ? property.EnumType.Type : property.Type;
            Fragment.ScalarAccessors.Add(new ScalarAccessorMapping
            {
                IsStorageMapped = true,
                Type = propertyType,
                AccessorPath = PathPrefix + mapping.Name,
                ColumnName = mapping.ColumnName
            });
        }

        internal void ApplyComplexMapping(ComplexPropertyMapping mapping)
        {
            // Nested complex mappings reuse the same fragment and prefix, so their accessors go
            // into the same list.
            EdmxModelLoader.BuildComplexPropertyPath(Fragment, mapping, PathPrefix);
        }
    }

    /// <summary>
    /// These three classes each compare a function name for exact, case-sensitive equality with the
    /// stored FunctionName.
    /// </summary>
    private sealed class FunctionInsertBinder
    {
        public string FunctionName;

        internal bool MatchesFunctionNameA(Function function)
        {
            return function.Name == FunctionName;
        }
    }

    private sealed class FunctionNameMatcherB
    {
        public string FunctionName;

        internal bool MatchesFunctionNameB(Function function)
        {
            return function.Name == FunctionName;
        }
    }

    private sealed class FunctionDeleteBinder
    {
        public string FunctionName;

        internal bool MatchesFunctionNameC(Function function)
        {
            return function.Name == FunctionName;
        }
    }
}
