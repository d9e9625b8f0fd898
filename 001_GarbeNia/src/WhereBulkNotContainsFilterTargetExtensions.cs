using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;

/// <summary>
/// A static classes containing methods for query source for extending <see cref="IQueryable{T}"/> for Bulk Contains.
/// </summary>
public static class WhereBulkNotContainsFilterTargetExtensions
{
    /// <summary>
    /// Specifies which list to use for the Where Bulk Not Contains method.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TReturn"></typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="list">The list.</param>
    /// <returns></returns>
    public static List<TReturn> WhereBulkNotContainsFilterList<T, TReturn>(this IQueryable<T> query, IEnumerable<TReturn> list) where T : class
    { 
        // Items are kept only when no row in the query matches them on the entity's default keys,
        // and they stay in input order.
        return query.WhereNotContains(list);
    }

    /// <summary>
    /// Specifies which list to use for the Where Bulk Not Contains and the keyName used to compare the list.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TReturn"></typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="list">The list.</param>
    /// <param name="keyExpression">The key expression.</param>
    /// <returns></returns>
    public static List<TReturn> WhereBulkNotContainsFilterList<T, TReturn>(this IQueryable<T> query, IEnumerable<TReturn> list, Expression<Func<T, object>> keyExpression) where T : class
    {
        // Only the columns picked by the key expression are compared, so items that differ in
        // other properties still count as matched and are removed.
        return query.WhereNotContainsByKeyExpression(list, keyExpression);
    }

    /// <summary>
    /// Specifies which list to use for the Where Bulk Not Contains and the keyName used to compare the list.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TReturn"></typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="list">The list.</param>
    /// <param name="keyNames">The key names.</param>
    /// <returns></returns>
    public static List<TReturn> WhereBulkNotContainsFilterList<T, TReturn>(this IQueryable<T> query, IEnumerable<TReturn> list, List<string> keyNames) where T : class
    {
        // The list of names is forwarded as given, so a null or empty list does not fall back to
        // the default keys here, unlike the params overload.
        return query.WhereNotContainsByKeys(list, keyNames);
    }

    /// <summary>
    /// Specifies which list to use for the Where Bulk Not Contains and the keyName used to compare the list.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TReturn"></typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="list">The list.</param>
    /// <param name="keyNames">The key names.</param>
    /// <returns></returns>
    public static List<TReturn> WhereBulkNotContainsFilterList<T, TReturn>(this IQueryable<T> query, IEnumerable<TReturn> list, params string[] keyNames) where T : class
    {
        // A null or empty keyNames array falls back to the entity's default keys, so calling this
        // with no key names behaves like the single-list overload.
        if (keyNames != null && keyNames.Length > 0)
        {
            return query.WhereNotContainsByKeys(list, keyNames.ToList());
        }
        else
        {
            return query.WhereNotContains(list);
        }
    }
}
