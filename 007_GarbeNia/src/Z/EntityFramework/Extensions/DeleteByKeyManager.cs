/*
 * Deletes rows of a DbSet by key, in sync and async forms. Each single-key call wraps its values
 * into one entry and passes that entry to the range method. The range method builds a
 * DeleteByKeyExecutor, calls Prepare, then calls Execute or ExecuteAsync, and returns the int that
 * the executor produces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Threading;
using System.Threading.Tasks;

namespace Z.EntityFramework.Extensions  {
    public static class DeleteByKeyManager  {
        internal static int DeleteByKey<T>(DbSet<T> set, object[] keyValues)
            where T : class  {
            // A lone element that is an array or collection is rejected with a pointer to
            // DeleteRangeByKey. For example, keyValues = [new[] {1, 2}] throws, while keyValues =
            // ["a"] passes, because a string is IEnumerable but is excluded from this check.
            if (keyValues.Length == 1 && (keyValues[0].GetType().IsArray || keyValues[0] is IEnumerable) && keyValues[0].GetType() != typeof(string))  {
                throw new Exception("Oops! We detected an invalid case of 'DeleteByKey'. You should use instead 'DeleteRangeByKey' when deleting a list of object.");
            }

            // The array itself becomes the only list item, so keyValues [1, "a"] reaches the
            // executor as a one-item list holding [1, "a"].
            List<object> keyValueList = new List<object>() { keyValues };
            return DeleteRangeByKey(set, keyValueList);
        }

        internal static int DeleteRangeByKey<T>(DbSet<T> set, IEnumerable<object> keyValues)
            where T : class  {
            var batch = new DeleteByKeyExecutor<T>(set, keyValues);
            batch.Prepare();
            return batch.Execute();
        }


        internal static Task<int> DeleteByKeyAsync<T>(DbSet<T> set, CancellationToken cancellationToken, object[] keyValues)
            where T : class  {
            if (keyValues.Length == 1 && (keyValues[0].GetType().IsArray || keyValues[0] is IEnumerable) && keyValues[0].GetType() != typeof(string))  {
                throw new Exception("Oops! We detected an invalid case of 'DeleteByKey'. You should use instead 'DeleteRangeByKey' when deleting a list of object.");
            }

            List<object> keyValueList = new List<object>() { keyValues };
            return DeleteRangeByKeyAsync(set, cancellationToken, keyValueList);
        }

        internal static Task<int> DeleteRangeByKeyAsync<T>(DbSet<T> set, CancellationToken cancellationToken, IEnumerable<object> keyValues)
            where T : class  {
            var batch = new DeleteByKeyExecutor<T>(set, keyValues);
            batch.Prepare();
            return batch.ExecuteAsync(cancellationToken);
        }

        /// <summary>Deletes the rows whose keys the entities of T carry under the key property names.</summary>
        internal static int DeleteRangeByKey<TEntity, T>(DbSet<TEntity> set, IEnumerable<T> entities)
            where TEntity : class where T : class  {
            // Each entity is passed on as an object, so the executor receives the entities
            // themselves as its keyValues items.
            return DeleteRangeByKey(set, entities.Cast<object>());
        }

        internal static Task<int> DeleteRangeByKeyAsync<TEntity, T>(DbSet<TEntity> set, CancellationToken cancellationToken, IEnumerable<T> entities)
            where TEntity : class where T : class  {
            return DeleteRangeByKeyAsync(set, cancellationToken, entities.Cast<object>());
        }
    }
}
