/*
 * Routes an IQueryable<T> and a caller-supplied list of items, with optional key names or a key
 * expression, to ContainsQueryHelper.Execute or to WhereBulkContains, and returns the query they
 * produce. The public WhereContains overloads forward to internal variants with killMeAfterUse set
 * to false. The internal variants with a flag serve other callers. Child variants first pass the
 * query through ContainsQueryHelper.ApplyInclude and branch on the flag it sets. If it is not set,
 * the child element type is resolved, through reflection when TChild is itself a generic
 * enumerable. The list is then reduced to a typed list or an object list before Execute runs. The
 * only shared state is the cached MethodInfo for WhereContainsInternal.
 */
using System;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections.Generic;

namespace Z.EntityFramework.Plus
{
    public static class WhereContainsExtensions
    {
        /// <summary>
        /// Null until WhereContainsInternalMethod is first read, and nothing resets it afterwards.
        /// Concurrent first reads may each do the lookup and assign the same MethodInfo.
        /// </summary>
        internal static MethodInfo CachedInternalMethod;

        /// <summary>
        /// Open generic definition of WhereContainsInternal, closed with MakeGenericMethod at each
        /// reflective call site to pick the element type at run time.
        /// </summary>
        internal static MethodInfo WhereContainsInternalMethod
        {
            get
            {
                if (CachedInternalMethod == null)
                {
                    // GetMethod(string) searches public members only. It returns null if no public
                    // method has this name and throws AmbiguousMatchException if several do.
                    // WhereContainsInternal must therefore stay public and must not gain
                    // overloads, or every reflective path fails.
                    CachedInternalMethod = typeof(WhereContainsExtensions).GetMethod("WhereContainsInternal");
                }
                return CachedInternalMethod;
            }
        }

        /// <summary>Combine WhereContains to the query.</summary>
        /// <param name="this">The source.</param>
        /// <param name="isInList">The list of objects</param>
        /// <returns>A new IQueryable&lt;T&gt; combined with WhereContains</returns>
        public static IQueryable<T> WhereContains<T>(this IQueryable<T> @this, IEnumerable isInList)
            where T : class
        {
            // Neither keys nor a key expression is supplied, so Execute receives null for both.
            return @this.WhereContainsUntyped(isInList, null, null, false);
        }

        /// <summary>Combine WhereContains to the query using the keys specified.</summary>
        /// <param name="this">The source.</param>
        /// <param name="isInList">The list of objects</param>
        /// <param name="keyNames">The specific key names</param>
        /// <returns>A new IQueryable&lt;T&gt; combined with WhereContains</returns>
        public static IQueryable<T> WhereContains<T>(this IQueryable<T> @this, IEnumerable isInList,
            List<string> keyNames)
            where T : class
        {
            return @this.WhereContainsUntyped(isInList, null, keyNames, false);
        }

        /// <summary>Combine WhereContains to the query using the keys specified.</summary>
        /// <param name="this">The source.</param>
        /// <param name="isInList">The list of objects</param>
        /// <param name="keyNames">The specific key names</param>
        /// <returns>A new IQueryable&lt;T&gt; combined with WhereContains</returns>
        public static IQueryable<T> WhereContains<T>(this IQueryable<T> @this, IEnumerable isInList,
            params string[] keyNames)
            where T : class
        {
            // The params array is copied into a List because the internal variants take
            // List<string>; calling with no names gives an empty list, not null.
            return @this.WhereContainsUntyped(isInList, null, keyNames.ToList(), false);
        }

        /// <summary>Combine WhereContains to the query using the key selected.</summary>
        /// <param name="this">The source.</param>
        /// <param name="isInList">The list of objects</param>
        /// <param name="keyExpression">The specific key selection expression</param>
        /// <returns>A new IQueryable&lt;T&gt; combined with WhereContains</returns>
        public static IQueryable<T> WhereContains<T>(this IQueryable<T> @this, IEnumerable isInList,
            Expression<Func<T, object>> keyExpression)
            where T : class
        {
            return @this.WhereContainsUntyped(isInList, keyExpression, null, false);
        }

        /// <summary>Combine WhereContains to the collection query.</summary>
        /// <param name="this">The source.</param>
        /// <param name="selector">The selection expression.</param>
        /// <param name="isInList">The list of objects</param>
        /// <returns>A new IQueryable&lt;T&gt; combined with WhereContains</returns>
        public static IQueryable<T> WhereContains<T, TChild>(this IQueryable<T> @this,
            Expression<Func<T, TChild>> selector, IEnumerable isInList)
            where T : class
            where TChild : class
        {
            return @this.WhereContainsChild(selector, isInList, false);
        }

        /// <summary>Combine WhereContains to the collection query using the keys specified.</summary>
        /// <param name="this">The source.</param>
        /// <param name="selector">The selection expression.</param>
        /// <param name="isInList">The list of objects.</param>
        /// <param name="keyNames">The specific key names.</param>
        /// <returns>A new IQueryable&lt;T&gt; combined with WhereContains</returns>
        public static IQueryable<T> WhereContains<T, TChild>(this IQueryable<T> @this,
            Expression<Func<T, TChild>> selector, IEnumerable isInList, List<string> keyNames)
            where T : class
            where TChild : class
        {
            return @this.WhereContainsChildByKeyNames(selector, isInList, keyNames, false);
        }

        /// <summary>Combine WhereContains to the collection query using the keys specified.</summary>
        /// <param name="this">The source.</param>
        /// <param name="selector">The selection expression.</param>
        /// <param name="isInList">The list of objects.</param>
        /// <param name="keyNames">The specific key names.</param>
        /// <returns>A new IQueryable&lt;T&gt; combined with WhereContains</returns>
        public static IQueryable<T> WhereContains<T, TChild>(this IQueryable<T> @this,
            Expression<Func<T, TChild>> selector, IEnumerable isInList, params string[] keyNames)
            where T : class
            where TChild : class
        {
            // Mirrors WhereContainsChildByKeyNames with killMeAfterUse fixed to false, except that
            // the bulk branch receives the string array itself.
            bool isCollection = false;
            IQueryable<T> result = null;
            // ApplyInclude returns the query that every later step must use, and reports through
            // the ref flag which of the two branches below applies.
            @this = ContainsQueryHelper.ApplyInclude(@this, selector, ref isCollection);

            if (isCollection)
            {
                // Calls the WhereBulkContains overload that takes a string array and no
                // killMeAfterUse argument, unlike the internal variants, which pass a List and the
                // flag.
                result = @this.WhereBulkContains(selector, isInList, keyNames);
            }
            else
            {
                // A TChild such as List<Order> is enumerable even though ApplyInclude did not set
                // the flag, so its element type has to be used as the child type instead of TChild
                // itself.
                if (typeof(IEnumerable).IsAssignableFrom(typeof(TChild)))
                {
                    // Only generic enumerables with exactly one type argument are accepted. String
                    // (not generic) and Dictionary<K,V> (two arguments) both throw here.
                    if (!typeof(TChild).IsGenericType || typeof(TChild).GetGenericArguments().Length != 1)
                    {
                        throw new Exception("Oops! Invalid `TChild` argument for the method `WhereContains`.");
                    }

                    // For TChild = ICollection<Order> this yields Order, which becomes the second
                    // type argument of WhereContainsInternal.
                    var genericArguments = typeof(TChild).GetGenericArguments().First();
                    // Invoke binds the array by position, so the order must match
                    // WhereContainsInternal's parameters: query, entities, keyExpression,
                    // keyNames, flag. Any exception thrown inside reaches the caller wrapped in
                    // TargetInvocationException.
                    result =
                        (IQueryable<T>)
                            WhereContainsInternalMethod.MakeGenericMethod(typeof(T), genericArguments)
                                .Invoke(null, new object[] { @this, isInList, null, keyNames.ToList(), false });
                }
                else
                {
                    // TChild is not enumerable, so it serves directly as the element type and no
                    // reflection is needed.
                    result = WhereContainsInternal<T, TChild>(@this, isInList, null, keyNames.ToList(), false);
                }
            }

            return result;
        }

        /// <summary>Combine WhereContains to the collection query using the key selected.</summary>
        /// <param name="this">The source.</param>
        /// <param name="selector">The selection expression.</param>
        /// <param name="isInList">The list of objects</param>
        /// <param name="keyExpression">The specific key selection expression</param>
        /// <returns>A new IQueryable&lt;T&gt; combined with WhereContains</returns>
        public static IQueryable<T> WhereContains<T, TChild>(this IQueryable<T> @this,
            Expression<Func<T, IEnumerable<TChild>>> selector, IEnumerable isInList,
            Expression<Func<TChild, object>> keyExpression)
            where T : class
            where TChild : class
        {
            return @this.WhereContainsCollectionByKeyExpression(selector, isInList, keyExpression, false);
        }

        /// <summary>Combine WhereContains to the collection query using the key selected.</summary>
        /// <param name="this">The source.</param>
        /// <param name="selector">The selection expression.</param>
        /// <param name="isInList">The list of objects</param>
        /// <param name="keyExpression">The specific key selection expression</param>
        /// <returns>A new IQueryable&lt;T&gt; combined with WhereContains</returns>
        public static IQueryable<T> WhereContains<T, TChild>(this IQueryable<T> @this,
            Expression<Func<T, TChild>> selector, IEnumerable isInList, Expression<Func<TChild, object>> keyExpression)
            where T : class
            where TChild : class
        {
            return @this.WhereContainsChildByKeyExpression(selector, isInList, keyExpression, false);
        }

        /// <summary>
        /// Must stay public and uniquely named, because WhereContainsInternalMethod finds it by
        /// name. The list is tried in three forms in turn: already typed, convertible to TChild
        /// element by element, or left as an object list.
        /// </summary>
        public static IQueryable<T> WhereContainsInternal<T, TChild>(IQueryable<T> @this, IEnumerable entities,
            Expression<Func<TChild, object>> keyExpression, List<string> keyNames, bool killMeAfterUse)
            where T : class where TChild : class
        {
            IQueryable<T> result = @this;

            // Thanks to covariance, a List<SpecialOrder> passes this test for TChild = Order,
            // because SpecialOrder derives from Order and both are classes.
            if (entities is IEnumerable<TChild> typedIsInList)
            {
                return @this.WhereContainsList(typedIsInList, keyExpression, keyNames, killMeAfterUse);
            }

            // The untyped list is materialised once here so it can be counted, checked and passed
            // on without being enumerated again.
            var collection = EntityListBuilder.ToObjectList(entities);

            // The Count check keeps an empty list out of the typed path, since All would be true
            // for it. For TChild = Order, an ArrayList holding two Order objects takes this
            // branch. A list mixing Order objects with anonymous objects falls through to the
            // object-list call below.
            if (collection.Count > 0 && collection.All(e => e is TChild))
            {
                return @this.WhereContainsList(collection.Cast<TChild>(), keyExpression, keyNames, killMeAfterUse);
            }

            // Execute receives null for the typed list and the object list instead. The final
            // argument is true on this child path, whereas the same-type path in
            // WhereContainsUntyped passes false.
            result = ContainsQueryHelper.Execute<T, TChild>(result, null, collection, keyExpression, keyNames, false, true);

            return result;
        }

        internal static IQueryable<T0> WhereContainsList<T0, T1>(this IQueryable<T0> @this, IEnumerable<T1>
            isInList, Expression<Func<T1, object>> keyExpression, List<string> keyNames, bool killMeAfterUse)
            where T0 : class
            where T1 : class
        {
            // ToList forces the lazy Cast from WhereContainsInternal to run once, before Execute
            // sees the items. A wrong element type would throw here. The object-list argument is
            // null on this path.
            var result = ContainsQueryHelper.Execute<T0, T1>(@this, isInList.ToList(), null, keyExpression, keyNames, false, true);

            return result;
        }

        /// <summary>
        /// Same three-stage normalisation as WhereContainsInternal, but the element type is the
        /// queried type T0 itself, and Execute's final argument is false.
        /// </summary>
        internal static IQueryable<T0> WhereContainsUntyped<T0>(this IQueryable<T0> @this, IEnumerable isInList,
            Expression<Func<T0, object>> keyExpression, List<string> keyNames, bool killMeAfterUse)
            where T0 : class
        {
            IQueryable<T0> result = @this;

            // Taken when the list is already typed, for example a List<T0> previously loaded from
            // the same set.
            if (isInList is IEnumerable<T0> typedIsInList)
            {
                return @this.WhereContainsTyped(typedIsInList, keyExpression, keyNames, killMeAfterUse);
            }

            // The list is materialised once so the Count and All checks below don't enumerate the
            // caller's sequence again.
            var collection = EntityListBuilder.ToObjectList(isInList);

            // An empty list skips this branch and reaches Execute as an empty object list. A
            // non-empty list whose elements are all T0 is treated as typed.
            if (collection.Count > 0 && collection.All(e => e is T0))
            {
                return @this.WhereContainsTyped(collection.Cast<T0>(), keyExpression, keyNames, killMeAfterUse);
            }

            // Reached for non-empty lists containing at least one element that is not a T0, and
            // for empty lists.
            result = ContainsQueryHelper.Execute<T0, T0>(result, null, collection, keyExpression, keyNames, false, false);

            return result;
        }

        /// <summary>
        /// Materialises the typed sequence with ToList and calls Execute with T0 as both the query
        /// type and the list type.
        /// </summary>
        internal static IQueryable<T0> WhereContainsTyped<T0>(this IQueryable<T0> @this, IEnumerable<T0>
            isInList, Expression<Func<T0, object>> keyExpression, List<string> keyNames, bool killMeAfterUse)
            where T0 : class
        {
            var result = ContainsQueryHelper.Execute<T0, T0>(@this, isInList.ToList(), null, keyExpression, keyNames, false, false);

            return result;
        }

        /// <summary>
        /// Forwards with neither keys nor a key expression, passing the caller's flag instead of
        /// the public overloads' fixed false.
        /// </summary>
        internal static IQueryable<T0> WhereContainsWithFlag<T0>(this IQueryable<T0> @this, IEnumerable isInList,
            bool killMeAfterUse)
            where T0 : class
        {
            return @this.WhereContainsUntyped(isInList, null, null, killMeAfterUse);
        }

        internal static IQueryable<T0> WhereContainsByKeyNames<T0>(this IQueryable<T0> @this, IEnumerable isInList,
            List<string> keyNames, bool killMeAfterUse)
            where T0 : class
        {
            return @this.WhereContainsUntyped(isInList, null, keyNames, killMeAfterUse);
        }

        internal static IQueryable<T0> WhereContainsByKeyExpression<T0>(this IQueryable<T0> @this, IEnumerable isInList,
            Expression<Func<T0, object>> keyExpression, bool killMeAfterUse)
            where T0 : class
        {
            return @this.WhereContainsUntyped(isInList, keyExpression, null, killMeAfterUse);
        }

        /// <summary>
        /// Same branching as the public selector overload without keys, but the flag is passed to
        /// both WhereBulkContains and WhereContainsInternal.
        /// </summary>
        internal static IQueryable<T0> WhereContainsChild<T0, T1>(this IQueryable<T0> @this,
            Expression<Func<T0, T1>> selector, IEnumerable isInList, bool killMeAfterUse)
            where T0 : class
            where T1 : class
        {
            bool isCollection = false;
            IQueryable<T0> result = null;
            // The query returned by ApplyInclude replaces the original one, so the branches below
            // operate on it rather than on the caller's query.
            @this = ContainsQueryHelper.ApplyInclude(@this, selector, ref isCollection);

            if (isCollection)
            {
                // Called as a static method with the flag, picking the WhereBulkContains overload
                // that takes no keys.
                result = WhereBulkContainsExtensions.WhereBulkContains(@this, selector, isInList, killMeAfterUse);
            }
            else
            {
                // Handles a selector whose result type is itself an enumerable but for which
                // ApplyInclude left the flag unset; the element type is then recovered from T1's
                // single generic argument.
                if (typeof(IEnumerable).IsAssignableFrom(typeof(T1)))
                {
                    if (!typeof(T1).IsGenericType || typeof(T1).GetGenericArguments().Length != 1)
                    {
                        throw new Exception("Oops! Invalid `TChild` argument for the method `WhereContains`.");
                    }

                    var genericArguments = typeof(T1).GetGenericArguments().First();
                    // Keys and key expression are both passed as null, matching the no-key entry
                    // point.
                    result =
                        (IQueryable<T0>)
                            WhereContainsInternalMethod.MakeGenericMethod(typeof(T0), genericArguments)
                                .Invoke(null, new object[] { @this, isInList, null, null, killMeAfterUse });
                }
                else
                {
                    // T1 is not enumerable, so it is the element type and the generic call is
                    // bound at compile time.
                    result = WhereContainsInternal<T0, T1>(@this, isInList, null, null, killMeAfterUse);
                }
            }

            return result;
        }

        /// <summary>
        /// Same structure as WhereContainsChild, but the key names are forwarded to both the bulk
        /// branch and WhereContainsInternal, in the reflective call and in the direct one.
        /// </summary>
        internal static IQueryable<T0> WhereContainsChildByKeyNames<T0, T1>(this IQueryable<T0> @this,
            Expression<Func<T0, T1>> selector, IEnumerable isInList, List<string> keyNames, bool killMeAfterUse)
            where T0 : class
            where T1 : class
        {
            bool isCollection = false;
            IQueryable<T0> result = null;
            @this = ContainsQueryHelper.ApplyInclude(@this, selector, ref isCollection);

            if (isCollection)
            {
                // This overload takes the key names as a List together with the caller's flag,
                // unlike the array-based call in the public params overload.
                result = WhereBulkContainsExtensions.WhereBulkContains(@this, selector, isInList, keyNames, killMeAfterUse);
            }
            else
            {
                if (typeof(IEnumerable).IsAssignableFrom(typeof(T1)))
                {
                    if (!typeof(T1).IsGenericType || typeof(T1).GetGenericArguments().Length != 1)
                    {
                        throw new Exception("Oops! Invalid `TChild` argument for the method `WhereContains`.");
                    }

                    var genericArguments = typeof(T1).GetGenericArguments().First();
                    // The List is passed as is: a null keyNames reaches WhereContainsInternal as
                    // null rather than as an empty list.
                    result =
                        (IQueryable<T0>)
                            WhereContainsInternalMethod.MakeGenericMethod(typeof(T0), genericArguments)
                                .Invoke(null, new object[] { @this, isInList, null, keyNames, killMeAfterUse });
                }
                else
                {
                    result = WhereContainsInternal<T0, T1>(@this, isInList, null, keyNames, killMeAfterUse);
                }
            }

            return result;
        }

        /// <summary>
        /// The selector's type already states the element type T1, so unlike the other child
        /// variants no reflection is needed to find it.
        /// </summary>
        internal static IQueryable<T0> WhereContainsCollectionByKeyExpression<T0, T1>(this IQueryable<T0> @this,
            Expression<Func<T0, IEnumerable<T1>>> selector, IEnumerable isInList,
            Expression<Func<T1, object>> keyExpression, bool killMeAfterUse)
            where T0 : class
            where T1 : class
        {
            bool isCollection = false;
            IQueryable<T0> result = null;
            // The flag set here chooses between WhereBulkContains and a direct
            // WhereContainsInternal call.
            @this = ContainsQueryHelper.ApplyInclude(@this, selector, ref isCollection);

            if (isCollection)
            {
                result = WhereBulkContainsExtensions.WhereBulkContains(@this, selector, isInList, keyExpression, killMeAfterUse);
            }
            else
            {
                // Goes straight to WhereContainsInternal with T1 as the element type and the key
                // expression forwarded.
                result = WhereContainsInternal<T0, T1>(@this, isInList, keyExpression, null, killMeAfterUse);
            }

            return result;
        }

        /// <summary>
        /// Selector counterpart of the collection key-expression variant, for a selector that
        /// returns T1 directly rather than IEnumerable&lt;T1&gt;. The key expression is typed on
        /// T1.
        /// </summary>
        internal static IQueryable<T0> WhereContainsChildByKeyExpression<T0, T1>(this IQueryable<T0> @this,
            Expression<Func<T0, T1>> selector, IEnumerable isInList, Expression<Func<T1, object>> keyExpression,
            bool killMeAfterUse)
            where T0 : class
            where T1 : class
        {
            bool isCollection = false;
            IQueryable<T0> result = null;
            @this = ContainsQueryHelper.ApplyInclude(@this, selector, ref isCollection);

            if (isCollection)
            {
                // Forwards the selector, the list, the key expression typed on T1 and the caller's
                // flag to WhereBulkContains.
                result = WhereBulkContainsExtensions.WhereBulkContains(@this, selector, isInList, keyExpression, killMeAfterUse);
            }
            else
            {
                if (typeof(IEnumerable).IsAssignableFrom(typeof(T1)))
                {
                    if (!typeof(T1).IsGenericType || typeof(T1).GetGenericArguments().Length != 1)
                    {
                        throw new Exception("Oops! Invalid `TChild` argument for the method `WhereContains`.");
                    }

                    var genericArguments = typeof(T1).GetGenericArguments().First();
                    // The key expression is placed third in the argument array, the position of
                    // WhereContainsInternal's keyExpression parameter. Key names are null.
                    result =
                        (IQueryable<T0>)
                            WhereContainsInternalMethod.MakeGenericMethod(typeof(T0), genericArguments)
                                .Invoke(null,
                                    new object[] { @this, isInList, keyExpression, null, killMeAfterUse });
                }
                else
                {
                    // T1 is not enumerable, so it is used as the element type and the key
                    // expression keeps its declared type.
                    result = WhereContainsInternal<T0, T1>(@this, isInList, keyExpression, null, killMeAfterUse);
                }
            }

            return result;
        }
    }
}
