using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation
    {

        #region Update


        #region BulkUpdate 

        /// <summary>
        /// Bulk update list of entities without affecting EntityFramework cache.
        /// </summary>
        /// <param name="source">Entities to update.</param>
        public void BulkUpdate<T>(IEnumerable<T> source)
        {
            // Forwards to the four-argument form with nulls, which decides all defaults.
            BulkUpdate(source, null, null, null);

        }



        /// <summary>
        /// Bulk update list of entities without affecting EntityFramework cache.
        /// </summary>
        /// <param name="source">Entities to update.</param>
        /// <param name="columnPrimaryKeyExpression">Specify the primary key to be used.</param>
        public void BulkUpdate<T>(IEnumerable<T> source, Func<Internal.InformationSchema.Column, bool> columnPrimaryKeyExpression)
        {
            // A null selector takes the plain path, so no options delegate is built and
            // ColumnPrimaryKeyExpression stays unset.
            if (columnPrimaryKeyExpression == null)
                BulkUpdate(source, null, null, null);
            else
                BulkUpdate(source, options => options.ColumnPrimaryKeyExpression = columnPrimaryKeyExpression, null, null);


        }

        /// <summary>
        /// Bulk update list of entities without affecting EntityFramework cache.
        /// </summary>
        /// <param name="source">Entities to update.</param>
        /// <param name="options">Options used to configure the bulk update.</param>
        public void BulkUpdate<T>(IEnumerable<T> source, Action<BulkOptions<T>> options)
        {
            BulkUpdate(source, options, null, null);


        }



        /// <summary>
        /// Bulk update list of entities without affecting EntityFramework cache.
        /// </summary>
        /// <param name="array">Entities to update.</param>
        public void BulkUpdate(Array array)
        {
            // The array is first copied to an object[]. Each element is then updated by its own
            // BulkUpdate call, not as one batch.
            Array.ForEach(array.Cast<object>().ToArray(), q => BulkUpdate(q));
        }


        /// <summary>
        /// Bulk update list of entities without affecting EntityFramework cache.
        /// </summary>
        /// <param name="array">Entities to update.</param>
        /// <param name="columnPrimaryKeyExpression">Specify the primary key to be used.</param>
        public void BulkUpdate(Array array, Func<Internal.InformationSchema.Column, bool> columnPrimaryKeyExpression)
        {
            // The same per-element dispatch as above. When a key selector is given, it is passed
            // with every element.
            if (columnPrimaryKeyExpression == null)
                Array.ForEach(array.Cast<object>().ToArray(), q => BulkUpdate(q));
            else
                Array.ForEach(array.Cast<object>().ToArray(), q => BulkUpdate(q, columnPrimaryKeyExpression));
        }


        /// <summary>
        /// Bulk update list of entities without affecting EntityFramework cache.
        /// </summary>
        /// <param name="array">Entities to update.</param>
        /// <param name="options">Options used to configure the bulk update.</param>
        public void BulkUpdate(Array array, Action<BulkOptions> options)
        {
            // Copying into a List<object> makes the untyped array a single IEnumerable. The whole
            // array is updated in one call with the caller's options, with T as object.
            var list = new List<object>();

            foreach (var item in array)
            {
                list.Add(item);
            }

            BulkUpdate(list, options, null, null);

        }
        #endregion


        #region BulkUpdate DataTable


        /// <summary>
        /// Bulk update <see cref="DataRow"/> in the <see cref="DataTable"/> with <see cref="DataRow.RowState"/> specified.
        /// </summary>
        /// <param name="dataTable">DataTable to update</param>
        public void BulkUpdate(DataTable dataTable)
        {
            // No row state is passed on this path, unlike the rowState overloads below.
            BulkUpdate(dataTable, null, null);
        }


        /// <summary>
        /// Bulk update <see cref="DataRow"/> in the <see cref="DataTable"/> with <see cref="DataRow.RowState"/> specified.
        /// </summary>
        /// <param name="dataTable">DataTable to update</param>
        public void BulkUpdate(DataTable dataTable, Action<DataBulkOptions> options)
        {
            BulkUpdate(dataTable, options, null, null);
        }



        /// <summary>
        /// Bulk update <see cref="DataRow"/> in the <see cref="DataTable"/> with <see cref="DataRow.RowState"/> specified.
        /// </summary>
        /// <param name="dataTable">DataTable to update</param>
        /// <param name="rowState"><see cref="DataRow.RowState"/> to match when updating <see cref="DataRow"/></param>
        public void BulkUpdate(DataTable dataTable, DataRowState rowState)
        {
            BulkUpdate(dataTable, null, null, null, rowState);

        }


        /// <summary>
        /// Bulk update <see cref="DataRow"/> in the <see cref="DataTable"/> with <see cref="DataRow.RowState"/> specified.
        /// </summary>
        /// <param name="dataTable">DataTable to update</param>
        /// <param name="rowState"><see cref="DataRow.RowState"/> to match when updating <see cref="DataRow"/></param>
        public void BulkUpdate(DataTable dataTable, Action<DataBulkOptions> options, DataRowState rowState)
        {
            BulkUpdate(dataTable, options, null, null, rowState);

        }


        /// <summary>
        /// Starts the update on a thread-pool task and returns that Task at once; it carries any
        /// exception the update throws. The DataTable should not be changed while the task may still
        /// be reading it.
        /// </summary>
        public Task BulkUpdateAsync(DataTable dataTable)
        {
            return Task.Run(() => BulkUpdate(dataTable));

        }


        public Task BulkUpdateAsync(DataTable dataTable, Action<DataBulkOptions> options)
        {
            return Task.Run(() => BulkUpdate(dataTable, options));

        }


        public Task BulkUpdateAsync(DataTable dataTable, DataRowState rowState)
        {
            return Task.Run(() => BulkUpdate(dataTable, rowState));

        }


        public Task BulkUpdateAsync(DataTable dataTable, Action<DataBulkOptions> options, DataRowState rowState)
        {
            return Task.Run(() => BulkUpdate(dataTable, options, rowState));

        }


        #endregion


        #region BulkUpdateAsync


        /// <summary>
        /// Runs the synchronous BulkUpdate on the thread pool. The returned Task completes when it
        /// ends and carries any exception it throws.
        /// </summary>
        public Task BulkUpdateAsync<T>(IEnumerable<T> source)
        {
            return Task.Run(() => BulkUpdate(source, null, null, null));
        }


        public Task BulkUpdateAsync<T>(IEnumerable<T> source, Func<Internal.InformationSchema.Column, bool> columnPrimaryKeyExpression)
        {
            // Goes through the selector overload so that a null selector keeps the plain path.
            return Task.Run(() => BulkUpdate(source, columnPrimaryKeyExpression));
        }

        public Task BulkUpdateAsync<T>(IEnumerable<T> source, Action<BulkOptions<T>> options)
        {
            return Task.Run(() => BulkUpdate(source, options, null, null));
        }

        /// <summary>
        /// Inside this one task, each array element still gets its own BulkUpdate call.
        /// </summary>
        public Task BulkUpdateAsync(Array source)
        {
            return Task.Run(() => BulkUpdate(source));
        }

        public Task BulkUpdateAsync(Array source, Func<Internal.InformationSchema.Column, bool> columnPrimaryKeyExpression)
        {
            return Task.Run(() => BulkUpdate(source, columnPrimaryKeyExpression));
        }

        public Task BulkUpdateAsync(Array source, Action<BulkOptions> options)
        {
            // Goes through the options overload, which copies the array into a List<object> before
            // updating.
            return Task.Run(() => BulkUpdate(source, options));
        }

        #endregion







        #endregion

    }
}
