/*
 * Extends Entity Framework contexts with bulk-operation entry points, connection helpers and cache
 * maintenance, all on one static partial class. The ObjectContext overloads each turn the context
 * into a DbContext with GetOrCreateDbContext and forward to the same-named DbContext overload.
 * Deferred work is kept per context through ContextActionRegistry: FutureAction appends delegates
 * and ExecuteFutureAction runs them in order, then empties the list. The connection helpers open
 * or close through the ObjectContext's connection when given the context's own DbConnection.
 * RefreshModel drops the cached model for a context's type and resets the shared mapping, schema
 * and delegate caches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Objects;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;
using System.Runtime.Caching;

/// <summary>
/// A class representing the DbContext extensions.
/// </summary>
public static partial class DbContextExtensions
{
    #region Helpers

    /// <summary>
    /// Replaces the unsupported columns with working columns of type object.
    /// </summary>
    /// <param name="sourceTable">The source table.</param>
    internal static void ReplaceUnsupportedColumns(DataTable sourceTable)
    {
        string columnName = null;
        DataColumn workingColumn = null;

        // Matches are gathered first because adding and removing columns while enumerating
        // sourceTable.Columns would change the collection during the foreach.
        List<DataColumn> unsupportedColumns = new List<DataColumn>();

        foreach (DataColumn column in sourceTable.Columns)
        {
            // Only the type's short Name is compared, so any type with one of these names matches,
            // whatever its namespace.
            if (column.DataType.Name == "DbGeometry" 
                || column.DataType.Name == "DbGeography" 
                || column.DataType.Name == "HierarchyId")
            {
                unsupportedColumns.Add(column);
            }
        }

        // When no column matches, the table is left untouched and the type-assembly check is
        // skipped.
        if (unsupportedColumns.Count > 0)
        {
            // The check runs before any column is changed, so on failure the table keeps its
            // original shape.
            if (!EntityFrameworkManager.IsSqlTypeLoaded)
            {
                throw new Exception("SqlTypeAssembly could not be resolved. Please report us error to help us to fix this issue (support@bulkvendor.example).");
            }

            foreach (DataColumn unsupportedColumn in unsupportedColumns)
            {
                // The prefixed name keeps the new column from clashing with the one it copies,
                // since column names in a DataTable must be unique while both exist.
                columnName = "DRALAVELWorking_" + unsupportedColumn.ColumnName;
                // Add appends, so the replacement ends up last. For columns Id, Shape (DbGeometry)
                // and Name, the result is Id, Name, Shape, with Shape now typed object.
                workingColumn = sourceTable.Columns.Add(columnName, typeof(object));

                foreach (DataRow row in sourceTable.Rows)
                {
                    // Each row's value, DBNull included, is carried over into the working column.
                    row[workingColumn] = row[unsupportedColumn];
                }

                // The original column must be removed before the rename below, or the rename would
                // collide with the old name.
                sourceTable.Columns.Remove(unsupportedColumn);
                workingColumn.ColumnName = unsupportedColumn.ColumnName;
            }
        }
    }

    #endregion
    
    public static ObjectContext GetContext<TEntity>(this IQueryable<TEntity> query) where TEntity : class
    {
        // An ObjectQuery already carries its context, so the reflection path runs only for other
        // query types.
        var objectQuery = query as ObjectQuery<TEntity>;

        if (objectQuery == null)
        {
            // Any query that is neither an ObjectQuery nor a DbQuery, such as a LINQ-to-Objects
            // query, ends here with an exception.
            var dbQuery = query as DbQuery<TEntity>;

            if (dbQuery == null)
            {
                throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");
            }

            // The DbQuery's inner query is reached by reflection, with non-public members
            // included, because it is not exposed through a public API.
            var internalQueryProperty = dbQuery.GetType().GetProperty("InternalQuery", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (internalQueryProperty == null)
            {
                throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");
            }

            var internalQuery = internalQueryProperty.GetValue(dbQuery, null);

            // The property is looked up on the runtime type of the inner query, and its value must
            // be an ObjectQuery of the same TEntity.
            var objectQueryProperty = internalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (objectQueryProperty == null)
            {
                throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");
            }

            // The "as" cast yields null for an ObjectQuery of another element type, which the
            // check below reports with the same message as the other failures.
            objectQuery = objectQueryProperty.GetValue(internalQuery, null) as ObjectQuery<TEntity>;

            if (objectQuery == null)
            {
                throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");
            }
        }

        return objectQuery.Context;
    }

    internal static bool GetDbContext(this ObjectContext @this, out DbContext dbContext)
    {
        dbContext = null;
        return false;
    }

    /// <summary>
    /// Execute all queued action futures
    /// </summary>
    /// <typeparam name="T">Type of DbContext</typeparam>
    /// <param name="this">The DbContext whose queued actions are executed</param>
    public static void ExecuteFutureAction<T>(this T @this) where T : DbContext
    {
        // Actions are kept per context instance, so each context runs only what was queued for it.
        var actions = ContextActionRegistry.GetContextActions(@this);

        if (actions.Count > 0)
        {
            foreach (var action in actions)
            {
                // Actions run in the order FutureAction added them. If one throws, the rest are
                // skipped and the Clear below is not reached, so the list stays queued.
                action(@this);
            }
        }

        // Clearing after the run makes each queued action execute at most once.
        actions.Clear();
    }

    /// <summary>
    /// Enqueues an Action to the DbContext without performing it immediately. Actions can be executed deliberately using ExecuteFutureAction.
    /// </summary>
    /// <typeparam name="T">Type of DbContext</typeparam>
    /// <param name="this">The <see cref="DbContext"/> to queue the action.</param>
    /// <param name="action"><see cref="System.Action"/> to queue.</param>
    /// <remarks>Each Action is invoked and thrown away. DbContext must be used within Action, not outside.</remarks>
    public static void FutureAction<T>(this T @this, Action<T> action) where T : DbContext
    {
        // The typed action is wrapped in a delegate over the base context type so it can share one
        // registry list, and it is cast back to T when run.
        ContextActionRegistry.GetContextActions(@this).Add(d => action((T)d));
    }

    public static void BulkDelete<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        // This and each ObjectContext overload below pass the DbContext that GetOrCreateDbContext
        // returns, along with their other arguments unchanged, to the matching DbContext overload.
        BulkDelete<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory);
    }

    public static void BulkDelete<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        BulkDelete<T>(GetOrCreateDbContext(@this), entities);
    }

    public static Task BulkDeleteAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return BulkDeleteAsync<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory);
    }

    public static Task BulkDeleteAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        return BulkDeleteAsync<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory, cancellationToken);
    }

    public static Task BulkDeleteAsync<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        return BulkDeleteAsync<T>(GetOrCreateDbContext(@this), entities);
    }

    /// <summary>
    /// A call with only a context and entities binds to the overload above, because C# prefers the
    /// candidate that needs no optional argument filled in.
    /// </summary>
    public static Task BulkDeleteAsync<T>(this ObjectContext @this, IEnumerable<T> entities, CancellationToken cancellationToken = default(CancellationToken)) where T : class
    {
        return BulkDeleteAsync<T>(GetOrCreateDbContext(@this), entities, cancellationToken);
    }

    public static void BulkInsert<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        BulkInsert<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory);
    }

    public static void BulkInsert<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        BulkInsert<T>(GetOrCreateDbContext(@this), entities);
    }

    public static Task BulkInsertAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return BulkInsertAsync<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory);
    }

    public static Task BulkInsertAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        return BulkInsertAsync<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory, cancellationToken);
    }

    public static Task BulkInsertAsync<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        return BulkInsertAsync<T>(GetOrCreateDbContext(@this), entities);
    }

    public static Task BulkInsertAsync<T>(this ObjectContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class
    {
        return BulkInsertAsync<T>(GetOrCreateDbContext(@this), entities, cancellationToken);
    }

    public static void BulkMerge<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        BulkMerge<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory);
    }

    public static void BulkMerge<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        BulkMerge<T>(GetOrCreateDbContext(@this), entities);
    }

    public static Task BulkMergeAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return BulkMergeAsync<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory);
    }

    public static Task BulkMergeAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        return BulkMergeAsync<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory, cancellationToken);
    }

    public static Task BulkMergeAsync<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        return BulkMergeAsync<T>(GetOrCreateDbContext(@this), entities);
    }

    public static Task BulkMergeAsync<T>(this ObjectContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class
    {
        return BulkMergeAsync<T>(GetOrCreateDbContext(@this), entities, cancellationToken);
    }

    public static void BulkSaveChanges(this ObjectContext @this)
    {
        BulkSaveChanges(GetOrCreateDbContext(@this));
    }

    public static void BulkSaveChanges(this ObjectContext @this, bool useEntityFrameworkPropagation)
    {
        BulkSaveChanges(GetOrCreateDbContext(@this), useEntityFrameworkPropagation);
    }

    public static void BulkSaveChanges(this ObjectContext @this, Action<BulkOperation> bulkOperationFactory)
    {
        BulkSaveChanges(GetOrCreateDbContext(@this), bulkOperationFactory);
    }

    public static void BulkSaveChanges(this ObjectContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory)
    {
        BulkSaveChanges(GetOrCreateDbContext(@this), useEntityFrameworkPropagation, bulkOperationFactory);
    }

    public static Task BulkSaveChangesAsync(this ObjectContext @this)
    {
        return BulkSaveChangesAsync(GetOrCreateDbContext(@this));
    }

    public static Task BulkSaveChangesAsync(this ObjectContext @this, CancellationToken cancellationToken)
    {
        return BulkSaveChangesAsync(GetOrCreateDbContext(@this), cancellationToken);
    }

    public static Task BulkSaveChangesAsync(this ObjectContext @this, bool useEntityFrameworkPropagation)
    {
        return BulkSaveChangesAsync(GetOrCreateDbContext(@this), useEntityFrameworkPropagation);
    }

    public static Task BulkSaveChangesAsync(this ObjectContext @this, bool useEntityFrameworkPropagation, CancellationToken cancellationToken)
    {
        return BulkSaveChangesAsync(GetOrCreateDbContext(@this), useEntityFrameworkPropagation, cancellationToken);
    }

    public static Task BulkSaveChangesAsync(this ObjectContext @this, Action<BulkOperation> bulkOperationFactory)
    {
        return BulkSaveChangesAsync(GetOrCreateDbContext(@this), bulkOperationFactory);
    }

    public static Task BulkSaveChangesAsync(this ObjectContext @this, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
    {
        return BulkSaveChangesAsync(GetOrCreateDbContext(@this), bulkOperationFactory, cancellationToken);
    }

    public static Task BulkSaveChangesAsync(this ObjectContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory)
    {
        return BulkSaveChangesAsync(GetOrCreateDbContext(@this), useEntityFrameworkPropagation, bulkOperationFactory);
    }

    public static Task BulkSaveChangesAsync(this ObjectContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
    {
        return BulkSaveChangesAsync(GetOrCreateDbContext(@this), useEntityFrameworkPropagation, bulkOperationFactory, cancellationToken);
    }

    public static void BulkSynchronize<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        BulkSynchronize<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory);
    }

    public static void BulkSynchronize<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        BulkSynchronize<T>(GetOrCreateDbContext(@this), entities);
    }

    public static Task BulkSynchronizeAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return BulkSynchronizeAsync<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory);
    }

    public static Task BulkSynchronizeAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        return BulkSynchronizeAsync<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory, cancellationToken);
    }

    public static Task BulkSynchronizeAsync<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        return BulkSynchronizeAsync<T>(GetOrCreateDbContext(@this), entities);
    }

    public static Task BulkSynchronizeAsync<T>(this ObjectContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class
    {
        return BulkSynchronizeAsync<T>(GetOrCreateDbContext(@this), entities, cancellationToken);
    }

    public static void BulkUpdate<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        BulkUpdate<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory);
    }

    public static void BulkUpdate<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        BulkUpdate<T>(GetOrCreateDbContext(@this), entities);
    }

    public static Task BulkUpdateAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return BulkUpdateAsync<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory);
    }

    public static Task BulkUpdateAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        return BulkUpdateAsync<T>(GetOrCreateDbContext(@this), entities, bulkOperationFactory, cancellationToken);
    }

    public static Task BulkUpdateAsync<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        return BulkUpdateAsync<T>(GetOrCreateDbContext(@this), entities);
    }

    public static Task BulkUpdateAsync<T>(this ObjectContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class
    {
        return BulkUpdateAsync<T>(GetOrCreateDbContext(@this), entities, cancellationToken);
    }

    /// <summary>
    /// Closes the connection, through the object context when it is the context's own connection.
    /// </summary>
    internal static void CloseContextConnection(this DbConnection @this, DbContext context)
    {
        // Reference equality decides whether this is the context's own connection; any other
        // connection, or a null context, is closed directly.
        if (context != null && @this == context.Database.Connection)
        {
            // When the ObjectContext's connection is already closed, control falls through and
            // closes the given connection itself.
            if (GetObjectContext(context).Connection.State != ConnectionState.Closed)
            {
                GetObjectContext(context).Connection.Close();
                return;
            }
        }

        @this.Close();
    }

    /// <summary>
    /// Opens the connection, through the object context when it is the context's own connection.
    /// </summary>
    internal static void OpenContextConnection(this DbConnection @this, DbContext context)
    {
        try
        {
            // Opening through the ObjectContext's connection lets the context see the connection
            // as open, not just the raw DbConnection.
            if (context != null && @this == context.Database.Connection)
            {
                if (GetObjectContext(context).Connection.State != ConnectionState.Open)
                {
                    GetObjectContext(context).Connection.Open();
                    return;
                }
            }

            // This is reached for foreign connections and also when the ObjectContext's connection
            // already reports Open.
            @this.Open();
        }
        catch (Exception ex)
        {
            // Translation happens only when the inner exception's message is exactly this text,
            // line break included. Any other failure is rethrown below.
            if (ex.InnerException != null && ex.InnerException.Message == "Cannot access a disposed object.\r\nObject name: 'Transaction'.")
            {
                throw new InvalidOperationException("The transaction associated with the current connection has completed but has not been disposed.  The transaction must be disposed before the connection can be used to execute SQL statements.", ex);
            }

            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Opens the connection asynchronously, through the object context when it is the context's own connection.
    /// </summary>
    internal static Task OpenContextConnectionAsync(this DbConnection @this, DbContext context, CancellationToken cancellationToken = default(CancellationToken))
    {
        try
        {
            // The same routing as OpenContextConnection, but the task is returned without being
            // awaited.
            if (context != null && @this == context.Database.Connection)
            {
                if (GetObjectContext(context).Connection.State != ConnectionState.Open)
                {
                    return GetObjectContext(context).Connection.OpenAsync(cancellationToken);
                }
            }

            // Only exceptions thrown before a task is returned reach the catch below. Failures
            // raised inside the task go to whoever awaits it.
            return @this.OpenAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            if (ex.InnerException != null && ex.InnerException.Message == "Cannot access a disposed object.\r\nObject name: 'Transaction'.")
            {
                throw new InvalidOperationException("The transaction associated with the current connection has completed but has not been disposed.  The transaction must be disposed before the connection can be used to execute SQL statements.", ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Uses the database log of the context, if any, as the log writer of the bulk operation.
    /// </summary>
    internal static void AttachDatabaseLog(this BulkOperation @this, DbContext context)
    {
        try
        {
            // A missing operation or context leaves LogWriter as it was.
            if (@this == null || context == null)
            {
                return;
            }

            Database database = context.Database;
            // The Log property is read by reflection, so a Database type without it just leaves
            // the operation's log writer unchanged.
            PropertyInfo logProperty = database.GetType().GetProperty("Log");

            if (logProperty != null)
            {
                // A context with no log attached gives null here, which sets LogWriter to null.
                // Any exception in this block, such as a failed cast, is swallowed.
                var log = (Action<string>)logProperty.GetValue(database, null);
                @this.LogWriter = log;
            }
        }
        catch
        {
        }
    }

    internal static EntityBulkOperation<T> CreateEntityBulkOperation<T>(this DbContext context) where T : class
    {
        return new EntityBulkOperation<T>(context);
    }

    internal static EntityBulkOperation<T> CreateEntityBulkOperation<T>(this DbContext context, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return new EntityBulkOperation<T>(context, bulkOperationFactory);
    }

    internal static EntityBulkOperation<T> CreateEntityBulkOperation<T>(this DbContext context, IEnumerable<T> entities) where T : class
    {
        return new EntityBulkOperation<T>(context, entities);
    }

    internal static EntityBulkOperation<T> CreateEntityBulkOperation<T>(this DbContext context, Action<BulkOperation<T>> bulkOperationFactory, IEnumerable<T> entities) where T : class
    {
        // The delegate cast is an explicit conversion checked at run time, so its success depends
        // on the argument's runtime delegate type.
        return new EntityBulkOperation<T>(context, (Action<EntityBulkOperation<T>>)bulkOperationFactory, entities);
    }

    /// <summary>
    /// Gets the type name that identifies the model of the context.
    /// </summary>
    internal static string GetContextTypeKey(this DbContext context)
    {
        // A derived context type already identifies its model, so it is used as is.
        Type contextType = context.GetType();

        // A plain DbContext gives no model identity by its type, so the wrapped ObjectContext's
        // type is tried instead. For a plain DbContext over a subclass MyObjectContext, the key
        // becomes MyObjectContext's name.
        if (contextType == typeof(DbContext))
        {
            ObjectContext objectContext = GetObjectContext(context);

            // When both are the base types, the key stays DbContext's own type name.
            if (objectContext.GetType() != typeof(ObjectContext))
            {
                contextType = objectContext.GetType();
            }
        }

        // AssemblyQualifiedName can be null for some types, so the full name is the fallback.
        return string.IsNullOrEmpty(contextType.AssemblyQualifiedName) ? contextType.FullName : contextType.AssemblyQualifiedName;
    }

    /// <summary>
    /// Removes the cached model of the context and clears the cached mappings and schema information.
    /// </summary>
    /// <param name="this">The DbContext whose model is refreshed.</param>
    public static void RefreshModel(this DbContext @this)
    {
        // The cache is shared through EntityFrameworkManager, so removal affects every context of
        // the same type, not just this instance.
        ObjectCache cache = EntityFrameworkManager.Cache;

        string contextKey = GetContextTypeKey(@this);
        // The key is the fixed prefix plus GetContextTypeKey's result, so both must match the form
        // used when the model was stored for the entry to be found.
        string cacheKey = "Z.EntityFramework.Extensions.GetModel;" + contextKey;

        // A missing entry is normal, for example when the model was never built or was already
        // refreshed, and is skipped.
        if (cache.Contains(cacheKey, null))
        {
            cache.Remove(cacheKey, null);
        }

        // The mapping cache is replaced, not cleared, so code still holding the old dictionary
        // keeps its entries while new lookups start empty.
        ColumnMappingReader.ColumnMappingsCache = new ConcurrentDictionary<string, List<SqlBulkCopyColumnMapping>>();
        // Unlike the model entry above, these resets are not tied to the given context and clear
        // data for all contexts.
        InformationSchemaManager.ClearInformationSchemaTable();
        DelegateCache2.ClearCaches();
    }
}
