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

        #region Insert

        #region BulkInsert 

        /// <summary>
        /// Bulk insert list of entities without affecting EntityFramework cache.
        /// </summary>
        /// <param name="source">Entities to insert</param>
        public void BulkInsert<T>(IEnumerable<T> source)
        {
            // Forwards to the four-argument form with nulls, which decides all defaults.
            BulkInsert(source, null, null, null);

        }

        /// <summary>
        /// Bulk insert list of entities without affecting EntityFramework cache.
        /// </summary>
        /// <param name="source">Entities to insert</param>
        /// <param name="columnInputExpression">Use this to override the fields that you want inserted</param>
        public void BulkInsert<T>(IEnumerable<T> source, Func<Internal.InformationSchema.Column, bool> columnInputExpression)
        {
            // A null selector takes the plain path, so no options delegate is built and
            // ColumnInputExpression stays unset.
            if (columnInputExpression == null)
                BulkInsert(source, null, null, null);
            else
                BulkInsert(source, options => options.ColumnInputExpression = columnInputExpression, null, null);


        }


        /// <summary>
        /// Bulk insert list of entities without affecting EntityFramework cache.
        /// </summary>
        /// <param name="source">Entities to insert</param>
        /// <param name="options">Options used to configure the bulk insert</param>
        public void BulkInsert<T>(IEnumerable<T> source, Action<BulkOptions<T>> options)
        {
            BulkInsert(source, options, null, null);

        }



        /// <summary>
        /// Bulk insert list of entities without affecting EntityFramework cache.
        /// </summary>
        /// <param name="array">Entities to insert</param>
        public void BulkInsert(Array array)
        {
            // The array is first copied to an object[]. Each element is then passed to BulkInsert
            // on its own, so there is one insert call per element, not one for the whole array.
            Array.ForEach(array.Cast<object>().ToArray(), q => BulkInsert(q));
        }

        /// <summary>
        /// Bulk insert list of entities without affecting EntityFramework cache.
        /// </summary>
        /// <param name="array">Entities to insert</param>
        /// <param name="columnInputExpression">Use this to override the fields that you want inserted</param>
        public void BulkInsert(Array array, Func<Internal.InformationSchema.Column, bool> columnInputExpression)
        {
            // The same per-element dispatch as above. When an input-column selector is given, it
            // is passed with every element.
            if (columnInputExpression == null)
                Array.ForEach(array.Cast<object>().ToArray(), q => BulkInsert(q));
            else
                Array.ForEach(array.Cast<object>().ToArray(), q => BulkInsert(q, columnInputExpression));
        }


        /// <summary>
        /// Bulk insert list of entities without affecting EntityFramework cache.
        /// </summary>
        /// <param name="array">Entities to insert</param>
        /// <param name="options">Options used to configure the bulk insert</param>
        public void BulkInsert(Array array, Action<BulkOptions> options)
        {
            // Copying into a List<object> makes the untyped array a single IEnumerable. The whole
            // array is inserted in one call with the caller's options, with T as object.
            var list = new List<object>();

            foreach (var item in array)
            {
                list.Add(item);
            }

            BulkInsert(list, options, null, null);

        }
        #endregion


        #region BulkInsert DataTable

        /// <summary>
        /// Bulk insert <see cref="DataTable"/> or <see cref="DataRow"/>  into a SQL Server.
        /// </summary>
        /// <param name="dataTable"><see cref="DataTable"/> or <see cref="DataRow"/>  to insert into a SQL Server.</param>
        public void BulkInsert(DataTable dataTable)
        {
            // Without an explicit row state, insert passes DataRowState.Unchanged. The delete and
            // update DataTable overloads pass no row state at all.
            BulkInsert(dataTable, null, null, null, DataRowState.Unchanged);
        }


        /// <summary>
        /// Bulk insert <see cref="DataTable"/> or <see cref="DataRow"/>  into a SQL Server.
        /// </summary>
        /// <param name="dataTable"><see cref="DataTable"/> or <see cref="DataRow"/> to insert into a SQL Server.</param>
        public void BulkInsert(DataTable dataTable, Action<DataBulkOptions> options)
        {
            // The same Unchanged default as above applies when only options are given.
            BulkInsert(dataTable, options, null, null, DataRowState.Unchanged);
        }


        /// <summary>
        /// Bulk insert <see cref="DataTable"/> or <see cref="DataRow"/>  into a SQL Server.
        /// </summary>
        /// <param name="dataTable"><see cref="DataTable"/> or <see cref="DataRow"/> to insert into a SQL Server.</param>
        public void BulkInsert(DataTable dataTable, DataRowState rowState)
        {
            BulkInsert(dataTable, null, null, null, rowState);

        }


        /// <summary>
        /// Bulk insert <see cref="DataTable"/> or <see cref="DataRow"/>  into a SQL Server.
        /// </summary>
        /// <param name="dataTable"><see cref="DataTable"/> or <see cref="DataRow"/> to insert into a SQL Server.</param>
        public void BulkInsert(DataTable dataTable, Action<DataBulkOptions> options, DataRowState rowState)
        {
            BulkInsert(dataTable, options, null, null, rowState);

        }


        /// <summary>
        /// Starts the insert on a thread-pool task and returns that Task at once; it carries any
        /// exception the insert throws. The DataTable should not be changed while the task may still
        /// be reading it.
        /// </summary>
        public Task BulkInsertAsync(DataTable dataTable)
        {
            return Task.Run(() => BulkInsert(dataTable));

        }


        public Task BulkInsertAsync(DataTable dataTable, Action<DataBulkOptions> options)
        {
            return Task.Run(() => BulkInsert(dataTable, options));

        }


        public Task BulkInsertAsync(DataTable dataTable, DataRowState rowState)
        {
            return Task.Run(() => BulkInsert(dataTable, rowState));

        }


        public Task BulkInsertAsync(DataTable dataTable, Action<DataBulkOptions> options, DataRowState rowState)
        {
            return Task.Run(() => BulkInsert(dataTable, options, rowState));

        }


        #endregion


        #region BulkInsertAsync


        /// <summary>
        /// Runs the synchronous BulkInsert on the thread pool. The returned Task completes when it
        /// ends and carries any exception it throws.
        /// </summary>
        public Task BulkInsertAsync<T>(IEnumerable<T> source)
        {
            return Task.Run(() => BulkInsert(source, null, null, null));
        }


        public Task BulkInsertAsync<T>(IEnumerable<T> source, Func<Internal.InformationSchema.Column, bool> columnInputExpression)
        {
            // Goes through the selector overload so that a null selector keeps the plain path.
            return Task.Run(() => BulkInsert(source, columnInputExpression));
        }

        public Task BulkInsertAsync<T>(IEnumerable<T> source, Action<BulkOptions<T>> options)
        {
            return Task.Run(() => BulkInsert(source, options, null, null));
        }

        /// <summary>
        /// Inside this one task, each array element still gets its own BulkInsert call.
        /// </summary>
        public Task BulkInsertAsync(Array source)
        {
            return Task.Run(() => BulkInsert(source));
        }

        public Task BulkInsertAsync(Array source, Func<Internal.InformationSchema.Column, bool> columnInputExpression)
        {
            return Task.Run(() => BulkInsert(source, columnInputExpression));
        }

        public Task BulkInsertAsync(Array source, Action<BulkOptions> options)
        {
            // Goes through the options overload, which copies the array into a List<object> before
            // inserting.
            return Task.Run(() => BulkInsert(source, options));
        }

        #endregion


        #endregion





    }
}
