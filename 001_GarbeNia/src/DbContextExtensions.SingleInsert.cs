using System;
using System.Collections.Generic;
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
    public static void SingleInsert<T>(this Microsoft.EntityFrameworkCore.DbContext @this, object entity) where T : class
    {
        // The cast selects the Action overload, because a bare null fits both options overloads.
        @this.SingleInsert<T>(entity, (Action<BulkOperation<T>>)null);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single insert.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static void SingleInsert<T>(this Microsoft.EntityFrameworkCore.DbContext @this, object entity,
        Action<BulkOperation<T>> options) where T : class
    {
        // The callback is wrapped before the branch so that both insert calls get the same wrapped
        // callback.
        options = BulkOperationExtensions2.WrapGenericBulkAction<T>(options);
        // Subclasses of T match here as well. A null entity does not match and is inserted as the
        // only item of a List<object>.
        if (entity is T entityT)
            @this.BulkInsert<T>(new List<T>() { entityT }, options);
        else
            @this.BulkInsert<T>(new List<object>() { entity }, options);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single insert.</param>
    public static void SingleInsert(this Microsoft.EntityFrameworkCore.DbContext @this, Type type, object entity)
    {
        // The cast is needed to tell the Action overload from the BulkOperationOptions overload.
        @this.SingleInsert(type, entity, (Action<BulkOperation>)null);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single insert.</param>
    public static void SingleInsert(this Microsoft.EntityFrameworkCore.DbContext @this, Type type, object entity,
        Action<BulkOperation> options)
    {
        // On the non-generic path the callback is wrapped with WrapBulkAction, not the generic
        // wrapper.
        options = BulkOperationExtensions2.WrapBulkAction(options);
        // There is always exactly one item, and the mapping follows type rather than the entity's
        // own type.
        @this.BulkInsert(type, new List<object>() { entity }, options);
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single insert.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static void SingleInsert<T>(this Microsoft.EntityFrameworkCore.DbContext @this, object entity,
        BulkOperationOptions<T> options) where T : class
    {
        // The cast makes the converted callback bind to the Action overload.
        @this.SingleInsert<T>(entity, options.CreateCoreCallback());
    }

    /// <summary>
    /// <para>Executes a single insert action. On database, this convert to a insert SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single insert.</param>
    public static void SingleInsert(this Microsoft.EntityFrameworkCore.DbContext @this, Type type, object entity,
        BulkOperationOptions options)
    {
        // The options are checked before CreateCoreCallback runs.
        options.EnsureNonGenericOptions();
        @this.SingleInsert(type, entity, options.CreateCoreCallback());
    }
}
