using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using GarbeNia;
using Z.EntityFramework.Plus;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// What the bulk operations read from a property of the model: its column, its key and
    /// foreign key roles, how its value is generated and converted, and how to read and write it on
    /// an entity. A property of a type owned in its owner's table is reached through the ownership
    /// navigations, which Properties lists from the owner down.
    /// </summary>
    internal class PropertyZInfo
    {
        public PropertyZInfo(IProperty property)
        {
            InnerProperty = property;

            var chain = new List<PropertyZInfo> { this };
            Properties = chain;
            OwnershipPath = new List<INavigation>();

            for (var type = property.DeclaringType as IEntityType; type != null && type.IsOwned(); type = type.FindOwnership()?.PrincipalEntityType)
            {
                var ownership = type.FindOwnership();

                if (ownership?.PrincipalToDependent == null)
                {
                    break;
                }

                OwnershipPath.Insert(0, ownership.PrincipalToDependent);
            }

            var foreignKey = property.GetContainingForeignKeys().FirstOrDefault(x => !x.IsOwnership);
            ForeignKey = foreignKey;
            IsNavigationKey = foreignKey?.DependentToPrincipal != null;
            IsRequired = foreignKey != null && foreignKey.IsRequired;
        }

        public IProperty InnerProperty { get; }

        /// <summary>The owned navigations from the root entity to the type that declares the property.</summary>
        internal List<INavigation> OwnershipPath { get; }

        /// <summary>The foreign key the property is part of, when it is not an ownership.</summary>
        internal IForeignKey ForeignKey { get; }

        /// <summary>The parts of a property reached through other properties; one part for a plain property.</summary>
        internal IReadOnlyList<PropertyZInfo> Properties { get; }

        internal EntityTypeZInfo DeclaringEntityType => ((IEntityType)InnerProperty.DeclaringType).ToZInfo();

        internal bool IsShadowProperty => InnerProperty.IsShadowProperty();

        internal bool IsKey => InnerProperty.IsKey();

        internal bool IsForeignKey => InnerProperty.IsForeignKey();

        /// <summary>A foreign key that references its own entity type.</summary>
        internal bool IsForeignKeyToSelf => ForeignKey != null && ForeignKey.PrincipalEntityType == ForeignKey.DeclaringEntityType;

        internal bool IsNullable => InnerProperty.IsNullable;

        /// <summary>The value can be null neither in the column nor in the CLR type.</summary>
        internal bool IsRequierdSmallCheck => !InnerProperty.IsNullable;

        /// <summary>The property is a foreign key of a required relationship.</summary>
        internal bool IsRequired { get; }

        /// <summary>The property is a foreign key of a relationship with a navigation to its principal.</summary>
        internal bool IsNavigationKey { get; }

        internal bool IsConcurrencyToken => InnerProperty.IsConcurrencyToken;

        internal string ComputedColumnSql => InnerProperty.GetComputedColumnSql();

        /// <summary>The database computes the value on every save.</summary>
        internal bool IsComputed => ComputedColumnSql != null || InnerProperty.ValueGenerated == ValueGenerated.OnAddOrUpdate;

        /// <summary>
        /// The CLR member cannot be written (a getter-only property without a backing field); null
        /// for a shadow property, which has no CLR member.
        /// </summary>
        internal bool? IsReadOnly => IsShadowProperty ? null : InnerProperty.FieldInfo == null && (InnerProperty.PropertyInfo == null || !InnerProperty.PropertyInfo.CanWrite);

        internal PropertySaveBehavior BeforeSaveBehavior => InnerProperty.GetBeforeSaveBehavior();

        internal Type ClrType => InnerProperty.ClrType;

        internal PropertyInfo PropertyInfo => InnerProperty.PropertyInfo;

        /// <summary>
        /// The converter the key's values pass through on the way to the database, if any; such a
        /// key is compared value by value rather than with a list Contains.
        /// </summary>
        internal Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter Lookup => InnerProperty.GetValueConverter();

        /// <summary>The CLR type, with Nullable&lt;T&gt; unwrapped to T.</summary>
        internal Type ClrTypeWithoutNullable => Nullable.GetUnderlyingType(ClrType) ?? ClrType;



        /// <summary>The column of the property's own table.</summary>
        internal string ColumnName => InnerProperty.GetColumnName();

        /// <summary>The property is a column holding JSON (an owned type mapped to JSON).</summary>
        internal bool IsJson => JsonEntityType != null;

        /// <summary>The owned type the property's JSON column holds.</summary>
        internal IEntityType JsonEntityType => (InnerProperty.DeclaringType as IEntityType)?.IsMappedToJson() == true ? (IEntityType)InnerProperty.DeclaringType : null;

        /// <summary>The column is declared on the entity's own table, not on a base table (TPT).</summary>
        internal bool IsFromEntityColumn => InnerProperty.DeclaringType.GetTableName() != null;

        /// <summary>Options of a property: sent only when changed, read from the change tracker, used on delete.</summary>
        internal bool IsOnlyOnChanges => false;

        internal bool UseEntityEntryValue => false;

        internal bool UseOnDelete => false;

        internal bool ShouldExcludeOnUpdateInsert => InnerProperty.GetBeforeSaveBehavior() == PropertySaveBehavior.Ignore && InnerProperty.GetAfterSaveBehavior() == PropertySaveBehavior.Ignore;

        /// <summary>Whether the foreign key is left out of key and update handling; null when not set.</summary>
        internal bool? SkipKeyOrSkipUpdate => IsForeignKey ? false : null;

        /// <summary>The column under the table of an entity type.</summary>
        internal string GetColumnName(EntityTypeZInfo entityType)
        {
            var table = StoreObjectIdentifier.Create(entityType.RealEntityType.InnerEntityType, StoreObjectType.Table);
            return (table.HasValue ? InnerProperty.GetColumnName(table.Value) : null) ?? InnerProperty.GetColumnName();
        }

        /// <summary>The path of the property from the root entity, owned navigations included ("Address.City").</summary>
        internal string GetFlatternHierarchyPath(IEntityType entityType)
        {
            return string.Join(".", OwnershipPath.Select(x => x.Name).Concat(new[] { InnerProperty.Name }));
        }

        /// <summary>The object declaring the property, following the owned navigations from the entity.</summary>
        private object GetOwner(object entity)
        {
            foreach (var navigation in OwnershipPath)
            {
                if (entity == null)
                {
                    return null;
                }

                entity = navigation.PropertyInfo != null ? navigation.PropertyInfo.GetValue(entity) : navigation.FieldInfo?.GetValue(entity);
            }

            return entity;
        }

        /// <summary>
        /// The property's value on the entity; null for a shadow property or a missing owned object.
        /// An item of another type (an anonymous object, an ExpandoObject) gives its member of the
        /// property's name.
        /// </summary>
        internal object GetClrValue(object entity)
        {
            if (IsShadowProperty)
            {
                return null;
            }

            if (entity != null && OwnershipPath.Count == 0 && !InnerProperty.DeclaringType.ClrType.IsInstanceOfType(entity))
            {
                return new PropertyAccessor(InnerProperty.Name).GetValue(entity);
            }

            var owner = GetOwner(entity);

            if (owner == null)
            {
                return null;
            }

            var member = (MemberInfo)InnerProperty.PropertyInfo ?? InnerProperty.FieldInfo;
            return member is PropertyInfo propertyInfo ? propertyInfo.GetValue(owner) : ((FieldInfo)member).GetValue(owner);
        }

        /// <summary>Writes a value read back from the database onto the entity.</summary>
        internal void SetValue(EntityDataReader reader, object entity, object value, string name)
        {
            if (OwnershipPath.Count > 0)
            {
                reader.GetOrAddNamedValue(name).SetValue(entity, value);
                return;
            }

            var member = (MemberInfo)InnerProperty.PropertyInfo ?? InnerProperty.FieldInfo;

            if (member == null)
            {
                return;
            }

            if (value == DBNull.Value)
            {
                value = null;
            }

            var type = Nullable.GetUnderlyingType(ClrType) ?? ClrType;

            if (value != null && !type.IsInstanceOfType(value))
            {
                value = type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type);
            }

            if (member is PropertyInfo propertyInfo && propertyInfo.CanWrite)
            {
                propertyInfo.SetValue(entity, value);
            }
            else
            {
                (InnerProperty.FieldInfo ?? (FieldInfo)member).SetValue(entity, value);
            }
        }

        /// <summary>The value is unset: null, or the CLR default (the key sentinel EF Core also uses).</summary>
        internal bool IsValueUnset(object entity)
        {
            var value = GetClrValue(entity);
            return value == null || value.Equals(InnerProperty.Sentinel) || (ClrType.IsValueType && value.Equals(Activator.CreateInstance(ClrType)));
        }

        /// <summary>A value to use when none is set and null is not allowed: the CLR default.</summary>
        internal object GetDefaultValue(EntityTypeZInfo entityType)
        {
            return ClrType.IsValueType ? Activator.CreateInstance(ClrType) : ClrType == typeof(string) ? "" : null;
        }

        /// <summary>The principal this foreign key references, read through the navigation, and the principal's key property.</summary>
        internal (object, PropertyZInfo) GetPrincipalEntityAndKey(object entity)
        {
            var principal = GetPrincipalEntity(entity);
            return (principal, PrincipalKeyProperty);
        }

        /// <summary>The principal entity the navigation of this foreign key points to.</summary>
        internal object GetPrincipalEntity(object entity)
        {
            var navigation = ForeignKey?.DependentToPrincipal;

            if (navigation == null || entity == null)
            {
                return null;
            }

            var owner = GetOwner(entity);
            return owner == null ? null : navigation.PropertyInfo != null ? navigation.PropertyInfo.GetValue(owner) : navigation.FieldInfo?.GetValue(owner);
        }

        /// <summary>Sets the principal key this foreign key references on the principal entity.</summary>
        internal void SetPrincipalKey(object principal, object value, string name)
        {
            var principalProperty = PrincipalKeyProperty;

            if (principalProperty != this)
            {
                principalProperty.SetValue(null, principal, value, name);
            }
        }

        /// <summary>The principal key property this foreign key property references; the property itself otherwise.</summary>
        internal PropertyZInfo PrincipalKeyProperty => ForeignKey == null ? this : ForeignKey.PrincipalKey.Properties[ForeignKey.Properties.ToList().IndexOf(InnerProperty)].ToZInfo();

        /// <summary>The database generates the principal key.</summary>
        internal bool IsValueGenerated => InnerProperty.ValueGenerated != ValueGenerated.Never;

        /// <summary>The owned type the property belongs to, and its ownership.</summary>
        internal IEntityType OwnedEntityType => (IEntityType)InnerProperty.DeclaringType;

        internal IForeignKey Ownership => OwnedEntityType.FindOwnership();

        /// <summary>The property is declared on an owned type, one level or more below the entity.</summary>
        internal bool IsOnOwnedType => OwnershipPath.Count > 0;

        internal bool IsNestedOwned => OwnershipPath.Count > 1;

        /// <summary>
        /// The value is generated on the client when the entity has none, by a generator that makes
        /// final values (a Guid key, for example), not temporary ones the database replaces.
        /// </summary>
        internal bool HasValueConverter(ref ValueGenerationManager valueGenerationManager, BulkOperation bulkOperation, IEntityType entityType)
        {
            if (InnerProperty.ValueGenerated == ValueGenerated.Never)
            {
                return false;
            }

            var context = bulkOperation.OriginalContext;

            if (context == null)
            {
                return false;
            }

            valueGenerationManager ??= context.GetValueGenerationManager();

            var selector = context.GetService<IValueGeneratorSelector>();
            return selector.TrySelect(InnerProperty, entityType, out var generator) && generator != null && !generator.GeneratesTemporaryValues;
        }

        /// <summary>The value as the provider stores it, through the property's value converter.</summary>
        internal object ConvertValueToProvider(DbContext context, BulkOperation bulkOperation, object value)
        {
            var converter = InnerProperty.GetValueConverter() ?? InnerProperty.GetTypeMapping().Converter;
            return converter == null || value == null || value == DBNull.Value ? value : converter.ConvertToProvider(value);
        }

        /// <summary>
        /// The value as the model holds it: through the property's value converter, else changed
        /// to the property's type when the provider returns another one (SQLite gives every
        /// integer as a long).
        /// </summary>
        internal object ConvertValueFromProvider(DbContext context, BulkOperation bulkOperation, object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return value;
            }

            var converter = InnerProperty.GetValueConverter() ?? InnerProperty.GetTypeMapping().Converter;
            if (converter != null)
            {
                return converter.ConvertFromProvider(value);
            }

            return value is IConvertible && !ClrTypeWithoutNullable.IsInstanceOfType(value) && typeof(IConvertible).IsAssignableFrom(ClrTypeWithoutNullable) && !ClrTypeWithoutNullable.IsEnum
                ? Convert.ChangeType(value, ClrTypeWithoutNullable, System.Globalization.CultureInfo.InvariantCulture)
                : value;
        }

        /// <summary>A SQL Server hierarchyid from its text, through the HierarchyId type the model uses.</summary>
        internal static object CreateHierarchyId(object value, Type type)
        {
            return value == null || value == DBNull.Value ? value : type.GetMethod("Parse", new[] { typeof(string) }).Invoke(null, new object[] { value.ToString() });
        }

        /// <summary>The text of a hierarchyid.</summary>
        internal static object HierarchyIdGetLabel(object value, Type type)
        {
            return value == null || value == DBNull.Value ? value : value.ToString();
        }
    }
}
