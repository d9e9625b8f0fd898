using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions;

/// <summary>A bulk read extensions.</summary>
public static class BulkReadExtensions
{
    /// <summary>
    /// A IQueryable&lt;T&gt; extension method that bulk read where the query is true.
    /// </summary>
    /// 
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="query">The query to act on.</param>
    /// <param name="list">  The list.</param>
    /// 
    /// <returns>A List&lt;T&gt;</returns>
    public static List<T> BulkRead<T>(this IQueryable<T> query, IEnumerable list) where T : class
    {
        // ToList runs the query at once and returns an in-memory list, not a deferred query.
        return query.WhereBulkContains(list, browseAllProperty: true).ToList();
    }

    /// <summary>
    /// A IQueryable&lt;T&gt; extension method that bulk read where the query is true.
    /// </summary>
    /// 
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="query">The query to act on.</param>
    /// <param name="list">  The list.</param>
    /// <param name="keyExpression">        The key expression.</param>
    /// 
    /// <returns>A List&lt;T&gt;</returns>
    public static List<T> BulkRead<T>(this IQueryable<T> query, IEnumerable list, System.Linq.Expressions.Expression<Func<T, object>> keyExpression) where T : class
    {
        return query.WhereBulkContains(list, keyExpression, true).ToList();
    }

    /// <summary>
    /// A IQueryable&lt;T&gt; extension method that bulk read where the query is true.
    /// </summary>
    /// 
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="query">The query to act on.</param>
    /// <param name="list">  The list.</param>
    /// <param name="keyNames">             List of names of the keies.</param>
    /// 
    /// <returns>A List&lt;T&gt;</returns>
    public static List<T> BulkRead<T>(this IQueryable<T> query, IEnumerable list, List<string> keyNames) where T : class
    {
        return query.WhereBulkContains(list, keyNames, true).ToList();
    }

    /// <summary>
    /// A IQueryable&lt;T&gt; extension method that bulk read where the query is true.
    /// </summary>
    /// 
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="query">The query to act on.</param>
    /// <param name="list">  The list.</param>
    /// <param name="keyNames">             List of names of the keies.</param>
    /// 
    /// <returns>A List&lt;T&gt;</returns>
    public static List<T> BulkRead<T>(this IQueryable<T> query, IEnumerable list, params string[] keyNames) where T : class
    {
        // A call with no key names binds to the two-argument overload above, so this branch only
        // sees an explicit null or an empty array; both fall back to the same call that overload
        // makes.
        if (keyNames != null && keyNames.Length > 0)
        {
            // The params array is copied into a List<string> so the list-based WhereBulkContains
            // overload can take it.
            return query.WhereBulkContains(list, keyNames.ToList(), true).ToList();
        }

        return query.WhereBulkContains(list, browseAllProperty: true).ToList();
    }

    /// <summary>
    /// A IQueryable&lt;T&gt; extension method that bulk read where the query is true.
    /// </summary>
    /// 
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="query">The query to act on.</param>
    /// <param name="selector">              The selector.</param>
    /// <param name="list">  The list.</param>
    /// 
    /// <returns>A List&lt;T&gt;</returns>
    public static List<T> BulkRead<T, TChild>(this IQueryable<T> query, System.Linq.Expressions.Expression<Func<T, TChild>> selector, IEnumerable list) where T : class where TChild : class
    {
        // Only the child selector is given, so no key is named and browseAllProperty is passed as
        // true.
        return query.WhereBulkContains(selector, list, true).ToList();
    }

    /// <summary>
    /// A IQueryable&lt;T&gt; extension method that bulk read where the query is true.
    /// </summary>
    /// 
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="query">The query to act on.</param>
    /// <param name="selector">              The selector.</param>
    /// <param name="list">  The list.</param>
    /// <param name="keyExpression">        The key expression.</param>
    /// 
    /// <returns>A List&lt;T&gt;</returns>
    public static List<T> BulkRead<T, TChild>(this IQueryable<T> query, System.Linq.Expressions.Expression<Func<T, TChild>> selector, IEnumerable list, System.Linq.Expressions.Expression<Func<TChild, object>> keyExpression) where T : class where TChild : class
    {
        return query.WhereBulkContains(selector, list, keyExpression, true).ToList();
    }

    /// <summary>
    /// A IQueryable&lt;T&gt; extension method that bulk read where the query is true.
    /// </summary>
    /// 
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="query">The query to act on.</param>
    /// <param name="selector">              The selector.</param>
    /// <param name="list">  The list.</param>
    /// <param name="keyExpression">        The key expression.</param>
    /// 
    /// <returns>A List&lt;T&gt;</returns>
    public static List<T> BulkRead<T, TChild>(this IQueryable<T> query, System.Linq.Expressions.Expression<Func<T, IEnumerable<TChild>>> selector, IEnumerable list, System.Linq.Expressions.Expression<Func<TChild, object>> keyExpression) where T : class where TChild : class
    {
        // Here the selector yields a collection of TChild rather than one TChild, while the key
        // expression is still written against a single TChild.
        return query.WhereBulkContains(selector, list, keyExpression, true).ToList();
    }

    /// <summary>
    /// A IQueryable&lt;T&gt; extension method that bulk read where the query is true.
    /// </summary>
    /// 
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="query">The query to act on.</param>
    /// <param name="selector">              The selector.</param>
    /// <param name="list">  The list.</param>
    /// <param name="keyNames">             List of names of the keies.</param>
    /// 
    /// <returns>A List&lt;T&gt;</returns>
    public static List<T> BulkRead<T, TChild>(this IQueryable<T> query, System.Linq.Expressions.Expression<Func<T, TChild>> selector, IEnumerable list, List<string> keyNames) where T : class where TChild : class
    {
        return query.WhereBulkContains(selector, list, keyNames, true).ToList();
    }

    /// <summary>
    /// A IQueryable&lt;T&gt; extension method that bulk read where the query is true.
    /// </summary>
    /// 
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="query">The query to act on.</param>
    /// <param name="selector">              The selector.</param>
    /// <param name="list">  The list.</param>
    /// <param name="keyNames">             List of names of the keies.</param>
    /// 
    /// <returns>A List&lt;T&gt;</returns>
    public static List<T> BulkRead<T, TChild>(this IQueryable<T> query, System.Linq.Expressions.Expression<Func<T, TChild>> selector, IEnumerable list, params string[] keyNames) where T : class where TChild : class
    {
        // Same fallback as the root-entity overload: null or empty key names use the child
        // overload that takes no key names.
        if (keyNames != null && keyNames.Length > 0)
        {
            return query.WhereBulkContains(selector, list, keyNames.ToList(), true).ToList();
        }
        return query.WhereBulkContains(selector, list, browseAllProperty: true).ToList();
    }
}
