using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;
using System.Dynamic;
using System.Linq.Expressions;
using System.Threading;

public static partial class DbContextExtensions
{

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="updateExpression">The update strategy.</param>
    /// <param name="cancellationToken">Task cancellation token</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(
        this IQueryable<TEntity> query,
        Expression<Func<TEntity, TEntity>> updateExpression,
        System.Threading.CancellationToken cancellationToken) where TEntity : class
    {
        // The empty lambda keeps the bulk operation at its defaults and still gives the core call
        // a customizer that is not null. ConfigureAwait(false) lets the continuation run without
        // the caller's synchronization context.
        return await query.UpdateFromQueryAsync(updateExpression, queryOptions => { }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="updateExpression">The update strategy.</param>
    /// <param name="bulkOperationFactory">A method to customize the bulk operation.</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(
        this IQueryable<TEntity> query,
        Expression<Func<TEntity, TEntity>> updateExpression,
        Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        // CancellationToken.None can never be canceled, so once this update starts it runs until
        // it completes or fails. Only the caller's factory changes the bulk operation.
        return await query.UpdateFromQueryAsync(updateExpression, bulkOperationFactory, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="updateExpression">The update strategy.</param>
    /// <param name="bulkOperationFactory">A method to customize the bulk operation.</param>
    /// <param name="cancellationToken">Task cancellation token</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(
        this IQueryable<TEntity> query,
        Expression<Func<TEntity, TEntity>> updateExpression,
        Action<BulkOperation> bulkOperationFactory,
        CancellationToken cancellationToken) where TEntity : class
    {
        // Every Func<TEntity, TEntity> overload ends up here, with querySql left null. The token
        // goes by ref, but the ref points at this method's own copy, so anything the callee writes
        // to it never reaches the caller's variable.
        return await query
        .UpdateFromQuery(updateExpression, bulkOperationFactory, querySql: null, ref cancellationToken, isAsync: true)
        .ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="expandoObject">The ExpandoObject containing properties to update.</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject) where TEntity : class
    {
        // ExpandoObject implements IDictionary<string, object?>. An argument whose static type is
        // ExpandoObject still binds to these overloads rather than the dictionary ones, because
        // the exact type is the better conversion.
        return await query.UpdateFromQueryAsync(expandoObject, queryOptions => { }, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="expandoObject">The ExpandoObject containing properties to update.</param>
    /// <param name="cancellationToken">Task cancellation token</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject, System.Threading.CancellationToken cancellationToken) where TEntity : class
    {
        // Same default bulk options as the two-argument form, but cancellation follows the
        // caller's token.
        return await query.UpdateFromQueryAsync(expandoObject, queryOptions => { }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="expandoObject">The ExpandoObject containing properties to update.</param>
    /// <param name="bulkOperationFactory">A method to customize the bulk operation.</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        // No token is taken, so the update cannot be canceled once started. The caller's factory
        // adjusts the bulk operation.
        return await query.UpdateFromQueryAsync(expandoObject, bulkOperationFactory, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="expandoObject">The ExpandoObject containing properties to update.</param>
    /// <param name="bulkOperationFactory">A method to customize the bulk operation.</param>
    /// <param name="cancellationToken">Task cancellation token</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject, Action<BulkOperation> bulkOperationFactory, System.Threading.CancellationToken cancellationToken) where TEntity : class
    {
        // Every ExpandoObject overload ends up here. The ref token is this method's copy, so the
        // callee can never change the caller's variable.
        return await query
        .UpdateFromQuery(expandoObject, bulkOperationFactory, querySql: null, ref cancellationToken, isAsync: true)
        .ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="dictionary">The IDictionary (string, object) containing properties to update.</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object?> dictionary) where TEntity : class
    {
        // Overloads are picked by static type. A variable declared as IDictionary<string, object?>
        // binds here even when it holds an ExpandoObject at run time.
        return await query.UpdateFromQueryAsync(dictionary, queryOptions => { }, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="dictionary">The IDictionary (string, object) containing properties to update.</param>
    /// <param name="cancellationToken">Task cancellation token</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object?> dictionary, System.Threading.CancellationToken cancellationToken) where TEntity : class
    {
        // Default bulk options, with cancellation driven by the caller's token.
        return await query.UpdateFromQueryAsync(dictionary, queryOptions => { }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="dictionary">The IDictionary (string, object) containing properties to update.</param>
    /// <param name="bulkOperationFactory">A method to customize the bulk operation.</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object?> dictionary, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        // CancellationToken.None is substituted, so only the factory affects the run.
        return await query.UpdateFromQueryAsync(dictionary, bulkOperationFactory, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="dictionary">The IDictionary (string, object) containing properties to update.</param>
    /// <param name="bulkOperationFactory">A method to customize the bulk operation.</param>
    /// <param name="cancellationToken">Task cancellation token</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object?> dictionary, Action<BulkOperation> bulkOperationFactory, System.Threading.CancellationToken cancellationToken) where TEntity : class
    {
        // Every dictionary overload ends up here, with the same null querySql and by-ref token
        // copy as the other core calls.
        return await query
            .UpdateFromQuery(dictionary, bulkOperationFactory, querySql: null, ref cancellationToken, isAsync: true)
            .ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="updateExpression">The update strategy.</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(
        this IQueryable<TEntity> query,
        Expression<Func<TEntity, object?>> updateExpression) where TEntity : class
    {
        // The result is typed object?, so any lambda body is accepted here. Defaults apply and the
        // update cannot be canceled.
        return await query.UpdateFromQueryAsync(updateExpression, queryOptions => { }, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="updateExpression">The update strategy.</param>
    /// <param name="cancellationToken">Task cancellation token</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(
        this IQueryable<TEntity> query,
        Expression<Func<TEntity, object?>> updateExpression,
        System.Threading.CancellationToken cancellationToken) where TEntity : class
    {
        // When a Func<TEntity, TEntity> overload takes the same other arguments, a lambda whose
        // body has type TEntity binds to that overload, because TEntity is a better return
        // conversion than object. Lambdas returning other types, such as anonymous types, bind
        // here.
        return await query.UpdateFromQueryAsync(updateExpression, queryOptions => { }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="updateExpression">The update strategy.</param>
    /// <param name="bulkOperationFactory">A method to customize the bulk operation.</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(
        this IQueryable<TEntity> query,
        Expression<Func<TEntity, object?>> updateExpression,
        Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        // Cannot be canceled. Only the bulk operation is customized.
        return await query.UpdateFromQueryAsync(updateExpression, bulkOperationFactory, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Update all entities that match the specified query.</summary>
    /// <typeparam name="TEntity">The type of entity being queried and updated.</typeparam>
    /// <param name="query">The source query.</param>
    /// <param name="updateExpression">The update strategy.</param>
    /// <param name="bulkOperationFactory">A method to customize the bulk operation.</param>
    /// <param name="cancellationToken">Task cancellation token</param>
    public async static System.Threading.Tasks.Task<int> UpdateFromQueryAsync<TEntity>(
        this IQueryable<TEntity> query,
        Expression<Func<TEntity, object?>> updateExpression,
        Action<BulkOperation> bulkOperationFactory,
        CancellationToken cancellationToken) where TEntity : class
    {
        // Every Func<TEntity, object?> overload ends up here. querySql stays null and the token is
        // passed by ref, as in the other core calls.
        return await query
        .UpdateFromQuery(updateExpression, bulkOperationFactory, querySql: null, ref cancellationToken, isAsync: true)
        .ConfigureAwait(false);
    }
}
