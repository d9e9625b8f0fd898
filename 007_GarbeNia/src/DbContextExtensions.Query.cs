using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

/// <summary>Deletes and updates the rows a query selects, in one statement each.</summary>
public static partial class DbContextExtensions
{
    /// <summary>Deletes in the database all the rows the query selects.</summary>
    public static int BatchDelete<T>(this IQueryable<T> query) where T : class
    {
        return query.BatchDelete(null);
    }

    /// <summary>Deletes in the database all the rows the query selects, with the operation's settings (BatchTimeout, BatchDeleteBuilder).</summary>
    public static int BatchDelete<T>(this IQueryable<T> query, Action<BulkOperation> options) where T : class
    {
        var batchDelete = new BatchDelete();
        var operation = new BulkOperation();
        options?.Invoke(operation);
        batchDelete.BatchTimeout = operation.BatchTimeout;
        operation.BatchDeleteBuilder?.Invoke(batchDelete);
        return batchDelete.Execute(query);
    }

    /// <summary>Deletes the rows of the query whose columns equal the values of the predicate (column name to value).</summary>
    public static int BulkDelete<T>(this IQueryable<T> query, IDictionary<string, object> predicate) where T : class
    {
        return query.BulkDelete(predicate, null);
    }

    public static int BulkDelete<T>(this IQueryable<T> query, IDictionary<string, object> predicate, Action<BulkOperation> options) where T : class
    {
        var parameter = Expression.Parameter(typeof(T), "x");
        Expression condition = Expression.Constant(true);
        foreach (var item in predicate)
        {
            var member = Expression.PropertyOrField(parameter, item.Key);
            var value = Expression.Constant(item.Value == null ? null : ObjectExtensions.ConvertToType(item.Value, Nullable.GetUnderlyingType(member.Type) ?? member.Type), member.Type);
            condition = Expression.AndAlso(condition, Expression.Equal(member, value));
        }

        return query.Where(Expression.Lambda<Func<T, bool>>(condition, parameter)).BatchDelete(options);
    }

    public static int BulkDelete<T>(this IQueryable<T> query, ExpandoObject predicate) where T : class
    {
        return query.BulkDelete((IDictionary<string, object>)predicate, null);
    }

    public static int BulkDelete<T>(this IQueryable<T> query, ExpandoObject predicate, Action<BulkOperation> options) where T : class
    {
        return query.BulkDelete((IDictionary<string, object>)predicate, options);
    }

    /// <summary>Updates the rows the query selects with the members the selector assigns.</summary>
    public static int BulkUpdate<T>(this IQueryable<T> query, Expression<Func<T, object>> updateSelector) where T : class
    {
        return query.UpdateFromQuery(updateSelector);
    }

    /// <summary>Updates in the database all the rows the query selects: x => new T { Name = "value" }.</summary>
    public static int UpdateFromQuery<T>(this IQueryable<T> query, Expression<Func<T, T>> updateFactory, Action<BulkOperation> options = null) where T : class
    {
        return CreateBatchUpdate(options).Execute(query, updateFactory);
    }

    /// <summary>Updates in the database all the rows the query selects: x => new { Name = "value" }.</summary>
    public static int UpdateFromQuery<T>(this IQueryable<T> query, Expression<Func<T, object>> updateFactory, Action<BulkOperation> options = null) where T : class
    {
        return CreateBatchUpdate(options).Execute(query, updateFactory);
    }

    /// <summary>Updates in the database all the rows the query selects with the values of the object, by property name.</summary>
    public static int UpdateFromQuery<T>(this IQueryable<T> query, ExpandoObject values, Action<BulkOperation> options = null) where T : class
    {
        return CreateBatchUpdate(options).Execute(query, values);
    }

    public static int UpdateFromQuery<T>(this IQueryable<T> query, IDictionary<string, object> values, Action<BulkOperation> options = null) where T : class
    {
        return CreateBatchUpdate(options).Execute(query, values);
    }

    // The asynchronous entries: the update runs on a pool thread; the token stops it only before it starts.
    internal static Task<int> UpdateFromQuery<T>(this IQueryable<T> query, Expression<Func<T, T>> updateFactory, Action<BulkOperation> options, string querySql, ref CancellationToken cancellationToken, bool isAsync) where T : class
    {
        return RunUpdate(() => query.UpdateFromQuery(updateFactory, options), cancellationToken, isAsync);
    }

    internal static Task<int> UpdateFromQuery<T>(this IQueryable<T> query, Expression<Func<T, object>> updateFactory, Action<BulkOperation> options, string querySql, ref CancellationToken cancellationToken, bool isAsync) where T : class
    {
        return RunUpdate(() => query.UpdateFromQuery(updateFactory, options), cancellationToken, isAsync);
    }

    internal static Task<int> UpdateFromQuery<T>(this IQueryable<T> query, ExpandoObject values, Action<BulkOperation> options, string querySql, ref CancellationToken cancellationToken, bool isAsync) where T : class
    {
        return RunUpdate(() => query.UpdateFromQuery(values, options), cancellationToken, isAsync);
    }

    internal static Task<int> UpdateFromQuery<T>(this IQueryable<T> query, IDictionary<string, object> values, Action<BulkOperation> options, string querySql, ref CancellationToken cancellationToken, bool isAsync) where T : class
    {
        return RunUpdate(() => query.UpdateFromQuery(values, options), cancellationToken, isAsync);
    }

    private static Task<int> RunUpdate(Func<int> update, CancellationToken cancellationToken, bool isAsync)
    {
        return isAsync ? Task.Run(update, cancellationToken) : Task.FromResult(update());
    }

    private static BatchUpdate CreateBatchUpdate(Action<BulkOperation> options)
    {
        var batchUpdate = new BatchUpdate();
        var operation = new BulkOperation();
        options?.Invoke(operation);
        batchUpdate.BatchTimeout = operation.BatchTimeout;
        operation.BatchUpdateBuilder?.Invoke(batchUpdate);
        return batchUpdate;
    }

    /// <summary>Saves the changes of the context with Entity Framework's own commands, several per round trip (SQL Server).</summary>
    public static int BatchSaveChanges(this System.Data.Entity.DbContext context, Action<Z.EntityFramework.Extensions.Shared.BatchSaveChanges.BatchSaveChangesOptions> options = null)
    {
        return new AsyncFieldLoader(context).ExecuteBatchSave(options);
    }

    public static Task<int> BatchSaveChangesAsync(this System.Data.Entity.DbContext context, Action<Z.EntityFramework.Extensions.Shared.BatchSaveChanges.BatchSaveChangesOptions> options = null, CancellationToken cancellationToken = default(CancellationToken))
    {
        return new AsyncFieldLoader(context).ExecuteBatchSaveAsync(context, options, cancellationToken);
    }
}
