/*
 * Reaches into Entity Framework Core and LinqKit internals through reflection. Two methods walk a
 * query compiler's class hierarchy for a private field and return its value. SelfCompile wraps a
 * query expression in a lambda over the shared QueryContext parameter, compiles it and logs the
 * planned execution. The two GetInnerForLinqKit overloads peel an expandable LinqKit query back to
 * the query it wraps, so later code sees the underlying provider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Linq;

namespace Z.EntityFramework.Extensions
{
    public static class PublicMethods
    {

        public static object GetQueryContextFactory(object queryCompiler)
        {
            var type = queryCompiler.GetType();
            // Climbs from the runtime type through its base types because GetField with NonPublic
            // only finds private fields declared on that exact type. The first match wins, and
            // null comes back if no type in the chain declares _queryContextFactory.
            while (type != null)
            {
                System.Reflection.FieldInfo field = type.GetField("_queryContextFactory", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (field != null)
                {
                    object value = field.GetValue(queryCompiler);
                    return value;
                }
                type = type.BaseType;
            }

            return null;
        }

        public static object GetDatabase(object queryCompiler)
        {
            var type = queryCompiler.GetType();
            // Same base-type walk as GetQueryContextFactory, here for the _database field.
            while (type != null)
            {
                System.Reflection.FieldInfo field = type.GetField("_database", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (field != null)
                {
                    object value = field.GetValue(queryCompiler);
                    return value;
                }
                type = type.BaseType;
            }

            return null;
        }

        public static Func<QueryContext, TResult> SelfCompile<TResult>(this System.Linq.Expressions.Expression expression,
            QueryCompilationContext queryCompilationContext)
        {
            // The expression must use QueryCompilationContext.QueryContextParameter as its only
            // free parameter, since that exact instance becomes the lambda's parameter.
            System.Linq.Expressions.Expression<Func<QueryContext, TResult>> lambda = System.Linq.Expressions.Expression.Lambda<Func<QueryContext, TResult>>(expression, new System.Linq.Expressions.ParameterExpression[1] { QueryCompilationContext.QueryContextParameter });
            try
            {
                return lambda.Compile();
            }
            finally
            {
                // Placed in finally, so the planned query is logged even when Compile throws.
                queryCompilationContext.Logger.QueryExecutionPlanned(null, new ExpressionPrinter(), lambda);
            }
        }


        // Fix the problem to support LinqKit extension
        public static IQueryable<T> GetInnerForLinqKit<T>(IQueryable<T> query)
        {
            // A null Provider skips unwrapping and returns the query unchanged.
            if (query.Provider != null)
            {
                Type providerType = query.Provider.GetType();
                // Only a generic provider whose definition's full name starts with the expandable
                // provider's name is unwrapped. Any other provider returns the query as given.
                if (providerType.IsGenericType &&
                    providerType.GetGenericTypeDefinition().FullName.StartsWith("LinqKit.ExpandableQueryProvider"))
                {
                    // The property is read from the query object, not from its provider, and may
                    // be non-public.
                    System.Reflection.PropertyInfo queryPropery = query.GetType().GetProperty("InnerQuery",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                    if (queryPropery == null) throw new Exception("Oops! the InnerQuery has not been found from the `LinqKit.ExpandableQueryProvider`");

                    object inner = queryPropery.GetValue(query);
                    // A null or wrongly typed inner value throws instead of falling back to the
                    // wrapped query.
                    if (inner == null || inner is not IQueryable<T> innerQueryable)
                        throw new Exception(
                            "Oops! the query is null or not an `IQueryable<T>` from the `LinqKit.ExpandableQueryProvider`");

                    query = innerQueryable;
                }
            }

            return query;
        }

        /// <summary>
        /// Non-generic twin of the overload above, with the same checks, for callers holding only
        /// an IQueryable.
        /// </summary>
        public static IQueryable GetInnerForLinqKit(IQueryable query)
        {
            if (query.Provider != null)
            {
                Type providerType = query.Provider.GetType();
                if (providerType.IsGenericType &&
                    providerType.GetGenericTypeDefinition().FullName.StartsWith("LinqKit.ExpandableQueryProvider"))
                {
                    System.Reflection.PropertyInfo queryPropery = query.GetType().GetProperty("InnerQuery",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                    if (queryPropery == null) throw new Exception("Oops! the InnerQuery has not been found from the `LinqKit.ExpandableQueryProvider`");

                    object inner = queryPropery.GetValue(query);
                    if (inner == null || inner is not IQueryable innerQueryable)
                        throw new Exception(
                            "Oops! the query is null or not an `IQueryable<T>` from the `LinqKit.ExpandableQueryProvider`");

                    query = innerQueryable;
                }
            }

            return query;
        }

    }
}
