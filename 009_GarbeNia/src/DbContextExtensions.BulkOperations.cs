using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Environment = System.Environment;
using System.Reflection;

namespace Z.EntityFramework.Extensions;

/// <summary>
/// This static class includes extensions methods for Entity Framework ObjectContext and DbContext
/// (DbContext part)
/// </summary>
public static partial class DbContextExtensions
{
    /// <summary>
    /// Closes a connection, routing through the ObjectContext when the connection is the one behind
    /// the given DbContext. Going through the ObjectContext keeps its own open/closed bookkeeping
    /// in step with the real connection state.
    /// </summary>
    internal static void CloseOwnedConnection(this DbConnection @this, DbContext context)
    {
        // Only the context's own connection takes the ObjectContext route; any other connection,
        // or a null context, falls through to a plain Close().
        if (context != null && @this == context.Database.Connection)
        {
            // If the ObjectContext already reports Closed, nothing is closed here and control
            // reaches the direct Close() below, which is harmless on an already closed connection.
            if (GetObjectContext(context).Connection.State != ConnectionState.Closed)
            {
                GetObjectContext(context).Connection.Close();
                // Return so the connection is not closed a second time directly.
                return;
            }
        }

        // Fallback path: a connection not owned by the context, a null context, or an
        // ObjectContext connection already closed.
        @this.Close();
    }

    /// <summary>
    /// Opens a connection, going through the ObjectContext when it is the context's own connection
    /// so the ObjectContext knows the connection is open and will not try to open or close it out
    /// of turn.
    /// </summary>
    internal static void OpenConnection(this DbConnection @this, DbContext context)
    {
        try
        {
            // A null context or a foreign connection skips the ObjectContext and opens the
            // connection directly.
            if (context != null && @this == context.Database.Connection)
            {
                // When the ObjectContext already reports Open, control falls through to the direct
                // Open() call below.
                if (GetObjectContext(context).Connection.State != ConnectionState.Open)
                {
                    GetObjectContext(context).Connection.Open();
                    // Return so Open() is not called twice, which would throw on an already open
                    // connection.
                    return;
                }
            }

            // Fallback path for connections not owned by the context, a null context, or an
            // ObjectContext already reporting Open.
            @this.Open();
        }
        catch (Exception ex)
        {
            // The buggy state: when we do a "dbTransaction.Commit()", we can get the disposed transaction later
            // So if the transaction is disposed, not it's dispose by a Dispose() call
            if (ex.InnerException != null && ex.InnerException.Message == "Cannot access a disposed object.\r\nObject name: 'Transaction'.")
                throw new InvalidOperationException("The transaction associated with the current connection has completed but has not been disposed.  The transaction must be disposed before the connection can be used to execute SQL statements.", ex);

            // Any other failure is rethrown unchanged, keeping the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Asynchronous counterpart of OpenConnection with the same routing. Only exceptions raised
    /// while starting the open are caught and translated; a failure surfacing later through the
    /// returned task is not rewrapped.
    /// </summary>
    internal static Task OpenConnectionAsync(this DbConnection @this, DbContext context, CancellationToken cancellationToken = default)
    {
        // Stays null only if an exception leaves the method, so the value returned at the end is
        // always a started task.
        Task task = null;
        try
        {
            if (context != null && @this == context.Database.Connection)
            {
                // Same ownership rule as the synchronous version: the ObjectContext opens the
                // connection only when it does not already report Open.
                if (GetObjectContext(context).Connection.State != ConnectionState.Open)
                {
                    task = GetObjectContext(context).Connection.OpenAsync(cancellationToken);
                    // Return early so the connection is not opened a second time directly.
                    return task;
                }
            }

            // Fallback for a null context, a foreign connection, or an ObjectContext that already
            // reports Open.
            task = @this.OpenAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // The buggy state: when we do a "dbTransaction.Commit()", we can get the disposed transaction later
            // So if the transaction is disposed, not it's dispose by a Dispose() call
            if (ex.InnerException != null && ex.InnerException.Message == "Cannot access a disposed object.\r\nObject name: 'Transaction'.")
                throw new InvalidOperationException("The transaction associated with the current connection has completed but has not been disposed.  The transaction must be disposed before the connection can be used to execute SQL statements.", ex);

            // Failures other than the disposed-transaction case propagate unchanged.
            throw;
        }

        // Hands back the direct OpenAsync task from the fallback branch.
        return task;
    }

    /// <summary>
    /// Copies the context's Database.Log delegate, if any, onto the bulk operation so its SQL is
    /// written to the same log.
    /// </summary>
    internal static void AttachBulkOperationLog(this BulkOperation @this, DbContext context)
    {
        // Logging is optional, so any failure while reading the property is swallowed and the
        // operation runs without a log callback.
        try
        {
            // A null operation or null context leaves the callback as it was.
            if (@this == null || context == null)
                return;

            var database = context.Database;

            // The property is looked up by reflection, so a Database type with no "Log" property
            // simply leaves the callback unset instead of failing.
            var property = database.GetType().GetProperty("Log");

            if (property != null)
            {
                // A null Log value is copied as null, which clears any callback already set on the
                // operation.
                var value = (Action<string>) property.GetValue(database, null);
                @this.LogCallback = value;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Thin factories so every bulk call builds its EntityBulkOperation from the same context
    /// overloads.
    /// </summary>
    internal static EntityBulkOperation<T> CreateBulkOperation<T>(this DbContext context) where T : class
    {
        return new EntityBulkOperation<T>(context);
    }
    internal static EntityBulkOperation<T> CreateBulkOperationWithFactory<T>(this DbContext context, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return new EntityBulkOperation<T>(context, bulkOperationFactory);
    }
    internal static EntityBulkOperation<T> CreateBulkOperationForEntities<T>(this DbContext context, IEnumerable<T> entities) where T : class
    {
        return new EntityBulkOperation<T>(context, entities);
    }
    internal static EntityBulkOperation<T> CreateBulkOperationWithBuilder<T>(this DbContext context, Action<BulkOperation<T>> bulkOperationFactory, IEnumerable<T> entities) where T : class
    {
        return new EntityBulkOperation<T>(context, bulkOperationFactory, entities);
    }
    /// <summary>
    /// The operation behind DeleteFromQuery and UpdateFromQuery: on the query's own context and
    /// connection, with the entity's table and column mappings, after the caller's settings.
    /// </summary>
    internal static EntityBulkOperation<T> CreateQueryBulkOperation<T>(this IQueryable<T> query, BulkOperation configuration) where T : class
    {
        DbContext context = query is System.Data.Entity.Infrastructure.DbQuery<T> ? query.GetDbContext() : query.AsObjectQueryOf().Context.GetOrCreateDbContext();
        var operation = new EntityBulkOperation<T>(context);
        if (configuration != null)
        {
            // The caller's settings that the query path reads: the timeout, the log and the
            // event raised after each statement.
            operation.BatchTimeout = configuration.BatchTimeout;
            operation.Log = configuration.Log;
            operation.DeleteFromQueryExecuted = configuration.DeleteFromQueryExecuted;
        }
        Type entityType = ObjectContext.GetObjectType(typeof(T));
        var entityModel = context.GetModel().ConceptualModel.EntityTypes.Find(item => item.Name == entityType.Name);
        if (entityModel == null)
            throw new Exception("Entity not found in model.");
        operation.EntityType = entityType;
        operation.DestinationTableName = entityModel.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        if (operation.ColumnMappings.Count == 0)
            SqlColumnMappings.GetColumnMappings(context, entityType.Name).ToList().ForEach(x => ColumnMappingExtensions.Add(operation.ColumnMappings, x.SourceColumn, x.DestinationColumn));
        return operation;
    }
    /// <summary>
    /// Builds the name that identifies a context type in the model cache key used by RefreshModel.
    /// </summary>
    internal static string GetContextTypeName(this DbContext context)
    {
        var objectContextType = context.GetType();
        // A bare DbContext, for example one wrapping an ObjectContext, says nothing about the
        // model, so the wrapped ObjectContext's type is used instead when it is a derived type.
        if (objectContextType == typeof(DbContext))
        {
            var internalContext = DbContextExtensions.GetObjectContext(context);

            // A plain ObjectContext adds nothing either, so the DbContext type is kept as the key.
            if (internalContext.GetType() != typeof(ObjectContext))
                objectContextType = internalContext.GetType();
        }

        // The assembly-qualified name keeps same-named types from different assemblies apart;
        // FullName is the fallback when it is null or empty.
        return string.Format("{0}", string.IsNullOrEmpty(objectContextType.AssemblyQualifiedName) ? objectContextType.FullName : objectContextType.AssemblyQualifiedName);
    }

#region Configuration

    /// <summary>
    /// Method used to clear completely the cache.
    /// Please call this method if you have added or changed the mapping between the database
    /// and your application.
    /// </summary>
    public static void RefreshModel(this DbContext @this)
    {
        // Must build the key with the same GetContextTypeName used elsewhere, or the cached model
        // entry would not be found and would survive the refresh.
        var objectContextType = @this.GetContextTypeName();

        var cache = EntityFrameworkManager.Cache;
        // Key shape is "Z.EntityFramework.Extensions.GetModel;" followed by the context type name;
        // changing this format would stop existing entries from being removed here.
        var cacheKey = string.Format("{0};{1}", "Z.EntityFramework.Extensions.GetModel", objectContextType);
        // The entry is removed only when present, so calling this with nothing cached is a no-op
        // for the model cache.
        if (cache.Contains(cacheKey))
            cache.Remove(cacheKey);

        // Column mappings are cleared for every context, not just this one, by swapping in an
        // empty dictionary rather than clearing in place.
        SqlColumnMappings.ColumnMappingCache = new ConcurrentDictionary<string, List<SqlBulkCopyColumnMapping>>();
        // Schema and delegate caches are global too, so they are rebuilt on the next operation
        // against the new mapping.
        InformationSchemaManager.ClearInformationSchemaTable();
        GarbeNia.DelegateCache.ClearCaches();
    }
#endregion

    #region ObjectContext

    /// <summary>
    /// Method allowing to create a DbContext from an ObjectContext.
    /// </summary>
    public static DbContext GetOrCreateDbContext(this ObjectContext @this)
    {
        // Returns an existing DbContext for this ObjectContext when one can be found, otherwise
        // wraps it in a new one.
        DbContext context;

        // The new DbContext is built with false for dbContextOwnsObjectContext, so disposing it
        // leaves the caller's ObjectContext usable.
        if (!TryGetDbContext(@this, out context))
            context = new DbContext(@this, false);

        return context;
    }

    /// <summary>
    /// Method getting the real context type (strip off proxy).
    /// </summary>
    public static Type GetRealType(this ObjectContext @this)
    {
        // Walks up the base types until ObjectContext itself, so the result is always
        // typeof(ObjectContext) for any ObjectContext-derived instance.
        Type type = @this.GetType();

        // Terminates because every ObjectContext instance has ObjectContext in its base chain; a
        // null @this throws before the loop.
        while (type != typeof(ObjectContext))
        {
            type = type.BaseType;
        }

        return type;
    }
#endregion

#region Save

    /// <summary>
    /// Method used to execute a SaveChanges() in a transactional context (using EF Transaction
    /// or System.Transaction.Current). This method has been created
    /// to avoid the buggy method context.SaveChanges(false), this method is no longer reliable, you can use
    /// this method instead. On SaveChanges() error, all entities in error will automatically be detached.
    /// Before calling this method, it's highly recommended to call context.ChangeTracker.DetectChanges() if you use POCO entities.
    /// </summary>
    public static void BulkSaveChanges(this ObjectContext @this)
    {
        // The ObjectContext overloads below all wrap the context in a DbContext and forward to the
        // DbContext implementation, so behaviour lives in one place.
        BulkSaveChanges(@this.GetOrCreateDbContext());
    }

    /// <summary>
    /// Method used to execute a SaveChanges() in a transactional context (using EF Transaction
    /// or System.Transaction.Current). This method has been created
    /// to avoid the buggy method context.SaveChanges(false), this method is no longer reliable, you can use
    /// this method instead. On SaveChanges() error, all entities in error will automatically be detached.
    /// Before calling this method, it's highly recommended to call context.ChangeTracker.DetectChanges() if you use POCO entities.
    /// </summary>
    public static void BulkSaveChanges(this ObjectContext @this, bool useEntityFrameworkPropagation)
    {
        BulkSaveChanges(@this.GetOrCreateDbContext(), useEntityFrameworkPropagation);
    }

    /// <summary>
    /// Method used to execute a SaveChanges() in a transactional context (using EF Transaction
    /// or System.Transaction.Current). This method has been created
    /// to avoid the buggy method context.SaveChanges(false), this method is no longer reliable, you can use
    /// this method instead. On SaveChanges() error, all entities in error will automatically be detached.
    /// Before calling this method, it's highly recommended to call context.ChangeTracker.DetectChanges() if you use POCO entities.
    /// </summary>
    public static void BulkSaveChanges(this ObjectContext @this, Action<BulkOperation> bulkOperationFactory)
    {
        BulkSaveChanges(@this.GetOrCreateDbContext(), bulkOperationFactory);
    }


    /// <summary>
    /// Method used to execute a SaveChanges() in a transactional context (using EF Transaction
    /// or System.Transaction.Current). This method has been created
    /// to avoid the buggy method context.SaveChanges(false), this method is no longer reliable, you can use
    /// this method instead. On SaveChanges() error, all entities in error will automatically be detached.
    /// Before calling this method, it's highly recommended to call context.ChangeTracker.DetectChanges() if you use POCO entities.
    /// </summary>
    public static void BulkSaveChanges(this ObjectContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory)
    {
        BulkSaveChanges(@this.GetOrCreateDbContext(), useEntityFrameworkPropagation, bulkOperationFactory);
    }


    /// <summary>
    /// Method used to execute a SaveChangesAsync() in a transactional context (using EF Transaction
    /// or System.Transaction.Current). This method has been created
    /// to avoid the buggy method context.SaveChanges(false), this method is no longer reliable, you can use
    /// this method instead. On SaveChanges() error, all entities in error will automatically be detached.
    /// Before calling this method, it's highly recommended to call context.ChangeTracker.DetectChanges() if you use POCO entities.
    /// </summary>
    public static Task BulkSaveChangesAsync(this ObjectContext @this)
    {
        // Async wrappers return the DbContext task directly; the wrapping DbContext does not own
        // the ObjectContext, so it needs no disposal once the task completes.
        return BulkSaveChangesAsync(@this.GetOrCreateDbContext());
    }

    /// <summary>
    /// Method used to execute a SaveChangesAsync() in a transactional context (using EF Transaction
    /// or System.Transaction.Current). This method has been created
    /// to avoid the buggy method context.SaveChanges(false), this method is no longer reliable, you can use
    /// this method instead. On SaveChanges() error, all entities in error will automatically be detached.
    /// Before calling this method, it's highly recommended to call context.ChangeTracker.DetectChanges() if you use POCO entities.
    /// </summary>
    public static Task BulkSaveChangesAsync(this ObjectContext @this, CancellationToken cancellationToken)
    {
        return BulkSaveChangesAsync(@this.GetOrCreateDbContext(), cancellationToken);
    }

    /// <summary>
    /// Method used to execute a SaveChangesAsync() in a transactional context (using EF Transaction
    /// or System.Transaction.Current). This method has been created
    /// to avoid the buggy method context.SaveChanges(false), this method is no longer reliable, you can use
    /// this method instead. On SaveChanges() error, all entities in error will automatically be detached.
    /// Before calling this method, it's highly recommended to call context.ChangeTracker.DetectChanges() if you use POCO entities.
    /// </summary>
    public static Task BulkSaveChangesAsync(this ObjectContext @this, bool useEntityFrameworkPropagation)
    {
        return BulkSaveChangesAsync(@this.GetOrCreateDbContext(), useEntityFrameworkPropagation);
    }

    /// <summary>
    /// Method used to execute a SaveChangesAsync() in a transactional context (using EF Transaction
    /// or System.Transaction.Current). This method has been created
    /// to avoid the buggy method context.SaveChanges(false), this method is no longer reliable, you can use
    /// this method instead. On SaveChanges() error, all entities in error will automatically be detached.
    /// Before calling this method, it's highly recommended to call context.ChangeTracker.DetectChanges() if you use POCO entities.
    /// </summary>
    public static Task BulkSaveChangesAsync(this ObjectContext @this, bool useEntityFrameworkPropagation, CancellationToken cancellationToken)
    {
        return BulkSaveChangesAsync(@this.GetOrCreateDbContext(), useEntityFrameworkPropagation, cancellationToken);
    }

    /// <summary>
    /// Method used to execute a SaveChangesAsync() in a transactional context (using EF Transaction
    /// or System.Transaction.Current). This method has been created
    /// to avoid the buggy method context.SaveChanges(false), this method is no longer reliable, you can use
    /// this method instead. On SaveChanges() error, all entities in error will automatically be detached.
    /// Before calling this method, it's highly recommended to call context.ChangeTracker.DetectChanges() if you use POCO entities.
    /// </summary>
    public static Task BulkSaveChangesAsync(this ObjectContext @this, Action<BulkOperation> bulkOperationFactory)
    {
        return BulkSaveChangesAsync(@this.GetOrCreateDbContext(), bulkOperationFactory);
    }

    /// <summary>
    /// Method used to execute a SaveChangesAsync() in a transactional context (using EF Transaction
    /// or System.Transaction.Current). This method has been created
    /// to avoid the buggy method context.SaveChanges(false), this method is no longer reliable, you can use
    /// this method instead. On SaveChanges() error, all entities in error will automatically be detached.
    /// Before calling this method, it's highly recommended to call context.ChangeTracker.DetectChanges() if you use POCO entities.
    /// </summary>
    public static Task BulkSaveChangesAsync(this ObjectContext @this, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
    {
        return BulkSaveChangesAsync(@this.GetOrCreateDbContext(), bulkOperationFactory, cancellationToken);
    }

    /// <summary>
    /// Method used to execute a SaveChangesAsync() in a transactional context (using EF Transaction
    /// or System.Transaction.Current). This method has been created
    /// to avoid the buggy method context.SaveChanges(false), this method is no longer reliable, you can use
    /// this method instead. On SaveChanges() error, all entities in error will automatically be detached.
    /// Before calling this method, it's highly recommended to call context.ChangeTracker.DetectChanges() if you use POCO entities.
    /// </summary>
    public static Task BulkSaveChangesAsync(this ObjectContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory)
    {
        return BulkSaveChangesAsync(@this.GetOrCreateDbContext(), useEntityFrameworkPropagation, bulkOperationFactory);
    }

    /// <summary>
    /// Method used to execute a SaveChangesAsync() in a transactional context (using EF Transaction
    /// or System.Transaction.Current). This method has been created
    /// to avoid the buggy method context.SaveChanges(false), this method is no longer reliable, you can use
    /// this method instead. On SaveChanges() error, all entities in error will automatically be detached.
    /// Before calling this method, it's highly recommended to call context.ChangeTracker.DetectChanges() if you use POCO entities.
    /// </summary>
    public static Task BulkSaveChangesAsync(this ObjectContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
    {
        return BulkSaveChangesAsync(@this.GetOrCreateDbContext(), useEntityFrameworkPropagation, bulkOperationFactory, cancellationToken);
    }
#endregion

#region BulkDelete

    /// <summary>
    /// Method allowing to delete a list of entities to the database.
    /// </summary>
    public static Task BulkDeleteAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                          Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        // Delete, insert, merge, synchronize and update overloads follow the same forwarding
        // pattern, passing the factory and cancellation token through unchanged.
        return BulkDeleteAsync(@this.GetOrCreateDbContext(), entities, bulkOperationFactory);
    }

    /// <summary>
    /// Method allowing to delete a list of entities to the database.
    /// </summary>
    public static Task BulkDeleteAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                          Action<EntityBulkOperation<T>> bulkOperationFactory,
                                          CancellationToken cancellationToken) where T : class
    {
        return BulkDeleteAsync(@this.GetOrCreateDbContext(), entities, bulkOperationFactory, cancellationToken);
    }

    /// <summary>
    /// Method allowing to delete a list of entities to the database.
    /// </summary>
    public static Task BulkDeleteAsync<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        return BulkDeleteAsync(@this.GetOrCreateDbContext(), entities);
    }

    /// <summary>
    /// Method allowing to delete a list of entities to the database.
    /// </summary>
    public static Task BulkDeleteAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                          CancellationToken cancellationToken = default) where T : class
    {
        // The token defaults to none, so a call with only entities could match this overload or
        // the one above.
        return BulkDeleteAsync(@this.GetOrCreateDbContext(), entities, cancellationToken);
    }
#endregion

#region BulkInsert

    /// <summary>
    /// Method allowing to insert a list of entities to the database.
    /// </summary>
    public static void BulkInsert<T>(this ObjectContext @this, IEnumerable<T> entities,
                                     Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        BulkInsert(@this.GetOrCreateDbContext(), entities, bulkOperationFactory);
    }

    /// <summary>
    /// Method allowing to insert a list of entities to the database.
    /// </summary>
    public static void BulkInsert<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        BulkInsert(@this.GetOrCreateDbContext(), entities);
    }

    /// <summary>
    /// Method allowing to insert a list of entities to the database.
    /// </summary>
    public static Task BulkInsertAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                          Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return BulkInsertAsync(@this.GetOrCreateDbContext(), entities, bulkOperationFactory);
    }

    /// <summary>
    /// Method allowing to insert a list of entities to the database.
    /// </summary>
    public static Task BulkInsertAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                          Action<EntityBulkOperation<T>> bulkOperationFactory,
                                          CancellationToken cancellationToken) where T : class
    {
        return BulkInsertAsync(@this.GetOrCreateDbContext(), entities, bulkOperationFactory, cancellationToken);
    }

    /// <summary>
    /// Method allowing to insert a list of entities to the database.
    /// </summary>
    public static Task BulkInsertAsync<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        return BulkInsertAsync(@this.GetOrCreateDbContext(), entities);
    }

    /// <summary>
    /// Method allowing to insert a list of entities to the database.
    /// </summary>
    public static Task BulkInsertAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                          CancellationToken cancellationToken) where T : class
    {
        return BulkInsertAsync(@this.GetOrCreateDbContext(), entities, cancellationToken);
    }
#endregion

#region BulkMerge

    /// <summary>
    /// Method allowing to merge a list of entities to the database.
    /// </summary>
    public static void BulkMerge<T>(this ObjectContext @this, IEnumerable<T> entities,
                                    Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        BulkMerge(@this.GetOrCreateDbContext(), entities, bulkOperationFactory);
    }

    /// <summary>
    /// Method allowing to merge a list of entities to the database.
    /// </summary>
    public static void BulkMerge<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        BulkMerge(@this.GetOrCreateDbContext(), entities);
    }

    /// <summary>
    /// Method allowing to merge a list of entities to the database.
    /// </summary>
    public static Task BulkMergeAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                         Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return BulkMergeAsync(@this.GetOrCreateDbContext(), entities, bulkOperationFactory);
    }

    /// <summary>
    /// Method allowing to merge a list of entities to the database.
    /// </summary>
    public static Task BulkMergeAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                         Action<EntityBulkOperation<T>> bulkOperationFactory,
                                         CancellationToken cancellationToken) where T : class
    {
        return BulkMergeAsync(@this.GetOrCreateDbContext(), entities, bulkOperationFactory, cancellationToken);
    }

    /// <summary>
    /// Method allowing to merge a list of entities to the database.
    /// </summary>
    public static Task BulkMergeAsync<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        return BulkMergeAsync(@this.GetOrCreateDbContext(), entities);
    }

    /// <summary>
    /// Method allowing to merge a list of entities to the database.
    /// </summary>
    public static Task BulkMergeAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                         CancellationToken cancellationToken) where T : class
    {
        return BulkMergeAsync(@this.GetOrCreateDbContext(), entities, cancellationToken);
    }
#endregion

#region BulkSynchronize

    /// <summary>
    /// Method allowing to synchronize a list of entities to the database.
    /// </summary>
    public static void BulkSynchronize<T>(this ObjectContext @this, IEnumerable<T> entities,
                                          Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        BulkSynchronize(@this.GetOrCreateDbContext(), entities, bulkOperationFactory);
    }

    /// <summary>
    /// Method allowing to synchronize a list of entities to the database.
    /// </summary>
    public static void BulkSynchronize<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        BulkSynchronize(@this.GetOrCreateDbContext(), entities);
    }

    /// <summary>
    /// Method allowing to synchronize a list of entities to the database.
    /// </summary>
    public static Task BulkSynchronizeAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                               Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return BulkSynchronizeAsync(@this.GetOrCreateDbContext(), entities, bulkOperationFactory);
    }

    /// <summary>
    /// Method allowing to synchronize a list of entities to the database.
    /// </summary>
    public static Task BulkSynchronizeAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                               Action<EntityBulkOperation<T>> bulkOperationFactory,
                                               CancellationToken cancellationToken) where T : class
    {
        return BulkSynchronizeAsync(@this.GetOrCreateDbContext(), entities, bulkOperationFactory, cancellationToken);
    }

    /// <summary>
    /// Method allowing to synchronize a list of entities to the database.
    /// </summary>
    public static Task BulkSynchronizeAsync<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        return BulkSynchronizeAsync(@this.GetOrCreateDbContext(), entities);
    }

    /// <summary>
    /// Method allowing to synchronize a list of entities to the database.
    /// </summary>
    public static Task BulkSynchronizeAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                               CancellationToken cancellationToken) where T : class
    {
        return BulkSynchronizeAsync(@this.GetOrCreateDbContext(), entities, cancellationToken);
    }
#endregion

#region BulkUpdate

    /// <summary>
    /// Method allowing to update a list of entities to the database.
    /// </summary>
    public static void BulkUpdate<T>(this ObjectContext @this, IEnumerable<T> entities,
                                     Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        BulkUpdate(@this.GetOrCreateDbContext(), entities, bulkOperationFactory);
    }

    /// <summary>
    /// Method allowing to update a list of entities to the database.
    /// </summary>
    public static void BulkUpdate<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        BulkUpdate(@this.GetOrCreateDbContext(), entities);
    }

    /// <summary>
    /// Method allowing to update a list of entities to the database.
    /// </summary>
    public static Task BulkUpdateAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                          Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return BulkUpdateAsync(@this.GetOrCreateDbContext(), entities, bulkOperationFactory);
    }
    /// <summary>
    /// Method allowing to update a list of entities to the database.
    /// </summary>
    public static Task BulkUpdateAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                          Action<EntityBulkOperation<T>> bulkOperationFactory,
                                          CancellationToken cancellationToken) where T : class
    {
        return BulkUpdateAsync(@this.GetOrCreateDbContext(), entities, bulkOperationFactory, cancellationToken);
    }

    /// <summary>
    /// Method allowing to update a list of entities to the database.
    /// </summary>
    public static Task BulkUpdateAsync<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        return BulkUpdateAsync(@this.GetOrCreateDbContext(), entities);
    }

    /// <summary>
    /// Method allowing to update a list of entities to the database.
    /// </summary>
    public static Task BulkUpdateAsync<T>(this ObjectContext @this, IEnumerable<T> entities,
                                          CancellationToken cancellationToken) where T : class
    {
        return BulkUpdateAsync(@this.GetOrCreateDbContext(), entities, cancellationToken);
    }
#endregion
}
