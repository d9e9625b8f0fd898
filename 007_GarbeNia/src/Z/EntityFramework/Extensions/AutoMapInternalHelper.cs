using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Z.EntityFramework.Extensions
{
    /// <summary>Builds the automatic mapping of an entity type that gives Column attributes priority.</summary>
    internal static class AutoMapInternalHelper
    {
        /// <summary>
        /// x => new object[] { x.A, x.B, ... } over the properties of T that carry a Column
        /// attribute; for the output, only those whose value the database generates.
        /// </summary>
        internal static Expression<Func<T, object>> BuildAutoMapExpression<T>(bool isOutput)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.GetCustomAttribute<ColumnAttribute>() != null)
                .Where(x => !isOutput || (x.GetCustomAttribute<DatabaseGeneratedAttribute>() != null && x.GetCustomAttribute<DatabaseGeneratedAttribute>().DatabaseGeneratedOption != DatabaseGeneratedOption.None));

            var members = properties.Select(x => (Expression)Expression.Convert(Expression.Property(parameter, x), typeof(object)));
            return Expression.Lambda<Func<T, object>>(Expression.NewArrayInit(typeof(object), members), parameter);
        }
    }
}
