/*
 * Adds extension overloads for updating rows from a query and for writing one entity through the
 * bulk insert, delete, merge and synchronize operations. Most overloads only supply defaults, such
 * as a null configuration delegate or CancellationToken.None, and forward to a fuller overload, so
 * each chain ends in one method that does the work. The update chains end by running a synchronous
 * update on a thread-pool task through Task.Run. The single-entity chains put the entity into a
 * one-element list and pass it to the matching bulk call. Before that, WrapBulkOperationFactory
 * replaces the caller's delegate with one that switches auditing off first and then runs the
 * caller's code. Overloads that take BulkOperationOptions turn the options into a delegate with
 * GetOperationDelegate and then follow the same path.
 */
using Z.EntityFramework.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;

namespace Z.EntityFramework.Extensions;

/// <summary>
/// A class representing DbContextExtensions
/// </summary>
public static partial class DbContextExtensions
{
	/// <summary>
	/// UpdateFromQuery
	/// </summary>
	public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object> dictionary) where TEntity : class
	{
		// BulkOperation Action
		Action<BulkOperation> action = null;

		// The null action means no extra bulk configuration. The four-argument overload below then
		// receives the dictionary unchanged along with a token that can never be cancelled.
		var count = await UpdateFromQueryAsync(query, dictionary, action, CancellationToken.None).ConfigureAwait(false);

		return count;
	}
	/// <summary>
	/// UpdateFromQuery
	/// </summary>
	public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object> dictionary, CancellationToken cancellationToken) where TEntity : class
	{
		// BulkOperation Action
		Action<BulkOperation> action = null;

		// Same as the overload above, except that the caller's token goes through to Task.Run.
		var count = await UpdateFromQueryAsync(query, dictionary, action, cancellationToken).ConfigureAwait(false);

		return count;
	}
	/// <summary>
	/// UpdateFromQuery
	/// </summary>
	public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object> dictionary, Action<BulkOperation> bulkOperationFactory) where TEntity : class
	{
		// Forwards to the overload with a token, using CancellationToken.None, so the task is
		// always scheduled.
		var count = await query.UpdateFromQueryAsync(dictionary, bulkOperationFactory, CancellationToken.None).ConfigureAwait(false);

		return count;
	}
	/// <summary>
	/// UpdateFromQuery
	/// </summary>
	public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object> dictionary, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
	{
		// The synchronous UpdateFromQuery runs on a thread-pool thread. The token is given only to
		// Task.Run, so it can stop the task before it starts but is never passed to
		// UpdateFromQuery once that is running. The int returned by UpdateFromQuery becomes the
		// task's result.
		var count = await Task.Run(() => query.UpdateFromQuery(dictionary, bulkOperationFactory), cancellationToken).ConfigureAwait(false);

		return count;
	}
	/// <summary>
	/// UpdateFromQuery
	/// </summary>
	public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression) where TEntity : class
	{
		// BulkOperation Action
		Action<BulkOperation> action = null;

		// The expression overloads mirror the dictionary overloads above: a null action and
		// CancellationToken.None are filled in here.
		var count = await query.UpdateFromQueryAsync(updateExpression, action, CancellationToken.None).ConfigureAwait(false);

		return count;
	}
	/// <summary>
	/// UpdateFromQuery
	/// </summary>
	public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression, CancellationToken cancellationToken) where TEntity : class
	{
		// BulkOperation Action
		Action<BulkOperation> action = null;

		// Only the token comes from the caller; the bulk configuration delegate stays null.
		var count = await query.UpdateFromQueryAsync(updateExpression, action, cancellationToken).ConfigureAwait(false);

		return count;
	}
	/// <summary>
	/// UpdateFromQuery
	/// </summary>
	public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression, Action<BulkOperation> bulkOperationFactory) where TEntity : class
	{
		// Supplies CancellationToken.None and keeps the caller's delegate.
		var count = await query.UpdateFromQueryAsync(updateExpression, bulkOperationFactory, CancellationToken.None).ConfigureAwait(false);

		return count;
	}
	/// <summary>
	/// UpdateFromQuery
	/// </summary>
	public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
	{
		// Returns the count produced by the update unchanged.
		var count = await Task.Run(() => query.BuildAndExecuteUpdate(updateExpression, bulkOperationFactory, true), cancellationToken).ConfigureAwait(false);

		// Unlike the dictionary chain, this path calls BuildAndExecuteUpdate directly rather than
		// UpdateFromQuery. As above, the token only guards the start of the task.
		return count;
	}

	/// <summary>
	/// Because this is an extension method, it can be called on a null delegate without throwing,
	/// and it always returns a non-null delegate. Every Single* path calls it before reaching the
	/// bulk operation, so all of them share the same default.
	/// </summary>
	internal static Action<EntityBulkOperation<T>> WrapBulkOperationFactory<T>(this Action<EntityBulkOperation<T>> @this) where T : class
	{
		// The returned lambda captures the original delegate, so the caller's code still runs
		// later, each time the bulk operation invokes the wrapper.
		return delegate(EntityBulkOperation<T> operation)
		{
			// Auditing is turned off before the custom delegate runs. A caller who turns it on
			// therefore overrides this default, because the last assignment wins.
			operation.UseAudit = false;

			// BulkOperation Custom
			if (@this != null)
			{
				// The caller's delegate runs after UseAudit is set. Any property it assigns,
				// including UseAudit, therefore overrides the defaults set in the wrapper.
				@this(operation);
			}
		};
	}

	/// <summary>
	/// Single Delete
	/// </summary>
	public static void SingleDelete<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		// The parameter is replaced with the wrapper. From here on the bulk call sees the
		// audit-off default, whether or not the caller supplied a delegate.
		bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
		// The single entity goes into a new one-element list, so a single delete is a bulk delete
		// of exactly one item.
		@this.BulkDelete(new List<T> { entity }, bulkOperationFactory);
	}

	/// <summary>
	/// Single Delete
	/// </summary>
	public static void SingleDelete<T>(this DbContext @this, T entity) where T : class
	{
		// The cast picks the delegate overload. A bare null would also match the
		// BulkOperationOptions overload, and the call would not compile.
		@this.SingleDelete(entity, (Action<EntityBulkOperation<T>>)null);
	}

	/// <summary>
	/// Single Delete
	/// </summary>
	public static void SingleDelete<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
	{
		// The options become a delegate, which then passes through the same wrapper as a delegate
		// supplied directly.
		@this.SingleDelete(entity, options.GetOperationDelegate());
	}

	/// <summary>
	/// Single Delete Async
	/// </summary>
	public static Task SingleDeleteAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		// Supplies CancellationToken.None; the wrapping happens in the four-parameter overload,
		// not here.
		return @this.SingleDeleteAsync(entity, bulkOperationFactory, CancellationToken.None);
	}

	/// <summary>
	/// Single Delete Async
	/// </summary>
	public static Task SingleDeleteAsync<T>(this DbContext @this, T entity) where T : class
	{
		// The cast settles which overload is meant, because both the delegate and the options
		// overloads accept null.
		return @this.SingleDeleteAsync(entity, (Action<EntityBulkOperation<T>>)null, CancellationToken.None);
	}

	/// <summary>
	/// Single Delete Async
	/// </summary>
	public static Task SingleDeleteAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken = default(CancellationToken)) where T : class
	{
		// Because the token has a default value, a call that gives only the entity binds to the
		// two-parameter overload above. C# prefers an overload that needs no omitted optional
		// arguments, and both overloads end in the same method.
		return @this.SingleDeleteAsync(entity, (Action<EntityBulkOperation<T>>)null, cancellationToken);
	}

	/// <summary>
	/// Single Delete Async
	/// </summary>
	public static async Task SingleDeleteAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory,
	                                              CancellationToken cancellationToken) where T : class
	{
		// As in the synchronous version, the caller's delegate is wrapped here, so every async
		// delete overload gets the audit-off default.
		bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
		// Awaiting here means any exception from the bulk delete surfaces on the returned task.
		await @this.BulkDeleteAsync(new List<T> { entity }, bulkOperationFactory, cancellationToken);
	}

	/// <summary>
	/// Single Delete Async
	/// </summary>
	public static Task SingleDeleteAsync<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
	{
		// Converts the options first and then joins the delegate chain with
		// CancellationToken.None.
		return @this.SingleDeleteAsync(entity, options.GetOperationDelegate(), CancellationToken.None);
	}

	/// <summary>
	/// Single Delete Async
	/// </summary>
	public static Task SingleDeleteAsync<T>(this DbContext @this, T entity, BulkOperationOptions options,
	                                        CancellationToken cancellationToken) where T : class
	{
		// Same conversion as above, but the caller's token is passed on.
		return @this.SingleDeleteAsync(entity, options.GetOperationDelegate(), cancellationToken);
	}

	/// <summary>
	/// Single Insert
	/// </summary>
	public static void SingleInsert<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		// The insert path uses the same wrapper, so inserts also start with auditing switched off.
		bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
		// A one-element list turns the single insert into a bulk insert of one item.
		@this.BulkInsert(new List<T> { entity }, bulkOperationFactory);
	}

	/// <summary>
	/// Single Insert
	/// </summary>
	public static void SingleInsert<T>(this DbContext @this, T entity) where T : class
	{
		// The cast selects the delegate overload over the BulkOperationOptions one.
		@this.SingleInsert(entity, (Action<EntityBulkOperation<T>>)null);
	}

	/// <summary>
	/// Single Insert
	/// </summary>
	public static void SingleInsert<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
	{
		// The options become a delegate that joins the same wrapped path.
		@this.SingleInsert(entity, options.GetOperationDelegate());
	}

	/// <summary>
	/// Single Insert Async
	/// </summary>
	public static Task SingleInsertAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		// Forwards with CancellationToken.None to the overload that does the wrapping.
		return @this.SingleInsertAsync(entity, bulkOperationFactory, CancellationToken.None);
	}

	/// <summary>
	/// Single Insert Async
	/// </summary>
	public static Task SingleInsertAsync<T>(this DbContext @this, T entity) where T : class
	{
		// The cast avoids ambiguity with the options overload; no token is supplied.
		return @this.SingleInsertAsync(entity, (Action<EntityBulkOperation<T>>)null, CancellationToken.None);
	}

	/// <summary>
	/// Single Insert Async
	/// </summary>
	public static Task SingleInsertAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken) where T : class
	{
		// Only the caller's token is passed; the configuration delegate is null until the wrapper
		// replaces it.
		return @this.SingleInsertAsync(entity, (Action<EntityBulkOperation<T>>)null, cancellationToken);
	}

	/// <summary>
	/// Single Insert Async
	/// </summary>
	public static async Task SingleInsertAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory,
	                                              CancellationToken cancellationToken) where T : class
	{
		// The wrapping happens here, once per call, before the async bulk insert.
		bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
		// The one-element list is awaited through the async bulk insert, passing the caller's
		// token.
		await @this.BulkInsertAsync(new List<T> { entity }, bulkOperationFactory, cancellationToken);
	}

	/// <summary>
	/// Single Insert Async
	/// </summary>
	public static Task SingleInsertAsync<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
	{
		// Converts the options, then uses CancellationToken.None.
		return @this.SingleInsertAsync(entity, options.GetOperationDelegate(), CancellationToken.None);
	}

	/// <summary>
	/// Single Insert Async
	/// </summary>
	public static Task SingleInsertAsync<T>(this DbContext @this, T entity, BulkOperationOptions options,
	                                        CancellationToken cancellationToken) where T : class
	{
		// Converts the options and forwards the caller's token.
		return @this.SingleInsertAsync(entity, options.GetOperationDelegate(), cancellationToken);
	}

	/// <summary>
	/// Single Merge
	/// </summary>
	public static void SingleMerge<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		// The merge path uses the same audit-off wrapper before its bulk call.
		bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
		// A merge of one entity is sent as a bulk merge over a one-element list.
		@this.BulkMerge(new List<T> { entity }, bulkOperationFactory);
	}

	/// <summary>
	/// Single Merge
	/// </summary>
	public static void SingleMerge<T>(this DbContext @this, T entity) where T : class
	{
		// The cast keeps overload resolution away from the options version.
		@this.SingleMerge(entity, (Action<EntityBulkOperation<T>>)null);
	}

	/// <summary>
	/// Single Merge
	/// </summary>
	public static void SingleMerge<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
	{
		// The options become a delegate that passes through the same wrapper.
		@this.SingleMerge(entity, options.GetOperationDelegate());
	}

	/// <summary>
	/// Single Merge Async
	/// </summary>
	public static Task SingleMergeAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		// Supplies CancellationToken.None and leaves the wrapping to the four-parameter overload.
		return @this.SingleMergeAsync(entity, bulkOperationFactory, CancellationToken.None);
	}

	/// <summary>
	/// Single Merge Async
	/// </summary>
	public static Task SingleMergeAsync<T>(this DbContext @this, T entity) where T : class
	{
		// Both the delegate and the token are filled with defaults here.
		return @this.SingleMergeAsync(entity, (Action<EntityBulkOperation<T>>)null, CancellationToken.None);
	}

	/// <summary>
	/// Single Merge Async
	/// </summary>
	public static Task SingleMergeAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken) where T : class
	{
		// Only the caller's token is used; the null delegate is replaced by the wrapper
		// downstream.
		return @this.SingleMergeAsync(entity, (Action<EntityBulkOperation<T>>)null, cancellationToken);
	}

	/// <summary>
	/// Single Merge Async
	/// </summary>
	public static async Task SingleMergeAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory,
	                                             CancellationToken cancellationToken) where T : class
	{
		// The wrapping takes place here, so every async merge overload gets the audit-off default.
		bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
		// The single entity is merged through the async bulk merge, using the caller's token.
		await @this.BulkMergeAsync(new List<T> { entity }, bulkOperationFactory, cancellationToken);
	}

	/// <summary>
	/// Single Merge Async
	/// </summary>
	public static Task SingleMergeAsync<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
	{
		// Converts the options and uses CancellationToken.None.
		return @this.SingleMergeAsync(entity, options.GetOperationDelegate(), CancellationToken.None);
	}

	/// <summary>
	/// Single Merge Async
	/// </summary>
	public static Task SingleMergeAsync<T>(this DbContext @this, T entity, BulkOperationOptions options,
	                                       CancellationToken cancellationToken) where T : class
	{
		// Converts the options and passes the caller's token.
		return @this.SingleMergeAsync(entity, options.GetOperationDelegate(), cancellationToken);
	}

	/// <summary>
	/// Single Synchronize
	/// </summary>
	public static void SingleSynchronize<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		// Synchronize uses the same wrapper, so auditing is off unless the caller's delegate turns
		// it back on.
		bulkOperationFactory = bulkOperationFactory.WrapBulkOperationFactory();
		// The entity is passed as a one-element list to the bulk synchronize call.
		@this.BulkSynchronize(new List<T> { entity }, bulkOperationFactory);
	}

	/// <summary>
	/// Single Synchronize
	/// </summary>
	public static void SingleSynchronize<T>(this DbContext @this, T entity) where T : class
	{
		// The cast selects the delegate overload rather than the options one.
		@this.SingleSynchronize(entity, (Action<EntityBulkOperation<T>>)null);
	}

	/// <summary>
	/// Single Synchronize
	/// </summary>
	public static void SingleSynchronize<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
	{
		// The options become a delegate that passes through the same wrapper.
		@this.SingleSynchronize(entity, options.GetOperationDelegate());
	}

	/// <summary>
	/// Single Synchronize Async
	/// </summary>
	public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		// Forwards the caller's delegate with CancellationToken.None.
		return @this.SingleSynchronizeAsync(entity, bulkOperationFactory, CancellationToken.None);
	}

	/// <summary>
	/// Single Synchronize Async
	/// </summary>
	public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity) where T : class
	{
		// The cast picks the delegate form, and no token is given.
		return @this.SingleSynchronizeAsync(entity, (Action<EntityBulkOperation<T>>)null, CancellationToken.None);
	}

	/// <summary>
	/// Single Synchronize Async
	/// </summary>
	public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken) where T : class
	{
		// Forwards the caller's token with a null delegate.
		return @this.SingleSynchronizeAsync(entity, (Action<EntityBulkOperation<T>>)null, cancellationToken);
	}
}
