using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Z.EntityFramework.Extensions;

/// <summary>
/// Every DbSet overload resolves its DbContext through GetDbContext and forwards to the matching
/// DbContextExtensions method. The Single* methods reduce to one-element bulk calls, and the
/// DeleteByKey methods go through DeleteByKeyManager. Nothing is stored here, so each call is
/// independent of the others.
/// </summary>
public static class DbSetExtensions
{
    #region CreateBulkOptions

    /// <summary>Creates bulk operation options for a DbSet.</summary>
    /// <returns>A new BulkOperationOptions instance.</returns>
    public static GarbeNia.BulkOperationOptions<T> CreateBulkOptions<T>(this DbSet<T> @this) where T : class
    {
        // The receiver only selects this overload and is never read, so each call returns a new
        // instance that no other call shares. This holds even when the method is invoked on a null
        // DbSet reference.
        return new GarbeNia.BulkOperationOptions<T>();
    }

    /// <summary>Creates bulk operation options for a DbContext.</summary>
    /// <returns>A new BulkOperationOptions instance.</returns>
    public static GarbeNia.BulkOperationOptions<T> CreateBulkOptions<T>(this DbContext @this) where T : class
    {
        // T is not checked against the entity types mapped in this context, so any reference type
        // is accepted.
        return new GarbeNia.BulkOperationOptions<T>();
    }

    /// <summary>Creates bulk operation options for a DbContext (non-generic).</summary>
    /// <returns>A new BulkOperationOptions instance.</returns>
    public static GarbeNia.BulkOperationOptions CreateBulkOptions(this DbContext @this)
    {
        // The receiver is never read; each call returns a new, non-generic options instance.
        return new GarbeNia.BulkOperationOptions();
    }
    #endregion

    #region BulkInsertOptimized
    /// <summary>Bulk insert with optimized analysis.</summary>
    public static Z.EntityFramework.Extensions.BulkOptimizedAnalysis BulkInsertOptimized<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities) where T : class
    {
        // The analysis object from DbContextExtensions is returned unchanged. No Single*
        // counterpart exists for this operation.
        return DbContextExtensions.BulkInsertOptimized(@this.GetDbContext(), entities);
    }

    /// <summary>Bulk insert with optimized analysis.</summary>
    public static Z.EntityFramework.Extensions.BulkOptimizedAnalysis BulkInsertOptimized<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        return DbContextExtensions.BulkInsertOptimized(@this.GetDbContext(), entities, options);
    }

    /// <summary>Bulk insert with optimized analysis.</summary>
    public static Z.EntityFramework.Extensions.BulkOptimizedAnalysis BulkInsertOptimized<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        // The cast gives the options callback the static type of the Action overload, so both
        // option forms reach the same DbContextExtensions method.
        return DbContextExtensions.BulkInsertOptimized(@this.GetDbContext(), entities, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously bulk insert with optimized analysis.</summary>
    public static System.Threading.Tasks.Task<Z.EntityFramework.Extensions.BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        return DbContextExtensions.BulkInsertOptimizedAsync(@this.GetDbContext(), entities, options);
    }

    /// <summary>Asynchronously bulk insert with optimized analysis.</summary>
    public static System.Threading.Tasks.Task<Z.EntityFramework.Extensions.BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkInsertOptimizedAsync(@this.GetDbContext(), entities, options, cancellationToken);
    }

    /// <summary>Asynchronously bulk insert with optimized analysis.</summary>
    public static System.Threading.Tasks.Task<Z.EntityFramework.Extensions.BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities) where T : class
    {
        return DbContextExtensions.BulkInsertOptimizedAsync(@this.GetDbContext(), entities);
    }

    /// <summary>Asynchronously bulk insert with optimized analysis.</summary>
    public static System.Threading.Tasks.Task<Z.EntityFramework.Extensions.BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkInsertOptimizedAsync(@this.GetDbContext(), entities, cancellationToken);
    }

    /// <summary>Asynchronously bulk insert with optimized analysis.</summary>
    public static System.Threading.Tasks.Task<Z.EntityFramework.Extensions.BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        // This call is not awaited. GetDbContext and CreateCoreCallback run when the method is
        // called, so their exceptions are raised there and not through the task.
        return DbContextExtensions.BulkInsertOptimizedAsync(@this.GetDbContext(), entities, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously bulk insert with optimized analysis.</summary>
    public static System.Threading.Tasks.Task<Z.EntityFramework.Extensions.BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkInsertOptimizedAsync(@this.GetDbContext(), entities, options.CreateCoreCallback(), cancellationToken);
    }
    #endregion

    #region Bulk
    /// <summary>Bulk delete for DbSet.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to delete.</param>
    public static void BulkDelete<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities) where T : class
    {
        DbContextExtensions.BulkDelete(@this.GetDbContext(), entities);
    }

    /// <summary>Bulk delete for DbSet.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to delete.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void BulkDelete<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        DbContextExtensions.BulkDelete(@this.GetDbContext(), entities, options);
    }

    /// <summary>Bulk delete for DbSet.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to delete.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void BulkDelete<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        // CreateCoreCallback turns the options object into a delegate. The cast fixes its static
        // type, so the call binds to the same Action-taking DbContextExtensions overload that the
        // delegate overload above uses.
        DbContextExtensions.BulkDelete(@this.GetDbContext(), entities, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously bulk deletes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to delete.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkDeleteAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        // This method is not async, so GetDbContext runs before any task exists, and anything it
        // throws is raised at call time. The caller gets exactly the task that DbContextExtensions
        // produces.
        return DbContextExtensions.BulkDeleteAsync(@this.GetDbContext(), entities, options);
    }

    /// <summary>Asynchronously bulk deletes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to delete.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkDeleteAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkDeleteAsync(@this.GetDbContext(), entities, options, cancellationToken);
    }

    /// <summary>Asynchronously bulk deletes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to delete.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkDeleteAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities) where T : class
    {
        // The overloads without a token forward to the token-less DbContextExtensions overload
        // instead of passing CancellationToken.None, so the default is chosen there. The
        // Single*Async overloads instead pass CancellationToken.None themselves.
        return DbContextExtensions.BulkDeleteAsync(@this.GetDbContext(), entities);
    }

    /// <summary>Asynchronously bulk deletes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to delete.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkDeleteAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkDeleteAsync(@this.GetDbContext(), entities, cancellationToken);
    }

    /// <summary>Asynchronously bulk deletes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to delete.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkDeleteAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        return DbContextExtensions.BulkDeleteAsync(@this.GetDbContext(), entities, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously bulk deletes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to delete.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkDeleteAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkDeleteAsync(@this.GetDbContext(), entities, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>Bulk inserts entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to insert.</param>
    public static void BulkInsert<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities) where T : class
    {
        DbContextExtensions.BulkInsert(@this.GetDbContext(), entities);
    }

    /// <summary>Bulk inserts entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to insert.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void BulkInsert<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        DbContextExtensions.BulkInsert(@this.GetDbContext(), entities, options);
    }

    /// <summary>Bulk inserts entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to insert.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void BulkInsert<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        DbContextExtensions.BulkInsert(@this.GetDbContext(), entities, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously bulk inserts entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to insert.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkInsertAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        return DbContextExtensions.BulkInsertAsync(@this.GetDbContext(), entities, options);
    }

    /// <summary>Asynchronously bulk inserts entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to insert.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkInsertAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkInsertAsync(@this.GetDbContext(), entities, options, cancellationToken);
    }

    /// <summary>Asynchronously bulk inserts entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to insert.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkInsertAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities) where T : class
    {
        return DbContextExtensions.BulkInsertAsync(@this.GetDbContext(), entities);
    }

    /// <summary>Asynchronously bulk inserts entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to insert.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkInsertAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkInsertAsync(@this.GetDbContext(), entities, cancellationToken);
    }

    /// <summary>Asynchronously bulk inserts entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to insert.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkInsertAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        return DbContextExtensions.BulkInsertAsync(@this.GetDbContext(), entities, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously bulk inserts entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to insert.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkInsertAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkInsertAsync(@this.GetDbContext(), entities, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>Bulk merges entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to merge.</param>
    public static void BulkMerge<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities) where T : class
    {
        DbContextExtensions.BulkMerge(@this.GetDbContext(), entities);
    }

    /// <summary>Bulk merges entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to merge.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void BulkMerge<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        DbContextExtensions.BulkMerge(@this.GetDbContext(), entities, options);
    }

    /// <summary>Bulk merges entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to merge.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void BulkMerge<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        DbContextExtensions.BulkMerge(@this.GetDbContext(), entities, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously bulk merges entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to merge.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkMergeAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        return DbContextExtensions.BulkMergeAsync(@this.GetDbContext(), entities, options);
    }

    /// <summary>Asynchronously bulk merges entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to merge.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkMergeAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkMergeAsync(@this.GetDbContext(), entities, options, cancellationToken);
    }

    /// <summary>Asynchronously bulk merges entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to merge.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkMergeAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities) where T : class
    {
        return DbContextExtensions.BulkMergeAsync(@this.GetDbContext(), entities);
    }

    /// <summary>Asynchronously bulk merges entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to merge.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkMergeAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkMergeAsync(@this.GetDbContext(), entities, cancellationToken);
    }

    /// <summary>Asynchronously bulk merges entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to merge.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkMergeAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        return DbContextExtensions.BulkMergeAsync(@this.GetDbContext(), entities, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously bulk merges entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to merge.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkMergeAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkMergeAsync(@this.GetDbContext(), entities, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>Bulk synchronizes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to synchronize.</param>
    public static void BulkSynchronize<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities) where T : class
    {
        DbContextExtensions.BulkSynchronize(@this.GetDbContext(), entities);
    }

    /// <summary>Bulk synchronizes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to synchronize.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void BulkSynchronize<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        DbContextExtensions.BulkSynchronize(@this.GetDbContext(), entities, options);
    }

    /// <summary>Bulk synchronizes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to synchronize.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void BulkSynchronize<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        DbContextExtensions.BulkSynchronize(@this.GetDbContext(), entities, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously bulk synchronizes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to synchronize.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkSynchronizeAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        return DbContextExtensions.BulkSynchronizeAsync(@this.GetDbContext(), entities, options);
    }

    /// <summary>Asynchronously bulk synchronizes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to synchronize.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkSynchronizeAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkSynchronizeAsync(@this.GetDbContext(), entities, options, cancellationToken);
    }

    /// <summary>Asynchronously bulk synchronizes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to synchronize.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkSynchronizeAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities) where T : class
    {
        return DbContextExtensions.BulkSynchronizeAsync(@this.GetDbContext(), entities);
    }

    /// <summary>Asynchronously bulk synchronizes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to synchronize.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkSynchronizeAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkSynchronizeAsync(@this.GetDbContext(), entities, cancellationToken);
    }

    /// <summary>Asynchronously bulk synchronizes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to synchronize.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkSynchronizeAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        return DbContextExtensions.BulkSynchronizeAsync(@this.GetDbContext(), entities, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously bulk synchronizes entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to synchronize.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkSynchronizeAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkSynchronizeAsync(@this.GetDbContext(), entities, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>Bulk updates entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to update.</param>
    public static void BulkUpdate<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities) where T : class
    {
        DbContextExtensions.BulkUpdate(@this.GetDbContext(), entities);
    }

    /// <summary>Bulk updates entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to update.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void BulkUpdate<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        DbContextExtensions.BulkUpdate(@this.GetDbContext(), entities, options);
    }

    /// <summary>Bulk updates entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to update.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void BulkUpdate<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        DbContextExtensions.BulkUpdate(@this.GetDbContext(), entities, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously bulk updates entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to update.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkUpdateAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        return DbContextExtensions.BulkUpdateAsync(@this.GetDbContext(), entities, options);
    }

    /// <summary>Asynchronously bulk updates entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to update.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkUpdateAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Action<GarbeNia.BulkOperation<T>> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkUpdateAsync(@this.GetDbContext(), entities, options, cancellationToken);
    }

    /// <summary>Asynchronously bulk updates entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to update.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkUpdateAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities) where T : class
    {
        return DbContextExtensions.BulkUpdateAsync(@this.GetDbContext(), entities);
    }

    /// <summary>Asynchronously bulk updates entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to update.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkUpdateAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkUpdateAsync(@this.GetDbContext(), entities, cancellationToken);
    }

    /// <summary>Asynchronously bulk updates entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to update.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkUpdateAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        return DbContextExtensions.BulkUpdateAsync(@this.GetDbContext(), entities, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously bulk updates entities.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entities">The entities to update.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task BulkUpdateAsync<T>(this DbSet<T> @this, System.Collections.Generic.IEnumerable<T> entities, GarbeNia.BulkOperationOptions<T> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.BulkUpdateAsync(@this.GetDbContext(), entities, options.CreateCoreCallback(), cancellationToken);
    }
    #endregion

    #region Single
    /// <summary>Deletes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to delete.</param>
    public static void SingleDelete<T>(this DbSet<T> @this, T entity) where T : class
    {
        // The typed default makes overload resolution pick the Action overload. A bare null would
        // be ambiguous with the BulkOperationOptions<T> overload, because neither parameter type
        // converts to the other.
        @this.SingleDelete<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>));
    }

    /// <summary>Deletes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void SingleDelete<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        // Only the Single* overloads pass options through WrapGenericBulkAction; the Bulk*
        // overloads forward the caller's delegate as given. The parameterless SingleDelete reaches
        // this line with a null delegate, so WrapGenericBulkAction receives null on that path.
        // Reassigning the parameter changes only the local copy; the caller's delegate variable is
        // untouched.
        options = BulkOperationExtensions2.WrapGenericBulkAction(options);
        // The entity goes into a one-element list with no null check, so a null entity becomes a
        // list holding one null element. The call binds to the Action overload of this class,
        // which resolves the context and forwards.
        @this.BulkDelete(new System.Collections.Generic.List<T> { entity }, options);
    }

    /// <summary>Deletes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void SingleDelete<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        // The options object is converted and routed through the Action overload, so the
        // WrapGenericBulkAction step applies to this path as well.
        @this.SingleDelete(entity, options.CreateCoreCallback());
    }

    /// <summary>Inserts a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to insert.</param>
    public static void SingleInsert<T>(this DbSet<T> @this, T entity) where T : class
    {
        @this.SingleInsert<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>));
    }

    /// <summary>Inserts a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void SingleInsert<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        // As in SingleDelete, options are wrapped before forwarding, and a null delegate from the
        // parameterless overload is passed to WrapGenericBulkAction. The entity is placed in a
        // one-element list with no null check.
        options = BulkOperationExtensions2.WrapGenericBulkAction(options);
        @this.BulkInsert(new System.Collections.Generic.List<T> { entity }, options);
    }

    /// <summary>Inserts a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void SingleInsert<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        @this.SingleInsert(entity, options.CreateCoreCallback());
    }

    /// <summary>Merges a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to merge.</param>
    public static void SingleMerge<T>(this DbSet<T> @this, T entity) where T : class
    {
        @this.SingleMerge<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>));
    }

    /// <summary>Merges a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void SingleMerge<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        // Options are wrapped before forwarding, and the entity goes into a one-element list with
        // no null check. BulkMerge therefore receives exactly one element.
        options = BulkOperationExtensions2.WrapGenericBulkAction(options);
        @this.BulkMerge(new System.Collections.Generic.List<T> { entity }, options);
    }

    /// <summary>Merges a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void SingleMerge<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        @this.SingleMerge(entity, options.CreateCoreCallback());
    }

    /// <summary>Synchronizes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to synchronize.</param>
    public static void SingleSynchronize<T>(this DbSet<T> @this, T entity) where T : class
    {
        @this.SingleSynchronize<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>));
    }

    /// <summary>Synchronizes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to synchronize.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void SingleSynchronize<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        // Options are wrapped before forwarding. BulkSynchronize receives a one-element list, so
        // the entity set passed for synchronizing holds only this entity.
        options = BulkOperationExtensions2.WrapGenericBulkAction(options);
        @this.BulkSynchronize(new System.Collections.Generic.List<T> { entity }, options);
    }

    /// <summary>Synchronizes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to synchronize.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void SingleSynchronize<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        @this.SingleSynchronize(entity, options.CreateCoreCallback());
    }

    /// <summary>Updates a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to update.</param>
    public static void SingleUpdate<T>(this DbSet<T> @this, T entity) where T : class
    {
        @this.SingleUpdate<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>));
    }

    /// <summary>Updates a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void SingleUpdate<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        // Options are wrapped before forwarding, and the entity goes into a one-element list with
        // no null check.
        options = BulkOperationExtensions2.WrapGenericBulkAction(options);
        @this.BulkUpdate(new System.Collections.Generic.List<T> { entity }, options);
    }

    /// <summary>Updates a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void SingleUpdate<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        @this.SingleUpdate(entity, options.CreateCoreCallback());
    }

    /// <summary>Asynchronously deletes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to delete.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleDeleteAsync<T>(this DbSet<T> @this, T entity) where T : class
    {
        // Every shorter SingleDeleteAsync overload funnels into the four-argument one, because
        // that overload is the only one that wraps options. CancellationToken.None means this call
        // cannot be cancelled.
        return @this.SingleDeleteAsync<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>), System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously deletes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleDeleteAsync<T>(this DbSet<T> @this, T entity, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return @this.SingleDeleteAsync<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>), cancellationToken);
    }

    /// <summary>Asynchronously deletes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleDeleteAsync<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        return @this.SingleDeleteAsync<T>(entity, options, System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously deletes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleDeleteAsync<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        options = BulkOperationExtensions2.WrapGenericBulkAction(options);
        // The bulk task is returned without awaiting it. An exception thrown by
        // WrapGenericBulkAction or by GetDbContext is raised on the call itself and does not come
        // through the returned task.
        return @this.BulkDeleteAsync(new System.Collections.Generic.List<T> { entity }, options, cancellationToken);
    }

    /// <summary>Asynchronously deletes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleDeleteAsync<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        // The options object is converted here, then wrapped by the Action overload it calls.
        return SingleDeleteAsync<T>(@this, entity, options.CreateCoreCallback(), System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously deletes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleDeleteAsync<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return SingleDeleteAsync<T>(@this, entity, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>Asynchronously inserts a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to insert.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleInsertAsync<T>(this DbSet<T> @this, T entity) where T : class
    {
        // The parameterless forms funnel into the four-argument overload with a typed null
        // delegate and CancellationToken.None, so wrapping happens in one place.
        return @this.SingleInsertAsync<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>), System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously inserts a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleInsertAsync<T>(this DbSet<T> @this, T entity, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return @this.SingleInsertAsync<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>), cancellationToken);
    }

    /// <summary>Asynchronously inserts a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleInsertAsync<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        return @this.SingleInsertAsync<T>(entity, options, System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously inserts a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleInsertAsync<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        options = BulkOperationExtensions2.WrapGenericBulkAction(options);
        // The task is returned without awaiting it, so exceptions from WrapGenericBulkAction or
        // GetDbContext are raised on the call itself.
        return @this.BulkInsertAsync(new System.Collections.Generic.List<T> { entity }, options, cancellationToken);
    }

    /// <summary>Asynchronously inserts a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleInsertAsync<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        return SingleInsertAsync<T>(@this, entity, options.CreateCoreCallback(), System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously inserts a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleInsertAsync<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return SingleInsertAsync<T>(@this, entity, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>Asynchronously merges a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleMergeAsync<T>(this DbSet<T> @this, T entity) where T : class
    {
        return @this.SingleMergeAsync<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>), System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously merges a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleMergeAsync<T>(this DbSet<T> @this, T entity, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return @this.SingleMergeAsync<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>), cancellationToken);
    }

    /// <summary>Asynchronously merges a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleMergeAsync<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        return @this.SingleMergeAsync<T>(entity, options, System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously merges a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleMergeAsync<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        options = BulkOperationExtensions2.WrapGenericBulkAction(options);
        // The task is returned without awaiting it; exceptions thrown while preparing the call are
        // raised synchronously.
        return @this.BulkMergeAsync(new System.Collections.Generic.List<T> { entity }, options, cancellationToken);
    }

    /// <summary>Asynchronously merges a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleMergeAsync<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        return SingleMergeAsync<T>(@this, entity, options.CreateCoreCallback(), System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously merges a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleMergeAsync<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return SingleMergeAsync<T>(@this, entity, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>Asynchronously synchronizes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to synchronize.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleSynchronizeAsync<T>(this DbSet<T> @this, T entity) where T : class
    {
        return @this.SingleSynchronizeAsync<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>), System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously synchronizes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to synchronize.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleSynchronizeAsync<T>(this DbSet<T> @this, T entity, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return @this.SingleSynchronizeAsync<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>), cancellationToken);
    }

    /// <summary>Asynchronously synchronizes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to synchronize.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleSynchronizeAsync<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        return @this.SingleSynchronizeAsync<T>(entity, options, System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously synchronizes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to synchronize.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleSynchronizeAsync<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        options = BulkOperationExtensions2.WrapGenericBulkAction(options);
        // The task is returned without awaiting it; exceptions thrown while preparing the call are
        // raised synchronously.
        return @this.BulkSynchronizeAsync(new System.Collections.Generic.List<T> { entity }, options, cancellationToken);
    }

    /// <summary>Asynchronously synchronizes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to synchronize.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleSynchronizeAsync<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        return SingleSynchronizeAsync<T>(@this, entity, options.CreateCoreCallback(), System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously synchronizes a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to synchronize.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleSynchronizeAsync<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return SingleSynchronizeAsync<T>(@this, entity, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>Asynchronously updates a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to update.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleUpdateAsync<T>(this DbSet<T> @this, T entity) where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>), System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously updates a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleUpdateAsync<T>(this DbSet<T> @this, T entity, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, default(System.Action<GarbeNia.BulkOperation<T>>), cancellationToken);
    }

    /// <summary>Asynchronously updates a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleUpdateAsync<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options) where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, options, System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously updates a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleUpdateAsync<T>(this DbSet<T> @this, T entity, System.Action<GarbeNia.BulkOperation<T>> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        options = BulkOperationExtensions2.WrapGenericBulkAction(options);
        // The task is returned without awaiting it; exceptions thrown while preparing the call are
        // raised synchronously.
        return @this.BulkUpdateAsync(new System.Collections.Generic.List<T> { entity }, options, cancellationToken);
    }

    /// <summary>Asynchronously updates a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleUpdateAsync<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options) where T : class
    {
        return SingleUpdateAsync<T>(@this, entity, options.CreateCoreCallback(), System.Threading.CancellationToken.None);
    }

    /// <summary>Asynchronously updates a single entity.</summary>
    /// <param name="this">The DbSet to operate on.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static System.Threading.Tasks.Task SingleUpdateAsync<T>(this DbSet<T> @this, T entity, GarbeNia.BulkOperationOptions<T> options, System.Threading.CancellationToken cancellationToken) where T : class
    {
        return SingleUpdateAsync<T>(@this, entity, options.CreateCoreCallback(), cancellationToken);
    }
    #endregion

    #region DeleteByKey

    /// <summary>
    /// Deletes a single entity by its primary key(s).
    /// </summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    /// <typeparam name="T">The key value type.</typeparam>
    /// <param name="dbSet">The DbSet to operate on.</param>
    /// <param name="entityOrKeyValue">The primary key value(s) — a scalar for single-key entities, or an object/anonymous type for composite keys.</param>
    /// <returns>The number of rows deleted.</returns>
    /// <example>
    /// <code>
    /// // Delete by a single primary key:
    /// dbContext.Customers.DeleteByKey(customerId);
    ///
    /// // Delete by a composite primary key supplying the full key:
    /// dbContext.OrderItems.DeleteByKey(new { OrderId = 1001, ProductId = 42 });
    /// </code>
    /// </example>
    public static int DeleteByKey<TEntity, T>(this DbSet<TEntity> dbSet, T entityOrKeyValue)
        where TEntity : class
    {
        // A single key value binds here rather than to the params overload, because inferring T
        // gives an identity conversion, which beats boxing into an object array. The value is
        // wrapped so Execute always receives an object array: DeleteByKey(7) passes { 7 }. An
        // explicit object[] argument binds to the params overload instead, because a type
        // parameter is less specific than object[].
        return DeleteByKeyManager.Execute(dbSet, new object[] { entityOrKeyValue });
    }

    /// <summary>
    /// Deletes a single entity by its primary key(s).
    /// </summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    /// <param name="dbSet">The DbSet to operate on.</param>
    /// <param name="keyValues">The primary key value(s).</param>
    /// <returns>The number of rows deleted.</returns>
    /// <example>
    /// <code>
    /// // Composite primary key:
    /// dbContext.OrderItems.DeleteByKey(1001, 42);
    /// </code>
    /// </example>
    public static int DeleteByKey<TEntity>(this DbSet<TEntity> dbSet, params object[] keyValues)
        where TEntity : class
    {
        // Two or more key values arrive here packed into a new array: DeleteByKey(1001, 42) passes
        // { 1001, 42 }. A lone null literal also binds here, in normal form, because T cannot be
        // inferred from null. In that case keyValues is a null array, not a one-element array
        // holding null.
        return DeleteByKeyManager.Execute(dbSet, keyValues);
    }

    /// <summary>
    /// Asynchronously deletes a single entity by its primary key(s).
    /// </summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    /// <typeparam name="T">The key value type.</typeparam>
    /// <param name="dbSet">The DbSet to operate on.</param>
    /// <param name="entityOrKeyValue">The primary key value(s).</param>
    /// <returns>A task whose result is the number of rows deleted.</returns>
    public static Task<int> DeleteByKeyAsync<TEntity, T>(this DbSet<TEntity> dbSet, T entityOrKeyValue)
        where TEntity : class
    {
        // default(CancellationToken) equals CancellationToken.None, so this deletion cannot be
        // cancelled.
        return DeleteByKeyManager.ExecuteAsync(dbSet, default(CancellationToken), new object[] { entityOrKeyValue });
    }

    /// <summary>
    /// Asynchronously deletes a single entity by its primary key(s).
    /// </summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    /// <param name="dbSet">The DbSet to operate on.</param>
    /// <param name="keyValues">The primary key value(s).</param>
    /// <returns>A task whose result is the number of rows deleted.</returns>
    public static Task<int> DeleteByKeyAsync<TEntity>(this DbSet<TEntity> dbSet, params object[] keyValues)
        where TEntity : class
    {
        return DeleteByKeyManager.ExecuteAsync(dbSet, default(CancellationToken), keyValues);
    }

    /// <summary>
    /// Asynchronously deletes a single entity by its primary key(s).
    /// </summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    /// <typeparam name="T">The key value type.</typeparam>
    /// <param name="dbSet">The DbSet to operate on.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="entityOrKeyValue">The primary key value(s).</param>
    /// <returns>A task whose result is the number of rows deleted.</returns>
    public static Task<int> DeleteByKeyAsync<TEntity, T>(this DbSet<TEntity> dbSet, CancellationToken cancellationToken, T entityOrKeyValue)
        where TEntity : class
    {
        // The token comes before the key values because a params array must be the last parameter.
        // This generic overload uses the same order so that both forms read alike.
        return DeleteByKeyManager.ExecuteAsync(dbSet, cancellationToken, new object[] { entityOrKeyValue });
    }

    /// <summary>
    /// Asynchronously deletes a single entity by its primary key(s).
    /// </summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    /// <param name="dbSet">The DbSet to operate on.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="keyValues">The primary key value(s).</param>
    /// <returns>A task whose result is the number of rows deleted.</returns>
    public static Task<int> DeleteByKeyAsync<TEntity>(this DbSet<TEntity> dbSet, CancellationToken cancellationToken, params object[] keyValues)
        where TEntity : class
    {
        // The key values are passed as given. A lone null literal arrives here as a null array, as
        // it does in the synchronous params overload.
        return DeleteByKeyManager.ExecuteAsync(dbSet, cancellationToken, keyValues);
    }

    /// <summary>
    /// Deletes multiple entities by their primary keys.
    /// Returns the number of rows deleted.
    /// </summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    /// <typeparam name="T">The element type of the key collection.</typeparam>
    /// <param name="dbSet">The DbSet to operate on.</param>
    /// <param name="entities">The entities (or entity key arrays) to delete.</param>
    /// <returns>The number of rows deleted.</returns>
    /// <example>
    /// <code>
    /// // Delete multiple customers by their primary key values:
    /// dbContext.Customers.DeleteRangeByKey(customerIdList);
    /// </code>
    /// </example>
    public static int DeleteRangeByKey<TEntity, T>(this DbSet<TEntity> dbSet, IEnumerable<T> entities)
        where TEntity : class
        where T : class
    {
        // The class constraint means each element must be a reference type, such as an entity
        // instance or a key array. The row count from ExecuteMultiple is returned unchanged.
        return DeleteByKeyManager.ExecuteMultiple(dbSet, entities);
    }

    /// <summary>
    /// Asynchronously deletes multiple entities by their primary keys.
    /// </summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    /// <typeparam name="T">The element type of the key collection.</typeparam>
    /// <param name="dbSet">The DbSet to operate on.</param>
    /// <param name="entities">The entities (or entity key arrays) to delete.</param>
    /// <returns>A task whose result is the number of rows deleted.</returns>
    public static Task<int> DeleteRangeByKeyAsync<TEntity, T>(this DbSet<TEntity> dbSet, IEnumerable<T> entities)
        where TEntity : class
        where T : class
    {
        // default(CancellationToken) equals CancellationToken.None, so this deletion cannot be
        // cancelled.
        return DeleteByKeyManager.ExecuteMultipleAsync(dbSet, default(CancellationToken), entities);
    }

    /// <summary>
    /// Asynchronously deletes multiple entities by their primary keys.
    /// </summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    /// <typeparam name="T">The element type of the key collection.</typeparam>
    /// <param name="dbSet">The DbSet to operate on.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="entities">The entities (or entity key arrays) to delete.</param>
    /// <returns>A task whose result is the number of rows deleted.</returns>
    public static Task<int> DeleteRangeByKeyAsync<TEntity, T>(this DbSet<TEntity> dbSet, CancellationToken cancellationToken, IEnumerable<T> entities)
        where TEntity : class
        where T : class
    {
        // The token comes first, matching the order used by the DeleteByKeyAsync overloads.
        return DeleteByKeyManager.ExecuteMultipleAsync(dbSet, cancellationToken, entities);
    }

    #endregion
}
