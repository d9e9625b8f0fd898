/*
 * Narrows a query to a type chosen at runtime by invoking Queryable.OfType through reflection,
 * then passes the result to InterceptionContextFactory to get an ObjectQuery.
 */
using System;
using System.Linq;
using System.Data.Entity.Core.Objects;

internal static class QueryExtensions
{
	public static IQueryable FilterByType<TSource, TType>(this IQueryable<TSource> queryable, TType type) where TType : Type
	{
		// Queryable declares a single OfType method, so lookup by name alone finds it.
		var methodInfo = typeof(Queryable).GetMethod("OfType").MakeGenericMethod(type);
		return (IQueryable)methodInfo.Invoke(null, new[] { queryable });
	}

	public static ObjectQuery ToObjectQuery<TSource, TType>(this IQueryable<TSource> queryable, TType type) where TType : Type
	{
		return InterceptionContextFactory.GetObjectQuery(queryable.FilterByType(type));
	}
}
