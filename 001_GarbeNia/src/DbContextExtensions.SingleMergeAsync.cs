using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single merge.</param>
    public static Task SingleMergeAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity) where T : class
    {
        // The null cast picks the Action overload, and CancellationToken.None leaves the merge
        // uncancellable.
        return @this.SingleMergeAsync<T>(entity, (Action<BulkOperation<T>>)null, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single merge.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleMergeAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, CancellationToken cancellationToken) where T : class
    {
        // The overload choice is the same as above, with the caller's token kept.
        return @this.SingleMergeAsync<T>(entity, (Action<BulkOperation<T>>)null, cancellationToken);
    }
    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single merge.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static Task SingleMergeAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, Action<BulkOperation<T>> options) where T : class
    {
        // Only the token is defaulted.
        return @this.SingleMergeAsync<T>(entity, options, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single merge.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleMergeAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, Action<BulkOperation<T>> options, CancellationToken cancellationToken) where T : class
    {
        // The callback is wrapped before branching so that both merge calls receive the same
        // callback.
        options = BulkOperationExtensions2.WrapGenericBulkAction<T>(options);
        // T and its subclasses match. A null entity falls through to the object list.
        if (entity is T entityT)
            return @this.BulkMergeAsync<T>(new List<T>() { entityT }, options, cancellationToken);
        // The task is returned without await. A null entity arrives here as the single item.
        return @this.BulkMergeAsync<T>(new List<object>() { entity }, options, cancellationToken);
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single merge.</param>
    public static Task SingleMergeAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity)
    {
        // The cast resolves the otherwise ambiguous null, and there is no cancellation.
        return @this.SingleMergeAsync(type, entity, (Action<BulkOperation>)null, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single merge.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleMergeAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, CancellationToken cancellationToken)
    {
        // This is the same as above, with the caller's token passed on.
        return @this.SingleMergeAsync(type, entity, (Action<BulkOperation>)null, cancellationToken);
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single merge.</param>
    public static Task SingleMergeAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, Action<BulkOperation> options)
    {
        // Only the token is defaulted here.
        return @this.SingleMergeAsync(type, entity, options, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single merge.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleMergeAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, Action<BulkOperation> options, CancellationToken cancellationToken)
    {
        // The callback is wrapped before the one-item list is built, matching the synchronous
        // form.
        options = BulkOperationExtensions2.WrapBulkAction(options);

        // The entity type comes from type, and the task is handed back without await.
        return @this.BulkMergeAsync(type, new List<object>() { entity }, options, cancellationToken);
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single merge.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static Task SingleMergeAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, BulkOperationOptions<T> options) where T : class
    {
        // The cast binds the converted callback to the Action overload. There is no cancellation.
        return @this.SingleMergeAsync<T>(entity, options.CreateCoreCallback(), CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single merge.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleMergeAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class
    {
        // This is the same conversion as above, keeping the caller's token.
        return @this.SingleMergeAsync<T>(entity, options.CreateCoreCallback(), cancellationToken);
    }
}
