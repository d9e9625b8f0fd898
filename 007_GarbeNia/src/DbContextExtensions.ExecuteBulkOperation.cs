/*
 * Saves every pending change of an Entity Framework 6 DbContext through bulk operations instead of
 * the regular SaveChanges pipeline. ExecuteBulkOperation runs the pre hook and validation, then
 * either hands the whole save to AsyncFieldLoader for recognised providers or reads the
 * ObjectStateManager by reflection and passes its entries to BulkPropagator in a fixed order:
 * relationships and deleted keys, then inserts, updates and deletes. SynchronizeUpdateTranslator
 * runs Entity Framework's internal update-translator checks on the same tracked entries before any
 * propagation starts. The post hook fires on each successful return path.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
	#region BulkSaveChanges

	#region BulkSaveChanges

	/// <summary>
	/// Execute Insert, Update and Delete SQL commands for all entities having a pending changes using a bulk operation.
	/// </summary>
	internal static void ExecuteBulkOperation(this DbContext context, bool useProviderPropagation, Action<BulkOperation> bulkOperationFactory, bool isAsync)
	{
		// The bulk context carries the caller's configuration callback and the connection and
		// transaction flags read after propagation.
		var bulkContext = new BulkContext();
		bulkContext.OnBuild = bulkOperationFactory;
		bulkContext.Context = context;

        if (EntityFrameworkManager.PreBulkSaveChanges != null)
        {
            EntityFrameworkManager.PreBulkSaveChanges(context);
        }

		// Validation runs before any provider branch, so invalid entities stop the save on every
		// path, AsyncFieldLoader included.
		if (context.Configuration.ValidateOnSaveEnabled)
		{
			var validationResult = context.GetValidationErrors();

			if (validationResult.Any())
			{
				throw new DbEntityValidationException("Validation failed for one or more entities. See 'EntityValidationErrors' property for more details.", validationResult);
			}
		}

	    // The lowered ToString text and the full type name are both used below to recognise the
	    // provider from the connection object.
	    var toLower = context.Database.Connection.ToString().ToLower(CultureInfo.InvariantCulture);
        var connectionFullName = context.Database.Connection.GetType().FullName;

        // be sure to execute special ORACLE intervention code first
        if (useProviderPropagation)
        {
            if (EntityFrameworkManager.CustomProvider?.ProviderType == ProviderType.Oracle || EntityFrameworkManager.CustomProvider?.ProviderType == ProviderType.OracleDevArt || EntityFrameworkManager.CustomProvider?.ProviderType == ProviderType.OracleManaged)
            {
                new AsyncFieldLoader(context, bulkContext.OnBuild).Execute();

                if (EntityFrameworkManager.PostBulkSaveChanges != null)
                {
                    EntityFrameworkManager.PostBulkSaveChanges(context);
                }

                return;
            }
        }

		if(useProviderPropagation)
		{
			if (EntityFrameworkManager.CustomProvider == null)
			{
				// Because && binds tighter than ||, each wrapped connection (Glimpse,
				// MiniProfiler, HibernatingRhinos) only matches when its unwrapped inner
				// connection is SqlClient or Oracle. The MySQL names only match when
				// UseMySqlEntityFrameworkPropagation is also set.
				if (context.Database.Connection is System.Data.SqlClient.SqlConnection || connectionFullName == "Microsoft.Data.SqlClient.SqlConnection" || toLower.Contains("npgsql") || toLower.Contains("sqliteconnection") || (toLower.Contains("mysql.data") || toLower.Contains("devart.data.mysql")) && EntityFrameworkManager.UseMySqlEntityFrameworkPropagation
					|| toLower.Contains("devart.data.oracle.oracleconnection") || toLower.Contains("oracle.dataaccess") || toLower.Contains("oracle.manageddataaccess") || toLower.Contains("effort.provider.effortconnection")
					|| toLower.Contains("glimpsedbconnection") && ConnectionUnwrapper2.UnwrapConnection(context.Database.Connection) is System.Data.SqlClient.SqlConnection
					|| toLower.Contains("stackexchange.profiling.data.profileddbconnection") && ConnectionUnwrapper2.UnwrapConnection(context.Database.Connection)?.GetType().Name == "SqlConnection"
					|| connectionFullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionUnwrapper2.UnwrapConnection(context.Database.Connection) is System.Data.SqlClient.SqlConnection
					|| connectionFullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionUnwrapper2.UnwrapConnection(context.Database.Connection).ToString().ToLower(CultureInfo.InvariantCulture).Contains("devart.data.oracle.oracleconnection")
					|| connectionFullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionUnwrapper2.UnwrapConnection(context.Database.Connection).ToString().ToLower(CultureInfo.InvariantCulture).Contains("oracle.dataaccess")
					|| connectionFullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionUnwrapper2.UnwrapConnection(context.Database.Connection).ToString().ToLower(CultureInfo.InvariantCulture).Contains("oracle.manageddataaccess"))
				{
					new AsyncFieldLoader(context, bulkContext.OnBuild).Execute();

					if (EntityFrameworkManager.PostBulkSaveChanges != null)
					{
                        EntityFrameworkManager.PostBulkSaveChanges(context);
					}

					return;
				}
			}
		}

		// When set, entries are still propagated but their tracked states are not accepted
		// afterwards.
		var skip = false;

        // Main: the user is providing a customized bulk operation.
		if (bulkContext.OnBuild != null)
        {
            // A throwaway BulkOperation is configured only to read the
            // SkipPropagationAndAcceptChanges flag; the callback itself is passed on again to each
            // propagator.
            using (var bulkOperation = new BulkOperation())
            {
                bulkContext.OnBuild(bulkOperation);
                skip = bulkOperation.SkipPropagationAndAcceptChanges;
            }
        }

        var objectContext = ((IObjectContextAdapter)context).ObjectContext;

        // The state manager is read from a private field rather than the public property. A
        // missing field is a hard error, while a null value means nothing is tracked and the
        // method ends early.
        FieldInfo fieldInfo = GetRealType(objectContext).GetField("_objectStateManager", BindingFlags.NonPublic | BindingFlags.Instance);

		if(fieldInfo == null)
		{
			throw new Exception("Field: _objectStateManager is null.");
		}

		var objectStateManager = (ObjectStateManager)fieldInfo.GetValue(objectContext);

		if (objectStateManager == null)
		{
            if (EntityFrameworkManager.PostBulkSaveChanges != null)
            {
                EntityFrameworkManager.PostBulkSaveChanges(context);
            }

			return;
		}

		if (context.Configuration.AutoDetectChangesEnabled)
		{
			// Changes are detected before the entry lists are built, so properties edited on
			// tracked entities show up as Modified entries.
			objectStateManager.GetType().GetMethod("DetectChanges", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(objectStateManager, null);
		}

		if (context.Configuration.ValidateOnSaveEnabled)
		{
            // Runs only under ValidateOnSaveEnabled, after detection, so the translator checks see
            // the same states the lists below will use.
            DbContextExtensions.SynchronizeUpdateTranslator(context);
        }

        // Both flags start cleared; the commit and close steps below act only when they are set.
        bulkContext.ConnectionOpenedByUs = false;
        bulkContext.OwnedTransaction = null;
        Action<BulkOperation> prepare = bulkContext.OnBuild;

        try
		{
			// Relationship and key-only entries are captured before any propagation, so the three
			// calls below work on the states as they stood at this point.
			List<ObjectStateEntry> addedRelationshipItems = ObjectExtensions.ToListOptimized(objectStateManager.GetObjectStateEntries(EntityState.Added).Where(t => t.IsRelationship), 0);
			List<ObjectStateEntry> deletedRelationshipItems = ObjectExtensions.ToListOptimized(objectStateManager.GetObjectStateEntries(EntityState.Deleted).Where(t => t.IsRelationship), 0);
			List<ObjectStateEntry> deletedKeyItems = ObjectExtensions.ToListOptimized(objectStateManager.GetObjectStateEntries(EntityState.Deleted).Where(t => t.Entity == null && !t.IsRelationship), 0);

			BulkPropagator.PropagateAddedRelationships(context, addedRelationshipItems, prepare);
			BulkPropagator.PropagateDeletedRelationships(context, deletedRelationshipItems, prepare, skip);
			BulkPropagator.PropagateDeletedKeys(context, deletedKeyItems, prepare, skip);

			// These lists are taken only after relationships and deleted keys have been
			// propagated. updateItems2 is a separate copy of updateItems that is used only for
			// accepting changes.
			var insertKeyItems = ObjectExtensions.ToListOptimized(objectStateManager.GetObjectStateEntries(EntityState.Added).Where(t => t.Entity == null && !t.IsRelationship), 0);
			var addItems = ObjectExtensions.ToListOptimized(objectStateManager.GetObjectStateEntries(EntityState.Added).Where(t => t.Entity != null), 0);
			var updateItems = ObjectExtensions.ToListOptimized(objectStateManager.GetObjectStateEntries(EntityState.Modified).Where(t => t.Entity != null), 0);
			var updateItems2 = ObjectExtensions.ToListOptimized(objectStateManager.GetObjectStateEntries(EntityState.Modified).Where(t => t.Entity != null), 0);
			var deleteItems = ObjectExtensions.ToListOptimized(objectStateManager.GetObjectStateEntries(EntityState.Deleted).Where(t => t.Entity != null), 0);
			// Entries without an entity object include both relationship entries and key-only
			// entries.
			var deleteItems2 = ObjectExtensions.ToListOptimized(objectStateManager.GetObjectStateEntries(EntityState.Deleted).Where(t => t.Entity == null), 0);
			var pendingItems = new List<ObjectStateEntry>();

			Dictionary<string, IGrouping<string, ObjectStateEntry>> addItemsByType = null;

			if (addItems.Count > 0)
			{
				// Grouped by entity CLR type name; for example two Order entries and one Customer
				// entry give two keys holding 2 and 1 entries. With no added entities the map
				// stays null and the by-type insert is skipped.
				addItemsByType = addItems.GroupBy(t => t.Entity.GetType().FullName).ToDictionary(t => t.Key);
			}

			// pendingItems starts empty and is handed to PropagateInserts, then to
			// PropagatePendingInserts, so whatever the first call adds is processed by the second.
			BulkPropagator.PropagateInserts(context, insertKeyItems, pendingItems, prepare, skip);
			BulkPropagator.PropagatePendingInserts(context, pendingItems, prepare);

			if (addItemsByType != null)
			{
				BulkPropagator.PropagateInsertsByType(context, addItemsByType, addItems, prepare, skip);
			}

			// Updates run after all inserts and deletes run last, so rows inserted in this save
			// exist before rows that refer to them are changed.
			BulkPropagator.PropagateUpdates(context, updateItems, prepare, skip);
			BulkPropagator.PropagateDeletes(context, deleteItems, prepare, skip);
			BulkPropagator.PropagateDeletedEntries(context, deleteItems2, prepare, skip);

            // Accept changes
            if (!skip)
			{
				// Only entries still in the Added state are accepted, so entries whose state
				// changed during propagation are not accepted a second time. Deleted entries are
				// not accepted here.
				List<ObjectStateEntry> addItems2 = addItems.Where(t => t.State == EntityState.Added).ToList();
				addItems2.ForEach(o => o.AcceptChanges());
				updateItems2.ForEach(o => o.AcceptChanges());
			}

            if (bulkContext.OwnedTransaction != null)
            {
                bulkContext.OwnedTransaction.Commit();
            }

			if (bulkContext.ConnectionOpenedByUs)
			{
				CloseConnection(context.Database.Connection, context);
			}
		}
		catch (Exception ex)
		{
			// Rollback and close failures are swallowed, so the original propagation error is the
			// one that reaches the caller.
			if (bulkContext.OwnedTransaction != null)
			{
				try
				{
					bulkContext.OwnedTransaction.Rollback();
				}
				catch
				{
					// ignored
				}
			}

			if (bulkContext.ConnectionOpenedByUs)
			{
				try
				{
					CloseConnection(context.Database.Connection, context);
				}
				catch
				{
					// ignored
				}
			}

			// Every failure is rethrown wrapped with a fixed message and the original exception as
			// inner. The post hook does not run in that case.
			throw new Exception(ErrorMessages.UpdateEntriesErrorMessage, ex);
        }

        if (EntityFrameworkManager.PostBulkSaveChanges != null)
        {
            EntityFrameworkManager.PostBulkSaveChanges(context);
        }
    }

    #endregion
    /// <summary>
    /// Rebuilds Entity Framework's internal UpdateTranslator over the current state manager and
    /// runs only its entry-pulling and validation steps, surfacing the same errors a regular
    /// SaveChanges would raise.
    /// </summary>
    internal static void SynchronizeUpdateTranslator(DbContext context)
    {
        object adapter;
        object updateTranslator;
        ObjectContext objectContext = ((IObjectContextAdapter)context).ObjectContext;

        // The object context's private adapter is pointed at the context's EntityConnection before
        // the translator is built on it.
        adapter = GetRealType(objectContext).GetField("_adapter", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(objectContext);
        // The adapter interface type is looked up by name in the same assembly as the object
        // context's real type.
        GetRealType(objectContext).Assembly.GetType("System.Data.Entity.Core.EntityClient.Internal.IEntityAdapter").GetProperty("Connection").SetValue(adapter, Z.EntityFramework.Extensions.DatabaseExtensions.GetEntityConnection(context.Database), null);
        updateTranslator = Activator.CreateInstance(GetRealType(objectContext).Assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateTranslator"), new object[] { adapter });

        MethodInfo method = updateTranslator.GetType().GetMethod("PullModifiedEntriesFromStateManager", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        try
        {
            // Reflection wraps any thrown exception in a TargetInvocationException, so the handler
            // below works on InnerException.
            method.Invoke(updateTranslator, null);
        }
        catch (Exception ex)
        {
            // An UpdateException is passed through the internal context's WrapUpdateException and
            // the wrapped result is thrown. Any other inner exception is rethrown as is.
            if (ex.InnerException is UpdateException)
            {
                object internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
                throw (Exception)internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Instance | BindingFlags.Public).Invoke(internalContext, new[] { ex.InnerException });
            }
            throw ex.InnerException;
        }

        // Unchanged entries are pulled after modified ones, so the constraint validator sees the
        // whole tracked graph.
        updateTranslator.GetType().GetMethod("PullUnchangedEntriesFromStateManager", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(updateTranslator, null);
        object constraintValidator = updateTranslator.GetType().GetField("_constraintValidator", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(updateTranslator);
        MethodInfo method2 = constraintValidator.GetType().GetMethod("ValidateConstraints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        try
        {
            // Constraint violations among the pulled entries surface here, and the same unwrapping
            // rule applies.
            method2.Invoke(constraintValidator, null);
        }
        catch (Exception ex)
        {
            if (ex.InnerException is UpdateException)
            {
                object internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
                throw (Exception)internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Instance | BindingFlags.Public).Invoke(internalContext, new[] { ex.InnerException });
            }
            throw ex.InnerException;
        }

        object keyManager = updateTranslator.GetType().GetProperty("KeyManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(updateTranslator, null);

        try
        {
            // The empty Type array selects the parameterless overload. This call rejects entries
            // whose referential keys depend on each other in a cycle.
            keyManager.GetType().GetMethod("ValidateReferentialIntegrityGraphAcyclic", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { }, null).Invoke(keyManager, null);
        }
        catch (Exception ex)
        {
            if (ex.InnerException is UpdateException)
            {
                object internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
                throw (Exception)internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Instance | BindingFlags.Public).Invoke(internalContext, new[] { ex.InnerException });
            }
            throw ex.InnerException;
        }
    }


    #endregion
}
