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


        #region Delete

        #region BulkDelete 

        /// <summary>
        /// Bulk delete list of entities without affecting EntityFramework cache
        /// </summary>
        /// <param name="source">Entities to delete</param>
        public void BulkDelete<T>(IEnumerable<T> source)
        {
            // Every parameterless overload forwards to the four-argument form with nulls, so all
            // defaults are decided there.
            BulkDelete(source, null, null, null);

        }



        /// <summary>
        /// Bulk delete list of entities without affecting EntityFramework cache
        /// </summary>
        /// <param name="source">Entities to delete</param>
        /// <param name="columnPrimaryKeyExpression">Determines the primary key to be used</param>
        public void BulkDelete<T>(IEnumerable<T> source, Func<Internal.InformationSchema.Column, bool> columnPrimaryKeyExpression)
        {
            // A null selector takes the plain path, so no options delegate is built and
            // ColumnPrimaryKeyExpression stays unset.
            if (columnPrimaryKeyExpression == null)
                BulkDelete(source, null, null, null);
            else
                BulkDelete(source, options => options.ColumnPrimaryKeyExpression = columnPrimaryKeyExpression, null, null);

        }


        /// <summary>
        /// Bulk delete list of entities without affecting EntityFramework cache
        /// </summary>
        /// <param name="source">Entities to delete</param>
        /// <param name="options">Options used to configure the bulk delete</param>
        public void BulkDelete<T>(IEnumerable<T> source, Action<BulkOptions<T>> options)
        {
            BulkDelete(source, options, null, null);

        }


        /// <summary>
        /// Bulk delete list of entities without affecting EntityFramework cache
        /// </summary>
        /// <param name="array">Entities to delete</param>
        public void BulkDelete(Array array)
        {
            // The array is first copied to an object[]. Each element is then handed to BulkDelete
            // on its own, so there is one call per element, not one for the whole array.
            Array.ForEach(array.Cast<object>().ToArray(), q => BulkDelete(q));
        }


        /// <summary>
        /// Bulk delete list of entities without affecting EntityFramework cache
        /// </summary>
        /// <param name="array">Entities to delete</param>
        /// <param name="columnPrimaryKeyExpression">Determines the primary key to be used</param>
        public void BulkDelete(Array array, Func<Internal.InformationSchema.Column, bool> columnPrimaryKeyExpression)
        {
            // The same one-call-per-element dispatch as above. When a key selector is given, it is
            // passed along with every element.
            if (columnPrimaryKeyExpression == null)
                Array.ForEach(array.Cast<object>().ToArray(), q => BulkDelete(q));
            else
                Array.ForEach(array.Cast<object>().ToArray(), q => BulkDelete(q, columnPrimaryKeyExpression));
        }


        /// <summary>
        /// Bulk delete list of entities without affecting EntityFramework cache
        /// </summary>
        /// <param name="array">Entities to delete</param>
        /// <param name="options">Options used to configure the bulk delete</param>
        public void BulkDelete(Array array, Action<BulkOptions> options)
        {
            // Copying into a List<object> turns the untyped array into a single IEnumerable. The
            // whole array then goes through one BulkDelete call with the caller's options, with T
            // as object.
            var list = new List<object>();

            foreach (var item in array)
            {
                list.Add(item);
            }

            BulkDelete(list, options, null, null);

        }

        #endregion


        #region BulkDelete DataTable


        /// <summary>
        /// Bulk delete <see cref="DataRow"/> in the <see cref="DataTable"/> with <see cref="DataRow.RowState"/> specified.
        /// </summary>
        /// <param name="dataTable">DataTable to delete</param>
        public void BulkDelete(DataTable dataTable)
        {
            // No row state is passed on this path, unlike the rowState overloads below.
            BulkDelete(dataTable, null, null);
        }

        /// <summary>
        /// Bulk delete <see cref="DataRow"/> in the <see cref="DataTable"/> with <see cref="DataRow.RowState"/> specified.
        /// </summary>
        /// <param name="dataTable">DataTable to delete</param>
        /// <param name="options">Options exposed to let you specify properties used for configuring Sql Bulk Delete</param>
        public void BulkDelete(DataTable dataTable, Action<DataBulkOptions> options)
        {
            BulkDelete(dataTable, options, null, null);
        }



        /// <summary>
        /// Bulk delete <see cref="DataRow"/> in the <see cref="DataTable"/> with <see cref="DataRow.RowState"/> specified.
        /// </summary>
        /// <param name="dataTable">DataTable to delete</param>
        /// <param name="rowState"><see cref="DataRow.RowState"/> to match when deleting <see cref="DataRow"/></param>
        public void BulkDelete(DataTable dataTable, DataRowState rowState)
        {
            BulkDelete(dataTable, null, null, null, rowState);

        }

        /// <summary>
        /// Bulk delete <see cref="DataRow"/> in the <see cref="DataTable"/> with <see cref="DataRow.RowState"/> specified.
        /// </summary>
        /// <param name="dataTable">DataTable to delete</param>
        /// <param name="rowState"><see cref="DataRow.RowState"/> to match when deleting <see cref="DataRow"/></param>
        public void BulkDelete(DataTable dataTable, Action<DataBulkOptions> options, DataRowState rowState)
        {
            BulkDelete(dataTable, options, null, null, rowState);

        }




        /// <summary>
        /// Starts the delete on a thread-pool task and returns that Task at once; it carries any
        /// exception the delete throws. The DataTable should not be changed while the task may still
        /// be reading it.
        /// </summary>
        public Task BulkDeleteAsync(DataTable dataTable)
        {
            return Task.Run(() => BulkDelete(dataTable));

        }


        public Task BulkDeleteAsync(DataTable dataTable, Action<DataBulkOptions> options)
        {
            return Task.Run(() => BulkDelete(dataTable, options));

        }


        public Task BulkDeleteAsync(DataTable dataTable, DataRowState rowState)
        {
            return Task.Run(() => BulkDelete(dataTable, rowState));

        }


        public Task BulkDeleteAsync(DataTable dataTable, Action<DataBulkOptions> options, DataRowState rowState)
        {
            return Task.Run(() => BulkDelete(dataTable, options, rowState));

        }


        #endregion


        #region BulkDeleteAsync


        /// <summary>
        /// Runs the synchronous BulkDelete on the thread pool. The returned Task completes when it
        /// ends and carries any exception it throws.
        /// </summary>
        public Task BulkDeleteAsync<T>(IEnumerable<T> source)
        {
            return Task.Run(() => BulkDelete(source, null, null, null));
        }


        public Task BulkDeleteAsync<T>(IEnumerable<T> source, Func<Internal.InformationSchema.Column, bool> columnPrimaryKeyExpression)
        {
            // Goes through the selector overload so that a null selector still takes the plain
            // path.
            return Task.Run(() => BulkDelete(source, columnPrimaryKeyExpression));
        }

        public Task BulkDeleteAsync<T>(IEnumerable<T> source, Action<BulkOptions<T>> options)
        {
            return Task.Run(() => BulkDelete(source, options, null, null));
        }

        /// <summary>
        /// Inside this one task, each array element still gets its own BulkDelete call.
        /// </summary>
        public Task BulkDeleteAsync(Array source)
        {
            return Task.Run(() => BulkDelete(source));
        }

        public Task BulkDeleteAsync(Array source, Func<Internal.InformationSchema.Column, bool> columnPrimaryKeyExpression)
        {
            return Task.Run(() => BulkDelete(source, columnPrimaryKeyExpression));
        }

        public Task BulkDeleteAsync(Array source, Action<BulkOptions> options)
        {
            // Goes through the options overload, which copies the array into a List<object> before
            // deleting.
            return Task.Run(() => BulkDelete(source, options));
        }

        #endregion






        #endregion


    }
}
