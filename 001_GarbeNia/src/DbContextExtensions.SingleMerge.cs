using System;
using System.Collections.Generic;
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
    public static void SingleMerge<T>(this Microsoft.EntityFrameworkCore.DbContext @this, object entity) where T : class
    {
        // The cast picks the Action overload over the BulkOperationOptions overload.
        @this.SingleMerge<T>(entity, (Action<BulkOperation<T>>)null);
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single merge.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static void SingleMerge<T>(this Microsoft.EntityFrameworkCore.DbContext @this, object entity,
        Action<BulkOperation<T>> options) where T : class
    {
        // The callback is wrapped once, before the branch, so both merge calls get the same
        // wrapped callback.
        options = BulkOperationExtensions2.WrapGenericBulkAction<T>(options);

        // "is" accepts subclasses of T, unlike an exact GetType comparison. A null entity goes out
        // as the only item of a List<object>.
        if (entity is T entityT)
            @this.BulkMerge<T>(new List<T>() { entityT }, options);
        else
            @this.BulkMerge<T>(new List<object>() { entity }, options);
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single merge.</param>
    public static void SingleMerge(this Microsoft.EntityFrameworkCore.DbContext @this, Type type, object entity)
    {
        // The cast is needed because a bare null would fit both options overloads.
        @this.SingleMerge(type, entity, (Action<BulkOperation>)null);
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single merge.</param>
    public static void SingleMerge(this Microsoft.EntityFrameworkCore.DbContext @this, Type type, object entity,
        Action<BulkOperation> options)
    {
        // The non-generic path uses WrapBulkAction rather than WrapGenericBulkAction.
        options = BulkOperationExtensions2.WrapBulkAction(options);

        // The list holds exactly one item, and the mapping follows type, not the entity's runtime
        // type.
        @this.BulkMerge(type, new List<object>() { entity }, options);
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single merge.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static void SingleMerge<T>(this Microsoft.EntityFrameworkCore.DbContext @this, object entity,
        BulkOperationOptions<T> options) where T : class
    {
        // The cast makes the converted callback bind to the Action overload.
        @this.SingleMerge<T>(entity, options.CreateCoreCallback());
    }

    /// <summary>
    /// <para>Executes a single merge action. On database, this convert to a merge SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single merge.</param>
    public static void SingleMerge(this Microsoft.EntityFrameworkCore.DbContext @this, Type type, object entity,
        BulkOperationOptions options)
    {
        // The options are checked before CreateCoreCallback builds the callback.
        options.EnsureNonGenericOptions();

        @this.SingleMerge(type, entity, options.CreateCoreCallback());
    }
}
