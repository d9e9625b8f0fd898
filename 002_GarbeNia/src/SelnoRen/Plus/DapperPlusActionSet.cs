using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;

namespace SelnoRen.Plus;

/// <summary>
/// An action set: created with items and an action kind, it runs that action at once. Its Bulk*
/// methods run further actions with the same connection, transaction, context and options.
/// </summary>
public class DapperPlusActionSet<TEntity> : BaseDapperPlusActionSet
{
    public DapperPlusActionSet(DapperPlusContext context, IDbConnection connection, string mapperKey, DapperPlusActionKind actionKind, IEnumerable<TEntity> items, params Func<TEntity, object>[] selectors)
        : base(context, connection, null)
    {
        Run(mapperKey, actionKind, items, selectors);
    }

    public DapperPlusActionSet(DapperPlusContext context, IDbConnection connection, string mapperKey, DapperPlusActionKind actionKind, TEntity item, params Func<TEntity, object>[] selectors)
        : this(context, connection, mapperKey, actionKind, new List<TEntity> { item }, selectors)
    {
    }

    public DapperPlusActionSet(DapperPlusContext context, IDbTransaction transaction, string mapperKey, DapperPlusActionKind actionKind, IEnumerable<TEntity> items, params Func<TEntity, object>[] selectors)
        : base(context, null, transaction)
    {
        Run(mapperKey, actionKind, items, selectors);
    }

    public DapperPlusActionSet(DapperPlusContext context, IDbTransaction transaction, string mapperKey, DapperPlusActionKind actionKind, TEntity item, params Func<TEntity, object>[] selectors)
        : this(context, transaction, mapperKey, actionKind, new List<TEntity> { item }, selectors)
    {
    }

    /// <summary>An action set with nothing run yet, whose operations get the token.</summary>
    public DapperPlusActionSet(DapperPlusContext context, IDbConnection connection, CancellationToken cancellationToken)
        : base(context, connection, null)
    {
        CancellationToken = cancellationToken;
    }

    public DapperPlusActionSet(DapperPlusContext context, IDbTransaction transaction, CancellationToken cancellationToken)
        : base(context, null, transaction)
    {
        CancellationToken = cancellationToken;
    }

    internal DapperPlusActionSet(BaseDapperPlusActionSet actionSet) : base(actionSet)
    {
    }

    internal DapperPlusActionSet(DapperPlusContext context, IDbConnection connection, IDbTransaction transaction, Action<BulkOperation> bulkOptionsBuilder)
        : base(context, connection, transaction)
    {
        BulkOptionsBuilder = bulkOptionsBuilder;
    }

    public DapperPlusActionSet<T> BulkInsert<T>(string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors) => RunNext(mapperKey, DapperPlusActionKind.Insert, items, selectors);

    public DapperPlusActionSet<T> BulkUpdate<T>(string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors) => RunNext(mapperKey, DapperPlusActionKind.Update, items, selectors);

    public DapperPlusActionSet<T> BulkDelete<T>(string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors) => RunNext(mapperKey, DapperPlusActionKind.Delete, items, selectors);

    public DapperPlusActionSet<T> BulkMerge<T>(string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors) => RunNext(mapperKey, DapperPlusActionKind.Merge, items, selectors);

    public DapperPlusActionSet<T> BulkSynchronize<T>(string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors) => RunNext(mapperKey, DapperPlusActionKind.Synchronize, items, selectors);

    public Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors) => RunNextAsync(mapperKey, DapperPlusActionKind.Insert, items, selectors);

    public Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(string mapperKey, T item, params Func<T, object>[] selectors) => RunNextAsync(mapperKey, DapperPlusActionKind.Insert, new List<T> { item }, selectors);

    public Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors) => RunNextAsync(mapperKey, DapperPlusActionKind.Update, items, selectors);

    public Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(string mapperKey, T item, params Func<T, object>[] selectors) => RunNextAsync(mapperKey, DapperPlusActionKind.Update, new List<T> { item }, selectors);

    public Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors) => RunNextAsync(mapperKey, DapperPlusActionKind.Delete, items, selectors);

    public Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(string mapperKey, T item, params Func<T, object>[] selectors) => RunNextAsync(mapperKey, DapperPlusActionKind.Delete, new List<T> { item }, selectors);

    public Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors) => RunNextAsync(mapperKey, DapperPlusActionKind.Merge, items, selectors);

    public Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(string mapperKey, T item, params Func<T, object>[] selectors) => RunNextAsync(mapperKey, DapperPlusActionKind.Merge, new List<T> { item }, selectors);

    public Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors) => RunNextAsync(mapperKey, DapperPlusActionKind.Synchronize, items, selectors);

    public Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(string mapperKey, T item, params Func<T, object>[] selectors) => RunNextAsync(mapperKey, DapperPlusActionKind.Synchronize, new List<T> { item }, selectors);

    public Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(string mapperKey, params T[] items) => RunNextAsync(mapperKey, DapperPlusActionKind.Insert, items, null);

    public Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(string mapperKey, params T[] items) => RunNextAsync(mapperKey, DapperPlusActionKind.Update, items, null);

    public Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(string mapperKey, params T[] items) => RunNextAsync(mapperKey, DapperPlusActionKind.Delete, items, null);

    public Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(string mapperKey, params T[] items) => RunNextAsync(mapperKey, DapperPlusActionKind.Merge, items, null);

    public Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(string mapperKey, params T[] items) => RunNextAsync(mapperKey, DapperPlusActionKind.Synchronize, items, null);

    private DapperPlusActionSet<T> RunNext<T>(string mapperKey, DapperPlusActionKind actionKind, IEnumerable<T> items, Func<T, object>[] selectors)
    {
        var actionSet = new DapperPlusActionSet<T>(this);
        actionSet.Run(mapperKey, actionKind, items, selectors);
        return actionSet;
    }

    /// <summary>The action runs on the thread pool; the token stops it only before it starts.</summary>
    private Task<DapperPlusActionSetForAsync<T>> RunNextAsync<T>(string mapperKey, DapperPlusActionKind actionKind, IEnumerable<T> items, Func<T, object>[] selectors)
    {
        return Task.Run(() =>
        {
            var actionSet = new DapperPlusActionSetForAsync<T>(this);
            actionSet.Run(mapperKey, actionKind, items, selectors);
            return actionSet;
        }, CancellationToken);
    }
}
