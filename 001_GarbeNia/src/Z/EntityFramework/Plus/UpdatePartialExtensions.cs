using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Z.EntityFramework.Plus
{
    /// <summary>
    /// A class int contains public extension methods of the library
    /// </summary>
    public static class UpdatePartialExtensions
    {
        #region Context

        /// <summary>Updates a partial entity while filtering the properties.</summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="context">The context.</param>
        /// <param name="item">The entity.</param>
        /// <param name="propertySelector">The property selector.</param>
        public static void UpdatePartial<TEntity>(this DbContext context, TEntity item, Expression<System.Func<TEntity, object>> propertySelector)
                where TEntity : class
        {
            // The selector is reduced to member names, for example x => new { x.Name, x.Price }
            // gives ["Name", "Price"], which are passed to the list overload.
            var propertyNames = ExpressionTextHelper.GetMemberNames(propertySelector).ToList();
            context.UpdatePartial(item, propertyNames);
        }

        /// <summary>Updates a partial entity while filtering the properties.</summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="context">The context.</param>
        /// <param name="item">The entity.</param>
        /// <param name="propertyNames">List of names of the properties.</param>
        public static void UpdatePartial<TEntity>(this DbContext context, TEntity item, List<string> propertyNames)
                where TEntity : class
        {
            // Attach tracks the entity as Unchanged, so only the properties flagged below are
            // written on save. Related entities reachable from it are attached too. Attach throws
            // if another instance with the same key is already tracked.
            var entry = context.Attach(item);
            foreach (string name in propertyNames)
            {
                // Property throws for a name that is not a mapped property. An empty list leaves
                // the entity Unchanged, so saving writes nothing for it.
                entry.Property(name).IsModified = true;
            }
        }
        #endregion

        #region DbSet

        /// <summary>Updates a partial entity while filtering the properties.</summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="dbSet">The database set.</param>
        /// <param name="item">The entity.</param>
        /// <param name="propertySelector">The property selector.</param>
        public static void UpdatePartial<TEntity>(this DbSet<TEntity> dbSet, TEntity item, Expression<System.Func<TEntity, object>> propertySelector)
                where TEntity : class
        {
            var propertyNames = ExpressionTextHelper.GetMemberNames(propertySelector).ToList();
            dbSet.UpdatePartial(item, propertyNames);
        }

        /// <summary>Updates a partial entity while filtering the properties.</summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="dbSet">The database set.</param>
        /// <param name="item">The entity.</param>
        /// <param name="propertyNames">List of names of the properties.</param>
        public static void UpdatePartial<TEntity>(this DbSet<TEntity> dbSet, TEntity item, List<string> propertyNames)
                where TEntity : class
        {
            var entry = dbSet.Attach(item);
            foreach (string name in propertyNames)
            {
                entry.Property(name).IsModified = true;
            }
        }
        #endregion

        #region Context

        /// <summary>Updates partial a entities list while filtering the properties.</summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="context">The context.</param>
        /// <param name="entities">The entities collection.</param>
        /// <param name="propertySelector">The property selector.</param>
        public static void UpdateRangePartial<TEntity>(this DbContext context, IEnumerable<TEntity> entities, Expression<System.Func<TEntity, object>> propertySelector)
                where TEntity : class
        {
            var propertyNames = ExpressionTextHelper.GetMemberNames(propertySelector).ToList();
            context.UpdateRangePartial(entities, propertyNames);
        }

        /// <summary>Updates partial a entities list while filtering the properties.</summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="context">The context.</param>
        /// <param name="entities">The entities collection.</param>
        /// <param name="propertyNames">List of names of the properties.</param>
        public static void UpdateRangePartial<TEntity>(this DbContext context, IEnumerable<TEntity> entities, List<string> propertyNames)
                where TEntity : class
        {
            // All entities are attached before any property is flagged. A key clash therefore
            // fails during AttachRange, before any entity has a modified property.
            context.AttachRange(entities);
            // Entities is enumerated a second time here, so a lazy sequence must yield the same
            // instances both times. Otherwise Entry would reach objects that AttachRange never
            // attached.
            foreach (var item in entities)
            {
                var entry = context.Entry(item);
                foreach (string name in propertyNames)
                {
                    // Each name applies to every entity. With ["Name"] and three entities, saving
                    // issues three updates, each setting only Name.
                    entry.Property(name).IsModified = true;
                }
            }
        }
        #endregion

        #region DbSet

        /// <summary>Updates partial a entities list while filtering the properties.</summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="dbSet">The database set.</param>
        /// <param name="entities">The entities collection.</param>
        /// <param name="propertySelector">The property selector.</param>
        public static void UpdateRangePartial<TEntity>(this DbSet<TEntity> dbSet, IEnumerable<TEntity> entities, Expression<System.Func<TEntity, object>> propertySelector)
                where TEntity : class
        {
            var propertyNames = ExpressionTextHelper.GetMemberNames(propertySelector).ToList();
            dbSet.UpdateRangePartial(entities, propertyNames);
        }

        /// <summary>Updates partial a entities list while filtering the properties.</summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="dbSet">The database set.</param>
        /// <param name="entities">The entities collection.</param>
        /// <param name="propertyNames">List of names of the properties.</param>
        public static void UpdateRangePartial<TEntity>(this DbSet<TEntity> dbSet, IEnumerable<TEntity> entities, List<string> propertyNames)
                where TEntity : class
        {
            // Same order as the context overload: attach everything first, then flag properties
            // per entry.
            dbSet.AttachRange(entities);
            foreach (var item in entities)
            {
                var entry = dbSet.Entry(item);
                foreach (string name in propertyNames)
                {
                    entry.Property(name).IsModified = true;
                }
            }
        }
        #endregion
    }
}
