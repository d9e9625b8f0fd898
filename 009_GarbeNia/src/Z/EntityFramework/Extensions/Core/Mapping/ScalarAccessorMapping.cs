using System;
using System.Reflection;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// One column of a mapping fragment, resolved: the member path on the entity ("Id", "Address.City",
    /// or "Set.Key" for an association end), its column, its CLR type and the flags the bulk operation
    /// reads. Built by the model loader, never read from XML.
    /// </summary>
    public class ScalarAccessorMapping
    {
        public string AccessorPath { get; set; }

        public string ColumnName { get; set; }

        public Type Type { get; set; }

        public bool IsStorageMapped { get; set; }

        public bool IsComputed { get; set; }

        public bool IsIdentity { get; set; }

        public bool IsPartOfConcurrency { get; set; }

        public bool IsExternalKey { get; set; }

        /// <summary>The value of a condition column (TPH discriminator), or null.</summary>
        public string ConstantValue { get; set; }

        /// <summary>A null source value leaves the stored value unchanged (update if not null).</summary>
        public bool UseIsNullColumn { get; set; }

        /// <summary>
        /// The column holds the key of a related entity through an independent association: its
        /// value is read from the relationship (RelationshipName, TargetRoleName), not a property.
        /// </summary>
        public bool IsNavigation { get; set; }

        public string RelationshipName { get; set; }

        public string TargetRoleName { get; set; }

        private MemberAccessor accessor;

        private MemberAccessor Accessor
        {
            get { return accessor ?? (accessor = new MemberAccessor(AccessorPath)); }
        }

        /// <summary>Whether the entity's type has the first member of the accessor path.</summary>
        public bool HasMember(object entity)
        {
            var name = AccessorPath.Split('.')[0];
            var type = entity.GetType();
            return type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null
                   || type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;
        }

        public object GetValue(object entity)
        {
            return Accessor.GetValue(entity);
        }

        public void SetValue(object entity, object value)
        {
            Accessor.SetValue(entity, value);
        }
    }
}
