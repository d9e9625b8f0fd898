/*
 * Declares four private generic holder classes, each with one static delegate field that takes a
 * DbContext, entities and a callback configuring an EntityBulkOperation; because the classes are
 * generic, every entity type gets its own fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq.Expressions;
using GarbeNia;
using Z.EntityFramework.Extensions;


public static partial class DbContextExtensions
{
    /// <summary>
    /// Each closed type, such as EntityBulkActionHolder&lt;Order&gt;, has its own Executor, so
    /// assigning one never affects another entity type.
    /// </summary>
    private static class EntityBulkActionHolder<TEntity> where TEntity : class
    {
        /// <summary>
        /// Stays null until assigned, so invoking it earlier throws NullReferenceException.
        /// </summary>
        public static Action<DbContext, IEnumerable<TEntity>, Action<EntityBulkOperation<TEntity>>> Executor;
    }

    /// <summary>
    /// Same delegate shape as EntityBulkActionHolder, but stored separately.
    /// </summary>
    private static class EntityBulkActionCache<TEntity> where TEntity : class
    {
        public static Action<DbContext, IEnumerable<TEntity>, Action<EntityBulkOperation<TEntity>>> Executor;
    }

    private static class EntityBulkActionStore<TEntity> where TEntity : class
    {
        public static Action<DbContext, IEnumerable<TEntity>, Action<EntityBulkOperation<TEntity>>> Executor;
    }

    private static class EntityBulkActionRegistry<TEntity> where TEntity : class
    {
        public static Action<DbContext, IEnumerable<TEntity>, Action<EntityBulkOperation<TEntity>>> Executor;
    }
}
