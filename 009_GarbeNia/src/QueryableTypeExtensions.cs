/*
 * Filters a typed query down to an entity type chosen at runtime, by invoking Queryable.OfType
 * through reflection, and can wrap the filtered result as an ObjectQuery.
 */
using System;
using System.Data.Objects;
using System.Linq;
using System.Reflection;

internal static class QueryableTypeExtensions
{
    public static IQueryable OfTypeQuery<T0, T1>(this IQueryable<T0> query, T1 type) where T1 : Type
    {

        // stronglytype
        MethodInfo methodInfo = typeof(Queryable)
                                    .GetMethod("OfType")
                                    .MakeGenericMethod(type);
        // execute
        return (IQueryable)methodInfo.Invoke(null, new[] { query });
    }

    /// <summary>
    /// Applies the OfType filter first, then converts the untyped result.
    /// </summary>
    public static ObjectQuery ToObjectQuery<T0, T1>(this IQueryable<T0> query, T1 type) where T1 : Type
    {
        return EntityExtensions.AsObjectQuery(query.OfTypeQuery(type));
    }
}
