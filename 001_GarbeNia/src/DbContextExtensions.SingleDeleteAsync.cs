using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single delete.</param>
    public static Task SingleDeleteAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity) where T : class
    {
        // The null cast picks the Action overload, and CancellationToken.None leaves the call
        // uncancellable.
        return @this.SingleDeleteAsync<T>(entity, (Action<BulkOperation<T>>)null, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single delete.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleDeleteAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, CancellationToken cancellationToken) where T : class
    {
        // The overload choice is the same as above, with the caller's token passed on.
        return @this.SingleDeleteAsync<T>(entity, (Action<BulkOperation<T>>)null, cancellationToken);
    }
    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single delete.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static Task SingleDeleteAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, Action<BulkOperation<T>> options) where T : class
    {
        // Only the token is defaulted, and the work happens in the overload below.
        return @this.SingleDeleteAsync<T>(entity, options, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single delete.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleDeleteAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, Action<BulkOperation<T>> options, CancellationToken cancellationToken) where T : class
    {
        // The callback is wrapped once, before branching, so both calls below receive the wrapped
        // form.
        options = BulkOperationExtensions2.WrapGenericBulkAction<T>(options);
        // "is" matches T and its subclasses. A null entity does not match and falls through to the
        // object list.
        if (entity is T entityT)
            return @this.BulkDeleteAsync<T>(new List<T>() { entityT }, options, cancellationToken);
        // The task is returned as is, with no await, so this method adds no async state machine. A
        // null entity arrives here as the single list item.
        return @this.BulkDeleteAsync<T>(new List<object>() { entity }, options, cancellationToken);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single delete.</param>
    public static Task SingleDeleteAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity)
    {
        // The cast avoids ambiguity with the BulkOperationOptions overload, and no cancellation is
        // possible.
        return @this.SingleDeleteAsync(type, entity, (Action<BulkOperation>)null, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single delete.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleDeleteAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, CancellationToken cancellationToken)
    {
        // The overload choice is the same as above, and the caller's token is kept.
        return @this.SingleDeleteAsync(type, entity, (Action<BulkOperation>)null, cancellationToken);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single delete.</param>
    public static Task SingleDeleteAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, Action<BulkOperation> options)
    {
        // Only the token is defaulted here.
        return @this.SingleDeleteAsync(type, entity, options, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single delete.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleDeleteAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, Action<BulkOperation> options, CancellationToken cancellationToken)
    {
        // The non-generic wrapper is applied before the list is built, as in the synchronous form.
        options = BulkOperationExtensions2.WrapBulkAction(options);
        // The single-item list is typed by the runtime type argument, and the task is passed back
        // without await.
        return @this.BulkDeleteAsync(type, new List<object>() { entity }, options, cancellationToken);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single delete.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static Task SingleDeleteAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, BulkOperationOptions<T> options) where T : class
    {
        // The cast makes CreateCoreCallback's result bind to the Action overload. There is no
        // cancellation.
        return @this.SingleDeleteAsync<T>(entity, options.CreateCoreCallback(), CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single delete.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleDeleteAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        object entity, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class
    {
        // This is the same conversion as above, with the caller's token kept.
        return @this.SingleDeleteAsync<T>(entity, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single delete.</param>
    public static Task SingleDeleteAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, BulkOperationOptions options)
    {
        // The options are checked before the callback is built from them.
        options.EnsureNonGenericOptions();
        return @this.SingleDeleteAsync(type, entity, options.CreateCoreCallback(), CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single delete.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task SingleDeleteAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        object entity, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        // The check comes first, then the callback is built, and the caller's token is passed on.
        options.EnsureNonGenericOptions();
        return @this.SingleDeleteAsync(type, entity, options.CreateCoreCallback(), cancellationToken);
    }
}
