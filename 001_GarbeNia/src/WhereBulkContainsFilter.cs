/*
 * Filters an in-memory list against a queryable source. The items are converted to an object list
 * and passed to a BulkFilterQuery with an optional key expression or key column names. After it
 * runs, the matched indexes are mapped back to the caller's items. The Contains path returns the
 * matched items, and the NotContains path returns the rest. The six wrappers differ only in
 * whether they pass the selector, the names, or neither, with null for what is not passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;

/// <summary>
/// A static classes containing methods for query source for extending <see cref="IQueryable{T}"/> for Bulk Contains.
/// </summary>
public static class WhereBulkContainsFilter
{
    internal static List<T1> ApplyContainsFilter<T0, T1>(this IQueryable<T0> @this, IEnumerable<T1> i, Expression<Func<T0, object>> s, List<string> ss) where T0 : class
    {
        var ret = new List<T1>();
        var list = EntityListBuilder.ToObjectList(i);
        // An empty input returns an empty list before any query object is built or run.
        if (list.Count() == 0) return ret;

        using (var ctx = new BulkFilterQuery<T0>() { BulkCopyItems = list, ColumnNames = ss, KeySelector = s, SourceQuery = @this, KeepOrder = false })
        {
            ctx.ExecuteBoost();

            // Each matched index points into BulkCopyItems, which is the list built from the
            // input, so the cast back to T1 returns the caller's own items.
            foreach (var id in ctx.MatchedIndexes)
                ret.Add((T1)ctx.BulkCopyItems[id]);
        }

        return ret;
    }

    internal static List<T1> WhereContains<T0, T1>(this IQueryable<T0> @this, IEnumerable<T1> i) where T0 : class
    {
        return ApplyContainsFilter(@this, i, null, null);
    }

    internal static List<T1> WhereContainsByKeys<T0, T1>(this IQueryable<T0> @this, IEnumerable<T1> i, List<string> ss) where T0 : class
    {
        return ApplyContainsFilter(@this, i, null, ss);
    }

    internal static List<T1> WhereContainsByKeyExpression<T0, T1>(this IQueryable<T0> @this, IEnumerable<T1> i, Expression<Func<T0, object>> s) where T0 : class
    {
        return ApplyContainsFilter(@this, i, s, null);
    }


    internal static List<T1> ApplyNotContainsFilter<T0, T1>(this IQueryable<T0> @this, IEnumerable<T1> i, Expression<Func<T0, object>> s, List<string> ss) where T0 : class
    {
        var all = new List<T1>();
        var list = EntityListBuilder.ToObjectList(i);
        if (list.Count() == 0) return all;

        // Despite its name, notFound holds the items the query matched.
        var notFound = new List<object>();

        using (var ctx = new BulkFilterQuery<T0>() { BulkCopyItems = list, ColumnNames = ss, KeySelector = s, SourceQuery = @this, KeepOrder = true })
        {
            ctx.ExecuteBoost();

            foreach (var id in ctx.MatchedIndexes)
                notFound.Add(ctx.BulkCopyItems[id]);

            // Items are dropped using Contains equality against the matched objects, and the rest
            // keep input order. For example, input [a, b, c] with b matched gives [a, c].
            all.AddRange(list.Where(id => !notFound.Contains(id)).Cast<T1>());
        }

        return all;
    }

    internal static List<T1> WhereNotContains<T0, T1>(this IQueryable<T0> @this, IEnumerable<T1> i) where T0 : class
    {
        return ApplyNotContainsFilter(@this, i, null, null);
    }

    internal static List<T1> WhereNotContainsByKeys<T0, T1>(this IQueryable<T0> @this, IEnumerable<T1> i, List<string> ss) where T0 : class
    {
        return ApplyNotContainsFilter(@this, i, null, ss);
    }

    internal static List<T1> WhereNotContainsByKeyExpression<T0, T1>(this IQueryable<T0> @this, IEnumerable<T1> i, Expression<Func<T0, object>> s) where T0 : class
    {
        return ApplyNotContainsFilter(@this, i, s, null);
    }

}
