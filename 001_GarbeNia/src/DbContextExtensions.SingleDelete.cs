using System;
using System.Collections.Generic;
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
    public static void SingleDelete<T>(this Microsoft.EntityFrameworkCore.DbContext @this, object entity) where T : class
    {
        // The cast selects the Action overload, because a bare null would be ambiguous with the
        // BulkOperationOptions overload.
        @this.SingleDelete<T>(entity, (Action<BulkOperation<T>>)null);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single delete.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static void SingleDelete<T>(this Microsoft.EntityFrameworkCore.DbContext @this, object entity,
        Action<BulkOperation<T>> options) where T : class
    {
        // The callback is wrapped once, before the branch, so both list shapes receive the same
        // wrapped callback.
        options = BulkOperationExtensions2.WrapGenericBulkAction<T>(options);

        // Unlike the exact-type check in BulkUpdate<T>, "is" also accepts subclasses of T. A null
        // entity fails the test and is sent as the only item of a List<object>.
        if (entity is T entityT)
            @this.BulkDelete<T>(new List<T>() { entityT }, options);
        else
            @this.BulkDelete<T>(new List<object>() { entity }, options);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single delete.</param>
    public static void SingleDelete(this Microsoft.EntityFrameworkCore.DbContext @this, Type type, object entity)
    {
        // The cast is needed to choose between the two options overloads.
        @this.SingleDelete(type, entity, (Action<BulkOperation>)null);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single delete.</param>
    public static void SingleDelete(this Microsoft.EntityFrameworkCore.DbContext @this, Type type, object entity,
        Action<BulkOperation> options)
    {
        // The non-generic path wraps with WrapBulkAction instead of WrapGenericBulkAction.
        options = BulkOperationExtensions2.WrapBulkAction(options);
        // The list always holds exactly one item, and the entity type comes from type rather than
        // from the entity.
        @this.BulkDelete(type, new List<object>() { entity }, options);
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entity">The entity to single delete.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static void SingleDelete<T>(this Microsoft.EntityFrameworkCore.DbContext @this, object entity,
        BulkOperationOptions<T> options) where T : class
    {
        // The cast makes the converted callback bind to the Action overload.
        @this.SingleDelete<T>(entity, options.CreateCoreCallback());
    }

    /// <summary>
    /// <para>Executes a single delete action. On database, this convert to a delete SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entity">The entity to single delete.</param>
    public static void SingleDelete(this Microsoft.EntityFrameworkCore.DbContext @this, Type type, object entity,
        BulkOperationOptions options)
    {
        // The options are checked before CreateCoreCallback builds the callback.
        options.EnsureNonGenericOptions();
        @this.SingleDelete(type, entity, options.CreateCoreCallback());
    }
}
