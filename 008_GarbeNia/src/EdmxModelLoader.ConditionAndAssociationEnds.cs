internal partial class EdmxModelLoader {
    private sealed partial class FragmentScope {
        /// <summary>
        /// Appends a storage-mapped accessor to the fragment's scalar accessors that carries the
        /// condition's value as a constant. The accessor path and the column name are both the
        /// condition's column name, and its type is always string, whatever the column holds.
        /// </summary>
        internal void AddConditionAccessor(Z.EntityFramework.Extensions.Core.Mapping.ConditionPropertyMapping condition) {
            mappingFragment.ScalarAccessors.Add(new Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping(){IsStorageMapped = true, Type = typeof(string), AccessorPath = condition.ColumnName, ConstantValue = condition.Value, ColumnName = condition.ColumnName});
        }
    }
    private sealed partial class AssociationMappingContext {
        /// <summary>
        /// The accessor and role methods below read EndProperties[0] and EndProperties[1] of this
        /// set, so it must be assigned first and must have at least two ends.
        /// </summary>
        public Z.EntityFramework.Extensions.Core.Mapping.AssociationSetMapping AssociationSet;
        public System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd, bool> FirstEndFilter2;
        public System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd, bool> SecondEndFilter2;
        /// <summary>
        /// Predicates over relationship ends. MatchesFirstRole and MatchesSecondRole have this same
        /// signature.
        /// </summary>
        public System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd, bool> FirstEndFilter;
        public System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd, bool> SecondEndFilter;
        public AssociationMappingContext() {
        }
        /// <summary>
        /// Records one scalar property mapping as an accessor on the first association end. The
        /// accessor's CLR type comes from a property of that end's entity type. The property is
        /// chosen by name through ScalarKeyMatcher when one matches, and otherwise falls back to a
        /// key property.
        /// </summary>
        internal void AddFirstEndAccessor(Z.EntityFramework.Extensions.Core.Mapping.ScalarPropertyMapping mapping) {
            EdmxModelLoader.ScalarKeyMatcher matcher = new EdmxModelLoader.ScalarKeyMatcher();
            matcher.ScalarMapping = mapping;
            System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping> accessors = AssociationSet.EndProperties[0].ScalarAccessors;
            Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping accessor = new Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping(){IsStorageMapped = true};
            Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping typedAccessor = accessor;
            System.Type keyType;
            // The ternary makes this branch run only when no property of the first end's entity
            // type satisfies MatchesPrimaryKeyName.
            if ((!System.Linq.Enumerable.Any<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property>((System.Collections.Generic.IEnumerable<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property>)AssociationSet.EndProperties[0].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties, new System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool>(matcher.MatchesPrimaryKeyName)) ? 0 : 1) == 0) {
                System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property> properties = AssociationSet.EndProperties[0].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties;
                // The fallback key predicate sits in a static field. It is created on the first
                // call that finds it null and is reused on every later call.
                System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool> keyFilter = EdmxModelLoader.DelegateCache.PropertyKeyFilter;
                if ((keyFilter == null ? 0 : 1) == 0) {
                    keyFilter = new System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool>(EdmxModelLoader.DelegateCache.Instance.IsKeyProperty);
                    EdmxModelLoader.DelegateCache.PropertyKeyFilter = keyFilter;
                }
                // First throws InvalidOperationException if the entity type has no property that
                // passes the key filter.
                keyType = System.Linq.Enumerable.First<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property>((System.Collections.Generic.IEnumerable<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property>)properties, keyFilter).Type;
            } else {
                // This branch selects with MatchesPrimaryKeyNameSecond rather than the predicate
                // tested above. First throws if no property satisfies it.
                keyType = System.Linq.Enumerable.First<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property>((System.Collections.Generic.IEnumerable<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property>)AssociationSet.EndProperties[0].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties, new System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool>(matcher.MatchesPrimaryKeyNameSecond)).Type;
            }
            // typedAccessor and accessor refer to the same object, so this sets the type on the
            // accessor that gets added.
            typedAccessor.Type = keyType;
            // The path is the entity set name and the mapping name joined by a dot. For example,
            // set "Orders" and mapping "CustomerId" give "Orders.CustomerId".
            accessor.AccessorPath = AssociationSet.EndProperties[0].ConceptualAssociationSetEnd.EntitySet.Name + "." + matcher.ScalarMapping.Name;
            accessor.ColumnName = matcher.ScalarMapping.ColumnName;
            // Each call appends a new entry with no duplicate check, so mapping the same property
            // twice yields two accessors.
            accessors.Add(accessor);
        }
        /// <summary>
        /// True when the end's Role is exactly equal to the name of the first association end.
        /// </summary>
        internal bool MatchesFirstRole(Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd end) {
            return end.Role == AssociationSet.EndProperties[0].Name;
        }
        /// <summary>
        /// Same test against the second end's name.
        /// </summary>
        internal bool MatchesSecondRole(Z.EntityFramework.Extensions.Core.SchemaObjectModel.RelationshipEnd end) {
            return end.Role == AssociationSet.EndProperties[1].Name;
        }
        /// <summary>
        /// Mirrors AddFirstEndAccessor for the second association end. It uses
        /// PrimaryKeyNameMatcher's predicates and a separately cached key filter, and it writes
        /// into EndProperties[1].
        /// </summary>
        internal void AddSecondEndAccessor(Z.EntityFramework.Extensions.Core.Mapping.ScalarPropertyMapping mapping) {
            EdmxModelLoader.PrimaryKeyNameMatcher matcher = new EdmxModelLoader.PrimaryKeyNameMatcher();
            matcher.ScalarMapping = mapping;
            System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping> accessors = AssociationSet.EndProperties[1].ScalarAccessors;
            Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping accessor = new Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping(){IsStorageMapped = true};
            Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping typedAccessor = accessor;
            System.Type keyType;
            // Enters the fallback only when no property of the second end's entity type satisfies
            // MatchesPrimaryKeyNameOwn.
            if ((!System.Linq.Enumerable.Any<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property>((System.Collections.Generic.IEnumerable<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property>)AssociationSet.EndProperties[1].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties, new System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool>(matcher.MatchesPrimaryKeyNameOwn)) ? 0 : 1) == 0) {
                System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property> properties = AssociationSet.EndProperties[1].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties;
                // This cache field is separate from the first end's, and it holds
                // IsPrimaryKeyProperty rather than IsKeyProperty.
                System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool> keyFilter = EdmxModelLoader.DelegateCache.PropertyKeyFilterSecond;
                if ((keyFilter == null ? 0 : 1) == 0) {
                    keyFilter = new System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool>(EdmxModelLoader.DelegateCache.Instance.IsPrimaryKeyProperty);
                    EdmxModelLoader.DelegateCache.PropertyKeyFilterSecond = keyFilter;
                }
                // Throws if no property passes IsPrimaryKeyProperty.
                keyType = System.Linq.Enumerable.First<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property>((System.Collections.Generic.IEnumerable<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property>)properties, keyFilter).Type;
            } else {
                // Selects with MatchesPrimaryKeyNameOwnSecond, which differs from the predicate
                // tested above. First throws when nothing matches.
                keyType = System.Linq.Enumerable.First<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property>((System.Collections.Generic.IEnumerable<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property>)AssociationSet.EndProperties[1].ConceptualAssociationSetEnd.EntitySet.EntityType.Properties, new System.Func<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Property, bool>(matcher.MatchesPrimaryKeyNameOwnSecond)).Type;
            }
            typedAccessor.Type = keyType;
            // Built the same way as the first end's path, using the second end's entity set name.
            accessor.AccessorPath = AssociationSet.EndProperties[1].ConceptualAssociationSetEnd.EntitySet.Name + "." + matcher.ScalarMapping.Name;
            accessor.ColumnName = matcher.ScalarMapping.ColumnName;
            // Like the first end, each call appends a new entry to the second end's accessor list.
            accessors.Add(accessor);
        }
    }
}
