/*
 * Provides extension methods on IQueryable that run a set-based update or delete through
 * Z.EntityFramework.Extensions. Each update overload turns its input into one
 * Expression<Func<TEntity, TEntity>> whose body is a member-init of a fresh entity. A dictionary
 * or ExpandoObject becomes one constant binding per key, and an anonymous-type projection becomes
 * bindings that may nest one level deep. ExecuteUpdateFromExpression then configures a BatchUpdate
 * from the global builder, the caller's BulkOperation settings and its batch size, and executes it
 * against the query. The async overloads run the synchronous path on the thread pool through
 * Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

// ReSharper disable once CheckNamespace
public static partial class DbContextExtensions
{
    public static async Task<int> DeleteFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
    {
        // The delete runs on a thread-pool thread through Task.Run, and the token is passed only
        // to Task.Run, which checks it before the work starts; once the delete has begun, the
        // token does not stop it.
        return await Task.Run(() => query.DeleteFromQuery(bulkOperationFactory), cancellationToken).ConfigureAwait(false);
    }

    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression) where TEntity : class
    {
        return query.UpdateFromQuery(updateExpression, null);
    }

    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        const bool isAlreadyTransaction = false;
        // The isAlreadyTransaction flag is passed on but is not read in
        // ExecuteUpdateFromExpression, so its value has no effect on how the update runs.
        return query.ExecuteUpdateFromExpression(updateExpression, bulkOperationFactory, isAlreadyTransaction);
    }

    /// <summary>
    /// Builds a BatchUpdate, layers its settings and runs it, returning the count that
    /// BatchUpdate.Execute gives for the query and the member-init expression.
    /// </summary>
    internal static int ExecuteUpdateFromExpression<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, Action<BulkOperation> bulkOperationFactory, bool isAlreadyTransaction) where TEntity : class
    {
        var batchUpdate = new BatchUpdate();

        // With no factory, the BatchUpdate runs with only the global builder applied and no
        // BulkOperation attached.
        if (bulkOperationFactory != null)
        {
            var bulkOperation = new BulkOperation();
            // The caller's factory fills in the BulkOperation before any builder runs, so the
            // BatchUpdateBuilder and BatchSize it sets are available to the steps below.
            bulkOperationFactory.Invoke(bulkOperation);

            if (BatchUpdateManager.BatchUpdateBuilder != null)
            {
                // The global builder runs first and the per-operation builder runs after it, so
                // any setting they both touch ends with the per-operation value.
                BatchUpdateManager.BatchUpdateBuilder.Invoke(batchUpdate);
            }

            if (bulkOperation.BatchUpdateBuilder != null)
            {
                bulkOperation.BatchUpdateBuilder.Invoke(batchUpdate);
            }

            // A BatchSize of 0 counts as not set. For example, a factory that sets BatchSize to
            // 500 replaces whatever size the builders chose, while leaving it at 0 keeps the
            // builders' value.
            if (bulkOperation.BatchSize != 0)
            {
                batchUpdate.BatchSize = bulkOperation.BatchSize;
            }

            // The BulkOperation is attached only when the caller supplies a factory.
            batchUpdate.BulkOperation = bulkOperation;
        }
        else if (BatchUpdateManager.BatchUpdateBuilder != null)
        {
            BatchUpdateManager.BatchUpdateBuilder.Invoke(batchUpdate);
        }

        return batchUpdate.Execute(query, updateExpression);
    }

    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject) where TEntity : class
    {
        return query.UpdateFromQuery(expandoObject, null);
    }

    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        return query.UpdateFromQuery(expandoObject as IDictionary<string, object>, bulkOperationFactory);
    }

    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object> dictionary) where TEntity : class
    {
        return query.UpdateFromQuery(dictionary, null);
    }

    /// <summary>
    /// Turns each dictionary entry into a property binding on a new TEntity and passes the
    /// resulting lambda to the expression overload. TEntity must have a parameterless constructor,
    /// public or not, for Expression.New to succeed.
    /// </summary>
    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object> dictionary, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        var entityType = typeof(TEntity);
        var bindings = new List<MemberAssignment>();
        // The lambda body starts from a freshly constructed entity, and only the bindings added
        // below describe which columns change.
        var newEntity = Expression.New(entityType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[0], null));

        using (var enumerator = dictionary.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                var item = enumerator.Current;

                // Key lookup on the entity type is case-sensitive and includes non-public instance
                // properties. An unknown key throws before any query is built, so a partial update
                // never runs.
                var property = entityType.GetProperty(item.Key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property == null)
                {
                    throw new Exception(string.Format("The property '{0}' doesn't exists for the entity type '{1}'", item.Key, entityType.Name));
                }

                Expression value = Expression.Constant(item.Value);
                // Each value becomes a constant of its own runtime type and is converted when that
                // type differs from the property type. For example, the int value 5 for a long
                // property gives Convert(Constant(5), Int64).
                if (value.Type != property.PropertyType)
                {
                    value = Expression.Convert(value, property.PropertyType);
                }
                bindings.Add(Expression.Bind(property, value));
            }
        }

        var memberInit = Expression.MemberInit(newEntity, bindings);
        // The parameter is not used in the body. It exists only so the lambda has the
        // Func<TEntity, TEntity> shape that the update path expects.
        var parameter = Expression.Parameter(entityType);
        var lambda = Expression.Lambda<Func<TEntity, TEntity>>(memberInit, parameter);

        return query.UpdateFromQuery(lambda, bulkOperationFactory);
    }

    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression) where TEntity : class
    {
        return query.UpdateFromQuery(updateExpression, null);
    }

    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        const bool isAlreadyTransaction = false;
        return query.ExecuteUpdateFromAnonymousType(updateExpression, bulkOperationFactory, isAlreadyTransaction);
    }

    /// <summary>
    /// Rewrites a projection such as x =&gt; new { Name = "A", Address = new { City = "B" } } into
    /// x =&gt; new TEntity { Name = "A", Address = new AddressType { City = "B" } } and runs it
    /// through ExecuteUpdateFromExpression.
    /// </summary>
    internal static int ExecuteUpdateFromAnonymousType<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression, Action<BulkOperation> bulkOperationFactory, bool isAlreadyTransaction) where TEntity : class
    {
        var newExpression = updateExpression.Body as NewExpression;
        if (newExpression == null)
        {
            throw new Exception("Oops! Invalid update expression, the body is not a NewExpression. Please refer to the documentation to get examples about how to use this feature.");
        }

        var anonymousType = newExpression.Type;

        // This matches the type-name prefix that C# anonymous types carry, so a body that is a new
        // of a named class is rejected even though it is a NewExpression.
        if (!anonymousType.Name.StartsWith("<>f__AnonymousType", StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception("Oops! The NewExpression doesn't use an Anonymous Type. Please refer to the documentation to get examples about how to use this feature.");
        }

        var entityType = typeof(TEntity);

        var newEntity = Expression.New(entityType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[0], null));

        var arguments = newExpression.Arguments;
        var anonymousProperties = anonymousType.GetProperties();
        var bindings = new List<MemberAssignment>();
        var missingProperties = new List<string>();

        // Each anonymous property is paired with the constructor argument at the same position,
        // because the anonymous type's constructor takes its members as arguments.
        for (var index = 0; index < anonymousProperties.Length; index++)
        {
            var property = entityType.GetProperty(anonymousProperties[index].Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A plain argument, such as a constant, a captured value or an expression over the
            // parameter, is bound directly to the entity property with the same name.
            if (property != null && !(arguments[index] is NewExpression))
            {
                var binding = Expression.Bind(property, arguments[index]);
                bindings.Add(binding);
                continue;
            }

            // Missing names are collected instead of thrown at once, so one exception lists every
            // unknown property.
            if (property == null)
            {
                missingProperties.Add(anonymousProperties[index].Name);
                continue;
            }

            // From here on, the property exists and its argument is itself a new-expression, so it
            // is treated as an update of a nested object, such as a complex property.
            var nestedExpression = (NewExpression)arguments[index];
            var propertyType = property.PropertyType;
            var nestedType = nestedExpression.Type;
            var nestedBindings = new List<MemberAssignment>();
            // The nested property type also needs a parameterless constructor, public or not.
            var nestedNew = Expression.New(propertyType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[0], null));

            if (!nestedType.Name.StartsWith("<>f__AnonymousType", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Oops! An anonymous type was expected in the `NewExpression` for `UpdateFromQuery`.");
            }

            var nestedArguments = nestedExpression.Arguments;
            var nestedProperties = nestedType.GetProperties();
            for (var nestedIndex = 0; nestedIndex < nestedProperties.Length; nestedIndex++)
            {
                var nestedProperty = propertyType.GetProperty(nestedProperties[nestedIndex].Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Only one level of nesting is handled. A nested member whose argument is itself a
                // new-expression is reported as missing, the same as a name that does not exist on
                // the nested type.
                if (nestedProperty != null && !(nestedArguments[nestedIndex] is NewExpression))
                {
                    var nestedBinding = Expression.Bind(nestedProperty, nestedArguments[nestedIndex]);
                    nestedBindings.Add(nestedBinding);
                    continue;
                }

                // Missing nested members are reported as TypeName.Member, for example
                // "Address.Zip", so they can be told apart from top-level names.
                missingProperties.Add(propertyType.Name + "." + nestedProperties[nestedIndex].Name);
            }

            var nestedMemberInit = Expression.MemberInit(nestedNew, nestedBindings);
            var propertyBinding = Expression.Bind(property, nestedMemberInit);
            bindings.Add(propertyBinding);
        }

        if (missingProperties.Count > 0)
        {
            throw new Exception(string.Format("Oops! The following property '{0}' doesn't exists but has been used when creating the Anonymous Type. Please refer to the documentation to get examples about how to use this feature.", string.Join(", ", missingProperties)));
        }

        var memberInit = Expression.MemberInit(newEntity, bindings);
        var parameter = Expression.Parameter(entityType);
        var lambda = Expression.Lambda<Func<TEntity, TEntity>>(memberInit, parameter);

        // This calls the internal executor directly and not the public overload, so the caller's
        // isAlreadyTransaction value is passed on unchanged.
        return query.ExecuteUpdateFromExpression(lambda, bulkOperationFactory, isAlreadyTransaction);
    }

    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression) where TEntity : class
    {
        return await Task.Run(() => query.UpdateFromQuery(updateExpression)).ConfigureAwait(false);
    }

    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, CancellationToken cancellationToken) where TEntity : class
    {
        // As with the delete, the token only prevents the task from starting. An update that has
        // already started runs to completion.
        return await Task.Run(() => query.UpdateFromQuery(updateExpression), cancellationToken).ConfigureAwait(false);
    }

    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        return await Task.Run(() => query.UpdateFromQuery(updateExpression, bulkOperationFactory)).ConfigureAwait(false);
    }

    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
    {
        return await Task.Run(() => query.UpdateFromQuery(updateExpression, bulkOperationFactory), cancellationToken).ConfigureAwait(false);
    }

    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject) where TEntity : class
    {
        // Goes through the ExpandoObject overload, which treats the object as its
        // IDictionary<string, object> view, so each dynamic member name must match an entity
        // property.
        return await Task.Run(() => query.UpdateFromQuery(expandoObject)).ConfigureAwait(false);
    }

    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject, CancellationToken cancellationToken) where TEntity : class
    {
        return await Task.Run(() => query.UpdateFromQuery(expandoObject), cancellationToken).ConfigureAwait(false);
    }
}
