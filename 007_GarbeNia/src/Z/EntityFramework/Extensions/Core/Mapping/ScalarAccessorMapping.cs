using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// A column of a mapping fragment with the path of the entity member its value is read from
    /// (Address.City for a complex property, Customer.Id for a foreign key of an association).
    /// </summary>
    public class ScalarAccessorMapping
    {
        public string AccessorPath { get; set; }
        public string ColumnName { get; set; }
        public Type Type { get; set; }
        public object ConstantValue { get; set; }
        public bool IsIdentity { get; set; }
        public bool IsComputed { get; set; }
        public bool IsConcurrency { get; set; }
        public bool IsRowVersion { get; set; }

        /// <summary>The column holds the key of an association end.</summary>
        public bool IsAssociationKey { get; set; }

        /// <summary>The column is the foreign key of an independent association.</summary>
        public bool IsExternalKey { get; set; }

        /// <summary>The value is stored in the column (false for a condition column).</summary>
        public bool IsStorageMapped { get; set; }

        /// <summary>The column is a condition tested with IS NULL.</summary>
        public bool UseIsNullColumn { get; set; }

        public string AssociationName { get; set; }
        public string AssociationEndName { get; set; }
        public string FromProperty { get; set; }
        public string Marker { get; set; }

        /// <summary>Sets the value at AccessorPath on the entity, converted to the member's type.</summary>
        public void SetValue(object entity, object value)
        {
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var names = AccessorPath.Split('.');
            var target = entity;

            for (var i = 0; i < names.Length - 1 && target != null; i++)
            {
                target = target.GetType().GetProperty(names[i], flags)?.GetValue(target, null);
            }

            var property = target?.GetType().GetProperty(names[names.Length - 1], flags);
            if (property != null)
            {
                property.SetValue(target, ObjectExtensions.ConvertToType(value, property.PropertyType), null);
            }
        }
    }
}
