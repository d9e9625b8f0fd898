internal partial class EdmxModelLoader
{
    private sealed partial class AssociationMappingState
    {
        /// <summary>
        /// True when the given end's Role equals the Name of the first entry in
        /// AssociationSet.EndProperties. The string compare is ordinal and case-sensitive. The
        /// index 0 lookup assumes at least one end property exists; an empty collection throws
        /// instead of returning false.
        /// </summary>
        internal bool IsFirstEndRole(Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd i)
        {
            return i.Role == this.AssociationSet.EndProperties[0].Name;
        }

        /// <summary>
        /// Same role test against the second entry of AssociationSet.EndProperties, so it needs at
        /// least two end properties. Together with IsFirstEndRole it tells which side of the
        /// association set a relationship end stands for.
        /// </summary>
        internal bool IsSecondEndRole(Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd i)
        {
            return i.Role == this.AssociationSet.EndProperties[1].Name;
        }
    }

    /// <summary>
    /// Holds one scalar property mapping so its method can be passed as a predicate when searching
    /// a list of entity properties.
    /// </summary>
    private sealed class PrimaryKeyFilter
    {
        public Z.EntityFramework.Extensions.Core.Mapping.ScalarPropertyMapping scalarMapping;

        /// <summary>
        /// Passes only key properties whose Name equals scalarMapping.Name exactly (ordinal,
        /// case-sensitive). A non-key property with the same name is rejected. A key property named
        /// "Id" does not match a mapping named "ID".
        /// </summary>
        internal bool MatchesPrimaryKeyName(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            return i.IsPrimaryKey && i.Name == this.scalarMapping.Name;
        }

        /// <summary>
        /// Applies the same key-and-name test against the captured scalarMapping.
        /// </summary>
        internal bool MatchesPrimaryKeyNameAlt(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            return i.IsPrimaryKey && i.Name == this.scalarMapping.Name;
        }
    }

    /// <summary>
    /// Carries a relationship, one of its ends and a scalar mapping together, so a
    /// navigation-property search and key-property searches can share the same captured values.
    /// </summary>
    private sealed class FirstEndContext
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship;
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd relationshipEnd;
        public Z.EntityFramework.Extensions.Core.Mapping.ScalarPropertyMapping scalarMapping;

        /// <summary>
        /// Matches a navigation property whose Relationship text ends with "." plus the
        /// relationship name, and whose ToRole is this end's role. For a relationship named
        /// "OrderCustomer", "Model.OrderCustomer" matches. "Model.XOrderCustomer" and a bare
        /// "OrderCustomer" do not, because the dot is part of the suffix.
        /// </summary>
        internal bool MatchesNavigationTarget(Z.EntityFramework.Extensions.Core.SchemaObjectModel.NavigationProperty i)
        {
            return i.Relationship.EndsWith("." + this.relationship.Name, System.StringComparison.InvariantCulture) && i.ToRole == this.relationshipEnd.Role;
        }

        /// <summary>
        /// Key-and-name test. The scalar mapping's Name is compared to the property Name, not its
        /// column.
        /// </summary>
        internal bool MatchesScalarPropertyName(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            return i.IsPrimaryKey && i.Name == this.scalarMapping.Name;
        }

        internal bool MatchesScalarPropertyNameAlt(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            return i.IsPrimaryKey && i.Name == this.scalarMapping.Name;
        }

        internal bool MatchesScalarPropertyNameSecond(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            return i.IsPrimaryKey && i.Name == this.scalarMapping.Name;
        }

        internal bool MatchesScalarPropertyNameThird(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            return i.IsPrimaryKey && i.Name == this.scalarMapping.Name;
        }
    }

    private sealed class PrimaryKeyNameFilter
    {
        public Z.EntityFramework.Extensions.Core.Mapping.ScalarPropertyMapping scalarMapping;

        internal bool MatchesKeyName(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            return i.IsPrimaryKey && i.Name == this.scalarMapping.Name;
        }

        internal bool MatchesKeyNameAlt(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            return i.IsPrimaryKey && i.Name == this.scalarMapping.Name;
        }
    }

    /// <summary>
    /// Bundles a relationship, an end and a scalar mapping for matching navigation properties,
    /// storage accessors by column, and key properties by name.
    /// </summary>
    private sealed class ForeignKeyContext
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.Relationship relationship;
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd relationshipEnd;
        public Z.EntityFramework.Extensions.Core.Mapping.ScalarPropertyMapping scalarMapping;

        /// <summary>
        /// Same suffix-plus-role test as in FirstEndContext. The leading "." prevents a
        /// relationship name from matching the tail of a longer name.
        /// </summary>
        internal bool MatchesNavigation(Z.EntityFramework.Extensions.Core.SchemaObjectModel.NavigationProperty i)
        {
            return i.Relationship.EndsWith("." + this.relationship.Name, System.StringComparison.InvariantCulture) && i.ToRole == this.relationshipEnd.Role;
        }

        /// <summary>
        /// Matches accessors by ColumnName alone, compared ordinally. Two accessors on different
        /// paths but the same column both match, and two null column names also compare equal.
        /// </summary>
        internal bool MatchesColumnName(Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping i)
        {
            return i.ColumnName == this.scalarMapping.ColumnName;
        }

        internal bool MatchesColumnNameAlt(Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping i)
        {
            return i.ColumnName == this.scalarMapping.ColumnName;
        }

        /// <summary>
        /// Key-and-name test against scalarMapping.Name. Unlike the column tests above, it looks at
        /// model properties rather than storage accessors.
        /// </summary>
        internal bool MatchesPropertyName(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            return i.IsPrimaryKey && i.Name == this.scalarMapping.Name;
        }

        internal bool MatchesColumnNameSecond(Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping i)
        {
            return i.ColumnName == this.scalarMapping.ColumnName;
        }

        internal bool MatchesColumnNameThird(Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping i)
        {
            return i.ColumnName == this.scalarMapping.ColumnName;
        }

        internal bool MatchesPropertyNameAlt(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            return i.IsPrimaryKey && i.Name == this.scalarMapping.Name;
        }

        internal bool MatchesPropertyNameSecond(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            return i.IsPrimaryKey && i.Name == this.scalarMapping.Name;
        }

        internal bool MatchesPropertyNameThird(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property i)
        {
            return i.IsPrimaryKey && i.Name == this.scalarMapping.Name;
        }

        internal bool MatchesColumnNameFourth(Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping i)
        {
            return i.ColumnName == this.scalarMapping.ColumnName;
        }

        internal bool MatchesColumnNameFifth(Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping i)
        {
            return i.ColumnName == this.scalarMapping.ColumnName;
        }
    }

    /// <summary>
    /// Wraps an entity type so accessor lists from elsewhere can be checked against, and copied
    /// into, that type's mapping fragment.
    /// </summary>
    private sealed class ScalarAccessorState
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType entityType;

        /// <summary>
        /// Builds an AccessorPathFilter for the candidate and returns true when no accessor in the
        /// entity type's fragment has the same AccessorPath. Only the path decides; an existing
        /// accessor with the same path but another column still counts as present.
        /// </summary>
        internal bool IsAccessorMissing(Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping i)
        {
            var pathFilter = new EdmxModelLoader.AccessorPathFilter {
                accessor = i
            };
            return !this.entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Exists(new System.Predicate<Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping>(pathFilter.MatchesAccessorPath));
        }

        /// <summary>
        /// Appends a new accessor object copying Type, AccessorPath, ColumnName and IsComputed, and
        /// marks it storage-mapped. Any other settings of the source are not carried over. It does
        /// no presence check itself; IsAccessorMissing is the test for that.
        /// </summary>
        internal void AddAccessor(Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping i)
        {
            this.entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(new Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping {
                IsStorageMapped = true,
                Type = i.Type,
                AccessorPath = i.AccessorPath,
                ColumnName = i.ColumnName,
                IsComputed = i.IsComputed
            });
        }
    }

    /// <summary>
    /// Captures one accessor so an accessor list can be searched for an entry with the same
    /// AccessorPath.
    /// </summary>
    private sealed class AccessorPathFilter
    {
        public Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping accessor;

        internal bool MatchesAccessorPath(Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping i)
        {
            return i.AccessorPath == this.accessor.AccessorPath;
        }
    }

    /// <summary>
    /// Captures one accessor so an accessor list can be searched for an entry with the same
    /// ColumnName.
    /// </summary>
    private sealed class ScalarAccessorFilter
    {
        public Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping accessor;

        internal bool MatchesColumn(Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping i)
        {
            return i.ColumnName == this.accessor.ColumnName;
        }
    }

    private sealed class ComplexPropertyContext
    {
        public Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema schema;

        /// <summary>
        /// Lets a per-item delegate over complex property mappings forward each one, with the
        /// captured schema, to ResolveComplexProperty.
        /// </summary>
        internal void ApplyComplexMapping(Z.EntityFramework.Extensions.Core.Mapping.ComplexPropertyMapping i)
        {
            EdmxModelLoader.ResolveComplexProperty(this.schema, i);
        }
    }

    /// <summary>
    /// Carries the target mapping fragment, the complex mapping being expanded and the path prefix
    /// reached so far, so scalar and nested complex members can be turned into flat accessors.
    /// </summary>
    private sealed class ComplexPathBuilder
    {
        public Z.EntityFramework.Extensions.Core.Mapping.ComplexPropertyMapping complexMapping;
        public Z.EntityFramework.Extensions.Core.Mapping.MappingFragment mappingFragment;
        public string accessorPrefix;

        /// <summary>
        /// Looks the property up by name on the complex type and uses the enum's Type for enum
        /// properties so the accessor gets the underlying CLR type. It then adds a storage-mapped
        /// accessor whose path is the prefix joined directly to the name. With prefix "Address."
        /// and name "City" the path is "Address.City", so any separator must already be in
        /// accessorPrefix.
        /// </summary>
        internal void AddScalarAccessor(Z.EntityFramework.Extensions.Core.Mapping.ScalarPropertyMapping i)
        {
            Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property property = this.complexMapping.ComplexEntityType.Index_Properties_Name[i.Name];
            System.Type propertyType = property.IsEnum ? property.EnumType.Type : property.Type;
            this.mappingFragment.ScalarAccessors.Add(new Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping {
                IsStorageMapped = true,
                Type = propertyType,
                AccessorPath = this.accessorPrefix + i.Name,
                ColumnName = i.ColumnName
            });
        }

        /// <summary>
        /// Hands a nested complex property to BuildComplexPropertyPath with the same fragment and
        /// prefix, so its scalars land in the same fragment.
        /// </summary>
        internal void ApplyComplexProperty(Z.EntityFramework.Extensions.Core.Mapping.ComplexPropertyMapping i)
        {
            EdmxModelLoader.BuildComplexPropertyPath(this.mappingFragment, i, this.accessorPrefix);
        }
    }

    private sealed class InsertFunctionBinder
    {
        public string targetName;

        /// <summary>
        /// Exact ordinal match of a function's Name against the captured targetName.
        /// </summary>
        internal bool MatchesFunctionName(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Function i)
        {
            return i.Name == this.targetName;
        }
    }

    private sealed class UpdateFunctionBinder
    {
        public string aliasName;

        /// <summary>
        /// Exact ordinal match of a function's Name against the captured aliasName.
        /// </summary>
        internal bool MatchesFunctionAlias(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Function i)
        {
            return i.Name == this.aliasName;
        }
    }

    private sealed class DeleteFunctionBinder
    {
        public string keyName;

        /// <summary>
        /// Exact ordinal match of a function's Name against the captured keyName.
        /// </summary>
        internal bool MatchesFunctionKey(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Function i)
        {
            return i.Name == this.keyName;
        }
    }
}
