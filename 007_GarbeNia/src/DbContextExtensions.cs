using System;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Data.Common;
using System.Transactions;
using Transaction = System.Transactions.Transaction;
using TransactionScope = System.Transactions.TransactionScope;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core;
using Z.EntityFramework.Extensions.Core.Mapping;

public static partial class DbContextExtensions
{
    public static Task<int> InsertFromQueryAsync<TEntity>(this IQueryable<TEntity> query, string schemaName, string tableName, Expression<Func<TEntity, object>> selectExpression, CancellationToken cancellationToken = default)
	    where TEntity : class
    {
        // Only the table name is given here. The table type is passed as null and the database
        // name is null, so exactly one way of naming the destination table is set.
        return query.BuildInsertFromQuery(databaseName: null, schemaName, tableName: tableName, tableType: null, selectExpression, cancellationToken);
    }

    public static Task<int> InsertFromQueryAsync<TEntity>(this IQueryable<TEntity> query, string schemaName, Type tableType, Expression<Func<TEntity, object>> selectExpression, CancellationToken cancellationToken = default)
	    where TEntity : class
    {
        // Here the destination is named by a CLR type instead of a string. The table name is null
        // and the database name is null.
        return query.BuildInsertFromQuery(databaseName: null, schemaName, tableName: null, tableType: tableType, selectExpression, cancellationToken);
    }

    public static Task<int> InsertFromQueryAsync<TEntity>(this IQueryable<TEntity> query, string databaseName, string schemaName, string tableName, Expression<Func<TEntity, object>> selectExpression, CancellationToken cancellationToken = default)
	    where TEntity : class
    {
        // This form is the same as the schema-and-name overload, but it also carries a database
        // name.
        return query.BuildInsertFromQuery(databaseName, schemaName, tableName: tableName, tableType: null, selectExpression, cancellationToken);
    }

    public static Task<int> InsertFromQueryAsync<TEntity>(this IQueryable<TEntity> query, string databaseName, string schemaName, Type tableType, Expression<Func<TEntity, object>> selectExpression, CancellationToken cancellationToken = default)
	    where TEntity : class
    {
        // This form is the same as the schema-and-type overload, but it also carries a database
        // name.
        return query.BuildInsertFromQuery(databaseName, schemaName, tableName: null, tableType: tableType, selectExpression, cancellationToken);
    }

    public static Task<int> InsertFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Action<BatchInsert<TEntity>> batchInsertBuilder, CancellationToken cancellationToken = default)
	    where TEntity : class
    {
        // The caller's builder is passed straight through, so the caller sets the destination and
        // the select expression directly.
        return ExecuteInsertFromQuery(query, batchInsertBuilder, cancellationToken);
    }

    internal static Task<int> BuildInsertFromQuery<TEntity>(this IQueryable<TEntity> query, string databaseName, string schemaName, 
        string tableName, Type tableType, Expression<Func<TEntity, object>> selectExpression, CancellationToken cancellationToken = default)
		where TEntity : class
    {
        // This closure only records the destination; nothing is assigned until the insert builder
        // invokes it. All five fields are always written, including the null ones, so a null name
        // or type clears that field rather than leaving it as it was.
        Action<BatchInsert<TEntity>> batchInsertBuilder = batchInsert => {
            batchInsert.TableName = tableName;
            batchInsert.TableType = tableType;
            batchInsert.DatabaseName = databaseName;
            batchInsert.SchemaName = schemaName;
            batchInsert.SelectExpression = selectExpression;
        };

        return ExecuteInsertFromQuery(query, batchInsertBuilder, cancellationToken);
    }

    /// <summary>The synchronous insert from query, into the given destination (null: the entity's own table).</summary>
    internal static int InsertFromQuery<TEntity>(IQueryable<TEntity> query, string databaseName, string schemaName,
        string tableName, Type tableType, Expression<Func<TEntity, object>> selectExpression)
        where TEntity : class
    {
        return new InsertFromQueryBuilder<TEntity>().Execute(query, batchInsert =>
        {
            batchInsert.TableName = tableName;
            batchInsert.TableType = tableType;
            batchInsert.DatabaseName = databaseName;
            batchInsert.SchemaName = schemaName;
            batchInsert.SelectExpression = selectExpression;
        });
    }

    internal static Task<int> ExecuteInsertFromQuery<TEntity>(this IQueryable<TEntity> query, 
        Action<BatchInsert<TEntity>> batchInsertBuilder, CancellationToken cancellationToken = default)
		where TEntity : class
    {
        // A new builder is created on every call, so no state carries over between
        // insert-from-query calls.
        var manager = new InsertFromQueryBuilder<TEntity>();
        return manager.ExecuteAsync(query, batchInsertBuilder, cancellationToken);
    }

    /// <summary>
    /// Sets AutoMapExpression and AutoMapOutputExpression value in BulkOperation configuration.
    /// </summary>
    internal static Action<EntityBulkOperation<T>> WrapBulkOperationFactory<T>(this Action<EntityBulkOperation<T>> @this)
	    where T : class
	{
        // The returned wrapper always runs the caller's callback first, so the checks below see
        // the comparison mode the caller chose. Only a mode of MappedAttributePriority is
        // rewritten; every other mode, and any expression the caller set under it, passes through
        // unchanged.
        return bulkOperation =>
        {
            // A null callback is allowed. The wrapper then only applies the checks below to the
            // operation's own settings.
            @this?.Invoke(bulkOperation);

            // Under MappedAttributePriority, the mapping expression is built here from T and the
            // mode is switched to RegularMatching. From then on the operation carries a prebuilt
            // expression and the plain matching mode, not the priority mode. This replaces any
            // AutoMapExpression the callback set.
            if (bulkOperation.AutoMapUsePropertyComparison == AutoMapComparisonProperty.MappedAttributePriority)
            {
                bulkOperation.AutoMapExpression = AutoMapInternalHelper.BuildAutoMapExpression<T>(false);
                bulkOperation.AutoMapUsePropertyComparison = AutoMapComparisonProperty.RegularMatching;
            }

            // This is the same rewrite for the output side. It runs on its own, so the input and
            // output modes can differ. The only difference from the input branch is the true
            // argument passed to the builder.
            if (bulkOperation.AutoMapOutputUsePropertyComparison == AutoMapComparisonProperty.MappedAttributePriority)
            {
                bulkOperation.AutoMapOutputExpression = AutoMapInternalHelper.BuildAutoMapExpression<T>(true);
                bulkOperation.AutoMapOutputUsePropertyComparison = AutoMapComparisonProperty.RegularMatching;
            }
        };
    }

    /// <summary>
    /// Delete a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to delete.</param>
    public static void SingleDelete<T>(this DbContext @this, T entity)
        where T : class
    {
        // The argument is named bulkOperationFactory because a positional null would match both
        // the callback overload and the BulkOperationOptions overload. The name selects the
        // callback overload.
        @this.SingleDelete(entity, bulkOperationFactory: null);
    }

    /// <summary>
    /// Delete a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to delete.</param>
    public static void SingleDelete<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        // The one entity is sent through the bulk engine as a single-item list. The callback is
        // wrapped here, so a MappedAttributePriority choice is resolved before BulkDelete sees it.
        bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
        @this.BulkDelete(new List<T>{ entity }, bulkOperationFactory);
    }

    /// <summary>
    /// Delete a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to delete.</param>
    public static void SingleDelete<T>(this DbContext @this, T entity, BulkOperationOptions options)
        where T : class
    {
        // The options are turned into a callback and routed through the callback overload. That
        // way the auto-map wrapping is applied exactly once on this path too.
        @this.SingleDelete(entity, options.CreateOperationAction());
    }

    /// <summary>
    /// Delete a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to delete.</param>
    public static Task SingleDeleteAsync<T>(this DbContext @this, T entity)
        where T : class
    {
        // The token is passed explicitly so that this call resolves to the four-argument overload
        // that does the work.
        return @this.SingleDeleteAsync(entity, bulkOperationFactory: null, CancellationToken.None);
    }

    /// <summary>
    /// Delete a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to delete.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static Task SingleDeleteAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken = default)
        where T : class
    {
        // The named null argument avoids ambiguity with the BulkOperationOptions overload. A call
        // with only an entity binds to the overload above, not this one, because that overload
        // needs no omitted optional argument.
        return @this.SingleDeleteAsync(entity, bulkOperationFactory: null, cancellationToken);
    }

    /// <summary>
    /// Delete a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to delete.</param>
    public static Task SingleDeleteAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        return @this.SingleDeleteAsync(entity, bulkOperationFactory, CancellationToken.None);
    }

    /// <summary>
    /// Delete a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to delete.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static async Task SingleDeleteAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
        where T : class
    {
        // Wrapping and building the list run synchronously when the method is called. Any
        // exception from BulkDeleteAsync is carried by the returned task.
        bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
        // Nothing runs after this await, so the continuation does not need the caller's
        // synchronization context.
        await @this.BulkDeleteAsync(new List<T> { entity }, bulkOperationFactory, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Delete a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to delete.</param>
    public static Task SingleDeleteAsync<T>(this DbContext @this, T entity, BulkOperationOptions options)
        where T : class
    {
        return @this.SingleDeleteAsync(entity, options.CreateOperationAction(), CancellationToken.None);
    }

    /// <summary>
    /// Delete a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to delete.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static Task SingleDeleteAsync<T>(this DbContext @this, T entity, BulkOperationOptions options, CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleDeleteAsync(entity, options.CreateOperationAction(), cancellationToken);
    }

    /// <summary>
    /// Insert a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to insert.</param>
    public static void SingleInsert<T>(this DbContext @this, T entity)
        where T : class
    {
        @this.SingleInsert(entity, bulkOperationFactory: null);
    }

    /// <summary>
    /// Insert a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to insert.</param>
    public static void SingleInsert<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        // The one entity is inserted as a single-item list through the bulk engine, after the
        // auto-map wrapping has been applied to the callback.
        bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
        @this.BulkInsert(new List<T>{ entity }, bulkOperationFactory);
    }

    /// <summary>
    /// Insert a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to insert.</param>
    public static void SingleInsert<T>(this DbContext @this, T entity, BulkOperationOptions options)
        where T : class
    {
        // Options go through the callback overload, so they get the same single wrapping as a
        // direct callback.
        @this.SingleInsert(entity, options.CreateOperationAction());
    }

    /// <summary>
    /// Insert a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to insert.</param>
    public static Task SingleInsertAsync<T>(this DbContext @this, T entity)
        where T : class
    {
        return @this.SingleInsertAsync(entity, bulkOperationFactory: null, CancellationToken.None);
    }

    /// <summary>
    /// Insert a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to insert.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static Task SingleInsertAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleInsertAsync(entity, bulkOperationFactory: null, cancellationToken);
    }

    /// <summary>
    /// Insert a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to insert.</param>
    public static Task SingleInsertAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        return @this.SingleInsertAsync(entity, bulkOperationFactory, CancellationToken.None);
    }

    /// <summary>
    /// Insert a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to insert.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static async Task SingleInsertAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
        where T : class
    {
        // The wrapping happens before the first await, so it is already applied when the bulk call
        // starts.
        bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
        await @this.BulkInsertAsync(new List<T> { entity }, bulkOperationFactory, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Insert a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to insert.</param>
    public static Task SingleInsertAsync<T>(this DbContext @this, T entity, BulkOperationOptions options)
        where T : class
    {
        return @this.SingleInsertAsync(entity, options.CreateOperationAction(), CancellationToken.None);
    }

    /// <summary>
    /// Insert a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to insert.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static Task SingleInsertAsync<T>(this DbContext @this, T entity, BulkOperationOptions options, CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleInsertAsync(entity, options.CreateOperationAction(), cancellationToken);
    }

    /// <summary>
    /// Merge a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to merge.</param>
    public static void SingleMerge<T>(this DbContext @this, T entity)
        where T : class
    {
        @this.SingleMerge(entity, bulkOperationFactory: null);
    }

    /// <summary>
    /// Merge a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to merge.</param>
    public static void SingleMerge<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        // The one entity is merged as a single-item list, after the auto-map wrapping has been
        // applied to the callback.
        bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
        @this.BulkMerge(new List<T>{ entity }, bulkOperationFactory);
    }

    /// <summary>
    /// Merge a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to merge.</param>
    public static void SingleMerge<T>(this DbContext @this, T entity, BulkOperationOptions options)
        where T : class
    {
        // Options go through the callback overload, so they get the same single wrapping as a
        // direct callback.
        @this.SingleMerge(entity, options.CreateOperationAction());
    }
    
    /// <summary>
    /// Merge a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to merge.</param>
    public static Task SingleMergeAsync<T>(this DbContext @this, T entity)
        where T : class
    {
        return @this.SingleMergeAsync(entity, bulkOperationFactory: null, CancellationToken.None);
    }

    /// <summary>
    /// Merge a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to merge.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static Task SingleMergeAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleMergeAsync(entity, bulkOperationFactory: null, cancellationToken);
    }

    /// <summary>
    /// Merge a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to merge.</param>
    public static Task SingleMergeAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        return @this.SingleMergeAsync(entity, bulkOperationFactory, CancellationToken.None);
    }

    /// <summary>
    /// Merge a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to merge.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static async Task SingleMergeAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
        where T : class
    {
        // The wrapping happens before the first await, so it is already applied when the bulk
        // merge starts.
        bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
        await @this.BulkMergeAsync(new List<T> { entity }, bulkOperationFactory, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Merge a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to merge.</param>
    public static Task SingleMergeAsync<T>(this DbContext @this, T entity, BulkOperationOptions options)
        where T : class
    {
        return @this.SingleMergeAsync(entity, options.CreateOperationAction(), CancellationToken.None);
    }

    /// <summary>
    /// Merge a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to merge.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static Task SingleMergeAsync<T>(this DbContext @this, T entity, BulkOperationOptions options, CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleMergeAsync(entity, options.CreateOperationAction(), cancellationToken);
    }

    /// <summary>
    /// Synchronize a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to synchronize.</param>
    public static void SingleSynchronize<T>(this DbContext @this, T entity)
        where T : class
    {
        @this.SingleSynchronize(entity, bulkOperationFactory: null);
    }

    /// <summary>
    /// Synchronize a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to synchronize.</param>
    public static void SingleSynchronize<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        // The one entity is synchronized as a single-item list. The bulk synchronize only ever
        // sees this one-item list.
        bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
        @this.BulkSynchronize(new List<T>{ entity }, bulkOperationFactory);
    }

    /// <summary>
    /// Synchronize a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to synchronize.</param>
    public static void SingleSynchronize<T>(this DbContext @this, T entity, BulkOperationOptions options)
        where T : class
    {
        // Options go through the callback overload, so they get the same single wrapping as a
        // direct callback.
        @this.SingleSynchronize(entity, options.CreateOperationAction());
    }

    /// <summary>
    /// Synchronize a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to synchronize.</param>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity)
        where T : class
    {
        return @this.SingleSynchronizeAsync(entity, bulkOperationFactory: null, CancellationToken.None);
    }

    /// <summary>
    /// Synchronize a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to synchronize.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleSynchronizeAsync(entity, bulkOperationFactory: null, cancellationToken);
    }

    /// <summary>
    /// Synchronize a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to synchronize.</param>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        return @this.SingleSynchronizeAsync(entity, bulkOperationFactory, CancellationToken.None);
    }

    /// <summary>
    /// Synchronize a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to synchronize.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static async Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
        where T : class
    {
        // The wrapping happens before the first await, so it is already applied when the bulk
        // synchronize starts.
        bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
        await @this.BulkSynchronizeAsync(new List<T> { entity }, bulkOperationFactory, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronize a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to synchronize.</param>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, BulkOperationOptions options)
        where T : class
    {
        return @this.SingleSynchronizeAsync(entity, options.CreateOperationAction(), CancellationToken.None);
    }

    /// <summary>
    /// Synchronize a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to synchronize.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, BulkOperationOptions options, CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleSynchronizeAsync(entity, options.CreateOperationAction(), cancellationToken);
    }

    /// <summary>
    /// Update a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to update.</param>
    public static void SingleUpdate<T>(this DbContext @this, T entity)
        where T : class
    {
        @this.SingleUpdate(entity, bulkOperationFactory: null);
    }

    /// <summary>
    /// Update a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to update.</param>
    public static void SingleUpdate<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        // The one entity is updated as a single-item list, after the auto-map wrapping has been
        // applied to the callback.
        bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
        @this.BulkUpdate(new List<T>{ entity }, bulkOperationFactory);
    }

    /// <summary>
    /// Update a single entity
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to update.</param>
    public static void SingleUpdate<T>(this DbContext @this, T entity, BulkOperationOptions options)
        where T : class
    {
        // Options go through the callback overload, so they get the same single wrapping as a
        // direct callback.
        @this.SingleUpdate(entity, options.CreateOperationAction());
    }

    /// <summary>
    /// Update a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to update.</param>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity)
        where T : class
    {
        return @this.SingleUpdateAsync(entity, bulkOperationFactory: null, CancellationToken.None);
    }

    /// <summary>
    /// Update a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to update.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleUpdateAsync(entity, bulkOperationFactory: null, cancellationToken);
    }

    /// <summary>
    /// Update a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to update.</param>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        return @this.SingleUpdateAsync(entity, bulkOperationFactory, CancellationToken.None);
    }

    /// <summary>
    /// Update a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to update.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static async Task SingleUpdateAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
        where T : class
    {
        // The wrapping happens before the first await, so it is already applied when the bulk
        // update starts.
        bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
        await @this.BulkUpdateAsync(new List<T> { entity }, bulkOperationFactory, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Update a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to update.</param>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity, BulkOperationOptions options)
        where T : class
    {
        return @this.SingleUpdateAsync(entity, options.CreateOperationAction(), CancellationToken.None);
    }

    /// <summary>
    /// Update a single entity (Async)
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    /// <param name="entity">Entity to update.</param>
    /// <param name="cancellationToken">Task cancellation token.</param>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity, BulkOperationOptions options, CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleUpdateAsync(entity, options.CreateOperationAction(), cancellationToken);
    }

    /// <summary>
    /// Commit all changed made in the context using three actions in the same transaction : Insert, Update, and Delete using the Bulk Insert operation for Insert.
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    public static void BulkSaveChanges(this DbContext @this)
    {
        // The cast to Action<BulkOperation> is needed because the null literal would also match
        // the BulkOperationOptions overload, and the call would not compile as ambiguous.
        @this.BulkSaveChanges(EntityFrameworkManager.DefaultEntityFrameworkPropagationValue, (Action<BulkOperation>)null);
    }

    /// <summary>
    /// Commit all changed made in the context using three actions in the same transaction : Insert, Update, and Delete using the Bulk Insert operation for Insert.
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    public static void BulkSaveChanges(this DbContext @this, bool useEntityFrameworkPropagation)
    {
        // This cast picks the callback overload over the options overload, for the same reason as
        // above.
        @this.BulkSaveChanges(useEntityFrameworkPropagation, (Action<BulkOperation>)null);
    }

    /// <summary>
    /// Commit all changed made in the context using three actions in the same transaction : Insert, Update, and Delete using the Bulk Insert operation for Insert.
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    public static void BulkSaveChanges(this DbContext @this, Action<BulkOperation> bulkOperationFactory)
    {
        // This uses the same default propagation value as the parameterless overload, written with
        // its full namespace.
        @this.BulkSaveChanges(Z.EntityFramework.Extensions.EntityFrameworkManager.DefaultEntityFrameworkPropagationValue, bulkOperationFactory);
    }

    /// <summary>
    /// Commit all changed made in the context using three actions in the same transaction : Insert, Update, and Delete using the Bulk Insert operation for Insert.
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    public static void BulkSaveChanges(this DbContext @this, BulkOperationOptions options)
    {
        // Validation runs before the options are turned into an action, so a rejected option fails
        // before any save work starts.
        options.ValidateNonGenericOptions();
        @this.BulkSaveChanges(EntityFrameworkManager.DefaultEntityFrameworkPropagationValue, options.CreateOperationAction());
    }

    /// <summary>
    /// Commit all changed made in the context using three actions in the same transaction : Insert, Update, and Delete using the Bulk Insert operation for Insert.
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    public static void BulkSaveChanges(this DbContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory)
    {
        // This is the only place these public overloads reach the save. Every BulkSaveChanges form
        // ends here with the same false final argument. This path never applies the generic
        // auto-map wrapping used by the Single methods.
        ExecuteBulkOperation(@this, useEntityFrameworkPropagation, bulkOperationFactory, false);
    }

    /// <summary>
    /// Commit all changed made in the context using three actions in the same transaction : Insert, Update, and Delete using the Bulk Insert operation for Insert.
    /// </summary>
    /// <param name="this">DbContext instance.</param>
    public static void BulkSaveChanges(this DbContext @this, bool useEntityFrameworkPropagation, BulkOperationOptions options)
    {
        // As in the other options overload, the options are validated before they are turned into
        // the action that is passed on.
        options.ValidateNonGenericOptions();
        ExecuteBulkOperation(@this, useEntityFrameworkPropagation, options.CreateOperationAction(), false);
    }
}
