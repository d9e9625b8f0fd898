/*
 * Turns EDM mapping entries into ScalarAccessorMapping records, the column-to-member descriptions
 * held on mapping objects. FragmentState handles an entity type's scalar, complex and condition
 * property mappings and appends them to its mapping fragment. AssociationState handles an
 * association set: its two end key columns go onto the matching end, and its foreign-key columns
 * go onto the fragment of the entity type at the other end. Each scalar, condition and end method
 * adds exactly one accessor per call. AddAssociationKeyAccessors may add none.
 */
using System;
using System.Data.Common;
using System.Linq;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

#pragma warning disable 1591 // ReSharper disable All

    internal partial class EdmMappingRules
    {
        #region Members

        private sealed partial class FragmentState
        {
            #region Methods

            internal void AddScalarAccessor(ScalarPropertyMapping propertyMapping)
            {
                // Stays null when the mapping has no conceptual entity type, so the accessor is
                // then created with a null Type.
                Type propertyType = null;

                if (entityTypeMapping.EntityType != null)
                {
                    propertyType = GetPropertyType(entityTypeMapping.EntityType, propertyMapping.Name);
                }

                var property = FindProperty(entityTypeMapping.EntityType, propertyMapping.Name);

                // The computed and concurrency flags are copied from the conceptual property.
                // IsIdentity is set only when the store-generated pattern is exactly the string
                // "Identity".
                mappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping {IsStorageMapped = true, Type = propertyType, AccessorPath = propertyMapping.Name, ColumnName = propertyMapping.ColumnName, IsComputed = property.IsComputed, IsConcurrency = property.IsConcurrency, IsIdentity = property.StoreGeneratedPattern == "Identity"});
            }

            internal void AddComplexAccessor(ComplexPropertyMapping propertyMapping)
            {
                // All the work is delegated to BuildComplexPropertyPath, which is given an empty
                // string as its starting path.
                BuildComplexPropertyPath(mappingFragment, propertyMapping, "");
            }

            internal void AddConditionAccessor(ConditionPropertyMapping propertyMapping)
            {
                // A condition becomes a constant-valued accessor. The column name doubles as the
                // accessor path, the type is always string whatever the column's store type, and
                // ConstantValue carries the condition's value.
                mappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping {IsStorageMapped = true, Type = typeof(string), AccessorPath = propertyMapping.ColumnName, ConstantValue = propertyMapping.Value, ColumnName = propertyMapping.ColumnName});
            }

            #endregion
        }

        private sealed partial class AssociationState
        {
            #region Methods

            internal void AddFirstEndScalar(ScalarPropertyMapping propertyMapping)
            {
                // Handles the key column of the association set's first end (index 0). The context
                // carries the mapping so its predicates can compare property names against it.
                FirstEndContext context = new FirstEndContext();
                context.ScalarMapping = propertyMapping;
                var accessors = AssociationSet.EndProperties[0].ScalarAccessors;
                var accessor = new ScalarAccessorMapping {IsStorageMapped = true};
                // target and accessor are the same object, so setting target.Type sets the
                // accessor's type.
                var target = accessor;

                Type propertyType;

                // If any property of the end's entity type passes the primary-key-name test, the
                // type of the first primary-key property is used. Otherwise the first property
                // passing the alternate check is used, and First throws if there is none.
                if (AssociationSet.EndProperties[0].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties.Any(context.MatchesPrimaryKeyName))
                {
                    propertyType = AssociationSet.EndProperties[0].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties.First(DelegateCache.SharedInstance.IsPrimaryKeyProperty).Type;
                }
                else
                {
                    propertyType = AssociationSet.EndProperties[0].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties.First(context.MatchesPrimaryKeyNameCheck).Type;
                }

                target.Type = propertyType;

                // The path is entity set name, a dot, then the mapped property name. For example,
                // set "Orders" and property "Id" give "Orders.Id".
                accessor.AccessorPath = AssociationSet.EndProperties[0].ConceptualAssociationSetEnd.EntitySet.Name + "." + context.ScalarMapping.Name;
                accessor.ColumnName = context.ScalarMapping.ColumnName;

                accessors.Add(accessor);
            }

            internal void AddAssociationKeyAccessors(ScalarPropertyMapping propertyMapping)
            {
                AssociationContext context = new AssociationContext();
                context.PropertyMapping = propertyMapping;
                context.Relationship = AssociationSet.ConceptualAssociationSet.Association;
                // The role-match delegates are created on first use and cached in fields. Single
                // throws unless exactly one association end has the role named by end 0, or by end
                // 1 for otherEnd.
                context.TargetRole = AssociationSet.ConceptualAssociationSet.Association.Ends.Single(FirstRoleMatch ?? (FirstRoleMatch = MatchesFirstRole));
                var otherEnd = AssociationSet.ConceptualAssociationSet.Association.Ends.Single(SecondRoleMatch ?? (SecondRoleMatch = MatchesSecondRole));

                // With "*" on both ends, no accessor is added at all.
                if (context.TargetRole.Multiplicity == "*" && otherEnd.Multiplicity == "*")
                {
                    // Many to Many
                    return;
                }

                // This is null when no navigation property of the other end's type uses this
                // relationship. It throws if more than one does.
                var navigationProperty = otherEnd.EntityType.NavigationProperties.SingleOrDefault(context.MatchesNavigationRelationship);
                var rootType = otherEnd.EntityType;

                // Walks up to the topmost base type of the other end. Key properties are looked up
                // there, because derived types share their root's properties.
                for (; rootType.BaseType != null; rootType = rootType.BaseType)
                {
                }

                SchemaEntityType mappedType;

                // The accessor goes onto the other end's own type when that type has its own
                // entity type mapping, and onto its root type otherwise.
                if (otherEnd.EntityType == null || otherEnd.EntityType.EntityTypeMapping == null)
                {
                    mappedType = rootType;
                }
                else
                {
                    mappedType = otherEnd.EntityType;
                }

                // Without a navigation property, only four one-to-many multiplicity pairs add an
                // accessor. That accessor's path is the bare property name, and it is tagged as an
                // association key with the set and first-end names.
                if (navigationProperty == null)
                {
                    if (context.TargetRole.Multiplicity == "0..1" && otherEnd.Multiplicity == "*"
                        || context.TargetRole.Multiplicity == "*" && otherEnd.Multiplicity == "0..1"
                        || context.TargetRole.Multiplicity == "1" && otherEnd.Multiplicity == "*"
                        || context.TargetRole.Multiplicity == "*" && otherEnd.Multiplicity == "1")
                    {
                        // When the target end is the "1" or "0..1" side facing "*", the key's type
                        // is read from the target's root type. In the reverse case it stays on the
                        // other end's root.
                        if (context.TargetRole.Multiplicity == "0..1" && otherEnd.Multiplicity == "*" || context.TargetRole.Multiplicity == "1" && otherEnd.Multiplicity == "*")
                        {
                            // Principal Primary Key
                            rootType = context.TargetRole.EntityType;

                            for (; rootType.BaseType != null; rootType = rootType.BaseType)
                            {
                            }
                        }

                        mappedType.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping {UseIsNullColumn = true, IsStorageMapped = true, Type = rootType.Properties.First(context.MatchesMappedProperty).Type, AccessorPath = context.PropertyMapping.Name, IsAssociationKey = true, AssociationName = AssociationSet.Name, AssociationEndName = AssociationSet.EndProperties[0].Name, ColumnName = context.PropertyMapping.ColumnName, IsExternalKey = true});
                    }
                }
                else
                {
                    // With a navigation property, the pairs are the same plus "1" facing "0..1".
                    // The path becomes navigation name, a dot, then the property name, for example
                    // "Customer.Id".
                    if (context.TargetRole.Multiplicity == "0..1" && otherEnd.Multiplicity == "*"
                        || context.TargetRole.Multiplicity == "*" && otherEnd.Multiplicity == "0..1"
                        || context.TargetRole.Multiplicity == "1" && otherEnd.Multiplicity == "0..1"
                        || context.TargetRole.Multiplicity == "1" && otherEnd.Multiplicity == "*"
                        || context.TargetRole.Multiplicity == "*" && otherEnd.Multiplicity == "1")
                    {
                        if (context.TargetRole.Multiplicity == "0..1" && otherEnd.Multiplicity == "*" || context.TargetRole.Multiplicity == "1" && otherEnd.Multiplicity == "*")
                        {
                            // Principal Primary Key
                            rootType = context.TargetRole.EntityType;

                            for (; rootType.BaseType != null; rootType = rootType.BaseType)
                            {
                            }
                        }

                        mappedType.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping {UseIsNullColumn = true, IsStorageMapped = true, Type = rootType.Properties.First(context.MatchesMappedKey).Type, AccessorPath = navigationProperty.Name + "." + context.PropertyMapping.Name, ColumnName = context.PropertyMapping.ColumnName, IsExternalKey = true});
                    }
                    else
                    {
                        // This covers the remaining pairs, such as "1" with "1" or "0..1" with
                        // "0..1". The key is first sought by column on the other end's root type,
                        // and these accessors are not marked as external keys.
                        var keyProperty = rootType.Properties.FirstOrDefault(context.MatchesMappedColumn);

                        if (keyProperty == null)
                        {
                            // If the other end has no match, the search falls back to the target
                            // end's root type. First throws if that fails too.
                            rootType = context.TargetRole.EntityType;

                            for (; rootType.BaseType != null; rootType = rootType.BaseType)
                            {
                            }

                            keyProperty = rootType.Properties.First(context.MatchesMappedField);
                        }

                        mappedType.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping {UseIsNullColumn = true, IsStorageMapped = true, Type = keyProperty.Type, AccessorPath = navigationProperty.Name + "." + context.PropertyMapping.Name, ColumnName = context.PropertyMapping.ColumnName});
                    }
                }
            }

            /// <summary>
            /// The first end's role is the association end whose Role equals the name at
            /// EndProperties index 0.
            /// </summary>
            internal bool MatchesFirstRole(RelationshipEnd relationshipEnd)
            {
                return relationshipEnd.Role == AssociationSet.EndProperties[0].Name;
            }

            /// <summary>
            /// The second end's role is matched against index 1 in the same way.
            /// </summary>
            internal bool MatchesSecondRole(RelationshipEnd relationshipEnd)
            {
                return relationshipEnd.Role == AssociationSet.EndProperties[1].Name;
            }

            /// <summary>
            /// Handles the second end (index 1) the same way as AddFirstEndScalar, using
            /// KeyPropertyMatcher for its name tests.
            /// </summary>
            internal void AddSecondEndScalar(ScalarPropertyMapping propertyMapping)
            {
                KeyPropertyMatcher context = new KeyPropertyMatcher();
                context.PropertyMapping = propertyMapping;
                var accessors = AssociationSet.EndProperties[1].ScalarAccessors;
                var accessor = new ScalarAccessorMapping {IsStorageMapped = true};
                var target = accessor;

                Type propertyType;

                if (AssociationSet.EndProperties[1].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties.Any(context.MatchesKeyByName))
                {
                    propertyType = AssociationSet.EndProperties[1].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties.First(DelegateCache.SharedInstance.IsPrimaryKeyProperty).Type;
                }
                else
                {
                    propertyType = AssociationSet.EndProperties[1].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties.First(context.MatchesKeyByNameAlt).Type;
                }

                target.Type = propertyType;

                accessor.AccessorPath = AssociationSet.EndProperties[1].ConceptualAssociationSetEnd.EntitySet.Name + "." + context.PropertyMapping.Name;
                accessor.ColumnName = context.PropertyMapping.ColumnName;

                accessors.Add(accessor);
            }

            #endregion

            #region Fields, Constants, Enums, Delegates, Events

            /// <summary>
            /// This mapping is read by every AssociationState method. Its EndProperties must hold
            /// at least two ends, indexed 0 and 1.
            /// </summary>
            public AssociationSetMapping AssociationSet;
            /// <summary>
            /// These hold the cached FirstRoleMatch and SecondRoleMatch predicates. They stay null
            /// until AddAssociationKeyAccessors first needs them.
            /// </summary>
            public Func<RelationshipEnd, bool> FirstRoleMatch;
            public Func<RelationshipEnd, bool> SecondRoleMatch;
            public Func<RelationshipEnd, bool> FirstEndFilter;
            public Func<RelationshipEnd, bool> SecondEndFilter;

            #endregion
        }
        #endregion
    }
