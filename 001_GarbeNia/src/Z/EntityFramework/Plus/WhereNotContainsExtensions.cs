using Z.EntityFramework.Extensions;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Z.EntityFramework.Plus
{
    /// <summary>
    /// Provides extension methods to skip entities contained in a list.
    /// </summary>
    public static class WhereNotContainsExtensions
    {
        #region Internal

        /// <summary>
        /// Holds the reflected WhereNotContainsInternal definition once it has been looked up, so
        /// the lookup does not repeat on every call.
        /// </summary>
        internal static MethodInfo CachedInternalMethod;

        /// <summary>
        /// Looked up by name, so renaming WhereNotContainsInternal or making it non-public makes
        /// this null and every MakeGenericMethod call below throws. The assignment is not
        /// synchronized; two threads may both do the lookup, and both get the same method.
        /// </summary>
        internal static MethodInfo WhereNotContainsInternalMethod => CachedInternalMethod ??= typeof(WhereNotContainsExtensions).GetMethod("WhereNotContainsInternal");

        #endregion

        #region WhereNotContains

        /// <summary>
        /// Skip entities that <paramref name="isInList" /> contains the value of the <typeparamref name="T" /> (using primary key).
        /// </summary>
        /// <typeparam name="T">The type of the <paramref name="this" />.</typeparam>
        /// <param name="this">The <see cref="IQueryable{T}" /> to include the entity from the database.</param>
        /// <param name="isInList">
        /// The entities to skip. The primary key of the <typeparamref name="T" /> is used to perform the data
        /// comparison.
        /// </param>
        /// <returns>The <paramref name="this" />.</returns>
        public static IQueryable<T> WhereNotContains<T>(this IQueryable<T> @this, IEnumerable isInList) where T : class => WhereNotContainsUntyped(@this, isInList, null, null, false);

        /// <summary>
        /// Skip entities that <paramref name="isInList" /> contains the value of the <typeparamref name="T" /> using
        /// <paramref name="keyNames" /> to perform the data comparison.
        /// </summary>
        /// <typeparam name="T">The type of the <paramref name="this" />.</typeparam>
        /// <param name="this">The <see cref="IQueryable{T}" /> to include the entity from the database.</param>
        /// <param name="isInList">The entities to skip.</param>
        /// <param name="keyNames">The key names to perform the data comparison.</param>
        /// <returns>The <paramref name="this" />.</returns>
        public static IQueryable<T> WhereNotContains<T>(this IQueryable<T> @this, IEnumerable isInList, List<string> keyNames) where T : class =>
            WhereNotContainsUntyped(@this, isInList, null, keyNames, false);

        /// <summary>
        /// Skip entities that <paramref name="isInList" /> contains the value of the <typeparamref name="T" /> using
        /// <paramref name="keyNames" /> to perform the data comparison.
        /// </summary>
        /// <typeparam name="T">The type of the <paramref name="this" />.</typeparam>
        /// <param name="this">The <see cref="IQueryable{T}" /> to include the entity from the database.</param>
        /// <param name="isInList">The entities to skip.</param>
        /// <param name="keyNames">The key names to perform the data comparison.</param>
        /// <returns>The <paramref name="this" />.</returns>
        public static IQueryable<T> WhereNotContains<T>(this IQueryable<T> @this, IEnumerable isInList, params string[] keyNames) where T : class =>
            WhereNotContainsUntyped(@this, isInList, null, keyNames.ToList(), false);

        /// <summary>
        /// Skip entities that <paramref name="isInList" /> contains the value of the <typeparamref name="T" /> using
        /// <paramref name="keyExpression" /> to perform the data comparison.
        /// </summary>
        /// <typeparam name="T">The type of the <paramref name="this" />.</typeparam>
        /// <param name="this">The <see cref="IQueryable{T}" /> to include the entity from the database.</param>
        /// <param name="isInList">The entities to skip.</param>
        /// <param name="keyExpression">The key expression defining the key to perform the data comparison.</param>
        /// <returns>The <paramref name="this" />.</returns>
        public static IQueryable<T> WhereNotContains<T>(this IQueryable<T> @this, IEnumerable isInList, Expression<Func<T, object>> keyExpression) where T : class =>
            WhereNotContainsUntyped(@this, isInList, keyExpression, null, false);

        /// <summary>
        /// Skip entities that <paramref name="isInList" /> contains the value of the
        /// <typeparamref name="TChild" /> (using primary key) found in the <paramref name="selector" />.
        /// </summary>
        /// <typeparam name="T">The type of the <paramref name="this" />.</typeparam>
        /// <typeparam name="TChild">The type of entity the <paramref name="selector" /> should select.</typeparam>
        /// <param name="this">The <see cref="IQueryable{T}" /> to include the entity from the database.</param>
        /// <param name="selector">
        /// The selector defining the <typeparamref name="TChild" /> to use to perform the data
        /// comparison using primary key.
        /// </param>
        /// <param name="isInList">
        /// The entities to retain. The primary key of the <typeparamref name="TChild" /> is used to perform the
        /// data comparison with primary key.
        /// </param>
        /// <returns>The <paramref name="this" />.</returns>
        public static IQueryable<T> WhereNotContains<T, TChild>(this IQueryable<T> @this, Expression<Func<T, TChild>> selector, IEnumerable isInList)
            where T : class
            where TChild : class
        {
            // ApplyInclude sets this to true when the selector reaches a collection navigation,
            // and then the filtering is handed to WhereBulkNotContains.
            var usingCollection = false;

            // The include is applied before any branch, so the returned query carries it on every
            // path, including the bulk one.
            @this = ContainsQueryHelper.ApplyInclude(@this, selector, ref usingCollection);

            if (usingCollection == true)
                return @this.WhereBulkNotContains(selector, isInList);

            // TChild can still be a collection type when the selector ends on one without
            // ApplyInclude flagging it. The element type is then used as TChild for the key
            // comparison, e.g. a selector typed List<Order> compares by Order keys.
            if (typeof(IEnumerable).IsAssignableFrom(typeof(TChild)))
            {
                // Only a generic collection with exactly one type argument gives a usable element
                // type. A non-generic IEnumerable or a dictionary-like type with two arguments
                // throws here. The message names WhereContains even though this is the
                // not-contains path.
                if (!typeof(TChild).IsGenericType || typeof(TChild).GetGenericArguments().Length != 1) throw new Exception("Oops! Invalid `TChild` argument for the method `WhereContains`.");
                var type = typeof(TChild).GetGenericArguments().First();

                // The element type is known only at runtime, so the internal method is closed over
                // it by reflection. The argument order must match WhereNotContainsInternal's
                // parameters exactly: source, list, key expression, key names, flag.
                return (IQueryable<T>)WhereNotContainsInternalMethod.MakeGenericMethod(typeof(T), type).Invoke(null, new object[] { @this, isInList, null, null, false });
            }

            // TChild is a single entity here, so the typed internal method is called directly.
            return WhereNotContainsInternal<T, TChild>(@this, isInList, null, null, false);
        }

        /// <summary>
        /// Skip entities that <paramref name="isInList" /> contains the value of the
        /// <typeparamref name="TChild" /> using <paramref name="keyNames" /> to perform the data
        /// comparison.
        /// </summary>
        /// <typeparam name="T">The type of the <paramref name="this" />.</typeparam>
        /// <typeparam name="TChild">The type of entity the <paramref name="selector" /> should select.</typeparam>
        /// <param name="this">The <see cref="IQueryable{T}" /> to include the entity from the database.</param>
        /// <param name="selector">
        /// The selector defining the <typeparamref name="TChild" /> to use to perform the data
        /// comparison using <paramref name="keyNames" />.
        /// </param>
        /// <param name="isInList">
        /// The entities to retain. The <paramref name="keyNames" /> of the <typeparamref name="TChild" />
        /// is used to perform the data comparison.
        /// </param>
        /// <param name="keyNames">The key names to perform the data comparison.</param>
        /// <returns>The <paramref name="this" />.</returns>
        public static IQueryable<T> WhereNotContains<T, TChild>(this IQueryable<T> @this, Expression<Func<T, TChild>> selector, IEnumerable isInList, List<string> keyNames)
            where T : class
            where TChild : class
        {
            // Same routing as the primary-key overload, but the given key names decide which
            // properties are compared.
            var usingCollection = false;

            @this = ContainsQueryHelper.ApplyInclude(@this, selector, ref usingCollection);

            if (usingCollection == true)
                return @this.WhereBulkNotContains(selector, isInList, keyNames);

            // The key names are passed unchanged to the element-type instantiation, so they must
            // name properties of the collection's element type, not of TChild.
            if (typeof(IEnumerable).IsAssignableFrom(typeof(TChild)))
            {
                if (!typeof(TChild).IsGenericType || typeof(TChild).GetGenericArguments().Length != 1) throw new Exception("Oops! Invalid `TChild` argument for the method `WhereContains`.");
                var type = typeof(TChild).GetGenericArguments().First();

                return (IQueryable<T>)WhereNotContainsInternalMethod.MakeGenericMethod(typeof(T), type).Invoke(null, new object[] { @this, isInList, null, keyNames, false });
            }

            return WhereNotContainsInternal<T, TChild>(@this, isInList, null, keyNames, false);
        }

        /// <summary>
        /// Skip entities that <paramref name="isInList" /> contains the value of the
        /// <typeparamref name="TChild" /> using <paramref name="keyNames" /> to perform the data
        /// comparison.
        /// </summary>
        /// <typeparam name="T">The type of the <paramref name="this" />.</typeparam>
        /// <typeparam name="TChild">The type of entity the <paramref name="selector" /> should select.</typeparam>
        /// <param name="this">The <see cref="IQueryable{T}" /> to include the entity from the database.</param>
        /// <param name="selector">
        /// The selector defining the <typeparamref name="TChild" /> to use to perform the data
        /// comparison using <paramref name="keyNames" />.
        /// </param>
        /// <param name="isInList">
        /// The entities to retain. The <paramref name="keyNames" /> of the <typeparamref name="TChild" />
        /// is used to perform the data comparison.
        /// </param>
        /// <param name="keyNames">The key names to perform the data comparison.</param>
        /// <returns>The <paramref name="this" />.</returns>
        public static IQueryable<T> WhereNotContains<T, TChild>(this IQueryable<T> @this, Expression<Func<T, TChild>> selector, IEnumerable isInList, params string[] keyNames)
            where T : class
            where TChild : class
        {
            // Same routing as the List overload. The params array is converted to a List because
            // the internal methods take List<string>.
            var usingCollection = false;

            @this = ContainsQueryHelper.ApplyInclude(@this, selector, ref usingCollection);

            if (usingCollection == true)
                return @this.WhereBulkNotContains(selector, isInList, keyNames);

            if (typeof(IEnumerable).IsAssignableFrom(typeof(TChild)))
            {
                if (!typeof(TChild).IsGenericType || typeof(TChild).GetGenericArguments().Length != 1) throw new Exception("Oops! Invalid `TChild` argument for the method `WhereContains`.");
                var type = typeof(TChild).GetGenericArguments().First();

                return (IQueryable<T>)WhereNotContainsInternalMethod.MakeGenericMethod(typeof(T), type).Invoke(null, new object[] { @this, isInList, null, keyNames.ToList(), false });
            }

            return WhereNotContainsInternal<T, TChild>(@this, isInList, null, keyNames.ToList(), false);
        }

        /// <summary>
        /// Skip entities that <paramref name="isInList" /> contains the value of the
        /// <typeparamref name="TChild" /> using <paramref name="keyExpression" /> to perform the data
        /// comparison.
        /// </summary>
        /// <typeparam name="T">The type of the <paramref name="this" />.</typeparam>
        /// <typeparam name="TChild">The type of entity the <paramref name="selector" /> should select.</typeparam>
        /// <param name="this">The <see cref="IQueryable{T}" /> to include the entity from the database.</param>
        /// <param name="selector">
        /// The selector defining the <typeparamref name="ICollection{TChild}" /> to use to perform the
        /// data comparison using <paramref name="keyNames" />.
        /// </param>
        /// <param name="isInList">
        /// The entities to retain. The key defined is used to perform the data comparison.
        /// </param>
        /// <param name="keyExpression">The key expression defining the key to perform the data comparison.</param>
        /// <returns>The <paramref name="this" />.</returns>
        public static IQueryable<T> WhereNotContains<T, TChild>(this IQueryable<T> @this, Expression<Func<T, IEnumerable<TChild>>> selector, IEnumerable isInList, Expression<Func<TChild, object>> keyExpression)
            where T : class
            where TChild : class
        {
            // The selector is already typed as IEnumerable<TChild>, so no element-type lookup is
            // needed when ApplyInclude does not flag a collection.
            var usingCollection = false;

            @this = ContainsQueryHelper.ApplyInclude(@this, selector, ref usingCollection);

            if (usingCollection == true)
                return @this.WhereBulkNotContains(selector, isInList, keyExpression);

            return WhereNotContainsInternal<T, TChild>(@this, isInList, keyExpression, null, false);
        }

        /// <summary>
        /// Skip entities that <paramref name="isInList" /> contains the value of the
        /// <typeparamref name="TChild" /> using <paramref name="keyExpression" /> to perform the data
        /// comparison.
        /// </summary>
        /// <typeparam name="T">The type of the <paramref name="this" />.</typeparam>
        /// <typeparam name="TChild">The type of entity the <paramref name="selector" /> should select.</typeparam>
        /// <param name="this">The <see cref="IQueryable{T}" /> to include the entity from the database.</param>
        /// <param name="selector">
        /// The selector defining the <typeparamref name="TChild" /> to use to perform the data
        /// comparison using <paramref name="keyNames" />.
        /// </param>
        /// <param name="isInList">
        /// The entities to retain. The key defined is used to perform the data comparison.
        /// </param>
        /// <param name="keyExpression">The key expression defining the key to perform the data comparison.</param>
        /// <returns>The <paramref name="this" />.</returns>
        public static IQueryable<T> WhereNotContains<T, TChild>(this IQueryable<T> @this, Expression<Func<T, TChild>> selector, IEnumerable isInList, Expression<Func<TChild, object>> keyExpression)
            where T : class
            where TChild : class
        {
            // The key expression is typed on TChild, so when TChild is itself a collection it is
            // handed through reflection unchanged. It must then also fit the element type, or
            // Invoke fails at runtime.
            var usingCollection = false;

            @this = ContainsQueryHelper.ApplyInclude(@this, selector, ref usingCollection);

            if (usingCollection == true)
                return @this.WhereBulkNotContains(selector, isInList, keyExpression);

            if (typeof(IEnumerable).IsAssignableFrom(typeof(TChild)))
            {
                if (!typeof(TChild).IsGenericType || typeof(TChild).GetGenericArguments().Length != 1) throw new Exception("Oops! Invalid `TChild` argument for the method `WhereContains`.");
                var type = typeof(TChild).GetGenericArguments().First();

                return (IQueryable<T>)WhereNotContainsInternalMethod.MakeGenericMethod(typeof(T), type).Invoke(null, new object[] { @this, isInList, keyExpression, null, false });
            }

            return WhereNotContainsInternal<T, TChild>(@this, isInList, keyExpression, null, false);
        }

        #endregion

        #region WhereNotContainsInternal

        /// <summary>
        /// Skip entities that <paramref name="entities" /> contains the value of the <typeparamref name="TChild" /> entity
        /// using <paramref name="keyExpression" />/<paramref name="keyNames" /> to perform the data comparison.
        /// </summary>
        /// <typeparam name="T">The type of the <paramref name="this" />.</typeparam>
        /// <typeparam name="TChild">The type of <paramref name="entities" />.</typeparam>
        /// <param name="this">The <see cref="IQueryable{T}" /> to include the entity from the database.</param>
        /// <param name="entities">The entities to skip.</param>
        /// <param name="keyExpression">
        /// The key expression used to define the key to compare with the database value to find the
        /// entity to update.
        /// </param>
        /// <param name="keyNames">
        /// The key names used to search if an entity already exist inside the database using the properties.
        /// </param>
        /// <param name="killMeAfterUse">
        /// True if the <paramref name="entities" /> should be killed after use, release resource. Used for internal call.
        /// </param>
        /// <returns>The <paramref name="this" />.</returns>
        public static IQueryable<T> WhereNotContainsInternal<T, TChild>(IQueryable<T> @this, IEnumerable entities, Expression<Func<TChild, object>> keyExpression, List<string> keyNames, bool killMeAfterUse)
            where T : class
            where TChild : class
        {
            // Tries the cheapest path first: a sequence already typed as TChild skips the
            // object-list conversion.
            IQueryable<T> query = @this;

            if (entities is IEnumerable<TChild> syncInsert)
            {
                return query.WhereNotContainsFromSequence(syncInsert, keyExpression, keyNames, killMeAfterUse);
            }

            // Other sequences are copied into an object list so their element types can be checked
            // one by one.
            var list = EntityListBuilder.ToObjectList(entities);

            // The typed path runs only when every item is a TChild. An empty list fails the Count
            // check and goes to the untyped path with no typed entities.
            if (list.Count > 0 && list.All(x => x is TChild))
            {
                return query.WhereNotContainsFromSequence(list.Cast<TChild>(), keyExpression, keyNames, killMeAfterUse);
            }

            // Mixed or unrelated items go as objects in the fourth argument, with the typed list
            // left null. The last two flags are both true on the child-entity path.
            query = ContainsQueryHelper.Execute<T, TChild>(query, null, list, keyExpression, keyNames, true, true);
            return query;
        }

        /// <summary>
        /// The sequence is copied with ToList, so a lazy source is enumerated exactly once here.
        /// killMeAfterUse is accepted but not passed on to Execute.
        /// </summary>
        internal static IQueryable<T> WhereNotContainsFromSequence<T, TChild>(this IQueryable<T> @this, IEnumerable<TChild> entities, Expression<Func<TChild, object>> keyExpression, List<string> keyNames, bool killMeAfterUse) where T : class where TChild : class =>
            ContainsQueryHelper.Execute<T, TChild>(@this, entities.ToList(), null, keyExpression, keyNames, true, true);

        /// <summary>
        /// Same type dispatch as WhereNotContainsInternal, but the entities are compared directly
        /// against T rather than a selected child type.
        /// </summary>
        internal static IQueryable<T> WhereNotContainsUntyped<T>(this IQueryable<T> @this, IEnumerable entities, Expression<Func<T, object>> keyExpression, List<string> keyNames, bool killMeAfterUse) where T : class
        {
            IQueryable<T> query = @this;

            if (entities is IEnumerable<T> syncInsert)
            {
                return query.WhereNotContainsExecute(syncInsert, keyExpression, keyNames, killMeAfterUse);
            }

            var list = EntityListBuilder.ToObjectList(entities);

            // As in the child path, an empty list never takes the typed branch.
            if (list.Count > 0 && list.All(x => x is T))
            {
                return query.WhereNotContainsExecute(list.Cast<T>(), keyExpression, keyNames, killMeAfterUse);
            }

            // The last flag is false here and true on the child-entity path. That distinction is
            // what separates comparing T itself from comparing a selected child.
            query = ContainsQueryHelper.Execute<T, T>(query, null, list, keyExpression, keyNames, true, false);
            return query;
        }

        internal static IQueryable<T> WhereNotContainsEntities<T>(this IQueryable<T> @this, IEnumerable<T> entities, bool killMeAfterUse) where T : class => @this.WhereNotContainsExecute(entities, null, null, killMeAfterUse);

        internal static IQueryable<T> WhereNotContainsByKeyNames<T>(this IQueryable<T> @this, IEnumerable<T> entities, List<string> keyNames, bool killMeAfterUse) where T : class => @this.WhereNotContainsExecute(entities, null, keyNames, killMeAfterUse);

        internal static IQueryable<T> WhereNotContainsByKeyExpression<T>(this IQueryable<T> @this, IEnumerable<T> entities, Expression<Func<T, object>> keyExpression, bool killMeAfterUse) where T : class => @this.WhereNotContainsExecute(entities, keyExpression, null, killMeAfterUse);

        /// <summary>
        /// Every typed entry point for T ends here. The list is copied before Execute, and
        /// killMeAfterUse is not forwarded.
        /// </summary>
        internal static IQueryable<T> WhereNotContainsExecute<T>(this IQueryable<T> @this, IEnumerable<T> entities, Expression<Func<T, object>> keyExpression, List<string> keyNames, bool killMeAfterUse) where T : class => ContainsQueryHelper.Execute<T, T>(@this, entities.ToList(), null, keyExpression, keyNames, true, false);

        internal static IQueryable<T> WhereNotContainsUntypedFlag<T>(this IQueryable<T> @this, IEnumerable entities, bool killMeAfterUse) where T : class => @this.WhereNotContainsUntyped(entities, null, null, killMeAfterUse);

        internal static IQueryable<T> WhereNotContainsUntypedByKeyNames<T>(this IQueryable<T> @this, IEnumerable entities, List<string> keyNames, bool killMeAfterUse) where T : class => @this.WhereNotContainsUntyped(entities, null, keyNames, killMeAfterUse);

        internal static IQueryable<T> WhereNotContainsUntypedByKeyExpression<T>(this IQueryable<T> @this, IEnumerable entities, Expression<Func<T, object>> keyExpression, bool killMeAfterUse) where T : class => @this.WhereNotContainsUntyped(entities, keyExpression, null, killMeAfterUse);

        #endregion
    }
}
