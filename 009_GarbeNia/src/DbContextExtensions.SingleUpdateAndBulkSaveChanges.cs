using Z.EntityFramework.Extensions;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Objects;
using System.Data.Entity.Validation;
using System.Linq;
using System.Reflection;
using System.Data.Objects.DataClasses;
using System.Data.Entity.Infrastructure;
using System;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;

namespace Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    #region async

    #region Synchronize

    /// <summary>
    /// Synchronizes the entity. This method will call the DbContext.BulkDelete, BulkInsert and 
    /// BulkUpdate methods in order to sync the list.
    /// </summary>
    /// <typeparam name="T">Any class already addded to the context.</typeparam>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="entity">The entity to synchronize with the database.</param>
    public static async Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        // The single entity is wrapped in a one-element list and goes through the bulk synchronize
        // path with the same options and token.
        await @this.BulkSynchronizeAsync(new List<T> { entity }, bulkOperationFactory, cancellationToken);
    }

    /// <summary>
    /// Synchronizes the entity. This method will call the DbContext.BulkDelete, BulkInsert and 
    /// BulkUpdate methods in order to sync the list.
    /// </summary>
    /// <typeparam name="T">Any class already addded to the context.</typeparam>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="entity">The entity to synchronize with the database.</param>
    /// <param name="options">The bulk operation options.</param>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        // The delegate from the options is cast to the typed action. The options must have been
        // built for this same T.
        return @this.SingleSynchronizeAsync<T>(entity, options.GetOperationDelegate(), CancellationToken.None);
    }

    /// <summary>
    /// Synchronizes the entity. This method will call the DbContext.BulkDelete, BulkInsert and 
    /// BulkUpdate methods in order to sync the list.
    /// </summary>
    /// <typeparam name="T">Any class already addded to the context.</typeparam>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="entity">The entity to synchronize with the database.</param>
    /// <param name="options">The bulk operation options.</param>
    public static Task SingleSynchronizeAsync<T>(this DbContext @this, T entity, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
    {
        return @this.SingleSynchronizeAsync<T>(entity, options.GetOperationDelegate(), cancellationToken);
    }

    #endregion

    #region Update


    /// <summary>
    /// Update the Entity passed and call AcceptChanges at the end.
    /// </summary>
    /// <typeparam name="T">Any class already addded to the context.</typeparam>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="bulkOperationFactory">The bulk operation factory.</param>
    public static void SingleUpdate<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        // The caller's factory is wrapped before use, and a null factory is also passed through
        // the wrapper.
        bulkOperationFactory = WrapBulkOperationFactory(bulkOperationFactory);
        @this.BulkUpdate(new List<T> { entity }, bulkOperationFactory);
    }

    /// <summary>
    /// Update the Entity passed and call AcceptChanges at the end.
    /// </summary>
    /// <typeparam name="T">Any class already addded to the context.</typeparam>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="entity">The entity to update.</param>
    public static void SingleUpdate<T>(this DbContext @this, T entity) where T : class
    {
        // A null factory means the update runs with the default bulk options.
        @this.SingleUpdate<T>(entity, (Action<EntityBulkOperation<T>>) null);
    }

    /// <summary>
    /// Update the Entity passed and call AcceptChanges at the end.
    /// </summary>
    /// <typeparam name="T">Any class already addded to the context.</typeparam>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void SingleUpdate<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        @this.SingleUpdate<T>(entity, options.GetOperationDelegate());
    }

    /// <summary>
    /// Update the Entity passed and call AcceptChanges at the end.
    /// </summary>
    /// <typeparam name="T">Any class already addded to the context.</typeparam>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="entity">The entity to update.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// </returns>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, bulkOperationFactory, CancellationToken.None);
    }

    /// <summary>
    /// Update the Entity passed and call AcceptChanges at the end.
    /// </summary>
    /// <typeparam name="T">Any class already addded to the context.</typeparam>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="entity">The entity to update.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// </returns>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity) where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, (Action<EntityBulkOperation<T>>)null, CancellationToken.None);
    }

    /// <summary>
    /// Update the Entity passed and call AcceptChanges at the end.
    /// </summary>
    /// <typeparam name="T">Any class already addded to the context.</typeparam>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="cancellationToken">The cancellation toke.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// </returns>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken) where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, (Action<EntityBulkOperation<T>>)null, cancellationToken);
    }

    /// <summary>
    /// Update the Entity passed and call AcceptChanges at the end.
    /// </summary>
    /// <typeparam name="T">Any class already addded to the context.</typeparam>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="bulkOperationFactory">The bulk operation factory.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// </returns>
    public static async Task SingleUpdateAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        // The factory is wrapped the same way as in the synchronous overload, so both paths apply
        // the same configuration.
        bulkOperationFactory = WrapBulkOperationFactory(bulkOperationFactory);
        await @this.BulkUpdateAsync(new List<T> { entity }, bulkOperationFactory, cancellationToken);
    }

    /// <summary>
    /// Update the Entity passed and call AcceptChanges at the end.
    /// </summary>
    /// <typeparam name="T">Any class already addded to the context.</typeparam>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// </returns>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, options.GetOperationDelegate(), CancellationToken.None);
    }

    /// <summary>
    /// Update the Entity passed and call AcceptChanges at the end.
    /// </summary>
    /// <typeparam name="T">Any class already addded to the context.</typeparam>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="options">The bulk operation options.</param>
    /// <param name="cancellationToken">The cancellation toke.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// </returns>
    public static Task SingleUpdateAsync<T>(this DbContext @this, T entity, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
    {
        return @this.SingleUpdateAsync<T>(entity, options.GetOperationDelegate(), cancellationToken);
    }
    #endregion
    #endregion
    /// <summary>
    /// Optimize the SaveChanges method to make batch update, insert 
    /// and delete according to the bulk operation options.
    /// </summary>
    /// <param name="this">The context for which to perform the operation.</param>
    public static void BulkSaveChanges(this DbContext @this)
    {
        // Propagation falls back to the global default from EntityFrameworkManager, and a null
        // factory means default options.
        @this.BulkSaveChanges(EntityFrameworkManager.DefaultEntityFrameworkPropagationValue, (Action<BulkOperation>)null);
    }

    /// <summary>
    /// Optimize the SaveChanges method to make batch update, insert 
    /// and delete according to the bulk operation options.
    /// </summary>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="useEntityFrameworkPropagation">if set to <c>true</c> use default Entity Framework propagation.</param>
    public static void BulkSaveChanges(this DbContext @this, bool useEntityFrameworkPropagation)
    {
        @this.BulkSaveChanges(useEntityFrameworkPropagation, (Action<BulkOperation>)null);
    }

    /// <summary>
    /// Optimize the SaveChanges method to make batch update, insert 
    /// and delete according to the bulk operation options.
    /// </summary>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="bulkOperationFactory">The bulk operation factory.</param>
    public static void BulkSaveChanges(this DbContext @this, Action<BulkOperation> bulkOperationFactory)
    {
        @this.BulkSaveChanges(EntityFrameworkManager.DefaultEntityFrameworkPropagationValue, bulkOperationFactory);
    }

    /// <summary>
    /// Optimize the SaveChanges method to make batch update, insert 
    /// and delete according to the bulk operation options.
    /// </summary>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void BulkSaveChanges(this DbContext @this, BulkOperationOptions options)
    {
        // Saving changes works on a non-generic BulkOperation, so options built for a specific
        // entity type are rejected here before any work starts.
        options.EnsureNonGenericType();
        @this.BulkSaveChanges(EntityFrameworkManager.DefaultEntityFrameworkPropagationValue, options.GetOperationDelegate());
    }

    /// <summary>
    /// Optimize the SaveChanges method to make batch update, insert 
    /// and delete according to the bulk operation options.
    /// </summary>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="useEntityFrameworkPropagation">if set to <c>true</c> use default Entity Framework propagation.</param>
    /// <param name="bulkOperationFactory">The bulk operation factory.</param>
    public static void BulkSaveChanges(this DbContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory)
    {
        // Public overloads always pass false for explicit propagation.
        @this.BulkSaveChangesCore(useEntityFrameworkPropagation, bulkOperationFactory, false);
    }

    /// <summary>
    /// Optimize the SaveChanges method to make batch update, insert 
    /// and delete according to the bulk operation options.
    /// </summary>
    /// <param name="this">The context for which to perform the operation.</param>
    /// <param name="useEntityFrameworkPropagation">if set to <c>true</c> use default Entity Framework propagation.</param>
    /// <param name="options">The bulk operation options.</param>
    public static void BulkSaveChanges(this DbContext @this, bool useEntityFrameworkPropagation, BulkOperationOptions options)
    {
        options.EnsureNonGenericType();
        @this.BulkSaveChangesCore(useEntityFrameworkPropagation, options.GetOperationDelegate(), false);
    }

	/// <summary>
	/// Gets all object states entry and perform a save according to the bulk operation specified.
	/// </summary>
	/// <param name="this">The context.</param>
	/// <param name="bulkOperationFactory">The bulk operation factory.</param>
	/// <param name="useEntityFrameworkPropagation">if set to <c>true</c> use default Entity Framework propagation.</param>
	/// <param name="propagateExplicitly">if set to <c>true</c> propagate the SaveChanges explicitly.</param>
	/// <exception cref="Exception">
	/// </exception>
	/// <exception cref="DbEntityValidationException">If validation failed for one or more entities. See 'EntityValidationErrors' property for more details.</exception>
	internal static void BulkSaveChangesCore(this DbContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory, bool propagateExplicitly)
	{
		var connectionContext = new BulkConnectionContext();
		connectionContext.ConfigureOperation = bulkOperationFactory;
		connectionContext.Context = @this;
		var skipPropagationAndAcceptChanges = false;

		// The factory runs once here on a throwaway BulkOperation, only to read
		// SkipPropagationAndAcceptChanges before anything is saved. The same factory is kept in
		// ConfigureOperation, so it must tolerate being invoked more than once.
		if (bulkOperationFactory != null)
		{
			var bulkOperation = new BulkOperation();
			try
			{
				// Set the bulk operation action from the factory.
				bulkOperationFactory.Invoke(bulkOperation);

				// Check whether the accept changes must be skipped.
				skipPropagationAndAcceptChanges = bulkOperation.SkipPropagationAndAcceptChanges;
			}
			finally
			{
				// The temporary operation is disposed even when the factory throws, and that
				// exception still propagates before any state is read.
				if (bulkOperation != null)
				{
					((IDisposable) bulkOperation).Dispose();
				}
			}
		}

		// Get the object context.
		ObjectContext objectContext = ((IObjectContextAdapter) @this).ObjectContext;

        // The property is looked up on the real type of the ObjectContext with both public and
        // non-public flags, so a wrapped or derived context still resolves. If it is not found,
        // the save stops with an exception and nothing is written.
        PropertyInfo propertyInfo = GetRealType(objectContext).GetProperty("ObjectStateManager", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
		if (propertyInfo == null)
		{
			throw new Exception("Field: _objectStateManager is null.");
		}

		// Get the object state.
		ObjectStateManager objectStateManager = (ObjectStateManager) propertyInfo.GetValue(objectContext, null);
		// A null state manager returns without error. No validation runs, no connection is touched
		// and nothing is saved.
		if (objectStateManager == null)
			return;

		// DetectChanges runs before any entry is read, so snapshot-tracked entities are moved to
		// Modified, Added or Deleted first. Without it, edits to plain objects would not be picked
		// up when automatic detection is on.
		if (@this.Configuration.AutoDetectChangesEnabled)
		{
			objectStateManager.GetType().GetMethod("DetectChanges", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(objectStateManager, null);
		}

		// Check validation.
		if (@this.Configuration.ValidateOnSaveEnabled)
		{
			// The validation results are materialized once and checked before any connection is
			// opened. A validation failure therefore throws with no writes and no transaction to
			// roll back.
			var validationErrors = @this.GetValidationErrors().ToList();
			if (validationErrors.Any(p => !p.IsValid))
			{
				throw new DbEntityValidationException("Validation failed for one or more entities. See 'EntityValidationErrors' property for more details.", validationErrors);
			}
		}

		// With Entity Framework propagation, the relationship values are propagated to the foreign
		// keys and the changes are checked the way SaveChanges does it, before anything is written.
		if (useEntityFrameworkPropagation)
		{
			PullAndValidateEntries(@this);
		}

		// Start bulk operation.
		connectionContext.ConnectionOpenedHere = false;
		// Both ownership flags start cleared. ApplyConnection is the only place shown that can set
		// them, and commit and close below act only on what was opened here. A caller's own
		// connection or transaction is never committed or closed by this method.
		connectionContext.OwnedTransaction = null;

		// Share the connection and the transaction between all operations.
		bulkOperationFactory = new Action<BulkOperation>(connectionContext.ApplyConnection);

		// The order of the writer calls below matters. Foreign keys are filled first, then deletes
		// run, then inserts, then updates of rows that depend on the inserted ones, then
		// association sets. Each step can change entry states, so later lists are queried again
		// rather than reused.
		try
		{
			// Added entries with temporary keys are the new rows whose store keys are not known
			// yet. Entries without an entity or key, such as relationship entries, are excluded
			// from every list here.
			var currentAddedStateEntries = ObjectExtensions.ToOptimizedList(objectStateManager.GetObjectStateEntries(EntityState.Added)
				.Where(p => p.Entity != null && p.EntityKey != null && p.EntityKey.IsTemporary), 0);

			// Deleted entries are split by key kind. Entries with a permanent key refer to
			// existing rows, while those with a temporary key were never stored.
			var currentDeletedStateEntries = ObjectExtensions.ToOptimizedList(objectStateManager.GetObjectStateEntries(EntityState.Deleted)
				.Where(p => p.Entity != null && p.EntityKey != null && p.EntityKey.IsTemporary == false), 0);

			var newCurrentDeletedStateEntries = ObjectExtensions.ToOptimizedList(objectStateManager.GetObjectStateEntries(EntityState.Deleted)
				.Where(p => p.Entity != null && p.EntityKey != null && p.EntityKey.IsTemporary), 0);

			// Foreign-key values on added entries are set before any delete runs, so inserts later
			// reference the right parent keys.
			ObjectStateBulkWriter.UpdateForeignKeyValues(@this, currentAddedStateEntries, bulkOperationFactory);
			ObjectStateBulkWriter.SaveRelatedEntities(@this, currentDeletedStateEntries, bulkOperationFactory, skipPropagationAndAcceptChanges);
			ObjectStateBulkWriter.BulkDeleteEntitySets(@this, newCurrentDeletedStateEntries, bulkOperationFactory, skipPropagationAndAcceptChanges);

			// None are updated before added because an update could relie on an added identity.
			var currentCreatedStateEntries = ObjectExtensions.ToOptimizedList(objectStateManager.GetObjectStateEntries(EntityState.Added)
				.Where(p => p.Entity != null && p.EntityKey != null && p.EntityKey.IsTemporary == false), 0);

			// This list is queried again after the deletes because those steps can change which
			// Added entries remain. It is also the set whose changes are accepted at the end.
			var currentAddedGroupStateEntries = ObjectExtensions.ToOptimizedList(objectStateManager.GetObjectStateEntries(EntityState.Added)
				.Where(p => p.Entity != null && p.EntityKey != null && p.EntityKey.IsTemporary), 0);

			// Modified entries with a permanent key get a batched update with accept below. Those
			// with a temporary key only get AcceptChanges at the end.
			var currentModifiedLevelNullStateEntries = ObjectExtensions.ToOptimizedList(objectStateManager.GetObjectStateEntries(EntityState.Modified)
				.Where(p => p.Entity != null && p.EntityKey != null && p.EntityKey.IsTemporary == false), 0);

			var currentModifiedLevelNotNullStateEntries = ObjectExtensions.ToOptimizedList(objectStateManager.GetObjectStateEntries(EntityState.Modified)
				.Where(p => p.Entity != null && p.EntityKey != null && p.EntityKey.IsTemporary), 0);

			// The deleted lists are read again after the earlier delete pass, so they reflect
			// states after that pass rather than the first snapshot.
			var currentDeletedLevelNullStateEntries = ObjectExtensions.ToOptimizedList(objectStateManager.GetObjectStateEntries(EntityState.Deleted)
				.Where(p => p.Entity != null && p.EntityKey != null && p.EntityKey.IsTemporary == false), 0);

			var currentDeletedLevelNotNullStateEntries = ObjectExtensions.ToOptimizedList(objectStateManager.GetObjectStateEntries(EntityState.Deleted)
				.Where(p => p.Entity != null && p.EntityKey != null && p.EntityKey.IsTemporary), 0);

			// This list starts empty and is filled by SaveEntitySetEntries. The update that
			// follows then runs on whatever that call added to it.
			var currentAddedLevelNullStateEntries = new List<ObjectStateEntry>();

			Dictionary<string, IGrouping<string, ObjectStateEntry>> generatedCreateGroup = null;
			// The grouping is built only when there are added entries with temporary keys. With
			// none, the association step below is skipped entirely.
			if (currentAddedGroupStateEntries.Count > 0)
			{
				// The dictionary key is the entity set name, so entries from sets with the same
				// name in different containers share one group.
				generatedCreateGroup = currentAddedGroupStateEntries.GroupBy(p => p.EntitySet.Name).ToDictionary(p => p.Key);
			}

			// Inserts run before the dependent update on the next line. An update can rely on an
			// identity value generated by these inserts.
			ObjectStateBulkWriter.SaveEntitySetEntries(@this, currentCreatedStateEntries, currentAddedLevelNullStateEntries, bulkOperationFactory, skipPropagationAndAcceptChanges);
			ObjectStateBulkWriter.BulkUpdateEntitySets(@this, currentAddedLevelNullStateEntries, bulkOperationFactory);

			if (generatedCreateGroup != null)
			{
				ObjectStateBulkWriter.BulkSaveAssociationSets(@this, generatedCreateGroup, currentAddedGroupStateEntries, bulkOperationFactory, skipPropagationAndAcceptChanges);
			}

			// Batch Update
			ObjectStateBulkWriter.BulkUpdateEntitySetsWithAccept(@this, currentModifiedLevelNullStateEntries, bulkOperationFactory, skipPropagationAndAcceptChanges);

			// Batch Delete
			ObjectStateBulkWriter.BulkMergeAssociationSets(@this, currentDeletedLevelNullStateEntries, bulkOperationFactory, skipPropagationAndAcceptChanges);
			ObjectStateBulkWriter.BulkDeleteAssociationSets(@this, currentDeletedLevelNotNullStateEntries, bulkOperationFactory, skipPropagationAndAcceptChanges);

			// With SkipPropagationAndAcceptChanges set, entries keep their states after the write,
			// so a later SaveChanges would see them as still pending.
			if (!skipPropagationAndAcceptChanges)
			{
				// The list is filtered with Where and ToList before calling AcceptChanges. Entries
				// already detached by the earlier steps are skipped.
				currentAddedGroupStateEntries.Where(p => p.State != EntityState.Detached).ToList().ForEach(p => p.AcceptChanges());
				currentModifiedLevelNotNullStateEntries.ForEach(p => p.AcceptChanges());
			}

			// The commit happens only after every write and accept step has succeeded. A failure
			// in any earlier step goes to the rollback path instead.
			if (connectionContext.OwnedTransaction != null)
			{
				connectionContext.OwnedTransaction.Commit();
			}

			// The connection is closed only if this method opened it. A connection the caller had
			// already opened stays open.
			if (connectionContext.ConnectionOpenedHere)
			{
				CloseOwnedConnection(@this.Database.Connection, @this);
			}
		}
		catch (Exception ex)
		{
			// The rollback runs only for a transaction started here.
			if (connectionContext.OwnedTransaction != null)
			{
				try
				{
					// Any error from the rollback is swallowed, so the original failure is the one
					// reported as the inner exception.
					connectionContext.OwnedTransaction.Rollback();
				}
				catch { }
			}

			if (connectionContext.ConnectionOpenedHere)
			{
				try
				{
					CloseOwnedConnection(@this.Database.Connection, @this);
				}
				catch { }
			}

			// Every failure inside the save is rethrown as a general Exception with the original
			// kept as InnerException. Callers must inspect InnerException to find the actual
			// cause.
			throw new Exception(ErrorMessages.EntryUpdateErrorMessage, ex);
		}
    }

    /// <summary>
    /// Update only relationship values FK.
    /// </summary>
    /// <param name="this">The context.</param>
    internal static void PullAndValidateEntries(DbContext @this)
    {
        // This method works through non-public members of System.Data.Entity (.NET 4, and Mono's)
        // by name. Any rename of UpdateTranslator, m_constraintValidator, KeyManager or
        // _internalContext makes these lookups fail.
        var objectContext = ((IObjectContextAdapter)@this).ObjectContext;

        // The translator is created on the context's state manager, metadata, entity connection
        // and command timeout.
        var updateTranslator = Activator.CreateInstance(GetRealType(objectContext).Assembly.GetType("System.Data.Mapping.Update.Internal.UpdateTranslator"), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { objectContext.ObjectStateManager, objectContext.MetadataWorkspace, @this.Database.GetEntityConnection(), objectContext.CommandTimeout }, null);

        var method = updateTranslator.GetType().GetMethod("PullModifiedEntriesFromStateManager", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        // MethodInfo.Invoke wraps anything thrown inside it in a TargetInvocationException. The
        // real cause is therefore taken from InnerException.
        try
        {
            method.Invoke(updateTranslator, null);
        }
        catch (Exception ex)
        {
            // UpdateException is passed through the internal context's WrapUpdateException, so the
            // caller gets the same wrapped exception a normal SaveChanges would raise. Any other
            // exception is rethrown unwrapped.
            if (ex.InnerException is UpdateException)
            {
                var internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
                throw (Exception)internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Instance | BindingFlags.Public).Invoke(internalContext, new Exception[] { ex.InnerException });
            }
            throw ex.InnerException;
        }

        // Unchanged entries are pulled after the modified ones, so the constraint check below sees
        // the full set of related entries.
        updateTranslator.GetType().GetMethod("PullUnchangedEntriesFromStateManager", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(updateTranslator, null);

        // m_constraintValidator 
        var constraintValidator = updateTranslator.GetType().GetField("m_constraintValidator", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(updateTranslator);
        // Constraint validation uses the same unwrap-and-wrap handling as the pull above.
        var validateConstraints = constraintValidator.GetType().GetMethod("ValidateConstraints", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        try
        {
            validateConstraints.Invoke(constraintValidator, null);
        }
        catch (Exception ex)
        {
            if (ex.InnerException is UpdateException)
            {
                var internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
                throw (Exception)internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Instance | BindingFlags.Public).Invoke(internalContext, new Exception[] { ex.InnerException });
            }
            throw ex.InnerException;
        }

        // _keyManager
        var keyManager = updateTranslator.GetType().GetField("KeyManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(updateTranslator);
        // The acyclic check uses the overload with no parameters, selected by passing an empty
        // type array. A cycle in referential-integrity keys surfaces as a wrapped update
        // exception.
        try
        {
            keyManager.GetType().GetMethod("ValidateReferentialIntegrityGraphAcyclic", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null).Invoke(keyManager, null);
        }
        catch (Exception ex)
        {
            if (ex.InnerException is UpdateException)
            {
                var internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
                throw (Exception)internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Instance | BindingFlags.Public).Invoke(internalContext, new Exception[] { ex.InnerException });
            }
            throw ex.InnerException;
        }
    }
}
