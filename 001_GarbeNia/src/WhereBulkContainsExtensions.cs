using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using GarbeNia;
using Z.EntityFramework.Extensions;

/// <summary>
/// Filters a query by a list of entities or key values (WhereBulkContains) or by what the list
/// does not hold (WhereBulkNotContains). The keys are the primary key, or those a key expression or
/// key names give. The list becomes one condition the database evaluates with the query: a list
/// Contains for a single key, else an OR of key equalities. A selector filters a navigation:
/// a reference by its keys, a collection by filtering what Include loads.
/// </summary>
public static class WhereBulkContainsExtensions
{
    public static IQueryable<T> WhereBulkContains<T>(this IQueryable<T> query, IEnumerable list, bool browseAllProperty = false) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, null, null, false, false);

    public static IQueryable<T> WhereBulkContains<T>(this IQueryable<T> query, IEnumerable list, Expression<Func<T, object>> keyExpression, bool browseAllProperty = false) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, keyExpression, null, false, false);

    public static IQueryable<T> WhereBulkContains<T>(this IQueryable<T> query, IEnumerable list, List<string> keyNames, bool browseAllProperty = false) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, null, keyNames, false, false);

    public static IQueryable<T> WhereBulkContains<T>(this IQueryable<T> query, IEnumerable list, params string[] keyNames) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, null, keyNames.ToList(), false, false);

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
        => WhereBulkContainsInternal<T, T>(query, list, null, null, true, false);

    public static IQueryable<T> WhereBulkNotContains<T>(this IQueryable<T> query, IEnumerable list, Expression<Func<T, object>> keyExpression) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, keyExpression, null, true, false);

    public static IQueryable<T> WhereBulkNotContains<T>(this IQueryable<T> query, IEnumerable list, List<string> keyNames) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, null, keyNames, true, false);

    public static IQueryable<T> WhereBulkNotContains<T>(this IQueryable<T> query, IEnumerable list, params string[] keyNames) where T : class
        => WhereBulkContainsInternal<T, T>(query, list, null, keyNames.ToList(), true, false);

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

    /// <summary>
    /// A navigation selector: its Include is applied, then the list filters what the navigation
    /// loads, by the keys of its element type.
    /// </summary>
    private static IQueryable<T> WhereChild<T, TSelected, TChild>(IQueryable<T> query, Expression<Func<T, TSelected>> selector, IEnumerable list, Expression<Func<TChild, object>> keyExpression, List<string> keyNames, bool isNotContains)
        where T : class where TSelected : class where TChild : class
    {
        var isCollection = false;
        query = ContainsQueryHelper.ApplyInclude(query, selector, ref isCollection);
        return WhereBulkContainsInternal<T, TChild>(query, list, keyExpression, keyNames, isNotContains, true);
    }

    /// <summary>
    /// Builds the condition from the list's key values; the query runs it on the database with
    /// the rest of the query. An empty list selects nothing for Contains and everything for
    /// NotContains.
    /// </summary>
    internal static IQueryable<T> WhereBulkContainsInternal<T, T2>(IQueryable<T> query, IEnumerable list, Expression<Func<T2, object>> keyExpression, List<string> keyNames, bool isNotContains, bool isInclude)
        where T : class where T2 : class
    {
        var values = EntityListBuilder.ToObjectList(list);
        if (values.Count == 0)
        {
            return isNotContains ? query : query.Where(x => false);
        }

        var useSameReader = values.All(x => x is T2);
        var dbContext = QueryExtensions.GetDbContext<T>(query);
        var providerType = QueryExtensions.GetProviderType(dbContext);
        var entityType = dbContext.Model.FindEntityType(typeof(T2)) ?? throw new Exception("Oops! The entity type '" + typeof(T2).Name + "' could not be found in the current DbContext model.");
        var keyProperties = ContainsQueryHelper.GetKeyProperties(keyExpression, keyNames, entityType).Select(PublicExtensions.ToZInfo).ToList();

        var parameter = Expression.Parameter(typeof(T2), "x");
        var useWhereBulk = false;
        var valueGroups = ContainsQueryHelper.CollectValueGroups<T2>(dbContext, values, keyProperties, useSameReader, parameter, ref useWhereBulk);
        if (useWhereBulk)
        {
            throw new Exception("Oops! A key of the entity type '" + typeof(T2).Name + "' has no CLR member to compare with.");
        }

        var useEqualityChain = valueGroups.Count > 1 || (providerType != ProviderType.SqlServer && keyProperties.Any(x => x.Lookup != null));
        return ContainsQueryHelper.ApplyContainsFilter<T, T2>(query, valueGroups, parameter, isNotContains, useEqualityChain, isInclude, providerType);
    }
}
