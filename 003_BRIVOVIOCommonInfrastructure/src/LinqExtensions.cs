/*
 * Query helpers: a key-based difference between two sequences, and conditional filters that add a
 * predicate to a LinqKit predicate builder or to a query only when a flag is set. The filters let
 * callers chain optional search criteria without if blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using LinqKit;
using System.Linq;

namespace BRIVOVIO.Common.Infrastructure
{

    public static class LinqExtensions
    {
        public static IEnumerable<TSource> ExceptBy<TSource, TKey>(this IEnumerable<TSource> source, IEnumerable<TSource> other, Func<TSource, TKey> keySelector)
        {
            // The method is not an iterator, so null arguments throw at the call, not at
            // enumeration.
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }
            // Keys of other are collected once, at call time, while source is filtered lazily when
            // enumerated. Duplicates in source are kept: source keys 1,2,2,3 against other keys 2
            // yield the items with keys 1 and 3.
            List<TKey> otherKeys = other.Select(keySelector).ToList();
            return source.Where(item => !otherKeys.Contains(keySelector(item)));
        }

        public static ExpressionStarter<T> AndIF<T>(this ExpressionStarter<T> d, bool condition, Expression<Func<T, bool>> expr2)
        {
            // When condition is false, d is returned unchanged, so a chain of AndIF calls combines
            // only the active clauses.
            if (condition) return d.And(expr2);
            return d;
        }

        /// <summary>
        /// 判断某个条件是否满足，满足则返回一个新的IQueryable<T>，不满足则返回原IQueryable<T>
        /// </summary>
        /// <typeparam name="T">IQueryable<T>中T的类型</typeparam>
        /// <param name="source">原IQueryable<T></param>
        /// <param name="condition">bool表达式</param>
        /// <param name="predicate">Lambda表达式</param>
        /// <returns>IQueryable<T></returns>
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> source, bool condition, Expression<Func<T, bool>> predicate)
        {
            // This overload keeps the predicate as an expression, so a query provider can
            // translate it.
            return condition ? source.Where(predicate) : source;
        }

        /// <summary>
        /// 判断某个条件是否满足，满足则返回一个新的IEnumerable<T>，不满足则返回原IQueryable<T>
        /// </summary>
        /// <typeparam name="T">IEnumerable<T>中T的类型</typeparam>
        /// <param name="source">原IEnumerable<T></param>
        /// <param name="condition">bool表达式</param>
        /// <param name="predicate">Lambda表达式</param>
        /// <returns>IEnumerable<T></returns>
        public static IEnumerable<T> WhereIf<T>(this IEnumerable<T> source, bool condition, Func<T, bool> predicate)
        {
            return condition ? source.Where(predicate) : source;
        }
    }
}
