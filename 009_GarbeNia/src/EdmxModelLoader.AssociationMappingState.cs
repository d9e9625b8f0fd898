/*
 * Turns the scalar property mappings of one association set into ScalarAccessorMapping entries,
 * either on the association set's own end properties or on the mapping fragment of the entity type
 * whose table stores the association's columns. The caller sets AssociationSet first, because
 * every method reads it. The role filters are built from it on first use and then kept in the four
 * delegate fields. The two Add methods build an accessor path from the entity set name plus the
 * mapping name. The two Bind methods compare the multiplicities of both ends to choose the path,
 * the property whose type is used and whether the accessor is flagged as an external key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal partial class EdmxModelLoader
{
    private sealed partial class AssociationMappingState
    {
        /// <summary>
        /// Must be set before any method runs. EndProperties is indexed at 0 and 1, so it needs at
        /// least two ends.
        /// </summary>
        public AssociationSetMapping AssociationSet;
        /// <summary>
        /// Each filter is created on the first Bind call and reused afterwards. Because it is bound
        /// to this instance, it reads the current AssociationSet each time it runs.
        /// </summary>
        public Func<RelationshipEnd, bool> FirstEndRoleFilter;
        public Func<RelationshipEnd, bool> SecondEndRoleFilter;
        /// <summary>
        /// Lookup filters used only by BindDependentProperty, kept apart from the role filters
        /// above.
        /// </summary>
        public Func<RelationshipEnd, bool> FirstEndLookupFilter;
        public Func<RelationshipEnd, bool> SecondEndLookupFilter;

        public AssociationMappingState()
        {
        }

        /// <summary>
        /// Records a first-end key column on the first end property, typed from that end's entity
        /// type. Example: entity set Orders and a mapping named Id with column OrderId give the
        /// path "Orders.Id" and the column OrderId.
        /// </summary>
        internal void AddFirstEndScalarAccessor(ScalarPropertyMapping i)
        {
            PrimaryKeyFilter filter = new PrimaryKeyFilter();
            filter.scalarMapping = i;
            List<ScalarAccessorMapping> accessors = AssociationSet.EndProperties[0].ScalarAccessors;
            ScalarAccessorMapping accessor = new ScalarAccessorMapping() { IsStorageMapped = true };
            List<Property> properties = AssociationSet.EndProperties[0].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties;
            System.Type propertyType;
            // When no property passes the name filter, the type falls back to the first property
            // that the cached primary-key predicate accepts. First throws if that finds none
            // either.
            if (!properties.Any(filter.MatchesPrimaryKeyName))
            {
                // The predicate is kept in a static slot, so it is built once and shared by every
                // instance.
                Func<Property, bool> keyFilter = DelegateCache.PropertyFilter01;
                if (keyFilter == null)
                {
                    keyFilter = new Func<Property, bool>(DelegateCache.Instance.IsPrimaryKeyProperty);
                    DelegateCache.PropertyFilter01 = keyFilter;
                }
                propertyType = properties.First(keyFilter).Type;
            }
            else
            {
                propertyType = properties.First(filter.MatchesPrimaryKeyNameAlt).Type;
            }
            accessor.Type = propertyType;
            accessor.AccessorPath = AssociationSet.EndProperties[0].ConceptualAssociationSetEnd.EntitySet.Name + "." + filter.scalarMapping.Name;
            accessor.ColumnName = filter.scalarMapping.ColumnName;
            accessors.Add(accessor);
        }

        /// <summary>
        /// Adds, to the entity type at the second end, the accessor of a key column of the first
        /// end: through the navigation to the first end when there is one, else as a key of the
        /// independent association itself.
        /// </summary>
        internal void BindPrincipalProperty(ScalarPropertyMapping i)
        {
            // The context carries the mapping and the relationship, so its match methods can be
            // passed as predicates.
            var context = new FirstEndContext();
            context.scalarMapping = i;
            context.relationship = AssociationSet.ConceptualAssociationSet.Association;
            // Single throws unless exactly one end has the role named by the corresponding end
            // property.
            context.relationshipEnd = context.relationship.Ends.Single(FirstEndRoleFilter ?? (FirstEndRoleFilter = MatchesFirstEndRole));
            var otherEnd = context.relationship.Ends.Single(SecondEndRoleFilter ?? (SecondEndRoleFilter = MatchesSecondEndRole));
            string targetMultiplicity = context.relationshipEnd.Multiplicity;
            string otherMultiplicity = otherEnd.Multiplicity;

            // Many to many: no key column sits on either entity type.
            if (targetMultiplicity == "*" && otherMultiplicity == "*")
                return;

            // SingleOrDefault yields null when the second end has no matching navigation, which
            // selects the navigation-free branch below. It throws if several navigations match.
            var navigationProperty = otherEnd.EntityType.NavigationProperties.SingleOrDefault(context.MatchesNavigationTarget);
            var rootType = otherEnd.EntityType;
            // Walk to the root of the inheritance chain; the type lookups below start from here.
            while (rootType.BaseType != null)
                rootType = rootType.BaseType;
            // A derived type without its own mapping keeps its columns in the root type's fragment.
            var mappedType = otherEnd.EntityType.EntityTypeMapping == null ? rootType : otherEnd.EntityType;
            // Only the end whose table holds the association's columns gets accessors; the other
            // end's mapping names its own key columns.
            if (mappedType.EntityTypeMapping.MappingFragment.StoreEntitySet != AssociationSet.StoreEntitySet)
                return;
            var accessors = mappedType.EntityTypeMapping.MappingFragment.ScalarAccessors;
            // True for a many-to-one pairing seen from the second end, for example target "1" and
            // other "*". In that case the key's type is taken from the first end's root type
            // instead.
            bool principalIsSingle = (targetMultiplicity == "0..1" || targetMultiplicity == "1") && otherMultiplicity == "*";

            if (navigationProperty == null)
            {
                // Without a navigation, only one-to-many pairings produce an accessor. A
                // one-to-one pairing ends here with nothing added.
                if (!(principalIsSingle || (targetMultiplicity == "*" && (otherMultiplicity == "0..1" || otherMultiplicity == "1"))))
                    return;

                if (principalIsSingle)
                {
                    rootType = context.relationshipEnd.EntityType;
                    while (rootType.BaseType != null)
                        rootType = rootType.BaseType;
                }

                // The path is the bare mapping name, and the accessor records the relationship and
                // the first end's role, since there is no navigation to reach the key through.
                accessors.Add(new ScalarAccessorMapping { UseIsNullColumn = true, IsStorageMapped = true, Type = rootType.Properties.First(context.MatchesScalarPropertyName).Type, AccessorPath = i.Name, IsNavigation = true, RelationshipName = AssociationSet.Name, TargetRoleName = AssociationSet.EndProperties[0].Name, ColumnName = i.ColumnName, IsExternalKey = true });
                return;
            }

            // Example: target "*" with other "1" keeps the second end's root type, while target
            // "1" with other "*" switches to the first end's. Both give a path such as
            // "Customer.Id" for navigation Customer and mapping Id.
            if (principalIsSingle || (targetMultiplicity == "*" && otherMultiplicity == "0..1") || (targetMultiplicity == "1" && otherMultiplicity == "0..1") || (targetMultiplicity == "*" && otherMultiplicity == "1"))
            {
                if (principalIsSingle)
                {
                    rootType = context.relationshipEnd.EntityType;
                    while (rootType.BaseType != null)
                        rootType = rootType.BaseType;
                }

                accessors.Add(new ScalarAccessorMapping { UseIsNullColumn = true, IsStorageMapped = true, Type = rootType.Properties.First(context.MatchesScalarPropertyNameAlt).Type, AccessorPath = navigationProperty.Name + "." + i.Name, ColumnName = i.ColumnName, IsExternalKey = true });
                return;
            }

            // Other pairings, such as one to one: the key is looked up on the second end's root
            // type first, then on the first end's.
            var keyProperty = rootType.Properties.FirstOrDefault(context.MatchesScalarPropertyNameSecond);
            // Falls back to the first end's root type when the second end's has no match. First
            // throws if neither type has one.
            if (keyProperty == null)
            {
                rootType = context.relationshipEnd.EntityType;
                while (rootType.BaseType != null)
                    rootType = rootType.BaseType;
                keyProperty = rootType.Properties.First(context.MatchesScalarPropertyNameThird);
            }

            // Unlike the accessors added for the pairings above, this one is not flagged
            // IsExternalKey.
            accessors.Add(new ScalarAccessorMapping { UseIsNullColumn = true, IsStorageMapped = true, Type = keyProperty.Type, AccessorPath = navigationProperty.Name + "." + i.Name, ColumnName = i.ColumnName });
        }

        /// <summary>
        /// Adds, to the entity type at the first end, the accessor of a key column of the second
        /// end. An accessor already on the same column is replaced.
        /// </summary>
        internal void BindDependentProperty(ScalarPropertyMapping i)
        {
            // Follows the same steps as BindPrincipalProperty with the ends swapped. The
            // navigation is looked up on the first end's type, and accessors go into that type's
            // fragment.
            var context = new ForeignKeyContext();
            context.scalarMapping = i;
            context.relationship = AssociationSet.ConceptualAssociationSet.Association;
            var firstEnd = context.relationship.Ends.Single(FirstEndLookupFilter ?? (FirstEndLookupFilter = IsFirstEndRole));
            context.relationshipEnd = context.relationship.Ends.Single(SecondEndLookupFilter ?? (SecondEndLookupFilter = IsSecondEndRole));
            string targetMultiplicity = context.relationshipEnd.Multiplicity;
            string firstMultiplicity = firstEnd.Multiplicity;

            if (targetMultiplicity == "*" && firstMultiplicity == "*")
                return;

            var navigationProperty = firstEnd.EntityType.NavigationProperties.SingleOrDefault(context.MatchesNavigation);
            var rootType = firstEnd.EntityType;
            while (rootType.BaseType != null)
                rootType = rootType.BaseType;
            // As in BindPrincipalProperty, a type with no mapping of its own uses its root type's
            // fragment.
            var mappedType = firstEnd.EntityType.EntityTypeMapping == null ? rootType : firstEnd.EntityType;
            // Only the end whose table holds the association's columns gets accessors; the other
            // end's mapping names its own key columns.
            if (mappedType.EntityTypeMapping.MappingFragment.StoreEntitySet != AssociationSet.StoreEntitySet)
                return;
            var accessors = mappedType.EntityTypeMapping.MappingFragment.ScalarAccessors;
            // For example, target "0..1" with first "*" makes this true, so the key's type comes
            // from the second end's root type.
            bool targetIsSingle = (targetMultiplicity == "0..1" || targetMultiplicity == "1") && firstMultiplicity == "*";

            if (navigationProperty == null)
            {
                if (!(targetIsSingle || (targetMultiplicity == "*" && (firstMultiplicity == "0..1" || firstMultiplicity == "1"))))
                    return;

                if (targetIsSingle)
                {
                    rootType = context.relationshipEnd.EntityType;
                    while (rootType.BaseType != null)
                        rootType = rootType.BaseType;
                }

                // Any followed by First removes at most one matching accessor per call. Any
                // further matches stay in the list.
                if (accessors.Any(context.MatchesColumnName))
                    accessors.Remove(accessors.First(context.MatchesColumnNameAlt));

                accessors.Add(new ScalarAccessorMapping { UseIsNullColumn = true, IsStorageMapped = true, Type = rootType.Properties.First(context.MatchesPropertyName).Type, AccessorPath = i.Name, IsNavigation = true, RelationshipName = AssociationSet.Name, TargetRoleName = AssociationSet.EndProperties[0].Name, ColumnName = i.ColumnName, IsExternalKey = true });
                return;
            }

            if (targetIsSingle || (targetMultiplicity == "*" && firstMultiplicity == "0..1") || (targetMultiplicity == "1" && firstMultiplicity == "0..1") || (targetMultiplicity == "*" && firstMultiplicity == "1"))
            {
                if (targetIsSingle)
                {
                    rootType = context.relationshipEnd.EntityType;
                    while (rootType.BaseType != null)
                        rootType = rootType.BaseType;
                }

                // Same single removal as in the navigation-free branch, before the
                // navigation-based accessor is added.
                if (accessors.Any(context.MatchesColumnNameSecond))
                    accessors.Remove(accessors.First(context.MatchesColumnNameThird));

                accessors.Add(new ScalarAccessorMapping { UseIsNullColumn = true, IsStorageMapped = true, Type = rootType.Properties.First(context.MatchesPropertyNameAlt).Type, AccessorPath = navigationProperty.Name + "." + i.Name, ColumnName = i.ColumnName, IsExternalKey = true });
                return;
            }

            // Remaining pairings, such as one to one: the key is sought on the first end's root
            // type, then on the second end's.
            var keyProperty = rootType.Properties.FirstOrDefault(context.MatchesPropertyNameSecond);
            if (keyProperty == null)
            {
                rootType = context.relationshipEnd.EntityType;
                while (rootType.BaseType != null)
                    rootType = rootType.BaseType;
                keyProperty = rootType.Properties.First(context.MatchesPropertyNameThird);
            }

            // Removal happens after the key lookup, so a failing First above leaves the list
            // unchanged.
            if (accessors.Any(context.MatchesColumnNameFourth))
                accessors.Remove(accessors.First(context.MatchesColumnNameFifth));

            accessors.Add(new ScalarAccessorMapping { UseIsNullColumn = true, IsStorageMapped = true, Type = keyProperty.Type, AccessorPath = navigationProperty.Name + "." + i.Name, ColumnName = i.ColumnName });
        }

        /// <summary>
        /// Cached as FirstEndRoleFilter. It compares the end's role with the first end property's
        /// name using ==.
        /// </summary>
        internal bool MatchesFirstEndRole(RelationshipEnd i)
        {
            return i.Role == AssociationSet.EndProperties[0].Name;
        }

        /// <summary>
        /// Cached as SecondEndRoleFilter; it is the same comparison against the second end
        /// property's name.
        /// </summary>
        internal bool MatchesSecondEndRole(RelationshipEnd i)
        {
            return i.Role == AssociationSet.EndProperties[1].Name;
        }

        /// <summary>
        /// Builds the second end's accessor the same way as AddFirstEndScalarAccessor does for the
        /// first, using its own name filter and a separate cached key predicate.
        /// </summary>
        internal void AddSecondEndScalarAccessor(ScalarPropertyMapping i)
        {
            PrimaryKeyNameFilter filter = new PrimaryKeyNameFilter();
            filter.scalarMapping = i;
            List<ScalarAccessorMapping> accessors = AssociationSet.EndProperties[1].ScalarAccessors;
            ScalarAccessorMapping accessor = new ScalarAccessorMapping() { IsStorageMapped = true };
            List<Property> properties = AssociationSet.EndProperties[1].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties;
            System.Type propertyType;
            if (!properties.Any(filter.MatchesKeyName))
            {
                Func<Property, bool> keyFilter = DelegateCache.PropertyFilter02;
                if (keyFilter == null)
                {
                    // Stored in a second static slot, kept apart from the first-end predicate, so
                    // each is built only once.
                    keyFilter = new Func<Property, bool>(DelegateCache.Instance.IsPrimaryKeyPropertyRef);
                    DelegateCache.PropertyFilter02 = keyFilter;
                }
                propertyType = properties.First(keyFilter).Type;
            }
            else
            {
                propertyType = properties.First(filter.MatchesKeyNameAlt).Type;
            }
            accessor.Type = propertyType;
            // Example: entity set Customers and a mapping named Id give the path "Customers.Id".
            accessor.AccessorPath = AssociationSet.EndProperties[1].ConceptualAssociationSetEnd.EntitySet.Name + "." + filter.scalarMapping.Name;
            accessor.ColumnName = filter.scalarMapping.ColumnName;
            accessors.Add(accessor);
        }
    }
}
