using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;
using GarbeNia;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data;
using System.Linq.Expressions;
using System.Dynamic;
using System;
using System.Linq;
using System.Text.RegularExpressions;
public static partial class DbContextExtensions
{
    /// <summary>
    /// Update the query using the IN PLACE method for better performance.
    /// </summary>
    /// <typeparam name="TEntity">The entity type of the IQueryable</typeparam>
    /// <param name="query">The IQueryable to process.</param>
    /// <param name="expandoObject">The anonymous object used to define the update columns.</param>
    /// <param name="bulkOperationFactory">The optional configuration for bulk operation.</param>
    /// <returns>The number of affected rows.</returns>
    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        return await query.UpdateFromQueryAsync(expandoObject, bulkOperationFactory, CancellationToken.None);
    }
    /// <summary>
    /// Update the query using the IN PLACE method for better performance.
    /// </summary>
    /// <typeparam name="TEntity">The entity type of the IQueryable</typeparam>
    /// <param name="query">The IQueryable to process.</param>
    /// <param name="expandoObject">The anonymous object used to define the update columns.</param>
    /// <param name="bulkOperationFactory">The optional configuration for bulk operation.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>The number of affected rows.</returns>
    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, ExpandoObject expandoObject, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
    {
        // The ExpandoObject is turned into a typed member-init expression, so dynamic updates go
        // down the same SQL-rewriting path as expression-based updates. Member names that do not
        // match the entity fail in the parser, not in the database.
        var parser = new ExpandoObjectParser(expandoObject);
        var updateExpression = parser.ToEntityExpression<TEntity>();
        return await query.UpdateFromQueryAsync(updateExpression, bulkOperationFactory, cancellationToken);
    }
    /// <summary>
    /// Update the query using the IN PLACE method for better performance.
    /// </summary>
    /// <typeparam name="TEntity">The entity type of the IQueryable</typeparam>
    /// <param name="query">The IQueryable to process.</param>
    /// <param name="dictionary">The dictionary used to define the update columns.</param>
    /// <returns>The number of affected rows.</returns>
    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object> dictionary) where TEntity : class
    {
        return await query.UpdateFromQueryAsync(dictionary, CancellationToken.None);
    }
    /// <summary>
    /// Update the query using the IN PLACE method for better performance.
    /// </summary>
    /// <typeparam name="TEntity">The entity type of the IQueryable</typeparam>
    /// <param name="query">The IQueryable to process.</param>
    /// <param name="dictionary">The dictionary used to define the update columns.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>The number of affected rows.</returns>
    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object> dictionary, CancellationToken cancellationToken) where TEntity : class
    {
        // A null factory means the bulk operation runs with its default configuration.
        return await query.UpdateFromQueryAsync(dictionary, null, cancellationToken);
    }
    /// <summary>
    /// Update the query using the IN PLACE method for better performance.
    /// </summary>
    /// <typeparam name="TEntity">The entity type of the IQueryable</typeparam>
    /// <param name="query">The IQueryable to process.</param>
    /// <param name="dictionary">The dictionary used to define the update columns.</param>
    /// <param name="bulkOperationFactory">The optional configuration for bulk operation.</param>
    /// <returns>The number of affected rows.</returns>
    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object> dictionary, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        return await query.UpdateFromQueryAsync(dictionary, bulkOperationFactory, CancellationToken.None);
    }
    /// <summary>
    /// Update the query using the IN PLACE method for better performance.
    /// </summary>
    /// <typeparam name="TEntity">The entity type of the IQueryable</typeparam>
    /// <param name="query">The IQueryable to process.</param>
    /// <param name="dictionary">The dictionary used to define the update columns.</param>
    /// <param name="bulkOperationFactory">The optional configuration for bulk operation.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>The number of affected rows.</returns>
    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, IDictionary<string, object> dictionary, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
    {
        // Dictionary keys become the update's property assignments; the resulting expression uses
        // the same path as an update written directly as an expression.
        var parser = new DictionaryParser(dictionary);
        var updateExpression = parser.ToEntityExpression<TEntity>();
        return await query.UpdateFromQueryAsync(updateExpression, bulkOperationFactory, cancellationToken);
    }
    /// <summary>
    /// Update the query using the IN PLACE method for better performance.
    /// </summary>
    /// <typeparam name="TEntity">The entity type of the IQueryable</typeparam>
    /// <param name="query">The IQueryable to process.</param>
    /// <param name="updateExpression">An expression in the form of node => new Node() { UpdatedDate = DateTime.Now }</param>
    /// <returns>The number of affected rows.</returns>
    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression) where TEntity : class
    {
        return await query.UpdateFromQueryAsync(updateExpression, CancellationToken.None);
    }
    /// <summary>
    /// Update the query using the IN PLACE method for better performance.
    /// </summary>
    /// <typeparam name="TEntity">The entity type of the IQueryable</typeparam>
    /// <param name="query">The IQueryable to process.</param>
    /// <param name="updateExpression">An expression in the form of node => new Node() { UpdatedDate = DateTime.Now }</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>The number of affected rows.</returns>
    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression, CancellationToken cancellationToken) where TEntity : class
    {
        // A null factory here is passed through to InPlaceBulkOperation unchanged.
        return await query.UpdateFromQueryAsync(updateExpression, null, cancellationToken);
    }
    /// <summary>
    /// Update the query using the IN PLACE method for better performance.
    /// </summary>
    /// <typeparam name="TEntity">The entity type of the IQueryable</typeparam>
    /// <param name="query">The IQueryable to process.</param>
    /// <param name="updateExpression">An expression in the form of node => new Node() { UpdatedDate = DateTime.Now }</param>
    /// <param name="bulkOperationFactory">The optional configuration for bulk operation.</param>
    /// <returns>The number of affected rows.</returns>
    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression, Action<BulkOperation> bulkOperationFactory) where TEntity : class
    {
        return await query.UpdateFromQueryAsync(updateExpression, bulkOperationFactory, CancellationToken.None);
    }
    /// <summary>
    /// Update the query using the IN PLACE method for better performance.
    /// </summary>
    /// <typeparam name="TEntity">The entity type of the IQueryable</typeparam>
    /// <param name="query">The IQueryable to process.</param>
    /// <param name="updateExpression">An expression in the form of node => new Node() { UpdatedDate = DateTime.Now }</param>
    /// <param name="bulkOperationFactory">The optional configuration for bulk operation.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>The number of affected rows.</returns>
    public static async Task<int> UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, object>> updateExpression, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
    {
        // Parses the member-init expression once; the same parser supplies the alias, the column
        // names and the expression handed to the bulk engine, so these always agree.
        var parser = new EntityParser(updateExpression);
        // Taken but not read; only the short Name is matched against the generated SQL, so two
        // entity types with the same Name in different namespaces produce the same patterns.
        var entityTypeFullName = typeof(TEntity).FullName;
        var tableAlias = parser.MemberInitParser.TableAlias;
        if (string.IsNullOrEmpty(tableAlias))
        {
            // Falls back to the lower-cased entity type name, so an entity named Customer gets the
            // alias "customer"; the regex rewrites below depend on this alias being a plain
            // identifier.
            tableAlias = typeof(TEntity).Name.ToLower();
        }
        // The SQL text Entity Framework generates for the query is reused as the FROM clause of
        // the in-place update; this cast throws InvalidCastException if the query is not a
        // DbQuery<TEntity>, such as a LINQ-to-Objects query.
        var fromClause = ((System.Data.Entity.Infrastructure.DbQuery<TEntity>)query).ToString();
        int rowAffected;
        // Only a query whose root is the entity's own table aliased as [Extent1] takes this
        // branch; anything else, such as a projection or a query rooted in another set, goes to
        // the else branch, which rewrites the text differently.
        if (fromClause.Contains($"FROM [{typeof(TEntity).Name}] AS [Extent1]"))
        {
            if (fromClause.Contains($"INNER JOIN"))
            {
                // With joins present, the table reference "[Name] [" that follows DELETE, UPDATE
                // or "@" is renamed to the table alias; the named groups keep the DELETE and
                // UPDATE keywords so the replacement puts them back unchanged.
                var r = new Regex($"(?i)(?'delete' *DELETE)?(?'update' *UPDATE +|@)\\[{typeof(TEntity).Name}\\] \\[");
                fromClause = r.Replace(fromClause, "${delete}${update}" + tableAlias + " [");
                // After the rename, the leftover "]AS[Extent1]" fragment is collapsed to "]" so
                // the alias is not applied twice in the join form.
                fromClause = fromClause.Replace($"]AS[Extent1]", $"]");
            }
            else
            {
                // Without joins, "[Name] AS [Extent1]" becomes "[alias] AS [alias]". For example,
                // an entity named Order with no explicit alias becomes "[order] AS [order]".
                var r = new Regex($"(?i)(?'delete' *DELETE)?(?'update' *UPDATE +|@)\\[{typeof(TEntity).Name}\\] AS \\[Extent1\\]");
                fromClause = r.Replace(fromClause, $"${{delete}}${{update}}[{tableAlias}] AS [{tableAlias}]");
            }
            // The batch and entity-type hint is appended whatever the cancellation token; the
            // text is passed to InPlaceBulkOperation along with the expression.
            fromClause += "/*BatchSize(0)*//*EntitiesType(All)*/";
            rowAffected = await query.InPlaceBulkOperation(parser.ToEntityExpression<TEntity>(), fromClause, bulkOperationFactory, cancellationToken);
        }
        else
        {

            // Same hint as in the branch above, applied before the alias substitution so it
            // is never affected by the replacements that follow.
            fromClause += "/*BatchSize(0)*//*EntitiesType(All)*/";
            // Every "[Extent1]" becomes the alias, but the reference to the first updated column
            // is pointed back at [Extent1]. An empty update expression makes First() throw
            // InvalidOperationException, and the result depends on the property order that
            // AllProperties gives.
            fromClause = fromClause.Replace("[Extent1]", "[" + tableAlias + "]").Replace("[" + tableAlias + "]." + parser.MemberInitParser.ArgumentDataBuilder.AllProperties.First().ColumnName.Escape(), "[Extent1]." + parser.MemberInitParser.ArgumentDataBuilder.AllProperties.First().ColumnName.Escape());
            rowAffected = await query.InPlaceBulkOperation(parser.ToEntityExpression<TEntity>(), fromClause, bulkOperationFactory, cancellationToken);
        }
        return rowAffected;
    }

    /// <summary>
    /// Wraps the caller's configuration in a closure whose SetFlagAndConfigure runs as the real
    /// factory; a null configuration is still wrapped, so the single-entity methods always pass a
    /// non-null factory.
    /// </summary>
    internal static Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> WrapBulkOperationFactory<T0>(this Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> @this)
    where T0 : class
    {
        return new Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>>(new DbContextExtensions.BulkOperationFactoryClosure<T0>
        {
            Configure = @this
        }.SetFlagAndConfigure);
    }
    /// <summary>A single delete in the database that can be used to delete any entity type.</summary>
    public static void SingleDelete<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        // The wrap must happen before delegating so that the flag SetFlagAndConfigure sets is
        // applied on every path, including the null factory passed by the shorter overloads.
        bulkOperationFactory = DbContextExtensions.WrapBulkOperationFactory<T>(bulkOperationFactory);
        // A single entity is sent as a one-element list, so it goes through the same bulk pipeline
        // as a batch of one; a null entity is still placed in that list.
        DbContextExtensions.BulkDelete<T>(@this, new List<T>()
        {
          entity
        }.AsEnumerable<T>(), bulkOperationFactory);
    }
    /// <summary>A single delete in the database that can be used to delete any entity type.</summary>
    public static void SingleDelete<T>(this DbContext @this, T entity) where T : class
    {
        DbContextExtensions.SingleDelete<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)null);
    }
    /// <summary>A single delete in the database that can be used to delete any entity type.</summary>
    public static void SingleDelete<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        // A null options object throws NullReferenceException here before any database work
        // starts.
        DbContextExtensions.SingleDelete<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback());
    }

    /// <summary>A single delete in the database that can be used to delete any entity type.</summary>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="bulkOperationFactory">(Optional) The bulk operation factory.</param>
    /// <returns>A task that represents the operation.</returns>
    public static Task SingleDeleteAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return DbContextExtensions.SingleDeleteAsync<T>(@this: @this, entity: entity, bulkOperationFactory: bulkOperationFactory, cancellationToken: CancellationToken.None);
    }
    /// <summary>A single delete in the database that can be used to delete any entity type.</summary>
    /// <param name="entity">The entity to delete.</param>
    /// <returns>A task that represents the operation.</returns>
    public static Task SingleDeleteAsync<T>(this DbContext @this, T entity) where T : class
    {
        return DbContextExtensions.SingleDeleteAsync<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)null, cancellationToken: CancellationToken.None);
    }
    /// <summary>A single delete in the database that can be used to delete any entity type.</summary>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="cancellationToken">(Optional) The cancellation token.</param>
    /// <returns>A task that represents the operation.</returns>
    public static Task SingleDeleteAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken = default(CancellationToken)) where T : class
    {
        // The default token makes this overload apply when only an entity is passed. Those calls
        // bind to the two-argument overload above instead, and both reach the same core method.
        return DbContextExtensions.SingleDeleteAsync<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)null, cancellationToken: cancellationToken);
    }

    /// <summary>A single delete in the database that can be used to delete any entity type.</summary>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="bulkOperationFactory">The bulk operation factory.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the operation.</returns>
    public static async Task SingleDeleteAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        // Same wrapping rule as the synchronous delete; the cancellation token goes to
        // BulkDeleteAsync unchanged.
        bulkOperationFactory = DbContextExtensions.WrapBulkOperationFactory<T>(bulkOperationFactory);
        await DbContextExtensions.BulkDeleteAsync<T>(@this, new List<T>()
        {
          entity
        }.AsEnumerable<T>(), bulkOperationFactory, cancellationToken);
    }

    /// <summary>A single delete in the database that can be used to delete any entity type.</summary>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="options">The options.</param>
    /// <returns>A task that represents the operation.</returns>
    public static Task SingleDeleteAsync<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        return DbContextExtensions.SingleDeleteAsync<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), cancellationToken: CancellationToken.None);
    }

    /// <summary>A single delete in the database that can be used to delete any entity type.</summary>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="options">The options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the operation.</returns>
    public static Task SingleDeleteAsync<T>(this DbContext @this, T entity, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.SingleDeleteAsync<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), cancellationToken: cancellationToken);
    }
    /// <summary>A single insert in the database that can be used to insert any entity type.</summary>
    public static void SingleInsert<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        // Wrapping happens before the insert for the same reason as in SingleDelete.
        bulkOperationFactory = DbContextExtensions.WrapBulkOperationFactory<T>(bulkOperationFactory);
        DbContextExtensions.BulkInsert<T>(@this, new List<T>()
        {
          entity
        }.AsEnumerable<T>(), bulkOperationFactory);
    }
    /// <summary>A single insert in the database that can be used to insert any entity type.</summary>
    public static void SingleInsert<T>(this DbContext @this, T entity) where T : class
    {
        DbContextExtensions.SingleInsert<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)null);
    }
    /// <summary>A single insert in the database that can be used to insert any entity type.</summary>
    public static void SingleInsert<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        DbContextExtensions.SingleInsert<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback());
    }

    /// <summary>A single insert in the database that can be used to insert any entity type.</summary>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="bulkOperationFactory">(Optional) The bulk operation factory.</param>
    /// <returns>A task that represents the operation.</returns>
    public static Task SingleInsertAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return DbContextExtensions.SingleInsertAsync<T>(@this: @this, entity: entity, bulkOperationFactory: bulkOperationFactory, cancellationToken: CancellationToken.None);
    }
    /// <summary>A single insert in the database that can be used to insert any entity type.</summary>
    /// <param name="entity">The entity to insert.</param>
    /// <returns>A task that represents the operation.</returns>
    public static Task SingleInsertAsync<T>(this DbContext @this, T entity) where T : class
    {
        return DbContextExtensions.SingleInsertAsync<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)null, cancellationToken: CancellationToken.None);
    }
    /// <summary>A single insert in the database that can be used to insert any entity type.</summary>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the operation.</returns>
    public static Task SingleInsertAsync<T>(this DbContext @this, T entity, CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.SingleInsertAsync<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)null, cancellationToken: cancellationToken);
    }

    /// <summary>A single insert in the database that can be used to insert any entity type.</summary>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="bulkOperationFactory">The bulk operation factory.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the operation.</returns>
    public static async Task SingleInsertAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        // Same wrapping and one-element-list approach as the synchronous insert, with the token
        // passed through.
        bulkOperationFactory = DbContextExtensions.WrapBulkOperationFactory<T>(bulkOperationFactory);
        await DbContextExtensions.BulkInsertAsync<T>(@this, new List<T>()
        {
          entity
        }.AsEnumerable<T>(), bulkOperationFactory, cancellationToken);
    }

    /// <summary>A single insert in the database that can be used to insert any entity type.</summary>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="options">The options.</param>
    /// <returns>A task that represents the operation.</returns>
    public static Task SingleInsertAsync<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        return DbContextExtensions.SingleInsertAsync<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), cancellationToken: CancellationToken.None);
    }

    /// <summary>A single insert in the database that can be used to insert any entity type.</summary>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="options">The options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the operation.</returns>
    public static Task SingleInsertAsync<T>(this DbContext @this, T entity, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
    {
        return DbContextExtensions.SingleInsertAsync<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), cancellationToken: cancellationToken);
    }
    /// <summary>A single merge in the database that can be used to merge any entity type.</summary>
    public static void SingleMerge<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        // Merge follows the same wrapping and one-element-list pattern as insert and delete.
        bulkOperationFactory = DbContextExtensions.WrapBulkOperationFactory<T>(bulkOperationFactory);
        DbContextExtensions.BulkMerge<T>(@this, new List<T>()
        {
          entity
        }.AsEnumerable<T>(), bulkOperationFactory);
    }
    /// <summary>A single merge in the database that can be used to merge any entity type.</summary>
    public static void SingleMerge<T>(this DbContext @this, T entity) where T : class
    {
        DbContextExtensions.SingleMerge<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)null);
    }
    /// <summary>A single merge in the database that can be used to merge any entity type.</summary>
    public static void SingleMerge<T>(this DbContext @this, T entity, BulkOperationOptions options) where T : class
    {
        DbContextExtensions.SingleMerge<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback());
    }

    /// <summary>A single merge in the database that can be used to merge any entity type.</summary>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="bulkOperationFactory">(Optional) The bulk operation factory.</param>
    /// <returns>A task that represents the operation.</returns>
    public static Task SingleMergeAsync<T>(this DbContext @this, T entity, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return DbContextExtensions.SingleMergeAsync<T>(@this: @this, entity: entity, bulkOperationFactory: bulkOperationFactory, cancellationToken: CancellationToken.None);
    }
    /// <summary>A single merge in the database that can be used to merge any entity type.</summary>
    /// <param name="entity">The entity to merge.</param>
    /// <returns>A task that represents the operation.</returns>
    public static Task SingleMergeAsync<T>(this DbContext @this, T entity) where T : class
    {
        return DbContextExtensions.SingleMergeAsync<T>(@this: @this, entity: entity, bulkOperationFactory: (Action<EntityBulkOperation<T>>)null, cancellationToken: CancellationToken.None);
    }
}
