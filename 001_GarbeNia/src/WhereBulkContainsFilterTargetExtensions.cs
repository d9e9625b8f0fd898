using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;

/// <summary>
/// A static classes containing methods for query source for extending <see cref="IQueryable{T}"/> for Bulk Contains.
/// </summary>
public static class WhereBulkContainsFilterTargetExtensions
{
    /// <summary>
    /// Specifies which list to use for the Where Bulk Contains method.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TReturn"></typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="list">The list.</param>
    /// <returns></returns>
    public static List<TReturn> WhereBulkContainsFilterList<T, TReturn>(this IQueryable<T> query, IEnumerable<TReturn> list) where T : class
    {
        // Matching uses the entity's default keys, because no key names or key expression are
        // passed on.
        return query.WhereContains(list);
    }

    /// <summary>
    /// Specifies which list to use for the Where Bulk Contains and the keyName used to compare the list.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TReturn"></typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="list">The list.</param>
    /// <param name="keyExpression">The key expression.</param>
    /// <returns></returns>
    public static List<TReturn> WhereBulkContainsFilterList<T, TReturn>(this IQueryable<T> query, IEnumerable<TReturn> list, Expression<Func<T, object>> keyExpression) where T : class
    {
        // The key expression decides which columns are compared; key names are not used on this
        // path.
        return query.WhereContainsByKeyExpression(list, keyExpression);
    }

    /// <summary>
    /// Specifies which list to use for the Where Bulk Contains and the keyName used to compare the list.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TReturn"></typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="list">The list.</param>
    /// <param name="keyNames">The key names.</param>
    /// <returns></returns>
    public static List<TReturn> WhereBulkContainsFilterList<T, TReturn>(this IQueryable<T> query, IEnumerable<TReturn> list, List<string> keyNames) where T : class
    {
        // The list is passed on unchanged, so a null or empty keyNames list is handled downstream
        // rather than replaced by the default keys here.
        return query.WhereContainsByKeys(list, keyNames);
    }

    /// <summary>
    /// Specifies which list to use for the Where Bulk Contains and the keyName used to compare the list.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TReturn"></typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="list">The list.</param>
    /// <param name="keyNames">The key names.</param>
    /// <returns></returns>
    public static List<TReturn> WhereBulkContainsFilterList<T, TReturn>(this IQueryable<T> query, IEnumerable<TReturn> list, params string[] keyNames) where T : class
    {
        // A null or empty keyNames array falls back to the entity's default keys, so calling this
        // with no key names behaves like the overload that takes only the list.
        if (keyNames != null && keyNames.Length > 0)
        {
            return query.WhereContainsByKeys(list, keyNames.ToList());
        }
        else
        {
            return query.WhereContains(list);
        }
    }
}
