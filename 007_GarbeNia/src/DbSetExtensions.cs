using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Threading;
using Z.EntityFramework.Extensions;


/// <summary>
/// A class that represents entity framework DbSet extensions.
/// </summary>
public static class DbSetExtensions
{
    #region Delete By Key
    /// <summary>
    /// Asynchronously deletes entity or entities using the DbSet and the key.
    /// </summary>
    /// <typeparam name="TEntity">The type of entity</typeparam>
    /// <param name="dbSet">The dbSet to use.</param>
    /// <param name="entityOrKeyValue">Entity or key used to match the entity to remove.</param>
    /// <returns>The number of rows deleted.</returns>
    public static Task<int> DeleteByKeyAsync<TEntity, T>(this DbSet<TEntity> dbSet, T entityOrKeyValue) where TEntity : class
    {
        // The generic T keeps the value out of params expansion. The entity or key value is
        // wrapped as one element, even when T is itself an array.
        return DeleteByKeyManager.DeleteByKeyAsync<TEntity>(dbSet, CancellationToken.None, new object[] { entityOrKeyValue });
    }

    /// <summary>
    /// Asynchronously deletes entity or entities using the DbSet and keys.
    /// </summary>
    /// <typeparam name="TEntity">The type of entity</typeparam>
    /// <param name="dbSet">The dbSet to use.</param>
    /// <param name="keyValues">Keys used to match the entity to remove.</param>
    /// <returns>The number of deleted rows.</returns>
    public static Task<int> DeleteByKeyAsync<TEntity>(this DbSet<TEntity> dbSet, params object[] keyValues) where TEntity : class
    {
        // With no arguments, keyValues is an empty array. Each element is handed to the manager as
        // a separate entity or key, with no cancellation.
        return DeleteByKeyManager.DeleteByKeyAsync<TEntity>(dbSet, CancellationToken.None, keyValues);
    }

    /// <summary>
    /// Asynchronously deletes entity or entities using the DbSet and the key.
    /// </summary>
    /// <typeparam name="TEntity">The type of entity</typeparam>
    /// <param name="dbSet">The dbSet to use.</param>
    /// <param name="cancellationToken">The Cancellation Token.</param>
    /// <param name="entityOrKeyValue">Entity or key used to match the entity to remove.</param>
    /// <returns>The number of rows deleted.</returns>
    public static Task<int> DeleteByKeyAsync<TEntity, T>(this DbSet<TEntity> dbSet, CancellationToken cancellationToken, T entityOrKeyValue) where TEntity : class
    {
        // The token comes before the value so that the value stays the last argument. It is
        // wrapped as a single element, as in the overload without a token.
        return DeleteByKeyManager.DeleteByKeyAsync<TEntity>(dbSet, cancellationToken, new object[] { entityOrKeyValue });
    }

    /// <summary>
    /// Asynchronously deletes entity or entities using the DbSet and keys.
    /// </summary>
    /// <typeparam name="TEntity">The type of entity</typeparam>
    /// <param name="dbSet">The dbSet to use.</param>
    /// <param name="cancellationToken">The Cancellation Token.</param>
    /// <param name="keyValues">Keys used to match the entity to remove.</param>
    /// <returns>The number of deleted rows.</returns>
    public static Task<int> DeleteByKeyAsync<TEntity>(this DbSet<TEntity> dbSet, CancellationToken cancellationToken, params object[] keyValues) where TEntity : class
    {
        // keyValues is passed through unchanged with the caller's token. This is the overload the
        // others reduce to.
        return DeleteByKeyManager.DeleteByKeyAsync<TEntity>(dbSet, cancellationToken, keyValues);
    }

    /// <summary>
    /// Asynchronously Deletes entities using the DbSet and the property Names instead of using Delete+SaveChanges.
    /// </summary>
    /// <typeparam name="TEntity">The type of entity</typeparam>
    /// <typeparam name="T">The type of entity locate with property Names</typeparam>
    /// <param name="dbSet">The dbSet to use.</param>
    /// <param name="entities">Entities used to match the entities to remove.</param>
    /// <returns>The number of rows deleted.</returns>
    public static Task<int> DeleteRangeByKeyAsync<TEntity, T>(this DbSet<TEntity> dbSet, IEnumerable<T> entities) where TEntity : class
        where T : class
    {
        // Each item of entities is used only to locate rows by key, and no cancellation is
        // possible here.
        return DeleteByKeyManager.DeleteRangeByKeyAsync<TEntity, T>(dbSet, CancellationToken.None, entities);
    }

    /// <summary>
    /// Asynchronously Deletes entities using the DbSet and the property Names instead of using Delete+SaveChanges.
    /// </summary>
    /// <typeparam name="TEntity">The type of entity</typeparam>
    /// <typeparam name="T">The type of entity locate with property Names</typeparam>
    /// <param name="dbSet">The dbSet to use.</param>
    /// <param name="cancellationToken">The Cancellation Token.</param>
    /// <param name="entities">Entities used to match the entities to remove.</param>
    /// <returns>The number of rows deleted.</returns>
    public static Task<int> DeleteRangeByKeyAsync<TEntity, T>(this DbSet<TEntity> dbSet, CancellationToken cancellationToken, IEnumerable<T> entities) where TEntity : class
        where T : class
    {
        // The token is passed to the manager, which is responsible for stopping work when it is
        // cancelled.
        return DeleteByKeyManager.DeleteRangeByKeyAsync<TEntity, T>(dbSet, cancellationToken, entities);
    }


    /// <summary>
    /// Deletes entities using the DbSet and the property Names instead of using Delete+SaveChanges.
    /// </summary>
    /// <typeparam name="TEntity">The type of entity</typeparam>
    /// <typeparam name="T">The type of entity locate with property Names</typeparam>
    /// <param name="dbSet">The dbSet to use.</param>
    /// <param name="entities">Entities used to match the entities to remove.</param>
    /// <returns>The number of rows deleted.</returns>
    public static int DeleteRangeByKey<TEntity, T>(this DbSet<TEntity> dbSet, IEnumerable<T> entities) where TEntity : class
        where T : class
    {
        // This is the synchronous counterpart of DeleteRangeByKeyAsync. It takes no token and
        // blocks until the manager returns the count.
        return DeleteByKeyManager.DeleteRangeByKey<TEntity, T>(dbSet, entities);
    }

    /// <summary>
    /// Deletes entity or entities using the DbSet and the key.
    /// </summary>
    /// <typeparam name="TEntity">The type of entity</typeparam>
    /// <param name="dbSet">The dbSet to use.</param>
    /// <param name="entityOrKeyValue">Entity or key used to match the entity to remove.</param>
    /// <returns>The number of rows deleted.</returns>
    public static int DeleteByKey<TEntity, T>(this DbSet<TEntity> dbSet, T entityOrKeyValue) where TEntity : class
    {
        // The value is wrapped as one element for the same reason as in the async single-value
        // overload.
        return DeleteByKeyManager.DeleteByKey<TEntity>(dbSet, new object[] { entityOrKeyValue });
    }

    /// <summary>
    /// Deletes entity or entities using the DbSet and keys.
    /// </summary>
    /// <typeparam name="TEntity">The type of entity</typeparam>
    /// <param name="dbSet">The dbSet to use.</param>
    /// <param name="keyValues">Keys used to match the entity to remove.</param>
    /// <returns>The number of deleted rows.</returns>
    public static int DeleteByKey<TEntity>(this DbSet<TEntity> dbSet, params object[] keyValues) where TEntity : class
    {
        // The array is passed through unchanged. An empty call gives the manager an empty array.
        return DeleteByKeyManager.DeleteByKey<TEntity>(dbSet, keyValues);
    }
    #endregion

}
