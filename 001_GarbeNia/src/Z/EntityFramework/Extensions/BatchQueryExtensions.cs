using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Delete and update the rows a query selects, on the database, without loading them.
    /// </summary>
    public static class BatchQueryExtensions
    {
        public static int DeleteFromQuery<T>(this IQueryable<T> query, Action<BatchDelete> batchDeleteBuilder = null) where T : class
        {
            var batchDelete = new BatchDelete();
            batchDeleteBuilder?.Invoke(batchDelete);
            return batchDelete.Execute(query);
        }

        public static Task<int> DeleteFromQueryAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken = default) where T : class
        {
            return DeleteFromQueryAsync(query, null, cancellationToken);
        }

        public static Task<int> DeleteFromQueryAsync<T>(this IQueryable<T> query, Action<BatchDelete> batchDeleteBuilder, CancellationToken cancellationToken = default) where T : class
        {
            return BulkOperationExtensions.DeleteFromQueryAsync(query, () => query.DeleteFromQuery(batchDeleteBuilder), cancellationToken);
        }

        public static int UpdateFromQuery<T>(this IQueryable<T> query, Expression<Func<T, T>> updateFactory, Action<BatchUpdate> batchUpdateBuilder = null) where T : class
        {
            var batchUpdate = new BatchUpdate();
            BatchUpdateManager.BatchUpdateBuilder?.Invoke(batchUpdate);
            batchUpdateBuilder?.Invoke(batchUpdate);
            return batchUpdate.Execute(query, updateFactory);
        }

        public static Task<int> UpdateFromQueryAsync<T>(this IQueryable<T> query, Expression<Func<T, T>> updateFactory, CancellationToken cancellationToken = default) where T : class
        {
            return UpdateFromQueryAsync(query, updateFactory, null, cancellationToken);
        }

        public static Task<int> UpdateFromQueryAsync<T>(this IQueryable<T> query, Expression<Func<T, T>> updateFactory, Action<BatchUpdate> batchUpdateBuilder, CancellationToken cancellationToken = default) where T : class
        {
            return BulkOperationExtensions.UpdateFromQueryAsync(query, () => query.UpdateFromQuery(updateFactory, batchUpdateBuilder), cancellationToken);
        }
    }
}
