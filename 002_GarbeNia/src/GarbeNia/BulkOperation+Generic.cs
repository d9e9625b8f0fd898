/*
 * Provides generic entry points for delete, insert, merge, synchronize and update. Each
 * synchronous overload puts the given list in DataSource and then calls the matching parameterless
 * operation. Each async overload first stores its token in CancellationToken and then runs the
 * synchronous overload through Task.Run. Both values are instance state, so one instance holds
 * only one list and one token at a time. HasValidColumnMappings reports whether any column
 * selection has been configured.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace GarbeNia
{
    public partial class BulkOperation<TEntity> : BulkOperation
        where TEntity : class
    {
        public virtual void BulkDelete(List<TEntity> datasource)
        {
            // DataSource must be set before the parameterless BulkDelete runs, because that call
            // gets no list of its own. The same order holds for the insert, merge, synchronize and
            // update overloads below.
            DataSource = datasource;
            BulkDelete();
        }

        public virtual Task BulkDeleteAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the instance before the task is queued, and Task.Run also
            // receives it. If the token is already cancelled, the returned task ends cancelled and
            // the delete never runs.
            CancellationToken = cancellationToken;
            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        public virtual void BulkInsert(List<TEntity> datasource)
        {
            DataSource = datasource;
            BulkInsert();
        }

        public virtual Task BulkInsertAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            CancellationToken = cancellationToken;
            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        public virtual void BulkMerge(List<TEntity> datasource)
        {
            DataSource = datasource;
            BulkMerge();
        }

        public virtual Task BulkMergeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            CancellationToken = cancellationToken;
            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        public virtual void BulkSynchronize(List<TEntity> datasource)
        {
            DataSource = datasource;
            BulkSynchronize();
        }

        public virtual Task BulkSynchronizeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            CancellationToken = cancellationToken;
            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        public virtual void BulkUpdate(List<TEntity> datasource)
        {
            DataSource = datasource;
            BulkUpdate();
        }

        public virtual Task BulkUpdateAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            CancellationToken = cancellationToken;
            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }

        /// <summary>
        /// Returns true at the first configured source of column selection. A non-null expression
        /// is enough. A name list must be non-null and non-empty. For example, an empty mapping
        /// list plus ColumnInputNames with two names returns true at the third check.
        /// </summary>
        internal override bool HasValidColumnMappings()
        {
            if (ColumnMappings.Count > 0)
                return true;
            if (ColumnInputExpression != null)
                return true;
            if (ColumnInputNames != null && ColumnInputNames.Count > 0)
                return true;
            if (ColumnInputOutputExpression != null)
                return true;

            return ColumnInputOutputNames != null && ColumnInputOutputNames.Count > 0;
        }
    }
}
