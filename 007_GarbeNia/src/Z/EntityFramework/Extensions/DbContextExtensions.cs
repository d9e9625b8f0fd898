using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;

namespace Z.EntityFramework.Extensions;

/// <summary>Extension methods for <see cref="DbContext"/>.</summary>
public static partial class DbContextExtensions
{
    #region Private Methods

    /// <summary>
    /// Runs the validation steps the standard save performs on pending changes without writing
    /// anything: pull modified entries, pull unchanged entries, check constraints, then check that
    /// referential-integrity keys form no cycle. Everything is reached by reflection into Entity
    /// Framework internals, so a renamed member makes a lookup return null and the call fail with a
    /// NullReferenceException.
    /// </summary>
    internal static void SaveChangesWithValidation(DbContext context)
    {
        var objectContext = ((IObjectContextAdapter)context).ObjectContext;

        // The internal adapter has no public accessor; reading it by field name ties this method
        // to the private layout of ObjectContext.
        var entityAdapter = objectContext.GetType().GetField("_adapter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(objectContext);

        // The update translator reads its connection from the adapter, so the context's entity
        // connection is assigned before the translator is built.
        objectContext.GetType().Assembly.GetType("System.Data.Entity.Core.EntityClient.Internal.IEntityAdapter").GetProperty("Connection").SetValue(entityAdapter, context.Database.GetEntityConnection(), null);

        // A fresh translator is created for each call, so no state carries over between
        // validations.
        var updateTranslator = Activator.CreateInstance(objectContext.GetType().Assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateTranslator"), new object[] { entityAdapter });

        var method = updateTranslator.GetType().GetMethod("PullModifiedEntriesFromStateManager", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

        try
        {
            // Modified entries must be pulled before unchanged ones and before validation, because
            // the later steps work on what the translator has collected.
            method.Invoke(updateTranslator, null);
        }
        catch (Exception ex)
        {
            // Avoid wrap exception if not from Update
            if (ex.InnerException is UpdateException)
            {
                // An UpdateException from the reflected call is routed through the DbContext's own
                // WrapUpdateException, so callers get the same exception type the standard save
                // throws.
                object iObjectContextFactory = typeof(DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
                MethodInfo updateException = iObjectContextFactory.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)updateException.Invoke(iObjectContextFactory, [ex.InnerException]);
            }

            // Any other failure is rethrown unwrapped so callers see the real error instead of the
            // TargetInvocationException that reflection adds; this also resets its stack trace.
            throw ex.InnerException;
        }

        // Unchanged entries are pulled as well, since constraint and key checks can involve
        // entities that were not edited.
        method = updateTranslator.GetType().GetMethod("PullUnchangedEntriesFromStateManager", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        method.Invoke(updateTranslator, null);

        // Constraint validation runs after both pulls so it sees the full set of collected
        // entries; its failures get the same wrapping as the pull step.
        var constraintValidator = updateTranslator.GetType().GetField("_constraintValidator", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(updateTranslator);
        var vMethod = constraintValidator.GetType().GetMethod("ValidateConstraints", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        try
        {
            vMethod.Invoke(constraintValidator, null);
        }
        catch (Exception ex)
        {
            // Avoid wrap exception if not from Update
            if (ex.InnerException is UpdateException)
            {
                object iObjectContextFactory = typeof(DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
                MethodInfo updateException = iObjectContextFactory.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)updateException.Invoke(iObjectContextFactory, [ex.InnerException]);
            }

            throw ex.InnerException;
        }

        var keyManager = updateTranslator.GetType().GetProperty("KeyManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(updateTranslator, null);
        // The empty type array picks the parameterless overload, so the lookup does not become
        // ambiguous if other overloads exist.
        var gMethod = keyManager.GetType().GetMethod("ValidateReferentialIntegrityGraphAcyclic", BindingFlags.NonPublic | BindingFlags.Instance, null, [], null);
        try
        {
            // Cycle detection comes last and relies on the key manager that the earlier pulls
            // filled.
            gMethod.Invoke(keyManager, null);
        }
        catch (Exception ex)
        {
            // Avoid wrap exception if not from Update
            if (ex.InnerException is UpdateException)
            {
                object iObjectContextFactory = typeof(DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
                MethodInfo updateException = iObjectContextFactory.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)updateException.Invoke(iObjectContextFactory, [ex.InnerException]);
            }

            throw ex.InnerException;
        }
    }

    #endregion

    #region BulkInsert

    /// <summary>Bulk Save Changes for a context.</summary>
    /// <param name="this">The context to bulk save changes to.</param>
    public static async Task BulkSaveChangesAsync(this DbContext @this)
    {
        // The synchronous bulk save runs on a task-pool thread. ConfigureAwait(false) keeps the
        // continuation off the caller's synchronization context, so blocking on the returned task
        // does not deadlock.
        await Task.Factory.StartNew(() => global::DbContextExtensions.BulkSaveChanges(@this)).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>Bulk Save Changes for a context.</summary>
    /// <param name="this">The context to bulk save changes to.</param>
    /// <param name="cancellationToken">The cancellation operation token.</param>
    public static async Task BulkSaveChangesAsync(this DbContext @this, CancellationToken cancellationToken)
    {
        // The token is checked only before the task starts. After BulkSaveChanges begins,
        // cancelling does not stop it, because the token is never passed into the save.
        await Task.Factory.StartNew(() => global::DbContextExtensions.BulkSaveChanges(@this), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>Bulk Save Changes for a context.</summary>
    /// <param name="this">The context to bulk save changes to.</param>
    /// <param name="useEntityFrameworkPropagation">Determines if the foreign key values are correctly updated for inserted and updated entities.</param>
    public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation)
    {
        // Propagation is passed through unchanged; with true, foreign key values on inserted and
        // updated entities are refreshed from the generated keys.
        await Task.Factory.StartNew(() => global::DbContextExtensions.BulkSaveChanges(@this, useEntityFrameworkPropagation)).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>Bulk Save Changes for a context.</summary>
    /// <param name="this">The context to bulk save changes to.</param>
    /// <param name="useEntityFrameworkPropagation">Determines if the foreign key values are correctly updated for inserted and updated entities.</param>
    /// <param name="cancellationToken">The cancellation operation token.</param>
    public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation, CancellationToken cancellationToken)
    {
        // As with the other overloads, cancellation only prevents a save that has not started yet.
        await Task.Factory.StartNew(() => global::DbContextExtensions.BulkSaveChanges(@this, useEntityFrameworkPropagation), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>Bulk Save Changes for a context.</summary>
    /// <param name="this">The context to bulk save changes to.</param>
    /// <param name="bulkOperationFactory">The bulk insert operation factory action.</param>
    public static async Task BulkSaveChangesAsync(this DbContext @this, Action<BulkOperation> bulkOperationFactory)
    {
        // The factory configures the bulk operation and runs on the worker thread, so it must not
        // depend on the caller's thread or context.
        await Task.Factory.StartNew(() => global::DbContextExtensions.BulkSaveChanges(@this, bulkOperationFactory)).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>Bulk Save Changes for a context.</summary>
    /// <param name="this">The context to bulk save changes to.</param>
    /// <param name="bulkOperationFactory">The bulk insert operation factory action.</param>
    /// <param name="cancellationToken">The cancellation operation token.</param>
    public static async Task BulkSaveChangesAsync(this DbContext @this, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
    {
        // Cancellation only stops a save that has not started yet; the factory still runs on the
        // worker thread.
        await Task.Factory.StartNew(() => global::DbContextExtensions.BulkSaveChanges(@this, bulkOperationFactory), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>Bulk Save Changes for a context.</summary>
    /// <param name="this">The context to bulk save changes to.</param>
    /// <param name="useEntityFrameworkPropagation">Determines if the foreign key values are correctly updated for inserted and updated entities.</param>
    /// <param name="bulkOperationFactory">The bulk insert operation factory action.</param>
    public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory)
    {
        // Propagation and the factory are both forwarded; the factory runs on the worker thread.
        await Task.Factory.StartNew(() => global::DbContextExtensions.BulkSaveChanges(@this, useEntityFrameworkPropagation, bulkOperationFactory)).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>Bulk Save Changes for a context.</summary>
    /// <param name="this">The context to bulk save changes to.</param>
    /// <param name="useEntityFrameworkPropagation">Determines if the foreign key values are correctly updated for inserted and updated entities.</param>
    /// <param name="bulkOperationFactory">The bulk insert operation factory action.</param>
    /// <param name="cancellationToken">The cancellation operation token.</param>
    public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
    {
        // The token only stops a save that has not started; propagation and the factory are
        // forwarded unchanged.
        await Task.Factory.StartNew(() => global::DbContextExtensions.BulkSaveChanges(@this, useEntityFrameworkPropagation, bulkOperationFactory), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>Bulk Save Changes for a context.</summary>
    /// <param name="this">The context to bulk save changes to.</param>
    /// <param name="options">The bulk insert options directly passed to shortcut methods (DbContext, IncludeOptimize).</param>
    public static async Task BulkSaveChangesAsync(this DbContext @this, BulkOperationOptions options)
    {
        // The options are passed through untouched and read on the worker thread, so they should
        // not be changed until the task completes.
        await Task.Factory.StartNew(() => global::DbContextExtensions.BulkSaveChanges(@this, options)).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>Bulk Save Changes for a context.</summary>
    /// <param name="this">The context to bulk save changes to.</param>
    /// <param name="options">The bulk insert options directly passed to shortcut methods (DbContext, IncludeOptimize).</param>
    /// <param name="cancellationToken">The cancellation operation token.</param>
    public static async Task BulkSaveChangesAsync(this DbContext @this, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        // Cancelling after the save has started has no effect; the options are read on the worker
        // thread.
        await Task.Factory.StartNew(() => global::DbContextExtensions.BulkSaveChanges(@this, options), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>Bulk Save Changes for a context.</summary>
    /// <param name="this">The context to bulk save changes to.</param>
    /// <param name="useEntityFrameworkPropagation">Determines if the foreign key values are correctly updated for inserted and updated entities.</param>
    /// <param name="options">The bulk insert options directly passed to shortcut methods (DbContext, IncludeOptimize).</param>
    public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation, BulkOperationOptions options)
    {
        // Propagation and options are forwarded to the synchronous overload on the worker thread.
        await Task.Factory.StartNew(() => global::DbContextExtensions.BulkSaveChanges(@this, useEntityFrameworkPropagation, options)).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>Bulk Save Changes for a context.</summary>
    /// <param name="this">The context to bulk save changes to.</param>
    /// <param name="useEntityFrameworkPropagation">Determines if the foreign key values are correctly updated for inserted and updated entities.</param>
    /// <param name="options">The bulk insert options directly passed to shortcut methods (DbContext, IncludeOptimize).</param>
    /// <param name="cancellationToken">The cancellation operation token.</param>
    public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        // The token only prevents a save that has not started; propagation and options are
        // forwarded unchanged.
        await Task.Factory.StartNew(() => global::DbContextExtensions.BulkSaveChanges(@this, useEntityFrameworkPropagation, options), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    #endregion BulkInsert

    #region Database

    /// <summary>Gets actions that can be performed on the database as a MySQL database.</summary>
    /// <param name="this">The context.</param>
    /// <returns>The database of the context.</returns>
    public static MySqlDatabase MySqlDatabase(this DbContext @this)
    {
        // A new wrapper is built on every call and holds the context; nothing is cached between
        // calls.
        return new MySqlDatabase(@this);
    }

    /// <summary>Gets actions that can be performed on the database as an Oracle (Devart) database.</summary>
    /// <param name="this">The context.</param>
    /// <returns>The database of the context.</returns>
    public static OracleDevArtDatabase OracleDevArtDatabase(this DbContext @this)
    {
        // As with the other provider helpers, a new wrapper is created per call around the same
        // context.
        return new OracleDevArtDatabase(@this);
    }

    /// <summary>Gets actions that can be performed on the database as a SqlCE, for use with extension methods when an explicit provider is required.</summary>
    /// <param name="this">The context.</param>
    /// <returns>The database of the context.</returns>
    public static SqlCeDatabase SqlCeDatabase(this DbContext @this)
    {
        // Returns a new SQL CE wrapper for callers that must name the provider explicitly instead
        // of relying on detection.
        return new SqlCeDatabase(@this);
    }

    /// <summary>Gets actions that can be performed on the database as a SQL Server database, for use with extension methods when an explicit provider is required.</summary>
    /// <param name="this">The context.</param>
    /// <returns>The database of the context.</returns>
    public static SqlDatabase SqlDatabase(this DbContext @this)
    {
        // Returns a new SQL Server wrapper for callers that must name the provider explicitly
        // instead of relying on detection.
        return new SqlDatabase(@this);
    }

    /// <summary>Gets actions that can be performed on the database as a SQLite database.</summary>
    /// <param name="this">The context.</param>
    /// <returns>The database of the context.</returns>
    public static SQLiteDatabase SQLiteDatabase(this DbContext @this)
    {
        // A new SQLite wrapper is created per call around the same context.
        return new SQLiteDatabase(@this);
    }

    #endregion

    #region InsertFromQuery

    /// <summary>
    /// Insert into the table of the query entity, the values from the query.
    /// </summary>
    /// <param name="query">The query method is performed on.</param>
    /// <param name="selectExpression">The query selector generating the column values.</param>
    /// <returns>The number of affected rows.</returns>
    public static int InsertFromQuery<TEntity>(this IQueryable<TEntity> query,
        Expression<Func<TEntity, object?>> selectExpression) where TEntity : class
    {
        // Every overload forwards to one core overload taking database, schema, table name, table
        // type and selector in that order; null means "not given", so the entity's own table is
        // targeted here.
        return global::DbContextExtensions.InsertFromQuery(query, null, null, null, null, selectExpression);
    }

    /// <summary>
    /// Insert into the table of the query entity, the values from the query.
    /// </summary>
    /// <param name="query">The query method is performed on.</param>
    /// <param name="tableName">The table name where data will be inserted.</param>
    /// <param name="selectExpression">The query selector generating the column values.</param>
    /// <returns>The number of affected rows.</returns>
    public static int InsertFromQuery<TEntity>(this IQueryable<TEntity> query, string? tableName,
        Expression<Func<TEntity, object?>> selectExpression) where TEntity : class
    {
        // Only the table name is given; database, schema and table type are passed as null.
        return global::DbContextExtensions.InsertFromQuery(query, null, null, tableName, null, selectExpression);
    }

    /// <summary>
    /// Insert into the table of the query entity, the values from the query.
    /// </summary>
    /// <param name="query">The query method is performed on.</param>
    /// <param name="tableType">The table name where data will be inserted given by the type.</param>
    /// <param name="selectExpression">The query selector generating the column values.</param>
    /// <returns>The number of affected rows.</returns>
    public static int InsertFromQuery<TEntity>(this IQueryable<TEntity> query, Type? tableType,
        Expression<Func<TEntity, object?>> selectExpression) where TEntity : class
    {
        // The target table comes from the given type; the table name stays null so the two never
        // compete.
        return global::DbContextExtensions.InsertFromQuery(query, null, null, null, tableType, selectExpression);
    }

    /// <summary>
    /// Insert into the table of the query entity, the values from the query.
    /// </summary>
    /// <param name="query">The query method is performed on.</param>
    /// <param name="schemaName">The schema name of the table. (Example: [dbo] or [asia])</param>
    /// <param name="tableName">The table name where data will be inserted.</param>
    /// <param name="selectExpression">The query selector generating the column values.</param>
    /// <returns>The number of affected rows.</returns>
    public static int InsertFromQuery<TEntity>(this IQueryable<TEntity> query, string? schemaName, string? tableName,
        Expression<Func<TEntity, object?>> selectExpression) where TEntity : class
    {
        // The schema and table name are given; the database and table type stay null.
        return global::DbContextExtensions.InsertFromQuery(query, null, schemaName, tableName, null, selectExpression);
    }

    /// <summary>
    /// Insert into the table of the query entity, the values from the query.
    /// </summary>
    /// <param name="query">The query method is performed on.</param>
    /// <param name="schemaName">The schema name of the table. (Example: [dbo] or [asia])</param>
    /// <param name="tableType">The table name where data will be inserted given by the type.</param>
    /// <param name="selectExpression">The query selector generating the column values.</param>
    /// <returns>The number of affected rows.</returns>
    public static int InsertFromQuery<TEntity>(this IQueryable<TEntity> query, string? schemaName, Type? tableType,
        Expression<Func<TEntity, object?>> selectExpression) where TEntity : class
    {
        // The schema and table type are given; the table name stays null so the type decides the
        // table.
        return global::DbContextExtensions.InsertFromQuery(query, null, schemaName, null, tableType, selectExpression);
    }

    /// <summary>
    /// Insert into the table of the query entity, the values from the query.
    /// </summary>
    /// <param name="query">The query method is performed on.</param>
    /// <param name="databaseName">The database name of the table.</param>
    /// <param name="schemaName">The schema name of the table. (Example: [dbo] or [asia])</param>
    /// <param name="tableName">The table name where data will be inserted.</param>
    /// <param name="selectExpression">The query selector generating the column values.</param>
    /// <returns>The number of affected rows.</returns>
    public static int InsertFromQuery<TEntity>(this IQueryable<TEntity> query, string? databaseName, string? schemaName,
        string? tableName, Expression<Func<TEntity, object?>> selectExpression) where TEntity : class
    {
        // A fully qualified target without a table type. Argument order matters: because several
        // parameters are strings, swapping schema and table name still compiles.
        return global::DbContextExtensions.InsertFromQuery(query, databaseName, schemaName, tableName, null, selectExpression);
    }

    #endregion InsertFromQuery
}
