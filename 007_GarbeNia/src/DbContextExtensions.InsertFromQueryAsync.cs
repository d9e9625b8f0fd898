using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    /// <summary>Inserts all entities specified in the select expression that match the query.</summary>
    /// <typeparam name="TEntity">The type of the entity to insert.</typeparam>
    /// <param name="query">The query.</param>
    /// <param name="selectExpression">
    /// The select expression allows to specify the source property to insert
    /// <br />Example query.InsertFromQuery(x => new Item { Description = x.Name }); // x.Name -> description</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task<int> InsertFromQueryAsync<TEntity>(
        this IQueryable<TEntity> query,
        Expression<Func<TEntity, object?>> selectExpression,
        CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // These methods are not async, so the task from BuildInsertFromQuery is returned as is. An
        // exception thrown before that task exists surfaces at this call rather than at the await.
        // Neither a table name nor a table type is passed.
        return BuildInsertFromQuery<TEntity>(query, null, null, null, null, selectExpression, cancellationToken);
    }

    /// <summary>Inserts all entities specified in the select expression that match the query.</summary>
    /// <typeparam name="TEntity">The type of the entity to insert.</typeparam>
    /// <param name="query">The query.</param>
    /// <param name="tableName">The name of the target table in the database.</param>
    /// <param name="selectExpression">
    /// The select expression allows to specify the source property to insert
    /// <br />Example query.InsertFromQuery(x => new Item { Description = x.Name }); // x.Name -> description</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task<int> InsertFromQueryAsync<TEntity>(
        this IQueryable<TEntity> query,
        string? tableName,
        Expression<Func<TEntity, object?>> selectExpression,
        CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // Only the fourth argument differs from the type overload. A literal null for tableName is
        // ambiguous with the Type? overload and will not compile, so cast it, for example
        // (string?)null.
        return BuildInsertFromQuery<TEntity>(query, null, null, tableName, null, selectExpression, cancellationToken);
    }

    /// <summary>Inserts all entities specified in the select expression that match the query.</summary>
    /// <typeparam name="TEntity">The type of the entity to insert.</typeparam>
    /// <param name="query">The query.</param>
    /// <param name="tableType">The TEntity is used to determine the target table, this parameter allows to specify a different type.</param>
    /// <param name="selectExpression">
    /// The select expression allows to specify the source property to insert
    /// <br />Example query.InsertFromQuery(x => new Item { Description = x.Name }); // x.Name -> description</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task<int> InsertFromQueryAsync<TEntity>(
        this IQueryable<TEntity> query,
        Type? tableType,
        Expression<Func<TEntity, object?>> selectExpression,
        CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // tableType goes in the fifth position and tableName stays null. None of these overloads
        // passes both a table name and a table type.
        return BuildInsertFromQuery<TEntity>(query, null, null, null, tableType, selectExpression, cancellationToken);
    }
}
