using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Deletes rows of a DbSet by key: each key (one value, or an array or an object with members of
    /// the key's names for a composite key, or the entity itself) becomes an entity holding only
    /// its key, and those entities are deleted in bulk. The count of deleted rows is returned.
    /// </summary>
    public static class DeleteByKeyManager
    {
        internal static int Execute<TEntity>(DbSet<TEntity> dbSet, object[] keyValues) where TEntity : class
        {
            return ExecuteMultiple(dbSet, new List<object> { CheckSingleKey(keyValues) });
        }

        internal static Task<int> ExecuteAsync<TEntity>(DbSet<TEntity> dbSet, CancellationToken cancellationToken, object[] keyValues) where TEntity : class
        {
            return ExecuteMultipleAsync(dbSet, cancellationToken, new List<object> { CheckSingleKey(keyValues) });
        }

        internal static int ExecuteMultiple<TEntity, T>(DbSet<TEntity> dbSet, IEnumerable<T> keys) where TEntity : class
        {
            var context = dbSet.GetDbContext();
            var resultInfo = new ResultInfo();
            context.BulkDelete(ToEntities<TEntity, T>(context, keys), CountRowsAffected<TEntity>(resultInfo));
            return resultInfo.RowsAffected;
        }

        internal static async Task<int> ExecuteMultipleAsync<TEntity, T>(DbSet<TEntity> dbSet, CancellationToken cancellationToken, IEnumerable<T> keys) where TEntity : class
        {
            var context = dbSet.GetDbContext();
            var resultInfo = new ResultInfo();
            await context.BulkDeleteAsync(ToEntities<TEntity, T>(context, keys), CountRowsAffected<TEntity>(resultInfo), cancellationToken).ConfigureAwait(false);
            return resultInfo.RowsAffected;
        }

        /// <summary>The delete counts the rows it removes into resultInfo.</summary>
        internal static Action<BulkOperation<TEntity>> CountRowsAffected<TEntity>(ResultInfo resultInfo) where TEntity : class
        {
            return options =>
            {
                options.UseRowsAffected = true;
                options.ResultInfo = resultInfo;
            };
        }

        /// <summary>A single list given as one key is refused: DeleteRangeByKey takes lists.</summary>
        private static object CheckSingleKey(object[] keyValues)
        {
            if (keyValues.Length == 1 && keyValues[0] is IEnumerable && !(keyValues[0] is string))
            {
                throw new Exception("Oops! We detected an invalid case of 'DeleteByKey'. You should use instead 'DeleteRangeByKey' when deleting a list of object.");
            }

            return keyValues.Length == 1 ? keyValues[0] : keyValues;
        }

        internal static List<TEntity> ToEntities<TEntity, T>(DbContext context, IEnumerable<T> keys) where TEntity : class
        {
            var keyProperties = context.Model.FindEntityType(typeof(TEntity)).FindPrimaryKey().Properties;
            var entities = new List<TEntity>();

            foreach (object key in keys)
            {
                if (key is TEntity entity)
                {
                    entities.Add(entity);
                    continue;
                }

                // A plain value is the key itself; an object (an anonymous type) gives its members
                // of the key properties' names.
                var values = key as object[] ?? (key is IConvertible || keyProperties.Count == 1 && keyProperties[0].ClrType.IsInstanceOfType(key) ? new[] { key } : keyProperties.Select(x => new PropertyAccessor(x.Name).GetValue(key)).ToArray());
                if (values.Length != keyProperties.Count)
                {
                    throw new Exception($"Oops! The key of '{typeof(TEntity).Name}' has {keyProperties.Count} value(s), but {values.Length} were given.");
                }

                var keyEntity = (TEntity)Activator.CreateInstance(typeof(TEntity), true);
                for (var i = 0; i < values.Length; i++)
                {
                    keyProperties[i].PropertyInfo.SetValue(keyEntity, Convert.ChangeType(values[i], Nullable.GetUnderlyingType(keyProperties[i].ClrType) ?? keyProperties[i].ClrType));
                }

                entities.Add(keyEntity);
            }

            return entities;
        }
    }
}
