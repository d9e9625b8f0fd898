using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GarbeNia;
using Z.EntityFramework.Extensions;

// ReSharper disable once CheckNamespace

public static partial class DbContextExtensions
{
    /// <summary>Perform a bulk operation to the entity in the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being inserted, updated, or deleted to the database.
    /// </param>
    /// <param name="entity">
    ///     The entity being inserted, updated, or deleted to the database.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    public static Task SingleMergeAsync(this DbContext @this, Type type, object entity, BulkOperationOptions options)
    {
        // The non-generic options are checked before a callback is built from them. That callback
        // goes to the Type-based overload, which takes an Action of BulkOperation rather than of
        // BulkOperation<T>.
        options.EnsureNonGenericOptions();

        // No token is taken here, so CancellationToken.None is passed and the caller cannot cancel
        // the merge.
        return @this.SingleMergeAsync(type, entity, options.CreateCoreCallback(), CancellationToken.None);
    }


    /// <summary>Perform a bulk operation to the entity in the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being inserted, updated, or deleted to the database.
    /// </param>
    /// <param name="entity">
    ///     The entity being inserted, updated, or deleted to the database.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    public static Task SingleMergeAsync(this DbContext @this, Type type, object entity, BulkOperationOptions options,
        CancellationToken cancellationToken)
    {
        // The same order applies as in the overload without a token: check first, then create the
        // callback and forward it with the caller's token.
        options.EnsureNonGenericOptions();

        return @this.SingleMergeAsync(type, entity, options.CreateCoreCallback(), cancellationToken);
    }


    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <typeparam name="T">Type of entity being synchronized.</typeparam>
    public static void SingleSynchronize<T>(this DbContext @this, object entity) where T : class
    {
        // The null is cast so the call binds to the Action overload. An uncast null would match
        // both the Action and the BulkOperationOptions<T> overloads and fail to compile. A null
        // here means no caller settings, and it still goes through WrapGenericBulkAction in the
        // target overload.
        @this.SingleSynchronize<T>(entity, (Action<BulkOperation<T>>)null);
    }

    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being synchronized.</typeparam>
    public static void SingleSynchronize<T>(this DbContext @this, object entity, Action<BulkOperation<T>> options)
        where T : class
    {
        // The bulk call receives whatever WrapGenericBulkAction returns, not the caller's delegate
        // as passed. A null options value is handed to the wrapper as well.
        options =
            BulkOperationExtensions2.WrapGenericBulkAction(options);

        // An entity that is a T goes in a List<T> to the typed overload. Anything else goes in a
        // List<object>, which binds to a different BulkSynchronize<T> overload while keeping T as
        // the type argument. Null is included here, because the is test is false for null. Either
        // way the bulk call receives exactly one element.
        if (entity is T typeEntity)
            @this.BulkSynchronize<T>(new List<T> { typeEntity }, options);
        else
            @this.BulkSynchronize<T>(new List<object> { entity }, options);
    }


    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being synchronized.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    public static void SingleSynchronize(this DbContext @this, Type type, object entity)
    {
        // The cast binds the call to the Action<BulkOperation> overload rather than the
        // BulkOperationOptions one. An uncast null would be ambiguous.
        @this.SingleSynchronize(type, entity, (Action<BulkOperation>)null);
    }

    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being synchronized.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    public static void SingleSynchronize(this DbContext @this, Type type, object entity,
        Action<BulkOperation> options)
    {
        // The non-generic path uses WrapBulkAction, not the generic wrapper, because this delegate
        // takes a plain BulkOperation.
        options =
            BulkOperationExtensions2.WrapBulkAction(options);

        // The type is passed separately because a List<object> carries no element type. A null
        // entity still yields a list of one element.
        @this.BulkSynchronize(type, new List<object> { entity }, options);
    }

    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being synchronized.</typeparam>
    public static void SingleSynchronize<T>(this DbContext @this, object entity,
        BulkOperationOptions<T> options)
        where T : class
    {
        // The options object is turned into a callback and cast, so the call binds to the Action
        // overload above, where wrapping happens. Generic options never pass through
        // EnsureNonGenericOptions; that check appears only on the non-generic BulkOperationOptions
        // overloads.
        @this.SingleSynchronize<T>(entity, options.CreateCoreCallback());
    }

    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being synchronized.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    public static void SingleSynchronize(this DbContext @this, Type type, object entity,
        BulkOperationOptions options)
    {
        // The check runs before CreateCoreCallback, as in every non-generic options overload,
        // because the callback feeds the Type-based Action overload.
        options.EnsureNonGenericOptions();

        @this.SingleSynchronize(type, entity, options.CreateCoreCallback());
    }


    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <typeparam name="T">Type of entity being synchronized.</typeparam>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, object entity) where T : class
    {
        // Overloads without a token pass CancellationToken.None. Overloads without options pass a
        // null cast to the Action type, which keeps the call from being ambiguous with the
        // BulkOperationOptions<T> overload.
        return @this.SingleSynchronizeAsync<T>(entity, (Action<BulkOperation<T>>)null, CancellationToken.None);
    }


    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <typeparam name="T">Type of entity being synchronized.</typeparam>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, object entity, CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleSynchronizeAsync<T>(entity, (Action<BulkOperation<T>>)null, cancellationToken);
    }


    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being synchronized.</typeparam>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, object entity, Action<BulkOperation<T>> options)
        where T : class
    {
        // This forwards with CancellationToken.None, so every generic async synchronize variant
        // ends in the four-argument overload below.
        return @this.SingleSynchronizeAsync<T>(entity, options, CancellationToken.None);
    }

    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <typeparam name="T">Type of entity being synchronized.</typeparam>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, object entity, Action<BulkOperation<T>> options,
        CancellationToken cancellationToken) where T : class
    {
        // The wrapper runs synchronously inside this non-async method. An exception thrown while
        // wrapping therefore reaches the caller directly instead of being stored in the returned
        // Task.
        options =
            BulkOperationExtensions2.WrapGenericBulkAction(options);

        // The bulk task is returned without await, so this method adds no state machine. A null or
        // non-T entity takes the List<object> branch, as in the synchronous form.
        if (entity is T typeEntity)
            return @this.BulkSynchronizeAsync<T>(new List<T> { typeEntity }, options, cancellationToken);
        else
            return @this.BulkSynchronizeAsync<T>(new List<object> { entity }, options, cancellationToken);
    }


    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being synchronized.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    public static Task SingleSynchronizeAsync(this DbContext @this, Type type, object entity)
    {
        // Null is cast to Action<BulkOperation> so the call binds past the BulkOperationOptions
        // overload. With no token given, CancellationToken.None is used.
        return @this.SingleSynchronizeAsync(type, entity, (Action<BulkOperation>)null, CancellationToken.None);
    }

    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being synchronized.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    public static Task SingleSynchronizeAsync(this DbContext @this, Type type, object entity,
        CancellationToken cancellationToken)
    {
        return @this.SingleSynchronizeAsync(type, entity, (Action<BulkOperation>)null, cancellationToken);
    }


    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being synchronized.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    public static Task SingleSynchronizeAsync(this DbContext @this, Type type, object entity,
        Action<BulkOperation> options)
    {
        return @this.SingleSynchronizeAsync(type, entity, options, CancellationToken.None);
    }

    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being synchronized.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    public static Task SingleSynchronizeAsync(this DbContext @this, Type type, object entity,
        Action<BulkOperation> options, CancellationToken cancellationToken)
    {
        // This follows the same rule as the synchronous Type-based path: WrapBulkAction, then a
        // one-element List<object> with the type passed separately. The bulk task is returned
        // directly.
        options = BulkOperationExtensions2.WrapBulkAction(options);

        return @this.BulkSynchronizeAsync(type, new List<object> { entity }, options, cancellationToken);
    }

    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being synchronized.</typeparam>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, object entity,
        BulkOperationOptions<T> options)
        where T : class
    {
        // CreateCoreCallback is evaluated when this method is called, before any asynchronous work
        // starts.
        return @this.SingleSynchronizeAsync<T>(entity, options.CreateCoreCallback(), CancellationToken.None);
    }

    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <typeparam name="T">Type of entity being synchronized.</typeparam>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, object entity, BulkOperationOptions<T> options,
        CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleSynchronizeAsync<T>(entity, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being synchronized.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    public static Task SingleSynchronizeAsync(this DbContext @this, Type type, object entity,
        BulkOperationOptions options)
    {
        // EnsureNonGenericOptions runs before any Task exists, so an exception it throws reaches
        // the caller synchronously.
        options.EnsureNonGenericOptions();

        return @this.SingleSynchronizeAsync(type, entity, options.CreateCoreCallback(), CancellationToken.None);
    }

    /// <summary>Synchronize the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being synchronized.
    /// </param>
    /// <param name="entity">
    ///     The entity being synchronized.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    public static Task SingleSynchronizeAsync(this DbContext @this, Type type, object entity,
        BulkOperationOptions options, CancellationToken cancellationToken)
    {
        options.EnsureNonGenericOptions();

        return @this.SingleSynchronizeAsync(type, entity, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <typeparam name="T">Type of entity being updated.</typeparam>
    public static void SingleUpdate<T>(this DbContext @this, object entity) where T : class
    {
        @this.SingleUpdate<T>(entity, (Action<BulkOperation<T>>)null);
    }

    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being updated.</typeparam>
    public static void SingleUpdate<T>(this DbContext @this, object entity, Action<BulkOperation<T>> options)
        where T : class
    {
        // Options are wrapped before dispatch, exactly as in SingleSynchronize<T>. Null options
        // also reach the wrapper.
        options =
            BulkOperationExtensions2.WrapGenericBulkAction(options);

        // A T goes in a List<T>. Null or any other type goes in a List<object> under the same T.
        // The list always holds one element.
        if (entity is T typeEntity)
            @this.BulkUpdate<T>(new List<T> { typeEntity }, options);
        else
            @this.BulkUpdate<T>(new List<object> { entity }, options);
    }


    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being updated.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    public static void SingleUpdate(this DbContext @this, Type type, object entity)
    {
        // The cast binds to the Action<BulkOperation> overload; an uncast null would also match
        // the BulkOperationOptions overload.
        @this.SingleUpdate(type, entity, (Action<BulkOperation>)null);
    }

    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being updated.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    public static void SingleUpdate(this DbContext @this, Type type, object entity, Action<BulkOperation> options)
    {
        options =
            BulkOperationExtensions2.WrapBulkAction(options);

        // A one-element List<object> is used, with the type given separately because the list
        // carries no element type.
        @this.BulkUpdate(type, new List<object> { entity }, options);
    }

    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being updated.</typeparam>
    public static void SingleUpdate<T>(this DbContext @this, object entity, BulkOperationOptions<T> options)
        where T : class
    {
        // The cast routes to the Action overload, where WrapGenericBulkAction is applied.
        @this.SingleUpdate<T>(entity, options.CreateCoreCallback());
    }


    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being updated.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    public static void SingleUpdate(this DbContext @this, Type type, object entity, BulkOperationOptions options)
    {
        // The check comes before the callback is built, because the callback feeds the Type-based
        // Action overload.
        options.EnsureNonGenericOptions();

        @this.SingleUpdate(type, entity, options.CreateCoreCallback());
    }


    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <typeparam name="T">Type of entity being updated.</typeparam>
    public static Task SingleUpdateAsync<T>(this DbContext @this, object entity) where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, (Action<BulkOperation<T>>)null, CancellationToken.None);
    }


    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <typeparam name="T">Type of entity being updated.</typeparam>
    public static Task SingleUpdateAsync<T>(this DbContext @this, object entity, CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, (Action<BulkOperation<T>>)null, cancellationToken);
    }


    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being updated.</typeparam>
    public static Task SingleUpdateAsync<T>(this DbContext @this, object entity, Action<BulkOperation<T>> options)
        where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, options, CancellationToken.None);
    }

    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <typeparam name="T">Type of entity being updated.</typeparam>
    public static Task SingleUpdateAsync<T>(this DbContext @this, object entity, Action<BulkOperation<T>> options,
        CancellationToken cancellationToken) where T : class
    {
        options =
            BulkOperationExtensions2.WrapGenericBulkAction(options);

        // The bulk task is returned unawaited. An exception from the wrapper above surfaces at the
        // call instead of in the Task.
        if (entity is T typeEntity)
            return @this.BulkUpdateAsync<T>(new List<T> { typeEntity }, options, cancellationToken);
        else
            return @this.BulkUpdateAsync<T>(new List<object> { entity }, options, cancellationToken);
    }


    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being updated.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    public static Task SingleUpdateAsync(this DbContext @this, Type type, object entity)
    {
        return @this.SingleUpdateAsync(type, entity, (Action<BulkOperation>)null, CancellationToken.None);
    }

    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being updated.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    public static Task SingleUpdateAsync(this DbContext @this, Type type, object entity,
        CancellationToken cancellationToken)
    {
        return @this.SingleUpdateAsync(type, entity, (Action<BulkOperation>)null, cancellationToken);
    }

    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being updated.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    public static Task SingleUpdateAsync(this DbContext @this, Type type, object entity,
        Action<BulkOperation> options)
    {
        return @this.SingleUpdateAsync(type, entity, options, CancellationToken.None);
    }

    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being updated.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    public static Task SingleUpdateAsync(this DbContext @this, Type type, object entity,
        Action<BulkOperation> options, CancellationToken cancellationToken)
    {
        // The wrapper runs synchronously, before the bulk task is created.
        options = BulkOperationExtensions2.WrapBulkAction(options);

        return @this.BulkUpdateAsync(type, new List<object> { entity }, options, cancellationToken);
    }

    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being updated.</typeparam>
    public static Task SingleUpdateAsync<T>(this DbContext @this, object entity, BulkOperationOptions<T> options)
        where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, options.CreateCoreCallback(), CancellationToken.None);
    }

    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <typeparam name="T">Type of entity being updated.</typeparam>
    public static Task SingleUpdateAsync<T>(this DbContext @this, object entity, BulkOperationOptions<T> options,
        CancellationToken cancellationToken)
        where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, options.CreateCoreCallback(), cancellationToken);
    }

    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being updated.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    public static Task SingleUpdateAsync(this DbContext @this, Type type, object entity, BulkOperationOptions options)
    {
        // The check runs before the Task exists, so its exceptions are not captured in the
        // returned Task.
        options.EnsureNonGenericOptions();

        return @this.SingleUpdateAsync(type, entity, options.CreateCoreCallback(), CancellationToken.None);
    }

    /// <summary>Update the entity to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entity belongs to.
    /// </param>
    /// <param name="type">
    ///     The type of entity being updated.
    /// </param>
    /// <param name="entity">
    ///     The entity being updated.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    public static Task SingleUpdateAsync(this DbContext @this, Type type, object entity, BulkOperationOptions options,
        CancellationToken cancellationToken)
    {
        options.EnsureNonGenericOptions();

        return @this.SingleUpdateAsync(type, entity, options.CreateCoreCallback(), cancellationToken);
    }


    /// <summary>Delete bulk entity from the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being deleted.
    /// </param>
    /// <typeparam name="T">Type of entity being deleted.</typeparam>
    public static void BulkDelete<T>(this DbContext @this, IEnumerable<T> entities) where T : class
    {
        // The cast selects the Action overload. With null options the operation keeps its
        // unconfigured state, so UseStream decides the path on its own.
        @this.BulkDelete(entities, (Action<BulkOperation<T>>)null);
    }

    /// <summary>Delete bulk entity from the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being deleted.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being deleted.</typeparam>
    public static void BulkDelete<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>> options)
        where T : class
    {
        // A fresh BulkOperation<T> is configured by the caller's callback so UseStream can be read
        // before choosing a path. The same callback is also passed on, so the callee gets both the
        // configured operation and the callback.
        var bulkOperation = new BulkOperation<T>();
        if (options != null) options(bulkOperation);

        // In streamed mode, ExecuteInBatches drives the delete one batch at a time and receives
        // the hooks so it can run them
        // itself. In non-streamed mode the hooks are invoked here, once around the whole sequence.
        if (bulkOperation.UseStream)
        {
            // The final false is passed the same way on both the streamed and non-streamed delete
            // paths.
            BulkOperationExtensions2.ExecuteInBatches<T>(@this, entities, bulkOperation, options,
                (context, batch, operation, action) => BulkOperationDispatcher.BulkDelete<T>(context, batch, operation, action, false), EFCoreConfig.PreBulkDelete,
                EFCoreConfig.PostBulkDelete, false);
        }
        else
        {
            // The hooks are read with ?. at call time, so a null PreBulkDelete or PostBulkDelete
            // is skipped. PostBulkDelete runs only after the dispatcher returns, so a delete that
            // throws never reaches it. The same entities instance goes to both hooks and to the
            // dispatcher.
            EFCoreConfig.PreBulkDelete?.Invoke(@this, entities);
            BulkOperationDispatcher.BulkDelete<T>(@this, entities, bulkOperation, options, false);
            EFCoreConfig.PostBulkDelete?.Invoke(@this, entities);
        }

        // Dispose runs after either branch completes, because both paths share this operation.
        bulkOperation.Dispose();
        bulkOperation = null;
    }


    /// <summary>Delete bulk entity from the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being deleted.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being deleted.</typeparam>
    public static void BulkDelete<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options)
        where T : class
    {
        // Options become a callback, so the Action overload makes the stream decision.
        @this.BulkDelete(entities, options.CreateCoreCallback());
    }

    /// <summary>Delete bulk entity from the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being deleted.
    /// </param>
    /// <typeparam name="T">Type of entity being deleted.</typeparam>
    public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
    {
        // CancellationToken.None is used, and the null cast keeps the call from matching the
        // BulkOperationOptions<T> overload.
        return @this.BulkDeleteAsync(entities, (Action<BulkOperation<T>>)null, CancellationToken.None);
    }


    /// <summary>Delete bulk entity from the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being deleted.
    /// </param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <typeparam name="T">Type of entity being deleted.</typeparam>
    public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities,
        CancellationToken cancellationToken) where T : class
    {
        return @this.BulkDeleteAsync(entities, (Action<BulkOperation<T>>)null, cancellationToken);
    }


    /// <summary>Delete bulk entity from the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being deleted.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being deleted.</typeparam>
    public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities,
        Action<BulkOperation<T>> options) where T : class
    {
        return @this.BulkDeleteAsync(entities, options, CancellationToken.None);
    }

    /// <summary>Delete bulk entity from the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being deleted.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <typeparam name="T">Type of entity being deleted.</typeparam>
    public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities,
        Action<BulkOperation<T>> options, CancellationToken cancellationToken) where T : class
    {
        // The runner gets an action that runs the synchronous BulkDelete on the context and the
        // sequence. Options and the token go to RunBulkOperationAsync exactly as received.
        return BulkOperationExtensions.RunBulkOperationAsync<T>(@this, wrapped => () => @this.BulkDelete(entities, wrapped),
            options, cancellationToken);
    }

    /// <summary>Delete bulk entity from the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being deleted.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being deleted.</typeparam>
    public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities,
        BulkOperationOptions<T> options) where T : class
    {
        // This forwards with CancellationToken.None to the overload that converts the options.
        return @this.BulkDeleteAsync(entities, options, CancellationToken.None);
    }

    /// <summary>Delete bulk entity from the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being deleted.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <typeparam name="T">Type of entity being deleted.</typeparam>
    public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities,
        BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class
    {
        // The options are converted here, before the state object is built in the Action overload.
        return @this.BulkDeleteAsync(entities, options.CreateCoreCallback(), cancellationToken);
    }


    /// <summary>Bulk insert the entities to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being inserted.
    /// </param>
    /// <typeparam name="T">Type of entity being inserted.</typeparam>
    public static BulkOptimizedAnalysis BulkInsertOptimized<T>(this DbContext @this, IEnumerable<T> entities)
        where T : class
    {
        // The cast selects the Action overload, which holds all the branching and the analysis
        // return.
        return @this.BulkInsertOptimized(entities, (Action<BulkOperation<T>>)null);
    }


    /// <summary>Bulk insert the entities to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being inserted.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being inserted.</typeparam>
    public static BulkOptimizedAnalysis BulkInsertOptimized<T>(this DbContext @this, IEnumerable<T> entities,
        Action<BulkOperation<T>> options) where T : class
    {
        // The analysis exists before the stream decision: in streamed mode each batch stores its
        // own analysis there, and the last one is returned.
        BulkOptimizedAnalysis analysis = null;

        var bulkOperation = new BulkOperation<T>();
        if (options != null) options(bulkOperation);

        // This decision uses the operation as configured by the caller's callback, as in
        // BulkInsert and BulkDelete.
        if (bulkOperation.UseStream)
        {
            BulkOperationExtensions2.ExecuteInBatches<T>(@this, entities, bulkOperation, options,
                (context, batch, operation, action) =>
                {
                    analysis = BulkOperationDispatcher.BulkInsertOptimized<T>(context, batch, operation, action, false);
                    return null;
                }, EFCoreConfig.PreBulkInsert,
                EFCoreConfig.PostBulkInsert, false);
        }
        else
        {
            // These are the same hooks BulkInsert invokes, so handlers run for both insert forms.
            // PostBulkInsert fires only after the dispatcher returns.
            EFCoreConfig.PreBulkInsert?.Invoke(@this, entities);
            // The analysis is kept, not returned here, so the single return at the end serves
            // both branches.
            analysis = BulkOperationDispatcher.BulkInsertOptimized<T>(@this, entities, bulkOperation, options, false);
            EFCoreConfig.PostBulkInsert?.Invoke(@this, entities);
        }

        // Dispose runs before the return. The returned analysis is not read from the disposed
        // operation.
        bulkOperation.Dispose();
        bulkOperation = null;

        return analysis;
    }


    /// <summary>Bulk insert the entities to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being inserted.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being inserted.</typeparam>
    public static BulkOptimizedAnalysis
        BulkInsertOptimized<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options)
        where T : class
    {
        return @this.BulkInsertOptimized(entities, options.CreateCoreCallback());
    }


    /// <summary>Bulk insert the entities to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being inserted.
    /// </param>
    /// <typeparam name="T">Type of entity being inserted.</typeparam>
    public static void BulkInsert<T>(this DbContext @this, IEnumerable<T> entities) where T : class
    {
        @this.BulkInsert(entities, (Action<BulkOperation<T>>)null);
    }

    /// <summary>Bulk insert the entities to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being inserted.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being inserted.</typeparam>
    public static void BulkInsert<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>> options)
        where T : class
    {
        // The callback is applied once to a fresh operation, so UseStream can choose between the
        // streamed and the single-call insert.
        var bulkOperation = new BulkOperation<T>();
        if (options != null) options(bulkOperation);

        if (bulkOperation.UseStream)
        {
            // Each batch runs through the dispatcher's insert.
            BulkOperationExtensions2.ExecuteInBatches<T>(@this, entities, bulkOperation, options,
                (context, batch, operation, action) => BulkOperationDispatcher.BulkInsert<T>(context, batch, operation, action, false, false), EFCoreConfig.PreBulkInsert,
                EFCoreConfig.PostBulkInsert, false);
        }
        else
        {
            // The hooks run once around the whole sequence, and PostBulkInsert only after the
            // dispatcher returns.
            EFCoreConfig.PreBulkInsert?.Invoke(@this, entities);
            BulkOperationDispatcher.BulkInsert<T>(@this, entities, bulkOperation, options, false, false);
            EFCoreConfig.PostBulkInsert?.Invoke(@this, entities);
        }

        // Dispose runs after whichever branch was taken.
        bulkOperation.Dispose();
        bulkOperation = null;
    }


    /// <summary>Bulk insert the entities to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being inserted.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being inserted.</typeparam>
    public static void BulkInsert<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options)
        where T : class
    {
        @this.BulkInsert(entities, options.CreateCoreCallback());
    }


    /// <summary>Bulk insert the entities to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being inserted.
    /// </param>
    /// <typeparam name="T">Type of entity being inserted.</typeparam>
    public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this,
        IEnumerable<T> entities) where T : class
    {
        // The null cast and CancellationToken.None route to the full overload, which produces the
        // analysis.
        return @this.BulkInsertOptimizedAsync(entities, (Action<BulkOperation<T>>)null, CancellationToken.None);
    }


    /// <summary>Bulk insert the entities to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being inserted.
    /// </param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <typeparam name="T">Type of entity being inserted.</typeparam>
    public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this, IEnumerable<T> entities,
        CancellationToken cancellationToken) where T : class
    {
        return @this.BulkInsertOptimizedAsync(entities, (Action<BulkOperation<T>>)null, cancellationToken);
    }


    /// <summary>Bulk insert the entities to the data source.</summary>
    /// <param name="this">
    ///     The DbContext instance that the entities belongs to.
    /// </param>
    /// <param name="entities">
    ///     The entities being inserted.
    /// </param>
    /// <param name="options">The custom options to apply to the operation.</param>
    /// <typeparam name="T">Type of entity being inserted.</typeparam>
    public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this, IEnumerable<T> entities,
        Action<BulkOperation<T>> options) where T : class
    {
        // This forwards with CancellationToken.None; the caller's options pass through unchanged.
        return @this.BulkInsertOptimizedAsync(entities, options, CancellationToken.None);
    }
}
