using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Z.EntityFramework.Plus;

/// <summary>
/// Filters a query by a list of entities or key values (WhereBulkContains) or by what the list
/// does not hold (WhereBulkNotContains). The keys are the primary key, or those a key expression or
/// key names give. The query is hooked: when its command runs, the list is copied into a temporary
/// table and the command reads the entity's table joined to it (WhereBulkContainsBuilder&lt;T&gt;).
/// A selector filters a navigation the query includes.
/// </summary>
public static class WhereBulkContainsExtensions
{
    public static IQueryable<T> WhereBulkContains<T>(this IQueryable<T> query, IEnumerable list, bool browseAllProperty = false) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, null, null, false);

    public static IQueryable<T> WhereBulkContains<T>(this IQueryable<T> query, IEnumerable list, Expression<Func<T, object>> keyExpression, bool browseAllProperty = false) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, keyExpression, null, false);

    public static IQueryable<T> WhereBulkContains<T>(this IQueryable<T> query, IEnumerable list, List<string> keyNames, bool browseAllProperty = false) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, null, keyNames, false);

    public static IQueryable<T> WhereBulkContains<T>(this IQueryable<T> query, IEnumerable list, params string[] keyNames) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, null, keyNames.ToList(), false);

    public static IQueryable<T> WhereBulkContains<T, TChild>(this IQueryable<T> query, Expression<Func<T, TChild>> selector, IEnumerable list, bool browseAllProperty = false) where T : class where TChild : class
        => WhereChild<T, TChild, TChild>(query, selector, list, null, null, false);

    public static IQueryable<T> WhereBulkContains<T, TChild>(this IQueryable<T> query, Expression<Func<T, TChild>> selector, IEnumerable list, List<string> keyNames, bool browseAllProperty = false) where T : class where TChild : class
        => WhereChild<T, TChild, TChild>(query, selector, list, null, keyNames, false);

    public static IQueryable<T> WhereBulkContains<T, TChild>(this IQueryable<T> query, Expression<Func<T, TChild>> selector, IEnumerable list, params string[] keyNames) where T : class where TChild : class
        => WhereChild<T, TChild, TChild>(query, selector, list, null, keyNames.ToList(), false);

    public static IQueryable<T> WhereBulkContains<T, TChild>(this IQueryable<T> query, Expression<Func<T, TChild>> selector, IEnumerable list, Expression<Func<TChild, object>> keyExpression, bool browseAllProperty = false) where T : class where TChild : class
        => WhereChild<T, TChild, TChild>(query, selector, list, keyExpression, null, false);

    public static IQueryable<T> WhereBulkContains<T, TChild>(this IQueryable<T> query, Expression<Func<T, IEnumerable<TChild>>> selector, IEnumerable list, Expression<Func<TChild, object>> keyExpression, bool browseAllProperty = false) where T : class where TChild : class
        => WhereChild<T, IEnumerable<TChild>, TChild>(query, selector, list, keyExpression, null, false);

    public static IQueryable<T> WhereBulkNotContains<T>(this IQueryable<T> query, IEnumerable list) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, null, null, true);

    public static IQueryable<T> WhereBulkNotContains<T>(this IQueryable<T> query, IEnumerable list, Expression<Func<T, object>> keyExpression) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, keyExpression, null, true);

    public static IQueryable<T> WhereBulkNotContains<T>(this IQueryable<T> query, IEnumerable list, List<string> keyNames) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, null, keyNames, true);

    public static IQueryable<T> WhereBulkNotContains<T>(this IQueryable<T> query, IEnumerable list, params string[] keyNames) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, null, keyNames.ToList(), true);

    public static IQueryable<T> WhereBulkNotContains<T, TChild>(this IQueryable<T> query, Expression<Func<T, TChild>> selector, IEnumerable list) where T : class where TChild : class
        => WhereChild<T, TChild, TChild>(query, selector, list, null, null, true);

    public static IQueryable<T> WhereBulkNotContains<T, TChild>(this IQueryable<T> query, Expression<Func<T, TChild>> selector, IEnumerable list, List<string> keyNames) where T : class where TChild : class
        => WhereChild<T, TChild, TChild>(query, selector, list, null, keyNames, true);

    public static IQueryable<T> WhereBulkNotContains<T, TChild>(this IQueryable<T> query, Expression<Func<T, TChild>> selector, IEnumerable list, params string[] keyNames) where T : class where TChild : class
        => WhereChild<T, TChild, TChild>(query, selector, list, null, keyNames.ToList(), true);

    public static IQueryable<T> WhereBulkNotContains<T, TChild>(this IQueryable<T> query, Expression<Func<T, TChild>> selector, IEnumerable list, Expression<Func<TChild, object>> keyExpression) where T : class where TChild : class
        => WhereChild<T, TChild, TChild>(query, selector, list, keyExpression, null, true);

    public static IQueryable<T> WhereBulkNotContains<T, TChild>(this IQueryable<T> query, Expression<Func<T, IEnumerable<TChild>>> selector, IEnumerable list, Expression<Func<TChild, object>> keyExpression) where T : class where TChild : class
        => WhereChild<T, IEnumerable<TChild>, TChild>(query, selector, list, keyExpression, null, true);

    /// <summary>A navigation selector: the navigation is included, and the list filters its table.</summary>
    private static IQueryable<T> WhereChild<T, TSelected, TChild>(IQueryable<T> query, Expression<Func<T, TSelected>> selector, IEnumerable list, Expression<Func<TChild, object>> keyExpression, List<string> keyNames, bool isNotContains)
        where T : class where TSelected : class where TChild : class
    {
        return WhereBulkContainsInternal<T, TChild>(query.Include(selector), list, keyExpression, keyNames, isNotContains);
    }

    /// <summary>
    /// Hooks the query with a builder holding the list; the list is read once, here.
    /// </summary>
    internal static IQueryable<T> WhereBulkContainsInternal<T, T2>(IQueryable<T> query, IEnumerable list, Expression<Func<T2, object>> keyExpression, List<string> keyNames, bool isNotContains)
        where T : class where T2 : class
    {
        var builder = new WhereBulkContainsBuilder<T2> { Entities = EntityListBuilder.ToObjectList(list), KeyExpression = keyExpression, KeyNames = keyNames, IsNotContains = isNotContains };
        return QueryHookManager.Hook(query, builder);
    }
}
