using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// The library's views of EF Core metadata (built once per entity type, property and model)
    /// and the name of a query parameter.
    /// </summary>
    public static class PublicExtensions
    {
        private static readonly ConditionalWeakTable<IReadOnlyEntityType, EntityTypeZInfo> EntityTypeZInfos = new();

        private static readonly ConditionalWeakTable<IReadOnlyPropertyBase, PropertyZInfo> PropertyZInfos = new();

        private static readonly ConditionalWeakTable<IModel, ModelZInfo> ModelZInfos = new();

        public static EntityTypeZInfo ToZInfo(this IEntityType entityType)
        {
            return EntityTypeZInfos.GetValue(entityType, x => new EntityTypeZInfo((IEntityType)x));
        }

        internal static PropertyZInfo ToZInfo(this IProperty property)
        {
            return PropertyZInfos.GetValue(property, x => new PropertyZInfo((IProperty)x));
        }

        public static ModelZInfo ToZInfo(this IModel model)
        {
            return ModelZInfos.GetValue(model, x => new ModelZInfo(x));
        }

        /// <summary>
        /// The name the parameter has in the generated SQL, without its prefix ("@p0" gives "p0").
        /// EF Core keeps that name on its type-mapped parameter; others only have the invariant name.
        /// </summary>
        public static string GetParameterName(this IRelationalParameter parameter)
        {
            var name = parameter.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(parameter) as string ?? parameter.InvariantName;
            return name.TrimStart('@', ':', '?');
        }
    }
}
