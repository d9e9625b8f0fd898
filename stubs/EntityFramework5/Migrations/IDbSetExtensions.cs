// Stand-in for Entity Framework 5's System.Data.Entity.Migrations.IDbSetExtensions.AddOrUpdate: each entity
// is matched on the identifier properties (the key by default); a match takes the entity's values, any
// other entity is added.
using System.Collections.Generic;
using System.Data.Metadata.Edm;
using System.Data.Objects;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace System.Data.Entity.Migrations
{
    public static class IDbSetExtensions
    {
        public static void AddOrUpdate<TEntity>(this IDbSet<TEntity> set, params TEntity[] entities) where TEntity : class
        {
            var objectSet = ((DbSet<TEntity>)set).ObjectSet;
            var keyNames = objectSet.EntitySet.ElementType.KeyMembers.Select(x => x.Name).ToList();
            AddOrUpdate(objectSet, keyNames, entities);
        }

        public static void AddOrUpdate<TEntity>(this IDbSet<TEntity> set, Expression<Func<TEntity, object>> identifierExpression, params TEntity[] entities) where TEntity : class
        {
            var body = identifierExpression.Body is UnaryExpression ? ((UnaryExpression)identifierExpression.Body).Operand : identifierExpression.Body;
            var keyNames = body is NewExpression
                ? ((NewExpression)body).Arguments.Select(x => ((MemberExpression)x).Member.Name).ToList()
                : new List<string> { ((MemberExpression)body).Member.Name };
            AddOrUpdate(((DbSet<TEntity>)set).ObjectSet, keyNames, entities);
        }

        private static void AddOrUpdate<TEntity>(ObjectSet<TEntity> objectSet, List<string> identifierNames, TEntity[] entities) where TEntity : class
        {
            var parameter = Expression.Parameter(typeof(TEntity), "x");
            var entityKeyNames = objectSet.EntitySet.ElementType.KeyMembers.Select(x => x.Name).ToList();
            var setName = objectSet.EntitySet.EntityContainer.Name + "." + objectSet.EntitySet.Name;

            foreach (var entity in entities)
            {
                Expression match = null;
                foreach (var name in identifierNames)
                {
                    var property = typeof(TEntity).GetProperty(name);
                    var equal = Expression.Equal(Expression.Property(parameter, property), Expression.Constant(property.GetValue(entity, null), property.PropertyType));
                    match = match == null ? equal : Expression.AndAlso(match, equal);
                }

                var existing = objectSet.Where(Expression.Lambda<Func<TEntity, bool>>(match, parameter)).FirstOrDefault();
                if (existing == null)
                {
                    objectSet.AddObject(entity);
                    continue;
                }

                // The entity takes the key of the row it matched, then its values are applied to the tracked one.
                foreach (var name in entityKeyNames)
                {
                    var property = typeof(TEntity).GetProperty(name);
                    property.SetValue(entity, property.GetValue(existing, null), null);
                }
                objectSet.Context.ApplyCurrentValues(setName, entity);
            }
        }
    }
}
