using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System.Collections.Concurrent;
using System.Transactions;

namespace GarbeNia
{
    public partial class BulkOperation
    {

        #region Merge


        #region BulkMerge 

        /// <summary>
        /// Bulk merge list of entities without affecting DBContext cache.
        /// </summary>
        /// <param name="source">Entities to insert, update, delete.</param>
        public void BulkMerge<T>(IEnumerable<T> source)
        {
            // Forwards to the four-argument form with nulls, which decides all defaults.
            BulkMerge(source, null, null, null);
        }



        /// <summary>
        /// Bulk merge list of entities without affecting DBContext cache.
        /// </summary>
        /// <param name="source">Entities to insert, update, delete.</param>
        /// <param name="columnPrimaryKeyExpression">Specify the primary key to be used.</param>
        public void BulkMerge<T>(IEnumerable<T> source, Func<Internal.InformationSchema.Column, bool> columnPrimaryKeyExpression)
        {
            // A null selector takes the plain path, so no options delegate is built and
            // ColumnPrimaryKeyExpression stays unset.
            if (columnPrimaryKeyExpression == null)
                BulkMerge(source, null, null, null);
            else
                BulkMerge(source, options => options.ColumnPrimaryKeyExpression = columnPrimaryKeyExpression, null, null);


        }

        /// <summary>
        /// Bulk merge list of entities without affecting DBContext cache.
        /// </summary>
        /// <param name="source">Entities to insert, update, delete.</param>
        /// <param name="options">Options used to configure the bulk merge.</param>
        public void BulkMerge<T>(IEnumerable<T> source, Action<BulkOptions<T>> options)
        {
            BulkMerge(source, options, null, null);

        }




        /// <summary>
        /// Bulk merge list of entities without affecting DBContext cache.
        /// </summary>
        /// <param name="array">Entities to insert, update, delete.</param>
        public void BulkMerge(Array array)
        {
            // The array is first copied to an object[]. Each element is then merged by its own
            // BulkMerge call, not as one batch.
            Array.ForEach(array.Cast<object>().ToArray(), q => BulkMerge(q));
        }


        /// <summary>
        /// Bulk merge list of entities without affecting DBContext cache.
        /// </summary>
        /// <param name="array">Entities to insert, update, delete.</param>
        /// <param name="columnPrimaryKeyExpression">Specify the primary key to be used.</param>
        public void BulkMerge(Array array, Func<Internal.InformationSchema.Column, bool> columnPrimaryKeyExpression)
        {
            // The same per-element dispatch as above. When a key selector is given, it is passed
            // with every element.
            if (columnPrimaryKeyExpression == null)
                Array.ForEach(array.Cast<object>().ToArray(), q => BulkMerge(q));
            else
                Array.ForEach(array.Cast<object>().ToArray(), q => BulkMerge(q, columnPrimaryKeyExpression));
        }


        /// <summary>
        /// Bulk merge list of entities without affecting DBContext cache.
        /// </summary>
        /// <param name="array">Entities to insert, update, delete.</param>
        /// <param name="options">Options used to configure the bulk merge.</param>
        public void BulkMerge(Array array, Action<BulkOptions> options)
        {
            // Copying into a List<object> makes the untyped array a single IEnumerable. The whole
            // array is merged in one call with the caller's options, with T as object.
            var list = new List<object>();

            foreach (var item in array)
            {
                list.Add(item);
            }

            BulkMerge(list, options, null, null);


        }

        #endregion


        #region BulkMerge DataTable


        /// <summary>
        /// Bulk merge <see cref="DataTable"/> or <see cref="DataRow"/> in the <see cref="DataTable"/> with <see cref="DataRow.RowState"/> specified.
        /// </summary>
        /// <param name="dataTable">DataTable to merge</param>
        public void BulkMerge(DataTable dataTable)
        {
            // This path calls the four-argument form directly. It skips the options overload
            // below, so no DefaultMergeState is added here.
            BulkMerge(dataTable, null, null, null);

        }

        /// <summary>
        /// Bulk merge <see cref="DataTable"/> or <see cref="DataRow"/> in the <see cref="DataTable"/> with <see cref="DataRow.RowState"/> specified.
        /// </summary>
        /// <param name="dataTable">DataTable to merge</param>
        public void BulkMerge(DataTable dataTable, Action<DataBulkOptions> options)
        {
            // Runs the caller's options through AddDataBulkOption together with a
            // DefaultMergeState of Added | Modified | Deleted. A null options delegate still
            // reaches this step.
            options = BulkOperationExtensions.AddDataBulkOption(options, o => o.DefaultMergeState = DataRowState.Added | DataRowState.Modified | DataRowState.Deleted);
            BulkMerge(dataTable, options, null, null);

        }



        /// <summary>
        /// Bulk merge <see cref="DataTable"/> or <see cref="DataRow"/> in the <see cref="DataTable"/> with <see cref="DataRow.RowState"/> specified.
        /// </summary>
        /// <param name="dataTable">DataTable to merge</param>
        /// <param name="rowState"><see cref="DataRow.RowState"/> to match when merging <see cref="DataTable"/> or <see cref="DataRow"/></param>
        public void BulkMerge(DataTable dataTable, DataRowState rowState)
        {
            // An explicit rowState goes straight to the five-argument form, and no
            // DefaultMergeState is added.
            BulkMerge(dataTable, null, null, null, rowState);

        }



        /// <summary>
        /// Starts the merge on a thread-pool task and returns that Task at once; it carries any
        /// exception the merge throws. The DataTable should not be changed while the task may still
        /// be reading it.
        /// </summary>
        public Task BulkMergeAsync(DataTable dataTable)
        {
            return Task.Run(() => BulkMerge(dataTable));

        }


        /// <summary>
        /// Goes through the options overload, so the DefaultMergeState step above also applies in
        /// the background.
        /// </summary>
        public Task BulkMergeAsync(DataTable dataTable, Action<DataBulkOptions> options)
        {
            return Task.Run(() => BulkMerge(dataTable, options));

        }


        public Task BulkMergeAsync(DataTable dataTable, DataRowState rowState)
        {
            return Task.Run(() => BulkMerge(dataTable, rowState));

        }


        public Task BulkMergeAsync(DataTable dataTable, Action<DataBulkOptions> options, DataRowState rowState)
        {
            return Task.Run(() => BulkMerge(dataTable, options, rowState));

        }


        #endregion


        #region BulkMergeAsync


        /// <summary>
        /// Runs the synchronous BulkMerge on the thread pool. The returned Task completes when it
        /// ends and carries any exception it throws.
        /// </summary>
        public Task BulkMergeAsync<T>(IEnumerable<T> source)
        {
            return Task.Run(() => BulkMerge(source, null, null, null));
        }


        public Task BulkMergeAsync<T>(IEnumerable<T> source, Func<Internal.InformationSchema.Column, bool> columnPrimaryKeyExpression)
        {
            return Task.Run(() => BulkMerge(source, columnPrimaryKeyExpression));
        }

        public Task BulkMergeAsync<T>(IEnumerable<T> source, Action<BulkOptions<T>> options)
        {
            return Task.Run(() => BulkMerge(source, options, null, null));
        }

        /// <summary>
        /// Inside this one task, each array element still gets its own BulkMerge call.
        /// </summary>
        public Task BulkMergeAsync(Array source)
        {
            return Task.Run(() => BulkMerge(source));
        }

        public Task BulkMergeAsync(Array source, Func<Internal.InformationSchema.Column, bool> columnPrimaryKeyExpression)
        {
            return Task.Run(() => BulkMerge(source, columnPrimaryKeyExpression));
        }

        public Task BulkMergeAsync(Array source, Action<BulkOptions> options)
        {
            return Task.Run(() => BulkMerge(source, options));
        }

        #endregion

        #endregion
    }
}
