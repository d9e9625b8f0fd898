using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single insert.</param>
    public static Task SingleInsertAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity) where T : class
    {
        // The null cast picks the Action overload, and CancellationToken.None means the insert
        // cannot be cancelled.
        return @this.SingleInsertAsync<T>(entity, (Action<BulkOperation<T>>)null, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single insert.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleInsertAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, CancellationToken cancellationToken) where T : class
    {
        // The overload choice is the same as above, with the caller's token kept.
        return @this.SingleInsertAsync<T>(entity, (Action<BulkOperation<T>>)null, cancellationToken);
    }
    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single insert.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static Task SingleInsertAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, Action<BulkOperation<T>> options) where T : class
    {
        // Only the token is defaulted, and the overload below does the work.
        return @this.SingleInsertAsync<T>(entity, options, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single insert.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleInsertAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, Action<BulkOperation<T>> options, CancellationToken cancellationToken) where T : class
    {
        // The callback is wrapped once, ahead of the branch, so both insert calls see the same
        // callback.
        options = BulkOperationExtensions2.WrapGenericBulkAction<T>(options);
        // The test accepts T and its subclasses. A null entity falls through to the object list.
        if (entity is T entityT)
            return @this.BulkInsertAsync<T>(new List<T>() { entityT }, options, cancellationToken);
        // The task is passed back without await. A null entity reaches this call as the single
        // item.
        return @this.BulkInsertAsync<T>(new List<object>() { entity }, options, cancellationToken);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single insert.</param>
    public static Task SingleInsertAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity)
    {
        // The cast resolves the overload, because a bare null is ambiguous here. There is no
        // cancellation.
        return @this.SingleInsertAsync(type, entity, (Action<BulkOperation>)null, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single insert.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleInsertAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, CancellationToken cancellationToken)
    {
        // This is the same as above, but the caller's token is passed on.
        return @this.SingleInsertAsync(type, entity, (Action<BulkOperation>)null, cancellationToken);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single insert.</param>
    public static Task SingleInsertAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, Action<BulkOperation> options)
    {
        // Only the token is defaulted.
        return @this.SingleInsertAsync(type, entity, options, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single insert.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleInsertAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, Action<BulkOperation> options, CancellationToken cancellationToken)
    {
        // As in the synchronous form, the callback is wrapped before the one-item list is built.
        options = BulkOperationExtensions2.WrapBulkAction(options);
        // The entity type comes from type, and the task is returned without await.
        return @this.BulkInsertAsync(type, new List<object>() { entity }, options, cancellationToken);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single insert.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static Task SingleInsertAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, BulkOperationOptions<T> options) where T : class
    {
        // The cast binds the converted callback to the Action overload. There is no cancellation.
        return @this.SingleInsertAsync<T>(entity, options.CreateCoreCallback(), CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single insert.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleInsertAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class
    {
        // This is the same conversion as above, with the caller's token kept.
        return @this.SingleInsertAsync<T>(entity, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single insert.</param>
    public static Task SingleInsertAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, BulkOperationOptions options)
    {
        // The options are checked before the callback is built.
        options.EnsureNonGenericOptions();
        return @this.SingleInsertAsync(type, entity, options.CreateCoreCallback(), CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single insert.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleInsertAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        // The check comes before CreateCoreCallback, and the caller's token is passed on.
        options.EnsureNonGenericOptions();
        return @this.SingleInsertAsync(type, entity, options.CreateCoreCallback(), cancellationToken);
    }
}
