using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <typeparam name="T">The type being updated.</typeparam>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entities">The list of entities to bulk update.</param>
    public static Task BulkUpdateAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        IEnumerable<object> entities) where T : class
    {
        // The cast picks the Action overload over the BulkOperationOptions one.
        // CancellationToken.None means this call cannot be cancelled.
        return @this.BulkUpdateAsync<T>(entities, (Action<BulkOperation<T>>)null, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <typeparam name="T">The type being updated.</typeparam>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entities">The list of entities to bulk update.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task BulkUpdateAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        IEnumerable<object> entities, CancellationToken cancellationToken) where T : class
    {
        // The overload choice is the same as above, but the caller's token is kept.
        return @this.BulkUpdateAsync<T>(entities, (Action<BulkOperation<T>>)null, cancellationToken);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <typeparam name="T">The type being updated.</typeparam>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entities">The list of entities to bulk update.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static Task BulkUpdateAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        IEnumerable<object> entities, Action<BulkOperation<T>> options) where T : class
    {
        // This binds to the four-argument generic overload, with T inferred from options. Only the
        // token is defaulted.
        return BulkUpdateAsync(@this, entities, options, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <typeparam name="T">The type being updated.</typeparam>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entities">The list of entities to bulk update.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task BulkUpdateAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        IEnumerable<object> entities, Action<BulkOperation<T>> options, CancellationToken cancellationToken)
        where T : class
    {
        // The async form wraps the synchronous BulkUpdate<T>. The factory turns the options that
        // RunBulkOperationAsync supplies into an action that runs it. entities is captured rather
        // than read here, so it is enumerated only when that action runs, and any change to the
        // source before then is seen.
        return BulkOperationExtensions.RunBulkOperationAsync<T>(@this,
            bulkOptions => () => @this.BulkUpdate<T>(entities, bulkOptions), options, cancellationToken);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="type"></param>
    /// <param name="entities">The list of entities to bulk update.</param>
    public static Task BulkUpdateAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        IEnumerable<object> entities)
    {
        // A bare null would be ambiguous between Action<BulkOperation> and BulkOperationOptions,
        // so the cast fixes the overload. No cancellation is possible.
        return BulkUpdateAsync(@this, type, entities, (Action<BulkOperation>)null, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="type"></param>
    /// <param name="entities">The list of entities to bulk update.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task BulkUpdateAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        IEnumerable<object> entities, CancellationToken cancellationToken)
    {
        // The overload choice is the same as above, and the caller's token is passed on.
        return BulkUpdateAsync(@this, type, entities, (Action<BulkOperation>)null, cancellationToken);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entities">The list of entities to bulk update.</param>
    public static Task BulkUpdateAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        IEnumerable<object> entities, Action<BulkOperation> options)
    {
        // Only the cancellation token is defaulted here.
        return BulkUpdateAsync(@this, type, entities, options, CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entities">The list of entities to bulk update.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task BulkUpdateAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        IEnumerable<object> entities, Action<BulkOperation> options, CancellationToken cancellationToken)
    {
        // Unlike the synchronous ExecuteBulkOperation, this call takes the token before the action
        // type.
        return BulkOperationInvoker.ExecuteBulkOperationAsync(@this, type, entities, options, cancellationToken,
            BulkOperationActionType.Update);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <typeparam name="T">The type being updated.</typeparam>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entities">The list of entities to bulk update.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static Task BulkUpdateAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        IEnumerable<object> entities, BulkOperationOptions<T> options) where T : class

    {
        // The cast makes the converted callback bind to the Action overload. No cancellation is
        // possible.
        return @this.BulkUpdateAsync<T>(entities, options.CreateCoreCallback(), CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <typeparam name="T">The type being updated.</typeparam>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entities">The list of entities to bulk update.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task BulkUpdateAsync<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        IEnumerable<object> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken)
        where T : class
    {
        // This matches the overload above but keeps the caller's token.
        return @this.BulkUpdateAsync<T>(entities, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entities">The list of entities to bulk update.</param>
    public static Task BulkUpdateAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        IEnumerable<object> entities, BulkOperationOptions options)
    {
        // The options are checked before the callback is built, in the same order as the
        // synchronous form.
        options.EnsureNonGenericOptions();
        return BulkUpdateAsync(@this, type, entities, options.CreateCoreCallback(), CancellationToken.None);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entities">The list of entities to bulk update.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task BulkUpdateAsync(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        IEnumerable<object> entities, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        // The check comes before the callback is built, and the caller's token is passed on.
        options.EnsureNonGenericOptions();
        return BulkUpdateAsync(@this, type, entities, options.CreateCoreCallback(), cancellationToken);
    }
}
