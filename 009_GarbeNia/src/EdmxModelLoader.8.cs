using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal partial class EdmxModelLoader
{
    private sealed partial class AssociationMappingState
    {
        public AssociationSetMapping AssociationSet;
        public Func<RelationshipEnd, bool> FirstEndRoleFilter;
        public Func<RelationshipEnd, bool> SecondEndRoleFilter;
        public Func<RelationshipEnd, bool> FirstEndLookupFilter;
        public Func<RelationshipEnd, bool> SecondEndLookupFilter;

        public AssociationMappingState()
        {
        }

        /// <summary>
        /// Adds an accessor for a key column of the first end, typed from that end's entity
        /// properties. It assumes EndProperties has at least one element.
        /// </summary>
        internal void AddFirstEndScalarAccessor(ScalarPropertyMapping i)
        {
            PrimaryKeyFilter filter = new PrimaryKeyFilter();
            filter.scalarMapping = i;
            List<ScalarAccessorMapping> accessors = AssociationSet.EndProperties[0].ScalarAccessors;
            ScalarAccessorMapping accessor = new ScalarAccessorMapping() { IsStorageMapped = true };
            List<Property> properties = AssociationSet.EndProperties[0].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties;
            System.Type propertyType;
            // When no property matches the mapping's name, the type falls back to the first key
            // property. First throws InvalidOperationException if the entity type has no such
            // property.
            if (!properties.Any(filter.MatchesPrimaryKeyName))
            {
                // The predicate is built once and kept in a static field so later calls reuse it.
                // Two callers racing here would each store an equivalent delegate.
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
            // Entity set "Orders" and mapping name "CustomerId" give the path "Orders.CustomerId".
            accessor.AccessorPath = AssociationSet.EndProperties[0].ConceptualAssociationSetEnd.EntitySet.Name + "." + filter.scalarMapping.Name;
            accessor.ColumnName = filter.scalarMapping.ColumnName;
            accessors.Add(accessor);
        }

        internal bool MatchesFirstEndRole(RelationshipEnd i)
        {
            // The string == here is an ordinal, case-sensitive comparison, so role names must
            // match exactly.
            return i.Role == AssociationSet.EndProperties[0].Name;
        }

        internal bool MatchesSecondEndRole(RelationshipEnd i)
        {
            return i.Role == AssociationSet.EndProperties[1].Name;
        }

        /// <summary>
        /// Mirrors AddFirstEndScalarAccessor for EndProperties[1], using the name filter and the
        /// cached key predicate.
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
            accessor.AccessorPath = AssociationSet.EndProperties[1].ConceptualAssociationSetEnd.EntitySet.Name + "." + filter.scalarMapping.Name;
            accessor.ColumnName = filter.scalarMapping.ColumnName;
            accessors.Add(accessor);
        }
    }
}
