#pragma warning disable CS0472 //The result of the expression is always 'false'
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Objects;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Transactions;
using System.Linq.Expressions;

/// <summary>
/// A class representing extension methods specific to Entity Framework 4.0.
/// </summary>
public static partial class DbContextExtensions
{
    #region SingleMergeAsync

    /// <summary>
    /// An asynchronous  method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="cancellationToken">The cancellation token that can be triggered to cancel this operation.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleMergeAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken) where T : class
    {
        // The null is cast so the call resolves to the factory overload and not the options
        // overload.
        return @this.SingleMergeAsync(entity, (Action<EntityBulkOperation<T>>)null, cancellationToken);
    }

    /// <summary>
    /// An asynchronous  method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="bulkOperationFactory">An optional action setting the bulk operation.</param>
    /// <param name="cancellationToken">The cancellation token that can be triggered to cancel this operation.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static async Task SingleMergeAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        // The entity is wrapped in a one-item list, so a merge of a single entity follows the same
        // path as a bulk merge.
        await @this.BulkMergeAsync(new List<T>() { entity }, bulkOperationFactory, cancellationToken);
    }

    /// <summary>
    /// An asynchronous  method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The options to use.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleMergeAsync<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        // The options are turned into a factory callback, and no cancellation is possible through
        // this overload.
        return @this.SingleMergeAsync(entity, options.CreateCompletionCallback(), CancellationToken.None);
    }


    /// <summary>
    /// An asynchronous  method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The options to use.</param>
    /// <param name="cancellationToken">The cancellation token that can be triggered to cancel this operation.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleMergeAsync<T>(this DbContext @this, T entity, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
    {
        return @this.SingleMergeAsync(entity, options.CreateCompletionCallback(), cancellationToken);
    }

    #endregion

    #region SingleSynchronize

    /// <summary>
    /// A method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="bulkOperationFactory">An action setting the bulk operation.</param>
    public static void SingleSynchronize<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        // The factory, which may be null, is wrapped before the bulk call, so the one-item list
        // goes through the wrapped configuration.
        bulkOperationFactory = WrapBulkOperationFactory(bulkOperationFactory);
        @this.BulkSynchronize(new List<T>() { entity }, bulkOperationFactory);
    }

    /// <summary>
    /// A method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    public static void SingleSynchronize<T>(this DbContext @this, T entity) where T : class
    {
        @this.SingleSynchronize(entity, (Action<EntityBulkOperation<T>>)null);
    }

    /// <summary>
    /// A method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The options to use.</param>
    public static void SingleSynchronize<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        @this.SingleSynchronize(entity, options.CreateCompletionCallback());
    }

    /// <summary>
    /// An asynchronous method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="bulkOperationFactory">An optional action setting the bulk operation.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return @this.SingleSynchronizeAsync(entity, bulkOperationFactory, CancellationToken.None);
    }

    /// <summary>
    /// An asynchronous method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity) where T : class
    {
        return @this.SingleSynchronizeAsync(entity, (Action<EntityBulkOperation<T>>)null, CancellationToken.None);
    }

    /// <summary>
    /// An asynchronous method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="cancellationToken">The cancellation token that can be triggered to cancel this operation.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken) where T : class
    {
        return @this.SingleSynchronizeAsync(entity, (Action<EntityBulkOperation<T>>)null, cancellationToken);
    }

    /// <summary>
    /// An asynchronous method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="bulkOperationFactory">An optional action setting the bulk operation.</param>
    /// <param name="cancellationToken">The cancellation token that can be triggered to cancel this operation.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static async Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        // The wrapping happens before awaiting, as in the synchronous form, so both forms
        // configure the operation the same way.
        bulkOperationFactory = WrapBulkOperationFactory(bulkOperationFactory);
        await @this.BulkSynchronizeAsync(new List<T>() { entity }, bulkOperationFactory, cancellationToken);
    }

    /// <summary>
    /// An asynchronous method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The options to use.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        return @this.SingleSynchronizeAsync(entity, options.CreateCompletionCallback(), CancellationToken.None);
    }


    /// <summary>
    /// An asynchronous method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The options to use.</param>
    /// <param name="cancellationToken">The cancellation token that can be triggered to cancel this operation.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
    {
        return @this.SingleSynchronizeAsync(entity, options.CreateCompletionCallback(), cancellationToken);
    }

    #endregion

    #region SingleUpdate

    /// <summary>
    /// A method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="bulkOperationFactory">An action setting the bulk operation.</param>
    public static void SingleUpdate<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        // The factory is wrapped as in SingleSynchronize, and the entity is sent as a one-item
        // list to BulkUpdate.
        bulkOperationFactory = WrapBulkOperationFactory(bulkOperationFactory);
        @this.BulkUpdate(new List<T>() { entity }, bulkOperationFactory);
    }

    /// <summary>
    /// A method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    public static void SingleUpdate<T>(this DbContext @this, T entity) where T : class
    {
        @this.SingleUpdate(entity, (Action<EntityBulkOperation<T>>)null);
    }

    /// <summary>
    /// A method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The options to use.</param>
    public static void SingleUpdate<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        @this.SingleUpdate(entity, options.CreateCompletionCallback());
    }

    /// <summary>
    /// An asynchronous method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="bulkOperationFactory">An optional action setting the bulk operation.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return @this.SingleUpdateAsync(entity, bulkOperationFactory, CancellationToken.None);
    }

    /// <summary>
    /// An asynchronous method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity) where T : class
    {
        return @this.SingleUpdateAsync(entity, (Action<EntityBulkOperation<T>>)null, CancellationToken.None);
    }

    /// <summary>
    /// An asynchronous method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="cancellationToken">The cancellation token that can be triggered to cancel this operation.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken) where T : class
    {
        return @this.SingleUpdateAsync(entity, (Action<EntityBulkOperation<T>>)null, cancellationToken);
    }

    /// <summary>
    /// An asynchronous method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="bulkOperationFactory">An optional action setting the bulk operation.</param>
    /// <param name="cancellationToken">The cancellation token that can be triggered to cancel this operation.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static async Task SingleUpdateAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        bulkOperationFactory = WrapBulkOperationFactory(bulkOperationFactory);
        await @this.BulkUpdateAsync(new List<T>() { entity }, bulkOperationFactory, cancellationToken);
    }

    /// <summary>
    /// An asynchronous method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The options to use.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        return @this.SingleUpdateAsync(entity, options.CreateCompletionCallback(), CancellationToken.None);
    }


    /// <summary>
    /// An asynchronous method that can be used as alternative to the SingleUpdateAsync() or SingleInsertAsync() 
    /// to perform a single update or insert operation on the current entity.
    /// </summary>
    /// <typeparam name="T">The type of entity to merge.</typeparam>
    /// <param name="this">The context this method extends.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="options">The options to use.</param>
    /// <param name="cancellationToken">The cancellation token that can be triggered to cancel this operation.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
    {
        return @this.SingleUpdateAsync(entity, options.CreateCompletionCallback(), cancellationToken);
    }

    #endregion

    #region BulkSaveChanges

    /// <summary>
    /// Save all changes of the current context into the database using bulk operation.
    /// </summary>
    /// <param name="this">The context this method extends.</param>
    public static void BulkSaveChanges(this DbContext @this)
    {
        // This overload uses the global default for propagation and passes no configuration.
        @this.BulkSaveChanges(EntityFrameworkManager.DefaultEntityFrameworkPropagationValue, (Action<BulkOperation>)null);
    }

    /// <summary>
    /// Save all changes of the current context into the database using bulk operation.
    /// </summary>
    /// <param name="this">The context this method extends.</param>
    /// <param name="useEntityFrameworkPropagation">A value indicating if the entities state should be propagate or if entities should be disposed.</param>
    public static void BulkSaveChanges(this DbContext @this, bool useEntityFrameworkPropagation)
    {
        @this.BulkSaveChanges(useEntityFrameworkPropagation, (Action<BulkOperation>)null);
    }

    /// <summary>
    /// Save all changes of the current context into the database using bulk operation.
    /// </summary>
    /// <param name="this">The context this method extends.</param>
    /// <param name="bulkOperationFactory">An action setting the bulk operation.</param>
    public static void BulkSaveChanges(this DbContext @this, Action<BulkOperation> bulkOperationFactory)
    {
        @this.BulkSaveChanges(EntityFrameworkManager.DefaultEntityFrameworkPropagationValue, bulkOperationFactory);
    }

    /// <summary>
    /// Save all changes of the current context into the database using bulk operation.
    /// </summary>
    /// <param name="this">The context this method extends.</param>
    /// <param name="options">The options to use.</param>
    public static void BulkSaveChanges(this DbContext @this, BulkOperationOptions options)
    {
        // BulkSaveChanges works with the non-generic BulkOperation across many entity types, so
        // options tied to one entity type are rejected before any work starts.
        options.EnsureNonGenericType();

        @this.BulkSaveChanges(EntityFrameworkManager.DefaultEntityFrameworkPropagationValue, options.CreateCompletionCallback());
    }

    /// <summary>
    /// Save all changes of the current context into the database using bulk operation.
    /// </summary>
    /// <param name="this">The context this method extends.</param>
    /// <param name="useEntityFrameworkPropagation">A value indicating if the entities state should be propagate or if entities should be disposed.</param>
    /// <param name="bulkOperationFactory">An action setting the bulk operation.</param>
    public static void BulkSaveChanges(this DbContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory)
    {
        // The public overloads always pass false for setBackToNew.
        ExecuteBulkSaveChanges(@this, useEntityFrameworkPropagation, bulkOperationFactory, false);
    }

    /// <summary>
    /// Save all changes of the current context into the database using bulk operation.
    /// </summary>
    /// <param name="this">The context this method extends.</param>
    /// <param name="useEntityFrameworkPropagation">A value indicating if the entities state should be propagate or if entities should be disposed.</param>
    /// <param name="options">The options to use.</param>
    public static void BulkSaveChanges(this DbContext @this, bool useEntityFrameworkPropagation, BulkOperationOptions options)
    {
        // The options are checked before being turned into a callback, as in the overload without
        // the propagation flag.
        options.EnsureNonGenericType();

        @this.BulkSaveChanges(useEntityFrameworkPropagation, options.CreateCompletionCallback());
    }
    #endregion

    /// <summary>
    /// Saves every tracked change through bulk operations in a fixed order. The order is: detect
    /// changes, validate, write relationship and entity deletes, insert added entities, update,
    /// merge added relationships, update modified entities, delete, then accept changes and commit.
    /// Every bulk call gets the same applyConnection delegate so that they share saveContext's
    /// connection and transaction.
    /// </summary>
    internal static void ExecuteBulkSaveChanges(this DbContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory, bool setBackToNew = false)
    {
        var saveContext = new BulkSaveContext();
        saveContext.IncludeBuilder = bulkOperationFactory;
        saveContext.Context = @this;

        bool skipPropagationAndAcceptChanges = false;

        // Execute inner lambda, supporting enhanced version of BulkOperation
        if (bulkOperationFactory != null)
        {
            // The factory runs once on this BulkOperation only to read
            // SkipPropagationAndAcceptChanges. The same factory is also kept as IncludeBuilder, so
            // it may run again for each bulk call.
            var bulkOperation = new BulkOperation();
            try
            {
                bulkOperationFactory(bulkOperation);
                skipPropagationAndAcceptChanges = bulkOperation.SkipPropagationAndAcceptChanges;

            }
            finally
            {
                // The instance is used only to read one flag, so it is disposed even when the
                // factory throws.
                bulkOperation?.Dispose();
            }
        }

        ObjectContext objectContext = ((IObjectContextAdapter)@this).ObjectContext;

        // The ObjectStateManager property is looked up by reflection on the runtime type of the
        // context, including non-public members. A missing property is an error, not a silent
        // no-op.
        var fieldInfo = GetRealType(objectContext).GetProperty("ObjectStateManager", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (fieldInfo == null)
        {
            throw new Exception("Field: _objectStateManager is null.");
        }

        var osm = (ObjectStateManager)fieldInfo.GetValue(objectContext, null);
        // With no state manager there are no entries to save, so the method returns before any
        // database work and no transaction is opened.
        if (osm == null)
        {
            return;
        }

        // Change detection runs only when the context has automatic detection turned on, matching
        // normal SaveChanges. It must come before any GetObjectStateEntries call, or changes made
        // to entity properties would not show up in the entry states.
        if (@this.Configuration.AutoDetectChangesEnabled)
        {
            var dc = osm.GetType().GetMethod("DetectChanges", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The method is found and invoked by reflection. This line assumes the state manager
            // type exposes a DetectChanges method.
            dc.Invoke(osm, null);
        }

        // Validation runs after change detection so newly detected changes are checked. It throws
        // before any bulk write, so a failure leaves the database untouched.
        if (@this.Configuration.ValidateOnSaveEnabled)
        {
            var dbEntityValidationResults = @this.GetValidationErrors().ToList();
            // Only results flagged as invalid stop the save. The full list is still passed on so
            // the exception carries every result.
            if (dbEntityValidationResults.Any(r => !r.IsValid))
            {
                throw new DbEntityValidationException("Validation failed for one or more entities. See 'EntityValidationErrors' property for more details.",
                    dbEntityValidationResults);
            }
        }

        // These are reset before the first bulk call. That way commit, rollback and close act only
        // on a connection or transaction created during this save.
        saveContext.OwnsConnection = false;
        saveContext.SharedTransaction = null;

        // The bound method is created once and passed to every helper, so all of them configure
        // their BulkOperation against the same saveContext.
        Action<BulkOperation> applyConnection = saveContext.ApplyConnection;

        try
        {
            // These first lists are taken before any write, because the helpers below can change
            // or detach entries.
            var addedRelationshipEntries = ObjectConversionExtensions.ToListOptimized(osm.GetObjectStateEntries(EntityState.Added).Where(t => t.IsRelationship), 0);
            var deletedRelationshipEntries = ObjectConversionExtensions.ToListOptimized(osm.GetObjectStateEntries(EntityState.Deleted).Where(t => t.IsRelationship), 0);
            var changedEntriesDeleted = ObjectConversionExtensions.ToListOptimized(osm.GetObjectStateEntries(EntityState.Deleted).Where(t => !t.IsRelationship), 0);

            // Key fix-up for added relationships runs before deletes and inserts, so the later
            // steps see the corrected association keys.
            BulkSaveHelper.FixUpAssociationKeys(@this, addedRelationshipEntries, applyConnection);
            BulkSaveHelper.BulkUpdateAssociationSets(@this, deletedRelationshipEntries, applyConnection, skipPropagationAndAcceptChanges);
            // Deleted entities are written before any insert, so a row removed and re-added with
            // the same key does not collide.
            BulkSaveHelper.BulkDeleteEntitySets(@this, changedEntriesDeleted, applyConnection, skipPropagationAndAcceptChanges);

            // The state manager is queried again here, not reused from above, because the
            // preceding helpers may have changed entry states. deleteRelationshipEntries uses the
            // same filter as deletedRelationshipEntries but reflects the state after the first
            // pass.
            var insertAddedEntries = ObjectConversionExtensions.ToListOptimized(osm.GetObjectStateEntries(EntityState.Added).Where(t => !t.IsRelationship), 0);
            var insertAddedRelationshipEntries = ObjectConversionExtensions.ToListOptimized(osm.GetObjectStateEntries(EntityState.Added).Where(t => t.IsRelationship), 0);
            var insertModifiedEntries = ObjectConversionExtensions.ToListOptimized(osm.GetObjectStateEntries(EntityState.Modified).Where(t => !t.IsRelationship), 0);
            var modifiedRelationshipEntries = ObjectConversionExtensions.ToListOptimized(osm.GetObjectStateEntries(EntityState.Modified).Where(t => t.IsRelationship), 0);
            var deleteRelationshipEntries = ObjectConversionExtensions.ToListOptimized(osm.GetObjectStateEntries(EntityState.Deleted).Where(t => t.IsRelationship), 0);
            var deleteEntries = ObjectConversionExtensions.ToListOptimized(osm.GetObjectStateEntries(EntityState.Deleted).Where(t => !t.IsRelationship), 0);

            // The insert helper fills this list with entries that need a follow-up update after
            // insertion, and the next call writes them.
            var modifiedEntriesAdded = new List<ObjectStateEntry>();
            Dictionary<string, IGrouping<string, ObjectStateEntry>> dicAddedEntriesGroupByTableName = null;
            // The grouping by entity set name is built only when there are added relationships. A
            // null dictionary then means the merge step is skipped.
            if (insertAddedRelationshipEntries.Count > 0)
            {
                dicAddedEntriesGroupByTableName = insertAddedRelationshipEntries.GroupBy(t => t.EntitySet.Name).ToDictionary(t => t.Key, t => t);
            }

            // Inserts come before association merges so added relationships can refer to keys
            // produced by the insert.
            BulkSaveHelper.BulkInsertEntitySets(@this, insertAddedEntries, modifiedEntriesAdded, applyConnection, skipPropagationAndAcceptChanges);
            // This update must follow the insert that fills modifiedEntriesAdded. On an empty list
            // it has nothing to write.
            BulkSaveHelper.BulkUpdateEntitySets(@this, modifiedEntriesAdded, applyConnection);

            if (dicAddedEntriesGroupByTableName != null)
            {
                BulkSaveHelper.BulkMergeAssociationSets(@this, dicAddedEntriesGroupByTableName, insertAddedRelationshipEntries, applyConnection, skipPropagationAndAcceptChanges);
            }

            // Modified entities are updated only after inserts and association merges, so their
            // foreign keys can point to rows added in this save.
            BulkSaveHelper.BulkUpdateEntitySetsKeepingState(@this, insertModifiedEntries, applyConnection, skipPropagationAndAcceptChanges);

            // Relationship deletes and entity deletes from the re-queried lists run last, after
            // all inserts and updates.
            BulkSaveHelper.BulkDeleteAssociationSets(@this, deleteRelationshipEntries, applyConnection, skipPropagationAndAcceptChanges);
            BulkSaveHelper.BulkDeleteAssociationEntries(@this, deleteEntries, applyConnection, skipPropagationAndAcceptChanges);

            // Relationship entries are accepted here only when propagation is not skipped. With
            // the flag set, their tracked states are left as they were.
            if (!skipPropagationAndAcceptChanges)
            {
                // Entries already detached by an earlier step are filtered out. ToList takes a
                // snapshot so AcceptChanges does not change the sequence while it is being
                // enumerated.
                insertAddedRelationshipEntries.Where(t => t.State != EntityState.Detached).ToList().ForEach(t => t.AcceptChanges());
                modifiedRelationshipEntries.ForEach(t => t.AcceptChanges());
            }

            // Commit happens only when a shared transaction was opened during this save. A
            // transaction supplied by the caller is not committed here.
            if (saveContext.SharedTransaction != null)
            {
                saveContext.SharedTransaction.Commit();
            }
            // The connection is closed only if this save opened it, so a connection the caller had
            // open stays open.
            if (saveContext.OwnsConnection)
            {
                CloseConnection(@this.Database.Connection, @this);
            }
        }
        catch (Exception ex)
        {
            // A rollback error is swallowed so the exception thrown below keeps the original
            // failure as its inner exception.
            if (saveContext.SharedTransaction != null)
            {
                try
                {
                    saveContext.SharedTransaction.Rollback();
                }
                catch { }
            }

            if (saveContext.OwnsConnection)
            {
                try
                {
                    CloseConnection(@this.Database.Connection, @this);
                }
                catch { }
            }

            // Every failure, including validation-free bulk errors from the helpers, reaches the
            // caller wrapped in this exception, with the cause in InnerException.
            throw new Exception(ExceptionMessages.UpdateEntriesErrorMessage, ex);
        }
    }
}
