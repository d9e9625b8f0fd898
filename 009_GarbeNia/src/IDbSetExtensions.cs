#if !NET35 && !NET40

using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq.Expressions;

public static class IDbSetExtensions
{
    /// <summary>
    /// allow to call "AddOrUpdate" with "Range"
    /// Copy of IDbSetExtensions.AddOrUpdate(this IDbSet<TEntity> set, params TEntity[] entities)
    /// </summary>
    /// <typeparam name="TEntity">The type of entity to add or update.</typeparam>
    /// <param name="set">Entity set this method is called on.</param>
    /// <param name="entities">Entities to be added or updated.</param>
    /// <returns>Void</returns>
    public static void AddOrUpdateExtension<TEntity>(this IDbSet<TEntity> set, List<TEntity> entities) where TEntity : class
    {
        set.AddOrUpdate(entities.ToArray());
    }

    /// <summary>
    /// allow to call "AddOrUpdate" with "Range"
    /// Copy of IDbSetExtensions.AddOrUpdate(this IDbSet<TEntity> set, Expression<Func<TEntity, object>> identifierExpression, params TEntity[] entities)
    /// </summary>
    /// <typeparam name="TEntity">The type of entity to add or update.</typeparam>
    /// <param name="set">Entity set this method is called on.</param>
    /// <param name="identifierExpression">Expression identifying each entity.</param>
    /// <param name="entities">Entities to be added or updated.</param>
    /// <returns>Void</returns>
    public static void AddOrUpdateExtension<TEntity>(
      this IDbSet<TEntity> set,
      Expression<Func<TEntity, object>> identifierExpression, List<TEntity> entities) where TEntity : class
    {
        set.AddOrUpdate(identifierExpression, entities.ToArray());
    }

    /// <summary>
    /// Allow to call "AddOrUpdate"
    /// Copy of IDbSetExtensions.AddOrUpdate(this IDbSet<TEntity> set, params TEntity[] entities)
    /// </summary>
    /// <typeparam name="TEntity">The type of entity to add or update.</typeparam>
    /// <param name="set">Entity set this method is called on.</param>
    /// <param name="entities">Entities to be added or updated.</param>
    /// <returns>Void</returns>
    public static void AddOrUpdateExtension<TEntity>(this IDbSet<TEntity> set, params TEntity[] entities) where TEntity : class
    {
        set.AddOrUpdate(entities);
    }

    /// <summary>
    /// Allow to call "AddOrUpdate"
    /// Copy of IDbSetExtensions.AddOrUpdate(this IDbSet<TEntity> set, Expression<Func<TEntity, object>> identifierExpression, params TEntity[] entities)
    /// </summary>
    /// <typeparam name="TEntity">The type of entity to add or update.</typeparam>
    /// <param name="set">Entity set this method is called on.</param>
    /// <param name="identifierExpression">Expression identifying each entity.</param>
    /// <param name="entities">Entities to be added or updated.</param>
    /// <returns>Void</returns>
    public static void AddOrUpdateExtension<TEntity>(
      this IDbSet<TEntity> set,
      Expression<Func<TEntity, object>> identifierExpression,
      params TEntity[] entities) where TEntity : class
    {
        set.AddOrUpdate(identifierExpression, entities);
    }
}

#endif
