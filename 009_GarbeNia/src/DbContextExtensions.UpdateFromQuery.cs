using System;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Dynamic;
using Z.EntityFramework.Extensions;
using GarbeNia;
using Z.EntityFramework.Extensions.Core;

namespace Z.EntityFramework.Extensions;

/// <summary>
/// Entity Framework extensions methods
/// </summary>
public static partial class DbContextExtensions
{
    #region .UpdateFromQuery()

    internal static int ExecuteBatchUpdate<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, Action<BulkOperation> bulkOperationFactory, bool async) where TEntity : class
    {
        BatchUpdate batchUpdate = new BatchUpdate();

        // The global builder runs first and the per-call builder after it, so per-call
        // settings overwrite global ones on the same BatchUpdate.
        if (BatchUpdateManager.BatchUpdateBuilder != null)
        {
            BatchUpdateManager.BatchUpdateBuilder(batchUpdate);
        }

        // Without a factory no BulkOperation is created, and the per-call builder is skipped.
        if (bulkOperationFactory != null)
        {
            BulkOperation bulkOperation = new BulkOperation();
            bulkOperationFactory(bulkOperation);

            if (bulkOperation.BatchUpdateBuilder != null)
            {
                bulkOperation.BatchUpdateBuilder(batchUpdate);
            }

            // Zero means not set: the BatchUpdate default size is kept, so an explicit 0 can never
            // be passed through.
            if (bulkOperation.BatchSize != 0)
            {
                batchUpdate.BatchSize = bulkOperation.BatchSize;
            }

            batchUpdate.BulkOperation = bulkOperation;
        }

        // The async flag is accepted but not used on this path; Execute runs synchronously.
        return batchUpdate.Execute(query, updateExpression);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="expandoObject">An System.Dynamic.ExpandoObject object instance used to update entities with.</param>
    /// <returns>The number of rows updated in the database.</returns>
    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject) where TEntity : class
    {
        // ExpandoObject implements IDictionary<string, object>, so the dynamic members become the
        // keys checked against entity properties.
        return query.UpdateFromQuery((IDictionary<string, object>)expandoObject, null);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="expandoObject">An System.Dynamic.ExpandoObject object instance used to update entities with.</param>
    /// <param name="bulkOperationFactory">Allow to customize the bulk update and options.</param>
    /// <returns>The number of rows updated in the database.</returns>
    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        return query.UpdateFromQuery((IDictionary<string, object>)expandoObject, bulkOperationFactory);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="dictionary">A list of properties name and their respective new values used to update entities with.</param>
    /// <returns>The number of rows updated in the database.</returns>
    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object> dictionary) where TEntity : class
    {
        return query.UpdateFromQuery(dictionary, null);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="dictionary">A list of properties name and their respective new values used to update entities with.</param>
    /// <param name="bulkOperationFactory">Allow to customize the bulk update and options.</param>
    /// <returns>The number of rows updated in the database.</returns>
    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object> dictionary, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        Type type = typeof(TEntity);

        // model
        NewExpression newExpression = Expression.New(type.GetConstructor(
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[0], null));

        // bindings
        List<MemberAssignment> memberBindings = new List<MemberAssignment>();
        // Each key must name an entity property, and the match is exact and case-sensitive; a
        // missing key throws at once, before any SQL is built. An empty dictionary yields a member
        // init with no bindings.
        foreach (var item in dictionary)
        {
            // get property name
            PropertyInfo property = type.GetProperty(item.Key, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (property == null) throw new Exception(string.Format("The property '{0}' doesn't exists for the entity type '{1}'", item.Key, type.Name));

            // expression value
            Expression value = Expression.Constant(item.Value);
            // Values that already have the exact property type skip the Convert node. A derived
            // type or an implementing type still gets one.
            if (value.Type != property.PropertyType)
            {
                value = Expression.Convert(value, property.PropertyType);
            }

            // property assignment
            memberBindings.Add(Expression.Bind(property, value));
        }
        MemberInitExpression memberInitExpression = Expression.MemberInit(newExpression, memberBindings);

        // Lambda
        ParameterExpression e = Expression.Parameter(type);
        Expression<Func<TEntity, TEntity>> updateExpression = Expression.Lambda<Func<TEntity, TEntity>>(memberInitExpression, e);

        return query.UpdateFromQuery(updateExpression, bulkOperationFactory);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="updateExpression">An expression updating values in the new TEntity instance.</param>
    /// <returns>The number of rows updated in the database.</returns>
    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression) where TEntity : class
    {
        return query.UpdateFromQuery(updateExpression, null);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="updateExpression">An expression updating values in the new TEntity instance.</param>
    /// <param name="bulkOperationFactory">Allow to customize the bulk update and options.</param>
    /// <returns>The number of rows updated in the database.</returns>
    public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        // Passes async false; this is the synchronous path into the shared builder.
        return BuildAndExecuteUpdate(query, updateExpression, bulkOperationFactory, false);
    }

    /// <summary>
    /// Rewrites x =&gt; new { A = ..., B = ... } into x =&gt; new TEntity { A = ..., B = ... }, the
    /// shape ExecuteBatchUpdate expects, checking each anonymous member against TEntity.
    /// </summary>
    internal static int BuildAndExecuteUpdate<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression, Action<BulkOperation> bulkOperationFactory, bool async) where TEntity : class
    {
        // Convert anonymous object to MemberInitExpression

        // body must be a `new`
        NewExpression newExpression = updateExpression.Body as NewExpression;
        // Only a body that is itself a new expression is accepted; a body boxed to object, such as
        // a value-typed expression, arrives as a Convert node and fails here.
        if (newExpression == null) throw new Exception("Oops! Invalid update expression, the body is not a NewExpression. Please refer to the documentation to get examples about how to use this feature.");

        // Support only for AnonymousObject
        Type newType = newExpression.Type;
        // Only anonymous types pass: the compiler-generated name begins with this prefix, and a
        // named class or a tuple built with new is rejected here even when its members match
        // entity properties.
        if (!newType.Name.StartsWith("<>f__AnonymousType", StringComparison.OrdinalIgnoreCase)) throw new Exception("Oops! The NewExpression doesn't use an Anonymous Type. Please refer to the documentation to get examples about how to use this feature.");

        Type type = typeof(TEntity);

        // model
        NewExpression _newExpression = Expression.New(type.GetConstructor(
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[0], null));

        // bindings
        ReadOnlyCollection<Expression> modelArguments = newExpression.Arguments;
        PropertyInfo[] modelProperties = newType.GetProperties();
        List<string> propertiesNotExists = new List<string>();
        List<MemberAssignment> memberBindings = new List<MemberAssignment>();
        // Pairing by index assumes the anonymous type's properties come back in the same order as
        // the constructor arguments; the value bound to a property is modelArguments[i], so a
        // change in that order would swap values between columns.
        for (int i = 0; i < modelProperties.Length; i++)
        {
            // get property name
            PropertyInfo property = type.GetProperty(modelProperties[i].Name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // A property found on the entity whose value is not itself a new expression is bound
            // as is. A nested new goes to the branch below, and any name missing from the entity
            // falls through to propertiesNotExists.
            if (property != null)
            {
                // assign the value expression directly
                if (!(modelArguments[i] is NewExpression))
                {
                    MemberAssignment subMemberBinding = Expression.Bind(property, modelArguments[i]);
                    memberBindings.Add(subMemberBinding);
                    continue;
                }
            }

            // anonymous property type
            if (property != null)
            {
                var exp = modelArguments[i] as NewExpression;
                if (exp != null)
                {
                    // A nested anonymous object is turned into a member init of the property's
                    // declared type, so that type needs a parameterless constructor, public or
                    // not. Without one, GetConstructor returns null and Expression.New throws.
                    Type subNewType = property.PropertyType;

                    NewExpression subNewExpression = Expression.New(subNewType.GetConstructor(
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[0], null));

                    Type subExpressionType = exp.Type;

                    if (!subExpressionType.Name.StartsWith("<>f__AnonymousType", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("Oops! An anonymous type was expected in the `NewExpression` for `UpdateFromQuery`.");
                    }

                    var subNewModelArguments = exp.Arguments;
                    var subNewModelProperties = subExpressionType.GetProperties();

                    List<MemberAssignment> subNewMemberBindings = new List<MemberAssignment>();
                    // Only one level of nesting is supported: a new expression inside the nested
                    // object is not expanded and is reported as a missing property, named as
                    // Type.Property.
                    for (int j = 0; j < subNewModelProperties.Length; j++)
                    {
                        var subProperty = subNewType.GetProperty(subNewModelProperties[j].Name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        if (subProperty != null)
                        {
                            // assign the value expression directly
                            if (!(subNewModelArguments[j] is NewExpression))
                            {
                                MemberAssignment subSubMemberBinding = Expression.Bind(subProperty, subNewModelArguments[j]);
                                subNewMemberBindings.Add(subSubMemberBinding);
                                continue;
                            }
                        }

                        // Both names that do not exist and deeper nested objects end up here, so
                        // one error message can list several problems at once.
                        propertiesNotExists.Add(subNewType.Name + "." + subNewModelProperties[j].Name);
                    }

                    MemberInitExpression subNewMemberInitExpression = Expression.MemberInit(subNewExpression, subNewMemberBindings);
                    MemberAssignment subMemberBinding = Expression.Bind(property, subNewMemberInitExpression);
                    memberBindings.Add(subMemberBinding);
                    continue;
                }
            }

            propertiesNotExists.Add(modelProperties[i].Name);
        }
        // All properties are checked before anything throws, so the exception names every unknown
        // member in a single pass rather than only the first.
        if (propertiesNotExists.Count > 0)
        {
            throw new Exception(string.Format("Oops! The following property '{0}' doesn't exists but has been used when creating the Anonymous Type. Please refer to the documentation to get examples about how to use this feature.", string.Join(", ", propertiesNotExists)));
        }

        MemberInitExpression memberInitExpression = Expression.MemberInit(_newExpression, memberBindings);

        // Lambda
        ParameterExpression e = updateExpression.Parameters[0];
        // The original lambda's parameter is reused, so references to it inside the reused
        // argument expressions stay bound.
        Expression<Func<TEntity, TEntity>> _updateExpression = Expression.Lambda<Func<TEntity, TEntity>>(memberInitExpression, e);

        return query.ExecuteBatchUpdate(_updateExpression, bulkOperationFactory, async);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="updateExpression">An expression updating values in the new TEntity instance.</param>
    /// <returns>A Task containing The number of rows updated in the database.</returns>
    public static Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression) where TEntity : class
    {
        return UpdateFromQueryAsync<TEntity>(query, updateExpression, null);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="updateExpression">An expression updating values in the new TEntity instance.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing The number of rows updated in the database.</returns>
    public static Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, CancellationToken cancellationToken) where TEntity : class
    {
        return UpdateFromQueryAsync<TEntity>(query, updateExpression, null, cancellationToken);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="updateExpression">An expression updating values in the new TEntity instance.</param>
    /// <param name="bulkOperationFactory">Allow to customize the bulk update and options.</param>
    /// <returns>A Task containing The number of rows updated in the database.</returns>
    public static Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        // Passes CancellationToken.None, so this overload cannot be cancelled.
        return UpdateFromQueryInternalAsync(query, updateExpression, bulkOperationFactory, CancellationToken.None);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="updateExpression">An expression updating values in the new TEntity instance.</param>
    /// <param name="bulkOperationFactory">Allow to customize the bulk update and options.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing The number of rows updated in the database.</returns>
    public static Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
    {
        return UpdateFromQueryInternalAsync(query, updateExpression, bulkOperationFactory, cancellationToken);
    }

    internal static Task<int> UpdateFromQueryInternalAsync<TEntity>(IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
    {
        return Task.Run(() => query.ExecuteBatchUpdate(updateExpression, bulkOperationFactory, true), cancellationToken);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="expandoObject">An System.Dynamic.ExpandoObject object instance used to update entities with.</param>
    /// <returns>A Task containing The number of rows updated in the database.</returns>
    public static Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject) where TEntity : class
    {
        // With a null factory and no token, the update runs with default options and cannot be
        // cancelled.
        return query.UpdateFromQueryAsync((IDictionary<string, object>)expandoObject, null, CancellationToken.None);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="expandoObject">An System.Dynamic.ExpandoObject object instance used to update entities with.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing The number of rows updated in the database.</returns>
    public static Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject, CancellationToken cancellationToken) where TEntity : class
    {
        return query.UpdateFromQueryAsync((IDictionary<string, object>)expandoObject, null, cancellationToken);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="expandoObject">An System.Dynamic.ExpandoObject object instance used to update entities with.</param>
    /// <param name="bulkOperationFactory">Allow to customize the bulk update and options.</param>
    /// <returns>A Task containing The number of rows updated in the database.</returns>
    public static Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        return query.UpdateFromQueryAsync((IDictionary<string, object>)expandoObject, bulkOperationFactory, CancellationToken.None);
    }

    /// <summary>
    /// Execute an update of all entities in the query.
    /// <para>This extension uses a single SQL query using a WHERE condition.</para>
    /// </summary>
    /// <param name="query">An IQueryable, as IQueryable&lt;TEntity&gt; type, to use to select entities to be updated.</param>
    /// <param name="expandoObject">An System.Dynamic.ExpandoObject object instance used to update entities with.</param>
    /// <param name="bulkOperationFactory">Allow to customize the bulk update and options.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing The number of rows updated in the database.</returns>
    public static Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
    {
        return query.UpdateFromQueryAsync((IDictionary<string, object>)expandoObject, bulkOperationFactory, cancellationToken);
    }
    #endregion
}
