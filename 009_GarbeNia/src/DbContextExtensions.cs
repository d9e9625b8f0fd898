/*
 * Extension methods on DbContext and IQueryable run bulk merge, synchronize and update operations
 * and query-based deletes and updates. The overloads funnel into a few core methods:
 * BulkOperationOptions become a delegate through GetOperationDelegate, a missing token becomes
 * CancellationToken.None, and a missing factory becomes null. The synchronous bulk methods call an
 * optional static Pre hook on EntityFrameworkManager, build the operation in a using block, do the
 * work, then call the matching Post hook. The async forms shown either forward to another overload
 * or run the synchronous method on a thread-pool thread with Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Collections;
using System.Data.Common;
using System.Linq.Expressions;
using GarbeNia;
using Z.EntityFramework.Extensions;
using System.Threading;
using System.Threading.Tasks;

namespace Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
  /// <summary>
  /// Runs the synchronous BulkMerge on a thread-pool thread. The token reaches only Task.Run, so it
  /// stops the work only if it is already canceled before the delegate starts; BulkMerge itself
  /// never sees it.
  /// </summary>
  public static async Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
  {
    await Task.Run(() => DbContextExtensions.BulkMerge<T>(@this, entities, bulkOperationFactory), cancellationToken);
  }

  /// <summary>
  /// Converts the options to a factory delegate and uses CancellationToken.None, so this call
  /// cannot be canceled.
  /// </summary>
  public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
  {
    return DbContextExtensions.BulkMergeAsync<T>(@this, entities, options.GetOperationDelegate(), CancellationToken.None);
  }

  public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
  {
    return DbContextExtensions.BulkMergeAsync<T>(@this, entities, options.GetOperationDelegate(), cancellationToken);
  }

  /// <summary>
  /// The order is: Pre hook, create the operation, reject IncludeGraph, synchronize, dispose the
  /// operation, then the Post hook. An exception at any step, including the IncludeGraph rejection,
  /// skips the Post hook. The operation is still disposed, because the throw happens inside the
  /// using block.
  /// </summary>
  public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
  {
    // The Pre and Post hooks are static, so one handler applies to every context in the process.
    if (EntityFrameworkManager.PreBulkSynchronize != null)
      EntityFrameworkManager.PreBulkSynchronize(@this, entities);
    ObjectContext objectContext = ((IObjectContextAdapter) @this).ObjectContext;
    using (EntityBulkOperation<T> bulkOperation = DbContextExtensions.CreateBulkOperationWithFactory<T>(@this, bulkOperationFactory))
    {
      // A graph cannot be synchronized, so the call throws before any rows are touched. The
      // message reused here is the bulk-delete one.
      if (bulkOperation.IncludeGraph)
        throw new Exception(ErrorMessages.IncludeGraphBulkDeleteMessage);
      // DataTableBatchSize does not slice the input: it is synchronized in one call, so rows
      // absent from the input are judged against the whole set, not per slice.
      BulkWriteHelper.InvokeBulkSynchronize<T>(bulkOperation, @this, entities);
    }
    if (EntityFrameworkManager.PostBulkSynchronize == null)
      return;
    EntityFrameworkManager.PostBulkSynchronize(@this, entities);
  }

  public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities) where T : class
  {
    // A null factory leaves the operation with whatever defaults CreateBulkOperationWithFactory
    // produces.
    DbContextExtensions.BulkSynchronize<T>(@this, entities, (Action<EntityBulkOperation<T>>) null);
  }

  public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
  {
    DbContextExtensions.BulkSynchronize<T>(@this, entities, options.GetOperationDelegate());
  }

  public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
  {
    // Every BulkSynchronizeAsync overload ends in the four-argument form, filling in a null
    // factory or CancellationToken.None where either is absent.
    return DbContextExtensions.BulkSynchronizeAsync<T>(@this, entities, bulkOperationFactory, CancellationToken.None);
  }

  public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
  {
    return DbContextExtensions.BulkSynchronizeAsync<T>(@this, entities, (Action<EntityBulkOperation<T>>) null, CancellationToken.None);
  }

  public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class
  {
    return DbContextExtensions.BulkSynchronizeAsync<T>(@this, entities, (Action<EntityBulkOperation<T>>) null, cancellationToken);
  }

  public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
  {
    return DbContextExtensions.BulkSynchronizeAsync<T>(@this, entities, options.GetOperationDelegate(), CancellationToken.None);
  }

  public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
  {
    return DbContextExtensions.BulkSynchronizeAsync<T>(@this, entities, options.GetOperationDelegate(), cancellationToken);
  }

  /// <summary>
  /// Picks one of three paths: streaming in batches, saving a graph, or a direct update. The direct
  /// update sends either slices or the whole input. The streaming and graph paths return from
  /// inside the using block, so this call's PostBulkUpdate hook runs only on the direct path.
  /// </summary>
  public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
  {
    if (EntityFrameworkManager.PreBulkUpdate != null)
      EntityFrameworkManager.PreBulkUpdate(@this, entities);
    ObjectContext objectContext = ((IObjectContextAdapter) @this).ObjectContext;
    using (EntityBulkOperation<T> bulkOperation = DbContextExtensions.CreateBulkOperationWithFactory<T>(@this, bulkOperationFactory))
    {
      // The check compares the exact runtime type. A plain List<T> is never streamed, even when
      // StreamSize is set, but arrays, lazy sequences and subclasses of List<T> are. BulkUpdate is
      // passed in as the per-batch callback, together with the original factory.
      if (bulkOperation.StreamSize > 0 && entities.GetType() != typeof (List<T>))
      {
        DbContextExtensions.InvokeInStreamBatches<T>(bulkOperation, @this, entities, bulkOperationFactory, new Action<DbContext, IEnumerable<T>, Action<EntityBulkOperation<T>>>(DbContextExtensions.BulkUpdate<T>));
        return;
      }
      if (bulkOperation.IncludeGraph)
      {
        bool shouldDispose;
        // Returns the context the graph is saved through. When shouldDispose comes back true, a
        // separate context was used, and its entities are reattached to @this after the save.
        DbContext context = EntityFrameworkManager.InsertEntitiesWithFallback(@this, bulkOperation, entities, bulkOperation.UnsafeMode, out shouldDispose);
        // Copying the builder into a local fixes the value the lambda below will use.
        Action<BulkOperation> includeGraphOperation = bulkOperation.IncludeGraphOperationBuilder;
        // For each operation produced by the save, the lambda applies the IncludeGraph builder
        // when one is set and otherwise leaves the operation unchanged.
        context.BulkSaveChanges(false, x1 =>
        {
          if (includeGraphOperation != null)
            includeGraphOperation(x1);
        });
        if (shouldDispose)
          EntityFrameworkManager.ReattachEntities(context, @this);
        return;
      }
      // A nonzero DataTableBatchSize sends fixed-size slices of one list, the last slice holding
      // the remainder.
      if (bulkOperation.DataTableBatchSize != 0)
      {
        // The input is materialized once, so the Skip/Take slices read a list instead of
        // enumerating the source again. For example, 2,500 entities with a batch size of 1,000
        // give slices starting at 0, 1000 and 2000, holding 1,000, 1,000 and 500 items.
        List<T> list = ObjectExtensions.ToOptimizedList<T>(entities, 0);
        for (int index = 0; index < list.Count; index += bulkOperation.DataTableBatchSize)
        {
          // The slice is lazy and is enumerated only when InvokeBulkUpdate reads it.
          IEnumerable<T> entities1 = list.Skip<T>(index).Take<T>(bulkOperation.DataTableBatchSize);
          BulkWriteHelper.InvokeBulkUpdate<T>(bulkOperation, @this, entities1);
        }
      }
      else
        BulkWriteHelper.InvokeBulkUpdate<T>(bulkOperation, @this, entities);
    }
    if (EntityFrameworkManager.PostBulkUpdate == null)
      return;
    EntityFrameworkManager.PostBulkUpdate(@this, entities);
  }

  public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities) where T : class
  {
    DbContextExtensions.BulkUpdate<T>(@this, entities, (Action<EntityBulkOperation<T>>) null);
  }

  public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
  {
    DbContextExtensions.BulkUpdate<T>(@this, entities, options.GetOperationDelegate());
  }

  public static Task BulkUpdateAsync<T>(
    this DbContext @this,
    IEnumerable<T> entities,
    Action<EntityBulkOperation<T>> bulkOperationFactory)
    where T : class
  {
    return DbContextExtensions.BulkUpdateAsync<T>(@this, entities, bulkOperationFactory, CancellationToken.None);
  }

  public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
  {
    return DbContextExtensions.BulkUpdateAsync<T>(@this, entities, (Action<EntityBulkOperation<T>>) null, CancellationToken.None);
  }

  public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class
  {
    return DbContextExtensions.BulkUpdateAsync<T>(@this, entities, (Action<EntityBulkOperation<T>>) null, cancellationToken);
  }

  public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
  {
    return DbContextExtensions.BulkUpdateAsync<T>(@this, entities, options.GetOperationDelegate(), CancellationToken.None);
  }

  public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
  {
    return DbContextExtensions.BulkUpdateAsync<T>(@this, entities, options.GetOperationDelegate(), cancellationToken);
  }

  public static int DeleteFromQuery<TEntity>(this IQueryable<TEntity> query) where TEntity : class
  {
    // With no factory, the delete runs with a BatchDelete left at its defaults.
    return DbContextExtensions.DeleteFromQuery<TEntity>(query, null);
  }

  public static int DeleteFromQuery<TEntity>(this IQueryable<TEntity> query, Action<BulkOperation> bulkOperationFactory) where TEntity : class
  {
    return DbContextExtensions.ExecuteDeleteFromQuery<TEntity>(query, bulkOperationFactory, CancellationToken.None);
  }

  /// <summary>
  /// When a factory is given, settings are layered in a fixed order: the global BatchDeleteBuilder,
  /// then the operation's own builder, then BatchSize and BatchDelayInterval, which are applied
  /// only when nonzero. For example, if the global builder sets BatchSize to 4000, an operation
  /// BatchSize of 0 keeps 4000, while 2000 replaces it. Without a factory, none of these run,
  /// including the global builder. The return value is whatever Execute reports.
  /// </summary>
  private static int ExecuteDeleteFromQuery<TSource>(IQueryable<TSource> query, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TSource : class
  {
    BulkOperation bulkOperation = null;
    BatchDelete batchDelete = new BatchDelete();
    if (bulkOperationFactory != null)
    {
      bulkOperation = new BulkOperation();
      bulkOperationFactory(bulkOperation);
      if (BatchDeleteManager.BatchDeleteBuilder != null)
        BatchDeleteManager.BatchDeleteBuilder(batchDelete);
      if (bulkOperation.BatchDeleteBuilder != null)
        bulkOperation.BatchDeleteBuilder(batchDelete);
      if (bulkOperation.BatchSize != 0)
        batchDelete.BatchSize = bulkOperation.BatchSize;
      if (bulkOperation.BatchDelayInterval != 0)
        batchDelete.BatchDelayInterval = bulkOperation.BatchDelayInterval;
      batchDelete.Query = bulkOperation;
    }
    // Returns the count reported by Execute for the query.
    return batchDelete.Execute<TSource>(query);
  }

  public static Task<int> DeleteFromQueryAsync<TEntity>(this IQueryable<TEntity> query) where TEntity : class
  {
    return DbContextExtensions.DeleteFromQueryAsync<TEntity>(query, CancellationToken.None);
  }

  public static Task<int> DeleteFromQueryAsync<TEntity>(this IQueryable<TEntity> query, CancellationToken cancellationToken) where TEntity : class
  {
    return DbContextExtensions.DeleteFromQueryAsync<TEntity>(query, null, cancellationToken);
  }

  public static Task<int> DeleteFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Action<BulkOperation> bulkOperationFactory) where TEntity : class
  {
    return DbContextExtensions.DeleteFromQueryAsync<TEntity>(query, bulkOperationFactory, CancellationToken.None);
  }

  public static async Task<int> DeleteFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
  {
    // Runs the delete on a thread-pool thread. The token is handed both to Task.Run and to
    // ExecuteDeleteFromQuery.
    return await Task.Run(() => DbContextExtensions.ExecuteDeleteFromQuery<TEntity>(query, bulkOperationFactory, cancellationToken), cancellationToken);
  }

  public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression) where TEntity : class
  {
    // Forwards with a null factory.
    return DbContextExtensions.UpdateFromQuery<TEntity>(query, updateExpression, null);
  }

  public static int UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, Action<BulkOperation> bulkOperationFactory) where TEntity : class
  {
    // Every option from the factory is handed to ExecuteBatchUpdate, with its last argument fixed
    // at false.
    return DbContextExtensions.ExecuteBatchUpdate<TEntity>(query, updateExpression, bulkOperationFactory, false);
  }
}
